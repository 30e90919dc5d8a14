namespace PelvaDex.Core.Projects;

using System;

/// <summary>
/// One imported culling source inside a project.
/// </summary>
/// <param name="RelativePath">Path relative to the project root, forward slashes on every platform.</param>
/// <param name="ModifiedUtc">File (or zip-entry) mtime, UTC kind.</param>
/// <param name="Sha256">
/// Hex SHA-256 of the file content, used to detect duplicate shots. Null when the record was
/// loaded without a hash.
/// </param>
/// <param name="SourcePath">
/// The folder/zip the source came from. Null for records loaded back from the manifest or
/// built from a bare project root.
/// </param>
public sealed record ImageRecord(
    string RelativePath,
    long SizeBytes,
    DateTime ModifiedUtc,
    string? Sha256 = null,
    string? SourcePath = null);
