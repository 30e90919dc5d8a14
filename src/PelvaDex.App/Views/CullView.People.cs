/*
 * Builds the people section of the cull view in code as a wrapping panel of clickable person
 * tiles. Each tile takes its round cropped photo, role badge and photo-count caption from bindings
 * on the person item it displays. Clicking a tile runs the enclosing view's toggle command for
 * that person, and the chosen state drives both the badge and a style class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PelvaDex.App.Views
{
    public partial class CullView : UserControl
    {
        /// <summary>
        /// Uses equal 14-unit gaps between tiles in a row and between wrapped rows.
        /// </summary>
        private static Panel BuildPeoplePanel()
        {
            return new WrapPanel { ItemSpacing = 14d, LineSpacing = 14d };
        }

        private Control BuildPersonTile()
        {
            // The tile's own DataContext is the person item, so the command is looked up on the
            // DataContext of the nearest ancestor UserControl. The empty Binding for the parameter
            // passes that person item itself.
            var tile = new Button()
            {
                Classes = { "person" },
                Padding = new Thickness(8d, 8d, 8d, 8d),
                Focusable = false,
                [!Button.CommandProperty] = new Binding("DataContext.TogglePersonCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                },
                [!Button.CommandParameterProperty] = new Binding(),
                Content = new StackPanel()
                {
                    Spacing = 6d,
                    Width = 112d,
                    Children =
                    {
                        new Panel()
                        {
                            Width = 112d,
                            Height = 112d,
                            Children =
                            {
                                new Border()
                                {
                                    // A radius of 56 is half the 112-unit square, so the clipped
                                    // photo shows as a full circle.
                                    CornerRadius = new CornerRadius(56d, 56d, 56d, 56d),
                                    ClipToBounds = true,
                                    Background = FindTileResource("CcBg") as IBrush,
                                    Child = new Image()
                                    {
                                        [!Image.SourceProperty] = new Binding("Crop"),
                                        Stretch = Stretch.UniformToFill
                                    }
                                },
                                new Border()
                                {
                                    [!Visual.IsVisibleProperty] = new Binding("IsChosen"),
                                    Background = FindTileResource("CcSelection") as IBrush,
                                    CornerRadius = new CornerRadius(999d, 999d, 999d, 999d),
                                    Padding = new Thickness(10d, 3d, 10d, 3d),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Bottom,
                                    Margin = new Thickness(0d, 0d, 0d, -4d),
                                    Child = new TextBlock()
                                    {
                                        [!TextBlock.TextProperty] = new Binding("Role"),
                                        FontSize = 12.5d,
                                        FontWeight = FontWeight.SemiBold,
                                        Foreground = BadgeInk
                                    }
                                }
                            }
                        },
                        new TextBlock()
                        {
                            Classes = { "caption" },
                            [!TextBlock.TextProperty] = new Binding("PhotosText"),
                            HorizontalAlignment = HorizontalAlignment.Center
                        }
                    }
                }
            };
            // Adds or removes the "chosen" style class as IsChosen changes, so styles can mark
            // selected tiles.
            tile.BindClass("chosen", new Binding("IsChosen"), null!);
            return tile;
        }

        /// <summary>
        /// Checks this control's resource lookup first and falls back to the application's
        /// resources. Callers cast the result with "as IBrush", so a missing or non-brush resource
        /// leaves that background unset.
        /// </summary>
        private object? FindTileResource(string key)
        {
            return this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);
        }
    }
}
