
/*
 * Carries an update check outcome: whether an update exists, an optional manifest and a message.
 */
namespace EvveVik.Application.DTOs;

public sealed record UpdateCheckResult(bool HasUpdate, UpdateManifest? Manifest, string Message);
