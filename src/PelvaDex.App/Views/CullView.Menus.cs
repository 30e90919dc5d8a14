/*
 * Builds context-menu items for the cull view: face-role items pass a rank to the view model, and
 * status items carry a shortcut, command, optional coloured dot and bold text for the item's
 * current status.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using PelvaDex.App.ViewModels;
using PelvaDex.Core.Projects;
using System.Windows.Input;

namespace PelvaDex.App.Views;

public partial class CullView : UserControl
{
    private MenuItem CreateFaceRoleMenuItem(FaceViewModel face, string role, int rank)
    {
        // The role is lowercased for display, so "Subject" gives "This is the subject".
        var item = new MenuItem { Header = $"This is the {role.ToLowerInvariant()}" };
        // Only the rank reaches SetFaceRole; with no view model the click does nothing.
        item.Click += (_, _) => _vm?.SetFaceRole(face, rank);
        return item;
    }

    private MenuItem CreateStatusMenuItem(CullItemViewModel item, string text, Key key, ICommand command, string? colour = null, CullStatus? status = null)
    {
        var menuItem = new MenuItem
        {
            Header = text,
            InputGesture = new KeyGesture(key),
            Command = command
        };
        if (colour != null)
        {
            // The colour names a resource found from this control, used as the dot's fill.
            menuItem.Icon = new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = (IBrush?)this.FindResource(colour)
            };
        }
        // Only the status the item already has is bolded; with no status passed, nothing is.
        if (status.HasValue && item.Status == status.Value)
        {
            menuItem.FontWeight = FontWeight.SemiBold;
        }
        return menuItem;
    }

    /// <summary>
    /// Escape goes through HandleKey with no modifiers.
    /// </summary>
    private void SendEscape() => _vm?.HandleKey(Key.Escape, KeyModifiers.None);

    private void RestoreFocus(object? sender, RoutedEventArgs e) => Focus();
}
