/*
 * Builds, in code, the visual tree for one face entry: a clickable row with a thumbnail, a band
 * line, a score caption, an optional role badge and an eyes caption. Every shown value comes from
 * a binding against the row's DataContext, the face item, so one builder serves any item. A left
 * click runs ZoomToFaceCommand from the nearest enclosing UserControl's DataContext, passing the
 * face item. A right click goes to OnFaceContextRequested. The thumbnail border and the header dot
 * both use the BandBrush converter on Band, so their colours always match.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PelvaDex.App.Controls;
using PelvaDex.App.ViewModels;
namespace PelvaDex.App.Views
{
    public partial class CullView : UserControl
    {
        /// <summary>
        /// One static immutable brush shared by every row, so the role icons and role text draw in
        /// the same ink on the selection-coloured badge.
        /// </summary>
        private static readonly IBrush BadgeInk = new ImmutableSolidColorBrush(0xFF0E1014);

        /// <summary>Builds one face row: thumbnail, focus band, detail line, role badge and eyes note.</summary>
        private Control BuildFaceRow()
        {
            var button = new Button
            {
                Padding = new Thickness(6, 6, 6, 6),
                Focusable = false,
            };
            button.Classes.Add("tile");
            button.Classes.Add("row");
            // Direct plus Bubble lets the handler see context requests raised on the button itself
            // and ones bubbling up from its children, such as the thumbnail or the text.
            button.AddHandler(ContextRequestedEvent, OnFaceContextRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            ToolTip.SetTip(button, "Zoom to 100% on this face. Right-click to make it the bride or groom.");
            // The row's own DataContext is the face item, so the command is taken from the
            // DataContext of the nearest ancestor UserControl.
            button.Bind(Button.CommandProperty, new Binding("DataContext.ZoomToFaceCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
            });
            // A path-less Binding passes the whole DataContext, the face item itself, as the
            // command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());

            // The first column is fixed at 48 px to fit the thumbnail. The star column takes the
            // rest: with 300 px available, 48 + 10 spacing leaves 242 px for the text.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(48, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                },
                ColumnSpacing = 10,
            };
            button.Content = grid;

            var thumbFrame = new Border
            {
                Width = 48,
                Height = 48,
                CornerRadius = new CornerRadius(8, 8, 8, 8),
                ClipToBounds = true,
            };
            // FindResource resolves the brush once, when the row is built. SetValue stores that
            // value, so later changes to the resource do not reach existing rows.
            thumbFrame.SetValue(Border.BackgroundProperty, this.FindResource("CcBg"));
            thumbFrame.BorderThickness = new Thickness(2, 2, 2, 2);
            thumbFrame.Bind(Border.BorderBrushProperty, new Binding("Band") { Converter = Converters.BandBrush });
            grid.Children.Add(thumbFrame);

            var thumb = new Image();
            thumb.Bind(Image.SourceProperty, new Binding("Crop"));
            // UniformToFill covers the 48x48 frame while keeping the crop's aspect ratio.
            // ClipToBounds on the frame trims the overflow to the rounded corners.
            thumb.Stretch = Stretch.UniformToFill;
            thumbFrame.Child = thumb;

            var info = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
            };
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
            };
            info.Children.Add(header);

            var bandDot = new Ellipse
            {
                Width = 8,
                Height = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };
            bandDot.Bind(Shape.FillProperty, new Binding("Band") { Converter = Converters.BandBrush });
            header.Children.Add(bandDot);

            var bandText = new TextBlock();
            bandText.Bind(TextBlock.TextProperty, new Binding("BandText"));
            bandText.FontWeight = FontWeight.Medium;
            bandText.FontSize = 13;
            header.Children.Add(bandText);

            var detail = new TextBlock();
            detail.Classes.Add("caption");
            detail.Bind(TextBlock.TextProperty, new Binding("ScoreText"));
            detail.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(detail);

            var badge = new Border();
            // While HasRole is false, the badge is hidden and the horizontal header gives it no
            // space.
            badge.Bind(IsVisibleProperty, new Binding("HasRole"));
            badge.SetValue(Border.BackgroundProperty, this.FindResource("CcSelection"));
            // A radius of 999 exceeds half of any likely badge height, which rounds both ends into
            // a pill.
            badge.CornerRadius = new CornerRadius(999, 999, 999, 999);
            badge.Padding = new Thickness(6, 1, 8, 1);
            badge.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(badge);

            var badgeContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
            };
            badge.Child = badgeContent;

            // Each icon binds its visibility to its own flag, so the badge can show any mix of
            // veil, bow tie and star next to the role text.
            Icon RoleIcon(string resourceKey, string visibleWhen)
            {
                var icon = new Icon();
                icon.SetValue(Icon.DataProperty, this.FindResource(resourceKey));
                icon.Bind(IsVisibleProperty, new Binding(visibleWhen));
                icon.Width = 12;
                icon.Height = 12;
                icon.StrokeWidth = 2.4;
                icon.Foreground = BadgeInk;
                icon.VerticalAlignment = VerticalAlignment.Center;
                return icon;
            }

            badgeContent.Children.Add(RoleIcon("IconBride", "ShowVeil"));
            badgeContent.Children.Add(RoleIcon("IconGroom", "ShowBowTie"));
            badgeContent.Children.Add(RoleIcon("IconStar", "ShowStar"));

            var roleText = new TextBlock();
            roleText.Bind(TextBlock.TextProperty, new Binding("Role"));
            roleText.FontSize = 11;
            roleText.FontWeight = FontWeight.SemiBold;
            roleText.Foreground = BadgeInk;
            badgeContent.Children.Add(roleText);

            var eyes = new TextBlock();
            eyes.Classes.Add("caption");
            // Adds the "closed" style class to the caption while EyesClosed is true, so styles can
            // mark closed eyes.
            eyes.BindClass("closed", new Binding("EyesClosed"), null);
            eyes.Bind(TextBlock.TextProperty, new Binding("EyesText"));
            info.Children.Add(eyes);

            return button;
        }
    }
}
