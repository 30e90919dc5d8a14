/*
 * Loads the project's grouping thresholds and per-camera clock offsets into editable properties,
 * then saves them and rebuilds groups and suggestions off the UI thread. Load fills the fields
 * Apply later saves; without it Apply would store a zero gap and zero similarity. Apply saves the
 * thresholds and every offset before regrouping, so the regroup sees them. It calls the regrouped
 * callback only on success. IsBusy disables Apply while a run is in progress.
 */
using System.Collections.ObjectModel;
using PelvaDex.Core.Culling;
using PelvaDex.Core.Grouping;
using PelvaDex.Core.Projects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelvaDex.App.ViewModels;

/// <summary>
/// The grouping half of Project settings: time gap, similarity, and the
/// per-camera clock offsets. Applying them regroups the project and runs the
/// suggestions again.
/// </summary>
public partial class GroupingSettingsViewModel : ViewModelBase
{
    private readonly Project _project;
    /// <summary>
    /// Called after a successful regroup, so the owner can refresh its view; skipped when Apply
    /// fails.
    /// </summary>
    private readonly Action _regrouped;

    public GroupingSettingsViewModel(Project project, Action regrouped)
    {
        _project = project;
        _regrouped = regrouped;
        Cameras = new ObservableCollection<CameraOffsetRow>();
    }

    /// <summary>One row per camera body in the folder.</summary>
    public ObservableCollection<CameraOffsetRow> Cameras { get; }

    [ObservableProperty] public partial decimal? GapSeconds { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SimilarityText))]
    public partial double Similarity { get; set; }

    public string SimilarityText => $"{Similarity:0.00}";
    public bool HasCameras => Cameras.Count > 0;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty] public partial string? Status { get; set; }

    [RelayCommand]
    public void Load()
    {
        var t = _project.Info.Thresholds;
        GapSeconds = (decimal)t.GroupTimeGapSeconds;
        Similarity = t.GroupSimilarityMin;

        // Bodies without a stored offset get 0 from GetValueOrDefault. ToDictionary throws if two
        // stored offsets share a camera key.
        var offsets = _project.Database.GetCameraOffsets()
            .ToDictionary(o => o.CameraKey, o => o.OffsetSeconds);

        Cameras.Clear();
        foreach (var body in _project.Database.GetCameraBodies())
            Cameras.Add(new CameraOffsetRow(body, offsets.GetValueOrDefault(body.CameraKey)));

        // HasCameras is computed from the collection and raises no change of its own, so Load
        // raises it after refilling the rows.
        OnPropertyChanged(nameof(HasCameras));
        Status = null;
    }

    private bool CanApply => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task Apply()
    {
        IsBusy = true;
        Status = "Regrouping…";
        try
        {
            // Settings and offsets first, then one regroup.
            _project.UpdateThresholds(_project.Info.Thresholds with
            {
                GroupTimeGapSeconds = (double)Math.Max(0, GapSeconds ?? 0),
                GroupSimilarityMin = Math.Round(Similarity, 2),
            });

            // Every row is written, including blank ones, which store an offset of 0.
            foreach (var row in Cameras)
                _project.Database.SetCameraOffset(new CameraOffset(
                    row.CameraKey, row.Model, (double)(row.OffsetSeconds ?? 0)));

            await Task.Run(() =>
            {
                // Suggestions are rebuilt after the groups, inside the same background task.
                new GroupingService(_project).Regroup();
                new SuggestionService(_project).Apply();
            });

            _regrouped();
            Status = "Done. Your picks are unchanged.";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            Status = $"Couldn't regroup: {ex.Message}";
        }
        finally
        {
            // Runs on success and on failure alike, so Apply is re-enabled either way.
            IsBusy = false;
        }
    }
}
