using Avalonia.Controls;
using System.Diagnostics.CodeAnalysis;

namespace PelvaDex.App.Views;

[RequiresUnreferencedCode("Uses Avalonia XAML loader")]
[RequiresDynamicCode("Uses Avalonia XAML loader")]
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
