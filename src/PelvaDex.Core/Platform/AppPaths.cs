namespace PelvaDex.Core.Platform;

using System;
using System.IO;

/// <summary>
/// Where PelvaDex keeps its own always-writable data.
/// <list type="bullet">
///   <item><description><b>macOS</b> → <c>~/Library/Application Support/PelvaDex/</c></description></item>
///   <item><description><b>Windows</b> → <c>%APPDATA%\PelvaDex\</c></description></item>
/// </list>
/// </summary>
public static class AppPaths
{
    /// <summary>The OS user-data root (before the app segment is applied).</summary>
    public static string UserDataRoot => UserDataRootFor(
        OperatingSystem.IsMacOS(),
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create));

    /// <summary><c>{UserDataRoot}/PelvaDex</c>.</summary>
    public static string DataFolder => Path.Combine(UserDataRoot, "PelvaDex");

    /// <summary>Path under <see cref="DataFolder"/> — e.g. <c>Data("picks.json")</c>.</summary>
    public static string Data(params string[] parts)
    {
        string[] all = new string[1 + parts.Length];
        all[0] = DataFolder;
        parts.AsSpan().CopyTo(all.AsSpan(1));
        return Path.Combine(all);
    }

    /// <summary>
    /// Pure layout rule behind <see cref="UserDataRoot"/>: on macOS the path is composed as
    /// <c>~/Library/Application Support</c>; every other OS passes <paramref name="appData"/>
    /// through. Separated from the environment reads so the rule is directly testable per OS on
    /// one machine.
    /// </summary>
    public static string UserDataRootFor(bool isMac, string? home, string? appData) =>
        isMac ? Path.Combine(home!, "Library", "Application Support") : appData!;
}
