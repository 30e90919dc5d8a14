/*
 * Wraps one CullImage for binding. It copies the image's status, confirmation, viewed and preview
 * state into observable properties, and derives labels, badges and metadata text from it. The
 * owner pushes later data in through Update, SetFaces and SetThumbnail. SetFaces stores the faces
 * and thresholds that UpdateSharp reuses on every later Update. Thumbnails load lazily: once a
 * preview is ready, the first read of Thumbnail calls the injected callback, and SetThumbnail
 * stores the resulting bitmap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaDex.Core.Faces;
using PelvaDex.Core.Projects;
using PelvaDex.Core.Settings;

namespace PelvaDex.App.ViewModels;

public partial class CullItemViewModel : ViewModelBase
{
    private readonly Action<CullItemViewModel> _requestThumbnail;
    private Bitmap? _thumbnail;
    /// <summary>
    /// Set once a load has been requested or a bitmap stored, so repeated getter reads do not call
    /// _requestThumbnail again; it is cleared only when SetThumbnail receives null.
    /// </summary>
    private bool _thumbnailRequested;
    /// <summary>
    /// Null until SetFaces runs.
    /// </summary>
    private ProjectThresholds? _thresholds;

    public CullItemViewModel(CullImage image, Action<CullItemViewModel> requestThumbnail)
    {
        _requestThumbnail = requestThumbnail;
        Image = image;
        Status = image.Status;
        IsConfirmed = image.Confirmed;
        Viewed = image.Viewed;
        PreviewState = image.PreviewState;
    }

    public IReadOnlyList<FaceResult> Faces { get; private set; } = Array.Empty<FaceResult>();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFaceBadge), nameof(FaceBand), nameof(EyesClosed), nameof(FaceBadgeText))]
    private FaceSummary faceSummary = FaceSummary.None;

    public CullImage Image { get; private set; }
    public long Id => Image.Id;
    public string FileName => Image.FileName;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPick), nameof(IsSimilar), nameof(IsRejected),
        nameof(HasStatus), nameof(StatusLabel), nameof(IsAuto), nameof(IsMine), nameof(BadgeIconBrush))]
    public partial CullStatus Status { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusLabel), nameof(IsAuto), nameof(IsMine), nameof(BadgeIconBrush))]
    public partial bool IsConfirmed { get; set; }

    public IBrush BadgeIconBrush => Converters.BadgeIconBrush(Status, IsMine);

    public bool IsPick => Status == CullStatus.Pick;
    public bool IsSimilar => Status == CullStatus.Similar;
    public bool IsRejected => Status == CullStatus.Reject;
    public bool HasStatus => Status != CullStatus.None;
    /// <summary>
    /// Unconfirmed statuses count as automatic and confirmed ones as the user's own; with Status
    /// None both are false whatever IsConfirmed holds.
    /// </summary>
    public bool IsAuto => HasStatus && !IsConfirmed;
    public bool IsMine => HasStatus && IsConfirmed;

    public bool IsSuggested => Image.Suggested;
    public string? SuggestReason => Image.SuggestReason;
    /// <summary>
    /// Scales the score to a whole percent, e.g. 0.834 becomes "83"; the text is empty when there
    /// is no score.
    /// </summary>
    public string SuggestScoreText => Image.SuggestScore is { } s ? $"{s * 100:0}" : "";
    public bool HasSuggestReason => !string.IsNullOrEmpty(Image.SuggestReason);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusLabel))]
    public partial bool Viewed { get; set; }

    [ObservableProperty] public partial bool IsCurrent { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPreview), nameof(PreviewFailed), nameof(IsPreviewPending))]
    public partial PreviewState PreviewState { get; set; }
    public bool HasPreview => PreviewState == PreviewState.Ready;
    public bool PreviewFailed => PreviewState == PreviewState.Failed;
    public bool IsPreviewPending => PreviewState == PreviewState.Pending;

    /// <summary>
    /// For Status None the text depends on Viewed: an unviewed item shows Unreviewed and a viewed
    /// one shows No colour.
    /// </summary>
    public string StatusLabel => Status switch
    {
        CullStatus.Pick => IsConfirmed ? "Pick" : "Auto pick",
        CullStatus.Similar => IsConfirmed ? "Similar" : "Auto similar",
        CullStatus.Reject => IsConfirmed ? "Reject" : "Auto reject",
        _ => Viewed ? "No colour" : "Unreviewed"
    };

    public Bitmap? Thumbnail
    {
        get
        {
            // Reading the property is what starts the load, so only bound items with a Ready
            // preview cause requests; the getter returns null until SetThumbnail supplies a
            // bitmap.
            if (_thumbnail == null && !_thumbnailRequested && HasPreview)
            {
                _thumbnailRequested = true;
                _requestThumbnail(this);
            }
            return _thumbnail;
        }
    }

    internal void SetThumbnail(Bitmap? bitmap)
    {
        _thumbnail = bitmap;
        // Storing null clears the request flag, so a later read of Thumbnail asks for the bitmap
        // again.
        _thumbnailRequested = bitmap != null;
        OnPropertyChanged(nameof(Thumbnail));
    }

    internal void Update(CullImage image)
    {
        Image = image;
        PreviewState = image.PreviewState;
        Status = image.Status;
        IsConfirmed = image.Confirmed;
        // These properties are computed from Image and have no backing field, so each is announced
        // by hand after Image is replaced.
        OnPropertyChanged(nameof(IsSuggested));
        OnPropertyChanged(nameof(SuggestReason));
        OnPropertyChanged(nameof(SuggestScoreText));
        OnPropertyChanged(nameof(HasSuggestReason));
        OnPropertyChanged(nameof(CaptureText));
        OnPropertyChanged(nameof(CameraText));
        OnPropertyChanged(nameof(LensText));
        OnPropertyChanged(nameof(ExposureText));
        OnPropertyChanged(nameof(SizeText));
        OnPropertyChanged(nameof(PreviewError));
        // Recomputed because the new Image may carry a different Focus value.
        UpdateSharp();
        // Raising Thumbnail when the preview has become ready makes bound views re-read the
        // getter, and that read starts the lazy request.
        if (HasPreview && _thumbnail == null) OnPropertyChanged(nameof(Thumbnail));
    }

    public string? PreviewError => Image.PreviewError;

    public string CaptureText => Image.CaptureTime?.ToString("d MMM yyyy · HH:mm:ss.ff", CultureInfo.CurrentCulture) ?? "Capture time unknown";
    public string CameraText => Image.CameraModel ?? "Unknown camera";
    public string? LensText => Image.Lens;

    public string ExposureText
    {
        get
        {
            var parts = new List<string>();
            if (Image.FocalLength is { } focal) parts.Add($"{focal:0} mm");
            if (Image.FNumber is { } aperture) parts.Add($"f/{aperture:0.#}");
            if (Image.ExposureTime is { } shutter)
                parts.Add(shutter >= 1 ? $"{shutter:0.#} s" : $"1/{Math.Round(1 / shutter):0} s");
            if (Image.Iso is { } iso) parts.Add($"ISO {iso}");
            return parts.Count == 0 ? "" : string.Join("  ·  ", parts);
        }
    }

    public string SizeText => Image.Width is { } width && Image.Height is { } height ? $"{width} × {height}" : "";

    public FaceBand? FaceBand => FaceSummary.Band;
    public bool HasFaceBadge => FaceSummary.Band is not null || FaceSummary.EyesClosed;
    public bool EyesClosed => FaceSummary.EyesClosed;

    public string FaceBadgeText => FaceSummary.Band switch
    {
        Core.Faces.FaceBand.Sharp => "Faces sharp",
        Core.Faces.FaceBand.Maybe => "Faces mostly sharp",
        Core.Faces.FaceBand.Bad => "Faces out of focus",
        _ => ""
    } + (FaceSummary.EyesClosed ? " · eyes closed" : "");

    /// <summary>
    /// Keeps the image's aspect ratio at CanvasWidth: 6000 × 4000 gives two thirds of CanvasWidth.
    /// Missing or non-positive dimensions fall back to that same 3:2 shape.
    /// </summary>
    public double CanvasHeight => Image.Width is { } width && Image.Height is { } height && width > 0 && height > 0
        ? FaceViewModel.CanvasWidth * height / width
        : FaceViewModel.CanvasWidth * 2 / 3;

    internal void SetFaces(IReadOnlyList<FaceResult> faces, ProjectThresholds thresholds)
    {
        Faces = faces;
        _thresholds = thresholds;
        // Assigning through the generated property raises the badge and band notifications
        // declared on faceSummary.
        FaceSummary = FaceSummary.From(faces, thresholds);
        UpdateSharp();
    }

    public bool IsSharp { get; private set; }

    private void UpdateSharp()
    {
        var thresholds = _thresholds;
        // Combines the faces, the image's Focus and the stored thresholds, and stays false until
        // SetFaces has supplied thresholds.
        IsSharp = thresholds != null && FaceScoring.IsSharp(Faces, Image.Focus, thresholds);
    }
}
