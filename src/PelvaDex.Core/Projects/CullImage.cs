namespace PelvaDex.Core.Projects;

/// <summary>The colour a photo has been given.</summary>
public enum CullStatus
{
    None,
    Pick,
    Similar,
    Reject,
}

/// <summary>Whether a photo's previews have been made.</summary>
public enum PreviewState
{
    Pending,
    Ready,
    Failed,
}

/// <summary>One photo as the culling screens see it: where it is, what it is, and what was decided.</summary>
public sealed record CullImage
{
    public long Id { get; init; }

    /// <summary>Relative to the project root, with forward slashes: <c>Images/…</c>.</summary>
    public string RelativePath { get; init; } = "";

    public string FileName { get; init; } = "";
    public CullStatus Status { get; init; }

    /// <summary>True when the colour is the person's own rather than the auto cull's.</summary>
    public bool Confirmed { get; init; }

    public bool Viewed { get; init; }
    public PreviewState PreviewState { get; init; }
    public string? PreviewError { get; init; }
    public bool Suggested { get; init; }
    public string? SuggestReason { get; init; }
    public double? SuggestScore { get; init; }

    /// <summary>As the camera recorded it, before any clock offset.</summary>
    public DateTime? CaptureTime { get; init; }

    public string? CameraModel { get; init; }

    /// <summary>Which camera body took it: the model and, when known, the serial number.</summary>
    public string? CameraKey { get; init; }

    public string? Lens { get; init; }
    public double? FocalLength { get; init; }
    public double? FNumber { get; init; }
    public double? ExposureTime { get; init; }
    public int? Iso { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }

    /// <summary>How sharp the frame is overall, from 0 to 1.</summary>
    public double? Focus { get; init; }

    public int? GroupIndex { get; init; }
}
