using System;

namespace EvveVik.App;

/// <summary>
/// Represents the durable journal of one Host upgrade transaction.
/// </summary>
internal sealed record DatabaseGuardianRecoveryHostUpgradeJournal(
    int SchemaVersion,
    string TransactionId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string PreviousExecutablePath,
    string PreviousExecutableSha256,
    long PreviousReleaseSequence,
    string PreviousReleaseAuthorizationEnvelope,
    string PreviousActiveGenerationId,
    string PreviousActiveConfigurationSha256,
    string PreviousActiveConfigurationAuthenticationSha256,
    string CandidateExecutablePath,
    string CandidateExecutableSha256,
    long CandidateReleaseSequence,
    string CandidateReleaseAuthorizationEnvelope,
    string CandidateActiveGenerationId,
    string CandidateActiveConfigurationSha256,
    string CandidateActiveConfigurationAuthenticationSha256,
    string Phase,
    int HandoffSourceProcessId,
    DateTimeOffset HandoffSourceProcessStartedAtUtc,
    int HandoffMonitorProcessId,
    DateTimeOffset HandoffMonitorProcessStartedAtUtc,
    string HandoffMonitorExecutablePath,
    string HandoffMonitorExecutableSha256)
{
    /// <summary>
    /// Gets the durable schema version.
    /// </summary>
    public int SchemaVersion { get; init; } = SchemaVersion;

    /// <summary>
    /// Gets the cross-store transaction identifier.
    /// </summary>
    public string TransactionId { get; init; } = TransactionId;

    /// <summary>
    /// Gets the creation time.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = CreatedAtUtc;

    /// <summary>
    /// Gets the expiration time.
    /// </summary>
    public DateTimeOffset ExpiresAtUtc { get; init; } = ExpiresAtUtc;

    /// <summary>
    /// Gets the previous executable path.
    /// </summary>
    public string PreviousExecutablePath { get; init; } = PreviousExecutablePath;

    /// <summary>
    /// Gets the previous executable digest.
    /// </summary>
    public string PreviousExecutableSha256 { get; init; } = PreviousExecutableSha256;

    /// <summary>
    /// Gets the previous sealed release sequence.
    /// </summary>
    public long PreviousReleaseSequence { get; init; } = PreviousReleaseSequence;

    /// <summary>
    /// Gets the previous release authorization envelope.
    /// </summary>
    public string PreviousReleaseAuthorizationEnvelope { get; init; } = PreviousReleaseAuthorizationEnvelope;

    /// <summary>
    /// Gets the previous active Guardian generation identifier.
    /// </summary>
    public string PreviousActiveGenerationId { get; init; } = PreviousActiveGenerationId;

    /// <summary>
    /// Gets the previous active Guardian configuration digest.
    /// </summary>
    public string PreviousActiveConfigurationSha256 { get; init; } = PreviousActiveConfigurationSha256;

    /// <summary>
    /// Gets the previous active Guardian configuration authentication digest.
    /// </summary>
    public string PreviousActiveConfigurationAuthenticationSha256 { get; init; } = PreviousActiveConfigurationAuthenticationSha256;

    /// <summary>
    /// Gets the candidate executable path.
    /// </summary>
    public string CandidateExecutablePath { get; init; } = CandidateExecutablePath;

    /// <summary>
    /// Gets the candidate executable digest.
    /// </summary>
    public string CandidateExecutableSha256 { get; init; } = CandidateExecutableSha256;

    /// <summary>
    /// Gets the candidate sealed release sequence.
    /// </summary>
    public long CandidateReleaseSequence { get; init; } = CandidateReleaseSequence;

    /// <summary>
    /// Gets the candidate release authorization envelope.
    /// </summary>
    public string CandidateReleaseAuthorizationEnvelope { get; init; } = CandidateReleaseAuthorizationEnvelope;

    /// <summary>
    /// Gets the candidate active Guardian generation identifier.
    /// </summary>
    public string CandidateActiveGenerationId { get; init; } = CandidateActiveGenerationId;

    /// <summary>
    /// Gets the candidate active Guardian configuration digest.
    /// </summary>
    public string CandidateActiveConfigurationSha256 { get; init; } = CandidateActiveConfigurationSha256;

    /// <summary>
    /// Gets the candidate active Guardian configuration authentication digest.
    /// </summary>
    public string CandidateActiveConfigurationAuthenticationSha256 { get; init; } = CandidateActiveConfigurationAuthenticationSha256;

    /// <summary>
    /// Gets the durable phase marker.
    /// </summary>
    public string Phase { get; init; } = Phase;

    /// <summary>
    /// Gets the source Host process identifier.
    /// </summary>
    public int HandoffSourceProcessId { get; init; } = HandoffSourceProcessId;

    /// <summary>
    /// Gets the source Host process birth time.
    /// </summary>
    public DateTimeOffset HandoffSourceProcessStartedAtUtc { get; init; } = HandoffSourceProcessStartedAtUtc;

    /// <summary>
    /// Gets the monitor process identifier.
    /// </summary>
    public int HandoffMonitorProcessId { get; init; } = HandoffMonitorProcessId;

    /// <summary>
    /// Gets the monitor process birth time.
    /// </summary>
    public DateTimeOffset HandoffMonitorProcessStartedAtUtc { get; init; } = HandoffMonitorProcessStartedAtUtc;

    /// <summary>
    /// Gets the monitor executable path.
    /// </summary>
    public string HandoffMonitorExecutablePath { get; init; } = HandoffMonitorExecutablePath;

    /// <summary>
    /// Gets the monitor executable digest.
    /// </summary>
    public string HandoffMonitorExecutableSha256 { get; init; } = HandoffMonitorExecutableSha256;
}

/// <summary>
/// Represents one HMAC-authenticated single-file upgrade envelope.
/// </summary>
internal sealed record DatabaseGuardianRecoveryAuthenticatedSingleFile(
    int SchemaVersion,
    string PayloadBase64,
    string AuthenticationBase64)
{
    /// <summary>
    /// Gets the schema version.
    /// </summary>
    public int SchemaVersion { get; init; } = SchemaVersion;

    /// <summary>
    /// Gets the Base64-encoded payload.
    /// </summary>
    public string PayloadBase64 { get; init; } = PayloadBase64;

    /// <summary>
    /// Gets the authentication tag.
    /// </summary>
    public string AuthenticationBase64 { get; init; } = AuthenticationBase64;
}
