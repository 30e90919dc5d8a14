namespace PelvaDex.Core.Licensing;

/// <summary>What a licence key's check found.</summary>
public enum LicenseStatus
{
    /// <summary>A genuine key for this email address that hasn't run out.</summary>
    Valid,

    /// <summary>Not a PelvaDex key, a key whose signature doesn't match, or a key for another address.</summary>
    Invalid,

    /// <summary>A genuine key whose last day has passed.</summary>
    Expired,
}

/// <summary>
/// The outcome of checking a licence key: whether it unlocks PelvaDex, until when, and why not in
/// words (without a closing full stop, so callers can add their own).
/// </summary>
public sealed record LicenseCheck(LicenseStatus Status, DateOnly? Expires, LicenseFlags Flags, string Message)
{
    /// <summary>True when the key unlocks PelvaDex today.</summary>
    public bool IsValid => Status == LicenseStatus.Valid;
}
