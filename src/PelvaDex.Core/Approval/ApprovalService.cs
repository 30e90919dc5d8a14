using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using PelvaDex.Core.Culling;
using PelvaDex.Core.Projects;
using PelvaDex.Core.Settings;
using PelvaDex.Core.Telemetry;

namespace PelvaDex.Core.Approval;

/// <summary>What one approval did: how many rejects were moved, how many photos the picks list holds,
/// and whether the template catalog was copied in.</summary>
public sealed record ApprovalResult(int RejectsMoved, int Sent, bool CatalogCopied);

/// <summary>
/// Approves a culled shoot: the rejects move to <c>Images/_Rejects</c> (nothing is deleted), the picks,
/// and the similar shots when they go too, are written to <c>.pelvadex/picks.json</c> for the Lightroom
/// plug-in or ClearGrade, and for Lightroom the template catalog is copied into <c>Catalog</c>, named
/// after the shoot. Undo moves every photo back.
/// </summary>
public sealed class ApprovalService(Project project)
{
    /// <summary>
    /// Stored in the project's state as an "O" round-trip timestamp; absent or null means not
    /// approved.
    /// </summary>
    private const string ApprovedKey = "approval.at";
    private const string RejectsFolderName = "_Rejects";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>When the shoot was last approved, or null while it is not approved.</summary>
    public DateTimeOffset? ApprovedAt =>
        DateTimeOffset.TryParse(project.Database.GetState(ApprovedKey), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var at) ? at : null;

    /// <summary>
    /// A missing or unparseable timestamp counts as not approved.
    /// </summary>
    public bool IsApproved => ApprovedAt is not null;

    /// <summary>This shoot's own Lightroom catalog: the template's copy, named after the shoot.</summary>
    public string CatalogPath => Path.Combine(project.Paths.Catalog, SafeFileName(project.Info.ShootName) + ".lrcat");

    /// <summary>
    /// Moves the rejects out (and back any photo in <c>_Rejects</c> that is no longer a reject), writes
    /// the picks list, copies the template catalog when the picks open in Lightroom and the shoot has no
    /// catalog yet, then learns from the shoot and records the approval.
    /// </summary>
    public ApprovalResult Approve(bool includeSimilar, string templateCatalogPath, PicksTarget opensIn, IProgress<double>? progress = null)
    {
        // The catalog is copied only for Lightroom, with a template set, and while the shoot has
        // no catalog. So a second approval never overwrites a catalog that may already hold edits.
        bool copyCatalog = opensIn == PicksTarget.Lightroom && templateCatalogPath != "" && !File.Exists(CatalogPath);
        // Checked before any photo moves, so a missing template fails with nothing changed.
        if (copyCatalog && !File.Exists(templateCatalogPath))
            throw new ProjectException($"The template catalog \"{templateCatalogPath}\" wasn't found. Choose it again in Settings.");

        // MoveAll also brings back photos in _Rejects that are no longer rejects; only the count
        // moved in is reported.
        int moved = MoveAll(project.Database.GetCullImages(), i => i.Status == CullStatus.Reject, progress).In;

        // Read again so the paths include what MoveAll just changed in the database.
        var sent = project.Database.GetCullImages()
            .Where(i => i.Status == CullStatus.Pick || includeSimilar && i.Status == CullStatus.Similar)
            .Select(i => new PickEntry(i.RelativePath, i.Status == CullStatus.Pick ? "pick" : "similar"))
            .ToList();
        var now = DateTimeOffset.Now;
        // The manifest's timestamp is the same one stored as the approval time below.
        var manifest = new PicksManifest(1, project.Info.ShootName, now.ToString("O", CultureInfo.InvariantCulture), sent);
        Directory.CreateDirectory(project.Paths.Data);
        // Written to a temp file and moved over, so a reader never sees a half-written picks.json.
        var temp = project.Paths.PicksManifest + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(manifest, Json));
        File.Move(temp, project.Paths.PicksManifest, overwrite: true);

        if (copyCatalog)
        {
            Directory.CreateDirectory(project.Paths.Catalog);
            // Copy without overwrite; copyCatalog already required that no catalog exists.
            File.Copy(templateCatalogPath, CatalogPath);
        }

        // Recorded only after the files are in place, so if an earlier step throws, the shoot
        // stays unapproved.
        project.Database.SetState(ApprovedKey, now.ToString("O", CultureInfo.InvariantCulture));
        Learning.Record(project);
        Usage.RecordApproval(project, includeSimilar, opensIn.ToString().ToLowerInvariant());
        return new ApprovalResult(moved, sent.Count, copyCatalog);
    }

    /// <summary>Moves every photo back from <c>_Rejects</c> (the colours are kept) and withdraws the picks
    /// list. The shoot's catalog stays, with whatever was done in it. Returns how many photos moved.</summary>
    public int Undo(IProgress<double>? progress = null)
    {
        // No photo counts as a reject here, so everything in _Rejects moves back and nothing moves
        // in.
        int moved = MoveAll(project.Database.GetCullImages(), _ => false, progress).Out;
        if (File.Exists(project.Paths.PicksManifest)) File.Delete(project.Paths.PicksManifest);
        // Clearing the state makes ApprovedAt null.
        project.Database.SetState(ApprovedKey, null);
        return moved;
    }

    /// <summary>
    /// The groups with no pick, as the first photo of each: a group nothing in which is a pick, unless
    /// every photo in it is a reject (that group was turned down on purpose). A photo outside any group
    /// is a group of its own.
    /// </summary>
    public static IReadOnlyList<CullImage> UnpickedGroups(IEnumerable<CullImage> images) =>
        images.GroupBy(i => i.GroupIndex ?? -1 - i.Id)
            .Where(g => !g.Any(i => i.Status == CullStatus.Pick) && g.Any(i => i.Status != CullStatus.Reject))
            .Select(g => g.First())
            .ToList();

    /// <summary>Puts each photo where its colour says: in <c>Images/_Rejects</c> when <paramref name="inRejects"/>
    /// holds, else back in <c>Images</c> at the same place, keeping the database's path in step. Returns how
    /// many photos moved in and how many moved out.</summary>
    private (int In, int Out) MoveAll(IReadOnlyList<CullImage> images, Func<CullImage, bool> inRejects, IProgress<double>? progress)
    {
        const string imagesPrefix = "Images/";
        const string rejectsPrefix = imagesPrefix + RejectsFolderName + "/";
        int movedIn = 0, movedOut = 0;
        for (int n = 0; n < images.Count; n++)
        {
            // Reports 0–100 before each photo: with 200 photos, photo 50 reports 25. A final 100
            // follows the loop.
            progress?.Report(100.0 * n / images.Count);
            var image = images[n];
            // Relative paths use forward slashes, so a plain ordinal prefix test is enough.
            bool inRejectsFolder = image.RelativePath.StartsWith(rejectsPrefix, StringComparison.Ordinal);
            // Skipped when the photo is already where its colour says, or when it lies outside
            // Images/.
            if (inRejectsFolder == inRejects(image) || !image.RelativePath.StartsWith(imagesPrefix, StringComparison.Ordinal))
                continue;

            // Subfolders are kept: "Images/a/b.jpg" and "Images/_Rejects/a/b.jpg" map to each
            // other.
            string target = inRejectsFolder
                ? imagesPrefix + image.RelativePath[rejectsPrefix.Length..]
                : rejectsPrefix + image.RelativePath[imagesPrefix.Length..];
            string from = FullPath(image.RelativePath), to = FullPath(target);
            // File.Move without overwrite throws if a file already sits at the target.
            if (File.Exists(from))
            {
                // The target is always under the project root, so its directory name is not null.
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Move(from, to);
                if (inRejectsFolder) movedOut++; else movedIn++;
            }
            else if (!File.Exists(to))
            {
                continue; // gone from both places: left as the database knows it
            }
            // Moved but not recorded (a crash in between) is recorded now.
            project.Database.SetRelativePath(image.Id, target);
        }
        progress?.Report(100);
        return (movedIn, movedOut);
    }

    private string FullPath(string relativePath) =>
        Path.Combine(project.Paths.Root, relativePath.Replace('/', Path.DirectorySeparatorChar));

    private static string SafeFileName(string name)
    {
        // Characters invalid on Windows are added even where the platform list is shorter, so the
        // catalog name works on either system.
        var invalid = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        // Trailing dots and spaces go, so "Wedding. " becomes "Wedding".
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        // A name made only of spaces or dots falls back to "Catalog".
        return safe == "" ? "Catalog" : safe;
    }

    /// <summary>picks.json as the PelvaDex Lightroom plug-in and ClearGrade read it: paths relative to the
    /// project root, with forward slashes; label "pick" or "similar".</summary>
    private sealed record PicksManifest(int Version, string Shoot, string Approved, IReadOnlyList<PickEntry> Photos);

    /// <summary>
    /// Path holds the project-relative path with forward slashes; it is written as "path".
    /// </summary>
    private sealed record PickEntry(string Path, string Label);
}
