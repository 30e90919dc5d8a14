using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaDex.App.Services;
using PelvaDex.App.Theme;
using PelvaDex.Core.Approval;
using PelvaDex.Core.Culling;
using PelvaDex.Core.Settings;

namespace PelvaDex.App.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Owning view model; supplies the saved settings, dialogs, update check and navigation back.
    /// </summary>
    private readonly MainWindowViewModel _main;
    private readonly PicksTarget[] _targets;

    /// <summary>
    /// Copies the saved settings into editable fields. Nothing is written back until Save, except
    /// the accent, which is applied as soon as it's set.
    /// </summary>
    public SettingsViewModel(MainWindowViewModel main)
    {
        _main = main;
        AppSettings s = main.Settings;
        BaseFolder = s.BaseFolder;
        FolderNamePattern = s.FolderNamePattern;
        TemplateCatalogPath = s.TemplateCatalogPath;
        LightroomExePath = s.LightroomExePath;
        // Maps the nullable setting onto an index into SimilarChoices: null → 0 "Ask each time",
        // true → 1, false → 2. Save reverses this, so the list order and both switches must change
        // together.
        SimilarChoice = s.SendSimilarToLightroom switch { true => 1, false => 2, _ => 0 };
        // ClearGrade is offered when it's installed, or kept off the Mac
        // when it's already the saved choice.
        _targets = ClearGrade.IsInstalled || !AppPlatform.IsMac && s.OpenPicksIn == PicksTarget.ClearGrade
            ? [PicksTarget.Lightroom, PicksTarget.ClearGrade, PicksTarget.Nothing]
            : [PicksTarget.Lightroom, PicksTarget.Nothing];
        // Built in the same order as _targets, so OpenPicksChoice is an index into _targets.
        OpenPicksChoices = _targets.Select(t => t switch
        {
            PicksTarget.Lightroom => "Lightroom Classic",
            PicksTarget.ClearGrade => ClearGrade.IsInstalled
                ? "ClearGrade"
                : $"ClearGrade (not found on {AppPlatform.ThisComputer})",
            _ => "Nothing (just move the rejects)",
        }).ToList();
        // IndexOf gives -1 when the saved target isn't offered, such as ClearGrade dropped from
        // the list. The selection then falls back to 0, Lightroom.
        OpenPicksChoice = Math.Max(0, Array.IndexOf(_targets, s.OpenPicksIn));
        // Assigning this runs OnSelectedAccentChanged, so the saved accent is applied again on
        // opening.
        SelectedAccent = AccentPalette.Find(s.AccentColor);
        AdvanceAfterMark = s.AdvanceAfterMark;
        LearnFromChoices = s.LearnFromChoices;
        // Read from the main view model rather than from s.
        ShareUsage = main.ShareUsage;
        // Sets LearnedText, which also refreshes whether ForgetLearning can run.
        RefreshLearned();
        InferenceDevice = s.InferenceDevice;
        ProjectTypes = new ObservableCollection<ProjectTypeEditorViewModel>(
            s.ProjectTypes.Select(t => new ProjectTypeEditorViewModel(t)));
        // Null when there are no project types.
        SelectedType = ProjectTypes.FirstOrDefault();
        // The generated setter only runs the change hook when the value differs from the field. A
        // null saved pattern would leave the preview unset without this call.
        UpdatePatternExample();
    }

    public ObservableCollection<ProjectTypeEditorViewModel> ProjectTypes { get; }

    [ObservableProperty]
    private string _baseFolder;

    [ObservableProperty]
    private string _folderNamePattern;

    [ObservableProperty]
    private string _patternExample = "";

    [ObservableProperty]
    private string _templateCatalogPath;

    [ObservableProperty]
    private string _lightroomExePath;

    [ObservableProperty]
    private int _similarChoice;

    public IReadOnlyList<string> OpenPicksChoices { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLightroomTarget))]
    private int _openPicksChoice;

    /// <summary>Whether the open-the-picks setting points at Lightroom Classic.</summary>
    public bool IsLightroomTarget => _targets[Math.Clamp(OpenPicksChoice, 0, _targets.Length - 1)]
        == PicksTarget.Lightroom;

    [ObservableProperty]
    private bool _advanceAfterMark;

    [ObservableProperty]
    private bool _learnFromChoices;

    [ObservableProperty]
    private bool _shareUsage;

    /// <summary>A tester licence keeps this on, since sharing is a condition of testing.</summary>
    public bool UsageLocked => _main.UsageLocked;

    public string UsageNote => UsageLocked
        ? "This is a tester licence: sharing usage statistics is a condition of testing, so it stays on."
        : "Counts only: photos, groups, how many of the auto cull's picks you kept or changed, time spent " +
          "and the features you use. Never your photos, faces, names, file or folder names. Switching it " +
          "off deletes anything not yet sent.";

    [RelayCommand]
    private void OpenPrivacy() => MainWindowViewModel.OpenWebPage("https://vendor.example/pelvadex/privacy");

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ForgetLearningCommand))]
    private string _learnedText = "";

    /// <summary>
    /// Re-queried each time the command's CanExecute is asked. That only happens when LearnedText
    /// changes.
    /// </summary>
    private bool HasLearned => Learning.Summaries().Count > 0;

    private void RefreshLearned()
    {
        // One line per project type, for example "Wedding: 1 group from 1,234 shoots · in use". N0
        // adds thousands separators, and a count of exactly 1 drops the plural "s".
        var parts = Learning.Summaries()
            .Select(s => $"{s.ProjectType}: {s.Groups:N0} group{(s.Groups == 1 ? "" : "s")} "
                       + $"from {s.Shoots:N0} shoot{(s.Shoots == 1 ? "" : "s")}"
                       + (s.InUse ? " · in use" : $" · starts after {Learning.MinGroups}"))
            .ToList();
        LearnedText = parts.Count == 0
            ? "Nothing learned yet. It starts with the next shoot you approve."
            : string.Join(Environment.NewLine, parts);
    }

    [RelayCommand(CanExecute = nameof(HasLearned))]
    private void ForgetLearning()
    {
        // RefreshLearned afterwards changes LearnedText, which greys the command out once nothing
        // is left.
        Learning.Forget();
        RefreshLearned();
    }

    public static IReadOnlyList<AccentChoice> AccentChoices => AccentPalette.Choices;

    /// <summary>Applied as soon as it's picked, so the colour can be seen
    /// before the settings are saved.</summary>
    [ObservableProperty]
    private AccentChoice _selectedAccent = null!;

    /// <summary>
    /// A live preview only; the stored value is decided in Save.
    /// </summary>
    partial void OnSelectedAccentChanged(AccentChoice value) => AccentPalette.Apply(value.Hex);

    public string VersionText => $"PelvaDex {_main.Version}";

    /// <summary>The full licence terms, with the date they were last revised -
    /// linked rather than pasted, so it's one document to keep up to date.</summary>
    public static string AgreementText => $"Licence agreement, updated {MainWindowViewModel.AgreementUpdated}";

    [RelayCommand]
    private void OpenAgreement() => MainWindowViewModel.OpenAgreementPage();

    /// <summary>The support address, shown here too so someone who can't
    /// browse can still write in.</summary>
    public static string SupportEmail => "support@help.vendor.example";

    [RelayCommand]
    private void GetHelp() => MainWindowViewModel.OpenHelpPage();

    [RelayCommand]
    private void OpenLogFolder() => _main.OpenLogFolder();

    /// <summary>One line reported back once the check finishes - so a click
    /// that lands on "you're on the latest version" doesn't look like nothing
    /// happened, and the spinner stops by itself.</summary>
    [ObservableProperty]
    private string? _updateStatus;

    [ObservableProperty]
    private bool _isCheckingUpdates;

    [RelayCommand]
    private async Task CheckForUpdates()
    {
        // The status line shows "Checking…" while the await runs, then the one-line result
        // replaces it.
        IsCheckingUpdates = true;
        UpdateStatus = "Checking…";
        UpdateStatus = await _main.CheckForUpdatesAsync();
        IsCheckingUpdates = false;
    }

    /// <summary>
    /// Order is fixed by the index mapping in the constructor and in Save.
    /// </summary>
    public static IReadOnlyList<string> SimilarChoices { get; } =
        ["Ask each time", "Send with a blue label", "Picks only"];

    [ObservableProperty]
    private InferenceDevice _inferenceDevice;

    /// <summary>
    /// Every enum value, in declaration order.
    /// </summary>
    public static IReadOnlyList<InferenceDevice> InferenceDevices { get; } =
        Enum.GetValues<InferenceDevice>();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveTypeCommand), nameof(MoveTypeUpCommand), nameof(MoveTypeDownCommand))]
    private ProjectTypeEditorViewModel? _selectedType;

    [ObservableProperty]
    private string _errorMessage = "";

    partial void OnFolderNamePatternChanged(string value) => UpdatePatternExample();

    /// <summary>
    /// Shows "(empty)" rather than a blank line when the pattern produces nothing. The date is
    /// today's, so the preview changes day to day.
    /// </summary>
    private void UpdatePatternExample()
    {
        // Using the actual formatter keeps the preview in lockstep with what
        // real shoots will be named, rather than a second implementation here.
        string result = FolderNameFormatter.Format(
            FolderNamePattern ?? "", "Smith Wedding", "Wedding",
            DateOnly.FromDateTime(DateTime.Today));
        PatternExample = result.Length == 0 ? "(empty)" : $"Example: {result}";
    }

    [RelayCommand]
    private async Task BrowseBaseFolder()
    {
        // Null means the dialog was cancelled; the current folder is kept.
        string? folder = await _main.Dialogs.PickFolderAsync("Choose base folder for projects", BaseFolder);
        if (folder is not null)
        {
            BaseFolder = folder;
        }
    }

    [RelayCommand]
    private async Task BrowseTemplateCatalog()
    {
        // Seed from the catalog already chosen, so the dialog opens where
        // the last one was picked from instead of Documents.
        string? folder = string.IsNullOrWhiteSpace(TemplateCatalogPath)
            ? null
            : Path.GetDirectoryName(TemplateCatalogPath);
        string? file = await _main.Dialogs.PickFileAsync(
            "Choose blank Lightroom catalog", "Lightroom catalog", ["*.lrcat"], folder);
        if (file is not null)
        {
            TemplateCatalogPath = file;
        }
    }

    [RelayCommand]
    private async Task BrowseLightroom()
    {
        // On the Mac the picked item is the bundle, not an executable inside it.
        if (AppPlatform.IsMac)
        {
            // On the Mac Lightroom is an .app bundle, picked as a whole.
            string? seed = string.IsNullOrWhiteSpace(LightroomExePath)
                ? "/Applications"
                : Path.GetDirectoryName(LightroomExePath.TrimEnd('/'));
            string? bundle = await _main.Dialogs.PickFileAsync(
                "Find Adobe Lightroom Classic", "Lightroom Classic", ["*.app"], seed);
            if (bundle is not null)
            {
                // Stored without a trailing '/', so the seed above finds the parent folder next
                // time.
                LightroomExePath = bundle.TrimEnd('/');
            }
            return;
        }

        // Elsewhere, the dialog opens in Program Files the first time.
        string? folder = string.IsNullOrWhiteSpace(LightroomExePath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
            : Path.GetDirectoryName(LightroomExePath);
        string? file = await _main.Dialogs.PickFileAsync(
            "Find Lightroom.exe", "Lightroom Classic",
            ["Lightroom.exe", "*.exe"], folder);
        if (file is not null)
        {
            LightroomExePath = file;
        }
    }

    /// <summary>
    /// Setting the property also refreshes the preview through OnFolderNamePatternChanged.
    /// </summary>
    [RelayCommand]
    private void ResetPattern() => FolderNamePattern = "<yyyy-MM-dd> <Shoot Name>";

    [RelayCommand]
    private void AddType()
    {
        string name = "New type";
        // Tries "New type", then "New type 2", "New type 3" and so on. The check ignores case, so
        // "new TYPE" also counts as taken.
        for (int n = 2; ProjectTypes.Any(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); n++)
        {
            name = $"New type {n}";
        }

        var type = new ProjectTypeEditorViewModel(new ProjectType { Name = name });
        ProjectTypes.Add(type);
        SelectedType = type;
    }

    /// <summary>
    /// At least one project type must always remain.
    /// </summary>
    private bool CanRemoveType => SelectedType is not null && ProjectTypes.Count > 1;

    [RelayCommand(CanExecute = nameof(CanRemoveType))]
    private void RemoveType()
    {
        if (SelectedType is null)
        {
            return;
        }

        // Select the one that slides into the removed one's place, so a run
        // of deletes works without reselecting anything.
        int index = ProjectTypes.IndexOf(SelectedType);
        ProjectTypes.RemoveAt(index);
        // Removing the last item selects the new last one. With three types, removing index 2
        // selects index 1. CanRemoveType guarantees at least one item is left to select.
        SelectedType = ProjectTypes[Math.Min(index, ProjectTypes.Count - 1)];
        // CanRemoveType also depends on Count, which the attribute on SelectedType doesn't track.
        RemoveTypeCommand.NotifyCanExecuteChanged();
    }

    // Position in the collection is the only source of truth for both
    // commands, so the canonical set can't drift out of sync here.
    private bool CanMoveUp => SelectedType is not null && ProjectTypes.IndexOf(SelectedType) > 0;
    private bool CanMoveDown => SelectedType is not null && ProjectTypes.IndexOf(SelectedType) < ProjectTypes.Count - 1;

    [RelayCommand(CanExecute = nameof(CanMoveUp))]
    private void MoveTypeUp() => Move(-1);

    [RelayCommand(CanExecute = nameof(CanMoveDown))]
    private void MoveTypeDown() => Move(1);

    /// <summary>
    /// delta is -1 or +1. CanMoveUp and CanMoveDown keep index + delta inside the collection.
    /// </summary>
    private void Move(int delta)
    {
        ProjectTypeEditorViewModel? type = SelectedType;
        if (type is null)
        {
            return;
        }

        int index = ProjectTypes.IndexOf(type);
        ProjectTypes.Move(index, index + delta);
        // The item at an end doesn't change under Move, so the buttons
        // wouldn't notice the set changed without a nudge.
        SelectedType = type;
        MoveTypeUpCommand.NotifyCanExecuteChanged();
        MoveTypeDownCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void Save()
    {
        // `with` copies the current settings, so fields this screen doesn't edit are kept as they
        // are.
        AppSettings candidate = _main.Settings with
        {
            BaseFolder = BaseFolder.Trim(),
            FolderNamePattern = FolderNamePattern.Trim(),
            TemplateCatalogPath = TemplateCatalogPath.Trim(),
            LightroomExePath = LightroomExePath.Trim(),
            SendSimilarToLightroom = SimilarChoice switch { 1 => true, 2 => false, _ => null },
            OpenPicksIn = _targets[Math.Clamp(OpenPicksChoice, 0, _targets.Length - 1)],
            InferenceDevice = InferenceDevice,
            AccentColor = SelectedAccent.Hex == AccentPalette.DefaultHex ? null : SelectedAccent.Hex,
            AdvanceAfterMark = AdvanceAfterMark,
            LearnFromChoices = LearnFromChoices,
            // The tester licence's agreement makes sharing this a condition of
            // testing, so its locked value is put straight back rather than
            // trusting whatever the switch was left showing.
            ShareUsage = UsageLocked ? _main.Settings.ShareUsage : ShareUsage,
            ProjectTypes = ProjectTypes.Select(t => t.ToModel()).ToList(),
        };

        // Every problem is gathered before any is shown, so the user sees them all at once.
        List<string> problems = candidate.Validate().ToList();
        // An empty base folder skips the existence check; only Validate judges it.
        if (candidate.BaseFolder != "" && !Directory.Exists(candidate.BaseFolder))
        {
            problems.Add($"The base folder \"{candidate.BaseFolder}\" doesn't exist.");
        }
        // Not required, but a path that doesn't resolve will just quietly
        // fail to open later, which is worse than saying so now.
        if (candidate.TemplateCatalogPath != "" && !File.Exists(candidate.TemplateCatalogPath))
        {
            problems.Add($"The template catalog \"{candidate.TemplateCatalogPath}\" doesn't exist.");
        }
        if (candidate.LightroomExePath != "" && !new LightroomClassic(candidate.LightroomExePath).IsAvailable)
        {
            problems.Add($"Lightroom wasn't found at \"{candidate.LightroomExePath}\".");
        }

        // Nothing is saved and the screen stays open with the messages.
        if (problems.Count > 0)
        {
            ErrorMessage = string.Join(Environment.NewLine, problems);
            return;
        }

        // Only file and permission errors are reported here; any other exception propagates.
        try
        {
            _main.SaveSettings(candidate);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorMessage = $"Couldn't save settings: {ex.Message}";
            return;
        }

        // Leaves the screen only after a successful save.
        _main.GoBack();
    }

    [RelayCommand]
    private void Cancel() => _main.GoBack();
}
