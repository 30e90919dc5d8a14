namespace PelvaDex.Core.Settings;

/// <summary>
/// The figures one project judges its photos by: how sharp a face must be to count as sharp or
/// mostly sharp, how small a face may be before it is ignored, and how photos are grouped.
/// </summary>
public sealed record ProjectThresholds
{
    /// <summary>A face at or above this sharpness (0 to 1) is sharp.</summary>
    public double SharpGreenMin { get; init; } = 0.6;

    /// <summary>A face at or above this sharpness, but below <see cref="SharpGreenMin"/>, is mostly sharp.</summary>
    public double SharpAmberMin { get; init; } = 0.35;

    /// <summary>Faces smaller than this on the large preview, in pixels, are too small to judge.</summary>
    public int MinFaceSizePx { get; init; } = 40;

    /// <summary>Photos further apart than this, in seconds, start a new group.</summary>
    public double GroupTimeGapSeconds { get; init; } = 2;

    /// <summary>Photos that look less alike than this (0 to 1) start a new group.</summary>
    public double GroupSimilarityMin { get; init; } = 0.75;
}
