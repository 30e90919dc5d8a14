using Avalonia.Data.Converters;

namespace PelvaDex.App.ViewModels;

public static partial class Converters
{
    /// <summary>The Approve button's words: "Approve", or "Approve again" once the shoot is approved.</summary>
    public static readonly IValueConverter ApproveButtonText =
        new FuncValueConverter<bool, string>(approved => approved ? "Approve again" : "Approve");
}
