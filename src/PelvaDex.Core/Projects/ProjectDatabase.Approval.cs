namespace PelvaDex.Core.Projects;

public sealed partial class ProjectDatabase
{
    /// <summary>Records where a photo now lies (relative to the project root, forward slashes), so a
    /// photo moved to or from <c>Images/_Rejects</c> stays known.</summary>
    public void SetRelativePath(long id, string relativePath) =>
        Execute("UPDATE images SET rel_path = $path WHERE id = $id", ("$path", relativePath), ("$id", id));
}
