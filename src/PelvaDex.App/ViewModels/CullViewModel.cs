using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaDex.App.Services;
using PelvaDex.Core.Culling;
using PelvaDex.Core.Faces;
using PelvaDex.Core.Imaging;
using PelvaDex.Core.Ingest;
using PelvaDex.Core.Projects;

namespace PelvaDex.App.ViewModels;

/// <summary>The Cull screen's layouts: groups, a plain grid, one photo large, or photos side by side.</summary>
public enum CullMode { Groups, Grid, Loupe, Compare }

/// <summary>One group of similar shots, as the groups list shows it.</summary>
public sealed class CullGroup(int number, IReadOnlyList<CullItemViewModel> items)
{
    public IReadOnlyList<CullItemViewModel> Items { get; } = items;
    public string Header => $"Group {number}";
    /// <summary>
    /// A group never has no photos, so Items[0] exists; its capture time stands for the group.
    /// </summary>
    public string Summary => (Items.Count == 1 ? "1 photo" : $"{Items.Count} photos")
        + (Items[0].Image.CaptureTime is { } time ? $" · {time:HH:mm:ss}" : "");
}

/// <summary>
/// The Cull screen: every photo of the project with its colour, in groups, a grid, large or compared;
/// culling with the keys, undo and redo, filters, the auto cull, faces and the project's key people.
/// Every colour is saved to the project as it changes.
/// </summary>
public partial class CullViewModel : ViewModelBase
{
    /// <summary>
    /// Keys of the project's saved state; a new name loses where existing projects were left.
    /// </summary>
    private const string StateMode = "cull.mode";
    private const string StatePhoto = "cull.photo";
    private const double TileStep = 40;

    private readonly ProjectViewModel _page;
    private readonly Project _project;
    private readonly List<CullItemViewModel> _all = new();
    /// <summary>
    /// Each photo maps to the list of its whole group, shown or not. All members share one list,
    /// which RefreshLists groups by.
    /// </summary>
    private readonly Dictionary<CullItemViewModel, List<CullItemViewModel>> _groupOf = new();
    private readonly Stack<UndoStep> _undo = new();
    private readonly Stack<UndoStep> _redo = new();
    private Dictionary<long, List<FaceResult>> _faces = new();
    private IReadOnlyList<KeyPerson> _people;
    private CullMode _thumbMode = CullMode.Groups;
    private CancellationTokenSource? _previewCts;
    /// <summary>
    /// Used until the view reports its size.
    /// </summary>
    private double _gridWidth = 800;
    private double _compareWidth = 800, _compareHeight = 600;
    /// <summary>
    /// Set by Detach, so a late ImagesChanged doesn't reload a closed project.
    /// </summary>
    private bool _detached;
    private bool _findingPeople;

    /// <summary>An empty place among the key people: a role nobody holds, so the other role keeps its place.</summary>
    private static readonly KeyPerson NoOne = new("", []);

    /// <summary>
    /// Holds both sides, so undo and redo replay the same record.
    /// </summary>
    private sealed record Change(CullItemViewModel Item, CullStatus OldStatus, bool OldConfirmed, CullStatus NewStatus, bool NewConfirmed);
    /// <summary>
    /// Where is the photo that was current as the step was made, so undo can go back to it.
    /// </summary>
    private sealed record UndoStep(IReadOnlyList<Change> Changes, CullItemViewModel? Where);

    public CullViewModel(ProjectViewModel page)
    {
        _page = page;
        _project = page.Project;
        (FirstRole, SecondRole) = People.Roles(_project.Info.ProjectTypeName);
        _people = People.Load(_project.Database);
        Grouping = new GroupingSettingsViewModel(_project, Reload);

        // Where the project was left, read before loading picks a first photo.
        var db = _project.Database;
        // A missing or unreadable id gives null, which matches no photo.
        var lastId = long.TryParse(db.GetState(StatePhoto), out var id) ? id : (long?)null;
        var lastMode = db.GetState(StateMode);
        Reload();
        // Set after Reload, so Compare fills from the loaded photos; an unknown saved name keeps
        // Groups.
        if (Enum.TryParse<CullMode>(lastMode, out var mode)) Mode = mode;
        // A photo that is no longer there falls back to the first shown.
        Current = Items.FirstOrDefault(i => i.Id == lastId) ?? Items.FirstOrDefault();

        // Both are taken off in Detach.
        _page.PreviewReady += OnPreviewReady;
        _page.ImagesChanged += Reload;
    }

    // ---- Photos, groups and rows ----

    /// <summary>The photos the filters let through, in shooting order.</summary>
    public ObservableCollection<CullItemViewModel> Items { get; } = new();

    /// <summary>The shown photos in their groups.</summary>
    public ObservableCollection<CullGroup> Groups { get; } = new();

    /// <summary>The shown photos cut into rows of <see cref="Columns"/> for the grid.</summary>
    public ObservableCollection<CullRow> Rows { get; } = new();

    public bool HasPhotos => Items.Count > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentGroup), nameof(GroupItems), nameof(PositionLabel),
        nameof(IsPreparing), nameof(ShowNoPreview))]
    public partial CullItemViewModel? Current { get; set; }

    /// <summary>The shown group the current photo is in.</summary>
    public CullGroup? CurrentGroup => Current is null ? null : Groups.FirstOrDefault(g => g.Items.Contains(Current));

    /// <summary>The current photo's group, for the film strip under the large photo.</summary>
    public IReadOnlyList<CullItemViewModel>? GroupItems => CurrentGroup?.Items;

    public string PositionLabel
    {
        get
        {
            // Tells a project whose photos are all filtered out apart from a project with none.
            if (Current is null) return Items.Count == 0 && _all.Count > 0 ? "No photo matches the filters" : "";
            var group = CurrentGroup;
            // For example, "12 of 340 · name · group 3 of 41".
            return $"{Items.IndexOf(Current) + 1:N0} of {Items.Count:N0} · {Current.FileName}"
                + (group is null ? "" : $" · group {Groups.IndexOf(group) + 1:N0} of {Groups.Count:N0}");
        }
    }

    /// <summary>Reads the photos, and again after a regroup, an auto cull or new photos, keeping each photo's view model.</summary>
    public void Reload()
    {
        if (_detached) return;
        var db = _project.Database;
        _faces = db.GetFaces();
        // Existing view models are kept by Id, so thumbnails and the current photo survive; photos
        // gone from the database drop out.
        var byId = _all.ToDictionary(i => i.Id);
        _all.Clear();
        foreach (var image in db.GetCullImages())
        {
            if (byId.TryGetValue(image.Id, out var item)) item.Update(image);
            else item = new CullItemViewModel(image, RequestThumbnail);
            // A photo with no faces gets an empty list.
            item.SetFaces(_faces.GetValueOrDefault(image.Id) ?? [], _project.Info.Thresholds);
            _all.Add(item);
        }
        RebuildGroups();
        ApplyFilters();
    }

    private void RebuildGroups()
    {
        _groupOf.Clear();
        // A photo with no group index forms its own group: Id 7 gets key -8, which no group index
        // of 0 or more meets.
        foreach (var group in _all.GroupBy(i => i.Image.GroupIndex ?? -1 - i.Id))
        {
            var members = group.ToList();
            foreach (var item in members) _groupOf[item] = members;
        }
    }

    private void RefreshLists()
    {
        Groups.Clear();
        var number = 0;
        // Grouping by the shared list keeps a group's shown photos together in Items order. A
        // group with none shown is left out, and the numbers count only shown groups.
        foreach (var group in Items.GroupBy(i => _groupOf[i]))
            Groups.Add(new CullGroup(++number, group.ToList()));
        RebuildRows();
        OnPropertyChanged(nameof(HasPhotos));
        OnPropertyChanged(nameof(CurrentGroup));
        OnPropertyChanged(nameof(GroupItems));
        OnPropertyChanged(nameof(PositionLabel));
    }

    private void RebuildRows()
    {
        Rows.Clear();
        // Ten photos in four columns give rows of 4, 4 and 2.
        for (var i = 0; i < Items.Count; i += Columns)
            Rows.Add(new CullRow(Items.Skip(i).Take(Columns).ToList()));
    }

    /// <summary>
    /// A failed load leaves the thumbnail unset.
    /// </summary>
    private async void RequestThumbnail(CullItemViewModel item)
    {
        var bitmap = await ImageLoader.LoadAsync(PreviewService.ThumbnailPath(_project.Paths, item.Id), 320);
        if (bitmap is not null) item.SetThumbnail(bitmap);
    }

    private void OnPreviewReady(long id)
    {
        // The photo may be gone or not loaded yet.
        if (_all.FirstOrDefault(i => i.Id == id) is not { } item || _project.Database.GetCullImage(id) is not { } image)
            return;
        item.Update(image);
        if (item == Current)
        {
            OnPropertyChanged(nameof(IsPreparing));
            OnPropertyChanged(nameof(ShowNoPreview));
            // Only the current photo's large preview is loaded again.
            _ = LoadPreviewAsync(item);
        }
    }

    partial void OnCurrentChanged(CullItemViewModel? oldValue, CullItemViewModel? newValue)
    {
        if (oldValue is not null) oldValue.IsCurrent = false;
        // The old zoom and preview go before the new one loads, so nothing of the last photo shows
        // with this one. Faces show first without crops.
        IsZoomed = false;
        ZoomImage = null;
        Preview = null;
        ShowFaces(newValue, null);
        if (newValue is null) return;
        newValue.IsCurrent = true;
        if (!newValue.Viewed)
        {
            newValue.Viewed = true;
            // Saved the first time the photo becomes current, not on every visit.
            _project.Database.SetViewed(newValue.Id);
        }
        // Saved on every change, for the constructor to read next time.
        _project.Database.SetState(StatePhoto, newValue.Id.ToString());
        if (Mode == CullMode.Compare) FillCompare();
        else foreach (var tile in CompareTiles) tile.IsSelected = tile.Item == newValue;
        _ = LoadPreviewAsync(newValue);
    }

    // ---- Layouts and tiles ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsGroups), nameof(IsGrid), nameof(IsLoupe), nameof(IsCompare))]
    public partial CullMode Mode { get; set; }

    public bool IsGroups => Mode == CullMode.Groups;
    public bool IsGrid => Mode == CullMode.Grid;
    public bool IsCompare => Mode == CullMode.Compare;

    /// <summary>One photo large; turning it off goes back to the thumbnails last used.</summary>
    public bool IsLoupe
    {
        get => Mode == CullMode.Loupe;
        // Turning it off never reaches Compare, because _thumbMode only ever holds Groups or Grid.
        set => Mode = value ? CullMode.Loupe : _thumbMode;
    }

    partial void OnModeChanged(CullMode value)
    {
        if (value is CullMode.Groups or CullMode.Grid) _thumbMode = value;
        if (value != CullMode.Loupe) IsZoomed = false;
        if (value == CullMode.Compare) FillCompare();
        // Every layout change is saved, including the one made while loading.
        _project.Database.SetState(StateMode, value.ToString());
    }

    /// <summary>Switches layout: "groups", "grid", "loupe" or "compare".</summary>
    [RelayCommand]
    private void SetMode(string mode) => Mode = Enum.Parse<CullMode>(mode, ignoreCase: true);

    /// <summary>The tile's width in pixels; every tile is the same size.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ThumbHeight))]
    public partial double ThumbWidth { get; set; } = 160;

    /// <summary>
    /// A width of 160 gives a height of 107, which makes a 3:2 tile.
    /// </summary>
    public double ThumbHeight => Math.Round(ThumbWidth * 2 / 3);

    [ObservableProperty] public partial int Columns { get; set; } = 4;

    partial void OnThumbWidthChanged(double value) => UpdateColumns();
    partial void OnColumnsChanged(int value) => RebuildRows();

    /// <summary>The grid's usable width, so the rows hold as many tiles as fit.</summary>
    public void SetGridWidth(double width)
    {
        // At least 1, so a collapsed view still gives one column.
        _gridWidth = Math.Max(1, width);
        UpdateColumns();
    }

    /// <summary>One size step bigger (+1) or smaller (-1).</summary>
    public void ResizeTiles(int steps) => ThumbWidth = Math.Clamp(ThumbWidth + steps * TileStep, 80, 400);

    /// <summary>
    /// Each tile takes its width plus an 8-pixel gap, with one gap fewer than tiles. A width of 800
    /// at 160 gives 808 / 168 = 4 columns, and never fewer than 1.
    /// </summary>
    private void UpdateColumns() => Columns = Math.Max(1, (int)((_gridWidth + 8) / (ThumbWidth + 8)));

    // ---- Filters ----

    [ObservableProperty] public partial bool ShowPicks { get; set; }
    [ObservableProperty] public partial bool ShowSimilar { get; set; }
    [ObservableProperty] public partial bool ShowRejects { get; set; }
    [ObservableProperty] public partial bool ShowUnviewed { get; set; }
    [ObservableProperty] public partial bool ShowSharp { get; set; }

    /// <summary>
    /// The filter flags re-filter here rather than in one partial method each; other properties
    /// only pass through.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName is nameof(ShowPicks) or nameof(ShowSimilar) or nameof(ShowRejects)
            or nameof(ShowUnviewed) or nameof(ShowSharp))
        {
            ApplyFilters();
        }
    }

    /// <summary>Colours shown together (picks and similar, say), narrowed by "not yet viewed" and "sharp".</summary>
    private bool Passes(CullItemViewModel item)
    {
        // No colour filter lets every colour through, none included. Colour filters add up, while
        // the unviewed and sharp filters narrow.
        var anyColour = ShowPicks || ShowSimilar || ShowRejects;
        return (!anyColour || (ShowPicks && item.IsPick) || (ShowSimilar && item.IsSimilar) || (ShowRejects && item.IsRejected))
            && (!ShowUnviewed || !item.Viewed)
            && (!ShowSharp || item.IsSharp);
    }

    private void ApplyFilters()
    {
        var shown = _all.Where(Passes).ToList();
        Items.Clear();
        foreach (var item in shown) Items.Add(item);
        RefreshLists();
        // The current photo stays if it is still shown; otherwise the first shown one is current,
        // or null when none is.
        if (Current is null || !Items.Contains(Current)) Current = Items.FirstOrDefault();
        if (IsCompare) FillCompare();
    }

    // ---- Culling ----

    private IReadOnlyList<CullItemViewModel> GroupOf(CullItemViewModel item) => _groupOf.TryGetValue(item, out var g) ? g : [item];

    /// <summary>Picks the photo as its group's only pick: the group's other picks become similar.</summary>
    [RelayCommand]
    private void Pick()
    {
        if (Current is not { } item) return;
        // The photo comes first in the step; other picks of its group, never itself, become
        // similar.
        Mark([(item, CullStatus.Pick), .. GroupOf(item).Where(o => o != item && o.IsPick).Select(o => (o, CullStatus.Similar))], advance: false);
    }

    /// <summary>Picks the photo alongside the group's other picks.</summary>
    [RelayCommand]
    private void AddPick() => MarkCurrent(CullStatus.Pick);

    /// <summary>The photo becomes the group's pick and the pick takes the photo's colour.</summary>
    [RelayCommand]
    private void Swap()
    {
        if (Current is not { } item) return;
        var pick = GroupOf(item).FirstOrDefault(o => o != item && o.IsPick);
        // With no other pick, Swap is a plain Pick.
        if (pick is null) { Pick(); return; }
        // The old pick takes the photo's colour from before the mark; a photo with no colour
        // leaves the old pick with none.
        Mark([(item, CullStatus.Pick), (pick, item.Status)], advance: false);
    }

    [RelayCommand]
    private void MarkSimilar() => MarkCurrent(CullStatus.Similar);

    [RelayCommand]
    private void Reject() => MarkCurrent(CullStatus.Reject);

    [RelayCommand]
    private void ClearStatus() => MarkCurrent(CullStatus.None);

    private void MarkCurrent(CullStatus status)
    {
        if (Current is { } item) Mark([(item, status)], advance: true);
    }

    /// <summary>Colours the photos as the person's own, saves them and keeps the step for undo.
    /// In the large view, moves on afterwards when the person has chosen that.</summary>
    private void Mark(IReadOnlyList<(CullItemViewModel Item, CullStatus Status)> marks, bool advance)
    {
        var changes = marks
            .Where(m => m.Item.Status != m.Status || !m.Item.IsConfirmed)
            .Select(m => new Change(m.Item, m.Item.Status, m.Item.IsConfirmed, m.Status, true))
            .ToList();
        // When nothing changed, there is no undo step and no move on.
        if (changes.Count == 0) return;
        foreach (var change in changes) SetStatus(change.Item, change.NewStatus, change.NewConfirmed);
        // Recorded before any move on, so undo goes back to the marked photo.
        Push(new UndoStep(changes, Current));
        if (advance && IsLoupe && _page.Settings.AdvanceAfterMark) Move(1);
    }

    private void SetStatus(CullItemViewModel item, CullStatus status, bool confirmed)
    {
        // Saved to the project first, then shown.
        _project.Database.SetStatus(item.Id, status, confirmed);
        item.Status = status;
        item.IsConfirmed = confirmed;
    }

    private void Push(UndoStep step)
    {
        _undo.Push(step);
        // Any new step ends what could be redone.
        _redo.Clear();
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    private bool CanUndo => _undo.Count > 0;
    private bool CanRedo => _redo.Count > 0;

    /// <summary>Puts the last colours back and goes back to the photo they were given on.</summary>
    [RelayCommand(CanExecute = nameof(CanUndo))]
    private void Undo() => Replay(_undo, _redo, undo: true);

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private void Redo() => Replay(_redo, _undo, undo: false);

    private void Replay(Stack<UndoStep> from, Stack<UndoStep> to, bool undo)
    {
        if (!from.TryPop(out var step)) return;
        // Undo runs backwards, so a photo changed twice in one step ends on its first old colour.
        foreach (var change in undo ? step.Changes.Reverse() : step.Changes)
        {
            if (undo) SetStatus(change.Item, change.OldStatus, change.OldConfirmed);
            else SetStatus(change.Item, change.NewStatus, change.NewConfirmed);
        }
        to.Push(step);
        // A photo the filters now hide isn't made current.
        if (step.Where is { } where && Items.Contains(where)) Current = where;
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AutoCullCommand))]
    public partial bool IsAutoCulling { get; set; }

    /// <summary>Runs the auto cull again: keeping the person's own colours, or starting over. Undoable.</summary>
    [RelayCommand(CanExecute = nameof(CanAutoCull))]
    private async Task AutoCull(bool keepOwnColours)
    {
        IsAutoCulling = true;
        try
        {
            // Keyed by view model: Reload keeps the same ones, so the lookup after it still works.
            var before = _all.ToDictionary(i => i, i => (i.Status, i.IsConfirmed));
            await Task.Run(() => new SuggestionService(_project).Apply(keepOwnColours));
            Reload();
            var changes = _all
                .Where(i => before.TryGetValue(i, out var was) && was != (i.Status, i.IsConfirmed))
                .Select(i => new Change(i, before[i].Status, before[i].IsConfirmed, i.Status, i.IsConfirmed))
                .ToList();
            if (changes.Count > 0) Push(new UndoStep(changes, Current));
        }
        finally
        {
            IsAutoCulling = false;
        }
    }

    private bool CanAutoCull => !IsAutoCulling;

    // ---- Moving about ----

    [RelayCommand]
    private void Select(CullItemViewModel? item)
    {
        if (item is not null) Current = item;
    }

    /// <summary>Shows the photo large.</summary>
    [RelayCommand]
    private void Open(CullItemViewModel? item)
    {
        if (item is not null) Current = item;
        if (Current is not null) Mode = CullMode.Loupe;
    }

    private void Move(int by)
    {
        if (Items.Count == 0) return;
        var index = Current is null ? -1 : Items.IndexOf(Current);
        // Stops at the ends; with no current photo, either direction lands on the first.
        Current = Items[Math.Clamp(index + by, 0, Items.Count - 1)];
    }

    private void MoveGroup(int by)
    {
        // With no group shown, this steps one photo.
        if (CurrentGroup is not { } group) { Move(by); return; }
        var index = Math.Clamp(Groups.IndexOf(group) + by, 0, Groups.Count - 1);
        // Lands on the group's first shown photo.
        Current = Groups[index].Items[0];
    }

    /// <summary>The culling keys, as the view passes them on. True when the key was used.</summary>
    public bool HandleKey(Key key, KeyModifiers modifiers)
    {
        if (AppPlatform.HasCommand(modifiers))
        {
            switch (key)
            {
                // Must come before plain Z, because the first matching case wins.
                case Key.Z when modifiers.HasFlag(KeyModifiers.Shift): Redo(); return true;
                case Key.Z: Undo(); return true;
                case Key.Y: Redo(); return true;
                case Key.Home: if (Items.Count > 0) Current = Items[0]; return true;
                case Key.End: if (Items.Count > 0) Current = Items[^1]; return true;
            }
            return false;
        }
        // Shift alone still counts; any other modifier leaves the key to others.
        if (modifiers is not (KeyModifiers.None or KeyModifiers.Shift)) return false;

        switch (key)
        {
            case Key.P: Pick(); return true;
            case Key.A: AddPick(); return true;
            case Key.S: Swap(); return true;
            case Key.B: MarkSimilar(); return true;
            case Key.X: Reject(); return true;
            case Key.U: ClearStatus(); return true;
            case Key.Left: Move(-1); return true;
            case Key.Right: Move(1); return true;
            case Key.Up or Key.Down:
                var by = key == Key.Up ? -1 : 1;
                if (IsGroups) MoveGroup(by);
                else Move(IsGrid ? by * Columns : by);
                return true;
            // Home and End stay within the current group.
            case Key.Home: if (GroupItems is { Count: > 0 } start) Current = start[0]; return true;
            case Key.End: if (GroupItems is { Count: > 0 } end) Current = end[^1]; return true;
            case Key.Enter: Open(null); return true;
            case Key.Escape:
                // Escape closes one layer at a time: zoom, then grouping settings, then the large
                // or compare view. With nothing open, the key isn't used.
                if (IsZoomed) IsZoomed = false;
                else if (IsGroupingOpen) IsGroupingOpen = false;
                else if (Mode is CullMode.Loupe or CullMode.Compare) Mode = _thumbMode;
                else return false;
                return true;
            case Key.OemPlus or Key.Add: ResizeTiles(1); return true;
            case Key.OemMinus or Key.Subtract: ResizeTiles(-1); return true;
        }
        return false;
    }

    // ---- The large photo and zoom ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNoPreview))]
    public partial Bitmap? Preview { get; set; }

    /// <summary>The photo's preview is still being built.</summary>
    public bool IsPreparing => Current is { IsPreviewPending: true };

    public bool ShowNoPreview => Current is { PreviewFailed: true };

    /// <summary>The photo at full size, for 100%.</summary>
    [ObservableProperty] public partial Bitmap? ZoomImage { get; set; }

    [ObservableProperty] public partial bool IsZoomed { get; set; }

    /// <summary>The point zoomed on, as fractions of the photo's width and height.</summary>
    public (double X, double Y) ZoomFocus { get; private set; } = (0.5, 0.5);

    private async Task LoadPreviewAsync(CullItemViewModel item)
    {
        _previewCts?.Cancel();
        var cts = _previewCts = new CancellationTokenSource();
        var bitmap = await ImageLoader.LoadAsync(PreviewService.PreviewPath(_project.Paths, item.Id), ct: cts.Token);
        // A load that was cancelled, or that finished after the photo changed, is dropped, so a
        // slow earlier load can't replace a later one.
        if (cts.IsCancellationRequested || item != Current) return;
        Preview = bitmap;
        if (bitmap is not null) ShowFaces(item, bitmap);
    }

    /// <summary>Zooms to 100% centred on a point of the photo (fractions of its width and height).</summary>
    public async Task ZoomToAsync(double x, double y)
    {
        if (Current is not { } item) return;
        // Clamped to the photo.
        ZoomFocus = (Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1));
        Mode = CullMode.Loupe;
        // The full image loads once per photo, since changing photo clears it. If it can't be
        // read, the preview is zoomed instead.
        var full = ZoomImage ?? await LoadFullAsync(item) ?? Preview;
        // The person may have moved on while it loaded.
        if (item != Current || full is null) return;
        IsZoomed = true;
        // The same bitmap is raised again by hand so the view reads the new ZoomFocus, which
        // raises nothing itself.
        if (ZoomImage == full) OnPropertyChanged(nameof(ZoomImage));
        else ZoomImage = full;
    }

    /// <summary>The photo's own JPEG at full size: the file itself, or the largest one a raw carries.</summary>
    private Task<Bitmap?> LoadFullAsync(CullItemViewModel item) => Task.Run(() =>
    {
        try
        {
            var path = Path.Combine(_project.Paths.Root, item.Image.RelativePath);
            using var decoded = PreviewRenderer.DecodeFull(EmbeddedJpeg.Read(path), EmbeddedJpeg.ReadMetadata(path).Orientation);
            return ImageLoader.FromSkia(decoded);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // An unreadable or damaged file gives null, and the caller falls back to the preview.
            return (Bitmap?)null;
        }
    });

    [RelayCommand]
    private Task ToggleZoom()
    {
        if (!IsZoomed) return ZoomToAsync(0.5, 0.5);
        IsZoomed = false;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task ZoomToFace(FaceViewModel? face) => face is null
        ? Task.CompletedTask
        : ZoomToAsync(face.Face.X + face.Face.Width / 2, face.Face.Y + face.Face.Height / 2);

    // ---- Faces and key people ----

    /// <summary>The current photo's faces, ringed on the large photo.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CriticalFaces), nameof(HasCriticalFaces))]
    public partial IReadOnlyList<FaceViewModel> Faces { get; set; } = [];

    /// <summary>The faces big enough to judge, key people first.</summary>
    public IReadOnlyList<FaceViewModel> CriticalFaces =>
        Faces.Where(f => !f.IsIgnored).OrderBy(f => f.HasRole ? f.RoleRank : int.MaxValue).ToList();

    public bool HasCriticalFaces => CriticalFaces.Count > 0;

    private void ShowFaces(CullItemViewModel? item, Bitmap? preview)
    {
        if (item is null) { Faces = []; return; }
        var faces = item.Faces;
        var matches = People.MatchAll(faces, _people);
        // This holds for any project type whose name contains "wedding", in any case.
        var wedding = _project.Info.ProjectTypeName.Contains("wedding", StringComparison.OrdinalIgnoreCase);
        Faces = faces.Select((face, i) =>
        {
            var vm = new FaceViewModel(face, _project.Info.Thresholds, item.CanvasHeight)
            {
                Role = matches[i] is { } p ? _people[p].Role : null,
                RoleRank = matches[i] ?? 0,
                IsWedding = wedding,
            };
            // Crops are made only once the preview has loaded; LoadPreviewAsync calls this again
            // with it.
            if (preview is not null) vm.MakeCrop(preview);
            return vm;
        }).ToList();
    }

    /// <summary>The project's two roles: the bride and groom at a wedding, a main and a second person otherwise.</summary>
    public string FirstRole { get; }
    public string SecondRole { get; }
    public string NamePersonLabel => "Name this person";
    public string RoleLabel(string role) => $"This is the {role.ToLowerInvariant()}";

    /// <summary>The name already given to the first role, to offer again.</summary>
    public IReadOnlyList<string> FirstRolePeople => NamesIn(0);

    public Task<IReadOnlyList<string>> PeopleForRoleAsync(string role) => Task.FromResult(NamesIn(role == SecondRole ? 1 : 0));

    /// <summary>
    /// Only a place with an embedding counts; NoOne's empty one offers nothing.
    /// </summary>
    private IReadOnlyList<string> NamesIn(int slot) => slot < _people.Count && _people[slot].Embedding.Length > 0 ? [_people[slot].Role] : [];

    /// <summary>Names a face as the role's key person, who is then marked on every photo they're in.</summary>
    [RelayCommand]
    private void AssignPerson((FaceViewModel Face, string Name, string Role) request)
    {
        // A face with no embedding can't be named.
        if (request.Face.Face.Embedding is not { } embedding) return;
        SetKeyPerson(request.Role == SecondRole ? 1 : 0, People.FromFace(request.Name, embedding, _faces));
    }

    /// <summary>"This is the bride": the face becomes the role's key person under the role's own name.</summary>
    public void SetFaceRole(FaceViewModel face, int rank)
    {
        var role = rank == 0 ? FirstRole : SecondRole;
        AssignPerson((face, role, role));
    }

    private void SetKeyPerson(int slot, KeyPerson? person)
    {
        var people = _people.ToList();
        if (person is not null)
        {
            // The same person named again takes the new name and place; the place they leave stays empty.
            people = [.. people.Select(p => FaceRecognizer.Similarity(p.Embedding, person.Embedding) >= People.KeyMatchMin ? NoOne : p)];
            while (people.Count < slot) people.Add(NoOne);
            if (slot < people.Count) people[slot] = person;
            else people.Add(person);
        }
        else if (slot < people.Count)
        {
            // Removing leaves NoOne, so the other role keeps its index.
            people[slot] = NoOne;
        }
        // Saved before the field changes; then the faces and the picker's roles are redrawn.
        People.Save(_project.Database, people);
        _people = people;
        ShowFaces(Current, Preview);
        foreach (var choice in PeopleChoices) choice.Role = RoleOf(choice.Candidate);
    }

    /// <summary>The people picker is open.</summary>
    [ObservableProperty] public partial bool ShowPeople { get; set; }

    /// <summary>The faces seen across the most photos, to choose the key people from.</summary>
    public ObservableCollection<PersonChoice> PeopleChoices { get; } = new();

    async partial void OnShowPeopleChanged(bool value)
    {
        // The search runs once per page, and the flag stops a second search while one runs. An
        // empty result means the next opening searches again.
        if (!value || PeopleChoices.Count > 0 || _findingPeople) return;
        _findingPeople = true;
        var candidates = await Task.Run(() => People.FindMain(_faces));
        // From here PeopleChoices guards against another search, since the first candidate is
        // added before any await.
        _findingPeople = false;
        foreach (var candidate in candidates)
        {
            var choice = new PersonChoice(candidate) { Role = RoleOf(candidate) };
            // Added before its crop loads; the crop fills in when ready.
            PeopleChoices.Add(choice);
            var preview = await ImageLoader.LoadAsync(PreviewService.PreviewPath(_project.Paths, candidate.ImageId));
            if (preview is null) continue;
            var face = new FaceViewModel(candidate.Face, _project.Info.Thresholds, FaceViewModel.CanvasWidth);
            face.MakeCrop(preview);
            choice.Crop = face.Crop;
        }
    }

    private string? RoleOf(PersonCandidate candidate)
    {
        var index = IndexOfPerson(candidate.Embedding);
        // The first two places take the project's role names; any later place takes its stored
        // role.
        return index < 0 ? null : index == 0 ? FirstRole : index == 1 ? SecondRole : _people[index].Role;
    }

    /// <summary>Where the key person with this face stands among the project's key people, or -1.</summary>
    private int IndexOfPerson(float[] embedding) =>
        _people.ToList().FindIndex(p => FaceRecognizer.Similarity(p.Embedding, embedding) >= People.KeyMatchMin);

    /// <summary>Choosing a person gives them the first free role; choosing them again takes it off.</summary>
    [RelayCommand]
    private void TogglePerson(PersonChoice? choice)
    {
        if (choice is null) return;
        if (choice.IsChosen)
        {
            var index = IndexOfPerson(choice.Candidate.Embedding);
            if (index >= 0) SetKeyPerson(index, null);
            return;
        }
        // Takes the second place when the first is held, else the first; a held second place is
        // replaced.
        var slot = _people.Count > 0 && _people[0].Embedding.Length > 0 ? 1 : 0;
        var role = slot == 0 ? FirstRole : SecondRole;
        SetKeyPerson(slot, People.FromFace(role, choice.Candidate.Embedding, _faces));
    }

    // ---- Compare ----

    /// <summary>The current group's photos, ticked to compare them.</summary>
    public ObservableCollection<ChosenPhoto> ChosenPhotos { get; } = new();

    /// <summary>The ticked photos, side by side.</summary>
    public ObservableCollection<CompareTile> CompareTiles { get; } = new();

    [ObservableProperty] public partial int CompareColumns { get; set; } = 1;

    private IReadOnlyList<CullItemViewModel>? _comparedGroup;

    private void FillCompare()
    {
        // With nothing shown (a filter that leaves no photo), nothing is compared, as the grid shows nothing.
        if (GroupItems is not { } group) { _comparedGroup = null; ChosenPhotos.Clear(); CompareTiles.Clear(); return; }
        // Ticks are rebuilt only for a new group, so they survive moving within it.
        if (_comparedGroup != group)
        {
            _comparedGroup = group;
            ChosenPhotos.Clear();
            for (var i = 0; i < group.Count; i++)
            {
                var chosen = new ChosenPhoto(group[i], $"{i + 1} of {group.Count}")
                {
                    IsTicked = group[i] == Current || group[i].IsPick || (i < 4 && group.Count <= 4),
                };
                // Any tick change lays the tiles out again.
                chosen.PropertyChanged += (_, _) => FillTiles();
                ChosenPhotos.Add(chosen);
            }
        }
        FillTiles();
    }

    private void FillTiles()
    {
        var ticked = ChosenPhotos.Where(c => c.IsTicked).Select(c => c.Item).ToList();
        // Tiles no longer ticked go; the others stay, so their images aren't loaded again.
        foreach (var gone in CompareTiles.Where(t => !ticked.Contains(t.Item)).ToList()) CompareTiles.Remove(gone);
        foreach (var item in ticked.Where(i => CompareTiles.All(t => t.Item != i)))
        {
            var tile = new CompareTile(item);
            // Each new tile goes at its place among the ticked photos, capped at the end.
            CompareTiles.Insert(Math.Min(ticked.IndexOf(item), CompareTiles.Count), tile);
            _ = LoadTileAsync(tile);
        }
        foreach (var tile in CompareTiles) tile.IsSelected = tile.Item == Current;
        SetCompareArea(_compareWidth, _compareHeight);
    }

    private async Task LoadTileAsync(CompareTile tile) =>
        tile.Image = await ImageLoader.LoadAsync(PreviewService.PreviewPath(_project.Paths, tile.Item.Id), 1200);

    /// <summary>Lays the compared photos out in the columns that show each largest in the area.</summary>
    public void SetCompareArea(double width, double height)
    {
        (_compareWidth, _compareHeight) = (width, height);
        // No tiles are laid out as one, so the area still gets a column count.
        var count = Math.Max(1, CompareTiles.Count);
        var best = 1;
        var bestSize = 0.0;
        for (var columns = 1; columns <= count; columns++)
        {
            var rows = (count + columns - 1) / columns;
            // A tile is limited by its column's width or by its row's height × 1.5, the width of a
            // 3:2 photo. For 4 tiles in 1200 × 600, 1 column gives 225, 2 give 450, 3 give 400 and
            // 4 give 300, so 2 is chosen.
            var size = Math.Min(width / columns, height / rows * 1.5);
            // Strictly larger, so a tie keeps fewer columns.
            if (size > bestSize) (best, bestSize) = (columns, size);
        }
        CompareColumns = best;
    }

    // ---- Grouping settings ----

    public GroupingSettingsViewModel Grouping { get; }

    [ObservableProperty] public partial bool IsGroupingOpen { get; set; }

    partial void OnIsGroupingOpenChanged(bool value)
    {
        // The settings are read again each time the panel opens.
        if (value) Grouping.Load();
    }

    /// <summary>Lets go of the project as it closes: no more preview news, loads stopped.</summary>
    public void Detach()
    {
        // Set first, so Reload does nothing from here on.
        _detached = true;
        _page.PreviewReady -= OnPreviewReady;
        _page.ImagesChanged -= Reload;
        _previewCts?.Cancel();
    }
}
