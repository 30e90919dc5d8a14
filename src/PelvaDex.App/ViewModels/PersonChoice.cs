/*
 * Wraps one person candidate for a picker, adding a photo-count label, a crop image filled in
 * later, and a role whose presence marks the person as chosen.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaDex.Core.Faces;

namespace PelvaDex.App.ViewModels;

/// <summary>One person the engine found, for the tag-an-album picker.</summary>
public sealed partial class PersonChoice : ObservableObject
{
    public PersonChoice(PersonCandidate candidate) => Candidate = candidate;

    public PersonCandidate Candidate { get; }

    /// <summary>"In 312 photos".</summary>
    public string PhotosText => $"In {Candidate.Photos:N0} photos";

    [ObservableProperty] public partial IImage? Crop { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChosen))]
    public partial string? Role { get; set; }

    /// <summary>
    /// Any non-null role counts, even an empty string.
    /// </summary>
    public bool IsChosen => Role is not null;
}
