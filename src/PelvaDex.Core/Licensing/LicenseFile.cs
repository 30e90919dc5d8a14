namespace PelvaDex.Core.Licensing;

/// <summary>Non-entitlement flags on a license, kept separate from the
/// tier.</summary>
[Flags]
public enum LicenseFlags : byte
{
    None = 0,

    /// <summary>
    /// Each flag takes its own bit, so a byte holds at most eight.
    /// </summary>
    Tester = 0b0000_0001,
}
