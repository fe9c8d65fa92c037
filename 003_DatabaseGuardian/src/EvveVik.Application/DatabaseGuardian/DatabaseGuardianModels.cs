namespace EvveVik.Application.DatabaseGuardian;

/// <summary>
/// 恢复期间宿主升级判定
/// </summary>
public enum DatabaseGuardianRecoveryHostUpgradeAction
{
    /// <summary>
    /// 无需切换
    /// </summary>
    NoChange = 0,

    /// <summary>
    /// 切换到候选服务端
    /// </summary>
    SwitchToCandidate = 1,

    /// <summary>
    /// 拒绝恢复
    /// </summary>
    Reject = 2,

    /// <summary>
    /// 同 <see cref="Reject"/>（管理器里的叫法）
    /// </summary>
    Refuse = Reject
}
