using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace PelvaDex.Core.Approval;

/// <summary>Hands a project off to ClearGrade by cold-starting it with
/// <c>--import &lt;projectRoot&gt;</c>.</summary>
public static class ClearGrade
{
    // The App Paths registry key that points at the installed executable.
    private const string AppPathsKey =
        @"Software\Microsoft\Windows\CurrentVersion\App Paths\ClearGrade.exe";

    /// <summary>Locates the installed ClearGrade executable; the default seam
    /// behind <see cref="Exe"/>, swappable so the lookup can be replaced.</summary>
    public static Func<string?> Locate { get; set; } = FromRegistry;

    /// <summary>Starts a process; swappable seam so the hand-off is testable
    /// without ever launching a real ClearGrade.</summary>
    public static Action<string, IReadOnlyList<string>> Start { get; set; } = (exe, args) =>
    {
        // Each argument goes through ArgumentList, so a project root containing spaces or quotes
        // arrives as a single argument.
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        // The started process is never awaited, so the hand-off returns once the process is
        // launched.
        Process.Start(psi);
    };

    /// <summary>The installed ClearGrade executable, or null when it is not
    /// installed.</summary>
    public static string? Exe => Locate();

    /// <summary>Whether ClearGrade is installed.</summary>
    public static bool IsInstalled => Exe != null;

    private static string? FromRegistry()
    {
        // The registry exists only on Windows; elsewhere ClearGrade always counts as not
        // installed.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // Only the current-user hive is read, so a machine-wide registration is not found.
            using var key = Registry.CurrentUser.OpenSubKey(AppPathsKey);
            // The key's default value holds the path; a stale entry whose file is gone counts as
            // not installed.
            return key?.GetValue(null) is string path && File.Exists(path) ? path : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            // An unreadable key counts as not installed; any other exception still propagates.
            return null;
        }
    }

    /// <summary>Spawns `ClearGrade.exe --import &lt;projectRoot&gt;` and returns
    /// immediately without awaiting a reply. Returns false, spawning nothing,
    /// when ClearGrade isn't installed.</summary>
    public static bool OpenImport(string projectRoot)
    {
        // Read once, so the path that was null-checked is the same one started.
        var exe = Exe;
        if (exe is null)
        {
            return false;
        }

        Start(exe, [ "--import", projectRoot ]);
        return true;
    }
}
