namespace PelvaDex.Core.Settings;

/// <summary>What the primary action sends the surviving set to.</summary>
public enum PicksTarget
{
    /// <summary>
    /// Members take the values 0, 1 and 2 in declaration order; inserting one renumbers those after
    /// it.
    /// </summary>
    Lightroom,
    ClearGrade,
    Nothing,
}
