using Avalonia.Input;

namespace PelvaDex.App.Services;

/// <summary>What differs between platforms: which key is the command modifier (Ctrl on Windows,
/// Cmd on macOS) and how folders are written. Every keyboard shortcut is matched with
/// <see cref="HasCommand"/> so the same code reads Ctrl+Z on Windows and ⌘Z on a Mac, and the
/// strings that name keys or folders derive from the same switch.</summary>
public static class AppPlatform
{
    /// <summary>True on macOS; settable so the other platform's layout can be used.</summary>
    public static bool IsMac { get; set; } = OperatingSystem.IsMacOS();

    /// <summary>The modifier key for command shortcuts.</summary>
    public static KeyModifiers CommandModifier => IsMac ? KeyModifiers.Meta : KeyModifiers.Control;

    /// <summary>True when the command modifier is held: Ctrl on Windows, ⌘ on a Mac.</summary>
    public static bool HasCommand(KeyModifiers modifiers) => modifiers.HasFlag(CommandModifier);

    /// <summary>"Ctrl+S" on Windows, "⌘S" on a Mac (and "Ctrl+Shift+T" or "⇧⌘T").</summary>
    public static string Shortcut(string key, bool shift = false) =>
        IsMac ? (shift ? "⇧" : "") + "⌘" + key : "Ctrl+" + (shift ? "Shift+" : "") + key;

    /// <summary>The same, for a plain key cap: "Ctrl Z" or "⌘ Z".</summary>
    public static string KeyCap(string key) => IsMac ? "⌘ " + key : "Ctrl " + key;

    /// <summary>The key name alone, for sentences: "Ctrl" or "⌘".</summary>
    public static string CommandKeyName => IsMac ? "⌘" : "Ctrl";

    /// <summary>The undo shortcut: "Ctrl+Z" or "⌘Z".</summary>
    public static string Undo => Shortcut("Z");

    /// <summary>Redo is Ctrl+Y on Windows and ⇧⌘Z on a Mac.</summary>
    public static string Redo => IsMac ? Shortcut("Z", shift: true) : Shortcut("Y");

    public static string UndoKeyCap => KeyCap("Z");
    public static string PickKeyCap => KeyCap("→");

    /// <summary>"this PC" or "this Mac".</summary>
    public static string ThisComputer => IsMac ? "this Mac" : "this PC";

    /// <summary>The folder the rejects are moved to, as shown to the user.</summary>
    public static string RejectsFolder => IsMac ? "Images/_Rejects" : "Images\\_Rejects";

    /// <summary>PelvaDex's data folder, as it is named in text shown to the user.</summary>
    public static string DataFolder => IsMac ? "~/Library/Application Support/PelvaDex" : "%APPDATA%\\PelvaDex";

    public static string UndoTip => "Undo (" + Undo + ")";
    public static string RedoTip => "Redo (" + Redo + ")";
    public static string TileSizeTip =>
        "Tile size: drag, press + or −, or hold " + CommandKeyName + " and scroll. Every tile is the same size.";
    public static string AutoCullUndoNote =>
        "Either way, " + Undo + " undoes it. Both are instant: they reuse the face and sharpness checks made at import.";
    public static string ShootStartEndText => "Start / end of group (" + CommandKeyName + ": whole shoot)";
    public static string PickBackText => "Jump to the group's pick (" + CommandKeyName + " ← back)";
    public static string AdvanceNote =>
        "P and S stay on the photo, so you can see the group's new pick. " + Undo + " undoes the colour and goes back to the photo.";
    public static string HomeIntro =>
        "Group similar shots, spot soft focus and closed eyes, then hand your picks straight to Lightroom Classic. Everything runs on " + ThisComputer + ".";
    public static string LicenceStorageNote =>
        $"The licence is checked on {ThisComputer}. A subscription only contacts licensing.example near the end of each period, to fetch its next key. The licence is kept in {(IsMac ? DataFolder + "/license.json" : DataFolder + "\\license.json")}.";
    public static string LearningNote =>
        "When you approve a shoot, PelvaDex notes which frames you preferred in the groups you changed, and the auto cull leans towards them for that project type. It all happens on " + ThisComputer + ": nothing is uploaded and no internet is needed.";
    public static string AfterApproveNote =>
        "Approve always moves the rejects to " + RejectsFolder + " and saves the list of picks. Then it can open them for editing.";
    public static string RejectsLabel => "Rejects · to " + RejectsFolder;
    public static string RestoreTip => "Move every photo back from " + RejectsFolder + " (picks are kept)";

    /// <summary>Where the face and sharpness checks run.</summary>
    public static string ProcessorNote => IsMac
        ? "Face and sharpness checks run on the processor, using several photos at once. (The graphics chip would only speed up a small part of the work, so PelvaDex doesn't use it.)"
        : "Face and sharpness checks run on the processor, using several photos at once: about 4 minutes per 3,000 photos on a fast PC. (A graphics card would only speed up a small part of the work, so PelvaDex doesn't need one.)";

    public static string LightroomLabel => IsMac ? "Lightroom Classic app" : "Lightroom.exe";
    public static string LightroomPlaceholder => IsMac
        ? "Found automatically in Applications ▸ Adobe Lightroom Classic"
        : "Found automatically in C:\\Program Files\\Adobe\\Adobe Lightroom Classic";

    public static string LightroomNotFound =>
        "Lightroom Classic wasn't found. Set " + LightroomLabel + " in Settings to turn this on.";
}
