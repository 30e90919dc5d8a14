/*
 * Builds ProcessStartInfo commands that open folders, URLs and macOS app bundles through the
 * operating system. On macOS they run the `open` command with separate arguments; elsewhere they
 * hand the target to explorer.exe or to shell execute. OpenFolder and OpenUrl pass their command
 * to Start, which turns launch failures into a logged warning and a false result.
 */
namespace PelvaDex.Core.Platform;

using System.Diagnostics;
using PelvaDex.Core.Diagnostics;

/// <summary>Opens folders, URLs and applications through the operating system.</summary>
public static class DesktopShell
{
    public static bool OpenFolder(string path)
    {
        if (!Directory.Exists(path)) return false;

        ProcessStartInfo info;
        if (OperatingSystem.IsMacOS())
        {
            info = Command("open", path);
        }
        else
        {
            // The path is wrapped in quotes so that a path with spaces reaches explorer.exe as one
            // argument.
            info = new ProcessStartInfo("explorer.exe", $"\"{path}\""){ UseShellExecute = true };
        }

        return Start(info, path);
    }

    /// <summary>Open a URL in the system browser.</summary>
    public static bool OpenUrl(string url)
    {
        ProcessStartInfo info;
        if (OperatingSystem.IsMacOS())
        {
            info = Command("open", url);
        }
        else
        {
            // With shell execute, the OS picks the handler registered for the URL's scheme.
            info = new ProcessStartInfo(url){ UseShellExecute = true };
        }

        return Start(info, url);
    }

    /// <summary>
    /// Build the command that opens an application bundle on macOS, passing any
    /// <paramref name="arguments" /> to the app after <c>--args</c>.
    /// </summary>
    public static ProcessStartInfo OpenAppCommand(string appBundle, params string[] arguments)
    {
        var info = Command("open", "-a", appBundle);
        if (arguments.Length > 0)
        {
            // `--args` marks the rest as arguments for the app rather than for `open`.
            info.ArgumentList.Add("--args");
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
        }
        return info;
    }
    public static ProcessStartInfo Command(string file, params string[] arguments)
    {
        // ArgumentList sends each argument separately, so the caller does no quoting.
        var info = new ProcessStartInfo(file){ UseShellExecute = false };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return info;
    }

    internal static bool Start(ProcessStartInfo info, string what)
    {
        // The launched process is not waited on; its handle is released at once, and only the
        // three listed exception types are caught.
        try { Process.Start(info)?.Dispose(); return true; }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            AppLog.Warn($"Couldn't open {what}", ex);
            return false;
        }
    }
}
