namespace PelvaDex.Core.Licensing;

using System.Globalization;

/// <summary>
/// The licence agreement the user accepts.
/// </summary>
public static class LicenceAgreement
{
    /// <summary>The agreement this build of the app asks the user to accept, in ISO <c>yyyy-MM-dd</c>.</summary>
    public const string Version = "2026-12-01";

    /// <summary>Where the full agreement can be read.</summary>
    public const string Url = "https://licence.example/licence-agreement";

    /// <summary>The <see cref="Version" /> written out as a date — "1 December 2026".</summary>
    public static string UpdatedText
        => DateOnly.ParseExact(Version, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("d MMMM yyyy", CultureInfo.InvariantCulture);
}
