namespace PelvaDex.Core.Telemetry;

public sealed record InstallInfo(string Id, string AppVersion, string Os, string OsVersion, string Arch,
    int Cores, int MemoryGb, string Licence, string LicenceFingerprint);
