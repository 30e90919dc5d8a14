using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PelvaDex.App.ViewModels;

namespace PelvaDex.App.Views;

[RequiresUnreferencedCode("Uses Avalonia XAML loader")]
[RequiresDynamicCode("Uses Avalonia XAML loader")]
public partial class MainWindow : Window
{
    private MainWindowViewModel? _vm;

    // Triggers the tour a beat after the window (or a page) settles.
    private readonly DispatcherTimer _tourDelay = new() { Interval = TimeSpan.FromMilliseconds(700) };

    public MainWindow()
    {
        InitializeComponent();
        // Stopped on the first tick, so each start gives one tour check 700 ms later instead of
        // one every 700 ms.
        _tourDelay.Tick += (_, _) =>
        {
            _tourDelay.Stop();
            _vm?.ShowTourIfNew();
        };
        // Tunnelled so the coachmark can intercept arrows/Enter/Esc (focus can live inside the templated page).
        AddHandler(KeyDownEvent, OnTourKey, RoutingStrategies.Tunnel);
        Opened += (_, _) => _tourDelay.Start();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unhook the old view model first, so a replaced one can no longer restart the timer.
        if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as MainWindowViewModel;
        if (_vm != null) _vm.PropertyChanged += OnVmChanged;
        // A tour step is offered only when its control is on screen in this window.
        if (_vm != null) _vm.TourTargetExists = id => Controls.Tour.Find(this, id) is not null;
    }

    // When a new page appears (or the usage-answer modal opens), give it a moment then show the tour.
    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "CurrentPage" or "NeedsUsageAnswer")
        {
            // Stop then Start restarts the countdown, so several changes within 700 ms give one
            // check, 700 ms after the last.
            _tourDelay.Stop();
            _tourDelay.Start();
        }
    }

    // Tour keyboard: ← →, Enter, Space, Esc. Only handled while the tour is running.
    private void OnTourKey(object? sender, KeyEventArgs e)
    {
        if (_vm is not {IsTouring: true}) return;
        switch (e.Key)
        {
            case Key.Right: case Key.Enter: case Key.Space: _vm.NextTourStep(); break;
            case Key.Left: _vm.PreviousTourStep(); break;
            case Key.Escape: _vm.EndTour(); break;
            default: return;
        }
        // Only the tour's own keys are marked handled; any other key returns above and still
        // reaches the page.
        e.Handled = true;
    }
}
