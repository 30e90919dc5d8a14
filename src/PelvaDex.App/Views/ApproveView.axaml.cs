using Avalonia.Controls;

namespace PelvaDex.App.Views;

/// <summary>The approve step: the counts, the approval itself and what to do next
/// in Lightroom Classic or ClearGrade.</summary>
public partial class ApproveView : UserControl
{
    /// <summary>
    /// Layout and bindings come from the matching XAML.
    /// </summary>
    public ApproveView()
    {
        InitializeComponent();
    }
}
