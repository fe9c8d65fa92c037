/*
 * Describes a self-update handoff: source and target executables, expected SHA-256, release data,
 * the old process and the coordination files.
 */
namespace EvveVik.App;

internal sealed record SelfUpdateRequest(
    int ProtocolVersion,
    DateTimeOffset CreatedAtUtc,
    string SourceExecutablePath,
    string TargetExecutablePath,
    string ExpectedSha256,
    long ReleaseSequence,
    string ReleaseAuthorizationEnvelope,
    int OldProcessId,
    string ReadyFilePath,
    string StartupConfirmationFilePath,
    string StartupConfirmationNonce,
    string LogPath,
    string WorkingDirectory);
