using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelvaDex.App.Views;

public class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
