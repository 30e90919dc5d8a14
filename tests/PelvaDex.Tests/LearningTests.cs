/*
 * Tests the learning store and the cull statistics. Learning is used through static members, so
 * each test instance points it at a file in its own temporary folder and enables it. Dispose
 * disables it and deletes the folder. The collection attribute keeps these tests from running in
 * parallel with others in that collection. Projects are built directly in the database with focus
 * scores, confirmed statuses and groups, and no image files.
 */
using PelvaDex.Core.Culling;
using PelvaDex.Core.Projects;
using PelvaDex.Core.Settings;
using PelvaDex.Core.Telemetry;

namespace PelvaDex.Tests;

[Collection("Global state")]
public sealed class LearningTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pelvadex-learning-").FullName;

    public LearningTests()
    {
        Learning.UseFile(Path.Combine(_folder, "learning.json"));
        Learning.Enabled = true;
    }

    public void Dispose()
    {
        Learning.Enabled = false;
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>A shoot of <paramref name="groups"/> groups of three, where the person picked the sharpest and rejected the softest.</summary>
    private Project Shoot(string name, int groups)
    {
        // Each group holds three rows, all confirmed: focus 0.9 picked, 0.6 left unset and 0.3
        // rejected. order maps each row id to its group number for SetGroups.
        var project = new ProjectService().Create(Path.Combine(_folder, name), name, ProjectType.Defaults[0], new DateOnly(2026, 5, 1));
        var db = project.Database;
        var order = new Dictionary<long, int>();
        for (var g = 0; g < groups; g++)
        {
            foreach (var (focus, status) in new[] { (0.9, CullStatus.Pick), (0.6, CullStatus.None), (0.3, CullStatus.Reject) })
            {
                var id = db.AddImage(new ImageRecord($"Images/{g}-{focus}.jpg", 1, DateTime.UtcNow));
                db.SetFocus(id, focus);
                db.SetStatus(id, status, confirmed: true);
                order[id] = g;
            }
        }
        db.SetGroups(order);
        return project;
    }

    [Fact]
    public void LearningRecordsAShootReplacesItOnASecondSaveAndFitsOnceATypeHasEnoughGroups()
    {
        using var first = Shoot("First", 6);
        // Recording the same project twice returns its 6 groups both times yet leaves one shoot of
        // 6 groups in the summary, so the second save replaces the first. At 6 groups the type is
        // not yet in use, and the default weights instance itself is returned.
        Assert.Equal(6, Learning.Record(first));
        Assert.Equal(6, Learning.Record(first));
        var summary = Assert.Single(Learning.Summaries());
        Assert.Equal(("Wedding", 1, 6, false), (summary.ProjectType, summary.Shoots, summary.Groups, summary.InUse));
        Assert.Same(RankWeights.Default, Learning.WeightsFor("Wedding"));

        using var second = Shoot("Second", 6);
        Learning.Record(second);
        summary = Assert.Single(Learning.Summaries());
        // A second shoot brings the total to 12 groups, enough for fitted weights to be in use, so
        // the Frame weight is expected to move from its default.
        Assert.Equal((2, 12, true), (summary.Shoots, summary.Groups, summary.InUse));
        var fitted = Learning.WeightsFor("Wedding");
        Assert.NotEqual(RankWeights.Default.Frame, fitted.Frame);

        Learning.Forget();
        Assert.Empty(Learning.Summaries());
    }

    [Fact]
    public void CullStatsNamesEachGroupsOutcomeAndTheReasonCodes()
    {
        CullImage Photo(long id, int group, bool suggested = false, CullStatus status = CullStatus.None, double score = 0.5) =>
            new() { Id = id, GroupIndex = group, Suggested = suggested, Status = status, SuggestScore = score, CameraModel = "A" };
        // Each group follows its own pattern. Group 0 is suggested and picked, and group 1 passes
        // over its suggestion for another pick. Group 2 has the suggestion plus an extra pick,
        // group 3 a rejected suggestion and no pick, and group 4 a single photo picked with no
        // suggestion. Four Groups and one SingleShot show that group 4 is counted apart, and an
        // Agreement of 0.25 equals one Kept group out of those four.
        List<CullImage> images =
        [
            Photo(1, 0, suggested: true, status: CullStatus.Pick), Photo(2, 0),
            Photo(3, 1, suggested: true), Photo(4, 1, status: CullStatus.Pick),
            Photo(5, 2, suggested: true, status: CullStatus.Pick), Photo(6, 2, status: CullStatus.Pick),
            Photo(7, 3, suggested: true, status: CullStatus.Reject), Photo(8, 3),
            Photo(9, 4, status: CullStatus.Pick),
        ];
        var stats = CullStats.From("Wedding", images, _ => 1, keyPeopleChosen: false);
        Assert.Equal([GroupOutcome.Kept, GroupOutcome.Swapped, GroupOutcome.Extended, GroupOutcome.NoPick, GroupOutcome.PickedWithoutSuggestion],
            stats.GroupDetails.Select(g => g.Outcome));
        Assert.Equal((4, 1, 1, 1, 0.25), (stats.Groups, stats.SingleShots, stats.AutoPicksKept, stats.PicksAdded, stats.Agreement!.Value));

        // Bracketed scores and counts are dropped and each phrase becomes a lower-case hyphenated
        // code; whitespace-only input gives null.
        Assert.Equal("faces-sharp · sharpest-in-group · key-eyes-closed · key-mostly-sharp · anna-sharp",
            CullStats.ReasonCodes("faces sharp · sharpest in group (87) · Bride's eyes closed · Groom mostly sharp · Anna 2 sharp"));
        Assert.Null(CullStats.ReasonCodes(" "));
    }
}
