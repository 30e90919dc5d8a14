/*
 * Small observable wrappers that pair a CullItemViewModel with per-view UI state: either a ticked
 * flag plus a location string, or a bitmap plus a selection flag.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaDex.App.ViewModels;

public sealed partial class ChosenPhoto : ObservableObject
{
    public ChosenPhoto(CullItemViewModel item, string where)
    {
        Item = item;
        Where = where;
    }

    public CullItemViewModel Item { get; }
    public string Where { get; }
    [ObservableProperty] public partial bool IsTicked { get; set; }
}

public sealed partial class CompareTile : ObservableObject
{
    public CompareTile(CullItemViewModel item) => Item = item;
    public CullItemViewModel Item { get; }
    /// <summary>
    /// Null until a bitmap is assigned, because this wrapper never loads one itself.
    /// </summary>
    [ObservableProperty] public partial Bitmap? Image { get; set; }
    [ObservableProperty] public partial bool IsSelected { get; set; }
}
