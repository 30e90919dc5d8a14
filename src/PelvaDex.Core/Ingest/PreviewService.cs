using PelvaDex.Core.Culling;
using PelvaDex.Core.Diagnostics;
using PelvaDex.Core.Faces;
using PelvaDex.Core.Grouping;
using PelvaDex.Core.Imaging;
using PelvaDex.Core.Projects;
using SkiaSharp;

namespace PelvaDex.Core.Ingest;

/// <summary>The stage a preview pass is at.</summary>
public enum PreviewPhase { Hints, Previews, Faces, Analysing, Grouping, Done }

/// <summary>One progress report of a preview pass; <see cref="GroupsChanged"/> says, when done, whether groups and suggestions were made again.</summary>
public sealed record PreviewProgress(PreviewPhase Phase, int Done, int Total, bool GroupsChanged = false);

/// <summary>An <see cref="IProgress{T}"/> that calls its action straight away, on the reporting thread.</summary>
public sealed class ImmediateProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// The action runs on whichever thread reports. From ForEach that means several worker threads
    /// at once, so the action must cope with concurrent calls.
    /// </summary>
    public void Report(T value) => report(value);
}

/// <summary>
/// The background pass over a project's photos: reads each new photo's capture time and camera,
/// makes its thumbnail and large preview from the JPEG it carries, checks its faces and focus,
/// fingerprints it for comparing, then groups the shoot and suggests the best of each group.
/// A pass does only what is still to do, so a second one is quick.
/// </summary>
public sealed class PreviewService(Project project)
{
    private const int ThumbnailEdge = 480;
    private const int PreviewEdge = 2048;

    /// <summary>A photo's thumbnail and large preview are on disk; the argument is its image id.</summary>
    public event Action<long>? PreviewReady;

    public static string ThumbnailPath(ProjectPaths paths, long id) => Path.Combine(paths.Cache, "thumbs", $"{id}.jpg");

    public static string PreviewPath(ProjectPaths paths, long id) => Path.Combine(paths.Cache, "previews", $"{id}.jpg");

    /// <summary>Runs one pass. A photo whose preview can't be made is marked failed, with the reason, and the pass goes on.</summary>
    public Task RunAsync(IProgress<PreviewProgress> progress, CancellationToken ct) => Task.Run(() => Run(progress, ct), ct);

    private void Run(IProgress<PreviewProgress> progress, CancellationToken ct)
    {
        var db = project.Database;
        var paths = project.Paths;

        var pending = db.GetPendingPreviews();
        ForEach(PreviewPhase.Hints, pending, progress, ct, image =>
            db.SetHints(image.Id, EmbeddedJpeg.ReadMetadata(Path.Combine(paths.Root, image.RelativePath))));

        // Read again: the orientation came with the hints.
        pending = db.GetPendingPreviews();
        ForEach(PreviewPhase.Previews, pending, progress, ct, image =>
        {
            try
            {
                var jpeg = EmbeddedJpeg.Read(Path.Combine(paths.Root, image.RelativePath));
                // One decode of the embedded JPEG produces both sizes; the returned width and
                // height are stored with the preview.
                var (width, height) = PreviewRenderer.Render(jpeg, image.Orientation,
                [
                    new PreviewOutput(PreviewPath(paths, image.Id), PreviewEdge, 85),
                    new PreviewOutput(ThumbnailPath(paths, image.Id), ThumbnailEdge, 80),
                ]);
                db.SetPreview(image.Id, PreviewState.Ready, null, width, height);
                PreviewReady?.Invoke(image.Id);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure other than cancellation is recorded here as failed with a reason, so
                // ForEach's logging never sees it.
                db.SetPreview(image.Id, PreviewState.Failed, ex switch
                {
                    FileNotFoundException or DirectoryNotFoundException => "The file is no longer in the Images folder.",
                    InvalidDataException => ex.Message,
                    _ => "The preview couldn't be made: " + ex.Message,
                }, null, null);
            }
        });

        // This phase reads the preview file, so it must follow the preview phase. A photo without
        // a preview fails with an I/O error that ForEach logs.
        var unmeasured = db.GetUncheckedFocus();
        ForEach(PreviewPhase.Faces, unmeasured, progress, ct, id =>
        {
            using var preview = SKBitmap.Decode(PreviewPath(paths, id))
                ?? throw new InvalidDataException("The preview couldn't be read.");
            using var gray = Sharpness.Gray(preview);
            // Face boxes are stored as fractions of the preview's size, and SizeOnPreview in
            // preview pixels. Each face's sharpness is measured on the same gray bitmap inside its
            // box.
            var faces = FaceEngine.Detect(preview).Select(face => new FaceResult
            {
                X = (double)face.Box.Left / preview.Width,
                Y = (double)face.Box.Top / preview.Height,
                Width = (double)face.Box.Width / preview.Width,
                Height = (double)face.Box.Height / preview.Height,
                SizeOnPreview = Math.Max(face.Box.Width, face.Box.Height),
                Embedding = face.Embedding,
                EyeOpenness = face.EyeOpenness,
                Sharpness = Sharpness.Of(gray, face.Box),
            }).ToList();
            db.SetFaces(id, faces);
            db.SetFocus(id, Sharpness.Focus(gray));
        });

        var unfingerprinted = db.GetUnfingerprinted();
        ForEach(PreviewPhase.Analysing, unfingerprinted, progress, ct, id =>
        {
            using var thumbnail = SKBitmap.Decode(ThumbnailPath(paths, id))
                ?? throw new InvalidDataException("The thumbnail couldn't be read.");
            db.SetFingerprint(id, Fingerprint.Of(thumbnail));
        });

        // A regroup happens when any phase had work, or when some photo still has no group. Here
        // pending is the second read.
        var regroup = pending.Count + unmeasured.Count + unfingerprinted.Count > 0
                      || db.GetCullImages().Any(i => i.GroupIndex is null);
        if (regroup)
        {
            // Regrouping takes no token, so cancellation is checked once before it starts.
            ct.ThrowIfCancellationRequested();
            progress.Report(new PreviewProgress(PreviewPhase.Grouping, 0, 1));
            new GroupingService(project).Regroup();
            new SuggestionService(project).Apply();
        }
        progress.Report(new PreviewProgress(PreviewPhase.Done, 0, 0, regroup));
    }

    /// <summary>
    /// Does one phase's work on several photos at once, reporting each one done. A photo that fails
    /// is logged and left for the next pass; the phase goes on.
    /// </summary>
    private static void ForEach<T>(PreviewPhase phase, IReadOnlyList<T> items, IProgress<PreviewProgress> progress, CancellationToken ct, Action<T> work)
    {
        // A phase with nothing to do reports nothing.
        if (items.Count == 0)
            return;
        progress.Report(new PreviewProgress(phase, 0, items.Count));
        var done = 0;
        // One processor is left free, with at least one worker.
        Parallel.ForEach(items, new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) }, item =>
        {
            try
            {
                work(item);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                AppLog.Warn($"{phase} failed for {item}", ex);
            }
            // The count is incremented atomically because workers finish in any order, and reports
            // may arrive out of order. A failed item still counts as done.
            progress.Report(new PreviewProgress(phase, Interlocked.Increment(ref done), items.Count));
        });
    }
}
