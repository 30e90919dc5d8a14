using PelvaDex.Core.Faces;
using PelvaDex.Core.Projects;
using PelvaDex.Core.Settings;

namespace PelvaDex.Core.Culling;

/// <summary>What ranking needs to know of one photo.</summary>
public sealed record SuggestionInput(long Id, int? GroupIndex, CullStatus Status, bool Confirmed, double? Focus, IReadOnlyList<FaceResult> Faces);

/// <summary>Turns a photo into the features <see cref="RankWeights"/> scores.</summary>
public static class Suggester
{
    /// <summary>The photo's group; a photo in no group is a group of its own.</summary>
    public static long GroupKey(SuggestionInput input) => input.GroupIndex ?? -1 - input.Id;

    /// <summary>
    /// With judged faces: how sharp they are, how many have their eyes open, how the key people
    /// fare (sharp and eyes open; all faces when none is a key person) and the frame's focus
    /// against the group's best. Without: the focus against the group's best, and against the
    /// project's sharp threshold.
    /// </summary>
    public static RankFeatures Features(SuggestionInput m, double maxFocus, ProjectThresholds t, IReadOnlyList<KeyPerson>? people)
    {
        var focus = m.Focus ?? 0;
        var relativeFocus = maxFocus > 0 ? Math.Clamp(focus / maxFocus, 0, 1) : 0;
        var judged = m.Faces.Where(f => FaceScoring.BandOf(f, t) != FaceBand.Ignored).ToList();
        if (judged.Count == 0)
            return new RankFeatures(false, [Math.Round(relativeFocus, 4), Math.Round(Math.Min(1, focus / t.SharpGreenMin), 4)], false);

        static double Quality(FaceResult f) => (f.Sharpness ?? 0) * (FaceScoring.EyesClosed(f) ? 0 : 1);
        var sharpness = judged.Average(f => f.Sharpness ?? 0);
        var eyesOpen = judged.Count(f => !FaceScoring.EyesClosed(f)) / (double)judged.Count;
        var keyFaces = people is { Count: > 0 }
            ? People.MatchAll(judged, people).Select((p, i) => (p, i)).Where(x => x.p is not null).Select(x => judged[x.i]).ToList()
            : [];
        var key = (keyFaces.Count > 0 ? keyFaces : judged).Average(Quality);
        return new RankFeatures(true,
            [Math.Round(sharpness, 4), Math.Round(eyesOpen, 4), Math.Round(key, 4), Math.Round(relativeFocus, 4)],
            judged.Any(FaceScoring.EyesClosed));
    }
}
