/*
 * Summarises a culling project into a ShootStats record of counts and per-group outcomes. The
 * Project overload reads images, face lists and the "people" state from the database, then
 * delegates to the list overload. That overload groups the images, ranks each group by suggestion
 * score and classifies how the user's picks relate to the suggested images. It also tallies the
 * totals. ReasonCodes turns a suggestion's free-text reason into slug codes.
 */
using PelvaDex.Core.Faces;
using PelvaDex.Core.Projects;

namespace PelvaDex.Core.Telemetry;

public static class CullStats
{
    private static readonly string[] OwnWords = { "face", "faces", "all faces", "nothing looks" };

    private static readonly (string Tail, string Code)[] KeyTails =
    {
        (" mostly sharp", "key-mostly-sharp"), (" sharp", "key-sharp"),
        (" out of focus", "key-out-of-focus"), ("'s eyes closed", "key-eyes-closed"),
    };

    public static ShootStats From(Project project)
    {
        IReadOnlyList<CullImage> images = project.Database.GetCullImages();
        Dictionary<long, List<FaceResult>> faces = project.Database.GetFaces();
        bool keyPeopleChosen = !string.IsNullOrEmpty(project.Database.GetState("people"));
        return From(project.Info.ProjectTypeName, images, id => faces.TryGetValue(id, out List<FaceResult>? found) ? found.Count : 0, keyPeopleChosen);
    }

    public static ShootStats From(string projectType, IReadOnlyList<CullImage> images, Func<long, int> faceCount, bool keyPeopleChosen)
    {
        // The ?? binds looser than the subtraction, so an image without a group index gets the key
        // -1 - Id (Id 7 gives -8). Each ungrouped image therefore forms its own group.
        var groups = images.GroupBy(i => i.GroupIndex ?? -1 - i.Id).Select(g => g.ToList()).ToList();
        var details = new List<GroupStats>();
        int agreeable = 0;
        int agreed = 0;

        foreach (List<CullImage> group in groups)
        {
            // Missing scores sort as -1.0, behind scored images, and ties fall back to ascending
            // Id.
            var ranked = group.OrderByDescending(i => i.SuggestScore ?? -1.0).ThenBy(i => i.Id).ToList();
            HashSet<long> suggested = group.Where(i => i.Suggested).Select(i => i.Id).ToHashSet();
            List<CullImage> picked = group.Where(i => i.Status == CullStatus.Pick).ToList();
            // Each pick's rank is 1-based within the score order, and the ranks are sorted
            // ascending: a pick ranked second gives 2.
            List<int> pickedRanks = picked.Select(p => ranked.FindIndex(r => r.Id == p.Id) + 1).Order().ToList();
            // The tests run in order: no pick, no suggestion, no overlap with the suggestion, more
            // picks than suggestions, and otherwise Kept.
            GroupOutcome outcome = picked.Count == 0
                ? GroupOutcome.NoPick
                : suggested.Count == 0
                    ? GroupOutcome.PickedWithoutSuggestion
                    : !picked.Any(p => suggested.Contains(p.Id))
                        ? GroupOutcome.Swapped
                        : picked.Count > suggested.Count ? GroupOutcome.Extended : GroupOutcome.Kept;

            // Only groups with a suggestion count toward agreement, and only the outcome Kept
            // counts as agreed.
            if (suggested.Count > 0)
            {
                agreeable++;
                if (outcome == GroupOutcome.Kept)
                {
                    agreed++;
                }
            }

            // Falls back to the top-ranked image. ranked is never empty because each group holds
            // at least one image.
            CullImage suggestion = group.FirstOrDefault(i => i.Suggested) ?? ranked[0];
            // Gap between the two highest scores: 0.82 and 0.7 give 0.12. It is null for a single
            // image or when either of the top two scores is missing.
            double? gap = ranked.Count > 1 && ranked[0].SuggestScore is double top && ranked[1].SuggestScore is double second
                ? Math.Round(top - second, 3) : null;
            string? reason = ReasonCodes(suggestion.SuggestReason);
            int people = faceCount(suggestion.Id);
            // Buckets the face count on the suggested image: 3 faces give "2-4".
            string bucket = people switch { 0 => "0", 1 => "1", < 5 => "2-4", _ => "5+" };
            details.Add(new GroupStats(group.Count, outcome, reason, gap, bucket,
                reason?.Contains("key-") == true, pickedRanks, group.Any(i => i.Confirmed)));
        }

        var cameras = images.GroupBy(i => string.IsNullOrWhiteSpace(i.CameraModel) ? "unknown" : i.CameraModel.Trim())
            .ToDictionary(g => g.Key, g => g.Count());

        return new ShootStats(projectType, images.Count,
            groups.Count(g => g.Count > 1), groups.Count(g => g.Count == 1), cameras,
            images.Count(i => i.Status == CullStatus.Pick), images.Count(i => i.Status == CullStatus.Similar),
            images.Count(i => i.Status == CullStatus.Reject), images.Count(i => i.Status == CullStatus.None),
            details.Count(d => d.Outcome == GroupOutcome.Kept),
            details.Count(d => d.Outcome == GroupOutcome.Swapped),
            details.Count(d => d.Outcome is GroupOutcome.Added or GroupOutcome.PickedWithoutSuggestion),
            details.Count(d => !d.Touched),
            images.Count(i => i.Status == CullStatus.Reject && i.Confirmed),
            keyPeopleChosen, details)
        {
            Agreement = agreeable == 0 ? null : Math.Round(agreed / (double)agreeable, 3),
        };
    }

    /// <summary>
    /// Returns null for blank input. Otherwise each '·'-separated part becomes a code, and the
    /// codes are rejoined with " · ".
    /// </summary>
    public static string? ReasonCodes(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return null;
        }
        IEnumerable<string> parts = reason.Split('·', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part =>
            {
                // Order matters: " mostly sharp" is tried before " sharp", which it also ends
                // with.
                foreach ((string tail, string code) in KeyTails)
                {
                    if (part.EndsWith(tail, StringComparison.Ordinal))
                    {
                        string name = part[..^tail.Length];
                        // Listed words and names with digits fall through to the slug: "Guest 2
                        // sharp" gives "guest-sharp", while "Guest sharp" gives "key-sharp".
                        if (OwnWords.Contains(name) || name.Any(char.IsDigit))
                        {
                            break;
                        }
                        return code;
                    }
                }
                return Slug(new string(part.Where(c => !char.IsDigit(c) && c is not ('(' or ')')).ToArray()).Trim());
            });
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Lowercases the text, splits it on spaces and apostrophes and joins the words with hyphens.
    /// </summary>
    private static string Slug(string text) =>
        string.Join('-', text.ToLowerInvariant().Split([' ', '\''], StringSplitOptions.RemoveEmptyEntries));
}
