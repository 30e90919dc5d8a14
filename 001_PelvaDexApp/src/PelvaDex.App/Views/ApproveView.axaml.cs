using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PelvaDex.App.Views;

public partial class ApproveView : UserControl
{
    public ApproveView()
    {
        InitializeComponent();
    }
}
