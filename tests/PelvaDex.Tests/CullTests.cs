/*
 * Drives the Cull page through MainWindowViewModel on a real project in a temporary folder.
 * OpenAsync saves settings with the agreement accepted and usage sharing answered. It then creates
 * a five-photo project, waits for the previews pass and overwrites the grouping and colours that
 * pass made. Every test therefore starts from a, b, c in group 0 and d, e in group 1, all
 * uncoloured and unconfirmed, before its own setUp runs. Tests press keys through HandleKey, or in
 * one case through a headless window showing the real CullView, and read each status and confirmed
 * flag back from the database. Dispose closes the project and resets the static Mac flag that one
 * test changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelvaDex.App.Services;
using PelvaDex.App.ViewModels;
using PelvaDex.App.Views;
using PelvaDex.Core.Faces;
using PelvaDex.Core.Licensing;
using PelvaDex.Core.Projects;
using PelvaDex.Core.Settings;

namespace PelvaDex.Tests;

/// <summary>Culling: the colours the keys give a group, undo and redo, filters, the auto cull again, key people and where the project reopens.</summary>
public sealed class CullTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, since xUnit builds one instance per test.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pelvadex-cull-").FullName;
    private MainWindowViewModel? _main;

    public CullTests()
    {
        // Static state, so it is pointed at this test's folder before any page opens; automatic
        // tours are turned off the same way.
        Core.Telemetry.Usage.UseFolder(Path.Combine(_dir, "usage"));
        Core.Culling.Learning.UseFile(Path.Combine(_dir, "learning.json"));
        MainWindowViewModel.AutoTours = false;
    }

    public void Dispose()
    {
        _main?.CloseProject();
        // The flag is static and one test sets it to true; it goes back to the real platform for
        // the tests that follow.
        AppPlatform.IsMac = OperatingSystem.IsMacOS();
        // A file still held open can make the delete fail; what is left stays in the temp folder.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>A real project in the temp folder with photos a, b, c (group 0) and d, e (group 1), opened on the Cull page.</summary>
    private async Task<(CullViewModel Cull, ProjectDatabase Db, Dictionary<string, long> Id)> OpenAsync(
        bool advanceAfterMark = false, Action<ProjectDatabase, Dictionary<string, long>>? setUp = null)
    {
        var store = new SettingsStore(Path.Combine(_dir, "settings.json"));
        // AdvanceAfterMark defaults to false here, unlike AppSettings, so a mark leaves the
        // selection where it is unless a test asks otherwise.
        store.Save(new AppSettings { AcceptedAgreementVersion = "2026-12-01", ShareUsage = false, AdvanceAfterMark = advanceAfterMark });
        _main = new MainWindowViewModel(store, new ProjectService(), new DialogService(() => null),
            new LicenseManager(Path.Combine(_dir, "license.json")));
        // The second default type, Portraits, with its own thresholds.
        var project = new ProjectService().Create(Path.Combine(_dir, "Shoot"), "Shoot", ProjectType.Defaults[1], new DateOnly(2026, 12, 1));
        var db = project.Database;
        // Maps each letter to the id of Images/<letter>.jpg; only the photo rows exist, and no
        // image files are written here.
        var id = "abcde".ToDictionary(c => c.ToString(), c => db.AddImage(new ImageRecord($"Images/{c}.jpg", 10, DateTime.UtcNow, c.ToString())));

        _main.ShowProject(project);
        // Awaiting the previews pass and then running the UI-thread jobs it posted makes sure its
        // grouping is finished before the test overwrites it.
        await _main.OpenProjectPage!.PreviewsCompletion;
        Dispatcher.UIThread.RunJobs();

        // The previews pass has grouped and coloured what it could; set the shoot up as the test needs it.
        db.SetGroups(new Dictionary<long, int> { [id["a"]] = 0, [id["b"]] = 0, [id["c"]] = 0, [id["d"]] = 1, [id["e"]] = 1 });
        // Unconfirmed, so no photo starts with a mark of the person's own.
        foreach (var photo in id.Values) db.SetStatus(photo, CullStatus.None, confirmed: false);
        setUp?.Invoke(db, id);
        // The Cull page opens only after setUp, so it loads the statuses the test chose.
        _main.ShowCull();
        return ((CullViewModel)_main.CurrentPage, db, id);
    }

    /// <summary>
    /// Gives (None, false) when the database has no such photo.
    /// </summary>
    private static (CullStatus, bool) Saved(ProjectDatabase db, long id) => db.GetCullImage(id) is { } i ? (i.Status, i.Confirmed) : default;

    /// <summary>
    /// Selects the photo as a click would; Single throws when a filter hides it.
    /// </summary>
    private static void Go(CullViewModel cull, long id) => cull.SelectCommand.Execute(cull.Items.Single(i => i.Id == id));

    [AvaloniaFact]
    public async Task PickAddPickSwapRejectAndClearColourTheGroupAndAreSavedAsTheOwn()
    {
        // a starts as the auto cull's unconfirmed pick for group 0.
        var (cull, db, id) = await OpenAsync(setUp: (db, id) => db.SetStatus(id["a"], CullStatus.Pick, confirmed: false));

        Go(cull, id["b"]);
        // P makes b the group's pick and turns the old pick into a similar; both are saved as
        // confirmed.
        Assert.True(cull.HandleKey(Key.P, KeyModifiers.None));
        Assert.Equal((CullStatus.Pick, true), Saved(db, id["b"]));
        Assert.Equal((CullStatus.Similar, true), Saved(db, id["a"])); // one pick per group

        Go(cull, id["c"]);
        // A adds a second pick to the group and leaves b's pick alone.
        cull.HandleKey(Key.A, KeyModifiers.None);
        Assert.Equal((CullStatus.Pick, true), Saved(db, id["c"]));
        Assert.Equal((CullStatus.Pick, true), Saved(db, id["b"]));

        Go(cull, id["a"]);
        // S on a swaps the picks: a becomes the pick and b takes a's similar colour.
        cull.HandleKey(Key.S, KeyModifiers.None);
        Assert.Equal((CullStatus.Pick, true), Saved(db, id["a"]));
        Assert.Equal((CullStatus.Similar, true), Saved(db, id["b"])); // the pick took a's colour

        Go(cull, id["d"]);
        cull.HandleKey(Key.S, KeyModifiers.None); // no pick in the group yet: swap picks
        Assert.Equal((CullStatus.Pick, true), Saved(db, id["d"]));

        // X, B and U give d reject, similar and no colour in turn, each saved as confirmed.
        cull.HandleKey(Key.X, KeyModifiers.None);
        Assert.Equal((CullStatus.Reject, true), Saved(db, id["d"]));
        cull.HandleKey(Key.B, KeyModifiers.None);
        Assert.Equal((CullStatus.Similar, true), Saved(db, id["d"]));
        cull.HandleKey(Key.U, KeyModifiers.None);
        Assert.Equal((CullStatus.None, true), Saved(db, id["d"]));
        Assert.Equal((CullStatus.Pick, true), Saved(db, id["c"])); // other group untouched
    }

    [AvaloniaFact]
    public async Task UndoAndRedoPutTheColoursBackAndReturnToThePhoto()
    {
        // Only one mark is made, so a single undo empties the undo history.
        var (cull, db, id) = await OpenAsync(setUp: (db, id) => db.SetStatus(id["a"], CullStatus.Pick, confirmed: false));

        Go(cull, id["b"]);
        cull.HandleKey(Key.P, KeyModifiers.None);
        Go(cull, id["e"]);

        // Undo restores both photos, unconfirmed flags included, and selects b again even though e
        // was selected.
        Assert.True(cull.HandleKey(Key.Z, KeyModifiers.Control));
        Assert.Equal((CullStatus.Pick, false), Saved(db, id["a"]));
        Assert.Equal((CullStatus.None, false), Saved(db, id["b"]));
        Assert.Equal(id["b"], cull.Current!.Id);
        Assert.False(cull.UndoCommand.CanExecute(null));

        // Moves away again, to show that redo also returns to b.
        Go(cull, id["e"]);
        Assert.True(cull.HandleKey(Key.Y, KeyModifiers.Control));
        Assert.Equal((CullStatus.Pick, true), Saved(db, id["b"]));
        Assert.Equal((CullStatus.Similar, true), Saved(db, id["a"]));
        Assert.Equal(id["b"], cull.Current!.Id);

        // On a Mac: ⌘Z undoes and ⇧⌘Z redoes; Ctrl+Z is not a command there.
        AppPlatform.IsMac = true;
        // With the Mac flag on, Ctrl+Z is not handled and returns false.
        Assert.False(cull.HandleKey(Key.Z, KeyModifiers.Control));
        cull.HandleKey(Key.Z, KeyModifiers.Meta);
        Assert.Equal((CullStatus.None, false), Saved(db, id["b"]));
        cull.HandleKey(Key.Z, KeyModifiers.Meta | KeyModifiers.Shift);
        Assert.Equal((CullStatus.Pick, true), Saved(db, id["b"]));

        // A new colour after an undo drops what could be redone.
        cull.HandleKey(Key.Z, KeyModifiers.Meta);
        // Undo leaves b selected, so X marks b and clears the redo history.
        cull.HandleKey(Key.X, KeyModifiers.None);
        Assert.False(cull.RedoCommand.CanExecute(null));
    }

    [AvaloniaFact]
    public async Task FiltersCombineColoursAndNarrowByNotYetViewedAndSharp()
    {
        var (cull, db, id) = await OpenAsync(setUp: (db, id) =>
        {
            db.SetStatus(id["a"], CullStatus.Pick, confirmed: true);
            db.SetStatus(id["b"], CullStatus.Similar, confirmed: false);
            db.SetStatus(id["c"], CullStatus.Reject, confirmed: true);
            db.SetStatus(id["d"], CullStatus.Pick, confirmed: false);
            db.SetFocus(id["a"], 0.9);
            db.SetFocus(id["d"], 0.1);
        });
        // The first letters of the shown file names, in order.
        string Shown() => string.Concat(cull.Items.Select(i => i.FileName[0]));

        // Confirmed and unconfirmed picks both show.
        cull.ShowPicks = true;
        Assert.Equal("ad", Shown());
        // Colour filters add to each other: picks or similars.
        cull.ShowSimilar = true;
        Assert.Equal("abd", Shown());
        // Sharp narrows the list: a (focus 0.9) stays, d (0.1) goes, and b has no focus value set.
        cull.ShowSharp = true;
        Assert.Equal("a", Shown());
        // Headers count from one, so group index 0 reads "Group 1"; only a's group is left.
        Assert.Equal(["Group 1"], cull.Groups.Select(g => g.Header));
        cull.ShowSharp = false;

        // Opening on a shows it; the rest are not yet viewed.
        cull.ShowUnviewed = true;
        // The colour filters are still on, so this is the picks and similars not yet viewed: b and
        // d, since a was shown on opening.
        Assert.Equal("bd", Shown());
        cull.ShowPicks = cull.ShowSimilar = cull.ShowUnviewed = false;
        Assert.Equal("abcde", Shown());

        // Compare follows the filter: when it leaves no photo, there is nothing to compare.
        cull.SetModeCommand.Execute("compare");
        Assert.NotEmpty(cull.CompareTiles);
        // c is the only reject and has no focus value, so sharp rejects leaves nothing, and
        // compare empties with it.
        cull.ShowSharp = cull.ShowRejects = true;
        Assert.Equal(("", 0, 0), (Shown(), cull.ChosenPhotos.Count, cull.CompareTiles.Count));
    }

    [AvaloniaFact]
    public async Task AutoCullAgainKeepsTheOwnColoursOrStartsOverAndIsUndoable()
    {
        // a is sharp, b fairly sharp, c blurred, and b carries the person's own confirmed pick.
        var (cull, db, id) = await OpenAsync(setUp: (db, id) =>
        {
            db.SetFocus(id["a"], 0.9);
            db.SetFocus(id["b"], 0.7);
            db.SetFocus(id["c"], 0.05);
            db.SetStatus(id["b"], CullStatus.Pick, confirmed: true);
        });

        // True keeps the person's colours: b stays a confirmed pick, while a and c get unconfirmed
        // colours from focus.
        await cull.AutoCullCommand.ExecuteAsync(true);
        Assert.Equal((CullStatus.Pick, false), Saved(db, id["a"]));
        Assert.Equal((CullStatus.Pick, true), Saved(db, id["b"]));
        Assert.Equal((CullStatus.Reject, false), Saved(db, id["c"]));
        Assert.True(cull.Items.Single(i => i.Id == id["c"]).IsRejected);

        // One undo takes back the whole auto cull, not one photo at a time.
        cull.HandleKey(Key.Z, KeyModifiers.Control);
        Assert.Equal((CullStatus.None, false), Saved(db, id["a"]));
        Assert.Equal((CullStatus.None, false), Saved(db, id["c"]));

        // False starts over: b's own pick becomes an unconfirmed similar, and undo brings the
        // confirmed pick back.
        await cull.AutoCullCommand.ExecuteAsync(false);
        Assert.Equal((CullStatus.Similar, false), Saved(db, id["b"]));
        cull.HandleKey(Key.Z, KeyModifiers.Control);
        Assert.Equal((CullStatus.Pick, true), Saved(db, id["b"]));
    }

    [AvaloniaFact]
    public async Task KeyPeopleKeepTheirRolesAndThePickerFindsEachPersonOnce()
    {
        // Every photo gets the same two faces, one embedding along each axis, so the shoot holds
        // exactly two people.
        static FaceResult Face(float x, float y) => new() { X = 0.2, Y = 0.2, Width = 0.2, Height = 0.2, SizeOnPreview = 120, Embedding = [x, y, 0] };
        var (cull, _, _) = await OpenAsync(setUp: (db, id) =>
        {
            foreach (var photo in id.Values) db.SetFaces(photo, [Face(1, 0), Face(0, 1)]);
        });

        // Opening the picker again while it still looks finds each person once.
        cull.ShowPeople = true;
        cull.ShowPeople = false;
        cull.ShowPeople = true;
        // Polls for up to 250 × 20 ms = 5 s until two choices appear, then waits 200 ms more, so
        // duplicates would have time to show.
        for (var i = 0; i < 250 && cull.PeopleChoices.Count < 2; i++) await Task.Delay(20);
        await Task.Delay(200);
        Assert.Equal(2, cull.PeopleChoices.Count);
        var anna = cull.PeopleChoices.Single(c => c.Candidate.Embedding[0] > 0.5);
        var ben = cull.PeopleChoices.Single(c => c.Candidate.Embedding[1] > 0.5);

        // The second role named first stays the second; the next person chosen takes the first.
        cull.AssignPersonCommand.Execute((cull.Faces.Single(f => f.Face.Embedding![1] > 0.5), "Ben", cull.SecondRole));
        Assert.Equal((null, cull.SecondRole), (anna.Role, ben.Role));
        cull.TogglePersonCommand.Execute(anna);
        Assert.Equal((cull.FirstRole, cull.SecondRole), (anna.Role, ben.Role));

        // Taking the first off leaves the second in its own role.
        cull.TogglePersonCommand.Execute(anna);
        Assert.Equal((null, cull.SecondRole), (anna.Role, ben.Role));
        Assert.Equal(1, cull.Faces.Single(f => f.HasRole).RoleRank);
    }

    [AvaloniaFact]
    public async Task KeysMoveOpenAndGoBackAndTheLargeViewMovesOnAfterAMark()
    {
        // d gets a real JPEG file, the only photo here that has one.
        var (cull, db, id) = await OpenAsync(advanceAfterMark: true, setUp: (_, _) =>
            File.WriteAllBytes(Path.Combine(_dir, "Shoot", "Images", "d.jpg"), MadePhotos.Jpeg(320, 240, 4)));
        Assert.Equal(id["a"], cull.Current!.Id);

        cull.HandleKey(Key.Right, KeyModifiers.None);
        Assert.Equal(id["b"], cull.Current!.Id);
        cull.HandleKey(Key.End, KeyModifiers.None);
        Assert.Equal(id["c"], cull.Current!.Id); // end of the group
        cull.HandleKey(Key.End, KeyModifiers.Control);
        Assert.Equal(id["e"], cull.Current!.Id); // end of the shoot
        cull.HandleKey(Key.Home, KeyModifiers.None);
        Assert.Equal(id["d"], cull.Current!.Id);
        cull.HandleKey(Key.Up, KeyModifiers.None);
        Assert.Equal(id["a"], cull.Current!.Id); // groups: the group above

        // Enter opens the large view on a.
        Assert.True(cull.HandleKey(Key.Enter, KeyModifiers.None));
        Assert.True(cull.IsLoupe);
        // With advanceAfterMark on, a reject moves on to the next photo.
        cull.HandleKey(Key.X, KeyModifiers.None);
        Assert.Equal(id["b"], cull.Current!.Id); // moved on after the reject
        cull.HandleKey(Key.P, KeyModifiers.None);
        Assert.Equal(id["b"], cull.Current!.Id); // P stays to show the new pick

        Assert.True(cull.HandleKey(Key.Escape, KeyModifiers.None));
        Assert.True(cull.IsGroups);
        // A second Escape, an unbound key and Alt+P are not handled and return false.
        Assert.False(cull.HandleKey(Key.Escape, KeyModifiers.None));
        Assert.False(cull.HandleKey(Key.Q, KeyModifiers.None));
        Assert.False(cull.HandleKey(Key.P, KeyModifiers.Alt));
        // a kept the reject made in the large view.
        Assert.Equal((CullStatus.Reject, true), Saved(db, id["a"]));

        // Through the view: a click on a tile leaves the keys with the culling area, even once the
        // large view hides the tile, and keys typed into Grouping's fields only edit the field.
        var window = new Window { Width = 1400, Height = 900, Content = new CullView { DataContext = cull } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // The button whose DataContext is d's item, clicked at its centre.
        var tile = window.GetVisualDescendants().OfType<Button>().First(b => b.DataContext is CullItemViewModel { Id: var t } && t == id["d"]);
        var centre = tile.TranslatePoint(new Point(tile.Bounds.Width / 2, tile.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
        // The key goes to the window, not to HandleKey, so this checks the click left the keys
        // with the culling area.
        window.KeyPress(Key.Right, RawInputModifiers.None);
        Assert.Equal(id["e"], cull.Current!.Id);
        window.KeyPress(Key.Enter, RawInputModifiers.None);
        // Lets the large view open and lay out before the next key.
        Dispatcher.UIThread.RunJobs();
        window.KeyPress(Key.Left, RawInputModifiers.None);
        Assert.Equal((true, id["d"]), (cull.IsLoupe, cull.Current!.Id));
        // A right-click on the zoomed photo opens its menu and leaves the zoom as it is.
        await cull.ZoomToAsync(0.5, 0.5);
        // Lets the zoomed layout settle before the ScrollViewer named ZoomScroll is looked up.
        Dispatcher.UIThread.RunJobs();
        var zoom = window.GetVisualDescendants().OfType<ScrollViewer>().Single(s => s.Name == "ZoomScroll");
        var inside = zoom.TranslatePoint(new Point(20, 20), window)!.Value;
        window.MouseDown(inside, MouseButton.Right);
        window.MouseUp(inside, MouseButton.Right);
        Assert.True(cull.IsZoomed);
        window.KeyPress(Key.Escape, RawInputModifiers.None);
        // The Grouping panel opens and its first text box takes focus, so P and minus must only
        // edit the field and must not mark d or change the thumbnail width.
        cull.IsGroupingOpen = true;
        Dispatcher.UIThread.RunJobs();
        window.GetVisualDescendants().OfType<TextBox>().First().Focus();
        var width = cull.ThumbWidth;
        window.KeyPress(Key.P, RawInputModifiers.None);
        window.KeyPress(Key.OemMinus, RawInputModifiers.None);
        Assert.Equal(((CullStatus.None, false), width), (Saved(db, id["d"]), cull.ThumbWidth));
        window.Close();

        // The project opens again on the same photo and layout.
        cull.SetModeCommand.Execute("grid");
        var again = new CullViewModel(_main!.OpenProjectPage!);
        Assert.Equal((id["d"], CullMode.Grid), (again.Current!.Id, again.Mode));
        // Detach releases the extra view model the test made.
        again.Detach();
    }
}
