namespace PelvaDex.Core.Projects;

using System.IO;

/// <summary>
/// The on-disk layout of one self-contained project folder:
/// <code>
/// MyShoot/
/// ├── Images/                 ← source images
/// │   └── _Rejects/           ← rejected images
/// ├── Catalog/                ← catalog folder
/// └── .pelvadex/             ← app data
///     ├── project.db          ← SQLite project database
///     ├── picks.json          ← picks manifest
///     └── cache/              ← cached data
/// </code>
/// All paths derive from the project root; this type is the single source of that layout.
/// </summary>
public sealed record ProjectPaths(string Root)
{
    /// <summary>Name of the project's hidden data folder.</summary>
    public const string DataFolderName = ".pelvadex";

    /// <summary>Name of the project database inside the data folder.</summary>
    public const string DatabaseFileName = "project.db";

    /// <summary>
    /// Paths are only combined, not resolved: a relative Root yields relative paths, and no folder
    /// is checked or created here.
    /// </summary>
    public string Images => Path.Combine(this.Root, "Images");

    /// <summary>
    /// Rejects sit inside Images, so a recursive walk of Images also reaches rejected files.
    /// </summary>
    public string Rejects => Path.Combine(this.Images, "_Rejects");

    public string Catalog => Path.Combine(this.Root, "Catalog");

    public string Data => Path.Combine(this.Root, DataFolderName);

    public string Cache => Path.Combine(this.Data, "cache");

    /// <summary>
    /// IsProject checks for this exact file, so renaming DataFolderName or DatabaseFileName stops
    /// existing project folders from being recognised.
    /// </summary>
    public string Database => Path.Combine(this.Data, DatabaseFileName);

    public string PicksManifest => Path.Combine(this.Data, "picks.json");

    /// <summary>True if <paramref name="root"/> holds a PelvaDex project database.</summary>
    public static bool IsProject(string root) => File.Exists(new ProjectPaths(root).Database);
}
