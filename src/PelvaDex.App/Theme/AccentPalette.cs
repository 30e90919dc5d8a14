using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace PelvaDex.App.Theme;

/// <summary>One of the preset accent colours.</summary>
public sealed record AccentChoice(string Name, string Hex)
{
    public IBrush Brush { get; } = new SolidColorBrush(Color.Parse(Hex));
}

/// <summary>Preset accents for the whole app: buttons, text fields and the theme's own accent.</summary>
public static class AccentPalette
{
    /// <summary>PelvaDex red, the app's own accent.</summary>
    public const string DefaultHex = "#D64545";

    public static IReadOnlyList<AccentChoice> Choices { get; } =
    [
        new("PelvaDex red", DefaultHex),
        new("Teal", "#0EA58E"),
        new("Indigo", "#6366F1"),
        new("Violet", "#8B5CF6"),
        new("Pink", "#DB4C8C"),
        new("Orange", "#E8772E"),
        new("Gold", "#D4A017"),
        new("Slate", "#7C8799"),
    ];

    /// <summary>The choice whose hex matches (case-insensitively), or the default when it is not one.</summary>
    public static AccentChoice Find(string hex) =>
        Choices.FirstOrDefault(c => string.Equals(c.Hex, hex, StringComparison.OrdinalIgnoreCase))
        ?? Choices[0];

    /// <summary>Point the app's accent resources at this colour: the ones styles read and the ones
    /// Avalonia's own controls read, including the accent buttons, text field focus and the dark
    /// palette's accent. CcOnAccent is white when white reaches 3.5:1 on the fill, otherwise a
    /// near-black graphite.</summary>
    public static void Apply(string hex)
    {
        var app = Application.Current;
        if (app == null) return;
        var accent = Color.Parse(Find(hex).Hex);
        var disabled = Mix(Background, accent, 0.22);
        var on = Contrast(Colors.White, accent) >= 3.5 ? Colors.White : Color.Parse("#111418");
        Set(app, "CcAccent", accent);
        Set(app, "CcOnAccent", on);
        Set(app, "CcAccentHover", Mix(accent, Colors.White, 0.14));
        Set(app, "CcAccentPressed", Mix(accent, Colors.Black, 0.22));
        Set(app, "CcAccentText", Mix(accent, Colors.White, 0.45));
        Set(app, "CcAccentSoft", WithAlpha(accent, 36));
        Set(app, "CcAccentSoftHover", WithAlpha(accent, 53));
        Set(app, "CcAccentBorder", WithAlpha(accent, 85));
        Set(app, "AccentButtonBackground", accent);
        Set(app, "AccentButtonBackgroundPointerOver", Mix(accent, Colors.White, 0.14));
        Set(app, "AccentButtonBackgroundPressed", Mix(accent, Colors.Black, 0.22));
        Set(app, "AccentButtonBackgroundDisabled", disabled);
        foreach (var key in new[] { "AccentButtonForeground", "AccentButtonForegroundPointerOver",
                                    "AccentButtonForegroundPressed" })
            Set(app, key, on);
        Set(app, "AccentButtonForegroundDisabled", Mix(disabled, Colors.White, 0.45));
        Set(app, "TextControlBorderBrushFocused", accent);
        Set(app, "TextControlSelectionHighlightColor", WithAlpha(accent, 0x80));
        foreach (var theme in app.Styles.OfType<FluentTheme>())
            if (theme.Palettes.TryGetValue(ThemeVariant.Dark, out var palette))
                palette.Accent = accent;
    }

    /// <summary>Overwrite a named application brush's colour, when the resource is a solid brush.</summary>
    static void Set(Application app, string key, Color color)
    {
        if (app.TryFindResource(key, out var value) && value is SolidColorBrush brush)
            brush.Color = color;
    }

    static Color Mix(Color a, Color b, double t) =>
        Color.FromArgb(255,
            (byte)Math.Round(a.R + (b.R - a.R) * t),
            (byte)Math.Round(a.G + (b.G - a.G) * t),
            (byte)Math.Round(a.B + (b.B - a.B) * t));

    static Color WithAlpha(Color c, byte alpha) =>
        Color.FromArgb(alpha, c.R, c.G, c.B);

    /// <summary>The graphite the app sits on; the disabled accent fill is mixed from it.</summary>
    static readonly Color Background = Color.Parse("#0E1014");

    /// <summary>The WCAG contrast ratio between two colours, from their relative luminance.</summary>
    static double Contrast(Color a, Color b)
    {
        static double Luminance(Color c)
        {
            static double Channel(byte v)
            {
                var srgb = v / 255.0;
                return srgb <= 0.03928 ? srgb / 12.92 : Math.Pow((srgb + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
        }
        var (l1, l2) = (Luminance(a), Luminance(b));
        return (Math.Max(l1, l2) + 0.05) / (Math.Min(l1, l2) + 0.05);
    }
}
