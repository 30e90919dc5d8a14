/*
 * View model for one open project page. It brings photos into the project from a card, picked
 * files, a picked folder or dropped paths, or catalogues images already in the Images folder, and
 * it runs a background preview pass whose progress it shows. Each ingest goes through BeginWork,
 * an awaited IngestService call on the thread pool, and then EndWork, which relists cards, raises
 * ImagesChanged and calls StartPreviews so that new images get previews. While IsBusy is set, the
 * ingest commands, Close and drops are refused. StopBackgroundWork cancels both the copy and the
 * preview pass.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using PelvaDex.Core.Ingest;
using PelvaDex.Core.Projects;
using PelvaDex.Core.Settings;
using PelvaDex.Core.Telemetry;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelvaDex.App.ViewModels;

public partial class ProjectViewModel : ViewModelBase
{
    private readonly MainWindowViewModel _main;
    private readonly Project _project;
    private readonly IngestService _ingest;
    /// <summary>
    /// Captured in the constructor; when it is null, OnUi runs actions inline on whatever thread
    /// reports.
    /// </summary>
    private readonly SynchronizationContext? _ui;
    /// <summary>
    /// Exists only while a copy runs: CopyAsync creates it and disposes and nulls it in its
    /// finally, and CancelIngest and StopBackgroundWork cancel it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private CancellationTokenSource? _previewCts;
    /// <summary>
    /// The whole RunPreviewsAsync loop, which StartPreviews checks to avoid a second concurrent
    /// pass.
    /// </summary>
    private Task? _previewTask;
    /// <summary>
    /// The single pass currently on the thread pool, which StopBackgroundWork waits for.
    /// </summary>
    private Task? _previewWorker;
    /// <summary>
    /// Set by StartPreviews when a pass is already running, and read by the loop after each pass.
    /// </summary>
    private bool _previewRerun;

    public ProjectViewModel(MainWindowViewModel main, Project project)
    {
        _main = main;
        _project = project;
        _ui = SynchronizationContext.Current;
        _ingest = new IngestService(project);
        Previews = new PreviewService(project);
        // The service may raise this off the UI thread, so it is re-raised through OnUi.
        Previews.PreviewReady += id => OnUi(() => PreviewReady?.Invoke(id));
        ImageCount = project.Database.GetImageCount();
        // HasProblems and HasCleanResult are derived from Problems, so every change to the
        // collection must re-notify them.
        Problems.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasProblems));
            OnPropertyChanged(nameof(HasCleanResult));
        };
        RefreshCards();
        // Preview work starts as soon as the page opens, so images already in the catalogue get
        // previews without any action.
        StartPreviews();
    }

    public Project Project => _project;
    public PreviewService Previews { get; }

    /// <summary>A new preview is ready, identified by its image id.</summary>
    public event Action<long>? PreviewReady;

    /// <summary>Fired when the images or their grouping change.</summary>
    public event Action? ImagesChanged;

    [ObservableProperty]
    public partial bool IsPreparing { get; set; }

    [ObservableProperty]
    public partial string? PreparingText { get; set; }

    [ObservableProperty]
    public partial double PreparingPercent { get; set; }

    /// <summary>True when the project has anything to cull. Drives whether the Cull tab is usable.</summary>
    public bool HasImages => ImageCount > 0;

    /// <summary>The background work still running; a completed task when there is none.</summary>
    public Task PreviewsCompletion => _previewTask ?? Task.CompletedTask;

    /// <summary>
    /// Starts the shared-preview pass if it isn't already running; a request made while it's running
    /// queues another pass (so a new import or card is never ignored). Idempotent.
    /// </summary>
    public void StartPreviews()
    {
        // Only an unfinished task blocks a new pass; a completed, cancelled or faulted one lets a
        // fresh loop start.
        if (_previewTask is { IsCompleted: false })
        {
            _previewRerun = true;
            return;
        }
        _previewCts = new CancellationTokenSource();
        _previewTask = RunPreviewsAsync(_previewCts.Token);
    }

    private async Task RunPreviewsAsync(CancellationToken ct)
    {
        IsPreparing = true;
        var started = Stopwatch.StartNew();
        // Immediate, not Progress<T>: each report is posted to the captured sync context straight away.
        var progress = new ImmediateProgress<PreviewProgress>(p => OnUi(() => OnPreviewProgress(p)));
        try
        {
            do
            {
                // The flag is cleared before each pass, so only requests made during that pass
                // cause another one. For example, two StartPreviews calls during one pass still
                // yield exactly one extra pass.
                _previewRerun = false;
                // If the token is already cancelled, the task is cancelled and awaiting it throws
                // OperationCanceledException, which is caught below.
                _previewWorker = Task.Run(() => Previews.RunAsync(progress, ct), ct);
                await _previewWorker;
            } while (_previewRerun && !ct.IsCancellationRequested);
            // The stopwatch starts before the loop, so the time includes every rerun; only runs of
            // ten seconds or more are recorded.
            if (started.Elapsed.TotalSeconds >= 10)
                Usage.Record("previews", new { count = ImageCount, seconds = Math.Round(started.Elapsed.TotalSeconds), cores = Environment.ProcessorCount });
        }
        catch (OperationCanceledException)
        {
            // Page left; previews resume when the folder is next open.
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // A locked database or a card yanked mid-import must not fling an exception onto the thread pool.
            PreparingText = "Preview building stopped: " + ex.Message;
        }
        finally
        {
            // Cleared on normal end, on cancellation and on the caught errors; other exception
            // types still propagate after this.
            IsPreparing = false;
        }
    }

    private void OnPreviewProgress(PreviewProgress p)
    {
        switch (p.Phase)
        {
            case PreviewPhase.Hints:
                PreparingText = $"Reading capture times · {p.Done:N0} of {p.Total:N0}";
                // The zero guard avoids dividing by zero; for example, 250 of 1000 gives 25.
                PreparingPercent = p.Total == 0 ? 0 : 100.0 * p.Done / p.Total;
                break;
            case PreviewPhase.Previews:
                // Refresh the grid as the preview phase starts, so the user sees images while the rest
                // of the pass runs.
                if (p.Done == 0)
                    ImagesChanged?.Invoke();
                // A zero total here means there is nothing to build, so the text is cleared and
                // the bar is shown full rather than empty.
                PreparingText = p.Total == 0 ? null : $"Building previews · {p.Done:N0} of {p.Total:N0}";
                PreparingPercent = p.Total == 0 ? 100 : 100.0 * p.Done / p.Total;
                break;
            case PreviewPhase.Faces:
                PreparingText = $"Checking faces · {p.Done:N0} of {p.Total:N0}";
                PreparingPercent = p.Total == 0 ? 0 : 100.0 * p.Done / p.Total;
                break;
            case PreviewPhase.Analysing:
                PreparingText = $"Comparing photos · {p.Done:N0} of {p.Total:N0}";
                PreparingPercent = p.Total == 0 ? 0 : 100.0 * p.Done / p.Total;
                break;
            case PreviewPhase.Grouping:
                PreparingText = "Grouping similar shots…";
                // This phase reports no counts, so the bar is simply shown full.
                PreparingPercent = 100;
                break;
            case PreviewPhase.Done:
                PreparingText = null;
                // The grid reloads only when grouping actually changed; PreparingPercent is left
                // as the last phase set it.
                if (p.GroupsChanged)
                    ImagesChanged?.Invoke();
                break;
        }
    }

    /// <summary>Called when the user leaves the project page: stop copying and building previews.</summary>
    public void StopBackgroundWork()
    {
        _cts?.Cancel();
        _previewCts?.Cancel();
        // Blocks the caller for up to five seconds so the worker can stop. A timeout just returns,
        // and a cancelled or faulted worker surfaces as AggregateException, which is swallowed.
        try { _previewWorker?.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { } // the worker winding down
    }

    private void OnUi(Action action)
    {
        // Post is asynchronous, so the action may run after OnUi has returned, in posting order on
        // that context.
        if (_ui is null) action(); else _ui.Post(_ => action(), null);
    }

    [RelayCommand]
    private void StartCulling() => _main.ShowCull();

    public void NotifyImagesChanged() => ImagesChanged?.Invoke();

    // ---- Header ----

    public string ShootName => _project.Info.ShootName;
    public string ProjectType => _project.Info.ProjectTypeName;
    /// <summary>
    /// Day, full month name and four-digit year, with month names from the current culture.
    /// </summary>
    public string ShootDate => _project.Info.ShootDate.ToString("d MMMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>The whole settings store.</summary>
    public AppSettings Settings => _main.Settings;

    public string RootFolder => _project.Paths.Root;
    public string ImagesFolder => _project.Paths.Images;
    public string CatalogFolder => _project.Paths.Catalog;

    // ---- Analysis summary ----

    public string SharpGreen => _project.Info.Thresholds.SharpGreenMin.ToString("0.00", CultureInfo.CurrentCulture);
    /// <summary>
    /// Two decimal places in the current culture, so the separator may be a comma.
    /// </summary>
    public string SharpAmber => _project.Info.Thresholds.SharpAmberMin.ToString("0.00", CultureInfo.CurrentCulture);
    public string MinFace => $"{_project.Info.Thresholds.MinFaceSizePx} px";
    /// <summary>
    /// The "0.#" format drops a trailing zero: 2.5 gives "2.5 s" and 3 gives "3 s".
    /// </summary>
    public string GroupGap => $"{_project.Info.Thresholds.GroupTimeGapSeconds:0.#} s";

    // ---- Images ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ImageCountText), nameof(HasImages))]
    public partial int ImageCount { get; set; }

    /// <summary>
    /// N0 adds group separators, so 1234 becomes "1,234 photos" in English cultures.
    /// </summary>
    public string ImageCountText => ImageCount == 1 ? "1 photo" : $"{ImageCount:N0} photos";

    // ---- Ingest ----

    public ObservableCollection<CardDrive> Cards { get; } = new();
    public ObservableCollection<string> Problems { get; } = new();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CopyFromCardCommand))]
    public partial CardDrive? SelectedCard { get; set; }

    public bool HasCards => Cards.Count > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(CopyFromCardCommand), nameof(ImagesReadyCommand), nameof(AddFilesCommand), nameof(AddFolderCommand), nameof(CloseCommand))]
    public partial bool IsBusy { get; set; }

    public bool IsIdle => !IsBusy;

    [ObservableProperty]
    public partial double ProgressPercent { get; set; }

    [ObservableProperty]
    public partial bool ProgressIndeterminate { get; set; }

    [ObservableProperty]
    public partial string? ProgressText { get; set; }

    [ObservableProperty]
    public partial string? ProgressFile { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCleanResult))]
    public partial string? ResultSummary { get; set; }

    public bool HasProblems => Problems.Count > 0;

    /// <summary>
    /// A clean result needs both a finished summary and an empty problem list.
    /// </summary>
    public bool HasCleanResult => ResultSummary is not null && !HasProblems;

    [RelayCommand]
    private void RefreshCards()
    {
        // The old selection is remembered by root path, because the relisted CardDrive objects are
        // new instances.
        string? previous = SelectedCard?.RootPath;
        Cards.Clear();
        foreach (var card in CardDrive.List())
            Cards.Add(card);
        // Preference order is the previous card, then the first with a DCIM folder, then any card;
        // the result is null when no cards are listed.
        SelectedCard = Cards.FirstOrDefault(c => c.RootPath == previous)
                       ?? Cards.FirstOrDefault(c => c.HasDcim)
                       ?? Cards.FirstOrDefault();
        OnPropertyChanged(nameof(HasCards));
    }

    private bool CanCopyFromCard => IsIdle && SelectedCard is not null;

    [RelayCommand(CanExecute = nameof(CanCopyFromCard))]
    private Task CopyFromCard() => CopyAsync([SelectedCard!.RootPath], $"card {SelectedCard.DisplayName}");

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task AddFiles()
    {
        var files = await _main.Dialogs.PickFilesAsync("Add photos to project", "Photos", ImagePatterns);
        // An empty pick copies nothing and skips BeginWork, so the previous result and problems
        // stay on screen.
        if (files.Count > 0)
            await CopyAsync(files, $"{files.Count} selected file(s)");
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task AddFolder()
    {
        var folder = await _main.Dialogs.PickFolderAsync("Add a folder of photos (includes subfolders)");
        // A cancelled folder picker returns null, and then nothing happens.
        if (folder is not null)
            await CopyAsync([folder], folder);
    }

    /// <summary>Folders and files dropped onto the page; descended and filtered like a card.</summary>
    public Task DropAsync(IReadOnlyList<string> paths)
        => IsBusy || paths.Count == 0 ? Task.CompletedTask : CopyAsync(paths, "dropped files");

    /// <summary>Images already in the Images folder — add them to the catalogue and move straight on.</summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ImagesReady()
    {
        BeginWork("Looking for images in the Images folder…");
        try
        {
            // The scan runs on the thread pool; the result properties are set after the await.
            var result = await Task.Run(_ingest.ScanImagesFolder);
            ImageCount = result.Total;
            ResultSummary = result.Added == 0
                ? $"No new images found. The project has {result.Total} image(s)."
                : $"Added {result.Added} image(s). The project now has {result.Total}.";
            // Paths the scan reports as missing are listed as problems; they do not change the
            // summary text.
            foreach (string missing in result.Missing)
                Problems.Add("Missing from Images folder: " + missing);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ResultSummary = "Couldn't read the Images folder.";
            Problems.Add(ex.Message);
        }
        finally
        {
            EndWork();
        }
    }

    [RelayCommand]
    private void CancelIngest() => _cts?.Cancel();

    private async Task CopyAsync(IReadOnlyList<string> sources, string description)
    {
        BeginWork("Copying from " + description + "…");
        _cts = new CancellationTokenSource();
        // Progress<T> captures the current synchronization context when it is constructed, so
        // OnProgress runs there and not on the copy thread.
        var progress = new Progress<IngestProgress>(OnProgress);

        try
        {
            var started = Stopwatch.StartNew();
            var result = await Task.Run(() => _ingest.CopyAsync(sources, progress, _cts.Token));
            ShowResult(result);
            Usage.Record("import", new { result.Copied, result.Duplicates, videos = result.SkippedVideos.Count, other = result.SkippedOther.Count, verify = result.HashMismatches.Count, errors = result.Errors.Count, result.Cancelled, seconds = Math.Round(started.Elapsed.TotalSeconds) });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The card was pulled, the disk filled up, or a file is locked: report it and keep the app.
            ResultSummary = "Copy failed.";
            Problems.Add(ex.Message);
        }
        finally
        {
            // The source is disposed and nulled before EndWork, so CancelIngest has nothing to
            // cancel once the copy is over.
            _cts.Dispose();
            _cts = null;
            // The count is reread from the database whatever the outcome, so it reflects files
            // added before a failure or cancellation.
            ImageCount = _project.Database.GetImageCount();
            EndWork();
        }
    }

    private void OnProgress(IngestProgress p)
    {
        // The bar is indeterminate while scanning or when the byte total is unknown (zero).
        ProgressIndeterminate = p.Phase == IngestPhase.Scanning || p.BytesTotal == 0;
        ProgressPercent = p.BytesTotal == 0 ? 0 : 100.0 * p.BytesDone / p.BytesTotal;

        // FilesDone + 1 shows the file being worked on, capped at the total: 4 done of 10 shows "5
        // of 10", and 10 done of 10 stays "10 of 10".
        ProgressText = p.Phase switch
        {
            IngestPhase.Scanning => "Finding photos…",
            IngestPhase.Adding => "Adding to project…",
            _ => $"{p.Phase} {Math.Min(p.FilesDone + 1, p.FilesTotal)} of {p.FilesTotal} · {IngestService.FormatBytes(p.BytesDone)} of {IngestService.FormatBytes(p.BytesTotal)}",
        };
        // Only the file name is shown, not its full path.
        ProgressFile = p.CurrentFile is null ? null : Path.GetFileName(p.CurrentFile);
    }

    private void ShowResult(IngestResult result)
    {
        // The copied count always comes first, and each other part appears only when it is
        // non-zero. For example, 12 copied with 3 duplicates gives "Copied 12 photo(s) · 3 already
        // in the project."
        var parts = new List<string> { $"Copied {result.Copied} photo(s)" };
        if (result.Duplicates > 0) parts.Add($"{result.Duplicates} already in the project");
        if (result.SkippedVideos.Count > 0) parts.Add($"{result.SkippedVideos.Count} video(s) skipped");
        if (result.SkippedOther.Count > 0) parts.Add($"{result.SkippedOther.Count} other file(s) skipped");
        if (result.HashMismatches.Count > 0) parts.Add($"{result.HashMismatches.Count} failed verification");
        if (result.Errors.Count > 0) parts.Add($"{result.Errors.Count} error(s)");

        ResultSummary = (result.Cancelled ? "Cancelled. " : "") + string.Join(" · ", parts) + ".";

        // Verification failures are listed before general errors, each with its path and message.
        foreach (var issue in result.HashMismatches)
            Problems.Add($"Verification failed: {issue.Path} — {issue.Message}");
        foreach (var issue in result.Errors)
            Problems.Add($"{issue.Path} — {issue.Message}");
        OnPropertyChanged(nameof(HasProblems));
    }

    private void BeginWork(string text)
    {
        IsBusy = true;
        ProgressIndeterminate = true;
        ProgressPercent = 0;
        ProgressText = text;
        ProgressFile = null;
        ResultSummary = null;
        // Problems from the previous run are cleared so each result stands alone.
        Problems.Clear();
        OnPropertyChanged(nameof(HasProblems));
    }

    private void EndWork()
    {
        IsBusy = false;
        ProgressText = null;
        ProgressFile = null;
        OnPropertyChanged(nameof(HasProblems));
        // After every ingest, success or failure, cards are relisted, the grid is told to reload
        // and a preview pass is started or queued.
        RefreshCards();
        ImagesChanged?.Invoke();
        StartPreviews();
    }

    [RelayCommand]
    private void OpenFolder(string? path) => Core.Platform.DesktopShell.OpenFolder(path);

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private void Close() => _main.ShowHome();

    /// <summary>
    /// Glob patterns passed to the file picker for Add Files.
    /// </summary>
    private static readonly string[] ImagePatterns =
    [
        "*.cr3", "*.cr2", "*.raf", "*.nef", "*.arw", "*.dng", "*.orf", "*.rw2",
        "*.jpg", "*.jpeg", "*.heic", "*.heif", "*.hif", "*.tif", "*.tiff",
    ];
}
