/*
 * Tests approving a culled shoot on a real project built in a temporary folder. The constructor
 * points learning and usage recording into that folder, creates a project of the first default
 * type and adds four photos, one for each cull status, each written to disk and given a database
 * row. Each test then approves through ApprovalService directly, or through the Approve page built
 * the way MainWindowViewModel opens it. It checks where files and database paths end up, the picks
 * manifest, the catalog copy and undo. Dispose turns learning off, closes the project and clears
 * the SQLite pools before deleting the folder.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using PelvaDex.App.Services;
using PelvaDex.App.ViewModels;
using PelvaDex.Core.Approval;
using PelvaDex.Core.Licensing;
using PelvaDex.Core.Projects;
using PelvaDex.Core.Settings;
using Xunit;

namespace PelvaDex.Tests;

/// <summary>Approving a culled shoot, undoing it, the groups-with-no-pick rule and the Lightroom plug-in.
/// Approval learns and records usage, so these run apart from the tests that turn those on.</summary>
[Collection("Global state")]
public sealed class ApprovalTests : IDisposable
{
    /// <summary>
    /// A new GUID for each instance, and xUnit builds one instance per test, so no two tests share
    /// a folder.
    /// </summary>
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "pelvadex-approval-" + Guid.NewGuid().ToString("N"));
    private readonly Project _project;
    private readonly string _template;
    /// <summary>
    /// Maps the relative path given to Add to its database id; approval rewrites the stored path of
    /// a moved reject, so later lookups go by id.
    /// </summary>
    private readonly Dictionary<string, long> _ids = new();

    public ApprovalTests()
    {
        // Both are redirected before the project exists, since approval learns and records usage;
        // what they write lands inside _temp and Dispose deletes it.
        Core.Culling.Learning.UseFile(Path.Combine(_temp, "learning.json"));
        Core.Telemetry.Usage.UseFolder(Path.Combine(_temp, "usage"));
        _project = new ProjectService().Create(Path.Combine(_temp, "2026-12-05 Ames Wedding"), "Ames Wedding",
            ProjectType.Defaults[0], new DateOnly(2026, 12, 5));
        // The template's text is all that matters here: the tests compare it with the copied
        // catalog, and a later test overwrites the copy to show it is kept.
        _template = Path.Combine(_temp, "Template.lrcat");
        File.WriteAllText(_template, "template catalog");
        // One photo per status; c sits in a subfolder so the tests can check that the subfolder is
        // kept under _Rejects.
        Add("Images/a.jpg", CullStatus.Pick);
        Add("Images/b.jpg", CullStatus.Similar);
        Add("Images/day 2/c.jpg", CullStatus.Reject);
        Add("Images/d.jpg", CullStatus.None);
    }

    public void Dispose()
    {
        // Turned off so later tests in the shared collection don't inherit it; tests in one xUnit
        // collection never run at the same time.
        Core.Culling.Learning.Enabled = false;
        _project.Dispose();
        // Pooled SQLite connections can keep the database file open after the project is disposed,
        // which would make the recursive delete fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_temp, recursive: true);
    }

    private void Add(string relativePath, CullStatus status)
    {
        var file = Path.Combine(_project.Paths.Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The file's content is its own relative path, so after an undo a test can read it back
        // and know the right file returned.
        File.WriteAllText(file, relativePath);
        var id = _project.Database.AddImage(new ImageRecord(relativePath, 10, DateTime.UtcNow));
        // Confirmed, so each status counts as the person's own mark.
        _project.Database.SetStatus(id, status, confirmed: true);
        _ids[relativePath] = id;
    }

    /// <summary>
    /// The path the database holds now, which follows the file when approval moves it.
    /// </summary>
    private string PathOf(string name) => _project.Database.GetCullImage(_ids[name])!.RelativePath;

    private List<(string Path, string Label)> Manifest()
    {
        // The manifest's "photos" array, as (path, label) pairs in file order.
        using var json = JsonDocument.Parse(File.ReadAllText(_project.Paths.PicksManifest));
        return json.RootElement.GetProperty("photos").EnumerateArray()
            .Select(p => (p.GetProperty("path").GetString()!, p.GetProperty("label").GetString()!)).ToList();
    }

    [Fact]
    public void Approve_MovesRejectsWritesPicksCopiesCatalog_AndUndoPutsEveryPhotoBack()
    {
        var approval = new ApprovalService(_project);
        var result = approval.Approve(includeSimilar: false, _template, PicksTarget.Lightroom);

        // Read against the fixture: one reject moved, one pick written, and true because a catalog
        // was copied.
        Assert.Equal(new ApprovalResult(1, 1, true), result);
        Assert.True(approval.IsApproved);
        // The reject keeps its subfolder under _Rejects, and its database row follows the file.
        Assert.Equal("Images/_Rejects/day 2/c.jpg", PathOf("Images/day 2/c.jpg"));
        Assert.True(File.Exists(Path.Combine(_project.Paths.Rejects, "day 2", "c.jpg")));
        Assert.False(File.Exists(Path.Combine(_project.Paths.Images, "day 2", "c.jpg")));
        // Only a: b is similar and includeSimilar is false, d has no status and c is a reject.
        Assert.Equal([("Images/a.jpg", "pick")], Manifest());
        // The catalog is named from the shoot name passed to Create, not from the folder name.
        var catalog = Path.Combine(_project.Paths.Catalog, "Ames Wedding.lrcat");
        Assert.Equal(catalog, approval.CatalogPath);
        Assert.Equal("template catalog", File.ReadAllText(catalog));

        // One photo went back, matching the one reject that was moved.
        Assert.Equal(1, approval.Undo());

        Assert.False(approval.IsApproved);
        Assert.Equal("Images/day 2/c.jpg", PathOf("Images/day 2/c.jpg"));
        Assert.Equal("Images/day 2/c.jpg", File.ReadAllText(Path.Combine(_project.Paths.Images, "day 2", "c.jpg")));
        Assert.Empty(Directory.EnumerateFiles(_project.Paths.Rejects, "*", SearchOption.AllDirectories));
        Assert.False(File.Exists(_project.Paths.PicksManifest));
        Assert.True(File.Exists(catalog)); // what was done in Lightroom is never thrown away
        // Undo puts the file back but keeps its status, so c is still a reject.
        Assert.Equal(CullStatus.Reject, _project.Database.GetCullImage(_ids["Images/day 2/c.jpg"])!.Status);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SimilarShots_GoOrStay_AsChosen(bool includeSimilar)
    {
        // With no template and PicksTarget.Nothing, no catalog is expected; the last assert checks
        // this.
        new ApprovalService(_project).Approve(includeSimilar, "", PicksTarget.Nothing);

        var expected = includeSimilar
            ? new List<(string, string)> { ("Images/a.jpg", "pick"), ("Images/b.jpg", "similar") }
            : [("Images/a.jpg", "pick")];
        // Sorted, since this test checks which photos go and not their order.
        Assert.Equal(expected, Manifest().OrderBy(p => p.Path).ToList());
        Assert.Equal("Images/b.jpg", PathOf("Images/b.jpg")); // similar shots are never moved
        Assert.Empty(Directory.EnumerateFiles(_project.Paths.Catalog)); // no catalog unless Lightroom opens the picks
    }

    [Fact]
    public void ApprovingAgain_BringsBackWhatIsNoLongerARejectAndKeepsTheShootsCatalog()
    {
        var approval = new ApprovalService(_project);
        approval.Approve(false, _template, PicksTarget.Lightroom);
        // Marks the catalog as changed, so the second approval can be seen to leave it as it is.
        File.WriteAllText(approval.CatalogPath, "edited in Lightroom");
        // c becomes a pick while it sits in _Rejects, so the next approval must bring it back out.
        _project.Database.SetStatus(_ids["Images/day 2/c.jpg"], CullStatus.Pick, confirmed: true);

        var result = approval.Approve(false, _template, PicksTarget.Lightroom);

        // Nothing newly moved to _Rejects, two picks (a and c), and false because the catalog
        // already existed.
        Assert.Equal(new ApprovalResult(0, 2, false), result); // c.jpg came back out of _Rejects: no reject moved in
        Assert.Equal("Images/day 2/c.jpg", PathOf("Images/day 2/c.jpg"));
        Assert.Contains(("Images/day 2/c.jpg", "pick"), Manifest());
        Assert.Equal("edited in Lightroom", File.ReadAllText(approval.CatalogPath));
    }

    [Fact]
    public void MissingTemplateCatalog_StopsBeforeAnythingMoves()
    {
        var approval = new ApprovalService(_project);

        // The checks below show the missing template is found before any file moves or the
        // manifest is written.
        Assert.Throws<ProjectException>(() =>
            approval.Approve(false, Path.Combine(_temp, "gone.lrcat"), PicksTarget.Lightroom));

        Assert.Equal("Images/day 2/c.jpg", PathOf("Images/day 2/c.jpg"));
        Assert.False(approval.IsApproved);
        Assert.False(File.Exists(_project.Paths.PicksManifest));
    }

    [Fact]
    public void ApprovalStoppedMidway_IsNotApproved_AndApprovingAgainFinishes()
    {
        // e is a second reject at the top of Images; a different file already named e.jpg in
        // _Rejects makes its move fail.
        Add("Images/e.jpg", CullStatus.Reject);
        var clash = Path.Combine(Directory.CreateDirectory(_project.Paths.Rejects).FullName, "e.jpg");
        File.WriteAllText(clash, "another photo of that name");
        var approval = new ApprovalService(_project);

        Assert.Throws<IOException>(() => approval.Approve(false, "", PicksTarget.Nothing));
        // c was moved before the failure and stays in _Rejects, yet the project does not count as
        // approved.
        Assert.Equal("Images/_Rejects/day 2/c.jpg", PathOf("Images/day 2/c.jpg"));
        Assert.False(approval.IsApproved); // so the page offers Approve again, not Undo

        File.Delete(clash);
        // c is already in _Rejects, so the one reject moved now is e; one pick, and no catalog
        // with PicksTarget.Nothing.
        Assert.Equal(new ApprovalResult(1, 1, false), approval.Approve(false, "", PicksTarget.Nothing));
        Assert.True(approval.IsApproved);
    }

    /// <summary>The Approve page as the program opens it, on a settings file in the temp folder and a
    /// real licence manager with no licence.</summary>
    private ApproveViewModel ApprovePage()
    {
        // Settings are kept in the temp folder, and the licence manager reads a file that does not
        // exist, so the page has no licence.
        var main = new MainWindowViewModel(new SettingsStore(Path.Combine(_temp, "settings.json")), new ProjectService(),
            new DialogService(() => null), new LicenseManager(Path.Combine(_temp, "license.json")));
        main.ShowProject(_project);
        // The project page's background work stops before the page changes, so only the test acts
        // on the project while it checks files.
        main.OpenProjectPage!.StopBackgroundWork();
        main.ShowApprove();
        return Assert.IsType<ApproveViewModel>(main.CurrentPage);
    }

    [AvaloniaFact]
    public async Task ApprovePage_IsLockedWithoutALicence_AndMovesNothing()
    {
        var page = ApprovePage();

        Assert.True(page.NeedsActivation);
        // Each command is then run directly, not through a button, so the checks below show the
        // page itself moves nothing without a licence.
        Assert.False(page.ApproveCommand.CanExecute(null));
        await page.ApproveCommand.ExecuteAsync(null);
        await page.ApproveAnywayCommand.ExecuteAsync(null);
        await page.AnswerSimilarCommand.ExecuteAsync(true);

        Assert.False(page.IsApproved);
        Assert.Equal("Images/day 2/c.jpg", PathOf("Images/day 2/c.jpg"));
        Assert.True(File.Exists(Path.Combine(_project.Paths.Images, "day 2", "c.jpg")));
        Assert.False(File.Exists(_project.Paths.PicksManifest));
        Assert.Null(page.SuccessMessage);
    }

    [AvaloniaFact]
    public void ApprovePage_WarnsOfTheGroupsWithNoPick()
    {
        var page = ApprovePage();

        Assert.True(page.HasWarning);
        // No groups were set, so each photo stands alone: a is picked and c was turned down whole,
        // which leaves b and d.
        Assert.Equal("2 groups have no pick yet.", page.WarningText); // b (similar) and d (no colour), each on its own
        Assert.Equal((1, 1, 1), (page.PickCount, page.SimilarCount, page.RejectCount));
    }

    /// <summary>
    /// A null group means a photo on its own.
    /// </summary>
    private static CullImage Image(long id, int? group, CullStatus status) =>
        new() { Id = id, RelativePath = $"Images/{id}.jpg", FileName = $"{id}.jpg", Status = status, GroupIndex = group };

    [Fact]
    public void UnpickedGroups_AreThoseWithNoPickThatWerentTurnedDownWhole()
    {
        CullImage[] images =
        [
            Image(1, 0, CullStatus.Similar), Image(2, 0, CullStatus.Pick),     // picked
            Image(3, 1, CullStatus.Similar), Image(4, 1, CullStatus.Reject),   // no pick
            Image(5, 2, CullStatus.Reject), Image(6, 2, CullStatus.Reject),    // all rejected on purpose
            Image(7, null, CullStatus.None),                                   // a photo of its own
            Image(8, null, CullStatus.Pick),
        ];

        // One photo stands for each unpicked group: 3 for group 1 and 7 alone; group 0 has a pick,
        // group 2 is all rejects and 8 is a pick.
        Assert.Equal([3L, 7L], ApprovalService.UnpickedGroups(images).Select(i => i.Id));
    }

    [Fact]
    public void PluginInstaller_LaysThePluginDownAndReportsItCurrent()
    {
        var modules = Path.Combine(_temp, "Adobe", "Lightroom", "Modules");
        // Only the Lightroom folder is created, not Modules; the last test shows that without it
        // the installer is unavailable.
        Directory.CreateDirectory(Path.GetDirectoryName(modules)!);
        var installer = new LightroomPluginInstaller(modules);
        Assert.True(installer.IsAvailable);
        Assert.False(installer.IsInstalledAndCurrent);

        installer.Install();

        var plugin = Path.Combine(modules, "PelvaDex.lrplugin");
        Assert.Contains("Import PelvaDex Picks", File.ReadAllText(Path.Combine(plugin, "Info.lua")));
        Assert.Contains("picks.json", File.ReadAllText(Path.Combine(plugin, "ImportPicks.lua")));
        Assert.True(installer.IsInstalledAndCurrent);

        // A changed version file is enough for the plug-in to count as out of date.
        File.WriteAllText(Path.Combine(plugin, "pelvadex.version"), "an older one");
        Assert.False(installer.IsInstalledAndCurrent);

        // A file that is not PelvaDex's in Modules must survive the uninstall.
        File.WriteAllText(Path.Combine(modules, "Other.lua"), "another plug-in's");
        installer.Uninstall();
        Assert.False(Directory.Exists(plugin));
        Assert.True(File.Exists(Path.Combine(modules, "Other.lua")));
    }

    [Fact]
    public void PluginInstaller_IsUnavailableWhereLightroomHasNeverRun() =>
        Assert.False(new LightroomPluginInstaller(Path.Combine(_temp, "no Adobe", "Lightroom", "Modules")).IsAvailable);
}
