using System.Globalization;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaDex.Core.Diagnostics;
using PelvaDex.Core.Platform;
using PelvaDex.Core.Projects;

namespace PelvaDex.Core.Telemetry;

/// <summary>One usage event, as kept on disk and as sent.</summary>
public sealed record UsageEvent(string Type, DateTimeOffset At, JsonElement Data);

/// <summary>
/// Anonymous usage statistics, kept locally as one file per event and sent in batches
/// while usage statistics are enabled.
/// </summary>
public static class Usage
{
    /// <summary>Where usage statistics are sent.</summary>
    public const string Endpoint = "https://telemetry.example/api/pelvadex/telemetry";

    /// <summary>
    /// Sent as "schema" in every batch body, beside the install and the events.
    /// </summary>
    private const int Schema = 1;

    /// <summary>Whether anything is recorded or sent; the shell decides.</summary>
    public static bool Enabled { get; set; }

    /// <summary>What identifies the install (key, app version, OS, chip); set by the shell.</summary>
    public static Func<InstallInfo>? Describe { get; set; }

    /// <summary>
    /// These options also read kept files back. Changing them affects events already on disk.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>How long an event is kept while nothing connects; past that it's dropped anyway.</summary>
    private static readonly TimeSpan KeepFor = TimeSpan.FromDays(30);
    /// <summary>
    /// Only the newest 2000 files survive Waiting. With batches of 200, that means at most 10 posts
    /// per send.
    /// </summary>
    private const int MaxWaiting = 2000;

    private const int BatchSize = 200;

    private static string? _folder;

    /// <summary>One send at a time, so two callers never post the same events.</summary>
    private static readonly SemaphoreSlim Sending = new(1, 1);

    public static string Folder => _folder ??= AppPaths.Data("usage");

    /// <summary>
    /// Files already kept in the previous folder stay there.
    /// </summary>
    public static void UseFolder(string folder) => _folder = folder;

    // --- Identity ---------------------------------------------------------------------

    /// <summary>
    /// The install's anonymous key: a random number kept in the usage folder, created on first use.
    /// </summary>
    public static string InstallId()
    {
        var file = Path.Combine(Folder, "install-id");
        try
        {
            if (File.Exists(file))
            {
                var existing = File.ReadAllText(file).Trim();
                // The "N" Guid format is 32 hex digits. Anything else in the file is replaced by a
                // fresh key.
                if (existing.Length == 32) return existing;
            }

            Directory.CreateDirectory(Folder);
            var fresh = Guid.NewGuid().ToString("N");
            File.WriteAllText(file, fresh);
            return fresh;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return "unsaved"; // installs that can't save share one key, but nothing is lost
        }
    }

    /// <summary>
    /// MemoryGb is rounded to whole gigabytes, so 17179869184 bytes gives 16.
    /// </summary>
    public static InstallInfo DescribeThisComputer(string appVersion, string? licence, string? fingerprint) =>
        new(
            InstallKey: InstallId(),
            AppVersion: appVersion,
            OperatingSystem: OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsWindows() ? "Windows" : "Other",
            OsVersion: Environment.OSVersion.Version.ToString(),
            Architecture: System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            Cores: Environment.ProcessorCount,
            MemoryGb: (int)Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024d / 1024 / 1024),
            Licence: licence,
            Machine: fingerprint);

    // --- Counting ---------------------------------------------------------------------

    private static readonly Lock Gate = new();
    private static readonly Dictionary<string, int> Counts = new();
    private static readonly HashSet<long> ActiveMinutes = new();
    private static DateTimeOffset _sessionStart = DateTimeOffset.UtcNow;

    /// <summary>How long this run has worked on each shoot, in the foreground: keys are project ids.</summary>
    private static readonly Dictionary<string, double> WorkingSeconds = new();

    /// <summary>What's open right now and since when, so a switch away banks that stretch.</summary>
    private static (string Project, DateTimeOffset Since)? _lastWork;

    /// <summary>One shoot's running total, in seconds, carried across sessions.</summary>
    private const string CullSecondsKey = "usage.cullSeconds";

    /// <summary>How many times this shoot's selection has been approved.</summary>
    private const string ApprovalsKey = "usage.approvals";

    /// <summary>Something that happened once in a run (a load failure, a raw that could not decode).</summary>
    public static void Count(string name, int by = 1)
    {
        // A new name starts from 0.
        lock (Gate) Counts[name] = Counts.GetValueOrDefault(name) + by;
    }

    /// <summary>That the app is being used right now; kept once per minute.</summary>
    public static void Active()
    {
        // The minute number since the Unix epoch, so second 125 is minute 2. The set counts
        // repeated calls in one minute once.
        lock (Gate) ActiveMinutes.Add(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60);
    }

    /// <summary>
    /// That this shoot is open and in front right now (the shell decides). The time between two
    /// calls for the same shoot counts as working time; a gap of two minutes or more, or a switch
    /// to another shoot, doesn't.
    /// </summary>
    public static void Working(string project)
    {
        var now = DateTimeOffset.UtcNow;
        lock (Gate)
        {
            // Calls at 0 s, 50 s and 200 s bank 50 s. The 150 s gap is dropped.
            if (_lastWork is { } prior && prior.Project == project
                && now - prior.Since < TimeSpan.FromMinutes(2))
            {
                WorkingSeconds[project] = WorkingSeconds.GetValueOrDefault(project)
                    + (now - prior.Since).TotalSeconds;
            }
            // Always restarts the stretch, even when the previous one wasn't counted.
            _lastWork = (project, now);
        }
    }

    /// <summary>Takes (and clears) what this run has worked on a shoot, for the next saved record.</summary>
    public static double TakeWorkingSeconds(string project)
    {
        lock (Gate)
        {
            var seconds = WorkingSeconds.GetValueOrDefault(project);
            // Removed so a second save doesn't add the same seconds twice.
            WorkingSeconds.Remove(project);
            return seconds;
        }
    }

    /// <summary>
    /// Moves this run's working time into the shoot's running total, kept in the shoot's own
    /// database so it survives quitting and coming back later. Returns the new total in seconds.
    /// </summary>
    public static double SaveCullTime(Project project)
    {
        try
        {
            var before = ReadNumber(project, CullSecondsKey);
            var total = before + TakeWorkingSeconds(project.Info.Id.ToString());
            // The total is stored as invariant-culture text, matching how ReadNumber parses it.
            project.Database.SetState(CullSecondsKey, total.ToString(CultureInfo.InvariantCulture));
            return total;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            AppLog.Warn("Couldn't save culling time", error);
            return 0;
        }
    }

    /// <summary>
    /// That the selection for `project` was approved just now: saves the culling time, counts the
    /// approval and records the shoot's figures (never names or paths).
    /// </summary>
    public static void RecordApproval(Project project, bool includeSimilar, string opensIn)
    {
        // Time is saved even while statistics are off, so the shoot's total keeps growing. For
        // example, 125 s gives 2.1 minutes.
        var minutes = Math.Round(SaveCullTime(project) / 60, 1);
        if (!Enabled) return;
        try
        {
            // Approvals are counted only while statistics are on.
            var approvals = (int)ReadNumber(project, ApprovalsKey) + 1;
            project.Database.SetState(ApprovalsKey, approvals.ToString(CultureInfo.InvariantCulture));
            var shoot = CullStats.From(project);
            // Only the app's own project types are reported; any other is sent as "custom".
            if (shoot.ProjectType is not ("Wedding" or "Portraits" or "Headshot"))
                shoot = shoot with { ProjectType = "custom" };
            Record("shoot", new
            {
                approvals,
                cullMinutes = minutes,
                includeSimilar,
                opensIn,
                shoot,
            });
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            AppLog.Warn("Couldn't make the shoot's usage report", error);
        }
    }

    /// <summary>
    /// A missing or unreadable value counts as 0.
    /// </summary>
    private static double ReadNumber(Project project, string key) =>
        double.TryParse(project.Database.GetState(key), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>One row for this run: how long it lasted, how many minutes it was active, what it
    /// counted, and how many warnings and errors it logged. The counts start over afterwards.</summary>
    public static void EndSession()
    {
        Dictionary<string, int> counts;
        int minutes;
        DateTimeOffset started;
        lock (Gate)
        {
            // The snapshot is taken under the lock, and the event is written outside it, so disk
            // work never holds Gate.
            counts = new(Counts);
            minutes = ActiveMinutes.Count;
            started = _sessionStart;
            Counts.Clear();
            ActiveMinutes.Clear();
            _sessionStart = DateTimeOffset.UtcNow; // a relaunch without quitting (rare) opens a new one
        }
        var durationMin = (int)Math.Round((DateTimeOffset.UtcNow - started).TotalMinutes);
        Record("session", new
        {
            durationMin,
            activeMinutes = minutes,
            counts,
            warnings = AppLog.WarningCount,
            errors = AppLog.ErrorCount,
        });
    }

    // --- Sending ------------------------------------------------------------------------

    /// <summary>Keeps an event for later; sending never stands in the way of whatever the app was doing.</summary>
    public static void Record(string type, object data)
    {
        // Nothing is written while disabled. Any failure is logged and never thrown.
        if (!Enabled) return;
        try
        {
            var evt = new UsageEvent(type, DateTimeOffset.UtcNow, JsonSerializer.SerializeToElement(data, Json));
            Directory.CreateDirectory(Folder);
            // One file per event: a crash mid-write can't cost the others, and a send that
            // partly failed just tries again.
            var file = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json";
            // The timestamp prefix makes name order match time order, which Waiting relies on. The
            // Guid keeps events from the same millisecond apart.
            File.WriteAllText(Path.Combine(Folder, file), JsonSerializer.Serialize(evt, Json));
        }
        catch (Exception error)
        {
            AppLog.Warn($"Couldn't keep a usage report ({type})", error);
        }
    }

    /// <summary>
    /// Listing also deletes what is too old or past the limit. It returns at most MaxWaiting paths,
    /// oldest first, or none on an IO or access error.
    /// </summary>
    public static IReadOnlyList<string> Waiting()
    {
        try
        {
            if (!Directory.Exists(Folder)) return [];
            var files = new DirectoryInfo(Folder).EnumerateFiles("*.json").OrderBy(f => f.Name).ToList();
            // Bounded two ways: events kept too long without a connection are dropped, and a
            // device that's offline for ages keeps only the newest ones.
            foreach (var stale in files.Where(f => f.LastWriteTimeUtc < DateTime.UtcNow - KeepFor).Concat(files.SkipLast(MaxWaiting)).Distinct())
                stale.Delete();
            return [.. files.Where(f => f.Exists).TakeLast(MaxWaiting).Select(f => f.FullName)];
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Throws away everything kept locally, for someone who has opted out.</summary>
    public static void DiscardWaiting()
    {
        // A failed delete is skipped, and that file is tried again next time.
        foreach (var path in Waiting())
        {
            try { File.Delete(path); } catch (IOException) { }
        }
    }

    /// <summary>Sends what's waiting; returns how many were sent. Safe to call often and from anywhere.</summary>
    public static async Task<int> SendAsync(HttpClient http, string endpoint = Endpoint, CancellationToken cancel = default)
    {
        // Without Describe nothing is sent, and events stay on disk.
        if (!Enabled || Describe is null) return 0;
        var sent = 0;
        // The wait sits outside try, so a cancelled wait never releases a slot it didn't take.
        await Sending.WaitAsync(cancel);
        try
        {
            // Called once, so every batch of this send carries the same install.
            var install = Describe();
            foreach (var batch in Waiting().Chunk(BatchSize))
            {
                var events = new List<UsageEvent>();
                foreach (var path in batch)
                {
                    try
                    {
                        var evt = JsonSerializer.Deserialize<UsageEvent>(File.ReadAllText(path), Json);
                        if (evt is not null) events.Add(evt);
                    }
                    catch (JsonException) { File.Delete(path); } // unreadable: drop it rather than retry forever
                }
                var body = new { schema = Schema, install, events };
                using var response = await http.PostAsJsonAsync(endpoint, body, Json, cancel);
                if (!response.IsSuccessStatusCode)
                {
                    AppLog.Info($"Usage statistics not sent ({(int)response.StatusCode}); they'll go next time.");
                    break; // keep the rest for next time rather than hammering a failing endpoint
                }
                // Files are deleted only after the post succeeds. Batches already sent are gone if
                // a later one fails or is cancelled, and the rest wait for the next send.
                foreach (var path in batch) File.Delete(path);
                sent += events.Count;
            }
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            AppLog.Info($"Usage statistics not sent ({error.GetType().Name}); they'll go next time.");
        }
        finally
        {
            Sending.Release();
        }
        return sent;
    }
}
