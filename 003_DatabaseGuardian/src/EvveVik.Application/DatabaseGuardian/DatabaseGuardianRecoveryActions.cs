namespace EvveVik.Application.DatabaseGuardian;

/// <summary>中断的恢复宿主升级如何收尾；两套叫法（策略与管理器）指同一个值。</summary>
public enum DatabaseGuardianInterruptedRecoveryHostUpgradeAction
{
    FailClosed,
    FinalizeCandidate,
    BeginRollbackHandoff,
    CompleteRollback,
    Indeterminate = FailClosed,
    CommitCandidate = FinalizeCandidate,
    HandoffRollback = BeginRollbackHandoff,
}

/// <summary>中断的维护（升级）事务如何收尾。</summary>
public enum DatabaseGuardianMaintenanceRecoveryAction
{
    FinalizeCommittedRelease,
    RollbackToPreviousRelease,
}
