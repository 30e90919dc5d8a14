namespace PelvaDex.App;

using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using PelvaDex.Core.Approval;
using PelvaDex.Core.Diagnostics;

/// <summary>
///     The program entry point.
/// </summary>
internal static class Program
{
    /// <summary>
    ///     Entry point for the application.
    /// </summary>
    /// <param name="args">Application arguments.</param>
    [STAThread]
    public static void Main(string[] args)
    {
        var app = Velopack.VelopackApp.Build();

        if (OperatingSystem.IsWindows())
        {
            // Keep the Lightroom plug-in in place: laid down on install, after
            // every update, removed with the app. The hooks run silently and must not
            // fail the install.
            app = app
                .OnAfterInstallFastCallback(_ => PluginHook(
                    p => p.Install(), "install"))
                .OnAfterUpdateFastCallback(_ => PluginHook(
                    p => p.Install(), "update"))
                .OnBeforeUninstallFastCallback(_ => PluginHook(
                    p => p.Uninstall(), "remove"));
        }

        // Velopack runs the install, update and uninstall hooks inside Run, so this call comes
        // before logging, handlers and the UI.
        app.Run();

        AppLog.Start(typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "?");
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            AppLog.Error("Crash", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AppLog.Error("Background task failed", e.Exception);
            // Marks the exception as handled once it has been logged.
            e.SetObserved();
        };

        // macOS gets no installer hooks here, so the plug-in is checked on every start instead.
        if (OperatingSystem.IsMacOS())
        {
            EnsurePluginInstalled();
        }

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    ///     Runs one step of the plug-in install in its own right, ignoring only the
    ///     filesystem faults a locked Lightroom or a fresh install window causes.
    /// </summary>
    private static void PluginHook(Action<LightroomPluginInstaller> step, string what)
    {
        // Only IOException and UnauthorizedAccessException are swallowed; any other exception
        // still leaves the hook.
        try
        {
            step(new LightroomPluginInstaller());
            AppLog.Info($"Lightroom plug-in: {what} done by the installer");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn($"Lightroom plug-in: couldn't {what} it during setup", ex);
        }
    }

    /// <summary>
    ///     Lays the plug-in down when it's missing or out of date. Best-effort: a locked
    ///     Lightroom or a fresh installer window shouldn't stop the app from starting.
    /// </summary>
    private static void EnsurePluginInstalled()
    {
        try
        {
            var installer = new LightroomPluginInstaller();
            // No Lightroom, or an up-to-date copy, means nothing to write and a normal start
            // touches no files.
            if (!installer.IsAvailable || installer.IsInstalledAndCurrent)
            {
                return;
            }

            installer.Install();
            AppLog.Info($"Lightroom plug-in installed in {installer.ModulesFolder}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Lightroom plug-in: couldn't install it", ex);
        }
    }

    /// <summary>
    ///     Builds the AvaloniaUI app to run.
    /// </summary>
    /// <returns>Class instance.</returns>

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" })
            .LogToTrace();
}
