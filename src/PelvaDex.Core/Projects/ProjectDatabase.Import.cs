namespace PelvaDex.Core.Projects;

/// <summary>The preview pass's queries: what is still to do, and each photo's visual fingerprint.</summary>
public sealed partial class ProjectDatabase
{
    /// <summary>The photos whose previews are still to be made, with their path and EXIF orientation.</summary>
    internal IReadOnlyList<(long Id, string RelativePath, int Orientation)> GetPendingPreviews() =>
        Query("SELECT id, rel_path, orientation FROM images WHERE preview_state = $pending ORDER BY id",
            r => (r.GetInt64(0), r.GetString(1), r.IsDBNull(2) ? 1 : r.GetInt32(2)), ("$pending", (int)PreviewState.Pending));

    /// <summary>The photos with a preview whose faces and focus have not been checked yet.</summary>
    internal IReadOnlyList<long> GetUncheckedFocus() =>
        Query("SELECT id FROM images WHERE preview_state = $ready AND focus IS NULL ORDER BY id",
            r => r.GetInt64(0), ("$ready", (int)PreviewState.Ready));

    /// <summary>The photos with a preview that have not been given a fingerprint yet.</summary>
    internal IReadOnlyList<long> GetUnfingerprinted() =>
        Query("SELECT id FROM images WHERE preview_state = $ready AND fingerprint IS NULL ORDER BY id",
            r => r.GetInt64(0), ("$ready", (int)PreviewState.Ready));

    internal void SetFingerprint(long id, byte[] fingerprint) =>
        Execute("UPDATE images SET fingerprint = $print WHERE id = $id", ("$id", id), ("$print", fingerprint));

    /// <summary>Every photo's fingerprint, keyed by image id.</summary>
    internal Dictionary<long, byte[]> GetFingerprints() =>
        Query("SELECT id, fingerprint FROM images WHERE fingerprint IS NOT NULL", r => (Id: r.GetInt64(0), Print: (byte[])r.GetValue(1)))
            .ToDictionary(x => x.Id, x => x.Print);
}
