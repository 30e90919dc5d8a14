using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PelvaDex.App.ViewModels;

namespace PelvaDex.App.Services;

/// <summary>The macOS menu bar: Settings in the app menu, the pages under File, help and tours under Help.</summary>
public static class MacMenu
{
    public static void Attach(Application app, Window window, MainWindowViewModel vm)
    {
        NativeMenu.SetMenu(app, new NativeMenu
        {
            Item("Settings…", vm.ShowSettingsCommand, "Cmd+OemComma"),
            Item("Licence…", vm.ShowLicenseCommand),
        });

        NativeMenu.SetMenu(window, new NativeMenu
        {
            new NativeMenuItem("File")
            {
                Menu = new NativeMenu
                {
                    Item("New Project…", vm.ShowNewProjectCommand, "Cmd+N"),
                    Item("Home", vm.ShowHomeCommand, "Cmd+Shift+H"),
                },
            },
            new NativeMenuItem("Help")
            {
                Menu = new NativeMenu
                {
                    Item("PelvaDex Help", vm.GetHelpCommand),
                    Item("Tour of This Screen", vm.ShowScreenTourCommand),
                    Item("Open Log Folder", vm.OpenLogFolderCommand),
                },
            },
        });
    }

    private static NativeMenuItem Item(string header, ICommand command, string? gesture = null) => new(header)
    {
        Command = command,
        Gesture = gesture is null ? null : KeyGesture.Parse(gesture),
    };
}
