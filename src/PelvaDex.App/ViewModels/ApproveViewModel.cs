using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaDex.App.Services;
using PelvaDex.Core.Approval;
using PelvaDex.Core.Diagnostics;
using PelvaDex.Core.Platform;
using PelvaDex.Core.Projects;
using PelvaDex.Core.Settings;

namespace PelvaDex.App.ViewModels;

/// <summary>
/// The Approve page: what approving will do, the approval itself (behind the licence), the questions
/// it may ask first (groups with no pick, whether similar shots go too), undoing it, and the next
/// steps in Lightroom Classic or ClearGrade.
/// </summary>
public partial class ApproveViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    private readonly ProjectViewModel _projectPage;
    private readonly Project _project;
    private readonly ApprovalService _approval;
    private readonly LightroomPluginInstaller _plugin = new();
    /// <summary>
    /// Empty until Refresh reads the photos.
    /// </summary>
    private IReadOnlyList<CullImage> _unpicked = [];

    public ApproveViewModel(MainWindowViewModel main, ProjectViewModel projectPage)
    {
        _main = main;
        _projectPage = projectPage;
        _project = projectPage.Project;
        _approval = new ApprovalService(_project);
        Lightroom = new LightroomClassic(main.Settings.LightroomExePath);
        // Starts ticked only when Lightroom Classic is found; the person can still change the tick
        // box.
        OpenLightroomWhenDone = Lightroom.IsAvailable;
        OpenClearGradeWhenDone = true;
        // A saved choice of null means ask each time. That shows here as unticked, and Approve
        // asks instead.
        SendSimilar = main.Settings.SendSimilarToLightroom == true;
        Refresh();
    }

    public LightroomClassic Lightroom { get; }

    /// <summary>
    /// Read from Settings on every use, so a change there shows the next time these are read.
    /// </summary>
    private PicksTarget Target => _main.Settings.OpenPicksIn;
    public bool UsesLightroom => Target == PicksTarget.Lightroom;
    public bool UsesClearGrade => Target == PicksTarget.ClearGrade;

    // ---- What approving will do ----

    [ObservableProperty] public partial int PickCount { get; private set; }
    [ObservableProperty] public partial int SimilarCount { get; private set; }
    [ObservableProperty] public partial int RejectCount { get; private set; }
    private int _uncoloured;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Headline), nameof(ApprovedStatus))]
    public partial bool IsApproved { get; private set; }

    public string Headline => IsApproved ? $"{_project.Info.ShootName} is approved" : $"Approve {_project.Info.ShootName}";

    public string Summary =>
        $"Approve moves the rejects to {AppPlatform.RejectsFolder} and saves the list of picks" + Target switch
        {
            PicksTarget.Lightroom => ", ready for Lightroom Classic.",
            PicksTarget.ClearGrade => ", ready for ClearGrade.",
            _ => ".",
        } + " Nothing is deleted, and Undo approval puts every photo back.";

    public string ApprovedStatus => _approval.ApprovedAt is { } at ? $"Approved {at.LocalDateTime:d MMMM yyyy 'at' HH:mm}." : "";

    public string CountsNote => _uncoloured == 1
        ? "1 photo has no colour: it stays in the Images folder and isn't in the list of picks."
        : $"{_uncoloured:N0} photos have no colour: they stay in the Images folder and aren't in the list of picks.";

    public bool HasCountsNote => _uncoloured > 0;

    public string WarningText => _unpicked.Count == 1 ? "1 group has no pick yet." : $"{_unpicked.Count:N0} groups have no pick yet.";

    public bool HasWarning => _unpicked.Count > 0;

    // ---- Lightroom catalog ----

    public string CatalogPath => _approval.CatalogPath;

    /// <summary>
    /// An empty path counts as no template, without asking the file system.
    /// </summary>
    private bool HasTemplate => _main.Settings.TemplateCatalogPath != "" && File.Exists(_main.Settings.TemplateCatalogPath);

    public string CatalogDescription => HasTemplate
        ? "A copy of your template catalog, named after the shoot. Approve makes it when it isn't there yet; anything you do in it is kept."
        : "No template catalog is set. Choose one in Settings and Approve copies it here for this shoot.";

    public bool ShowSettingsButton => !HasTemplate;

    /// <summary>
    /// False until the shoot's catalog file exists, even when Lightroom Classic is found.
    /// </summary>
    public bool CanOpenLightroom => Lightroom.IsAvailable && File.Exists(CatalogPath);

    [RelayCommand]
    private void OpenCatalogFolder() => DesktopShell.OpenFolder(_project.Paths.Catalog);

    [RelayCommand]
    private void OpenSettings() => _main.ShowSettings();

    [RelayCommand]
    private void OpenRejectsFolder() => DesktopShell.OpenFolder(_project.Paths.Rejects);

    // ---- Licence ----

    public bool NeedsActivation => !_main.IsLicensed;

    [RelayCommand]
    private void Activate() => _main.ShowLicense();

    // ---- Approving ----

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ApproveCommand), nameof(UndoApprovalCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty] public partial double Progress { get; private set; }

    [ObservableProperty] public partial bool OpenLightroomWhenDone { get; set; }
    [ObservableProperty] public partial bool OpenClearGradeWhenDone { get; set; }

    /// <summary>Whether similar shots go with the picks; the saved choice, changed here for every project.</summary>
    [ObservableProperty] public partial bool SendSimilar { get; set; }

    partial void OnSendSimilarChanged(bool value)
    {
        // Saves only when a choice is already saved and differs. While Settings says ask each
        // time, the tick box is hidden. AnswerSimilar saves first, so its setting of SendSimilar
        // saves nothing twice.
        if (_main.Settings.SendSimilarToLightroom is { } saved && saved != value)
            _main.SaveSettings(_main.Settings with { SendSimilarToLightroom = value });
    }

    /// <summary>The tick box shows once there is a saved choice; until then Approve asks.</summary>
    public bool ShowSendSimilarOption => SimilarCount > 0 && _main.Settings.SendSimilarToLightroom is not null;

    [ObservableProperty] public partial string? SuccessMessage { get; private set; }
    [ObservableProperty] public partial string? ErrorMessage { get; private set; }

    private bool CanApprove => !IsBusy && !NeedsActivation;

    [RelayCommand(CanExecute = nameof(CanApprove))]
    private Task Approve()
    {
        if (NeedsActivation) return Task.CompletedTask; // the Activate banner stands instead
        SuccessMessage = ErrorMessage = null;
        // Groups with no pick stop here until the person answers: ApproveAnyway carries on, and
        // CancelApprove drops it.
        if (_unpicked.Count > 0)
        {
            ShowUnpickedWarning = true;
            return Task.CompletedTask;
        }
        return AskOrApproveAsync();
    }

    // ---- Groups with no pick ----

    [ObservableProperty] public partial bool ShowUnpickedWarning { get; private set; }

    public string UnpickedTitle => _unpicked.Count == 1 ? "1 group has no pick" : $"{_unpicked.Count:N0} groups have no pick";

    public string UnpickedDetail =>
        "Nothing from them is in the list of picks. Review them in Cull, or approve anyway: their photos stay in the Images folder (rejects still move).";

    [RelayCommand]
    private void CancelApprove() => ShowUnpickedWarning = false;

    [RelayCommand]
    private void ReviewUnpicked()
    {
        ShowUnpickedWarning = false;
        // Opens Cull with every colour shown, on the first photo of the unpicked list. With that
        // list empty, no photo is chosen.
        ShowInCull(picksOnly: false, _unpicked.FirstOrDefault()?.Id);
    }

    [RelayCommand]
    private Task ApproveAnyway()
    {
        ShowUnpickedWarning = false;
        return AskOrApproveAsync();
    }

    [RelayCommand]
    private void ReviewPicks() => ShowInCull(picksOnly: true, null);

    /// <summary>Opens Cull with only the picks shown, or with everything and on the given photo.</summary>
    private void ShowInCull(bool picksOnly, long? id)
    {
        _main.ShowCull();
        // ShowCull may leave another page current; then nothing more is done.
        if (_main.CurrentPage is not CullViewModel cull) return;
        cull.ShowPicks = picksOnly;
        // A null id matches no photo, so Cull keeps its current one.
        if (cull.Items.FirstOrDefault(i => i.Id == id) is { } item)
            cull.SelectCommand.Execute(item);
    }

    // ---- Similar shots ----

    [ObservableProperty] public partial bool ShowSimilarPrompt { get; private set; }

    [ObservableProperty] public partial bool RememberSimilarChoice { get; set; }

    public string SimilarPromptTitle => SimilarCount == 1 ? "Send the similar shot too?" : $"Send the {SimilarCount:N0} similar shots too?";

    [RelayCommand]
    private void CancelSimilarPrompt() => ShowSimilarPrompt = false;

    [RelayCommand]
    private Task AnswerSimilar(bool send)
    {
        ShowSimilarPrompt = false;
        if (RememberSimilarChoice)
        {
            _main.SaveSettings(_main.Settings with { SendSimilarToLightroom = send });
            // Set after saving, so OnSendSimilarChanged finds the saved choice equal and saves
            // nothing more.
            SendSimilar = send;
            // This depends on Settings, which raises nothing here.
            OnPropertyChanged(nameof(ShowSendSimilarOption));
        }
        // The answer applies to this approval even when it isn't remembered.
        return ApproveNowAsync(send);
    }

    /// <summary>Asks about the similar shots when Settings says to ask each time, else approves.</summary>
    private Task AskOrApproveAsync()
    {
        // No saved choice means ask each time; with no similar shots there is nothing to ask.
        if (SimilarCount > 0 && _main.Settings.SendSimilarToLightroom is null)
        {
            ShowSimilarPrompt = true;
            return Task.CompletedTask;
        }
        return ApproveNowAsync(SimilarCount > 0 && SendSimilar);
    }

    private async Task ApproveNowAsync(bool includeSimilar)
    {
        if (!CanApprove) return; // the licence is checked again at the last step, whatever led here
        IsBusy = true;
        Progress = 0;
        SuccessMessage = ErrorMessage = null;
        // Read once before the background run, so a Settings change during approval doesn't reach
        // it.
        var settings = _main.Settings;
        try
        {
            // Made on the UI thread, so each report sets Progress back on that thread.
            var progress = new Progress<double>(p => Progress = p);
            var result = await Task.Run(() => _approval.Approve(includeSimilar, settings.TemplateCatalogPath, settings.OpenPicksIn, progress));
            var opened = "";
            // Each check short-circuits, so Lightroom.Open is tried only when the rest hold, and
            // the note is added only when it started.
            if (UsesLightroom && OpenLightroomWhenDone && CanOpenLightroom && Lightroom.Open(CatalogPath))
                opened = " Lightroom Classic is opening the catalog.";
            else if (UsesClearGrade && OpenClearGradeWhenDone && ClearGrade.OpenImport(_project.Paths.Root))
                opened = " ClearGrade is opening its import.";
            SuccessMessage = $"Approved. {Photos(result.RejectsMoved)} moved to {AppPlatform.RejectsFolder}; "
                + $"{Photos(result.Sent)} in the list of picks." + (result.CatalogCopied ? " The catalog is in the Catalog folder." : "") + opened;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ProjectException)
        {
            // Only file, access and project errors become a message; anything else is not caught
            // here.
            AppLog.Warn("Approval stopped", ex);
            ErrorMessage = $"Approval stopped: {ex.Message} Photos already moved stay known to the project; put that right and Approve again to finish.";
        }
        finally
        {
            IsBusy = false;
            // Runs after a failure too: some photos may already have moved, so the counts and
            // paths are read again.
            Refresh();
            _projectPage.NotifyImagesChanged(); // the photos' paths changed
        }
    }

    /// <summary>
    /// Undo needs no licence, only that nothing is running.
    /// </summary>
    private bool CanUndo => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private async Task UndoApproval()
    {
        IsBusy = true;
        Progress = 0;
        SuccessMessage = ErrorMessage = null;
        try
        {
            var progress = new Progress<double>(p => Progress = p);
            var moved = await Task.Run(() => _approval.Undo(progress));
            SuccessMessage = $"Approval undone: {Photos(moved)} moved back to the Images folder. Your colours are kept.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Undo approval stopped", ex);
            ErrorMessage = $"Undo stopped: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
            Refresh();
            _projectPage.NotifyImagesChanged(); // the photos' paths changed
        }
    }

    /// <summary>
    /// Photos(1) gives "1 photo", and Photos(1234) gives "1,234 photos" with the current culture's
    /// separator.
    /// </summary>
    private static string Photos(int n) => n == 1 ? "1 photo" : $"{n:N0} photos";

    // ---- Then in ClearGrade or Lightroom ----

    [RelayCommand]
    private void OpenInClearGrade()
    {
        if (!ClearGrade.OpenImport(_project.Paths.Root))
            ErrorMessage = $"ClearGrade wasn't found on {AppPlatform.ThisComputer}.";
    }

    [RelayCommand]
    private void OpenLightroom()
    {
        if (!Lightroom.Open(CatalogPath))
            ErrorMessage = "Lightroom Classic couldn't be started. The log says why (Open log folder on the Home page).";
    }

    public bool IsPluginInstalled => _plugin.IsInstalledAndCurrent;

    public string PluginStatusText => IsPluginInstalled
        ? "Installed. Lightroom Classic loads it the next time it starts."
        : $"Adds Import PelvaDex Picks to Lightroom's Plug-in Extras menus. It goes in {_plugin.ModulesFolder}.";

    [RelayCommand]
    private void InstallPlugin()
    {
        try
        {
            _plugin.Install();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Lightroom plug-in: couldn't install it", ex);
            ErrorMessage = $"The plug-in couldn't be installed: {ex.Message}";
        }
        // Raised whether or not the install worked, so the status shows what is there now.
        OnPropertyChanged(nameof(IsPluginInstalled));
        OnPropertyChanged(nameof(PluginStatusText));
    }

    /// <summary>Reads the counts and the approval afresh, after it or its undo changed the photos.</summary>
    private void Refresh()
    {
        var images = _project.Database.GetCullImages();
        PickCount = images.Count(i => i.Status == CullStatus.Pick);
        SimilarCount = images.Count(i => i.Status == CullStatus.Similar);
        RejectCount = images.Count(i => i.Status == CullStatus.Reject);
        _uncoloured = images.Count(i => i.Status == CullStatus.None);
        _unpicked = ApprovalService.UnpickedGroups(images);
        IsApproved = _approval.IsApproved;
        // These read fields, not observable properties, so each one is raised by hand.
        foreach (var name in new[]
                 {
                     nameof(ApprovedStatus), nameof(CountsNote), nameof(HasCountsNote), nameof(WarningText), nameof(HasWarning),
                     nameof(UnpickedTitle), nameof(SimilarPromptTitle), nameof(ShowSendSimilarOption), nameof(CanOpenLightroom),
                 })
            OnPropertyChanged(name);
    }
}
