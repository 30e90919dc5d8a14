/*
 * Builds in code the overlay drawn around one face: a panel placed and sized by bound ring values
 * holds a rounded ring stroked by band, a top badge for closed eyes and a bottom badge for the
 * role. BuildFaceOverlay composes the parts, CreateBadge wraps content in a pill, CreateBadgeIcon
 * makes the icons, and Resource looks up brushes and geometry by key. All bindings use relative
 * paths, so they resolve against the overlay's data context.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PelvaDex.App.Controls;
using PelvaDex.App.ViewModels;

namespace PelvaDex.App.Views;

public partial class CullView : UserControl
{
    private Panel BuildFaceOverlay()
    {
        var root = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Left and top alignment make the bound margin act as an offset from the parent's corner;
        // centered or stretched alignment would make it shift the ring rather than place it.
        root.Bind(Layoutable.MarginProperty, new Binding("RingMargin"));
        root.Bind(Layoutable.WidthProperty, new Binding("RingWidth"));
        root.Bind(Layoutable.HeightProperty, new Binding("RingHeight"));

        var ring = new Rectangle { StrokeThickness = 4 };
        ring.Classes.Add("ring");
        // Toggles the "ignored" class from IsIgnored, so styles can give an ignored face's ring
        // its own look.
        ring.BindClass("ignored", new Binding("IsIgnored"), null);
        ring.Bind(Rectangle.RadiusXProperty, new Binding("RingRadius"));
        ring.Bind(Rectangle.RadiusYProperty, new Binding("RingRadius"));
        ring.Bind(Shape.StrokeProperty, new Binding("Band") { Converter = Converters.BandBrush });
        root.Children.Add(ring);

        var eyesClosedText = new TextBlock
        {
            Text = "Eyes closed",
            FontSize = 17,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The brush is looked up once here, so later changes to that resource are not picked up,
        // and a missing key leaves the foreground null.
        eyesClosedText.SetValue(TextBlock.ForegroundProperty, Resource("CcReject"));

        root.Children.Add(CreateBadge(
            "CcReject",
            VerticalAlignment.Top,
            new Thickness(-200, -46, -200, 0),
            "EyesClosed",
            CreateBadgeIcon("IconEyeClosed", 2.4, "CcReject"),
            eyesClosedText));

        var roleText = new TextBlock
        {
            FontSize = 17,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        roleText.Bind(TextBlock.TextProperty, new Binding("Role"));
        roleText.SetValue(TextBlock.ForegroundProperty, Resource("CcSelection"));

        root.Children.Add(CreateBadge(
            "CcSelection",
            VerticalAlignment.Bottom,
            new Thickness(-200, 0, -200, -46),
            "HasRole",
            CreateBadgeIcon("IconBride", 2.2, "CcSelection", "ShowVeil"),
            CreateBadgeIcon("IconGroom", 2.2, "CcSelection", "ShowBowTie"),
            CreateBadgeIcon("IconStar", 2.2, "CcSelection", "ShowStar"),
            roleText));

        return root;
    }

    private Panel CreateBadge(string brushKey, VerticalAlignment edge, Thickness margin, string visibilityPath, params Control[] content)
    {
        var host = new Panel
        {
            Margin = margin,
            VerticalAlignment = edge,
        };
        // The whole badge, pill and content, hides when the bound flag is false.
        host.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));

        var pill = new Border
        {
            Background = new ImmutableSolidColorBrush(0xE60E1014),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 4, 14, 4),
            BoxShadow = BoxShadows.Parse("0 4 14 0 #66000000"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = edge,
        };
        pill.SetValue(Border.BorderBrushProperty, Resource(brushKey));

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
        };
        foreach (var control in content)
            row.Children.Add(control);

        pill.Child = row;
        host.Children.Add(pill);
        return host;
    }

    private Icon CreateBadgeIcon(string iconKey, double strokeWidth, string brushKey, string? visibilityPath = null)
    {
        var icon = new Icon
        {
            Width = 18,
            Height = 18,
            StrokeWidth = strokeWidth,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.SetValue(Icon.DataProperty, Resource(iconKey));
        icon.SetValue(Icon.ForegroundProperty, Resource(brushKey));
        // With no path the icon is visible whenever its badge is.
        if (visibilityPath != null)
            icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return icon;
    }

    private object? Resource(string key) =>
        this.TryFindResource(key, out var value) ? value : null;
}
