using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(PelvaDex.Tests.HeadlessApp))]

namespace PelvaDex.Tests;

/// <summary>The program's own App (its styles, resources and page templates) on Avalonia's headless platform, for every [AvaloniaFact].</summary>
public static class HeadlessApp
{
    /// <summary>
    /// Found through the assembly attribute above; the headless runner calls it to start the
    /// program's App for the tests.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<PelvaDex.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
