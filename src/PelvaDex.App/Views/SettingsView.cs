/*
 * Builds the settings page in code as a DockPanel with a fixed Cancel/Save footer and a scrolling
 * column of cards, each card made by its own builder and wrapped by Card. The view keeps no state
 * of its own. Each input, list, command, visibility flag and the footer's error message is bound
 * by a string path to the DataContext inherited from the host, so the bound view model supplies
 * and receives every value. Shared helpers give all cards the same icon-tile layout,
 * label-above-input fields and style classes. Brushes and icon geometry are read from application
 * resources once, while the tree is built. The project-type card pairs a list bound to
 * ProjectTypes with a content area that builds a ProjectTypeEditorView for SelectedType.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PelvaDex.App.Controls;
using PelvaDex.App.Services;
using PelvaDex.App.Theme;
using PelvaDex.App.ViewModels;

namespace PelvaDex.App.Views;

/// <summary>
/// The settings page: a scrolling column of cards with a Cancel / Save bar at the bottom.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// No DataContext is set here. Every binding below resolves against the one the parent passes
    /// down, so each path must exist on whatever view model the host assigns or that control simply
    /// shows nothing.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The footer is added before the scroll viewer for a reason. DockPanel lays out children in
    /// order and the last child fills what is left, so the footer is pinned to the bottom edge and
    /// only the cards scroll. Adding the scroll viewer first would let it take the whole panel.
    /// Cards appear top to bottom in the order they are added.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new DockPanel();
        Content = root;

        root.Children.Add(BuildFooter());

        var page = new StackPanel
        {
            Margin = new Thickness(56, 48, 56, 40),
            Spacing = 20,
            MaxWidth = 980,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        root.Children.Add(new ScrollViewer { Content = page });

        var intro = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        intro.Children.Add(Text("SETTINGS", "eyebrow"));
        intro.Children.Add(Text("Make PelvaDex yours", "h1"));
        page.Children.Add(intro);

        page.Children.Add(BuildFoldersCard());
        page.Children.Add(BuildApproveCard());
        page.Children.Add(BuildCullingCard());
        page.Children.Add(BuildLearningCard());
        page.Children.Add(BuildPrivacyCard());
        page.Children.Add(BuildAppearanceCard());
        page.Children.Add(BuildUpdatesCard());
        page.Children.Add(BuildHelpCard());
        page.Children.Add(BuildAnalysisCard());
        page.Children.Add(BuildProjectTypesCard());
    }

    /// <summary>
    /// The footer is a bar with the error message on the left and Cancel and Save on the right. Its
    /// 56 side padding and 980 width cap repeat the page's own margin and MaxWidth.
    /// </summary>
    private static Border BuildFooter()
    {
        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(56, 14, 56, 14),
        };
        // The dock side must be set before InitializeComponent adds this border to the DockPanel's
        // children.
        DockPanel.SetDock(footer, Dock.Bottom);
        // Both brushes are plain values copied from resources at build time, not live resource
        // references. If a resource changes later, this footer does not change with it.
        footer.SetValue(Border.BackgroundProperty, Resource("CcSidebar"));
        footer.SetValue(Border.BorderBrushProperty, Resource("CcBorder"));

        // The star column gives the error area all spare width, which pushes both buttons to the
        // right edge.
        var bar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 10,
            MaxWidth = 980,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        footer.Child = bar;

        var error = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The whole error row, icon included, hides when ErrorMessage is null or empty. Any
        // non-empty text, even one character, shows it.
        error.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        // Top alignment keeps the icon beside the first line if the message text grows taller than
        // one line.
        var errorIcon = new Icon { VerticalAlignment = VerticalAlignment.Top };
        errorIcon.SetValue(Icon.DataProperty, Resource("IconAlert"));
        errorIcon.SetValue(Icon.ForegroundProperty, Resource("CcDanger"));
        error.Children.Add(errorIcon);
        var errorText = new TextBlock();
        Grid.SetColumn(errorText, 1);
        errorText.Classes.Add("error");
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        error.Children.Add(errorText);
        bar.Children.Add(error);

        // Both buttons get their behaviour only from command bindings. Whether they are enabled
        // depends on the bound command.
        var cancel = CommandButton("Cancel", "CancelCommand");
        Grid.SetColumn(cancel, 1);
        // With IsCancel set, pressing Escape invokes this button, and so CancelCommand.
        cancel.IsCancel = true;
        cancel.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(cancel);

        // The Save button's content is an icon plus a label in a horizontal panel rather than a
        // plain string.
        var checkIcon = new Icon { Width = 16, Height = 16, StrokeWidth = 2.4 };
        checkIcon.SetValue(Icon.DataProperty, Resource("IconCheck"));
        var saveContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        saveContent.Children.Add(checkIcon);
        saveContent.Children.Add(new TextBlock { Text = "Save settings" });
        var save = CommandButton(saveContent, "SaveCommand");
        Grid.SetColumn(save, 2);
        save.Classes.Add("accent");
        save.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(save);

        return footer;
    }

    /// <summary>
    /// The card has a heading row, a base-folder field with a browse button and a naming-pattern
    /// field. The pattern field gets an extra row with a hint and a live preview.
    /// </summary>
    private static Border BuildFoldersCard()
    {
        var body = new StackPanel { Spacing = 20 };

        var heading = new StackPanel { Spacing = 2 };
        heading.Children.Add(Text("Project folders", "h2"));
        // wrap: false keeps this subtitle on one line, unlike the default for Muted.
        heading.Children.Add(Muted("Where new projects go and how their folders are named.", wrap: false));
        body.Children.Add(IconRow("IconFolder", "Auto,*", heading));

        // TextBox.Text binds two-way by default, so typing writes straight into BaseFolder without
        // waiting for Save.
        var baseFolder = new TextBox { Watermark = "e.g. D:\\Photos\\Shoots" };
        baseFolder.Bind(TextBox.TextProperty, new Binding("BaseFolder"));
        body.Children.Add(Field("Base folder", baseFolder, CommandButton("Browse…", "BrowseBaseFolderCommand")));

        // A monospaced font list with fallbacks keeps the angle-bracket placeholders easy to read
        // and count.
        var pattern = new TextBox { FontFamily = new FontFamily("Cascadia Mono, Consolas, monospace") };
        pattern.Bind(TextBox.TextProperty, new Binding("FolderNamePattern"));
        var reset = CommandButton("Reset", "ResetPatternCommand");
        reset.Classes.Add("ghost");
        var patternField = Field("Folder naming pattern", pattern, reset);

        // The hint takes the spare width and the pill sizes to its preview text.
        var patternInfo = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        patternInfo.Children.Add(Caption("Use <Shoot Name>, <Project Type> or a date format such as <yyyy-MM-dd>."));
        var preview = new TextBlock();
        // The preview only shows PatternExample. No pattern expansion happens in this view.
        preview.Bind(TextBlock.TextProperty, new Binding("PatternExample"));
        preview.SetValue(TextBlock.ForegroundProperty, Resource("CcAccentText"));
        var pill = new Border { Child = preview };
        Grid.SetColumn(pill, 1);
        pill.Classes.Add("pill");
        patternInfo.Children.Add(pill);
        // The hint row is appended to the field's StackPanel, below the label and input row that
        // Field already built.
        patternField.Children.Add(patternInfo);
        body.Children.Add(patternField);

        // The tour id is set on this card and a few others, but not on every card.
        return Card(body, "set-folders");
    }

    private static Border BuildApproveCard()
    {
        var body = new StackPanel { Spacing = 20 };

        var heading = new StackPanel { Spacing = 2 };
        heading.Children.Add(Text("After Approve", "h2"));
        heading.Children.Add(Muted(AppPlatform.AfterApproveNote));
        body.Children.Add(IconRow("IconCatalog", "Auto,*", heading));

        var target = new StackPanel { Spacing = 8 };
        target.Children.Add(Text("Open the picks in", "label"));
        // ChoiceBox binds SelectedIndex, so OpenPicksChoice is a position in OpenPicksChoices, not
        // the item itself.
        target.Children.Add(ChoiceBox("OpenPicksChoices", "OpenPicksChoice"));
        var classicNote = Caption("Lightroom Classic: the template catalog is copied into the project and your picks are flagged.");
        // The note, the template-catalog field and the executable field are all shown or hidden by
        // the same IsLightroomTarget flag.
        classicNote.Bind(Visual.IsVisibleProperty, new Binding("IsLightroomTarget"));
        target.Children.Add(classicNote);
        body.Children.Add(target);

        var catalog = new TextBox { Watermark = "A blank catalog made with File → New Catalog (.lrcat)" };
        catalog.Bind(TextBox.TextProperty, new Binding("TemplateCatalogPath"));
        var catalogField = Field("Template catalog", catalog, CommandButton("Browse…", "BrowseTemplateCatalogCommand"));
        // Binding visibility on the field's StackPanel hides its label, text box and browse button
        // together.
        catalogField.Bind(Visual.IsVisibleProperty, new Binding("IsLightroomTarget"));
        body.Children.Add(catalogField);

        var lightroom = new TextBox { Watermark = AppPlatform.LightroomPlaceholder };
        lightroom.Bind(TextBox.TextProperty, new Binding("LightroomExePath"));
        var lightroomField = Field(AppPlatform.LightroomLabel, lightroom, CommandButton("Browse…", "BrowseLightroomCommand"));
        lightroomField.Bind(Visual.IsVisibleProperty, new Binding("IsLightroomTarget"));
        body.Children.Add(lightroomField);

        var similar = new StackPanel { Spacing = 8 };
        similar.Children.Add(Text("Similar (blue) shots at approval", "label"));
        // This is also bound by index, so SimilarChoice must stay in step with the order of
        // SimilarChoices.
        similar.Children.Add(ChoiceBox("SimilarChoices", "SimilarChoice"));
        similar.Children.Add(Caption("Picks always go, flagged Pick. Similar shots can go too, with a blue label, or stay in the Images folder."));
        body.Children.Add(similar);

        return Card(body, "set-approve");
    }

    /// <summary>
    /// This card is passed straight to IconRow with two columns and no trailing button, and gets no
    /// tour id.
    /// </summary>
    private static Border BuildCullingCard()
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(Text("Culling", "h2"));
        body.Children.Add(CheckOption(
            "In the large photo view, move to the next photo after A (add pick), X (reject) or B (similar)",
            "AdvanceAfterMark"));
        body.Children.Add(Caption(AppPlatform.AdvanceNote));

        return Card(IconRow("IconGrid", "Auto,*", body));
    }

    private static Border BuildLearningCard()
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(Text("Learning", "h2"));
        body.Children.Add(CheckOption("Learn from the photos I choose", "LearnFromChoices"));
        body.Children.Add(Caption(AppPlatform.LearningNote));
        // The empty text is only a starting value. The binding replaces it with LearnedText.
        var summary = Muted(string.Empty);
        summary.Bind(TextBlock.TextProperty, new Binding("LearnedText"));
        body.Children.Add(summary);

        // A third Auto column holds the button placed in column 2. The card's text stays in the
        // star column between the icon tile and the button.
        var row = IconRow("IconStar", "Auto,*,Auto", body);
        var forget = CommandButton("Forget what it learned", "ForgetLearningCommand");
        Grid.SetColumn(forget, 2);
        forget.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(forget, "The auto cull goes back to its standard ranking");
        row.Children.Add(forget);

        return Card(row, "set-learning");
    }

    /// <summary>
    /// The note text comes wholly from UsageNote, so what it says can change with the view model's
    /// state.
    /// </summary>
    private static Border BuildPrivacyCard()
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(Text("Privacy", "h2"));
        var share = CheckOption("Share usage statistics to help improve PelvaDex", "ShareUsage");
        // The leading ! negates the bound value. The box is disabled while UsageLocked is true,
        // but it still shows the bound ShareUsage state.
        share.Bind(InputElement.IsEnabledProperty, new Binding("!UsageLocked"));
        body.Children.Add(share);
        var note = Caption(string.Empty);
        note.Bind(TextBlock.TextProperty, new Binding("UsageNote"));
        body.Children.Add(note);

        var row = IconRow("IconShield", "Auto,*,Auto", body);
        var whatsSent = CommandButton("What's sent", "OpenPrivacyCommand");
        Grid.SetColumn(whatsSent, 2);
        whatsSent.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(whatsSent, "Opens studio.example/pelvadex/privacy");
        row.Children.Add(whatsSent);

        return Card(row);
    }

    private Border BuildAppearanceCard()
    {
        var body = new StackPanel { Spacing = 14 };

        var heading = new StackPanel { Spacing = 2 };
        heading.Children.Add(Text("Appearance", "h2"));
        heading.Children.Add(Muted("Accent colour for buttons, highlights and the logo. Click one to try it; Save keeps it. The green, blue and red on photos always mean Pick, Similar and Reject."));
        body.Children.Add(IconRow("IconSliders", "Auto,*", heading));

        // Items flow through a WrapPanel and render as swatch chips. Turning auto-scroll off stops
        // a selection change from scrolling the chip list to the selected item.
        var accents = new ListBox
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateAccentPanel),
            AutoScrollToSelectedItem = false,
            ItemTemplate = new FuncDataTemplate<AccentChoice>((choice, _) => CreateAccentChip(choice)),
        };
        accents.Classes.Add("chips");
        accents.Bind(ItemsControl.ItemsSourceProperty, new Binding("AccentChoices"));
        // Clicking a chip writes SelectedAccent at once. The heading explains that the choice is
        // tried live and kept only by Save.
        accents.Bind(ListBox.SelectedItemProperty, new Binding("SelectedAccent"));
        body.Children.Add(accents);

        return Card(body);
    }

    private static Border BuildUpdatesCard()
    {
        var body = new StackPanel { Spacing = 2 };
        var version = new TextBlock();
        version.Classes.Add("h2");
        version.Bind(TextBlock.TextProperty, new Binding("VersionText"));
        body.Children.Add(version);
        var status = Muted(string.Empty);
        // TargetNullValue applies only when UpdateStatus is null. An empty string shows as blank
        // text, not as this fallback sentence.
        status.Bind(TextBlock.TextProperty, new Binding("UpdateStatus")
        {
            TargetNullValue = "PelvaDex checks for a newer version each time it starts.",
        });
        body.Children.Add(status);

        // The left margin of -12 cancels the 12 left padding, so the button's text lines up with
        // the version and status text above it.
        var licence = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(-12, 2, 0, 0),
            Padding = new Thickness(12, 4, 12, 4),
        };
        licence.Classes.Add("ghost");
        licence.Bind(ContentControl.ContentProperty, new Binding("AgreementText"));
        licence.Bind(Button.CommandProperty, new Binding("OpenAgreementCommand"));
        ToolTip.SetTip(licence, "Opens studio.example/licence-agreement");
        body.Children.Add(licence);

        var row = IconRow("IconRefresh", "Auto,*,Auto", body);
        var check = CommandButton("Check for updates", "CheckForUpdatesCommand");
        Grid.SetColumn(check, 2);
        // The button is disabled while IsCheckingUpdates is true, so it cannot start a second
        // check from here while one is running.
        check.Bind(InputElement.IsEnabledProperty, new Binding("!IsCheckingUpdates"));
        check.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(check);

        return Card(row);
    }

    private static Border BuildHelpCard()
    {
        var body = new StackPanel { Spacing = 2 };
        body.Children.Add(Text("Get help", "h2"));
        body.Children.Add(Muted("Use the help form on our website, or email us. If something went wrong, attach the log file."));
        // A selectable text block lets the user highlight and copy the support address.
        var email = new SelectableTextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 4, 0, 0),
        };
        email.SetValue(TextBlock.ForegroundProperty, Resource("CcAccentText"));
        // OneTime reads SupportEmail when the binding first resolves. Later changes to the
        // property are not shown.
        email.Bind(TextBlock.TextProperty, new Binding("SupportEmail") { Mode = BindingMode.OneTime });
        body.Children.Add(email);

        var row = IconRow("IconHelp", "Auto,*,Auto", body);
        // Two buttons share column 2 through one horizontal panel instead of needing an extra grid
        // column.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actions, 2);
        actions.Children.Add(CommandButton("Open log folder", "OpenLogFolderCommand"));
        var getHelp = CommandButton("Get help", "GetHelpCommand");
        ToolTip.SetTip(getHelp, "Opens studio.example/pelvadex/help");
        actions.Children.Add(getHelp);
        row.Children.Add(actions);

        return Card(row);
    }

    private static Border BuildAnalysisCard()
    {
        var body = new StackPanel { Spacing = 2 };
        body.Children.Add(Text("Analysis", "h2"));
        body.Children.Add(Muted(AppPlatform.ProcessorNote));

        return Card(IconRow("IconCpu", "Auto,*,Auto", body));
    }

    private Border BuildProjectTypesCard()
    {
        var body = new StackPanel { Spacing = 20 };

        var heading = new StackPanel { Spacing = 2 };
        heading.Children.Add(Text("Project types", "h2"));
        heading.Children.Add(Muted("Each type has its own thresholds. New projects keep a copy, so changes here don't affect existing projects."));
        body.Children.Add(IconRow("IconTag", "Auto,*", heading));

        // The fixed 220 column keeps the type list the same width whatever the editor beside it
        // needs.
        var editor = new Grid { ColumnDefinitions = new ColumnDefinitions("220,*"), ColumnSpacing = 24 };

        var listColumn = new StackPanel { Spacing = 10 };
        // MinHeight keeps a usable target even when ProjectTypes is empty. The list scrolls inside
        // the inset border.
        var types = new ListBox
        {
            MinHeight = 150,
            AutoScrollToSelectedItem = false,
            ItemTemplate = new FuncDataTemplate<ProjectTypeEditorViewModel>((type, _) => CreateTypeListItem(type)),
        };
        types.Classes.Add("plain");
        types.Bind(ItemsControl.ItemsSourceProperty, new Binding("ProjectTypes"));
        types.Bind(ListBox.SelectedItemProperty, new Binding("SelectedType"));
        var inset = new Border { Padding = new Thickness(4), Child = types };
        inset.Classes.Add("inset");
        listColumn.Children.Add(inset);

        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // All four tool buttons act through view-model commands. Which type they act on is left to
        // those commands, not passed from here.
        tools.Children.Add(IconButton("IconPlus", "AddTypeCommand", "Add type"));
        tools.Children.Add(IconButton("IconArrowUp", "MoveTypeUpCommand", "Move up"));
        tools.Children.Add(IconButton("IconArrowDown", "MoveTypeDownCommand", "Move down"));
        tools.Children.Add(IconButton("IconTrash", "RemoveTypeCommand", "Remove type"));
        listColumn.Children.Add(tools);
        editor.Children.Add(listColumn);

        // When SelectedType is null, the content is null and no editor is built. When it is set,
        // the template makes a new editor whose data context is that type.
        var selected = new ContentControl
        {
            ContentTemplate = new FuncDataTemplate<ProjectTypeEditorViewModel>((type, _) => CreateTypeEditor(type)),
        };
        Grid.SetColumn(selected, 1);
        selected.Bind(ContentControl.ContentProperty, new Binding("SelectedType"));
        editor.Children.Add(selected);
        body.Children.Add(editor);

        return Card(body, "set-types");
    }

    /// <summary>One row of the project-type list: the type's name, following edits.</summary>
    private static Control CreateTypeListItem(ProjectTypeEditorViewModel type)
    {
        // This binding resolves against the row's data context, which is the list item. Renaming a
        // type in the editor updates its list entry too, and long names are cut off with an
        // ellipsis.
        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(ProjectTypeEditorViewModel.Name)));
        return name;
    }

    /// <summary>The selected type's name and thresholds.</summary>
    private static Control CreateTypeEditor(ProjectTypeEditorViewModel type) => new ProjectTypeEditorView();

    /// <summary>The accent chips wrap onto as many lines as they need.</summary>
    private static Panel CreateAccentPanel() => new WrapPanel();

    /// <summary>One accent choice: a swatch of the colour and its name.</summary>
    private static Control CreateAccentChip(AccentChoice choice) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8,
        Children =
        {
            new Avalonia.Controls.Shapes.Ellipse { Width = 14, Height = 14, Fill = choice.Brush, VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = choice.Name, VerticalAlignment = VerticalAlignment.Center },
        },
    };

    /// <summary>
    /// The result is null when no application is running or the key is not found. Callers pass it
    /// straight to SetValue.
    /// </summary>
    private static object? Resource(string key) => Application.Current?.FindResource(key);

    private static TextBlock Text(string text, string styleClass)
    {
        var block = new TextBlock { Text = text };
        block.Classes.Add(styleClass);
        return block;
    }

    /// <summary>
    /// Every muted block gets a fixed 13 size on top of the muted class. Wrapping is on unless the
    /// caller turns it off.
    /// </summary>
    private static TextBlock Muted(string text, bool wrap = true)
    {
        var block = Text(text, "muted");
        block.FontSize = 13;
        if (wrap)
        {
            block.TextWrapping = TextWrapping.Wrap;
        }
        return block;
    }

    private static TextBlock Caption(string text)
    {
        var block = Text(text, "caption");
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    /// <summary>
    /// Card applies the card class. It sets a tour id only when one is given, so null leaves the
    /// card without one.
    /// </summary>
    private static Border Card(Control child, string? tourId = null)
    {
        var card = new Border { Child = child };
        if (tourId != null)
        {
            Tour.SetId(card, tourId);
        }
        card.Classes.Add("card");
        return card;
    }

    /// <summary>
    /// The passed-in panel is moved to column 1 and centred vertically. This changes the caller's
    /// panel, which must not already belong to another parent. The column spec decides whether a
    /// third column exists for a trailing button.
    /// </summary>
    private static Grid IconRow(string iconKey, string columns, StackPanel body)
    {
        var icon = new Icon();
        icon.SetValue(Icon.DataProperty, Resource(iconKey));
        var tile = new Border { Child = icon };
        tile.Classes.Add("iconTile");

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions(columns), ColumnSpacing = 14 };
        row.Children.Add(tile);
        Grid.SetColumn(body, 1);
        body.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(body);
        return row;
    }

    /// <summary>
    /// The result is a StackPanel, so callers can append more rows to it or bind its visibility to
    /// hide the label and input together.
    /// </summary>
    private static StackPanel Field(string label, Control input, Button button)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        row.Children.Add(input);
        Grid.SetColumn(button, 1);
        row.Children.Add(button);

        var field = new StackPanel { Spacing = 8 };
        field.Children.Add(Text(label, "label"));
        field.Children.Add(row);
        return field;
    }

    /// <summary>
    /// The command binding is by path, so a misspelt path leaves the button with no command. No
    /// error is raised here.
    /// </summary>
    private static Button CommandButton(object content, string commandPath)
    {
        var button = new Button { Content = content };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// The tooltip is the only text on these buttons, since their content is just the icon.
    /// </summary>
    private static Button IconButton(string iconKey, string commandPath, string tip)
    {
        var icon = new Icon { Width = 16, Height = 16 };
        icon.SetValue(Icon.DataProperty, Resource(iconKey));
        var button = CommandButton(icon, commandPath);
        button.Classes.Add("icon");
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// The index is two-way through the bound property. An index of -1 means nothing is selected.
    /// </summary>
    private static ComboBox ChoiceBox(string itemsPath, string selectedIndexPath)
    {
        var box = new ComboBox { MinWidth = 240 };
        box.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        box.Bind(ComboBox.SelectedIndexProperty, new Binding(selectedIndexPath));
        return box;
    }

    /// <summary>
    /// Text is wrapped inside a TextBlock so long option labels break across lines instead of
    /// widening the card.
    /// </summary>
    private static CheckBox CheckOption(string text, string isCheckedPath)
    {
        var option = new CheckBox
        {
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
        };
        option.Bind(CheckBox.IsCheckedProperty, new Binding(isCheckedPath));
        return option;
    }
}
