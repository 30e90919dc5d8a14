namespace PelvaDex.Core.Telemetry;

/// <summary>The structural result of a burst's review.</summary>
public enum GroupOutcome
{
    /// <summary>
    /// Kept: a suggested shot was picked, with no more picks than suggestions.
    /// </summary>
    Kept,

    Swapped,

    Extended,

    Added,

    NoPick,

    PickedWithoutSuggestion,
}
