namespace EvveVik.Application.DatabaseGuardian;

/// <summary>
/// Resolves an interrupted update: a recorded result decides directly, otherwise
/// the authenticated commit evidence for the candidate decides.
/// </summary>
public static class DatabaseGuardianMaintenanceCommitPolicy
{
    public static DatabaseGuardianMaintenanceRecoveryAction Decide(
        bool resultExists,
        bool resultReportsSuccess,
        bool authenticatedCommitEvidenceMatchesCandidate) => resultExists
        ? resultReportsSuccess
            ? DatabaseGuardianMaintenanceRecoveryAction.FinalizeCommittedRelease
            : DatabaseGuardianMaintenanceRecoveryAction.RollbackToPreviousRelease
        : authenticatedCommitEvidenceMatchesCandidate
            ? DatabaseGuardianMaintenanceRecoveryAction.FinalizeCommittedRelease
            : DatabaseGuardianMaintenanceRecoveryAction.RollbackToPreviousRelease;
}
