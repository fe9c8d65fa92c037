using System.Collections.Generic;

namespace EvveVik.Application.DatabaseGuardian;

public enum DatabaseGuardianInteractiveSessionState
{
    Disconnected,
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
