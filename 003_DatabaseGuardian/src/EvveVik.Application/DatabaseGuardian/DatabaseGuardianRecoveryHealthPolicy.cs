namespace EvveVik.Application.DatabaseGuardian;

public sealed record DatabaseGuardianRecoveryHealthDecision(bool IsAcceptable, string Reason, bool RequireControlGuard);

/// <summary>按配置的启用状态判断一条服务心跳的运行模式是否可接受，以及是否还须核验进程入口守护。</summary>
public static class DatabaseGuardianRecoveryHealthPolicy
{
    public static DatabaseGuardianRecoveryHealthDecision Evaluate(
        bool configurationEnabled,
        bool statusEnabled,
        bool statusPaused,
        bool allowAuthenticatedPause,
        bool controlGuardActive,
        int protectedCount,
        int pendingCount,
        int visibilityCount)
    {
        if (configurationEnabled != statusEnabled)
        {
            return new(false, "服务启用状态与本次配置不一致", false);
        }

        if (protectedCount < 0 || pendingCount < 0 || visibilityCount < 0 || visibilityCount > protectedCount)
        {
            return new(false, "服务状态中的保护计数不一致", false);
        }

        if (!configurationEnabled)
        {
            if (statusPaused || controlGuardActive || protectedCount != 0 || pendingCount != 0)
            {
                return new(false, "守护已关闭，但服务仍持有文件句柄或入口守护", false);
            }

            return new(true, string.Empty, false);
        }

        if (statusPaused)
        {
            return allowAuthenticatedPause
                ? new(true, string.Empty, false)
                : new(false, "服务处于临时关闭状态", false);
        }

        return new(true, string.Empty, controlGuardActive);
    }
}
