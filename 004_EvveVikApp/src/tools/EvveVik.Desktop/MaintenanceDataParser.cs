/*
 * Immutable record types that carry maintenance data: log rows, a server health summary with its
 * warning and critical counts, database backup schedules, database file sizes, and a shrink plan
 * for one data file.
 */
using System;

namespace EvveVik.App;

internal sealed record MaintenanceLogRow(DateTime LogTime, string LogType, string Operation, string Result, string Detail, string ComputerName, string OperatorName);
internal sealed record ServerHealthReport(string Summary, int WarningCount, int CriticalCount)
{
    /// <summary>
    /// True when either count is above zero; for example, 0 warnings and 1 critical gives true.
    /// </summary>
    public bool HasProblems => WarningCount > 0 || CriticalCount > 0;
}
internal sealed record DatabaseBackupSchedule(int Id, string DatabaseName, TimeSpan BackupTime, string BackupDirectory, bool Enabled, string TargetType = "Local", string RemotePath = "", string Endpoint = "", string Bucket = "", string AccessKey = "", string SecretCipher = "", string RemoteUser = "", string RemotePasswordCipher = "", int RetentionDays = 30, string SecondaryDirectory = "", bool DeleteSecondaryAfterCopy = false, string TargetServer = "", string TargetUser = "", string TargetPasswordCipher = "")
{
    /// <summary>
    /// Shows the time as hh:mm and adds the second directory only when it is not blank. It then
    /// adds RemotePath only when TargetType is exactly "SMB", or Bucket when TargetType starts with
    /// "S3" (case-sensitive); "Local" adds nothing.
    /// </summary>
    public string Display => $"{BackupTime:hh\\:mm}  实例：{TargetServer}  数据库：{DatabaseName}  保留{RetentionDays}天  主目录：{BackupDirectory}" + (string.IsNullOrWhiteSpace(SecondaryDirectory) ? "" : "  → 第二目录：" + SecondaryDirectory + (DeleteSecondaryAfterCopy ? "（校验后删除副本）" : "")) + (TargetType == "SMB" ? "  → NAS：" + RemotePath : TargetType.StartsWith("S3", StringComparison.Ordinal) ? "  → 国内云：" + Bucket : "");
}
internal sealed record DatabaseFileInfo(string LogicalName, string PhysicalName, string FileType, long SizeMb, long UsedMb, long FreeMb);
internal sealed record DataFileOptimizationPlan(DatabaseFileInfo File, int TargetMb, long ReserveMb, bool Recommended, string Summary);
