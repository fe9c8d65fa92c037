/*
 * Declares the data that session-pause handling works with. This covers connect and lock states,
 * and a snapshot of one session with its id, state, user identity and lock state. It also covers a
 * decision that carries whether a pause is allowed and why, and a lease that pairs an authorized
 * client session id with a baseline list of sessions.
 */
using System.Collections.Generic;

namespace EvveVik.Application.DatabaseGuardian;

/// <summary>WTS_CONNECTSTATE_CLASS 的取值（策略按它判断会话）。</summary>
public enum DatabaseGuardianInteractiveSessionState
{
    Active,
    Connected,
    ConnectQuery,
    Shadow,
    Disconnected,
    Idle,
    Listen,
    Reset,
    Down,
    Init,
    LocalActive,
    RemoteActive,
    Other
}

public enum DatabaseGuardianInteractiveSessionLockState
{
    Unlocked,
    Locked,
    Unknown
}

public sealed record DatabaseGuardianInteractiveSession(
    int SessionId,
    DatabaseGuardianInteractiveSessionState State,
    string UserIdentity,
    DatabaseGuardianInteractiveSessionLockState LockState);

public readonly record struct DatabaseGuardianInteractiveSessionDecision(bool AllowPause, string Reason);

public sealed record DatabaseGuardianInteractiveSessionLease(
    int AuthorizedClientSessionId,
    IReadOnlyList<DatabaseGuardianInteractiveSession> BaselineSessions);
