/*
 * Builds in code the visual for one thumbnail entry in the cull view, plus the panel that holds
 * such entries. Every binding resolves against the chip's DataContext, which must expose IsTicked
 * and Where and an Item with FileName, Thumbnail and Status. Brushes, the badge template and the
 * check icon come from the view's resources via FindResource, so a missing or mistyped resource
 * leaves that property null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PelvaDex.App.Controls;
using PelvaDex.App.ViewModels;

namespace PelvaDex.App.Views;

public partial class CullView : UserControl
{
    // Thumbnail entry: a toggle holding the picture, a status stripe, a status
    // badge and a selection check, with the caption below it.
    private Control BuildThumbnailChip()
    {
        var chip = new ToggleButton();
        chip.Classes.Add("chosen");
        // IsTicked also drives the selection mark's visibility, so the toggle state and the check
        // always show the same value.
        chip.Bind(ToggleButton.IsCheckedProperty, new Binding("IsTicked"));
        chip.Focusable = false;
        chip.Padding = new Thickness(0);
        chip.Bind(ToolTip.TipProperty, new Binding("Item.FileName"));

        var content = new StackPanel();
        chip.Content = content;
        content.Spacing = 2;

        // A Panel overlays its children in the order added, so the stripe, badge and mark draw on
        // top of the picture.
        var frame = new Panel();
        content.Children.Add(frame);
        frame.Width = 74;
        frame.Height = 54;

        var picture = new Border();
        frame.Children.Add(picture);
        picture.CornerRadius = new CornerRadius(5);
        // UniformToFill overflows the 74 by 54 frame, and clipping crops it to the rounded border.
        picture.ClipToBounds = true;
        picture.Background = this.FindResource("CcBg") as IBrush;

        var image = new Image();
        picture.Child = image;
        image.Bind(Image.SourceProperty, new Binding("Item.Thumbnail"));
        image.Stretch = Stretch.UniformToFill;

        var statusStripe = new Border();
        frame.Children.Add(statusStripe);
        statusStripe.Height = 3;
        statusStripe.VerticalAlignment = VerticalAlignment.Bottom;
        // Only the bottom corners are rounded, matching the picture's 5 radius so the stripe sits
        // flush inside it.
        statusStripe.CornerRadius = new CornerRadius(0, 0, 5, 5);
        statusStripe.Bind(Border.BackgroundProperty, new Binding("Item.Status")
        {
            Converter = Converters.StatusBrush
        });

        var badge = new ContentControl();
        frame.Children.Add(badge);
        // The whole Item is passed so the StatusBadge template receives it as its data.
        badge.Bind(ContentControl.ContentProperty, new Binding("Item"));
        badge.ContentTemplate = this.FindResource("StatusBadge") as IDataTemplate;
        badge.Width = 16;
        badge.Height = 16;
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        badge.VerticalAlignment = VerticalAlignment.Top;
        badge.Margin = new Thickness(3);

        var selectionMark = new Border();
        frame.Children.Add(selectionMark);
        selectionMark.Bind(Visual.IsVisibleProperty, new Binding("IsTicked"));
        selectionMark.Background = this.FindResource("CcSelection") as IBrush;
        // A radius far beyond half of 18 makes the mark a circle.
        selectionMark.CornerRadius = new CornerRadius(999);
        selectionMark.Width = 18;
        selectionMark.Height = 18;
        selectionMark.HorizontalAlignment = HorizontalAlignment.Left;
        selectionMark.VerticalAlignment = VerticalAlignment.Top;
        selectionMark.Margin = new Thickness(3);

        var check = new Icon();
        selectionMark.Child = check;
        check.SetValue(Icon.DataProperty, this.FindResource("IconCheck"));
        check.Width = 11;
        check.Height = 11;
        check.StrokeWidth = 3;
        check.Foreground = BadgeInk;

        var caption = new TextBlock();
        content.Children.Add(caption);
        caption.Classes.Add("caption");
        caption.FontSize = 10.5;
        caption.Bind(TextBlock.TextProperty, new Binding("Where"));
        caption.HorizontalAlignment = HorizontalAlignment.Center;

        return chip;
    }

    private static Panel BuildThumbnailPanel()
    {
        var panel = new StackPanel();
        // At Template priority, a local value set on the panel later still overrides this 6
        // spacing.
        panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
        return panel;
    }
}
