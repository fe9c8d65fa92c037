
/*
 * Immutable records that carry recovery state, recovery host manifests and verified recovery
 * results as executable hashes, release sequences and authorization envelopes; they hold data only
 * and run no checks.
 */
namespace EvveVik.App;

/// <summary>
/// Holds two parallel sets of values: one for the recovery host and one for the known-good release,
/// which also records configuration hashes.
/// </summary>
internal sealed record DatabaseGuardianLegacyRecoveryState(
    int SchemaVersion,
    DateTimeOffset UpdatedAtUtc,
    string RecoveryHostExecutableSha256,
    long RecoveryHostReleaseSequence,
    string RecoveryHostReleaseAuthorizationEnvelope,
    string KnownGoodExecutableSha256,
    string KnownGoodConfigurationSha256,
    string KnownGoodConfigurationAuthenticationSha256,
    long KnownGoodReleaseSequence,
    string KnownGoodReleaseAuthorizationEnvelope);

internal sealed record VerifiedRecoveryGeneration(
    string DirectoryPath,
    DatabaseGuardianRecoveryGenerationManifest Manifest);

internal sealed record DatabaseGuardianRecoveryHostManifest(
    int SchemaVersion,
    string GenerationId,
    DateTimeOffset CreatedAtUtc,
    string ExecutableSha256,
    long ReleaseSequence,
    string ReleaseAuthorizationEnvelope);

/// <summary>
/// Mirrors the manifest's hash, sequence and envelope fields, and adds the executable and directory
/// paths.
/// </summary>
internal sealed record VerifiedRecoveryHost(
    string ExecutablePath,
    string DirectoryPath,
    string GenerationId,
    string Hash,
    long Sequence,
    string Envelope);
