/*
 * Decides whether an authorized client session may take a whole-machine lease that temporarily
 * turns protection off, and later whether that lease still holds. TryCreateLease and ValidateLease
 * both pass the raw snapshot through Normalize, which rejects malformed entries and sorts by
 * session id. The lease keeps the normalized snapshot as its baseline, and ValidateLease requires
 * the current snapshot to match it entry by entry. A decision carries a Boolean and a reason, and
 * the reason is empty on allow.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvveVik.Application.DatabaseGuardian;

public static class DatabaseGuardianInteractiveSessionPolicy
{
    /// <summary>
    /// Maps raw session flags to a lock state, and the meaning of 0 and 1 is swapped when the
    /// version is exactly 6.1. For example, flags 0 on version 10.0 give Locked, while flags 0 on
    /// 6.1 give Unlocked; any flag other than 0 or 1 gives Unknown.
    /// </summary>
    public static DatabaseGuardianInteractiveSessionLockState InterpretSessionLockState(int rawSessionFlags, int windowsMajorVersion, int windowsMinorVersion)
    {
        // A negative version component cannot be interpreted, so the state is reported as Unknown
        // rather than guessed.
        if (windowsMajorVersion < 0 || windowsMinorVersion < 0)
        {
            return DatabaseGuardianInteractiveSessionLockState.Unknown;
        }

        var before2012RDedicatedMeaning = windowsMajorVersion == 6 && windowsMinorVersion == 1;
        return rawSessionFlags switch
        {
            0 => before2012RDedicatedMeaning
                ? DatabaseGuardianInteractiveSessionLockState.Unlocked
                : DatabaseGuardianInteractiveSessionLockState.Locked,
            1 => before2012RDedicatedMeaning
                ? DatabaseGuardianInteractiveSessionLockState.Locked
                : DatabaseGuardianInteractiveSessionLockState.Unlocked,
            _ => DatabaseGuardianInteractiveSessionLockState.Unknown,
        };
    }

    /// <summary>
    /// Grants a lease only when the client session id is positive and that session is present,
    /// Active and Unlocked, and no other session is in an operable state. The checks run in that
    /// order, and the first failure is returned as the denial reason.
    /// </summary>
    public static DatabaseGuardianInteractiveSessionDecision TryCreateLease(
        IEnumerable<DatabaseGuardianInteractiveSession> sessions,
        int authorizedClientSessionId,
        out DatabaseGuardianInteractiveSessionLease? lease)
    {
        // Cleared first so that every denial leaves the out parameter null.
        lease = null;
        if (authorizedClientSessionId <= 0)
        {
            return Deny("授权工具箱不在交互会话中。");
        }

        var normalized = Normalize(sessions, out var error);
        if (error is not null)
        {
            return Deny(error);
        }

        var client = normalized.FirstOrDefault(item => item.SessionId == authorizedClientSessionId);
        if (client is null || client.State != DatabaseGuardianInteractiveSessionState.Active)
        {
            return Deny("授权工具箱所在会话不是 Active 状态。");
        }

        if (client.LockState != DatabaseGuardianInteractiveSessionLockState.Unlocked)
        {
            return Deny("授权工具箱所在会话已锁定或锁定状态不可验证。");
        }

        // Other sessions whose states are not listed in IsOperable do not block the lease. They
        // are still kept in the baseline, so a later change to them makes ValidateLease deny.
        var blocker = normalized.FirstOrDefault(item =>
            item.SessionId != authorizedClientSessionId && IsOperable(item.State));
        if (blocker is not null)
        {
            return Deny($"会话 {blocker.SessionId} 仍处于可操作状态，不能全机临时关闭守护。");
        }

        lease = new DatabaseGuardianInteractiveSessionLease(authorizedClientSessionId, normalized);
        return Allow();
    }

    public static DatabaseGuardianInteractiveSessionDecision ValidateLease(
        DatabaseGuardianInteractiveSessionLease lease,
        IEnumerable<DatabaseGuardianInteractiveSession> currentSessions)
    {
        ArgumentNullException.ThrowIfNull(lease);
        var normalized = Normalize(currentSessions, out var error);
        if (error is not null)
        {
            return Deny(error);
        }

        var client = normalized.FirstOrDefault(item => item.SessionId == lease.AuthorizedClientSessionId);
        if (client is null ||
            client.State != DatabaseGuardianInteractiveSessionState.Active ||
            client.LockState != DatabaseGuardianInteractiveSessionLockState.Unlocked)
        {
            return Deny("授权工具箱所在会话已断开、锁定、注销或不再 Active。");
        }

        // Both lists are ordered by session id, so an index-by-index walk detects any added,
        // removed or altered session. Example: baseline ids 2 and 5 against current ids 2, 5 and 7
        // fail on count; ids 2 and 5 against 2 and 6 fail at index 1. User identities are compared
        // ignoring case.
        var baseline = lease.BaselineSessions.OrderBy(item => item.SessionId).ToArray();
        if (baseline.Length != normalized.Count)
        {
            return Deny("交互会话集合发生变化。");
        }

        for (var index = 0; index < baseline.Length; index++)
        {
            var a = baseline[index];
            var b = normalized[index];
            if (a.SessionId != b.SessionId ||
                a.State != b.State ||
                a.LockState != b.LockState ||
                !string.Equals(a.UserIdentity, b.UserIdentity, StringComparison.OrdinalIgnoreCase))
            {
                return Deny($"交互会话 {a.SessionId} 的登录用户、连接或锁定状态发生变化。");
            }
        }

        return Allow();
    }

    /// <summary>
    /// Returns the snapshot sorted by session id. It returns an empty list plus an error for a null
    /// snapshot, a null entry, a non-positive or repeated id, an undefined connection state, or a
    /// lock state that is Unknown or undefined. An empty snapshot yields an empty list with no
    /// error, and both callers then deny because the client is not found.
    /// </summary>
    private static IReadOnlyList<DatabaseGuardianInteractiveSession> Normalize(
        IEnumerable<DatabaseGuardianInteractiveSession>? sessions,
        out string? error)
    {
        error = null;
        if (sessions is null)
        {
            error = "无法取得交互会话快照。";
            return Array.Empty<DatabaseGuardianInteractiveSession>();
        }

        var values = new List<DatabaseGuardianInteractiveSession>();
        var ids = new HashSet<int>();
        foreach (var session in sessions)
        {
            if (session is null || session.SessionId <= 0 || !ids.Add(session.SessionId))
            {
                error = "交互会话快照包含无效或重复的会话编号。";
                return Array.Empty<DatabaseGuardianInteractiveSession>();
            }
            if (!Enum.IsDefined(session.State))
            {
                error = $"交互会话 {session.SessionId} 的连接状态无效。";
                return Array.Empty<DatabaseGuardianInteractiveSession>();
            }
            if (session.LockState == DatabaseGuardianInteractiveSessionLockState.Unknown ||
                !Enum.IsDefined(session.LockState))
            {
                error = $"交互会话 {session.SessionId} 的锁定状态不可验证。";
                return Array.Empty<DatabaseGuardianInteractiveSession>();
            }

            // The record copy turns a null user identity into an empty string and trims it, so
            // later comparisons ignore surrounding whitespace.
            values.Add(session with { UserIdentity = (session.UserIdentity ?? string.Empty).Trim() });
        }

        return values.OrderBy(item => item.SessionId).ToArray();
    }

    private static bool IsOperable(DatabaseGuardianInteractiveSessionState state) =>
        state is DatabaseGuardianInteractiveSessionState.Active or
            DatabaseGuardianInteractiveSessionState.Connected or
            DatabaseGuardianInteractiveSessionState.ConnectQuery or
            DatabaseGuardianInteractiveSessionState.Shadow;

    private static DatabaseGuardianInteractiveSessionDecision Allow() => new(true, string.Empty);

    private static DatabaseGuardianInteractiveSessionDecision Deny(string reason) => new(false, reason);
}
