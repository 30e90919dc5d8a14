/*
 * Lets files be dragged onto the project view: drag-over accepts only file data while the view
 * model is idle, tints the drop outline to match, and a drop passes the local paths to the view
 * model.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PelvaDex.App.ViewModels;

namespace PelvaDex.App.Views;

public partial class ProjectView : UserControl
{
    public ProjectView()
    {
        InitializeComponent();

        AddHandler(DragDrop.DragOverEvent, OnDragOver, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => SetDropHighlight(false), Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Null when DataContext isn't a ProjectViewModel, so drags are refused and drops ignored.
    /// </summary>
    private ProjectViewModel? ViewModel => DataContext as ProjectViewModel;

    // Avalonia doesn't drive the pointerover pseudo-class from a drag, so the drop
    // outline is re-tinted by hand while a folder is being dragged over this view.
    private void SetDropHighlight(bool on)
    {
        DropOutline.Stroke = Brush("CcBorderStrong", "CcAccent", on);
        DropOutline.Fill = Brush("CcSurface", "CcAccentSoft", on);
    }

    private IBrush? Brush(string offKey, string onKey, bool on)
    {
        if (!this.TryFindResource(on ? onKey : offKey, out var value))
            return null;
        return value as IBrush;
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Accepts only if the view model exists, IsIdle is true and the data carries files.
        var accept = ViewModel is { IsIdle: true } && e.DataTransfer.Contains(DataFormat.File);
        e.DragEffects = accept ? DragDropEffects.Copy : DragDropEffects.None;
        SetDropHighlight(accept);
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        // Cleared before the view-model check so the outline resets even for an ignored drop.
        SetDropHighlight(false);
        if (ViewModel is not { } vm) return;
        // OfType<string> drops items with no local path, and no files yields an empty list that
        // still reaches DropAsync.
        var paths = (e.DataTransfer.TryGetFiles() ?? Array.Empty<IStorageItem>())
            .Select(item => item.TryGetLocalPath())
            .OfType<string>()
            .ToList();
        await vm.DropAsync(paths);
    }
}
