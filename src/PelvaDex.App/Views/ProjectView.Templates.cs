/*
 * Supplies two static Avalonia data templates for ProjectView that render each item as a
 * TextBlock, one showing its DisplayName and the other showing the item itself as wrapped text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace PelvaDex.App.Views;

public partial class ProjectView : UserControl
{
     public static readonly FuncDataTemplate<object> NamedItemTemplate = new((item, _) => new TextBlock
     {
          [!TextBlock.TextProperty] = new Binding("DisplayName")
     });

     /// <summary>
     /// The empty Binding() binds to the item itself rather than to a property.
     /// </summary>
     public static readonly FuncDataTemplate<object> TextLineTemplate = new((item, _) => new TextBlock
     {
          [!TextBlock.TextProperty] = new Binding(),
          TextWrapping = TextWrapping.Wrap,
          Margin = new Thickness(0, 2, 0, 2),
          FontSize = 13
     });
}
