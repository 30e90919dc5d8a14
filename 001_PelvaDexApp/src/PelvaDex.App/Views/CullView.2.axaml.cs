using Avalonia.Controls;
using Avalonia.Input;
using PelvaDex.App.ViewModels;

namespace PelvaDex.App.Views;

public partial class CullView : UserControl
{
    public CullView()
    {
        InitializeComponent();
    }

    // Fires when a thumbnail is right-clicked. Palette commands act on "the relevant entries":
    // the focused photo joins the selection (so Windows-Explorer-style right-click-a-selected-
    // photo just uses the selection), while right-clicking any other photo acts on that photo
    // alone — the focus stays put and the rest of the selection is left as-is.
    private void OnPhotoContextRequested(object? sender, ContextRequestedEventArgs args)
    {
        if (DataContext is CullViewModel vm && sender is Control { DataContext: PhotoCardViewModel photo })
        {
            var wasSelected = photo.IsSelected;
            vm.FocusPhoto(photo);
            if (!wasSelected)
            {
                photo.IsSelected = false; // FocusPhoto added it to the selection; undo that
            }
        }
    }
}
