using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using PelvaDex.Core.Diagnostics;
using Velopack;

namespace PelvaDex.App.Services;

/// <summary>
/// PelvaDex's updates through Velopack: the installed copy checks the release feed,
/// downloads a newer version and restarts into it. A copy run from a build folder is not
/// installed: it finds nothing and says so, and never throws for it.
/// </summary>
public sealed class Updater
{
    /// <summary>Where the releases are published.</summary>
    private const string FeedUrl = "https://drasanix.com/pelvadex/releases";

    private readonly UpdateManager? _manager;

    public Updater()
    {
        try
        {
            _manager = new UpdateManager(FeedUrl);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or NotSupportedException)
        {
            // No installed copy to find: updates stay off.
            AppLog.Info($"Updates are off: {ex.Message}");
        }
    }

    /// <summary>The installer that makes an updatable copy on this platform.</summary>
    public static string InstallerName =>
        OperatingSystem.IsWindows() ? "PelvaDex-win-Setup.exe"
        : OperatingSystem.IsMacOS() ? "PelvaDex-osx-Setup.pkg"
        : "PelvaDex.AppImage";

    /// <summary>True for a copy laid down by the installer, which is the only kind that can update.</summary>
    public bool IsInstalled => _manager?.IsInstalled == true;

    /// <summary>The newer version on offer, or null: up to date, not installed, or the feed couldn't be reached.</summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        if (!IsInstalled) return null;
        try
        {
            return await _manager!.CheckForUpdatesAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException
                                        or System.Text.Json.JsonException)
        {
            AppLog.Info($"Update check skipped: {ex.Message}");
            return null;
        }
    }

    /// <summary>Downloads the update, then closes PelvaDex, applies it and starts the new version.</summary>
    public async Task InstallAndRestartAsync(UpdateInfo update)
    {
        await _manager!.DownloadUpdatesAsync(update);
        _manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
    }
}
