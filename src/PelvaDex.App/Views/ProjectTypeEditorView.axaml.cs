using Avalonia.Controls;

namespace PelvaDex.App.Views;

/// <summary>The editor for one project type: its name, face-sharpness and grouping thresholds.</summary>
public partial class ProjectTypeEditorView : UserControl
{
    /// <summary>
    /// No code of its own; its bindings resolve against the data context it inherits.
    /// </summary>
    public ProjectTypeEditorView() => InitializeComponent();
}
