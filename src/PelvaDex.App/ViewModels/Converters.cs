using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PelvaDex.Core.Faces;
using PelvaDex.Core.Projects;

namespace PelvaDex.App.ViewModels;

/// <summary>The colours and fades the culling views bind to, taken from the App's Cc* brushes.</summary>
public static partial class Converters
{
    /// <summary>
    /// A fixed colour, not one of the App's brushes, so the ink on filled badges doesn't follow the
    /// theme.
    /// </summary>
    private static readonly IBrush BadgeInk = new ImmutableSolidColorBrush(0xFF0E1014);

    /// <summary>A status's colour: pick, similar or reject; nothing for no colour.</summary>
    public static readonly IValueConverter StatusBrush = new FuncValueConverter<CullStatus, IBrush>(BrushOf);

    /// <summary>A face verdict's colour: sharp, mostly sharp, out of focus, or faint when ignored.</summary>
    public static readonly IValueConverter BandBrush = new FuncValueConverter<FaceBand?, IBrush>(band => band switch
    {
        FaceBand.Sharp => Resource("CcSuccess"),
        FaceBand.Maybe => Resource("CcWarning"),
        FaceBand.Bad => Resource("CcDanger"),
        FaceBand.Ignored => Resource("CcTextFaint"),
        _ => Brushes.Transparent,
    });

    /// <summary>The person's own colour shows in full; a colour the auto cull gave is fainter.</summary>
    public static readonly IValueConverter MineOpacity = new FuncValueConverter<bool, double>(mine => mine ? 1.0 : 0.55);

    /// <summary>Rejected photos fade back so the keepers stand out.</summary>
    public static readonly IValueConverter RejectOpacity = new FuncValueConverter<bool, double>(rejected => rejected ? 0.4 : 1.0);

    /// <summary>The badge icon's ink: dark on the filled badge of the person's own colour,
    /// the status colour on the ringed badge of an auto colour.</summary>
    public static IBrush BadgeIconBrush(CullStatus status, bool mine) => mine ? BadgeInk : BrushOf(status);

    /// <summary>
    /// No colour, and any status not listed, draws nothing.
    /// </summary>
    private static IBrush BrushOf(CullStatus status) => status switch
    {
        CullStatus.Pick => Resource("CcPick"),
        CullStatus.Similar => Resource("CcSimilar"),
        CullStatus.Reject => Resource("CcReject"),
        _ => Brushes.Transparent,
    };

    /// <summary>
    /// With no application or no such key, the result is Transparent and never null, so a binding
    /// always gets a brush.
    /// </summary>
    private static IBrush Resource(string key) => Application.Current?.FindResource(key) as IBrush ?? Brushes.Transparent;
}
