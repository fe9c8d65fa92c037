using System;

namespace EvveVik.Application.DatabaseGuardian;

/// <summary>
/// A Data Guardian update/rollback generation publication record.
/// </summary>
public sealed record DatabaseGuardianRecoveryPointer(
    int SchemaVersion,
    DateTimeOffset UpdatedAtUtc,
    string ActiveGenerationId,
    string? PreviousGenerationId);
