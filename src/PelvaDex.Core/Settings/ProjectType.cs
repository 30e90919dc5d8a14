namespace PelvaDex.Core.Settings;

/// <summary>A kind of shoot, with the thresholds a new project of that kind starts with.</summary>
public sealed record ProjectType
{
    public string Name { get; init; } = "";

    /// <summary>
    /// Unset figures keep the ProjectThresholds defaults, so Portraits still groups at 2 s and 0.75
    /// similarity.
    /// </summary>
    public ProjectThresholds Thresholds { get; init; } = new();

    /// <summary>The types a new install offers.</summary>
    public static IReadOnlyList<ProjectType> Defaults { get; } =
    [
        new() { Name = "Wedding" },
        new() { Name = "Portraits", Thresholds = new() { SharpGreenMin = 0.65, SharpAmberMin = 0.4, MinFaceSizePx = 60 } },
        new() { Name = "Headshot", Thresholds = new() { SharpGreenMin = 0.7, SharpAmberMin = 0.45, MinFaceSizePx = 120, GroupTimeGapSeconds = 5 } },
    ];
}

/// <summary>Where the face and focus checks run.</summary>
public enum InferenceDevice
{
    /// <summary>
    /// This is the first member, so a missing value means Automatic.
    /// </summary>
    Automatic,
    Cpu,
    Gpu,
}
