/*
 * Lists recent projects from saved settings and opens a chosen one, handing navigation back to the
 * main window view model. The list is a snapshot taken in the constructor, and both open paths go
 * through Open, which shows known failures in ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PelvaDex.Core.Projects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelvaDex.App.ViewModels;

public partial class HomeViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;

    public HomeViewModel(MainWindowViewModel main)
    {
        _main = main;
        // Trailing separators are trimmed first, so a stored "C:\Work\Site\" shows as "Site"
        // rather than an empty name.
        RecentProjects = main.Settings.RecentProjects
            .Select(p => new RecentProjectItem(p, Path.GetFileName(p.TrimEnd('\\', '/')), ProjectPaths.IsProject(p)))
            .ToList();
    }

    public static string Greeting
    {
        get
        {
            var hour = DateTime.Now.Hour;
            // Hours 0–11 give morning, 12–17 afternoon and 18–23 evening; at 17:59 the hour is 17,
            // so afternoon.
            return hour < 12 ? "Good morning" : hour < 18 ? "Good afternoon" : "Good evening";
        }
    }

    public IReadOnlyList<RecentProjectItem> RecentProjects { get; }

    public bool HasRecentProjects => RecentProjects.Count > 0;

    public bool NeedsBaseFolder => string.IsNullOrWhiteSpace(_main.Settings.BaseFolder);

    [ObservableProperty]
    private string? errorMessage;

    [RelayCommand]
    private void NewProject() => _main.ShowNewProject();

    [RelayCommand]
    private void Settings() => _main.ShowSettings();

    [RelayCommand]
    private async Task BrowseProject()
    {
        // Nothing is opened when no folder comes back.
        var folder = await _main.Dialogs.PickFolderAsync("Open PelvaDex project", _main.Settings.BaseFolder);
        if (folder != null)
        {
            Open(folder);
        }
    }

    [RelayCommand]
    private void OpenRecent(RecentProjectItem item) => Open(item.Root);

    private void Open(string root)
    {
        try
        {
            // Only these four exception types are caught and shown; any other failure propagates.
            _main.ShowProject(_main.Projects.Open(root));
        }
        catch (Exception ex) when (ex is ProjectException or IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            ErrorMessage = ex.Message;
        }
    }
}
