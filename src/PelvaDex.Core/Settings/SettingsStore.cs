using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaDex.Core.Diagnostics;
using PelvaDex.Core.Platform;

namespace PelvaDex.Core.Settings;

/// <summary>Keeps <see cref="AppSettings"/> as JSON in the app's data folder.</summary>
public sealed class SettingsStore(string? path = null)
{
    /// <summary>
    /// Enums are saved by name. Renaming a member makes older files fail to parse, and Load then
    /// falls back to the defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path = path ?? AppPaths.Data("settings.json");

    /// <summary>The saved settings, or the defaults when there are none or they can't be read.</summary>
    public AppSettings Load()
    {
        try
        {
            // A file holding just null also gives the defaults. Other exceptions pass to the
            // caller.
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Json) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Warn("Couldn't read the settings; using the defaults", e);
        }
        return new();
    }

    /// <summary>Saves through a temporary file, so a crash can't leave half a file behind.</summary>
    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
        // Save doesn't catch errors. A .tmp left behind by a crash is overwritten on the next
        // save.
        File.Move(temp, _path, overwrite: true);
    }
}
