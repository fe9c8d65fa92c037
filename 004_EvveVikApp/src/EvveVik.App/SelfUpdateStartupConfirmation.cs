/*
 * Immutable record with value equality that bundles a protocol version, a confirmation time, a
 * nonce, a process ID and an executable path.
 */
using System;

namespace EvveVik.App;

internal sealed record SelfUpdateStartupConfirmation(
    int ProtocolVersion,
    DateTimeOffset ConfirmedAtUtc,
    string Nonce,
    int ProcessId,
    string ExecutablePath);
