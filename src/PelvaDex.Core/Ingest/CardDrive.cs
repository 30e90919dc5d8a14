namespace PelvaDex.Core.Ingest;

/// <summary>A mounted memory card or other removable drive that photos can be copied from.</summary>
public sealed record CardDrive(string RootPath, string DisplayName, bool HasDcim)
{
    private static readonly string[] MountFolders = ["/media/", "/run/media/", "/Volumes/"];

    /// <summary>
    /// The removable drives mounted now: those the system calls removable, and on Linux and macOS
    /// whatever is mounted under /media, /run/media or /Volumes.
    /// </summary>
    public static IReadOnlyList<CardDrive> List()
    {
        var cards = new List<CardDrive>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                var root = drive.RootDirectory.FullName;
                // A drive is taken when the system reports it as removable, or when it is mounted
                // under one of the mount folders.
                if (!drive.IsReady || (drive.DriveType != DriveType.Removable && !MountFolders.Any(root.StartsWith)))
                    continue;
                // The trailing separator is trimmed so GetFileName gives the volume's folder name:
                // "/media/user/CARD/" gives "CARD".
                var name = Path.GetFileName(root.TrimEnd('/', '\\'));
                var label = drive.VolumeLabel;
                // On Windows the drive letter is shown after the label, e.g. "CARD (E:)"; without
                // a label, "Removable drive (E:)".
                var display = OperatingSystem.IsWindows()
                    ? (string.IsNullOrWhiteSpace(label) ? "Removable drive" : label) + $" ({root.TrimEnd('\\')})"
                    : name;
                // HasDcim only says a DCIM folder exists at the root.
                cards.Add(new CardDrive(root, display, Directory.Exists(Path.Combine(root, "DCIM"))));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A drive going away while it is looked at is simply not listed.
            }
        }
        return cards;
    }
}
