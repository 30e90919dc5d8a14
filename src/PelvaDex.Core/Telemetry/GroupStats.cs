namespace PelvaDex.Core.Telemetry;

/// <summary>One group of a shoot as the usage report sees it: never names, only shape and outcome.</summary>
public sealed record GroupStats(int Size, GroupOutcome Outcome, string? Reason, double? ScoreGap, string Faces,
    bool KeyPerson, IReadOnlyList<int> PickedRanks, bool Touched);
