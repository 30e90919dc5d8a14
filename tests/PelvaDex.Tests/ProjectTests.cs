/*
 * Creates projects with ProjectService in a temp folder that Dispose deletes. It checks what
 * survives closing and reopening, which folders Create and Open refuse, and how capture times and
 * per-camera clock offsets order photos in the catalog.
 */
using PelvaDex.Core.Projects;
using PelvaDex.Core.Settings;

namespace PelvaDex.Tests;

public sealed class ProjectTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pelvadex-project-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void ProjectCreatedAndOpenedAgainKeepsItsInfoThresholdsAndState()
    {
        var root = Path.Combine(_folder, "Smith Wedding");
        var service = new ProjectService();
        Guid id;
        // The shoot name has spaces around it and Defaults[1] is used, so the reopened project
        // should hold the trimmed name and the type name Portraits.
        using (var project = service.Create(root, " Smith Wedding ", ProjectType.Defaults[1], new DateOnly(2026, 6, 20)))
        {
            id = project.Info.Id;
            Assert.True(Directory.Exists(project.Paths.Images));
            Assert.True(Directory.Exists(project.Paths.Catalog));
            // Only the time gap changes. SharpGreenMin is later compared with the type's default
            // to show that the other thresholds survive the with-copy.
            project.UpdateThresholds(project.Info.Thresholds with { GroupTimeGapSeconds = 7 });
            project.Database.SetState("app.page", "cull");
            var image = project.Database.AddImage(new ImageRecord("Images/a.jpg", 10, DateTime.UtcNow, "abc"));
            project.Database.SetStatus(image, CullStatus.Reject, confirmed: true);
        }

        // The using block above has already disposed the first project by the time Open reads the
        // same folder.
        using var reopened = service.Open(root);
        Assert.Equal(id, reopened.Info.Id);
        Assert.Equal("Smith Wedding", reopened.Info.ShootName);
        Assert.Equal("Portraits", reopened.Info.ProjectTypeName);
        Assert.Equal(new DateOnly(2026, 6, 20), reopened.Info.ShootDate);
        Assert.Equal(7, reopened.Info.Thresholds.GroupTimeGapSeconds);
        Assert.Equal(ProjectType.Defaults[1].Thresholds.SharpGreenMin, reopened.Info.Thresholds.SharpGreenMin);
        Assert.Equal("cull", reopened.Database.GetState("app.page"));
        var photo = Assert.Single(reopened.Database.GetCullImages());
        // FileName is the last segment of the stored path Images/a.jpg.
        Assert.Equal((CullStatus.Reject, true, "a.jpg"), (photo.Status, photo.Confirmed, photo.FileName));
    }

    [Fact]
    public void CreateRefusesAnExistingFolderAndOpenRefusesAFolderThatIsNoProject()
    {
        var service = new ProjectService();
        var taken = Directory.CreateDirectory(Path.Combine(_folder, "Taken")).FullName;
        // Create refuses a folder that already exists, even an empty one, and Open refuses the
        // same folder because it holds no project data.
        var created = Assert.Throws<ProjectException>(() => service.Create(taken, "Taken", ProjectType.Defaults[0], new DateOnly(2026, 1, 1)));
        Assert.Contains("already exists", created.Message);
        Assert.Throws<ProjectException>(() => service.Open(taken));
        var damaged = new ProjectPaths(Path.Combine(_folder, "Damaged"));
        Directory.CreateDirectory(damaged.Data);
        // A text file at the database path makes Open fail with a damaged-database message instead
        // of a raw exception.
        File.WriteAllText(damaged.Database, "not a database, but long enough to be read as one's header");
        Assert.Contains("has a damaged database", Assert.Throws<ProjectException>(() => service.Open(damaged.Root)).Message);
    }

    [Fact]
    public void PhotosComeInShootingOrderWithEachCamerasClockOffset()
    {
        using var project = new ProjectService().Create(Path.Combine(_folder, "Order"), "Order", ProjectType.Defaults[0], new DateOnly(2026, 1, 1));
        var db = project.Database;
        var start = new DateTime(2026, 1, 1, 12, 0, 0);
        var a = db.AddImage(new ImageRecord("Images/a.jpg", 1, DateTime.UtcNow));
        var b = db.AddImage(new ImageRecord("Images/b.jpg", 1, DateTime.UtcNow));
        db.SetHints(a, new() { Model = "A", CaptureTime = start });
        db.SetHints(b, new() { Model = "B", CaptureTime = start.AddSeconds(5) });
        Assert.Equal(["a.jpg", "b.jpg"], db.GetCullImages().Select(i => i.FileName));

        db.SetCameraOffset(new CameraOffset("B", "B", -10));
        // B's offset of -10 seconds moves its photo from start+5s to start-5s, ahead of a's photo
        // at start, so the order flips.
        Assert.Equal(["b.jpg", "a.jpg"], db.GetCullImages().Select(i => i.FileName));
        // Bodies are listed in key order here, unaffected by B's earlier corrected time.
        Assert.Equal(["A", "B"], db.GetCameraBodies().Select(c => c.CameraKey));
    }
}
