using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelvaDex.App.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
