/*
 * Chooses how to resume an interrupted recovery-host upgrade from whether the configured host, the
 * running host and the active pointer match the candidate or the previous release. The checks run
 * in a fixed order and the first match wins; any other combination fails closed.
 */
namespace EvveVik.Application.DatabaseGuardian;

public static class DatabaseGuardianInterruptedRecoveryHostUpgradePolicy
{
    public static DatabaseGuardianInterruptedRecoveryHostUpgradeAction Decide(
        bool configuredHostMatchesCandidate,
        bool configuredHostMatchesPrevious,
        bool runningHostMatchesCandidate,
        bool runningHostMatchesPrevious,
        bool activePointerCommitsCandidate,
        bool pointerStillCommitsPrevious)
    {
        if (activePointerCommitsCandidate &&
            configuredHostMatchesCandidate &&
            runningHostMatchesCandidate)
        {
            return DatabaseGuardianInterruptedRecoveryHostUpgradeAction.FinalizeCandidate;
        }

        // Example: pointer still on previous, running host on candidate and configured host on
        // previous begins a rollback handoff rather than completing it.
        if (pointerStillCommitsPrevious &&
            runningHostMatchesCandidate &&
            (configuredHostMatchesCandidate || configuredHostMatchesPrevious))
        {
            return DatabaseGuardianInterruptedRecoveryHostUpgradeAction.BeginRollbackHandoff;
        }

        if (pointerStillCommitsPrevious &&
            configuredHostMatchesPrevious &&
            runningHostMatchesPrevious)
        {
            return DatabaseGuardianInterruptedRecoveryHostUpgradeAction.CompleteRollback;
        }

        return DatabaseGuardianInterruptedRecoveryHostUpgradeAction.FailClosed;
    }
}
