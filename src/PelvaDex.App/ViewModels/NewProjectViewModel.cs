/*
 * Collects a new shoot's type, name and date, and shows the folder that Create will make under the
 * settings' base folder. Create checks the base folder, the name and the type in turn, then has
 * the project list make the project and opens it. Known failures become a message on the page.
 * Licensing only gates Create; the other commands hand off to the main window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaDex.Core.Projects;
using PelvaDex.Core.Settings;

namespace PelvaDex.App.ViewModels;

/// <summary>
/// The New project page: the shoot's type, name and date, the folder they make
/// under the base folder, and Create, which is locked until PelvaDex is activated.
/// </summary>
public partial class NewProjectViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;

    public NewProjectViewModel(MainWindowViewModel main)
    {
        _main = main;
        ProjectTypes = main.Settings.ProjectTypes;
        SelectedProjectType = ProjectTypes.FirstOrDefault();
        // The date part of now, so the picker starts on today with no time of day.
        ShootDate = DateTimeOffset.Now.Date;
    }

    public IReadOnlyList<ProjectType> ProjectTypes { get; }

    /// <summary>
    /// Each of the three inputs raises ProjectFolderPreview's change, so the shown path follows
    /// every edit.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProjectFolderPreview))]
    public partial ProjectType? SelectedProjectType { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProjectFolderPreview))]
    public partial string ShootName { get; set; } = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ProjectFolderPreview))]
    public partial DateTimeOffset? ShootDate { get; set; }

    [ObservableProperty] public partial string? ErrorMessage { get; set; }

    /// <summary>Without a licence new projects can't be made; existing ones still open.</summary>
    public bool IsLocked => !_main.IsLicensed;

    /// <summary>
    /// A cleared picker leaves ShootDate null, so both the folder name and the project fall back to
    /// today's date.
    /// </summary>
    private DateOnly Date => DateOnly.FromDateTime((ShootDate ?? DateTimeOffset.Now).Date);

    /// <summary>The folder Create will make, or null while no base folder is set.</summary>
    public string? ProjectFolderPreview => string.IsNullOrWhiteSpace(_main.Settings.BaseFolder)
        ? null
        : Path.Combine(_main.Settings.BaseFolder, FolderNameFormatter.Format(
            _main.Settings.FolderNamePattern, ShootName.Trim(), SelectedProjectType?.Name ?? "", Date));

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private void Create()
    {
        // Checked again here as well as through CanCreate, so a direct call does nothing while
        // unlicensed.
        if (IsLocked) return;
        var baseFolder = _main.Settings.BaseFolder;
        // Checks stop at the first failure, so only one message shows; the base folder must exist
        // on disk, not just be filled in.
        if (string.IsNullOrWhiteSpace(baseFolder) || !Directory.Exists(baseFolder))
        {
            ErrorMessage = string.IsNullOrWhiteSpace(baseFolder)
                ? "Choose a base folder in Settings first: new projects are made inside it."
                : $"The base folder \"{baseFolder}\" can't be found. Choose it again in Settings.";
            return;
        }
        if (string.IsNullOrWhiteSpace(ShootName))
        {
            ErrorMessage = "Give the shoot a name.";
            return;
        }
        if (SelectedProjectType is null)
        {
            ErrorMessage = "Choose a project type.";
            return;
        }

        // The blank-base-folder case returned above, so ProjectFolderPreview is non-null here.
        // Only project, IO and access errors become a message; any other exception propagates.
        try
        {
            _main.ShowProject(_main.Projects.Create(ProjectFolderPreview!, ShootName.Trim(), SelectedProjectType, Date));
        }
        catch (Exception ex) when (ex is ProjectException or IOException or UnauthorizedAccessException)
        {
            ErrorMessage = $"The project couldn't be made: {ex.Message}";
        }
    }

    private bool CanCreate => !IsLocked;

    [RelayCommand]
    private void Activate() => _main.ShowLicense();

    [RelayCommand]
    private void Cancel() => _main.GoBack();

    [RelayCommand]
    private void OpenSettings() => _main.ShowSettings();
}
