/*
 * Code-behind for an Avalonia culling view. It assigns item templates and panels in code, sends
 * keystrokes to the view model, and keeps the visible list scrolled to the current photo. It
 * subscribes to the CullViewModel found in DataContext. When Current, Mode or Columns change it
 * posts a scroll, and when ZoomImage changes it posts a re-centre, both at Loaded priority. Loupe
 * panning uses three drag fields: a left press records them, moves pan, and a release without a
 * drag toggles zoom. Photo and face context menus are rebuilt on each right-click and hand focus
 * back to the view when they close.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Linq;
using PelvaDex.App.Services;
using PelvaDex.App.ViewModels;
using PelvaDex.Core.Projects;

namespace PelvaDex.App.Views;

public partial class CullView : UserControl
{
    /// <summary>
    /// The view model currently subscribed to, kept so its PropertyChanged handler can be detached
    /// when DataContext changes.
    /// </summary>
    private CullViewModel? _vm;
    /// <summary>
    /// Set only between a left press on ZoomScroll and the next release; OnZoomMoved pans only
    /// while it has a value.
    /// </summary>
    private Point? _dragStart;
    /// <summary>
    /// Scroll offset at the press; each move sets the offset from this base rather than adding up
    /// small deltas.
    /// </summary>
    private Vector _dragOffset;
    /// <summary>
    /// Becomes true once the pointer moves more than 3 pixels, so the release can tell a click from
    /// a drag.
    /// </summary>
    private bool _dragged;

    public CullView()
    {
        InitializeComponent();
        // Each template ignores its lambda arguments and builds a fresh control per item.
        FaceOverlays.ItemTemplate = new FuncDataTemplate<FaceViewModel>((_, _) => BuildFaceOverlay());
        FacesList.ItemTemplate = new FuncDataTemplate<FaceViewModel>((_, _) => BuildFaceRow());
        PeopleList.ItemsPanel = new FuncTemplate<Panel?>(BuildPeoplePanel);
        PeopleList.ItemTemplate = new FuncDataTemplate<PersonChoice>((_, _) => BuildPersonTile());
        ChosenList.ItemsPanel = new FuncTemplate<Panel?>(BuildThumbnailPanel);
        ChosenList.ItemTemplate = new FuncDataTemplate<ChosenPhoto>((_, _) => BuildThumbnailChip());
        // Keyboard on the UserControl (not a global Window hook) so dialogs
        // naturally take it. Keys arrive when focus is inside the culling area,
        // which OnLoaded ensures.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble);
        // The width passed on excludes 40 for padding and 14 for the scrollbar, so a 1000-wide
        // list reports 946.
        GridList.SizeChanged += (_, e) =>
            _vm?.SetGridWidth(e.NewSize.Width - 40 - 14); // padding + scrollbar
        CompareArea.SizeChanged += (_, e) =>
            _vm?.SetCompareArea(e.NewSize.Width, e.NewSize.Height);

        // Loupe gestures: click-to-toggle, drag-to-pan, ctrl/cmd+wheel tile size.
        FitImage.PointerPressed += OnFitImagePressed;
        // Tunnel routing lets ZoomScroll see pointer events before its descendants handle them.
        ZoomScroll.AddHandler(PointerPressedEvent, OnZoomPressed, RoutingStrategies.Tunnel);
        ZoomScroll.AddHandler(PointerMovedEvent, OnZoomMoved, RoutingStrategies.Tunnel);
        ZoomScroll.AddHandler(PointerReleasedEvent, OnZoomReleased, RoutingStrategies.Tunnel);
        // Tunnel routing catches a command-modifier wheel before the list scrolls with it.
        GridList.AddHandler(PointerWheelChangedEvent, OnTileWheel, RoutingStrategies.Tunnel);
        GroupsList.AddHandler(PointerWheelChangedEvent, OnTileWheel, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Only the sign of the vertical delta counts, so any wheel step resizes by exactly one step up
    /// or down; marking it handled stops the list from scrolling.
    /// </summary>
    private void OnTileWheel(object? sender, PointerWheelEventArgs e)
    {
        if (_vm is null || !AppPlatform.HasCommand(e.KeyModifiers) || e.Delta.Y == 0)
        {
            return;
        }
        _vm.ResizeTiles(e.Delta.Y > 0 ? 1 : -1);
        e.Handled = true;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detaching from the previous view model keeps a replaced one from still driving this
        // view.
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnViewModelChanged;
        }

        _vm = DataContext as CullViewModel;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnViewModelChanged;
            // Before layout, Bounds.Width can be 0, which gives -54; the floor of 200 replaces
            // that.
            _vm.SetGridWidth(Math.Max(200, GridList.Bounds.Width - 54));
        }
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        Focus(); // so the culling area receives the keys
        ScrollToCurrent();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Keys typed into a field (Grouping's numbers) only edit that field.
        if (_vm is not null && e.Source is not TextBox && _vm.HandleKey(e.Key, e.KeyModifiers))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Posting at Loaded priority runs the work after the lists have been laid out for the new mode
    /// or column count.
    /// </summary>
    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CullViewModel.Current) or nameof(CullViewModel.Mode)
            or nameof(CullViewModel.Columns))
        {
            Dispatcher.UIThread.Post(ScrollToCurrent, DispatcherPriority.Loaded);
        }
        else if (e.PropertyName == nameof(CullViewModel.ZoomImage))
        {
            // New zoom level → re-centre on the remembered point once laid out.
            Dispatcher.UIThread.Post(CentreZoom, DispatcherPriority.Loaded);
        }
    }

    private void ScrollToCurrent()
    {
        if (_vm?.Current is not { } current)
        {
            return;
        }
        // A current photo not found in Items leaves the scroll position unchanged.
        var index = _vm.Items.IndexOf(current);
        if (index < 0)
        {
            return;
        }
        if (_vm.IsGrid)
        {
            // The grid list scrolls by row: item 13 with 5 columns is row 2, and Math.Max keeps
            // zero columns from dividing by zero.
            GridList.ScrollIntoView(index / Math.Max(1, _vm.Columns));
        }
        else if (_vm.IsGroups && _vm.CurrentGroup is { } group)
        {
            GroupsList.ScrollIntoView(group);
        }
        else if (_vm.GroupItems is { } items && items.Contains(current))
        {
            // The filmstrip scrolls only when the current photo is one of the group's items.
            Filmstrip.ScrollIntoView(current);
        }
    }

    private void CentreZoom()
    {
        if (_vm is not { IsZoomed: true })
        {
            return;
        }
        // ZoomFocus holds fractions of the image, and the offset puts that point at the viewport
        // centre, clamped to the scroll range; fx 0.5 with extent 4000 and viewport 1000 gives
        // 1500.
        var (fx, fy) = _vm.ZoomFocus;
        var extent = ZoomScroll.Extent;
        var viewport = ZoomScroll.Viewport;
        ZoomScroll.Offset = new Vector(
            Math.Clamp(fx * extent.Width - viewport.Width / 2, 0, Math.Max(0, extent.Width - viewport.Width)),
            Math.Clamp(fy * extent.Height - viewport.Height / 2, 0, Math.Max(0, extent.Height - viewport.Height)));
    }

    private void OnFitImagePressed(object? sender, PointerPressedEventArgs e)
    {
        // The width check keeps the division below from using a zero width.
        if (_vm is null || FitImage.Bounds.Width <= 0
            || !e.GetCurrentPoint(FitImage).Properties.IsLeftButtonPressed)
        {
            return;
        }
        var point = e.GetPosition(FitImage);
        // The click becomes fractions of the fitted image, so a click at x 300 on a 600-wide image
        // asks to zoom at 0.5.
        _vm.ZoomToAsync(point.X / FitImage.Bounds.Width, point.Y / FitImage.Bounds.Height);
        e.Handled = true;
    }

    private void OnZoomPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button pans and toggles; a right-click opens the photo's menu.
        if (!e.GetCurrentPoint(ZoomScroll).Properties.IsLeftButtonPressed)
        {
            return;
        }
        _dragStart = e.GetPosition(ZoomScroll);
        _dragOffset = ZoomScroll.Offset;
        _dragged = false;
        // Capturing keeps move and release events coming to ZoomScroll even when the pointer
        // leaves it.
        e.Pointer.Capture(ZoomScroll);
        e.Handled = true;
    }

    private void OnZoomMoved(object? sender, PointerEventArgs e)
    {
        if (_dragStart is not { } start)
        {
            return;
        }
        var delta = e.GetPosition(ZoomScroll) - start;
        // The threshold adds the x and y distances, so a 2-by-2 move still counts as a click.
        if (Math.Abs(delta.X) + Math.Abs(delta.Y) > 3)
        {
            _dragged = true;
        }
        // Subtracting the delta makes the image follow the pointer: dragging 50 to the right
        // lowers the horizontal offset by 50.
        ZoomScroll.Offset = _dragOffset - delta;
    }

    private void OnZoomReleased(object? sender, PointerReleasedEventArgs e)
    {
        e.Pointer.Capture(null);
        // A release whose press was not recorded here, such as one after a right-click, has no
        // start and never toggles zoom.
        var wasClick = _dragStart is not null && !_dragged;
        _dragStart = null;
        if (wasClick && _vm is not null)
        {
            _vm.ToggleZoomCommand.Execute(null);
        }
    }

    // Double-clicking a thumbnail enters the loupe (single clicks select).
    private void OnTileDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control { DataContext: CullItemViewModel item })
        {
            _vm?.OpenCommand.Execute(item);
        }
    }

    // Right-clicking a face offers the project's two roles to name it under.
    private void OnFaceContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (_vm is null
            || sender is not Control { DataContext: FaceViewModel face } control)
        {
            return;
        }
        e.Handled = true;
        // A face without an embedding still marks the event handled, so no menu opens for it.
        if (face.Face.Embedding is null)
        {
            return;
        }
        // The slot picks the dialog label. An empty role shows NamePersonLabel and assigns under
        // FirstRole using FirstRolePeople; any other role loads its people first.
        Control MakeRoleItem(string role, int slot)
        {
            var label = slot == 0 ? _vm.FirstRole : _vm.SecondRole;
            var item = new MenuItem { Header = role is not "" ? _vm.RoleLabel(role) : _vm.NamePersonLabel };
            item.Click += async (_, _) =>
            {
                var assignedRole = role is "" ? _vm.FirstRole : role;
                var people = role is "" ? _vm.FirstRolePeople : await _vm.PeopleForRoleAsync(role);
                var name = await FaceNameDialog.Ask(label, people);
                Focus(); // the keys go back to the culling area once the dialog has closed
                if (name is not null)
                {
                    _vm.AssignPersonCommand.Execute((face, name, role: assignedRole));
                }
            };
            return item;
        }
        var menu = new ContextMenu
        {
            ItemsSource = new Control[]
            {
                MakeRoleItem(_vm.FirstRole, 0),
                MakeRoleItem(_vm.SecondRole, 1),
            },
        };
        menu.Closed += (_, _) => Focus();
        control.ContextMenu = menu;
        menu.Open(control);
    }

    // Right-clicking a photo opens a culling menu, but focus and the selection
    // follow the right-clicked photo first, so every action applies to it.
    private void OnPhotoContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (_vm is null || sender is not Control control)
        {
            return;
        }
        // The target is the item behind the control, else a compare tile's item, else the current
        // photo.
        var item = control.DataContext as CullItemViewModel ?? (control.DataContext as CompareTile)?.Item ?? _vm.Current;
        if (item is null)
        {
            return;
        }
        // Selecting first makes every command in the menu act on the right-clicked photo.
        if (!ReferenceEquals(item, _vm.Current))
        {
            _vm.SelectCommand.Execute(item);
        }

        Control MakeItem(string text, Key accelerator, System.Windows.Input.ICommand command,
            string? styleClass = null, CullStatus? highlight = null)
        {
            var mi = new MenuItem { Header = text, Command = command, InputGesture = new KeyGesture(accelerator) };
            if (styleClass is not null)
            {
                mi.Classes.Add(styleClass);
            }
            if (highlight is { } status)
            {
                // Marks the entry that matches the photo's current status.
                mi.Classes.Set(StatusClass.Current, item.Status == status);
                // The Current class is worked out when the menu is built and again only when the
                // entry's Command property changes.
                mi.PropertyChanged += (_, args) =>
                {
                    if (args.Property == MenuItem.CommandProperty)
                    {
                        mi.Classes.Set(StatusClass.Current, item.Status == status);
                    }
                };
            }
            return mi;
        }

        // The menu is rebuilt on every right-click, so its last entry matches whether the loupe is
        // open.
        var menu = new ContextMenu
        {
            ItemsSource = new Control[]
            {
                MakeItem("Pick (only one in group)", Key.P, _vm.PickCommand, "CcPick", CullStatus.Pick),
                MakeItem("Add pick", Key.A, _vm.AddPickCommand, "CcPick"),
                MakeItem("Swap with the pick", Key.S, _vm.SwapCommand, "CcPick"),
                MakeItem("Similar", Key.B, _vm.MarkSimilarCommand, "CcSimilar", CullStatus.Similar),
                MakeItem("Reject", Key.X, _vm.RejectCommand, "CcReject", CullStatus.Reject),
                MakeItem("Clear colour", Key.U, _vm.ClearStatusCommand),
                new Separator(),
                _vm.IsLoupe
                    ? MakeItem("Back to thumbnails", Key.Escape, new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
                    {
                        // Leaving the loupe moves focus back here so the keys keep reaching the
                        // view.
                        _vm.IsLoupe = false;
                        Focus();
                    }))
                    : MakeItem("Open in loupe", Key.Enter, _vm.OpenCommand),
            },
        };
        // This relies on the last entry being the Open in loupe MenuItem, which holds only when
        // the loupe is closed.
        if (!_vm.IsLoupe)
        {
            // Opening the loupe needs the photo it should show.
            ((MenuItem)menu.ItemsSource.Cast<Control>().Last()).CommandParameter = item;
        }
        menu.Closed += (_, _) => Focus();
        control.ContextMenu = menu;
        menu.Open(control);
        e.Handled = true;
    }

    // Whatever was chosen, the flyout closes and the view takes the keys back.
    private void OnAutoCullChosen(object? sender, RoutedEventArgs e)
    {
        // Posting defers hiding the flyout and refocusing until the current click has been
        // handled.
        Dispatcher.UIThread.Post(() =>
        {
            AutoCullButton.Flyout?.Hide();
            Focus();
        });
    }

    private void OnFilmstripSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        // Only a change to another photo is passed on.
        if (Filmstrip.SelectedItem is CullItemViewModel chosen && !ReferenceEquals(chosen, _vm.Current))
        {
            _vm.SelectCommand.Execute(chosen);
        }
    }
}
