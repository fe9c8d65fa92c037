/*
 * A heartbeat counts as acceptable for running recovery only when warnings are allowed, the
 * guardian is enabled and not paused, and a protection-scan warning is flagged. The state must
 * also equal ProtectionScanWarningState exactly, and an error text must be present.
 */
using System;

namespace EvveVik.Application.DatabaseGuardian;

public static class DatabaseGuardianHeartbeatWarningPolicy
{
    public const string ProtectionScanWarningState = "守护运行中（有提醒）";

    public static bool IsAllowedForRunningRecovery(
        bool allowProtectionScanWarning,
        bool enabled,
        bool paused,
        bool protectionScanWarning,
        string state,
        string lastError)
    {
        return allowProtectionScanWarning
            && enabled
            && !paused
            && protectionScanWarning
            && string.Equals(state, ProtectionScanWarningState, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(lastError);
    }
}
