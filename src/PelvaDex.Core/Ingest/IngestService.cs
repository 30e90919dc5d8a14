using System.Security.Cryptography;
using PelvaDex.Core.Projects;

namespace PelvaDex.Core.Ingest;

/// <summary>Where a copy has got to.</summary>
public enum IngestPhase { Scanning, Copying, Verifying, Adding }

/// <summary>One progress report of a copy: the phase, files and bytes done of the total, and the file in hand.</summary>
public sealed record IngestProgress(IngestPhase Phase, int FilesDone, int FilesTotal, long BytesDone, long BytesTotal, string? CurrentFile);

/// <summary>A file that could not be brought in, and why, in plain words.</summary>
public sealed record IngestIssue(string Path, string Message);

/// <summary>What one copy did: photos copied, duplicates and other files skipped, and what went wrong.</summary>
public sealed record IngestResult(
    int Copied,
    int Duplicates,
    IReadOnlyList<string> SkippedVideos,
    IReadOnlyList<string> SkippedOther,
    IReadOnlyList<IngestIssue> HashMismatches,
    IReadOnlyList<IngestIssue> Errors,
    bool Cancelled);

/// <summary>What a look through the Images folder found: photos added, the project's total, and photos gone missing.</summary>
public sealed record ScanResult(int Added, int Total, IReadOnlyList<string> Missing);

/// <summary>
/// Brings photos into a project's Images folder from a card, files or folders: every copy is checked
/// against its original by SHA-256, a photo already in the project is skipped, and videos and other
/// files are counted but not copied.
/// </summary>
public sealed class IngestService(Project project)
{
    /// <summary>The photo formats a project takes (the same list as the file picker's).</summary>
    internal static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cr3", ".cr2", ".raf", ".nef", ".arw", ".dng", ".orf", ".rw2",
        ".jpg", ".jpeg", ".heic", ".heif", ".hif", ".tif", ".tiff",
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".avi", ".mts", ".m2ts", ".mxf", ".crm", ".mkv", ".m4v", ".3gp", ".wmv", ".mpg",
    };

    /// <summary>
    /// Copies the photos found in <paramref name="sources"/> (files, or folders with their subfolders)
    /// into the Images folder. A cancel lets the file in hand finish, then stops.
    /// </summary>
    public Task<IngestResult> CopyAsync(IReadOnlyList<string> sources, IProgress<IngestProgress> progress, CancellationToken ct)
        => Task.Run(() => Copy(sources, progress, ct));

    private IngestResult Copy(IReadOnlyList<string> sources, IProgress<IngestProgress> progress, CancellationToken ct)
    {
        // The totals are still unknown while the sources are being listed, so the scan reports
        // zeros.
        progress.Report(new(IngestPhase.Scanning, 0, 0, 0, 0, null));
        var photos = new List<FileInfo>();
        var videos = new List<string>();
        var other = new List<string>();
        var mismatches = new List<IngestIssue>();
        var errors = new List<IngestIssue>();
        foreach (var source in sources)
        {
            IEnumerable<string> files;
            // A source that is neither a folder nor a file is reported as an error; the other
            // sources still go ahead.
            if (Directory.Exists(source))
                files = Directory.EnumerateFiles(source, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true });
            else if (File.Exists(source))
                files = [source];
            else
            {
                errors.Add(new(source, "Not found."));
                continue;
            }
            foreach (var file in files)
            {
                var ext = Path.GetExtension(file);
                if (ImageExtensions.Contains(ext)) photos.Add(new FileInfo(file));
                else if (VideoExtensions.Contains(ext)) videos.Add(file);
                else other.Add(file);
            }
        }

        // The byte total uses each photo's length as read during the scan.
        long bytesTotal = photos.Sum(f => f.Length), bytesDone = 0;
        int copied = 0, duplicates = 0, done = 0;
        // New records reach the database only at the end, so HasHash can't see photos from this
        // run; seen catches the same photo coming twice in one run.
        var seen = new HashSet<string>();
        var added = new List<ImageRecord>();
        var cancelled = false;
        try
        {
            foreach (var photo in photos)
            {
                // Cancellation is checked only between files, so the file in hand always finishes.
                if (ct.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }
                progress.Report(new(IngestPhase.Copying, done, photos.Count, bytesDone, bytesTotal, photo.FullName));
                string? hash = null, target = null;
                try
                {
                    // The original is hashed before copying, so a duplicate costs a read but no
                    // copy.
                    hash = Hash(photo.FullName);
                    if (!seen.Add(hash) || project.Database.HasHash(hash))
                    {
                        duplicates++;
                    }
                    else
                    {
                        target = FreeName(photo.Name);
                        File.Copy(photo.FullName, target);
                        // The copy keeps the original's modified time, which the record stores
                        // too.
                        File.SetLastWriteTimeUtc(target, photo.LastWriteTimeUtc);
                        progress.Report(new(IngestPhase.Verifying, done, photos.Count, bytesDone, bytesTotal, photo.FullName));
                        if (Hash(target) != hash)
                        {
                            File.Delete(target);
                            // Dropping the hash lets another copy of the same photo later in this
                            // run be tried.
                            seen.Remove(hash);
                            mismatches.Add(new(photo.FullName, "the copy differs from the original, so it was removed. Try copying it again."));
                        }
                        else
                        {
                            added.Add(new ImageRecord(RelativePath(target), photo.Length, photo.LastWriteTimeUtc, hash, photo.FullName));
                            copied++;
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A failed copy leaves no part behind and the photo free to come in from another copy of it.
                    if (hash is not null) seen.Remove(hash);
                    if (target is not null && File.Exists(target)) File.Delete(target);
                    errors.Add(new(photo.FullName, ex.Message));
                }
                // Duplicates and failures count as done too, so progress always reaches the total.
                done++;
                bytesDone += photo.Length;
            }
        }
        finally
        {
            // What was copied joins the project even when the copy stops part way.
            progress.Report(new(IngestPhase.Adding, done, photos.Count, bytesDone, bytesTotal, null));
            foreach (var record in added)
                project.Database.AddImage(record);
        }
        return new IngestResult(copied, duplicates, videos, other, mismatches, errors, cancelled);
    }

    /// <summary>
    /// Adds the photos put into the Images folder by hand (its rejects folder aside), and names the
    /// project's photos that are no longer there.
    /// </summary>
    public ScanResult ScanImagesFolder()
    {
        var db = project.Database;
        var paths = project.Paths;
        var known = db.GetImageRecords();
        var knownPaths = known.Select(r => r.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Directory.CreateDirectory(paths.Images);
        var added = 0;
        foreach (var file in Directory.EnumerateFiles(paths.Images, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
        {
            // The separator is appended so a sibling folder whose name merely starts with the
            // rejects folder's name isn't skipped.
            if (!ImageExtensions.Contains(Path.GetExtension(file)) || file.StartsWith(paths.Rejects + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                continue;
            var relative = RelativePath(file);
            // Paths are compared ignoring case, so a file already known under other casing isn't
            // added twice.
            if (knownPaths.Contains(relative))
                continue;
            var hash = Hash(file);
            // A file whose content is already in the project under another path isn't added.
            if (db.HasHash(hash))
                continue;
            var info = new FileInfo(file);
            db.AddImage(new ImageRecord(relative, info.Length, info.LastWriteTimeUtc, hash));
            added++;
        }
        // A photo counts as missing only when it is neither at its path nor, by file name, in the
        // rejects folder.
        var missing = known
            .Where(r => !File.Exists(Path.Combine(paths.Root, r.RelativePath))
                        && !File.Exists(Path.Combine(paths.Rejects, Path.GetFileName(r.RelativePath))))
            .Select(r => r.RelativePath)
            .ToList();
        return new ScanResult(added, db.GetImageCount(), missing);
    }

    /// <summary>A size in plain words: "812 KB", "4.2 GB".</summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        // 4,404,019 bytes divides to 4300.8 KB and then 4.2 MB. The loop stops at TB however large
        // the value.
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Below 1024 the exact count is shown without decimals, e.g. "812 bytes".
        return unit == 0 ? $"{bytes} bytes" : $"{value:0.#} {units[unit]}";
    }

    /// <summary>
    /// Stored paths always use '/', whatever the system's separator.
    /// </summary>
    private string RelativePath(string file) => Path.GetRelativePath(project.Paths.Root, file).Replace('\\', '/');

    /// <summary>The file's name in Images, numbered when another photo already has it.</summary>
    private string FreeName(string name)
    {
        var target = Path.Combine(project.Paths.Images, name);
        // If IMG_0001.CR3 is taken, the next tries are IMG_0001-2.CR3, then IMG_0001-3.CR3, and so
        // on.
        for (var n = 2; File.Exists(target); n++)
            target = Path.Combine(project.Paths.Images, $"{Path.GetFileNameWithoutExtension(name)}-{n}{Path.GetExtension(name)}");
        return target;
    }

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        // Hashes are lowercase hex so they compare as plain strings against stored ones.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
