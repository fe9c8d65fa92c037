using System.Text.Json.Serialization;
using EvveVik.Application.DatabaseGuardian;

namespace EvveVik.App;

/// <summary>守护服务每轮扫描写出的 status.json 心跳。</summary>
internal sealed class DatabaseGuardianStatus
{
    public string State { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string ConfigurationToken { get; set; } = string.Empty;
    public string WorkerInstanceId { get; set; } = string.Empty;
    public int WorkerProcessId { get; set; }
    public int ScanIntervalSeconds { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
    public bool Enabled { get; set; }
    public bool Paused { get; set; }
    public int ProtectedCount { get; set; }
    public int PendingCount { get; set; }
    public int BlockedControlProcessCount { get; set; }
    public string LastBlockedControlProcess { get; set; } = string.Empty;
    public DateTimeOffset LastBlockedControlProcessAtUtc { get; set; }
    public bool ControlProcessGuardHealthy { get; set; }
    public bool ControlProcessGuardActive { get; set; }
    public long ControlProcessGuardGeneration { get; set; }
    public DateTimeOffset ControlProcessGuardLastScanUtc { get; set; }
    public string ControlProcessGuardLastError { get; set; } = string.Empty;
    public double ControlProcessGuardLastScanDurationMilliseconds { get; set; }
    public long ControlProcessGuardScanOverrunCount { get; set; }
    public bool ServiceSecurityHardened { get; set; }
    public bool ProtectionScanWarning { get; set; }
    public string LastError { get; set; } = string.Empty;
    public string[] WatchDirectories { get; set; } = [];
    public DatabaseGuardianProtectedFileStatus[]? ProtectedFiles { get; set; } = [];

    /// <summary>给维护窗口显示的一句话状态。</summary>
    [JsonIgnore]
    public string Summary
    {
        get
        {
            if (UpdatedAtUtc == default)
            {
                return State;
            }

            var age = DateTimeOffset.UtcNow - UpdatedAtUtc;
            var text = $"{State}（服务版本 {Version}）";
            if (Enabled && !Paused)
            {
                text += $"：已保护 {ProtectedCount} 个备份文件，等待稳定 {PendingCount} 个";
                text += ControlProcessGuardActive
                    ? ControlProcessGuardHealthy ? "；服务控制入口守护运行正常" : "；服务控制入口守护异常"
                    : "；服务控制入口守护未启用";
                if (BlockedControlProcessCount > 0)
                {
                    text += $"；已阻止控制程序 {BlockedControlProcessCount} 次";
                }
            }

            text += $"。最后心跳 {UpdatedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}";
            if (age > TimeSpan.FromSeconds(Math.Max(30, ScanIntervalSeconds * 3 + 3)))
            {
                text += "（心跳已超时，服务可能没有运行）";
            }

            return text;
        }
    }
}

internal sealed record DatabaseGuardianProtectedFileStatus(
    string FullPath,
    string FileName,
    long Length,
    DateTime LastWriteTimeUtc,
    DateTimeOffset ProtectedAtUtc);

/// <summary>SYSTEM 维护 helper 写出的 result.json。</summary>
internal sealed record DatabaseGuardianInstallResult(bool Success, string Message);

/// <summary>工具箱经维护管道发给 LocalSystem 守护服务的更新请求。</summary>
internal sealed record DatabaseGuardianMaintenanceBrokerRequest(
    int ProtocolVersion,
    int InstallerProcessId,
    DateTimeOffset RequestedAtUtc,
    DatabaseGuardianConfiguration Configuration);

/// <summary>首次安装后请求 LocalSystem 守护服务提交防停止锁定（COMMIT|…）。</summary>
internal sealed record DatabaseGuardianSecurityCommitRequest(
    int ProtocolVersion,
    int InstallerProcessId,
    DateTimeOffset RequestedAtUtc);
