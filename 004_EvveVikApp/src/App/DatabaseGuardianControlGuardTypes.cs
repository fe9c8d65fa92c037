/*
 * Plain data shapes for a database guardian control guard: an immutable state value, a mutable
 * health object whose strings start empty rather than null, and an immutable process snapshot
 * joining block counts with scan health and configuration identity.
 */
namespace EvveVik.App;

/// <summary>
/// Record struct equality compares these fields, but the whitelist array is compared by reference,
/// not by its entries.
/// </summary>
internal readonly record struct DatabaseGuardianControlGuardState(
    bool IsLocked,
    long Generation,
    string ConfigurationToken,
    bool ShouldPinProgramWhitelist,
    EvveVik.Application.DatabaseGuardian.DatabaseGuardianProgramWhitelistEntry[] ProgramWhitelist);

internal sealed class DatabaseGuardianControlGuardHealth
{
    public int WorkerProcessId { get; set; }
    public string WorkerInstanceId { get; set; } = string.Empty;
    public long ConfigurationGeneration { get; set; }
    public string ConfigurationToken { get; set; } = string.Empty;
    public bool Active { get; set; }
    public bool Healthy { get; set; }
    public DateTimeOffset LastScanUtc { get; set; }
    public string LastError { get; set; } = string.Empty;
    public double LastScanDurationMilliseconds { get; set; }
    public long ScanOverrunCount { get; set; }
}

/// <summary>
/// Positional record: values are fixed at construction, and equality compares all eleven members.
/// </summary>
internal sealed record DatabaseGuardianControlProcessSnapshot(
    int BlockedCount,
    string LastBlockedProcess,
    DateTimeOffset LastBlockedAtUtc,
    bool Healthy,
    DateTimeOffset LastScanUtc,
    string LastError,
    double LastScanDurationMilliseconds,
    long ScanOverrunCount,
    string ConfigurationToken,
    long ConfigurationGeneration,
    bool Active);
