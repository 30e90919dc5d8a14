using Avalonia.Controls;

namespace PelvaDex.App.Views;

/// <summary>The licence activation view: email and key entry, result banners and licence links.</summary>
public partial class LicenseView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML layout; named controls exist only after it runs.
    /// </summary>
    public LicenseView() => InitializeComponent();
}
