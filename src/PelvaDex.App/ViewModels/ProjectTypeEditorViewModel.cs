using CommunityToolkit.Mvvm.ComponentModel;
using PelvaDex.Core.Settings;

namespace PelvaDex.App.ViewModels;

/// <summary>
/// One project type as Settings edits it: its name and the face-sharpness and
/// grouping thresholds the type editor shows, turned back into a
/// <see cref="ProjectType"/> when the settings are saved.
/// </summary>
public partial class ProjectTypeEditorViewModel : ViewModelBase
{
    private readonly ProjectType _type;

    public ProjectTypeEditorViewModel(ProjectType type)
    {
        _type = type;
        var t = type.Thresholds;
        Name = type.Name;
        // Thresholds are held as decimal? so the editor can bind them and show a cleared field as
        // null.
        SharpMin = (decimal)t.SharpGreenMin;
        MostlyMin = (decimal)t.SharpAmberMin;
        MinFacePx = t.MinFaceSizePx;
        BurstSeconds = (decimal)t.GroupTimeGapSeconds;
        BurstSim = (decimal)t.GroupSimilarityMin;
    }

    [ObservableProperty] public partial string Name { get; set; }

    /// <summary>Face sharpness at or above which a face shows green.</summary>
    [ObservableProperty] public partial decimal? SharpMin { get; set; }

    /// <summary>Face sharpness at or above which a face shows amber.</summary>
    [ObservableProperty] public partial decimal? MostlyMin { get; set; }

    /// <summary>Faces smaller than this many pixels are ignored.</summary>
    [ObservableProperty] public partial decimal? MinFacePx { get; set; }

    /// <summary>The longest gap between shots of one group, in seconds.</summary>
    [ObservableProperty] public partial decimal? BurstSeconds { get; set; }

    /// <summary>The least visual similarity for shots to share a group.</summary>
    [ObservableProperty] public partial decimal? BurstSim { get; set; }

    /// <summary>The type as edited; a cleared field keeps the value it had.</summary>
    public ProjectType ToModel()
    {
        var t = _type.Thresholds;
        // The with-expressions copy the type and its thresholds, so members the editor doesn't
        // show keep their values.
        return _type with
        {
            Name = Name.Trim(),
            Thresholds = t with
            {
                SharpGreenMin = (double?)SharpMin ?? t.SharpGreenMin,
                SharpAmberMin = (double?)MostlyMin ?? t.SharpAmberMin,
                MinFaceSizePx = (int?)MinFacePx ?? t.MinFaceSizePx,
                GroupTimeGapSeconds = (double?)BurstSeconds ?? t.GroupTimeGapSeconds,
                GroupSimilarityMin = (double?)BurstSim ?? t.GroupSimilarityMin,
            },
        };
    }
}
