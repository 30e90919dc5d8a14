namespace PelvaDex.Core.Imaging;

/// <summary>
/// One preview file to write: its path, the length of its longest edge
/// and the JPEG quality to encode it at.
/// </summary>
public sealed record PreviewOutput(string Path, int LongEdge, int Quality);
