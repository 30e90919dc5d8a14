using PelvaDex.Core.Platform;

namespace PelvaDex.Core.Diagnostics;

/// <summary>
/// The app's own log: one plain-text file per day under the data folder's <c>logs</c>, which the
/// person can send to support. Counts the warnings and errors of this run for the usage report.
/// </summary>
public static class AppLog
{
    private static readonly Lock Gate = new();
    private static int _warnings;
    private static int _errors;

    /// <summary>Where the log files are kept.</summary>
    public static string Folder => AppPaths.Data("logs");

    /// <summary>How many warnings this run has logged.</summary>
    public static int WarningCount => _warnings;

    /// <summary>How many errors this run has logged.</summary>
    public static int ErrorCount => _errors;

    /// <summary>Opens the run's log with the app's version and the computer it runs on.</summary>
    public static void Start(string version) =>
        Write("INFO", $"PelvaDex {version} started on {Environment.OSVersion} ({Environment.ProcessorCount} cores)", null);

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? error = null)
    {
        Interlocked.Increment(ref _warnings);
        Write("WARN", message, error);
    }

    public static void Error(string message, Exception? error = null)
    {
        Interlocked.Increment(ref _errors);
        Write("ERROR", message, error);
    }

    private static void Write(string level, string message, Exception? error)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level} {message}";
        if (error is not null) line += Environment.NewLine + error;
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, $"pelvadex-{DateTime.Now:yyyy-MM-dd}.log"), line + Environment.NewLine);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A log that can't be written must never stop the app.
        }
    }
}
