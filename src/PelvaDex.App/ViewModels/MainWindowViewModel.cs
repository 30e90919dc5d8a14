using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaDex.App.Services;
using PelvaDex.App.Theme;
using PelvaDex.Core.Projects;
using PelvaDex.Core.Settings;

namespace PelvaDex.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly SettingsStore _settingsStore;
    private Project? _openProject;

    public const string SupportEmail = "support@help.drasanix.com";

    /// <summary>Told to close the window once the person has declined the agreement.</summary>
    public Action Exit { get; set; } = () => { };

    [ObservableProperty] private string _title = "PelvaDex";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsHomeActive), nameof(IsNewProjectActive), nameof(IsSettingsActive), nameof(IsProjectActive), nameof(IsCullActive), nameof(IsApproveActive), nameof(IsLicenseActive))]
    private ViewModelBase _currentPage = null!;

    public bool IsHomeActive => CurrentPage is HomeViewModel;
    public bool IsNewProjectActive => CurrentPage is NewProjectViewModel;
    public bool IsSettingsActive => CurrentPage is SettingsViewModel;
    public bool IsProjectActive => CurrentPage is ProjectViewModel;
    public bool IsCullActive => CurrentPage is CullViewModel;
    public bool IsApproveActive => CurrentPage is ApproveViewModel;

    /// <summary>The plain-words message Home shows when a project can't be opened.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorMessage { get; set; }

    public bool HasError => ErrorMessage is not null;

    private const string StateLastPage = "app.page";

    /// <summary>
    /// Put a failure up front: what went wrong in words, that the photos are
    /// safe, and where the log is if it keeps happening. Never a stack trace.
    /// </summary>
    public void ShowError(Exception ex) => ErrorMessage =
        $"Something went wrong: {ex.Message} Your photos and decisions are safe. If it keeps happening, email the log file (Open log folder) to {SupportEmail}.";

    [RelayCommand]
    public void DismissError() => ErrorMessage = null;

    [RelayCommand]
    public void OpenLogFolder()
    {
        try
        {
            Directory.CreateDirectory(Core.Diagnostics.AppLog.Folder);
            Core.Platform.DesktopShell.OpenFolder(Core.Diagnostics.AppLog.Folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or Win32Exception)
        {
            Core.Diagnostics.AppLog.Warn("Couldn't open the log folder", ex);
        }
    }

    public MainWindowViewModel(SettingsStore settingsStore, ProjectService projects, IDialogService dialogs, Core.Licensing.LicenseManager? license = null)
    {
        _settingsStore = settingsStore;
        Projects = projects;
        Dialogs = dialogs;
        Settings = settingsStore.Load();
        // Learning is a static switch, so it is set from the loaded settings here and again in
        // SaveSettings to keep the two in step.
        Core.Culling.Learning.Enabled = Settings.LearnFromChoices;
        // The licence must be assigned before ApplyUsage, because ShareUsage reads UsageLocked,
        // which reads License.
        License = license ?? CreateLicense();
        License.Changed += OnLicenseChanged;
        ApplyUsage();
        // The first page is set last, because OnCurrentPageChanged reads Settings and applies the
        // accent.
        CurrentPage = new HomeViewModel(this);
    }

    public ProjectService Projects { get; }

    public IDialogService Dialogs { get; }

    public AppSettings Settings { get; private set; }

    public string Version => typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3) ?? "";

    public bool HasOpenProject => _projectPage is not null;
    public string? OpenProjectName => _openProject?.Info.ShootName;

    /// <summary>Page changes are blocked while a copy is running -- stopping a
    /// copy would usually have to be explained afterwards.</summary>
    public bool CanNavigate => _projectPage is not { IsBusy: true };

    public void SaveSettings(AppSettings settings)
    {
        // The save to disk happens first, so a save that throws leaves the in-memory settings
        // unchanged.
        _settingsStore.Save(settings);
        Settings = settings;
        Core.Culling.Learning.Enabled = settings.LearnFromChoices;
        OnPropertyChanged(nameof(NeedsAgreement));
        ApplyUsage();
        // Turning sharing off also drops anything still waiting, so it can't be sent later.
        if (!ShareUsage) Core.Telemetry.Usage.DiscardWaiting();
    }

    // Close the open project first and flush it to disk; otherwise its WAL file
    // lingers until the app finally exits.
    [RelayCommand(CanExecute = nameof(CanNavigate))]
    public void ShowHome()
    {
        CloseProject();
        CurrentPage = new HomeViewModel(this);
    }

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    public void ShowNewProject() => CurrentPage = new NewProjectViewModel(this);

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    public void ShowSettings() => CurrentPage = new SettingsViewModel(this);

    [RelayCommand]
    private void ShowOpenProject()
    {
        if (_projectPage is not null) CurrentPage = _projectPage;
    }

    private ProjectViewModel? _projectPage;
    private CullViewModel? _cullPage;
    private ViewModelBase? _returnPage;

    public ProjectViewModel? OpenProjectPage => _projectPage;

    [RelayCommand]
    public void ShowApprove()
    {
        if (_projectPage is null) return;
        CurrentPage = new ApproveViewModel(this, _projectPage);
    }

    [RelayCommand]
    public void ShowCull()
    {
        if (_projectPage is null) return;
        // The cull page is reused across visits while the project stays open. CloseProject clears
        // it.
        _cullPage ??= new CullViewModel(_projectPage);
        CurrentPage = _cullPage;
    }

    public void GoBack()
    {
        // Only returns to a page that belongs to the open project. After CloseProject both pages
        // are null, so a stale return page fails the check and Home is shown instead.
        if (_returnPage is not null && (_returnPage == _cullPage || _returnPage == _projectPage))
            CurrentPage = _returnPage;
        else ShowHome();
    }

    public void ShowProject(Project project)
    {
        CloseProject();
        // Remember where they got to, so the project opens where it was left.
        var lastPage = project.Database.GetState(StateLastPage);

        _openProject = project;
        // Moves this project into the recent list and saves.
        SaveSettings(Settings.WithRecentProject(project.Paths.Root));
        Title = $"{project.Info.ShootName} — PelvaDex";
        _projectPage = new ProjectViewModel(this, project);
        _projectPage.PropertyChanged += OnProjectPageChanged;
        CurrentPage = _projectPage;
        OnOpenProjectChanged();

        // Cull and approve are only restored when the project has images; otherwise it stays on
        // the import page.
        if (_projectPage.HasImages)
        {
            if (lastPage == "cull") ShowCull();
            else if (lastPage == "approve") ShowApprove();
        }
    }

    public void CloseProject()
    {
        // The cull page is detached before the project it reads from is disposed.
        _cullPage?.Detach();
        _cullPage = null;
        if (_projectPage is not null)
        {
            _projectPage.PropertyChanged -= OnProjectPageChanged;
            _projectPage.StopBackgroundWork();
        }
        _projectPage = null;
        // Cull time is saved before Dispose, since it reads the still-open project.
        if (_openProject is not null) Core.Telemetry.Usage.SaveCullTime(_openProject);
        _openProject?.Dispose();
        _openProject = null;
        Title = "PelvaDex";
        OnOpenProjectChanged();
    }

    private void OnProjectPageChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only busy changes affect navigation, so other property changes are ignored.
        if (e.PropertyName == nameof(ProjectViewModel.IsBusy)) NotifyNavigation();
    }

    private void OnOpenProjectChanged()
    {
        OnPropertyChanged(nameof(HasOpenProject));
        OnPropertyChanged(nameof(OpenProjectName));
        NotifyNavigation();
    }

    private void NotifyNavigation()
    {
        OnPropertyChanged(nameof(CanNavigate));
        ShowHomeCommand.NotifyCanExecuteChanged();
        ShowNewProjectCommand.NotifyCanExecuteChanged();
        ShowSettingsCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLicenseNotice))]
    public partial string? LicenseNotice { get; set; }

    public bool HasLicenseNotice => LicenseNotice is not null;

    [RelayCommand]
    private void DismissLicenseNotice() => LicenseNotice = null;

    /// <summary>
    /// Quietly asks the store whether a subscription payment renewed the
    /// licence while the app was open. Only says something when it actually did;
    /// any trouble (offline, slow) is left for the next launch.
    /// </summary>
    public async Task RefreshLicenseAsync()
    {
        if (!License.ShouldRefresh) return;
        try
        {
            // A new client is created per call and disposed when the method returns.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var expiry = await License.RefreshAsync(http, "https://drasanix.com/api/store/licence/refresh");
            // A null expiry means nothing renewed, so no notice is shown.
            if (expiry is { } date)
                LicenseNotice = $"Your subscription renewed PelvaDex until {date:d MMMM yyyy}. Nothing to do.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            Core.Diagnostics.AppLog.Info($"Licence renewal check skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Where to manage or cancel the subscription: opens the customer's
    /// portal. Returns what to tell them instead when there's no portal to send
    /// them to (not a current subscriber, or the store is unreachable).
    /// </summary>
    public async Task<string?> ManageSubscriptionAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var (url, message) = await License.ManageSubscriptionAsync(http, "https://drasanix.com/api/store/licence/manage");
        if (url is not null) OpenWebPage(url);
        return message;
    }

    /// <summary>True when a target control with this named part currently exists and is visible.</summary>
    public Func<string, bool>? TourTargetExists { get; set; }

    private string? _tourId;
    private IReadOnlyList<TourStep> _tourSteps = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTouring), nameof(TourCounter), nameof(IsFirstTourStep), nameof(IsLastTourStep), nameof(TourNextText))]
    public partial TourStep? CurrentTourStep { get; set; }

    public bool IsTouring => CurrentTourStep is not null;
    /// <summary>
    /// This is -1 when no tour is running. It is a linear search over a copy of the steps, so equal
    /// steps resolve to the first match.
    /// </summary>
    private int TourIndex => CurrentTourStep is null ? -1 : _tourSteps.ToList().IndexOf(CurrentTourStep);
    public string TourCounter => IsTouring ? $"{TourIndex + 1} of {_tourSteps.Count}" : "";
    /// <summary>
    /// Also true when idle (-1). With 3 steps at index 2, the counter reads "3 of 3" and Next shows
    /// "Done".
    /// </summary>
    public bool IsFirstTourStep => TourIndex <= 0;
    public bool IsLastTourStep => TourIndex == _tourSteps.Count - 1;
    public string TourNextText => IsLastTourStep ? "Done" : "Next";

    /// <summary>
    /// Start the welcome walkthrough the first time PelvaDex opens (only once
    /// the licence notice is settled, so the two never stack), and a short tour
    /// of each screen the first time that screen is shown.
    /// </summary>
    public void ShowTourIfNew()
    {
        // The agreement and the usage question must both be settled before any tour appears.
        if (!AutoTours || IsTouring || NeedsAgreement || NeedsUsageAnswer) return;

        if (!Settings.SeenTours.Contains(Tours.WelcomeId))
        {
            StartTour(Tours.WelcomeId, Tours.Welcome);
            return;
        }

        if (Tours.For(CurrentPage) is var (id, steps) && !Settings.SeenTours.Contains(id))
            StartTour(id, steps);
    }

    /// <summary>Shows the current screen's tour, or the welcome walkthrough when it has none.</summary>
    [RelayCommand]
    private void ShowScreenTour()
    {
        if (Tours.For(CurrentPage) is var (id, steps)) StartTour(id, steps);
        else StartTour(Tours.WelcomeId, Tours.Welcome);
    }

    public void StartTour(string id, IReadOnlyList<TourStep> steps)
    {
        // Steps without a target are always kept. When TourTargetExists is unset, every step is
        // kept.
        var available = steps.Where(s => s.Target is null || (TourTargetExists?.Invoke(s.Target) ?? true)).ToList();
        _tourId = id;
        // The tour is marked seen even when no step is available, so it isn't retried on every
        // page visit.
        MarkTourSeen(id);
        if (available.Count == 0) return;

        _tourSteps = available;
        CurrentTourStep = available[0];
    }

    [RelayCommand]
    public void NextTourStep()
    {
        if (CurrentTourStep is null) return;
        if (IsLastTourStep) EndTour();
        else CurrentTourStep = _tourSteps[TourIndex + 1];
    }

    [RelayCommand]
    public void PreviousTourStep()
    {
        if (CurrentTourStep is not null && TourIndex > 0) CurrentTourStep = _tourSteps[TourIndex - 1];
    }

    [RelayCommand]
    public void EndTour()
    {
        // The id is captured before clearing, because the chaining check below needs it.
        var endedId = _tourId;
        CurrentTourStep = null;
        _tourSteps = [];
        _tourId = null;
        // The welcome walkthrough covers the first launch; only single-screen
        // helpers may chain after it.
        if (endedId == Tours.WelcomeId) ShowTourIfNew();
    }

    private void MarkTourSeen(string id)
    {
        // Skips the save when already seen. Otherwise a new list is built, because settings are
        // replaced with a copy rather than changed in place.
        if (Settings.SeenTours.Contains(id)) return;
        var seen = new List<string>(Settings.SeenTours) { id };
        SaveSettings(Settings with { SeenTours = seen });
    }

    /// <summary>True for a tester's licence: usage is always shared and the
    /// choice is not offered.</summary>
    public bool UsageLocked => License.IsTester;

    // What kind of licence this install has, for the usage description.
    private string LicenceKind =>
        License.IsTester ? "tester" :
        License.IsLicensed ? "paid" :
        License.Current is { Status: Core.Licensing.LicenseStatus.Expired } ? "expired" : "none";

    /// <summary>What an install would send today.</summary>
    public Core.Telemetry.InstallInfo DescribeInstall() =>
        Core.Telemetry.Usage.DescribeThisComputer(Version, LicenceKind, License.Fingerprint);

    public bool ShareUsage
    {
        // An unanswered choice (null) counts as not sharing.
        get => UsageLocked || Settings.ShareUsage == true;
        set
        {
            // Nothing is saved when locked or unchanged.
            if (UsageLocked || value == (Settings.ShareUsage == true)) return;
            SaveSettings(Settings with { ShareUsage = value });
        }
    }

    /// <summary>
    /// The usage question is only asked once the agreement is settled.
    /// </summary>
    public bool NeedsUsageAnswer =>
        !NeedsAgreement && Settings.ShareUsage is null && !UsageLocked;

    [RelayCommand]
    private void AllowUsage() => SaveSettings(Settings with { ShareUsage = true });

    [RelayCommand]
    private void DeclineUsage() => SaveSettings(Settings with { ShareUsage = false });

    [RelayCommand]
    private void OpenPrivacy() => OpenWebPage(PrivacyUrl);

    private void ApplyUsage()
    {
        Core.Telemetry.Usage.Enabled = ShareUsage;
        // A delegate rather than a value, so each send describes the install as it is at that
        // moment.
        Core.Telemetry.Usage.Describe = DescribeInstall;
        OnPropertyChanged(nameof(ShareUsage));
        OnPropertyChanged(nameof(UsageLocked));
        OnPropertyChanged(nameof(NeedsUsageAnswer));
    }

    /// <summary>Send anything waiting to send, if sharing usage is allowed.</summary>
    public async Task SendUsageAsync()
    {
        if (!Core.Telemetry.Usage.Enabled) return;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        await Core.Telemetry.Usage.SendAsync(http, "https://drasanix.com/api/pelvadex/telemetry");
    }

    partial void OnCurrentPageChanged(ViewModelBase value)
    {
        // The Settings page leaves the current accent as it is; every other page resets it to the
        // saved colour.
        if (value is not SettingsViewModel) AccentPalette.Apply(Settings.AccentColor);

        // For example, CullViewModel is counted as "page.cull".
        Core.Telemetry.Usage.Count("page." + value.GetType().Name.Replace("ViewModel", "").ToLowerInvariant());

        // The page you came from, for the back arrow.
        if (value is ProjectViewModel or CullViewModel) _returnPage = value;

        // remember where they stopped
        string? page = value switch
        {
            ProjectViewModel => "import",
            CullViewModel => "cull",
            ApproveViewModel => "approve",
            _ => null,
        };
        // The last page is only recorded while a project is open, and only for the three project
        // pages.
        if (_openProject is not null && page is not null)
            _openProject.Database.SetState(StateLastPage, page);
    }

    private Velopack.UpdateInfo? _update;

    public static bool AutoTours { get; set; } = true;
}
