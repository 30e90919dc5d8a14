using System.Globalization;
using PelvaDex.Core.Faces;
using PelvaDex.Core.Projects;
using PelvaDex.Core.Settings;

namespace PelvaDex.Core.Culling;

/// <summary>
/// The auto cull. In each group the photos are ranked by <see cref="Suggester.Features"/> under the
/// project type's weights, and the best is suggested with its reason in plain words. Then every photo
/// whose colour the person has not set is coloured: the group's best is a pick, so every moment keeps
/// one; of the others, one that is clearly worse (its faces out of focus, eyes closed, or with no face
/// to judge a frame that nothing in is sharp) is a reject, and the rest are similar.
/// </summary>
public sealed class SuggestionService(Project project)
{
    /// <summary>
    /// Suggests and colours every group. With <paramref name="keepOwnColours"/> false, the person's own
    /// colours are cleared too and everything is coloured afresh.
    /// </summary>
    public void Apply(bool keepOwnColours = true)
    {
        var db = project.Database;
        var t = project.Info.Thresholds;
        var people = People.Load(db);
        var weights = Learning.WeightsFor(project.Info.ProjectTypeName);
        foreach (var group in db.GetSuggestionInputs().GroupBy(Suggester.GroupKey))
        {
            var members = group.ToList();
            var maxFocus = members.Max(m => m.Focus ?? 0);
            var ranked = members
                .Select(m => (Input: m, Features: Suggester.Features(m, maxFocus, t, people)))
                .Select(x => (x.Input, x.Features, Score: Math.Round(weights.Score(x.Features), 4)))
                .ToList();
            var best = ranked.MaxBy(x => x.Score).Input.Id;
            foreach (var (m, features, score) in ranked)
            {
                var suggested = m.Id == best;
                db.SetSuggestion(m.Id, suggested, suggested ? Reason(m, maxFocus, members.Count, people, t) : null, score);
                if (keepOwnColours && m.Confirmed)
                    continue;
                var colour = suggested ? CullStatus.Pick : ClearlyWorse(m, features, t) ? CullStatus.Reject : CullStatus.Similar;
                if (colour != m.Status || m.Confirmed)
                    db.SetStatus(m.Id, colour, confirmed: false);
            }
        }
    }

    private static bool ClearlyWorse(SuggestionInput m, RankFeatures features, ProjectThresholds t)
        => features.EyesClosed
           || FaceScoring.Summarize(m.Faces, t).Band is FaceBand.Bad
           || (!features.HasFaces && m.Focus < t.SharpAmberMin);

    /// <summary>Why the photo is its group's best, in the words <see cref="Telemetry.CullStats.ReasonCodes"/> reads.</summary>
    private static string Reason(SuggestionInput m, double maxFocus, int groupSize, IReadOnlyList<KeyPerson> people, ProjectThresholds t)
    {
        var parts = new List<string>();
        var judged = m.Faces.Where(f => FaceScoring.BandOf(f, t) != FaceBand.Ignored).ToList();
        var keys = People.MatchAll(judged, people);
        for (var i = 0; i < judged.Count; i++)
        {
            if (keys[i] is not { } person)
                continue;
            var role = people[person].Role;
            parts.Add(role + FaceScoring.BandOf(judged[i], t) switch
            {
                FaceBand.Sharp => " sharp",
                FaceBand.Maybe => " mostly sharp",
                _ => " out of focus",
            });
            if (FaceScoring.EyesClosed(judged[i]))
                parts.Add(role + "'s eyes closed");
        }
        var faces = FaceScoring.Summarize(judged, t);
        if (faces.Band is { } band)
            parts.Add(band switch
            {
                FaceBand.Sharp => judged.Count == 1 ? "face sharp" : "all faces sharp",
                FaceBand.Maybe => "faces mostly sharp",
                _ => "faces out of focus",
            });
        if (faces.EyesClosed > 0)
            parts.Add("eyes closed");
        else if (judged.Any(f => f.EyeOpenness is not null))
            parts.Add("eyes open");
        if (m.Focus is { } focus)
        {
            var percent = (focus * 100).ToString("0", CultureInfo.InvariantCulture);
            parts.Add(groupSize > 1 && focus >= maxFocus ? $"sharpest in group ({percent})"
                : judged.Count == 0 && focus < t.SharpAmberMin ? "nothing looks sharp"
                : $"focus ({percent})");
        }
        return string.Join(" · ", parts);
    }
}
