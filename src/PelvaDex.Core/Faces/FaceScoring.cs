using PelvaDex.Core.Settings;

namespace PelvaDex.Core.Faces;

/// <summary>A photo's faces counted by band, and the band the photo gets as a whole.</summary>
public sealed record FaceSet(FaceBand? Band, int Sharp, int Maybe, int Bad, int EyesClosed);

/// <summary>Judges faces against a project's thresholds.</summary>
public static class FaceScoring
{
    /// <summary>Eyes less open than this count as closed.</summary>
    public const double EyesClosedBelow = 0.09;

    public static FaceBand BandOf(FaceResult face, ProjectThresholds t)
    {
        if (face.SizeOnPreview < t.MinFaceSizePx || face.Sharpness is not { } sharpness)
            return FaceBand.Ignored;
        return sharpness >= t.SharpGreenMin ? FaceBand.Sharp
            : sharpness >= t.SharpAmberMin ? FaceBand.Maybe
            : FaceBand.Bad;
    }

    public static bool EyesClosed(FaceResult face) => face.EyeOpenness is < EyesClosedBelow;

    /// <summary>
    /// The photo's verdict: sharp when every judged face is, out of focus when none is sharp or
    /// mostly sharp, mostly sharp otherwise; null when no face is big enough to judge.
    /// </summary>
    public static FaceSet Summarize(IReadOnlyList<FaceResult> faces, ProjectThresholds t)
    {
        int sharp = 0, maybe = 0, bad = 0, closed = 0;
        foreach (var face in faces)
        {
            switch (BandOf(face, t))
            {
                case FaceBand.Sharp: sharp++; break;
                case FaceBand.Maybe: maybe++; break;
                case FaceBand.Bad: bad++; break;
                default: continue;
            }
            if (EyesClosed(face)) closed++;
        }
        FaceBand? band = sharp + maybe + bad == 0 ? null
            : maybe == 0 && bad == 0 ? FaceBand.Sharp
            : sharp == 0 && maybe == 0 ? FaceBand.Bad
            : FaceBand.Maybe;
        return new FaceSet(band, sharp, maybe, bad, closed);
    }

    /// <summary>
    /// Whether the photo passes as sharp: by its faces when any can be judged, otherwise by the
    /// frame's focus against the sharp threshold.
    /// </summary>
    public static bool IsSharp(IReadOnlyList<FaceResult> faces, double? focus, ProjectThresholds t)
    {
        return Summarize(faces, t).Band is { } band ? band == FaceBand.Sharp : focus >= t.SharpGreenMin;
    }
}
