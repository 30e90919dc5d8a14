namespace PelvaDex.Core.Projects;

/// <summary>One camera body in a project.</summary>
public sealed record CameraBody(string CameraKey, string? Model, string? Serial, int ImageCount);
