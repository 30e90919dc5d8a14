/*
 * Each test builds its own MainWindowViewModel over a settings file in a per-instance temp folder,
 * with a dialog service whose factory returns null and a licence manager with no licence file. The
 * constructor points the static usage and learning stores at that folder and turns automatic tours
 * off before any view model exists. The Global state collection stops these tests from running
 * alongside others that change the same statics. Dispose removes the folder and ignores an
 * IOException.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelvaDex.App.Controls;
using PelvaDex.App.Services;
using PelvaDex.App.ViewModels;
using PelvaDex.App.Views;
using PelvaDex.Core.Licensing;
using PelvaDex.Core.Projects;
using PelvaDex.Core.Settings;

namespace PelvaDex.Tests;

/// <summary>The shell: every page opens in the real main window, settings save and load, New project stays locked without a licence, and the project page tells a failure from a clean result.</summary>
[Collection("Global state")]
public sealed class ShellTests : IDisposable
{
    /// <summary>
    /// The Guid suffix gives each test its own folder, since xUnit creates a new class instance for
    /// every test.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelvadex-shell-" + Guid.NewGuid().ToString("N"))).FullName;

    public ShellTests()
    {
        Core.Telemetry.Usage.UseFolder(Path.Combine(_dir, "usage"));
        Core.Culling.Learning.UseFile(Path.Combine(_dir, "learning.json"));
        MainWindowViewModel.AutoTours = false;
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private string Settings => Path.Combine(_dir, "settings.json");

    /// <summary>A main window view model on a settings file in the temp folder and a real licence manager with no licence.</summary>
    private MainWindowViewModel Main(AppSettings? settings = null)
    {
        var store = new SettingsStore(Settings);
        // Saving before construction passes the given settings to the view model through the
        // store; without them the file is left as it is.
        if (settings is not null) store.Save(settings);
        return new MainWindowViewModel(store, new ProjectService(), new DialogService(() => null),
            new LicenseManager(Path.Combine(_dir, "license.json")));
    }

    [AvaloniaFact]
    public void EveryPageOpensInTheMainWindowWithoutBindingErrorsOrMissingResources()
    {
        var sink = new ErrorSink();
        var previous = Logger.Sink;
        // The global sink is swapped for this test and restored in finally, so a failed assertion
        // cannot leave other tests logging into it.
        Logger.Sink = sink;
        try
        {
            var shoots = Directory.CreateDirectory(Path.Combine(_dir, "Shoots")).FullName;
            var vm = Main(new AppSettings { BaseFolder = shoots, AcceptedAgreementVersion = "2026-12-01", ShareUsage = false });
            var window = new MainWindow { DataContext = vm };
            window.Show();

            void Open(string page, Action show)
            {
                show();
                // RunJobs drains queued dispatcher work, so the page's view is created and bound
                // before it is inspected.
                Dispatcher.UIThread.RunJobs();
                // Page view model names start with the page name, for example NewProjectViewModel
                // for NewProject.
                Assert.True(vm.CurrentPage.GetType().Name.StartsWith(page), $"{page} didn't open: {vm.CurrentPage.GetType().Name}");
                // A page counts as shown only if some UserControl in the visual tree has the
                // current page view model as its DataContext.
                var view = window.GetVisualDescendants().OfType<UserControl>().FirstOrDefault(v => v.DataContext == vm.CurrentPage);
                Assert.True(view is not null, $"{page} has no view");
                // Take empties the sink, so each page reports only the messages raised while it
                // opened.
                var errors = sink.Take();
                Assert.True(errors.Count == 0, $"{page}:\n" + string.Join("\n", errors));
                // An Icon whose Data is null draws nothing, and any such icon in the window fails
                // the page.
                var blank = window.GetVisualDescendants().OfType<Icon>().Where(i => i.Data is null).ToList();
                Assert.True(blank.Count == 0, $"{page}: {blank.Count} icon(s) without a geometry");
            }

            Open("Home", vm.ShowHome);
            Open("NewProject", vm.ShowNewProject);
            Open("Settings", vm.ShowSettings);
            Assert.All(window.GetVisualDescendants().OfType<ScrollViewer>(), s => Assert.Equal(0, s.Offset.Y)); // Settings opens at its top
            Open("License", vm.ShowLicense);
            var project = new ProjectService().Create(Path.Combine(shoots, "Smith Wedding"), "Smith Wedding",
                ProjectType.Defaults[0], new DateOnly(2026, 12, 5));
            Open("Project", () => vm.ShowProject(project));
            Open("Cull", vm.ShowCull);
            Open("Approve", vm.ShowApprove);

            vm.CloseProject();
            window.Close();
        }
        finally
        {
            Logger.Sink = previous;
        }
    }

    [AvaloniaFact]
    public void SettingsSavedOnTheSettingsPageLoadBack()
    {
        var main = Main(new AppSettings { ShareUsage = true });
        // Recording an event while sharing is on leaves something waiting, which turning sharing
        // off must delete.
        Core.Telemetry.Usage.Record("session", new { });
        var page = new SettingsViewModel(main)
        {
            BaseFolder = _dir,
            FolderNamePattern = "<yyyy> <Shoot Name>",
            SelectedAccent = SettingsViewModel.AccentChoices[1],
            ShareUsage = false,
            LightroomExePath = Directory.CreateDirectory(Path.Combine(_dir, "Adobe Lightroom Classic.app")).FullName,
        };
        // The test relies on AddTypeCommand selecting the new type, which the next lines rename
        // and give a sharp minimum of 0.7.
        page.AddTypeCommand.Execute(null);
        page.SelectedType!.Name = "Events";
        page.SelectedType.SharpMin = 0.7m;

        page.SaveCommand.Execute(null);

        Assert.Equal("", page.ErrorMessage);
        var loaded = new SettingsStore(Settings).Load();
        Assert.Equal(_dir, loaded.BaseFolder);
        Assert.Equal("<yyyy> <Shoot Name>", loaded.FolderNamePattern);
        Assert.Equal(SettingsViewModel.AccentChoices[1].Hex, loaded.AccentColor);
        Assert.Equal(false, loaded.ShareUsage);
        Assert.EndsWith("Adobe Lightroom Classic.app", loaded.LightroomExePath); // a Mac's Lightroom is a folder
        Assert.Empty(Core.Telemetry.Usage.Waiting()); // switching sharing off deletes what waits
        var events = Assert.Single(loaded.ProjectTypes, t => t.Name == "Events");
        // The page's decimal SharpMin of 0.7m lands as the double SharpGreenMin, compared to six
        // places.
        Assert.Equal(0.7, events.Thresholds.SharpGreenMin, 6);
        Assert.Equal(ProjectType.Defaults.Select(t => t.Name), loaded.ProjectTypes.Take(ProjectType.Defaults.Count).Select(t => t.Name));
    }

    [AvaloniaFact]
    public void SettingsRefuseABaseFolderThatDoesNotExistAndKeepTheSavedOne()
    {
        var main = Main(new AppSettings { BaseFolder = _dir });
        var missing = Path.Combine(_dir, "not-there");
        // The missing folder is set only on the page; the settings file still holds _dir.
        var page = new SettingsViewModel(main) { BaseFolder = missing };

        page.SaveCommand.Execute(null);

        Assert.Contains("doesn't exist", page.ErrorMessage);
        Assert.Equal(_dir, new SettingsStore(Settings).Load().BaseFolder);
    }

    [AvaloniaFact]
    public void NewProjectStaysLockedWithoutALicenceAndCreatesNothing()
    {
        var shoots = Directory.CreateDirectory(Path.Combine(_dir, "Shoots")).FullName;
        var main = Main(new AppSettings { BaseFolder = shoots });
        main.ShowNewProject();
        var page = Assert.IsType<NewProjectViewModel>(main.CurrentPage);
        page.ShootName = "Smith Wedding";

        Assert.False(main.IsLicensed);
        Assert.True(page.IsLocked);
        // The command reports that it can't run. Executing it anyway must still create no folder
        // and stay on the same page.
        Assert.False(page.CreateCommand.CanExecute(null));
        page.CreateCommand.Execute(null);

        Assert.Empty(Directory.EnumerateFileSystemEntries(shoots));
        Assert.Same(page, main.CurrentPage);
        Assert.EndsWith("Smith Wedding", page.ProjectFolderPreview);

        page.ActivateCommand.Execute(null);
        Assert.IsType<LicenseViewModel>(main.CurrentPage);
    }

    [AvaloniaFact]
    public async Task AnImagesFolderThatCannotBeReadIsShownAsAProblemNotAsDone()
    {
        var main = Main(new AppSettings { ShareUsage = false });
        var project = new ProjectService().Create(Path.Combine(_dir, "Shoot"), "Shoot", ProjectType.Defaults[0], new DateOnly(2026, 12, 5));
        // Replacing the folder with a file at the same path makes listing it fail, instead of
        // yielding an empty, clean result.
        Directory.Delete(project.Paths.Images);
        File.WriteAllText(project.Paths.Images, ""); // a file where the Images folder should be
        main.ShowProject(project);
        var page = main.OpenProjectPage!;

        await page.ImagesReadyCommand.ExecuteAsync(null);

        // The failed read must set HasProblems and leave HasCleanResult false.
        Assert.Equal((false, true), (page.HasCleanResult, page.HasProblems));
        main.CloseProject();
    }

    /// <summary>Collects Avalonia's binding and property warnings and errors.</summary>
    private sealed class ErrorSink : ILogSink
    {
        private readonly List<string> _errors = [];

        public List<string> Take()
        {
            // Copies before clearing, so the returned list stays intact while the sink keeps
            // collecting.
            var taken = _errors.ToList();
            _errors.Clear();
            return taken;
        }

        /// <summary>
        /// Only warnings and errors pass, and only from the Binding and Property areas; other areas
        /// and lower levels are dropped.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) =>
            level >= LogEventLevel.Warning && area is LogArea.Binding or LogArea.Property;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, []);

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            if (!IsEnabled(level, area)) return;
            // A null step in a path ("Current.Status" before any photo is chosen) is a page's
            // empty state, not a wrong name: the error is everything else.
            if (propertyValues.Any(v => v?.ToString() == "Value is null.")) return;
            // Values replace {Name} placeholders in template order. A null value prints "null",
            // and a placeholder with no value left prints "?": "{Property} on {Target}" with the
            // single value "Width" becomes "Width on ?".
            var values = new Queue<object?>(propertyValues);
            _errors.Add(System.Text.RegularExpressions.Regex.Replace(messageTemplate, @"\{\w+\}",
                _ => values.Count > 0 ? values.Dequeue()?.ToString() ?? "null" : "?") + $" ({source})");
        }
    }
}
