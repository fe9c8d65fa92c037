/*
 * Defines two immutable records with value equality: a versioned, nonce-bearing request that names
 * three executables, each with a hash field, plus result and transaction paths; and a record
 * describing a launched helper process.
 */
using System;
using EvveVik.Application.DatabaseGuardian;

namespace EvveVik.App;

/// <summary>
/// The trailing flag defaults to false, so callers can leave it out.
/// </summary>
internal sealed record DatabaseGuardianSystemInstallRequest(
    int ProtocolVersion,
    DateTimeOffset CreatedAtUtc,
    string RequestNonce,
    string HelperExecutablePath,
    string HelperExecutableSha256,
    string RecoveryExecutablePath,
    string RecoveryExecutableSha256,
    string CandidateExecutablePath,
    string CandidateExecutableSha256,
    string CandidateVersion,
    string ResultPath,
    string TransactionDirectory,
    DatabaseGuardianConfiguration Configuration,
    bool PermanentDisableAuthorizationConsumed = false);

internal sealed record DatabaseGuardianMaintenanceLaunch(
    string ResultPath,
    string GoSignalPath,
    int HelperProcessId);
