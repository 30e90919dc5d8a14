namespace PelvaDex.Core.Projects;

/// <summary>
/// A camera's per-import correction, in seconds, to make its clock agree with true (GPS) time.
/// </summary>
public sealed record CameraOffset(string CameraKey, string BodyModel, double OffsetSeconds);
