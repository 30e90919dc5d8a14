/*
 * Exercises grouping and the automatic cull against a temporary project. Two tests write only
 * database rows with hinted camera model and capture time, so grouping runs without any image
 * files. The burst test instead makes real JPEGs, copies them in through the ingest service and
 * runs the preview service, then reads back the stored groups, suggestions and statuses. Each test
 * owns its project through a using declaration, so the project folder is removed even when an
 * assertion fails.
 */
using PelvaDex.Core.Culling;
using PelvaDex.Core.Grouping;
using PelvaDex.Core.Imaging;
using PelvaDex.Core.Ingest;
using PelvaDex.Core.Projects;
using Xunit;

namespace PelvaDex.Tests;

public class GroupingTests
{
    private static readonly DateTime Start = new(2026, 6, 20, 14, 0, 0);

    /// <summary>
    /// Adds an image row that has no file on disk and sets its camera model and capture time as
    /// hints, which are the only grouping inputs given here; returns the new row id.
    /// </summary>
    private static long Add(MadePhotos.TempProject temp, string name, string model, DateTime taken)
    {
        var id = temp.Project.Database.AddImage(new ImageRecord("Images/" + name, 1, DateTime.UtcNow, name));
        temp.Project.Database.SetHints(id, new ImageMetadata { Model = model, CaptureTime = taken });
        return id;
    }

    [Fact]
    public void Photos_group_by_the_time_gap_with_each_cameras_clock_corrected()
    {
        using var temp = new MadePhotos.TempProject();
        var a1 = Add(temp, "a1.jpg", "Camera A", Start);
        var a2 = Add(temp, "a2.jpg", "Camera A", Start.AddSeconds(1.5));
        var a3 = Add(temp, "a3.jpg", "Camera A", Start.AddSeconds(10));
        var b1 = Add(temp, "b1.jpg", "Camera B", Start.AddHours(-1).AddSeconds(2.5)); // its clock is an hour slow
        var db = temp.Project.Database;
        // Throws if the image is missing or has not been grouped, so a lookup made before Regroup
        // fails instead of comparing nulls.
        int Group(long id) => db.GetCullImage(id)!.GroupIndex!.Value;

        // a1 to a2 is 1.5 s and a2 to a3 is 8.5 s, so the assertions need a 1.5 s gap to join a
        // group and an 8.5 s gap to split one; b1 sits about an hour earlier and stays apart.
        Assert.True(new GroupingService(temp.Project).Regroup());
        Assert.Equal(Group(a1), Group(a2));
        Assert.NotEqual(Group(a2), Group(a3));
        Assert.NotEqual(Group(a2), Group(b1));

        // The 3600 s offset moves b1 to Start plus 2.5 s, one second after a2, so it joins a1 and
        // a2, while a3 stays 7.5 s further on. Regroup is expected to report true when the groups
        // change and false on the third call, where nothing does.
        db.SetCameraOffset(new CameraOffset("Camera B", "Camera B", 3600));
        Assert.True(new GroupingService(temp.Project).Regroup());
        Assert.Equal(Group(a2), Group(b1));
        Assert.NotEqual(Group(b1), Group(a3));
        Assert.False(new GroupingService(temp.Project).Regroup());
    }

    [Fact]
    public void In_a_burst_the_sharpest_frame_is_suggested_and_picked_and_a_different_scene_is_its_own_group()
    {
        using var temp = new MadePhotos.TempProject();
        // Seed 7 gives the three burst frames the same scene, differing only in blur (8, none, 3)
        // and half a second apart; seed 99 is another scene 0.5 s after the last burst frame, a
        // gap that joined photos in the test above.
        var sources = new[]
        {
            temp.Source("burst-1.jpg", MadePhotos.Jpeg(800, 600, 7, Start, blur: 8)),
            temp.Source("burst-2.jpg", MadePhotos.Jpeg(800, 600, 7, Start.AddSeconds(0.5))),
            temp.Source("burst-3.jpg", MadePhotos.Jpeg(800, 600, 7, Start.AddSeconds(1), blur: 3)),
            temp.Source("other.jpg", MadePhotos.Jpeg(800, 600, 99, Start.AddSeconds(1.5))),
        };
        // Wait blocks until the copy finishes, and the preview pass then runs over the copied
        // files before any group or suggestion is read back.
        new IngestService(temp.Project).CopyAsync(sources, new ImmediateProgress<IngestProgress>(_ => { }), CancellationToken.None).Wait();
        new PreviewService(temp.Project).RunAsync(new ImmediateProgress<PreviewProgress>(_ => { }), CancellationToken.None).Wait();

        var images = temp.Project.Database.GetCullImages().ToDictionary(i => i.FileName);
        var burst = new[] { "burst-1.jpg", "burst-2.jpg", "burst-3.jpg" }.Select(n => images[n]).ToList();
        Assert.Single(burst.Select(i => i.GroupIndex).Distinct());
        Assert.NotEqual(burst[0].GroupIndex, images["other.jpg"].GroupIndex);
        // Only the unblurred frame may be suggested, and it is expected to be picked with a reason
        // naming it sharpest; the most blurred frame is rejected, and the lone other scene is
        // suggested on its own.
        Assert.Equal(["burst-2.jpg"], burst.Where(i => i.Suggested).Select(i => i.FileName));
        Assert.Equal(CullStatus.Pick, images["burst-2.jpg"].Status);
        Assert.Contains("sharpest in group", images["burst-2.jpg"].SuggestReason);
        Assert.Equal(CullStatus.Reject, images["burst-1.jpg"].Status);
        Assert.True(images["other.jpg"].Suggested);
    }

    [Fact]
    public void The_auto_cull_keeps_the_persons_own_colours_unless_told_to_start_over()
    {
        using var temp = new MadePhotos.TempProject();
        var db = temp.Project.Database;
        var sharp = Add(temp, "sharp.jpg", "Camera A", Start);
        var soft = Add(temp, "soft.jpg", "Camera A", Start.AddSeconds(1));
        db.SetFocus(sharp, 0.9);
        db.SetFocus(soft, 0.5);
        // The two rows are one second apart, so Regroup puts them in one group before the person's
        // confirmed Reject is set on the sharper one.
        new GroupingService(temp.Project).Regroup();
        db.SetStatus(sharp, CullStatus.Reject, confirmed: true);

        // With own colours kept, the confirmed Reject survives although the sharp frame is still
        // marked suggested, and the soft frame becomes Similar; passing keepOwnColours: false
        // replaces the person's choice with an unconfirmed Pick.
        new SuggestionService(temp.Project).Apply();
        Assert.Equal((CullStatus.Reject, true), (db.GetCullImage(sharp)!.Status, db.GetCullImage(sharp)!.Confirmed));
        Assert.True(db.GetCullImage(sharp)!.Suggested);
        Assert.Equal(CullStatus.Similar, db.GetCullImage(soft)!.Status);

        new SuggestionService(temp.Project).Apply(keepOwnColours: false);
        Assert.Equal((CullStatus.Pick, false), (db.GetCullImage(sharp)!.Status, db.GetCullImage(sharp)!.Confirmed));
    }
}
