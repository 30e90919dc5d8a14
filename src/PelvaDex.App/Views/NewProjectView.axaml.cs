/*
 * Avalonia view that puts keyboard focus in its name box once loaded.
 */
using Avalonia.Controls;

namespace PelvaDex.App.Views;

public partial class NewProjectView : UserControl
{
    public NewProjectView() => InitializeComponent();

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Focus is requested here, after the control has joined the visual tree.
        ShootNameBox.Focus();
    }
}
