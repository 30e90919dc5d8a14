namespace PelvaDex.Core.Culling;

/// <summary>One photograph's features for ranking. It is scored against a whole session's spread, so these are gathered
/// before anything is decided — a photograph is a ◇ or a ★ relative to the session it was taken in; there is no
/// external scale it could be measured against.</summary>
public sealed record RankFeatures(bool HasFaces, double[] Values, bool EyesClosed);
