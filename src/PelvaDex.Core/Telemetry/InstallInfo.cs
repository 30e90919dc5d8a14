/*
 * Immutable record of install, version and machine hardware details.
 */
namespace PelvaDex.Core.Telemetry;

public sealed record InstallInfo(string InstallKey, string AppVersion, string OperatingSystem, string OsVersion, string Architecture,
    int Cores, int MemoryGb, string? Licence, string? Machine);
