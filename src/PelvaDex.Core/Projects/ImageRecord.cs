namespace PelvaDex.Core.Projects;

using System;

/// <summary>
/// One imported culling source inside a project.
/// </summary>
public sealed record ImageRecord
{
    public ImageRecord(
        string RelativePath,
        long SizeBytes,
        DateTime ModifiedUtc,
        string? Sha256 = null,
        string? SourcePath = null)
    {
        this.RelativePath = RelativePath;
        this.SizeBytes = SizeBytes;
        this.ModifiedUtc = ModifiedUtc;
        this.Sha256 = Sha256;
        this.SourcePath = SourcePath;
    }

    /// <summary>Path relative to the project root, forward slashes on every platform.</summary>
    public string RelativePath { get; init; }

    public long SizeBytes { get; init; }

    /// <summary>File (or zip-entry) mtime, UTC kind.</summary>
    public DateTime ModifiedUtc { get; init; }

    /// <summary>
    /// Hex SHA-256 of the file content, used to detect duplicate shots. Null when the record was
    /// loaded without a hash.
    /// </summary>
    public string? Sha256 { get; init; }

    /// <summary>
    /// The folder/zip the source came from. Null for records loaded back from the manifest or
    /// built from a bare project root.
    /// </summary>
    public string? SourcePath { get; init; }

    public void Deconstruct(
        out string RelativePath,
        out long SizeBytes,
        out DateTime ModifiedUtc,
        out string? Sha256,
        out string? SourcePath)
    {
        RelativePath = this.RelativePath;
        SizeBytes = this.SizeBytes;
        ModifiedUtc = this.ModifiedUtc;
        Sha256 = this.Sha256;
        SourcePath = this.SourcePath;
    }
}
