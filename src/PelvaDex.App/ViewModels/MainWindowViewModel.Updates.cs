using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelvaDex.App.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// The Velopack update stream PelvaDex installs from after the first
    /// installer.
    /// </summary>
    public Services.Updater Updates { get; } = new();

    /// <summary>
    /// One line at the top of the window offering a new version, or the reason
    /// an install couldn't take it. Null when there's nothing to say.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasUpdate))]
    public partial string? UpdateText { get; set; }

    public bool HasUpdate => UpdateText is not null;

    [ObservableProperty] public partial bool IsUpdating { get; set; }

    /// <summary>
    /// The quiet launch check: if a newer version is out, say so in one line
    /// and let the person choose. Offline or not installed, nothing appears.
    /// </summary>
    public async Task CheckForUpdatesQuietlyAsync()
    {
        var update = await Updates.CheckAsync();
        if (update is not null) OfferUpdate(update);
    }

    /// <summary>
    /// The Settings button: the same check, but the window always gets an
    /// answer -- "you're up to date", the new version, or what went wrong.
    /// </summary>
    public async Task<string> CheckForUpdatesAsync()
    {
        if (!Updates.IsInstalled)
            return $"Updates work in the installed copy (from {Services.Updater.InstallerName}), not one run from a build folder.";

        var update = await Updates.CheckAsync();
        // Null also covers a website that couldn't be reached, which is why the message says so.
        if (update is null)
            return $"You're up to date: PelvaDex {Version} is the latest version (or the website couldn't be reached).";

        OfferUpdate(update);
        return $"PelvaDex {update.TargetFullRelease.Version} is available. Use Update now at the top of the window.";
    }

    private void OfferUpdate(Velopack.UpdateInfo update)
    {
        // Kept so Update now installs exactly the release that was offered, not whatever a later
        // check finds.
        _update = update;
        UpdateText = $"PelvaDex {update.TargetFullRelease.Version} is available " +
                     $"(you have {Version}). It installs in a minute and restarts; your projects, settings and licence stay as they are.";
    }

    [RelayCommand]
    private async Task InstallUpdate()
    {
        // Ignores clicks before any offer and repeat clicks while an install runs.
        if (_update is null || IsUpdating) return;
        // The project is closed below, so an install can't start while its copy is still running.
        if (OpenProjectPage is { IsBusy: true })
        {
            UpdateText = "Finish or cancel the copy in progress, then click Update now again.";
            return;
        }

        // Reset only on failure; after a successful install it stays true.
        IsUpdating = true;
        try
        {
            // Leave the open project for the new version, flushed to disk,
            // exactly as closing the window would.
            CloseProject();
            await Updates.InstallAndRestartAsync(_update);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException)
        {
            Core.Diagnostics.AppLog.Warn("Update failed", ex);
            UpdateText = $"The update couldn't be installed: {ex.Message}";
            IsUpdating = false;
        }
    }

    [RelayCommand]
    private void DismissUpdate() => UpdateText = null;
}
