using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace PelvaDex.App.Controls;

/// <summary>Names a control for the guided tours: a <see cref="ViewModels.TourStep"/> whose Target is this Id points at it.</summary>
public sealed class Tour
{
    private Tour() { }

    public static readonly AttachedProperty<string?> IdProperty =
        AvaloniaProperty.RegisterAttached<Tour, Control, string?>("Id");

    public static string? GetId(Control control) => control.GetValue(IdProperty);

    public static void SetId(Control control, string? value) => control.SetValue(IdProperty, value);

    /// <summary>The visible control under <paramref name="root"/> with this Id, if there is one.</summary>
    public static Control? Find(Visual root, string id) =>
        root.GetVisualDescendants().OfType<Control>()
            .FirstOrDefault(c => GetId(c) == id && c.IsEffectivelyVisible);
}
