using PelvaDex.Core.Projects;

namespace PelvaDex.Core.Grouping;

/// <summary>
/// Puts a project's photos into groups of similar shots: in capture-time order (each camera's clock
/// corrected by its offset), a photo joins the one before it when it was taken within the project's
/// time gap and, where both have been compared, looks at least as alike as its similarity threshold.
/// A photo with no capture time is a group of its own.
/// </summary>
public sealed class GroupingService(Project project)
{
    /// <summary>Groups every photo again and saves the groups; true when any photo's group changed.</summary>
    public bool Regroup()
    {
        var db = project.Database;
        var t = project.Info.Thresholds;
        var offsets = db.GetCameraOffsets().ToDictionary(o => o.CameraKey, o => o.OffsetSeconds);
        var prints = db.GetFingerprints();
        // GetCullImages is already in this order: capture time corrected by the camera's offset.
        var images = db.GetCullImages()
            .Select(i => (i.Id, i.GroupIndex, Time: i.CaptureTime?.AddSeconds(i.CameraKey is { } key ? offsets.GetValueOrDefault(key) : 0)))
            .ToList();

        var groups = new Dictionary<long, int>();
        var group = -1;
        (long Id, int? GroupIndex, DateTime? Time)? previous = null;
        foreach (var image in images)
        {
            var joins = previous is { Time: { } before } last && image.Time is { } now
                && (now - before).TotalSeconds <= t.GroupTimeGapSeconds
                && (!prints.TryGetValue(last.Id, out var a) || !prints.TryGetValue(image.Id, out var b)
                    || Fingerprint.Similarity(a, b) >= t.GroupSimilarityMin);
            if (!joins)
                group++;
            groups[image.Id] = group;
            previous = image;
        }
        db.SetGroups(groups);
        return images.Any(i => i.GroupIndex != groups[i.Id]);
    }
}
