using System.Security.Cryptography;
using PelvaDex.Core.Platform;

namespace PelvaDex.Core.Approval;

/// <summary>
/// Lays the PelvaDex plug-in (PelvaDex.lrplugin, whose "Import PelvaDex Picks" reads a shoot's picks.json)
/// into Lightroom Classic's Modules folder, where Lightroom loads it by itself, and takes it away again.
/// </summary>
public sealed class LightroomPluginInstaller(string? modulesFolder = null)
{
    private const string PluginFolderName = "PelvaDex.lrplugin";
    private const string StampFileName = "pelvadex.version";
    private const string ResourcePrefix = "PelvaDex.Core.LightroomPlugin.";

    /// <summary>Lightroom Classic's Modules folder: %APPDATA%\Adobe\Lightroom\Modules on Windows,
    /// ~/Library/Application Support/Adobe/Lightroom/Modules on a Mac.</summary>
    public string ModulesFolder { get; } = modulesFolder ?? Path.Combine(AppPaths.UserDataRoot, "Adobe", "Lightroom", "Modules");

    private string PluginFolder => Path.Combine(ModulesFolder, PluginFolderName);

    /// <summary>Whether Lightroom Classic keeps its settings here, so there is somewhere to put the plug-in.</summary>
    public bool IsAvailable => Directory.Exists(Path.GetDirectoryName(ModulesFolder));

    /// <summary>Whether this version of the plug-in is the one in place.</summary>
    public bool IsInstalledAndCurrent
    {
        get
        {
            var stamp = Path.Combine(PluginFolder, StampFileName);
            return File.Exists(stamp) && File.ReadAllText(stamp) == Stamp
                && Files.All(f => File.Exists(Path.Combine(PluginFolder, f.Name)));
        }
    }

    /// <summary>Lays the plug-in down, replacing any older one.</summary>
    public void Install()
    {
        Directory.CreateDirectory(PluginFolder);
        foreach (var (name, content) in Files)
            File.WriteAllBytes(Path.Combine(PluginFolder, name), content);
        File.WriteAllText(Path.Combine(PluginFolder, StampFileName), Stamp);
    }

    /// <summary>Takes the plug-in away; nothing else in the Modules folder is touched.</summary>
    public void Uninstall()
    {
        if (Directory.Exists(PluginFolder)) Directory.Delete(PluginFolder, recursive: true);
    }

    /// <summary>The plug-in's Lua files, shipped inside this assembly.</summary>
    private static readonly (string Name, byte[] Content)[] Files = typeof(LightroomPluginInstaller).Assembly
        .GetManifestResourceNames()
        .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal))
        .Order(StringComparer.Ordinal)
        .Select(n =>
        {
            using var stream = typeof(LightroomPluginInstaller).Assembly.GetManifestResourceStream(n)!;
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return (n[ResourcePrefix.Length..], copy.ToArray());
        })
        .ToArray();

    /// <summary>The plug-in's version stamp: a hash of its files, so any change to them counts as a new version.</summary>
    private static readonly string Stamp = Convert.ToHexString(
        SHA256.HashData(Files.SelectMany(f => f.Content).ToArray()))[..16];
}
