using System.Collections.Generic;

namespace PelvaDex.Core.Telemetry;

/// <summary>
/// One shoot (project folder) distilled to the learning-relevant facts:
/// its shape plus what the photographer did in it.
/// </summary>
public sealed record ShootStats(
    string ProjectType, int Photos, int Groups, int SingleShots,
    IReadOnlyDictionary<string, int> Cameras,
    int Picks, int Similar, int Rejects, int Uncoloured,
    int AutoPicksKept, int AutoPicksSwapped, int PicksAdded,
    int GroupsUntouched, int ConfirmedRejects, bool KeyPeopleChosen,
    IReadOnlyList<GroupStats> GroupDetails)
{
    /// <summary>
    /// Set through an object initializer, not the positional constructor, so it stays null unless a
    /// caller supplies a value.
    /// </summary>
    public double? Agreement { get; init; }
}
