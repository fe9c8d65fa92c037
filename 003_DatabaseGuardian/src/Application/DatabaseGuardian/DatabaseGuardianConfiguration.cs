/*
 * Holds mutable guardian settings whose defaults enable the guardian, include subdirectories, use
 * StableSeconds of 15, a 5-second scan interval and two automatic copies per type, with
 * SchemaVersion starting at 1.
 */
namespace EvveVik.Application.DatabaseGuardian;

public sealed class DatabaseGuardianConfiguration
{
    public int SchemaVersion { get; set; } = 1;

    public string InstanceToken { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Left unset, this holds default(DateTimeOffset), the minimum value at a zero offset.
    /// </summary>
    public DateTimeOffset AutomaticSinceUtc { get; set; }

    public string ToolboxExecutablePath { get; set; } = string.Empty;

    public string ToolboxExecutableSha256 { get; set; } = string.Empty;

    public long ReleaseSequence { get; set; }

    public string ReleaseAuthorizationEnvelope { get; set; } = string.Empty;

    public string ControlDirectory { get; set; } = string.Empty;

    public int PermanentDisableAuthorizationProcessId { get; set; }

    public string PermanentDisableAuthorizationNonce { get; set; } = string.Empty;

    /// <summary>
    /// Array properties default to empty arrays rather than null, so callers can enumerate them
    /// without null checks.
    /// </summary>
    public string[] WatchDirectories { get; set; } = Array.Empty<string>();

    public string[] ExplicitFiles { get; set; } = Array.Empty<string>();

    public string[] ExcludedDirectories { get; set; } = Array.Empty<string>();

    public DatabaseGuardianProgramWhitelistEntry[] ControlProgramWhitelist { get; set; } = Array.Empty<DatabaseGuardianProgramWhitelistEntry>();

    public bool IncludeSubdirectories { get; set; } = true;

    public int StableSeconds { get; set; } = 15;

    public int ScanIntervalSeconds { get; set; } = 5;

    public int AutomaticCopiesPerType { get; set; } = 2;
}

/// <summary>
/// Pairs an executable path with a SHA-256 string, and both default to empty strings.
/// </summary>
public sealed class DatabaseGuardianProgramWhitelistEntry
{
    public string ExecutablePath { get; set; } = string.Empty;

    public string ExecutableSha256 { get; set; } = string.Empty;
}
