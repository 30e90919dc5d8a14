using Avalonia.Controls;
using PelvaDex.App;
using PelvaDex.App.ViewModels;

namespace PelvaDex.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
