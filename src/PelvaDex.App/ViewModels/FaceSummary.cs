using PelvaDex.Core.Faces;
using PelvaDex.Core.Settings;

namespace PelvaDex.App.ViewModels;

/// <summary>
/// One photo's overall face verdict, as the photo list shows it.
/// </summary>
/// <param name="Band">The overall verdict for the photo's faces, or null when none counts.</param>
/// <param name="EyesClosed">Whether any face in the photo has its eyes shut.</param>
/// <param name="FaceCount">How many faces there are at all, named or not.</param>
public sealed record FaceSummary(FaceBand? Band, bool EyesClosed, int FaceCount)
{
    /// <summary>
    /// Shared value for a photo with no faces.
    /// </summary>
    public static readonly FaceSummary None = new(null, false, 0);

    public static FaceSummary From(IReadOnlyList<FaceResult> faces, ProjectThresholds t)
    {
        var summary = FaceScoring.Summarize(faces, t);
        // The summary counts closed eyes, so one face is enough to set the flag. FaceCount
        // includes faces the band leaves out.
        return new FaceSummary(summary.Band, summary.EyesClosed > 0, faces.Count);
    }
}
