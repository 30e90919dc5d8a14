/*
 * Builds the main window's whole visual tree in code. InitializeComponent makes a 240-wide sidebar
 * column beside a star-sized content column and binds the content to CurrentPage. It then adds the
 * update, licence-notice and error banners, the two modal overlays and the tour overlay to the
 * same Grid. Grid paints later children over earlier ones, so this add order sets the layering:
 * the tour overlay is topmost and both modals sit above the banners. Bindings without an explicit
 * Source resolve against the window's DataContext, and a leading "!" negates a boolean, so sidebar
 * and content are disabled while NeedsAgreement is true.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using PelvaDex.App.Controls;
using Shapes = Avalonia.Controls.Shapes;
using CcIcon = PelvaDex.App.Controls.Icon;

namespace PelvaDex.App.Views;

public partial class MainWindow : Window
{
    /// <summary>Builds the shell: the sidebar, the main content region, the update, licence and
    /// error banners, the licence and usage-statistics overlays, and the tour overlay.</summary>
    private void InitializeComponent()
    {
        this.Bind(TitleProperty, new Binding("Title"));
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://PelvaDex/Assets/PelvaDex.ico")));
        Width = 1320;
        Height = 860;
        MinWidth = 980;
        MinHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("240,*") };
        root.Children.Add(BuildSidebar());

        var content = new ContentControl();
        Grid.SetColumn(content, 1);
        content.Bind(ContentControl.ContentProperty, new Binding("CurrentPage"));
        content.Bind(IsEnabledProperty, new Binding("!NeedsAgreement"));
        root.Children.Add(content);

        root.Children.Add(BuildUpdateBanner());
        root.Children.Add(BuildLicenceNotice());
        root.Children.Add(BuildErrorBanner());
        root.Children.Add(BuildLicenceAgreement());
        root.Children.Add(BuildTelemetryPrompt());

        var tour = new TourOverlay();
        Grid.SetColumnSpan(tour, 2);
        tour.Bind(IsVisibleProperty, new Binding("IsTouring"));
        root.Children.Add(tour);

        Content = root;
    }

    /// <summary>
    /// Looks the key up through the window's resource scopes when called, and callers store the
    /// result as a plain value, so an element built with it keeps that value even if the resource
    /// later changes.
    /// </summary>
    private object? Res(string key) => this.FindResource(key);

    /// <summary>
    /// A size sets Width and Height together, so icons are square; a null size or brush key leaves
    /// that property to styles. For example, MakeIcon("IconKey", 15) gives a 15×15 icon with the
    /// default foreground.
    /// </summary>
    private CcIcon MakeIcon(string iconKey, double? size = null, string? brushKey = null)
    {
        var icon = new CcIcon();
        icon.SetValue(CcIcon.DataProperty, Res(iconKey));
        if (size is { } s)
        {
            icon.Width = s;
            icon.Height = s;
        }
        if (brushKey is not null) icon.SetValue(CcIcon.ForegroundProperty, Res(brushKey));
        return icon;
    }

    /// <summary>
    /// Builds a sidebar button from an icon and a label. activePath and commandPath are binding
    /// paths, and tourId and tip are applied only when they are non-null.
    /// </summary>
    private Button NavButton(string icon, string text, string? activePath, string commandPath,
        string? tourId = null, string? tip = null)
    {
        var button = new Button
        {
            Classes = { "nav" },
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    MakeIcon(icon),
                    new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
                },
            },
        };
        if (tourId is not null) Tour.SetId(button, tourId);
        // With a path, the "active" style class follows the bound boolean, which highlights the
        // page being shown. Help and Tour pass null and never take that class.
        if (activePath is not null) button.BindClass("active", new Binding(activePath), null!);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        if (tip is not null) ToolTip.SetTip(button, tip);
        return button;
    }

    private TextBlock Eyebrow(string text, Thickness margin)
    {
        var eyebrow = new TextBlock { Classes = { "eyebrow" }, Text = text, Margin = margin };
        // Set as a local value, so this foreground takes precedence over any foreground that the
        // eyebrow class's style setters give.
        eyebrow.SetValue(TextBlock.ForegroundProperty, Res("CcTextFaint"));
        return eyebrow;
    }

    /// <summary>
    /// left and top place the ellipse's bounding box on the Canvas, and size is its diameter, so
    /// the centre lies at (left + size/2, top + size/2).
    /// </summary>
    private static Shapes.Ellipse LogoDot(double left, double top, double size, object? fill)
    {
        var dot = new Shapes.Ellipse { Width = size, Height = size };
        Canvas.SetLeft(dot, left);
        Canvas.SetTop(dot, top);
        dot.SetValue(Shapes.Shape.FillProperty, fill);
        return dot;
    }

    private Border BuildSidebar()
    {
        // The logo is drawn on a 256×256 canvas and then shrunk by the 40×40 Viewbox, a scale of
        // 40/256 ≈ 0.156, so the 15-unit frame stroke renders at about 2.3 pixels.
        var logo = new Canvas { Width = 256, Height = 256 };
        var frame = new Shapes.Rectangle { Width = 196, Height = 154, RadiusX = 26, RadiusY = 26, StrokeThickness = 15 };
        Canvas.SetLeft(frame, 26);
        Canvas.SetTop(frame, 36);
        frame.SetValue(Shapes.Shape.StrokeProperty, Res("CcAccent"));
        logo.Children.Add(frame);
        // The Z closes the path so the hills shape can be filled inside the frame.
        var hills = new Shapes.Path { Data = Geometry.Parse("M52,170 L105,98 L140,140 L160,118 L200,170 Z") };
        hills.SetValue(Shapes.Shape.FillProperty, Res("CcAccent"));
        logo.Children.Add(hills);
        logo.Children.Add(LogoDot(150, 63, 30, Res("CcAccent")));
        // This dot and the next are concentric at (186, 186): a 132-wide disc in the sidebar
        // colour, then a 108-wide accent disc. That leaves a 12-unit sidebar-coloured ring
        // separating the badge from the frame and hills. The order matters because later Canvas
        // children paint over earlier ones.
        logo.Children.Add(LogoDot(120, 120, 132, Res("CcSidebar")));
        logo.Children.Add(LogoDot(132, 132, 108, Res("CcAccent")));
        // The white tick runs from (162,187) down to (179,204) and up to (211,170), staying inside
        // the accent disc of radius 54.
        logo.Children.Add(new Shapes.Path
        {
            Stroke = Brushes.White,
            StrokeThickness = 13,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Data = Geometry.Parse("M162,187 L179,204 L211,170"),
        });

        var brand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 11,
            Margin = new Thickness(6, 0, 0, 28),
            Children =
            {
                new Viewbox { Width = 40, Height = 40, Child = logo },
                new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 0,
                    Children =
                    {
                        new TextBlock { Text = "PelvaDex", FontSize = 17, FontWeight = FontWeight.Bold, LetterSpacing = -0.3 },
                        new TextBlock { Classes = { "caption" }, Text = "Photo culling" },
                    },
                },
            },
        };
        // DockPanel docks children in the order they are added, so brand takes the top, footer the
        // bottom, and menu, added last, fills the space between.
        DockPanel.SetDock(brand, Dock.Top);

        var licenceText = new TextBlock { FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis };
        licenceText.Bind(TextBlock.TextProperty, new Binding("LicenseBadge"));
        // The badge text carries the "attention" class while LicenseNeedsAttention is true, so
        // styles can mark it.
        licenceText.BindClass("attention", new Binding("LicenseNeedsAttention"), null!);
        // The -6 side margins cancel the footer's 6-unit side margin, which lines this button up
        // with the menu's nav buttons.
        var licenceButton = new Button
        {
            Classes = { "nav" },
            Margin = new Thickness(-6, 0, -6, 0),
            Padding = new Thickness(8, 6, 8, 6),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { MakeIcon("IconKey", 15), licenceText },
            },
        };
        licenceButton.BindClass("active", new Binding("IsLicenseActive"), null!);
        licenceButton.Bind(Button.CommandProperty, new Binding("ShowLicenseCommand"));

        var versionRun = new Run();
        // OneTime reads Version once and ignores later change notifications.
        versionRun.Bind(Run.TextProperty, new Binding("Version") { Mode = BindingMode.OneTime });
        // The caption reads as the literal word, a space, then the bound version run.
        var version = new TextBlock
        {
            Classes = { "caption" },
            Inlines = new InlineCollection { new Run("Version"), " ", versionRun },
        };

        // From top to bottom the footer holds the secondary nav buttons, the local-only pill, the
        // licence button and the version caption.
        var footer = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(6, 0, 6, 0),
            Children =
            {
                new StackPanel
                {
                    // The -6 margins offset the footer's 6-unit side margin, so these buttons use
                    // the sidebar's full inner width like the menu buttons above.
                    Spacing = 3,
                    Margin = new Thickness(-6, 0, -6, 8),
                    Children =
                    {
                        NavButton("IconSliders", "Settings", "IsSettingsActive", "ShowSettingsCommand", tourId: "nav-settings"),
                        NavButton("IconHelp", "Help", null, "GetHelpCommand", tourId: "nav-help",
                            tip: "Opens the PelvaDex guide at brightwater.example/pelvadex/help; ask a question at the bottom of it"),
                        NavButton("IconEye", "Tour of this screen", null, "ShowScreenTourCommand", tourId: "nav-tour",
                            tip: "A short tour of the screen you're on"),
                    },
                },
                new Border
                {
                    Classes = { "pill" },
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(9, 5, 9, 5),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            MakeIcon("IconShield", 14, "CcSuccess"),
                            new TextBlock { FontSize = 11.5, Text = "100% local · photos never uploaded" },
                        },
                    },
                },
                licenceButton,
                version,
            },
        };
        DockPanel.SetDock(footer, Dock.Bottom);

        // Ellipsis trimming keeps a long project name on one line within the 240-wide column.
        var projectName = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(12, 0, 0, 8),
        };
        projectName.Bind(TextBlock.TextProperty, new Binding("OpenProjectName"));
        var project = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(0, 22, 0, 0),
            Children =
            {
                Eyebrow("OPEN PROJECT", new Thickness(12, 0, 0, 4)),
                projectName,
                NavButton("IconImport", "Import", "IsProjectActive", "ShowOpenProjectCommand"),
                NavButton("IconGrid", "Cull", "IsCullActive", "ShowCullCommand"),
                NavButton("IconCheckCircle", "Approve", "IsApproveActive", "ShowApproveCommand"),
            },
        };
        // The project heading and its Import, Cull and Approve buttons always exist, but they are
        // shown only while HasOpenProject is true.
        project.Bind(IsVisibleProperty, new Binding("HasOpenProject"));

        var menu = new StackPanel
        {
            Spacing = 3,
            Children =
            {
                Eyebrow("MENU", new Thickness(12, 0, 0, 8)),
                NavButton("IconHome", "Home", "IsHomeActive", "ShowHomeCommand"),
                NavButton("IconPlus", "New project", "IsNewProjectActive", "ShowNewProjectCommand", tourId: "nav-new"),
                project,
            },
        };

        // Only the right edge has a border, which gives a 1-unit divider against the content
        // column.
        var sidebar = new Border
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new DockPanel
            {
                Margin = new Thickness(14, 20, 14, 16),
                Children = { brand, footer, menu },
            },
        };
        // Background and divider colours are looked up once here, like every other resource in
        // this layout.
        sidebar.SetValue(Border.BackgroundProperty, Res("CcSidebar"));
        sidebar.SetValue(Border.BorderBrushProperty, Res("CcBorder"));
        // Disabled along with the content area while NeedsAgreement holds, so the sidebar cannot
        // be used under the agreement modal.
        sidebar.Bind(IsEnabledProperty, new Binding("!NeedsAgreement"));
        return sidebar;
    }

    /// <summary>
    /// style, if given, is added as one style class such as "ghost" or "accent"; the command comes
    /// from the bound path.
    /// </summary>
    private static Button CommandButton(string content, string commandPath, string? style = null)
    {
        var button = new Button { Content = content };
        if (style is not null) button.Classes.Add(style);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// Wrapping lets a long message make a banner taller instead of pushing it past its MaxWidth.
    /// </summary>
    private static TextBlock BoundMessage(string path)
    {
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        message.Bind(TextBlock.TextProperty, new Binding(path));
        return message;
    }

    /// <summary>
    /// Shared frame for the floating notices. It is placed in column 1 and centred, so it floats
    /// over page content but never over the sidebar. accent names the resource for the border
    /// colour, and visiblePath shows or hides the whole banner.
    /// </summary>
    private Border Banner(string visiblePath, string accent, VerticalAlignment vertical, Thickness margin,
        Thickness padding, double maxWidth, DockPanel body)
    {
        var banner = new Border
        {
            VerticalAlignment = vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = margin,
            Padding = padding,
            MaxWidth = maxWidth,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 8 24 0 #40000000"),
            Child = body,
        };
        Grid.SetColumn(banner, 1);
        banner.Bind(IsVisibleProperty, new Binding(visiblePath));
        banner.SetValue(Border.BackgroundProperty, Res("CcSurface"));
        banner.SetValue(Border.BorderBrushProperty, Res(accent));
        return banner;
    }

    private Border BuildUpdateBanner()
    {
        var icon = MakeIcon("IconRefresh", 18, "CcAccentText");
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(icon, Dock.Left);

        var later = CommandButton("Later", "DismissUpdateCommand", "ghost");
        // Both choices are disabled while IsUpdating is true.
        later.Bind(IsEnabledProperty, new Binding("!IsUpdating"));
        var update = CommandButton("Update now", "InstallUpdateCommand", "accent");
        update.Bind(IsEnabledProperty, new Binding("!IsUpdating"));
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { later, update },
        };
        DockPanel.SetDock(buttons, Dock.Right);

        // The DockPanel children are added as icon, buttons, message, so the message, docked last,
        // fills the width between the left icon and the right buttons.
        return Banner("HasUpdate", "CcAccent", VerticalAlignment.Top, new Thickness(24, 14, 24, 14),
            new Thickness(16, 10, 16, 10), 820,
            new DockPanel { Children = { icon, buttons, BoundMessage("UpdateText") } });
    }

    private Border BuildLicenceNotice()
    {
        var icon = MakeIcon("IconKey", 18, "CcSuccess");
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(icon, Dock.Left);

        var ok = CommandButton("OK", "DismissLicenseNoticeCommand", "ghost");
        // The 16-unit left margin separates the single OK button from the message that fills the
        // rest of the row.
        ok.Margin = new Thickness(16, 0, 0, 0);
        DockPanel.SetDock(ok, Dock.Right);

        // Uses the same top placement, margins and 820 MaxWidth as the update banner.
        return Banner("HasLicenseNotice", "CcSuccess", VerticalAlignment.Top, new Thickness(24, 14, 24, 14),
            new Thickness(16, 10, 16, 10), 820,
            new DockPanel { Children = { icon, ok, BoundMessage("LicenseNotice") } });
    }

    private Border BuildErrorBanner()
    {
        var icon = MakeIcon("IconAlert", 20, "CcDanger");
        // Top alignment plus a 1-unit nudge keeps the icon beside the first line of text when the
        // error message wraps.
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 1, 12, 0);
        DockPanel.SetDock(icon, Dock.Left);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                CommandButton("Open log folder", "OpenLogFolderCommand"),
                CommandButton("Dismiss", "DismissErrorCommand"),
            },
        };
        DockPanel.SetDock(buttons, Dock.Right);

        // Unlike the other two banners, this one sits at the bottom, with a uniform 24 margin and
        // a narrower MaxWidth of 720.
        return Banner("HasError", "CcDanger", VerticalAlignment.Bottom, new Thickness(24),
            new Thickness(16, 12, 16, 12), 720,
            new DockPanel { Children = { icon, buttons, BoundMessage("ErrorMessage") } });
    }

    /// <summary>
    /// Wraps a 560-wide card in a backdrop that spans both columns, so it covers the sidebar too.
    /// Because the backdrop has a background, it takes pointer input, and clicks land on it rather
    /// than on the controls beneath.
    /// </summary>
    private static Border Modal(string visiblePath, StackPanel body)
    {
        var modal = new Border
        {
            Background = new ImmutableSolidColorBrush(0xB3000000),
            Child = new Border
            {
                Classes = { "card" },
                Width = 560,
                Padding = new Thickness(32),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                BoxShadow = BoxShadows.Parse("0 16 48 0 #60000000"),
                Child = body,
            },
        };
        Grid.SetColumnSpan(modal, 2);
        modal.Bind(IsVisibleProperty, new Binding(visiblePath));
        return modal;
    }

    private Button LinkButton(string text, string commandPath, string tip)
    {
        // The -8 top margin pulls the link up into the parent's 20-unit spacing, leaving a 12-unit
        // gap, and -14 shifts it left.
        var button = new Button
        {
            Classes = { "ghost" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(-14, -8, 0, 0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { MakeIcon("IconCatalog", 16), new TextBlock { Text = text } },
            },
        };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// Bullets are plain wrapped text; the bullet mark is part of each string.
    /// </summary>
    private static TextBlock Bullet(string text) => new() { TextWrapping = TextWrapping.Wrap, Text = text };

    /// <summary>
    /// Decline is added first and accept second, so with right alignment the accent button ends at
    /// the far right.
    /// </summary>
    private static StackPanel ChoiceRow(Button decline, Button accept) => new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        Spacing = 8,
        Children = { decline, accept },
    };

    private Border BuildLicenceAgreement()
    {
        var updated = new Run();
        // A binding with a Source and no path yields the static AgreementUpdated value itself, and
        // OneTime reads it only once.
        updated.Bind(Run.TextProperty, new Binding { Source = ViewModels.MainWindowViewModel.AgreementUpdated, Mode = BindingMode.OneTime });
        var intro = new TextBlock
        {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            Inlines = new InlineCollection
            {
                new Run("PelvaDex is made by Brightwater Studio, a New Zealand company. To use it, please read and agree to our licence agreement (updated"),
                " ",
                updated,
                new Run(")."),
            },
        };

        // Shown while NeedsAgreement is true. The sidebar and content bind to the negated flag, so
        // this card is the only usable part of the window until the flag clears.
        return Modal("NeedsAgreement", new StackPanel
        {
            Spacing = 20,
            Children =
            {
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Classes = { "eyebrow" }, Text = "LICENCE AGREEMENT" },
                        new TextBlock { Classes = { "h1" }, Text = "Before you start" },
                        intro,
                    },
                },
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Classes = { "label" }, Text = "In short" },
                        Bullet("• A licence is for one person, on the computers they use. Don't share keys or get around the licence checks."),
                        Bullet("• PelvaDex moves files when you ask it to. Keep backups of photos that matter."),
                        Bullet("• Changed your mind? Full refund within 14 days of buying."),
                        Bullet("• Our liability is limited to what you paid, as far as New Zealand law allows. Your consumer rights still apply."),
                    },
                },
                LinkButton("Read the full agreement", "OpenAgreementCommand", "Opens brightwater.example/licence-agreement"),
                ChoiceRow(CommandButton("Exit", "DeclineAgreementCommand"), CommandButton("I agree", "AcceptAgreementCommand", "accent")),
            },
        });
    }

    private Border BuildTelemetryPrompt()
    {
        // Shown while NeedsUsageAnswer is true. It is added to the root after the agreement modal,
        // so if both flags are true this card draws above that one.
        return Modal("NeedsUsageAnswer", new StackPanel
        {
            Spacing = 20,
            Children =
            {
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Classes = { "eyebrow" }, Text = "HELP IMPROVE PELVADEX" },
                        new TextBlock { Classes = { "h1" }, Text = "Share usage statistics?" },
                        new TextBlock
                        {
                            Classes = { "muted" },
                            TextWrapping = TextWrapping.Wrap,
                            Text = "PelvaDex can send us numbers about how it's used and how often you keep its auto cull, so we can make it pick better.",
                        },
                    },
                },
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Classes = { "label" }, Text = "What's sent" },
                        Bullet("• Counts: photos, groups, picks, how many of our picks you kept or changed, time spent culling."),
                        Bullet("• Which features and keys you use, the app version and the kind of computer."),
                        Bullet("• Never your photos, faces, names, file or folder names."),
                        Bullet("• You can change your mind any time in Settings ▸ Privacy."),
                    },
                },
                LinkButton("Exactly what's sent", "OpenPrivacyCommand", "Opens brightwater.example/pelvadex/privacy"),
                ChoiceRow(CommandButton("No thanks", "DeclineUsageCommand"), CommandButton("Yes, share", "AllowUsageCommand", "accent")),
            },
        });
    }
}
