using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PelvaDex.Core.Faces;
using PelvaDex.Core.Settings;

namespace PelvaDex.App.ViewModels;

/// <summary>
/// One face for the photo overlay: where its ring sits, and how to label and
/// colour it. Built from the face bounds the select preview already provides.
/// </summary>
public sealed class FaceViewModel
{
    /// <summary>The preview is scaled to this width.</summary>
    public const double CanvasWidth = 1000;

    public FaceViewModel(FaceResult face, ProjectThresholds thresholds, double canvasHeight)
    {
        Face = face;
        Band = FaceScoring.BandOf(face, thresholds);
        // Skip the answer for ignored faces: too small for its result to mean
        // anything.
        EyesClosed = Band != FaceBand.Ignored && FaceScoring.EyesClosed(face);

        // A generous ring: give the face about 12% of padding either way.
        var pad = 0.12;
        // Face bounds are fractions of the image, scaled to canvas pixels. X 0.4 and width 0.1
        // give left (0.4 − 0.012) × 1000 = 388 and width 0.1 × 1.24 × 1000 = 124.
        RingLeft = (face.X - face.Width * pad) * CanvasWidth;
        RingTop = (face.Y - face.Height * pad) * canvasHeight;
        RingWidth = face.Width * (1 + 2 * pad) * CanvasWidth;
        RingHeight = face.Height * (1 + 2 * pad) * canvasHeight;
    }

    public FaceResult Face { get; }
    public FaceBand Band { get; }
    public bool EyesClosed { get; }

    public bool IsIgnored => Band == FaceBand.Ignored;

    public double RingLeft { get; }
    public double RingTop { get; }
    public double RingWidth { get; }
    public double RingHeight { get; }

    /// <summary>Position on the preview canvas, in display pixels.</summary>
    public Thickness RingMargin => new(RingLeft, RingTop, 0, 0);

    /// <summary>
    /// The corner radius is 35% of the shorter side, so a 124 × 90 ring gets 31.5.
    /// </summary>
    public double RingRadius => Math.Min(RingWidth, RingHeight) * 0.35;

    /// <summary>The face itself, cut out for the dialog. Set after construction.</summary>
    public IImage? Crop { get; set; }

    /// <summary>Who this face is, for the photo's critical faces list.</summary>
    public string? Role { get; set; }

    /// <summary>Where this person sits in the ranking: the more important get the brighter overlay.</summary>
    public int RoleRank { get; set; }

    /// <summary>A wedding has the bride and the groom; every other event has a lead.</summary>
    public bool IsWedding { get; set; }

    public bool HasRole => Role is not null;

    /// <summary>The bride's veil overlay: only the most important person.</summary>
    public bool ShowVeil => HasRole && IsWedding && RoleRank == 0;

    /// <summary>The groom's bow tie overlay: the second most important person.</summary>
    public bool ShowBowTie => HasRole && IsWedding && RoleRank == 1;

    /// <summary>The star overlay: on any face you have named at an event that is not a wedding.</summary>
    public bool ShowStar => HasRole && !IsWedding;

    /// <summary>
    /// The default arm covers Ignored and any other band.
    /// </summary>
    public string BandText => Band switch
    {
        FaceBand.Sharp => "Sharp",
        FaceBand.Maybe => "Mostly sharp",
        FaceBand.Bad => "Out of focus",
        _ => "Too small to judge",
    };

    /// <summary>Sharpness as a percentage. Blank for an ignored face, which was not measured.</summary>
    public string ScoreText =>
        Face.Sharpness is { } s && !IsIgnored ? $"{s * 100:0}" : "";

    /// <summary>
    /// A null openness means the eyes were not found. It is checked before EyesClosed so it isn't
    /// shown as open.
    /// </summary>
    public string EyesText => IsIgnored ? "" : Face.EyeOpenness is null ? "Eyes not visible"
        : EyesClosed ? "Eyes closed" : "Eyes open";

    /// <summary>Cut the face out of the preview for the dialog's critical faces list.</summary>
    public void MakeCrop(Bitmap preview)
    {
        var pixelW = preview.PixelSize.Width;
        var pixelH = preview.PixelSize.Height;

        // A square 1.35 times the face's larger side in bitmap pixels. A face 0.1 wide on a 2000
        // px preview gives 270 px.
        var side = Math.Max(Face.Width * pixelW, Face.Height * pixelH) * 1.35;
        var centreX = (Face.X + Face.Width / 2f) * pixelW;
        var centreY = (Face.Y + Face.Height / 2f) * pixelH;

        // Clipping to the bitmap can leave a non-square crop for a face near an edge.
        var crop = new PixelRect((int)(centreX - side / 2), (int)(centreY - side / 2),
            (int)side, (int)side).Intersect(new PixelRect(0, 0, pixelW, pixelH));

        // A crop 2 px or less on either side gives no image, and Crop stays null.
        Crop = crop.Width > 2 && crop.Height > 2
            ? new CroppedBitmap(preview, crop)
            : null;
    }
}
