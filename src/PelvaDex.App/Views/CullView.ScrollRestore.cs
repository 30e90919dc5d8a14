/*
 * Wires the view to its model so filter changes redraw the photo list and a restored metadata
 * cache returns the list to its saved scroll position and selection.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

using PelvaDex.App.ViewModels;

namespace PelvaDex.App.Views;

public partial class CullView : UserControl
{
    public CullView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (Model is { } model)
            {
                model.FiltersChanged += () => PhotoList?.InvalidateVisual();
                model.Library.MetadataCacheRestored += RestoreViewport;
            }
        };

        InitializePanZoom();
    }

    private void RestoreViewport()
    {
        // Skips silently unless the list, the model and a saved local-tab scroll entry all exist.
        if (PhotoList is { } list && Model is { } model
            && ScrollMemory.Get(TabView.ScrollTabs.Local) is { } entry)
            GridRestore.Apply(list, entry.ScrollEndY, model.SelectedIndex);
    }
}
