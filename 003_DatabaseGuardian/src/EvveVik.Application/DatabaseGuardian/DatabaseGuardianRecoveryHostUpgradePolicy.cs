namespace EvveVik.Application.DatabaseGuardian;

public sealed record DatabaseGuardianRecoveryHostUpgradeDecision(DatabaseGuardianRecoveryHostUpgradeAction Action, string Reason);

/// <summary>独立恢复宿主只能原样保留或换成更高发布序号的签名版本。</summary>
public static class DatabaseGuardianRecoveryHostUpgradePolicy
{
    public static DatabaseGuardianRecoveryHostUpgradeDecision Evaluate(
        long previousSequence,
        string previousHash,
        long candidateSequence,
        string candidateHash)
    {
        if (candidateSequence == previousSequence &&
            string.Equals(previousHash, candidateHash, StringComparison.OrdinalIgnoreCase))
        {
            return new(DatabaseGuardianRecoveryHostUpgradeAction.NoChange, "恢复宿主已是同一签名版本。");
        }

        if (candidateSequence > previousSequence)
        {
            return new(DatabaseGuardianRecoveryHostUpgradeAction.SwitchToCandidate, "候选恢复宿主发布序号更高。");
        }

        return new(
            DatabaseGuardianRecoveryHostUpgradeAction.Reject,
            candidateSequence == previousSequence
                ? "同一发布序号的恢复宿主程序摘要不同，已拒绝替换。"
                : "候选恢复宿主发布序号低于当前宿主，已拒绝降级。");
    }
}
