/*
 * Loads the XAML styles and, under a desktop lifetime, builds the main window and its view model
 * from the settings, project and dialog services, then hooks window events. A close is refused
 * while an ingest runs; otherwise the project is closed and usage is sent with a bounded wait. Key
 * and pointer input marks the session active. Once the window opens, license, usage and update
 * checks run one after another.
 */
namespace PelvaDex.App
{
    using Avalonia;
    using Avalonia.Input;
    using Avalonia.Markup.Xaml;
    using PelvaDex.App.Views;
    using PelvaDex.Core.Settings;
    using PelvaDex.App.ViewModels;
    using PelvaDex.App.Theme;
    using PelvaDex.App.Services;
    using PelvaDex.Core.Projects;
    using PelvaDex.Core.Diagnostics;
    using Avalonia.Interactivity;
    using PelvaDex.Core.Telemetry;

    /// <summary>
    /// The application: its styles and resources (App.axaml), and the main window with its view model.
    /// </summary>
    public class App : Application
    {
        /// <inheritdoc/>
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <inheritdoc/>
        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                MainWindow window = new();

                MainWindowViewModel vm = new(
                    new SettingsStore(),
                    new ProjectService(),
                    new DialogService(() => window));

                window.DataContext = vm;
                AccentPalette.Apply(vm.Settings.AccentColor);
                // Lets the view model end the app through the desktop lifetime.
                vm.Exit = () => desktop.Shutdown();

                window.Closing += (_, e) =>
                {
                    // An ingest in flight catches cancellation and finishes what's already copied,
                    // so a close request asks first instead of tearing the copy down mid-file.
                    if (vm.CurrentPage is ProjectViewModel { IsBusy: true } busy)
                    {
                        // The window stays open and the ingest is only asked to cancel.
                        e.Cancel = true;
                        busy.CancelIngestCommand.Execute(null);
                        return;
                    }

                    vm.CloseProject();
                    Usage.EndSession();
                    // The send runs on the thread pool and the close waits at most three seconds
                    // for it, so a slow network cannot hold the window open indefinitely.
                    _ = Task.Run(vm.SendUsageAsync).Wait(TimeSpan.FromSeconds(3));
                };

                // The person is at work: the app is in use and, with a shoot open, that shoot is being culled.
                void AtWork()
                {
                    Usage.Active();
                    if (vm.OpenProjectPage is { } open) Usage.Working(open.Project.Info.Id.ToString());
                }

                // Tunnel routing with handled events included sees every key press, even ones a
                // control consumes.
                window.AddHandler(
                    InputElement.KeyDownEvent,
                    (_, _) => AtWork(),
                    RoutingStrategies.Tunnel,
                    true);
                window.AddHandler(
                    InputElement.PointerPressedEvent,
                    (_, _) => AtWork(),
                    RoutingStrategies.Tunnel,
                    true);

                Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
                {
                    AppLog.Error("Unhandled error", e.Exception);
                    vm.ShowError(e.Exception);
                    // Marking the error handled keeps the app running after it is logged and
                    // shown.
                    e.Handled = true;
                };

                if (OperatingSystem.IsMacOS())
                {
                    MacMenu.Attach(this, window, vm);
                }

                desktop.MainWindow = window;

                window.Opened += async (_, _) =>
                {
                    // Each check finishes before the next starts.
                    await vm.RefreshLicenseAsync();
                    await vm.SendUsageAsync();
                    await vm.CheckForUpdatesQuietlyAsync();
                };
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
