using PelvaDex.App.ViewModels;

namespace PelvaDex.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

public partial class CullView : UserControl
{
    public CullView() => InitializeComponent();

    private void OnPhotoContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not Control { DataContext: CullItemViewModel item } || DataContext is not CullViewModel vm)
        {
            return;
        }
        vm.OpenPreviewCommand.Execute(item.Photo);
        e.Handled = true;
    }
}
