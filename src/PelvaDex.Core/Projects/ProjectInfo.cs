namespace PelvaDex.Core.Projects;

using System;
using PelvaDex.Core.Settings;

/// <summary>
/// A project's identity plus the shoot/project-type
/// details and each project's own threshold values
/// (PelvaDex.Core.Settings.ProjectThresholds). Immutable so every consumer reads a
/// point-in-time snapshot.
/// </summary>
public sealed record ProjectInfo
{
    /// <summary>
    /// Its string form keys this shoot's working time in Usage.
    /// </summary>
    public required Guid Id { get; init; }

    public required string ShootName { get; init; }

    /// <summary>
    /// Usage statistics report only Wedding, Portraits and Headshot by name; any other type is sent
    /// as "custom".
    /// </summary>
    public required string ProjectTypeName { get; init; }

    /// <summary>The day of the shoot, as chosen when the project was made.</summary>
    public required DateOnly ShootDate { get; init; }

    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>This project's current threshold values.</summary>
    public required ProjectThresholds Thresholds { get; init; }
}
