using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;

namespace PelvaDex.App.Services;

/// <summary>The small window that asks what a key person is called before a face is saved under a role.</summary>
public static class FaceNameDialog
{
    /// <summary>Asks for the name of the <paramref name="label"/>; the names already given in the
    /// project are offered. Null when the person cancels or leaves it blank.</summary>
    public static async Task<string?> Ask(string label, IReadOnlyList<string> people)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
        {
            return null;
        }

        var name = new AutoCompleteBox
        {
            ItemsSource = people,
            Text = people.Count > 0 ? people[0] : label,
            FilterMode = AutoCompleteFilterMode.StartsWith,
            MinWidth = 260,
        };
        var ok = new Button { Content = "Save", IsDefault = true };
        ok.Classes.Add("accent");
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        cancel.Classes.Add("ghost");
        var dialog = new Window
        {
            Title = label,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = $"Who is the {label.ToLowerInvariant()}? The name marks them on every photo they're in." , TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 320 },
                    name,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { cancel, ok },
                    },
                },
            },
        };
        ok.Click += (_, _) => dialog.Close(name.Text?.Trim());
        cancel.Click += (_, _) => dialog.Close(null);
        dialog.Opened += (_, _) => name.Focus();
        var answer = await dialog.ShowDialog<string?>(owner);
        return string.IsNullOrWhiteSpace(answer) ? null : answer;
    }
}
