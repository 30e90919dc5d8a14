using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PelvaDex.App.ViewModels;

namespace PelvaDex.App.Controls;

/// <summary>
/// The guided tour's coachmark: the current <see cref="TourStep"/> in a card beside the
/// control whose <see cref="Tour"/> Id it names (centred when it names none), a ring
/// around that control, the step counter and Back / Next / Done. Its DataContext is the
/// <see cref="MainWindowViewModel"/>.
/// </summary>
public class TourOverlay : Panel
{
    private readonly Border _ring = new()
    {
        BorderThickness = new Thickness(2),
        CornerRadius = new CornerRadius(10),
        IsHitTestVisible = false,
    };

    private readonly Border _card = new() { Classes = { "card" }, Width = 340, Padding = new Thickness(20) };
    private MainWindowViewModel? _vm;
    private Rect? _box;

    public TourOverlay()
    {
        _ring.Bind(Border.BorderBrushProperty, _ring.GetResourceObservable("CcAccent"));
        _card.BoxShadow = BoxShadows.Parse("0 12 36 0 #70000000");

        var counter = new TextBlock { Classes = { "caption" }, VerticalAlignment = VerticalAlignment.Center };
        counter.Bind(TextBlock.TextProperty, new Binding(nameof(MainWindowViewModel.TourCounter)));
        var title = new TextBlock { Classes = { "h3" }, TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, new Binding(nameof(TourStep.Title)));
        var body = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
        body.Bind(TextBlock.TextProperty, new Binding(nameof(TourStep.Body)));

        var skip = CommandButton("Skip tour", nameof(MainWindowViewModel.EndTourCommand), "ghost");
        skip.Bind(IsVisibleProperty, new Binding("!" + nameof(MainWindowViewModel.IsLastTourStep)));
        var back = CommandButton("Back", nameof(MainWindowViewModel.PreviousTourStepCommand));
        back.Bind(IsVisibleProperty, new Binding("!" + nameof(MainWindowViewModel.IsFirstTourStep)));
        var next = CommandButton(null, nameof(MainWindowViewModel.NextTourStepCommand), "accent");
        next.Bind(ContentControl.ContentProperty, new Binding(nameof(MainWindowViewModel.TourNextText)));

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.AddRange([skip, back, next]);
        var foot = new DockPanel { Margin = new Thickness(0, 8, 0, 0), Children = { counter, buttons } };
        DockPanel.SetDock(counter, Dock.Left);

        var step = new StackPanel { Spacing = 8, Children = { title, body } };
        step.Bind(DataContextProperty, new Binding(nameof(MainWindowViewModel.CurrentTourStep)));
        _card.Child = new StackPanel { Spacing = 8, Children = { step, foot } };
        Children.Add(_ring);
        Children.Add(_card);

        // The target can move (a page scrolls, the window resizes): follow it.
        LayoutUpdated += (_, _) =>
        {
            if (IsVisible && TargetBox() != _box) InvalidateArrange();
        };
    }

    private static Button CommandButton(string? text, string commandPath, string? style = null)
    {
        var button = new Button { Content = text };
        if (style is not null) button.Classes.Add(style);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as MainWindowViewModel;
        if (_vm is not null) _vm.PropertyChanged += OnVmChanged;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainWindowViewModel.CurrentTourStep)) return;
        Target()?.BringIntoView();
        InvalidateArrange();
    }

    private Control? Target() =>
        _vm?.CurrentTourStep?.Target is { } id && TopLevel.GetTopLevel(this) is { } top ? Tour.Find(top, id) : null;

    /// <summary>Where the step's control sits, in this overlay's coordinates.</summary>
    private Rect? TargetBox() =>
        Target() is { } target && target.TranslatePoint(default, this) is { } at ? new Rect(at, target.Bounds.Size) : null;

    protected override Size MeasureOverride(Size availableSize)
    {
        _ring.Measure(Size.Infinity);
        _card.Measure(availableSize);
        return default;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _box = TargetBox();
        _ring.IsVisible = _box is not null;
        var size = _card.DesiredSize;
        Point at;
        if (_box is { } box)
        {
            _ring.Arrange(box.Inflate(4));
            // Beside the control when there's room, otherwise below it, otherwise above.
            at = box.Right + 16 + size.Width <= finalSize.Width ? new Point(box.Right + 16, box.Top)
                : box.Bottom + 12 + size.Height <= finalSize.Height ? new Point(box.Left, box.Bottom + 12)
                : new Point(box.Left, box.Top - 12 - size.Height);
        }
        else
        {
            at = new Point((finalSize.Width - size.Width) / 2, (finalSize.Height - size.Height) / 2);
        }

        at = new Point(Math.Clamp(at.X, 12, Math.Max(12, finalSize.Width - size.Width - 12)),
                       Math.Clamp(at.Y, 12, Math.Max(12, finalSize.Height - size.Height - 12)));
        _card.Arrange(new Rect(at, size));
        return finalSize;
    }
}
