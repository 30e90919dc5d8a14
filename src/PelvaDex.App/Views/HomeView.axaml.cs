/*
 * Code-behind for an Avalonia user control whose look is defined in markup.
 */
using Avalonia.Controls;

namespace PelvaDex.App.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        // Builds the controls from the paired markup; without this call the view stays empty.
        InitializeComponent();
    }
}
