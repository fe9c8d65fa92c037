/*
 * Records for a signed release: the envelope carries the base64 payload and signature, the payload
 * describes the release, and the verified form pairs that payload with a whole-file SHA-256.
 */
namespace EvveVik.Application.DatabaseGuardian;

public sealed record DatabaseGuardianReleasePayload(
    int SchemaVersion,
    string KeyId,
    string Product,
    string Version,
    long Sequence,
    string DownloadUrl,
    long ExecutableLength,
    string ExecutableSha256,
    string? ReleaseNotes = null,
    string? PublishedAt = null);

public sealed record DatabaseGuardianReleaseEnvelope(
    int SchemaVersion,
    string Algorithm,
    string PayloadBase64,
    string SignatureBase64);

/// <summary>
/// The maintenance checks compare both WholeFileSha256 and Payload.ExecutableSha256 with the
/// requested executable hash.
/// </summary>
public sealed record DatabaseGuardianVerifiedRelease(
    DatabaseGuardianReleasePayload Payload,
    string WholeFileSha256);
