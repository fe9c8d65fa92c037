using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Net.NetworkInformation;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using EvveVik.Application.DTOs;
using EvveVik.Application.LegacySql;
using EvveVik.App.ViewModels;
namespace EvveVik.App;

internal static class DatabaseMaintenanceService
{
    /// <summary>
    /// Creates the log table and its time index only when they are absent, so the method can be
    /// called before every log read or write. The index check queries sysindexes by name.
    /// </summary>
    public static async Task EnsureLogTableAsync(MainViewModel vm, CancellationToken token = default)
    {
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await new SqlCommand("IF OBJECT_ID(N'JWDatabaseMaintenanceLog',N'U') IS NULL CREATE TABLE JWDatabaseMaintenanceLog(Id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,LogTime datetime NOT NULL DEFAULT GETDATE(),LogType nvarchar(30) NOT NULL,Operation nvarchar(100) NOT NULL,Result nvarchar(30) NOT NULL,Detail nvarchar(2000) NOT NULL DEFAULT N'',ComputerName nvarchar(128) NOT NULL DEFAULT N'',OperatorNo nvarchar(40) NOT NULL DEFAULT N'',OperatorName nvarchar(100) NOT NULL DEFAULT N'',UniqueKey nvarchar(200) NULL); IF NOT EXISTS(SELECT 1 FROM sysindexes WHERE name='IX_JWDatabaseMaintenanceLog_Time') CREATE INDEX IX_JWDatabaseMaintenanceLog_Time ON JWDatabaseMaintenanceLog(LogTime DESC)", cn).ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Appends one row to the maintenance log and stamps it with this machine's name and the view
    /// model's operator number and name, using empty strings when those are null. When uniqueKey is
    /// given, the insert is skipped if a row with that key already exists. The health checks build
    /// their keys from the current date, so the same finding is recorded at most once per day.
    /// </summary>
    public static async Task WriteLogAsync(MainViewModel vm, string type, string operation, string result, string detail, string? uniqueKey = null, CancellationToken token = default)
    {
        // Runs before every write, so each call opens one connection for the table check and a
        // second one for the insert.
        await EnsureLogTableAsync(vm, token);
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        var sql = uniqueKey is null
            ? "INSERT JWDatabaseMaintenanceLog(LogType,Operation,Result,Detail,ComputerName,OperatorNo,OperatorName) VALUES(@type,@op,@result,@detail,@computer,@no,@name)"
            : "IF NOT EXISTS(SELECT 1 FROM JWDatabaseMaintenanceLog WHERE UniqueKey=@key) INSERT JWDatabaseMaintenanceLog(LogType,Operation,Result,Detail,ComputerName,OperatorNo,OperatorName,UniqueKey) VALUES(@type,@op,@result,@detail,@computer,@no,@name,@key)";
        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@type", type); cmd.Parameters.AddWithValue("@op", operation); cmd.Parameters.AddWithValue("@result", result);
        // Detail is cut to 2000 characters to fit the nvarchar(2000) column. A 2500-character
        // event message keeps only its first 2000 characters.
        cmd.Parameters.AddWithValue("@detail", detail.Length > 2000 ? detail[..2000] : detail); cmd.Parameters.AddWithValue("@computer", Environment.MachineName);
        cmd.Parameters.AddWithValue("@no", vm.EmployeeNumber ?? ""); cmd.Parameters.AddWithValue("@name", vm.EmployeeName ?? "");
        if (uniqueKey is not null) cmd.Parameters.AddWithValue("@key", uniqueKey);
        await cmd.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Returns the newest log rows first, ordered by the identity Id and not by LogTime. The
    /// requested count is clamped to the range 1 to 2000 before it is written into the TOP clause,
    /// so 0 becomes 1 and 5000 becomes 2000.
    /// </summary>
    public static async Task<IReadOnlyList<MaintenanceLogRow>> LoadLogsAsync(MainViewModel vm, int count = 500, CancellationToken token = default)
    {
        await EnsureLogTableAsync(vm, token); await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand($"SELECT TOP {Math.Clamp(count, 1, 2000)} LogTime,LogType,Operation,Result,Detail,ComputerName,OperatorName FROM JWDatabaseMaintenanceLog ORDER BY Id DESC", cn);
        var rows = new List<MaintenanceLogRow>(); await using var rd = await cmd.ExecuteReaderAsync(token);
        while (await rd.ReadAsync(token)) rows.Add(new MaintenanceLogRow(Convert.ToDateTime(rd[0]), Convert.ToString(rd[1]) ?? "", Convert.ToString(rd[2]) ?? "", Convert.ToString(rd[3]) ?? "", Convert.ToString(rd[4]) ?? "", Convert.ToString(rd[5]) ?? "", Convert.ToString(rd[6]) ?? ""));
        return rows;
    }

    /// <summary>
    /// Reads the Windows System event log for the last seven days. An entry is kept if its source
    /// is one of the listed storage-related sources, or if it is an error or warning whose message
    /// contains "disk". At most the 200 newest entries are kept, and each one is written with a key
    /// built from machine, source, instance id and ISO timestamp, so rescanning the same period
    /// adds no duplicate rows.
    /// </summary>
    public static async Task ScanSystemDiskLogsAsync(MainViewModel vm, CancellationToken token = default)
    {
        var since = DateTime.Now.AddDays(-7);
        var sources = new HashSet<string>(new[] { "disk", "ntfs", "storahci", "iaStorA", "volmgr", "partmgr" }, StringComparer.OrdinalIgnoreCase);
        using var log = new EventLog("System");
        var entries = log.Entries.Cast<EventLogEntry>()
            .Where(x => x.TimeGenerated >= since && (sources.Contains(x.Source) || (x.EntryType is EventLogEntryType.Error or EventLogEntryType.Warning && x.Message.Contains("disk", StringComparison.OrdinalIgnoreCase))))
            .OrderByDescending(x => x.TimeGenerated).Take(200).ToList();
        foreach (var e in entries)
        {
            var key = $"EVT:{Environment.MachineName}:{e.Source}:{e.InstanceId}:{e.TimeGenerated:O}";
            await WriteLogAsync(vm, "系统巡检", e.Source, e.EntryType.ToString(), $"事件ID={e.InstanceId}；{e.Message}", key, token);
        }
        // The summary row has no unique key, so every scan adds one, even when no events were
        // found.
        await WriteLogAsync(vm, "系统巡检", "硬盘及文件系统日志扫描", "完成", $"扫描最近7天，发现并登记 {entries.Count} 条相关事件。", token: token);
    }

    /// <summary>
    /// Builds the health report in four stages that share the findings list and the two counters:
    /// the event log scan, log file size per database, free space per drive that holds database
    /// files, and database status flags. Each stage writes its own log rows. A final summary row
    /// and the returned report carry the counts. Failures in the first three stages are caught and
    /// counted, while an error in the status query propagates to the caller.
    /// </summary>
    public static async Task<ServerHealthReport> InspectServerHealthAsync(MainViewModel vm, CancellationToken token = default)
    {
        var findings = new List<string>();
        var warningCount = 0; var severeCount = 0;
        // A failed event log read counts as a warning rather than aborting the inspection.
        try { await ScanSystemDiskLogsAsync(vm, token); }
        catch (Exception ex) { warningCount++; findings.Add("[提醒] Windows 磁盘/文件系统事件日志无法读取：" + ex.Message); await WriteLogAsync(vm, "系统巡检", "Windows磁盘事件日志", "失败", ex.Message, $"HEALTH:EVENTLOG:{DateTime.Today:yyyyMMdd}", token); }

        var databases = await LoadDatabasesAsync(vm, token);
        // Maps each drive root to the database files on it, for example "D:\" to
        // "sales/sales_log(日志)". The drive stage checks only drives that appear here.
        var driveFiles = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var database in databases)
        {
            // Cancellation is checked between databases. The catch below does not catch it because
            // the check is outside the try.
            token.ThrowIfCancellationRequested();
            try
            {
                var files = await LoadFilesAsync(vm, database, token);
                foreach (var item in files)
                {
                    var root = Path.GetPathRoot(item.PhysicalName);
                    if (!string.IsNullOrWhiteSpace(root))
                    {
                        if (!driveFiles.TryGetValue(root, out var paths)) driveFiles[root] = paths = new List<string>();
                        paths.Add($"{database}/{item.LogicalName}({item.FileType})");
                    }
                    // Usage is a percentage of allocated size; a file with zero size counts as 0%
                    // so no division by zero occurs.
                    var usage = item.SizeMb <= 0 ? 0 : item.UsedMb * 100.0 / item.SizeMb;
                    // Only log files are judged. A log file is a risk at 20480 MB or more, or at
                    // 85% used or more. Example: a 30000 MB log that is 80% used is a risk because
                    // of its size, and not severe because it is under 51200 MB and under 95% used,
                    // so it adds one warning.
                    var logGrowthRisk = item.FileType == "日志" && (item.SizeMb >= 20480 || usage >= 85);
                    if (!logGrowthRisk) continue;
                    var severe = item.SizeMb >= 51200 || usage >= 95;
                    if (severe) severeCount++; else warningCount++;
                    var level = severe ? "严重" : "提醒";
                    var detail = $"数据库={database}；日志={item.LogicalName}；物理文件={item.PhysicalName}；大小={item.SizeMb:N0}MB；已用={item.UsedMb:N0}MB（{usage:N1}%）；内部空闲={item.FreeMb:N0}MB。请检查长事务、恢复模式和日志备份，不要直接删除日志文件。";
                    findings.Add($"[{level}] {detail}");
                    // The key includes date, database, logical name and level, so a log file that
                    // grows from warning to severe on the same day is logged again under the new
                    // level.
                    await WriteLogAsync(vm, "容量巡检", "数据库日志异常增大", level, detail, $"HEALTH:LOG:{DateTime.Today:yyyyMMdd}:{database}:{item.LogicalName}:{level}", token);
                }
            }
            catch (Exception ex)
            {
                // A database whose file list cannot be read adds a warning, and the loop continues
                // with the next database.
                warningCount++;
                findings.Add($"[提醒] {database} 文件信息读取失败：{ex.Message}");
                await WriteLogAsync(vm, "容量巡检", "数据库文件检查", "失败", $"数据库={database}；{ex.Message}", $"HEALTH:FILE:{DateTime.Today:yyyyMMdd}:{database}", token);
            }
        }

        foreach (var item in driveFiles)
        {
            try
            {
                // A drive is severe below 10 GB or below 8% free, and a warning below 20 GB or
                // below 15% free. Example: 500 GB total with 60 GB free is 12% free, which is not
                // severe but is a warning because 12% is under 15%.
                var drive = new DriveInfo(item.Key);
                // An unready drive is turned into an exception so that it takes the same severe
                // path as any other failure in the catch block.
                if (!drive.IsReady) throw new IOException("磁盘未就绪");
                var freeGb = drive.AvailableFreeSpace / 1024d / 1024d / 1024d;
                var totalGb = drive.TotalSize / 1024d / 1024d / 1024d;
                var percent = drive.TotalSize <= 0 ? 0 : drive.AvailableFreeSpace * 100.0 / drive.TotalSize;
                var severe = freeGb < 10 || percent < 8;
                var warning = !severe && (freeGb < 20 || percent < 15);
                var level = severe ? "严重" : warning ? "提醒" : "正常";
                if (severe) severeCount++; else if (warning) warningCount++;
                // Distinct removes repeated entries when the same file label was added more than
                // once for a drive.
                var detail = $"磁盘={drive.Name}；总容量={totalGb:N1}GB；可用={freeGb:N1}GB（{percent:N1}%）；数据库文件={string.Join("、", item.Value.Distinct())}";
                findings.Add($"[{level}] {detail}");
                await WriteLogAsync(vm, "容量巡检", "数据库所在磁盘空间", level, detail, $"HEALTH:DISK:{DateTime.Today:yyyyMMdd}:{drive.Name}:{level}", token);
            }
            catch (Exception ex)
            {
                // A drive that cannot be inspected is counted as severe, unlike the file-read
                // failures above, which count as warnings.
                severeCount++;
                findings.Add($"[严重] 磁盘 {item.Key} 无法检查：{ex.Message}");
                await WriteLogAsync(vm, "容量巡检", "数据库所在磁盘空间", "严重", $"磁盘={item.Key}；无法检查：{ex.Message}", $"HEALTH:DISK:{DateTime.Today:yyyyMMdd}:{item.Key}:ERROR", token);
            }
        }

        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using (var cmd = new SqlCommand("SELECT name,status FROM master..sysdatabases WHERE name NOT IN('master','model','msdb','tempdb')", cn))
        {
            await using var rd = await cmd.ExecuteReaderAsync(token);
            while (await rd.ReadAsync(token))
            {
                var name = Convert.ToString(rd[0]) ?? "";
                var status = Convert.ToInt32(rd[1]);
                // A database is reported only if at least one of the bits 0x100, 0x200 or 0x20 is
                // set in its sysdatabases status. Status 1056 is 0x420, which contains 0x20, so it
                // is reported with loading shown as true.
                var suspect = (status & 0x100) != 0; var offline = (status & 0x200) != 0; var loading = (status & 0x20) != 0;
                if (!suspect && !offline && !loading) continue;
                severeCount++;
                var detail = $"数据库={name}；状态标志={status}；疑似损坏={suspect}；脱机={offline}；正在装载={loading}";
                findings.Add($"[严重] {detail}");
                await WriteLogAsync(vm, "数据库巡检", "数据库状态异常", "严重", detail, $"HEALTH:DBSTATE:{DateTime.Today:yyyyMMdd}:{name}:{status}", token);
            }
        }

        // An inspection with no findings still yields one normal line, so the report text is never
        // empty.
        if (findings.Count == 0) findings.Add("[正常] 未发现需要提醒的数据库服务器异常。");
        var text = $"巡检完成：严重 {severeCount} 项，提醒 {warningCount} 项。\r\n\r\n" + string.Join("\r\n", findings);
        // The overall result is severe if any severe item exists, otherwise a warning if any
        // warning exists, otherwise normal. The key holds both counts, so a rerun on the same day
        // with different counts adds a new summary row.
        await WriteLogAsync(vm, "数据库巡检", "服务器健康巡检汇总", severeCount > 0 ? "严重" : warningCount > 0 ? "提醒" : "正常", text, $"HEALTH:SUMMARY:{DateTime.Today:yyyyMMdd}:{severeCount}:{warningCount}", token);
        return new ServerHealthReport(text, warningCount, severeCount);
    }

    /// <summary>
    /// Lists user tables of the given database in name order. The LIKE pattern escapes the
    /// underscore, so only names that begin with the literal "dt_" are skipped.
    /// </summary>
    public static async Task<IReadOnlyList<string>> LoadUserTablesAsync(MainViewModel vm, string database, CancellationToken token = default)
    {
        ValidateName(database);
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand("USE [" + database + "]; SELECT name FROM sysobjects WHERE xtype='U' AND name NOT LIKE 'dt[_]%' ORDER BY name", cn);
        var rows = new List<string>(); await using var rd = await cmd.ExecuteReaderAsync(token);
        while (await rd.ReadAsync(token)) rows.Add(Convert.ToString(rd[0]) ?? "");
        return rows;
    }

    /// <summary>
    /// Exports or imports each table through the bcp command-line tool, one process per table,
    /// using the file "&lt;table&gt;.txt" in the directory. Files use character mode with
    /// tab-separated fields and newline row ends. Credentials come from the view model's backup
    /// connection parameters. Table names are de-duplicated without regard to case, and an empty
    /// selection throws before any process starts. The first failing table throws, and tables
    /// already processed stay done.
    /// </summary>
    public static async Task RunBcpAsync(MainViewModel vm, string database, IEnumerable<string> tables, string directory, bool import, IProgress<string>? progress = null, CancellationToken token = default)
    {
        Directory.CreateDirectory(directory);
        var p = vm.GetBackupConnectionParameters();
        var password = SecureToString(p.Password);
        var list = tables.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0) throw new InvalidOperationException("请至少选择一个数据表。");
        foreach (var table in list)
        {
            ValidateName(table);
            var file = Path.Combine(directory, table + ".txt");
            // For an import, a missing file throws before bcp is started for that table. Earlier
            // tables have already been imported by then.
            if (import && !File.Exists(file)) throw new FileNotFoundException("找不到导入文件：" + file);
            progress?.Report(table);
            var psi = new ProcessStartInfo("bcp.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(database + ".dbo." + table);
            psi.ArgumentList.Add(import ? "in" : "out");
            psi.ArgumentList.Add(file);
            psi.ArgumentList.Add("-S"); psi.ArgumentList.Add(p.Server);
            psi.ArgumentList.Add("-U"); psi.ArgumentList.Add(p.UserName ?? "");
            psi.ArgumentList.Add("-P"); psi.ArgumentList.Add(password);
            // The terminators are passed as the two-character texts backslash-t and backslash-n,
            // which bcp reads as tab and newline.
            psi.ArgumentList.Add("-c"); psi.ArgumentList.Add("-t"); psi.ArgumentList.Add("\\t"); psi.ArgumentList.Add("-r"); psi.ArgumentList.Add("\\n");
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("无法启动BCP，请确认SQL Server客户端工具已安装。");
            // Standard output and standard error are read concurrently before waiting for exit. A
            // process that fills a redirected pipe nobody reads would otherwise block, and
            // WaitForExitAsync would never finish.
            var outputTask = process.StandardOutput.ReadToEndAsync(token);
            var errorTask = process.StandardError.ReadToEndAsync(token);
            await process.WaitForExitAsync(token);
            var output = await outputTask; var error = await errorTask;
            // The error message includes both captured streams, because bcp may report the cause
            // on either one.
            if (process.ExitCode != 0) throw new InvalidOperationException($"{table} BCP{(import ? "导入" : "导出")}失败：{error}\n{output}");
        }
    }

    /// <summary>
    /// Connection settings that the scheduled agent reads from disk. The password is kept only in
    /// its DPAPI-protected Base64 form.
    /// </summary>
    private sealed record AgentConfig(string Server, string Database, string User, string PasswordCipher);
    /// <summary>
    /// The file lives under the machine-wide application data folder, so the task running as SYSTEM
    /// reads the same file that the interactive user wrote.
    /// </summary>
    private static string AgentConfigPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvveVik", "backup-agent.json");

    /// <summary>
    /// Saves the current backup connection to the agent config, then registers a task through
    /// schtasks that runs this executable with the agent argument every minute as SYSTEM at the
    /// highest run level. /F replaces an existing task of the same name. The call is started with
    /// the runas verb so that Windows asks for elevation. Any non-zero exit code, or a process that
    /// never started, becomes one error that tells the user to run the program as administrator.
    /// </summary>
    public static void InstallSystemBackupTask(MainViewModel vm)
    {
        var p = vm.GetBackupConnectionParameters();
        var password = SecureToString(p.Password);
        Directory.CreateDirectory(Path.GetDirectoryName(AgentConfigPath)!);
        // The config is written before the task is created, so a failed task installation still
        // leaves an updated config file.
        File.WriteAllText(AgentConfigPath, JsonSerializer.Serialize(new AgentConfig(p.Server, p.Database, p.UserName ?? "", Protect(password))), Encoding.UTF8);
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("无法取得程序路径。");
        var args = $"/Create /TN \"melbelor-数据库自动备份\" /SC MINUTE /MO 1 /RU SYSTEM /RL HIGHEST /TR \"\\\"{exe}\\\" --database-backup-agent\" /F";
        var psi = new ProcessStartInfo("schtasks.exe", args) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        using var process = Process.Start(psi); process?.WaitForExit(15000);
        if (process is null || process.ExitCode != 0) throw new InvalidOperationException("安装系统自动备份任务失败，请使用管理员身份运行本程序后重试。");
    }

    /// <summary>
    /// Runs the backup schedules that are due this minute, using the saved agent config. It returns
    /// quietly when there is no config file. Because the task fires every minute, a schedule is due
    /// only when BackupTime equals the current HH:mm and LastRunDate is not today. A schedule at
    /// "02:30" therefore runs once in the 02:30 minute, and after a failure it is not retried until
    /// the next day.
    /// </summary>
    public static async Task RunAgentAsync(CancellationToken token = default)
    {
        if (!File.Exists(AgentConfigPath)) return;
        var config = JsonSerializer.Deserialize<AgentConfig>(await File.ReadAllTextAsync(AgentConfigPath, token));
        if (config is null) return;
        var password = Unprotect(config.PasswordCipher);
        // A "tcp:" prefix is stripped so that the connection string adds it exactly once. Both
        // "tcp:srv" and "srv" become "Data Source=tcp:srv".
        var server = config.Server.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase) ? config.Server[4..] : config.Server;
        var connectionString = $"Data Source=tcp:{server};Initial Catalog={config.Database};User ID={config.User};Password={password};Connect Timeout=15;Encrypt=False;TrustServerCertificate=True;Application Name=SolnetixBackupAgent;";
        var legacy = $"Provider=SQLOLEDB;Data Source={server};Initial Catalog={config.Database};User ID={config.User};Password={password};Connect Timeout=15;Persist Security Info=False;";
        await using var cn = new SqlConnection(connectionString, legacy); await cn.OpenAsync(token);
        // Adds the six later schedule columns when they are missing, so the nineteen-column SELECT
        // below also works against an older schedule table.
        await using var upgrade = new SqlCommand("IF COL_LENGTH('JWDatabaseBackupSchedule','RetentionDays') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD RetentionDays int NOT NULL DEFAULT 30; IF COL_LENGTH('JWDatabaseBackupSchedule','SecondaryDirectory') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD SecondaryDirectory nvarchar(500) NOT NULL DEFAULT N''; IF COL_LENGTH('JWDatabaseBackupSchedule','DeleteSecondaryAfterCopy') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD DeleteSecondaryAfterCopy bit NOT NULL DEFAULT 0; IF COL_LENGTH('JWDatabaseBackupSchedule','TargetServer') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD TargetServer nvarchar(300) NOT NULL DEFAULT N''; IF COL_LENGTH('JWDatabaseBackupSchedule','TargetUser') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD TargetUser nvarchar(200) NOT NULL DEFAULT N''; IF COL_LENGTH('JWDatabaseBackupSchedule','TargetPasswordCipher') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD TargetPasswordCipher nvarchar(2000) NOT NULL DEFAULT N''", cn);
        await upgrade.ExecuteNonQueryAsync(token);
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var list = new List<DatabaseBackupSchedule>();
        await using (var cmd = new SqlCommand("SELECT Id,DatabaseName,BackupTime,BackupDirectory,Enabled,TargetType,RemotePath,Endpoint,Bucket,AccessKey,SecretCipher,RemoteUser,RemotePasswordCipher,RetentionDays,SecondaryDirectory,DeleteSecondaryAfterCopy,TargetServer,TargetUser,TargetPasswordCipher FROM JWDatabaseBackupSchedule WHERE Enabled=1 AND BackupTime=@time AND ISNULL(LastRunDate,'')<>@today", cn))
        {
            cmd.Parameters.AddWithValue("@time", DateTime.Now.ToString("HH:mm")); cmd.Parameters.AddWithValue("@today", today);
            await using var rd = await cmd.ExecuteReaderAsync(token);
            while (await rd.ReadAsync(token)) list.Add(ReadSchedule(rd));
        }
        foreach (var item in list)
        {
            try
            {
                // The config's server, user and password act as fallbacks for schedules that have
                // no target credentials of their own.
                var path = await BackupScheduleAsync(item, config.Server, config.User, password, token);
                await FinishBackupAsync(item, path, item.RemoteUser, Unprotect(item.RemotePasswordCipher), token);
                // LastRunDate is set only after the backup and all transfers succeed, which
                // prevents a second run later on the same day.
                await using var update = new SqlCommand("UPDATE JWDatabaseBackupSchedule SET LastRunDate=@today WHERE Id=@id", cn); update.Parameters.AddWithValue("@today", today); update.Parameters.AddWithValue("@id", item.Id); await update.ExecuteNonQueryAsync(token);
            }
            catch (Exception ex)
            {
                try
                {
                    // The failure row is inserted only if the log table exists, and without
                    // operator columns because the agent has no logged-in user. Any error while
                    // logging is swallowed, so one broken schedule does not stop the remaining
                    // ones.
                    await using var log = new SqlCommand("IF OBJECT_ID(N'JWDatabaseMaintenanceLog',N'U') IS NOT NULL INSERT JWDatabaseMaintenanceLog(LogType,Operation,Result,Detail,ComputerName) VALUES(@type,@op,@result,@detail,@computer)", cn);
                    log.Parameters.AddWithValue("@type", "数据库备份"); log.Parameters.AddWithValue("@op", item.TargetServer + "/" + item.DatabaseName); log.Parameters.AddWithValue("@result", "失败");
                    log.Parameters.AddWithValue("@detail", ex.Message.Length > 2000 ? ex.Message[..2000] : ex.Message); log.Parameters.AddWithValue("@computer", Environment.MachineName);
                    await log.ExecuteNonQueryAsync(token);
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Copies a SecureString into a managed string. The unmanaged buffer is zeroed and freed in
    /// finally, even if the copy throws, and a null input yields "".
    /// </summary>
    private static string SecureToString(System.Security.SecureString? value)
    {
        if (value is null) return "";
        var ptr = IntPtr.Zero;
        try { ptr = Marshal.SecureStringToGlobalAllocUnicode(value); return Marshal.PtrToStringUni(ptr) ?? ""; }
        finally { if (ptr != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(ptr); }
    }

    /// <summary>
    /// Chooses a backup folder on the ready fixed drive with the most free space. The system drive
    /// and every drive that holds one of the given database files are excluded first. If no such
    /// drive exists, it falls back to any non-system fixed drive, even one that holds database
    /// files. If that fails too, it throws. Example: with the system on C:, data on D: and empty
    /// drives E: and F:, the drive with more free space of E: and F: wins.
    /// </summary>
    public static string GetRecommendedBackupDirectory(IEnumerable<DatabaseFileInfo> files)
    {
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { systemRoot };
        foreach (var f in files)
        {
            var root = Path.GetPathRoot(f.PhysicalName);
            if (!string.IsNullOrWhiteSpace(root)) excluded.Add(root);
        }
        var drive = DriveInfo.GetDrives()
            .Where(x => x.IsReady && x.DriveType == DriveType.Fixed && !excluded.Contains(x.RootDirectory.FullName))
            .OrderByDescending(x => x.AvailableFreeSpace)
            .FirstOrDefault()
            ?? DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Fixed && !string.Equals(x.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.AvailableFreeSpace).FirstOrDefault();
        if (drive is null) throw new InvalidOperationException("未找到可用的非系统备份磁盘，请手工指定目录。请勿把备份放在数据库文件所在盘。");
        return Path.Combine(drive.RootDirectory.FullName, "佳为数据库备份");
    }

    /// <summary>
    /// Checks the chief-manager flag first and only then queries the server, so a user without the
    /// flag never opens a connection here.
    /// </summary>
    public static async Task EnsureLocalChiefAsync(MainViewModel vm, CancellationToken token = default)
    {
        if (!vm.IsChiefManager) throw new InvalidOperationException("只有总管或已登录的维护人员可以使用数据库维护。");
        if (!await IsLocalServerAsync(vm, token)) throw new InvalidOperationException("本功能只能在数据库服务器本机使用。");
    }

    /// <summary>
    /// Treats the server as local when SERVERPROPERTY('MachineName') equals this computer's name
    /// without regard to case. A null or blank server answer gives false.
    /// </summary>
    private static async Task<bool> IsLocalServerAsync(MainViewModel vm, CancellationToken token = default)
    {
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand("SELECT CAST(SERVERPROPERTY('MachineName') AS varchar(128))", cn);
        var serverName = Convert.ToString(await cmd.ExecuteScalarAsync(token))?.Trim();
        return !string.IsNullOrWhiteSpace(serverName) && string.Equals(serverName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lists user databases by name through the view model's connection, leaving out master, model,
    /// msdb and tempdb.
    /// </summary>
    public static async Task<IReadOnlyList<string>> LoadDatabasesAsync(MainViewModel vm, CancellationToken token = default)
    {
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand("SELECT name FROM master..sysdatabases WHERE name NOT IN('master','model','msdb','tempdb') ORDER BY name", cn);
        var result = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token)) result.Add(Convert.ToString(reader[0]) ?? string.Empty);
        return result;
    }

    /// <summary>
    /// Same listing as the other overload, but it connects to master on an explicit server with
    /// explicit credentials, so it does not depend on a logged-in view model.
    /// </summary>
    public static async Task<IReadOnlyList<string>> LoadDatabasesAsync(string server, string user, string password, CancellationToken token = default)
    {
        await using var cn = CreateConnection(server, "master", user, password);
        await cn.OpenAsync(token);
        await using var cmd = new SqlCommand("SELECT name FROM master..sysdatabases WHERE name NOT IN('master','model','msdb','tempdb') ORDER BY name", cn);
        var result = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token)) result.Add(Convert.ToString(reader[0]) ?? "");
        return result;
    }

    /// <summary>
    /// Returns every file of a database, data files before log files and each group in name order.
    /// Files whose status has bit 64 set are labelled as log. size and SpaceUsed count 8 KB pages,
    /// so 12800 pages become 12800*8/1024 = 100 MB. Integer division rounds down, so 100 pages give
    /// 0 MB.
    /// </summary>
    public static async Task<IReadOnlyList<DatabaseFileInfo>> LoadFilesAsync(MainViewModel vm, string database, CancellationToken token = default)
    {
        ValidateName(database);
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        var sql = "USE [" + database + "]; SELECT RTRIM(name),RTRIM(filename),CASE WHEN (status & 64)=64 THEN '日志' ELSE '数据' END,size,ISNULL(FILEPROPERTY(name,'SpaceUsed'),0) FROM sysfiles ORDER BY CASE WHEN (status & 64)=64 THEN 1 ELSE 0 END,name";
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 60 };
        var result = new List<DatabaseFileInfo>();
        await using var reader = await cmd.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
        {
            var size = Convert.ToInt64(reader[3]);
            var used = Convert.ToInt64(reader[4]);
            var sizeMb = size * 8 / 1024;
            var usedMb = used * 8 / 1024;
            // Free space is clamped at zero, so rounding in the two megabyte figures can never
            // produce a negative value.
            result.Add(new DatabaseFileInfo(Convert.ToString(reader[0]) ?? "", Convert.ToString(reader[1]) ?? "", Convert.ToString(reader[2]) ?? "", sizeMb, usedMb, Math.Max(0, sizeMb - usedMb)));
        }
        return result;
    }

    /// <summary>
    /// Writes a full backup to "&lt;database&gt;_yyyyMMdd_HHmmss.bak" in the directory and returns
    /// the path. This name is the pattern that CleanupExpiredBackups looks for. The directory must
    /// be non-empty and off the system drive. WITH INIT overwrites any backup sets already in a
    /// file of that name.
    /// </summary>
    public static async Task<string> BackupAsync(MainViewModel vm, string database, string directory, CancellationToken token = default)
    {
        ValidateName(database);
        if (string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException("请指定备份目录。");
        ValidateBackupDirectory(directory);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"{database}_{DateTime.Now:yyyyMMdd_HHmmss}.bak");
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        // Backups may take up to an hour before the command times out.
        await using var cmd = new SqlCommand("BACKUP DATABASE [" + database + "] TO DISK=@path WITH INIT", cn) { CommandTimeout = 3600 };
        cmd.Parameters.AddWithValue("@path", path);
        await cmd.ExecuteNonQueryAsync(token);
        return path;
    }

    /// <summary>
    /// Shrinks a log file after first taking a full backup. If that backup fails, the shrink never
    /// runs. The target is clamped to 16 through 102400 MB, so 0 becomes 16. CHECKPOINT runs first
    /// in the same batch, before SHRINKFILE.
    /// </summary>
    public static async Task ShrinkLogAsync(MainViewModel vm, string database, string logicalLogName, int targetMb, string backupDirectory, CancellationToken token = default)
    {
        ValidateName(database); ValidateName(logicalLogName);
        targetMb = Math.Clamp(targetMb, 16, 102400);
        await BackupAsync(vm, database, backupDirectory, token);
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand($"USE [{database}]; CHECKPOINT; DBCC SHRINKFILE ([{logicalLogName}], {targetMb})", cn) { CommandTimeout = 1800 };
        await cmd.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Decides whether shrinking a data file is worthwhile. The target is the used space plus a
    /// reserve, and shrinking is recommended only when the free space is at least the larger of 1
    /// GB and a quarter of the file, and the file exceeds the target by more than 256 MB. Example:
    /// size 20000 MB, used 10000 MB, free 10000 MB gives a reserve of 2000 and a target of 12000.
    /// The minimum free is 5000, so shrinking is recommended and returns about 8000 MB.
    /// </summary>
    public static DataFileOptimizationPlan AnalyzeDataFile(DatabaseFileInfo file)
    {
        if (!string.Equals(file.FileType, "数据", StringComparison.Ordinal))
            throw new InvalidOperationException("请选择 MDF/NDF 数据文件，不要选择日志文件。");

        // 留出 20% 已用空间，最少 512 MB，避免收缩后立即因日常增长触发强制自动增长。
        var reserveMb = Math.Max(512L, (long)Math.Ceiling(file.UsedMb * 0.20));
        // The target is at least 64 MB. The checked cast below throws if it ever exceeds int
        // range, instead of wrapping around.
        var recommendedMb = Math.Clamp(file.UsedMb + reserveMb, 64L, int.MaxValue);
        var minimumFreeMb = Math.Max(1024L, file.SizeMb / 4L);
        var recommended = file.FreeMb >= minimumFreeMb && file.SizeMb > recommendedMb + 256L;
        var freePercent = file.SizeMb <= 0 ? 0 : file.FreeMb * 100.0 / file.SizeMb;
        var summary =
            $"文件：{file.LogicalName}\r\n" +
            $"当前大小：{file.SizeMb:N0} MB\r\n" +
            $"已用空间：{file.UsedMb:N0} MB\r\n" +
            $"内部空闲：{file.FreeMb:N0} MB（{freePercent:N1}%）\r\n" +
            $"建议保留余量：{reserveMb:N0} MB\r\n" +
            $"建议目标：{recommendedMb:N0} MB\r\n\r\n" +
            (recommended
                ? $"可以进行一次性安全优化，预计最多可归还约 {Math.Max(0, file.SizeMb - recommendedMb):N0} MB 磁盘空间。"
                : "不建议收缩：空闲空间不足25%或不足1GB，保留给日常业务增长更安全。");
        return new DataFileOptimizationPlan(file, checked((int)recommendedMb), reserveMb, recommended, summary);
    }

    /// <summary>
    /// Performs the full optimization in a fixed order: re-run the analysis, take a backup, run an
    /// integrity check, shrink, rebuild indexes, and run a second integrity check. It then reloads
    /// the file sizes for the report. Any failing step throws and stops the later steps, so a
    /// failed pre-check leaves the file unshrunk. Only files that the analysis recommends are
    /// accepted.
    /// </summary>
    public static async Task<string> OptimizeDataFileAsync(MainViewModel vm, string database, DatabaseFileInfo file, int targetMb, string backupDirectory, IProgress<string>? progress = null, CancellationToken token = default)
    {
        ValidateName(database); ValidateName(file.LogicalName);
        var plan = AnalyzeDataFile(file);
        if (!plan.Recommended) throw new InvalidOperationException(plan.Summary);
        // A requested target below the plan's target is raised to it, so the reserve is kept even
        // when a caller asks for less.
        targetMb = Math.Max(targetMb, plan.TargetMb);

        progress?.Report("正在执行完整备份……");
        var backup = await BackupAsync(vm, database, backupDirectory, token);
        progress?.Report("正在执行优化前完整性检查……");
        await CheckDatabaseAsync(vm, database, token);

        progress?.Report($"正在收缩数据文件到约 {targetMb:N0} MB……");
        await using (var cn = await vm.OpenCurrentConnectionAsync(token))
        {
            await using var cmd = new SqlCommand($"USE [{database}]; CHECKPOINT; DBCC SHRINKFILE ([{file.LogicalName}], {targetMb})", cn) { CommandTimeout = 7200 };
            await cmd.ExecuteNonQueryAsync(token);
        }

        await using (var cn = await vm.OpenCurrentConnectionAsync(token))
        {
            // This version probe only chooses the progress message. RebuildIndexesAsync probes
            // again on its own connection. An unparseable version counts as major 8.
            var versionText = Convert.ToString(await new SqlCommand("SELECT CAST(SERVERPROPERTY('ProductVersion') AS varchar(50))", cn).ExecuteScalarAsync(token)) ?? "8.0";
            var major = int.TryParse(versionText.Split('.')[0], out var n) ? n : 8;
            progress?.Report(major <= 8 ? $"检测到 SQL Server 2000（{versionText}），将使用 DBCC DBREINDEX 兼容流程。" : $"检测到 SQL Server {versionText}，将使用 ALTER INDEX 流程。");

            progress?.Report("正在重建索引，修复收缩造成的碎片……");
            // Wraps each table name that the rebuild reports with a prefix before passing it on to
            // the caller's progress.
            var reindexProgress = new Progress<string>(x => progress?.Report("正在重建索引：" + x));
            await RebuildIndexesAsync(vm, database, reindexProgress, token);
        }

        progress?.Report("正在执行优化后完整性检查……");
        await CheckDatabaseAsync(vm, database, token);
        // The file is looked up again by logical name. If it is not found, the sizes reported
        // after optimization are 0.
        var after = (await LoadFilesAsync(vm, database, token)).FirstOrDefault(x => string.Equals(x.LogicalName, file.LogicalName, StringComparison.OrdinalIgnoreCase));
        var currentSize = after?.SizeMb ?? 0;
        var currentUsed = after?.UsedMb ?? 0;
        var currentFree = after?.FreeMb ?? 0;
        return $"安全优化完成。\r\n备份文件：{backup}\r\n优化前：{file.SizeMb:N0} MB\r\n优化后：{currentSize:N0} MB\r\n当前已用：{currentUsed:N0} MB\r\n保留空闲：{currentFree:N0} MB";
    }

    /// <summary>
    /// Runs DBCC CHECKDB with informational messages suppressed. The fixed success text is returned
    /// only when the command completes without throwing.
    /// </summary>
    public static async Task<string> CheckDatabaseAsync(MainViewModel vm, string database, CancellationToken token = default)
    {
        ValidateName(database);
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand("DBCC CHECKDB ([" + database + "]) WITH NO_INFOMSGS", cn) { CommandTimeout = 3600 };
        await cmd.ExecuteNonQueryAsync(token);
        return "完整性检查完成，未发现 SQL Server 报告的错误。";
    }

    /// <summary>
    /// Rebuilds all indexes of every user table, one command per table on a single connection, and
    /// reports each table name before it is processed. Servers with major version 9 or higher use
    /// ALTER INDEX ALL REBUILD, and others use DBCC DBREINDEX. Each command repeats USE, so the
    /// database stays selected. A table name that fails ValidateName throws and stops the loop
    /// partway.
    /// </summary>
    public static async Task RebuildIndexesAsync(MainViewModel vm, string database, IProgress<string>? progress = null, CancellationToken token = default)
    {
        ValidateName(database);
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        var versionText = Convert.ToString(await new SqlCommand("SELECT CAST(SERVERPROPERTY('ProductVersion') AS varchar(50))", cn).ExecuteScalarAsync(token)) ?? "8";
        var major = int.TryParse(versionText.Split('.')[0], out var n) ? n : 8;
        var tables = new List<string>();
        await using (var list = new SqlCommand("USE [" + database + "]; SELECT name FROM sysobjects WHERE xtype='U' AND name NOT LIKE 'dt[_]%' ORDER BY name", cn))
        await using (var reader = await list.ExecuteReaderAsync(token))
            while (await reader.ReadAsync(token)) tables.Add(Convert.ToString(reader[0]) ?? "");
        foreach (var table in tables)
        {
            ValidateName(table);
            progress?.Report(table);
            var sql = major >= 9 ? $"USE [{database}]; ALTER INDEX ALL ON [{table}] REBUILD" : $"USE [{database}]; DBCC DBREINDEX ([{table}])";
            await using var rebuild = new SqlCommand(sql, cn) { CommandTimeout = 1800 }; await rebuild.ExecuteNonQueryAsync(token);
        }
    }

    /// <summary>
    /// Creates the schedule table if needed, then adds each later column on its own when it is
    /// missing, so both new and older tables end up with the same nineteen columns. BackupTime
    /// holds "HH:mm" and LastRunDate holds "yyyy-MM-dd", and the due queries compare against
    /// exactly these text forms.
    /// </summary>
    public static async Task EnsureScheduleTableAsync(MainViewModel vm, CancellationToken token = default)
    {
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await new SqlCommand("IF OBJECT_ID(N'JWDatabaseBackupSchedule',N'U') IS NULL CREATE TABLE JWDatabaseBackupSchedule(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,DatabaseName nvarchar(128) NOT NULL,BackupTime char(5) NOT NULL,BackupDirectory nvarchar(500) NOT NULL,Enabled bit NOT NULL DEFAULT 1,LastRunDate char(10) NULL,UpdatedAt datetime NOT NULL DEFAULT GETDATE()); IF COL_LENGTH('JWDatabaseBackupSchedule','TargetType') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD TargetType varchar(10) NOT NULL DEFAULT 'Local'; IF COL_LENGTH('JWDatabaseBackupSchedule','RemotePath') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD RemotePath nvarchar(500) NOT NULL DEFAULT N''; IF COL_LENGTH('JWDatabaseBackupSchedule','Endpoint') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD Endpoint nvarchar(500) NOT NULL DEFAULT N''; IF COL_LENGTH('JWDatabaseBackupSchedule','Bucket') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD Bucket nvarchar(200) NOT NULL DEFAULT N''; IF COL_LENGTH('JWDatabaseBackupSchedule','AccessKey') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD AccessKey nvarchar(300) NOT NULL DEFAULT N''; IF COL_LENGTH('JWDatabaseBackupSchedule','SecretCipher') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD SecretCipher nvarchar(2000) NOT NULL DEFAULT N''; IF COL_LENGTH('JWDatabaseBackupSchedule','RemoteUser') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD RemoteUser nvarchar(300) NOT NULL DEFAULT N''; IF COL_LENGTH('JWDatabaseBackupSchedule','RemotePasswordCipher') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD RemotePasswordCipher nvarchar(2000) NOT NULL DEFAULT N''; IF COL_LENGTH('JWDatabaseBackupSchedule','RetentionDays') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD RetentionDays int NOT NULL DEFAULT 30; IF COL_LENGTH('JWDatabaseBackupSchedule','SecondaryDirectory') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD SecondaryDirectory nvarchar(500) NOT NULL DEFAULT N''; IF COL_LENGTH('JWDatabaseBackupSchedule','DeleteSecondaryAfterCopy') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD DeleteSecondaryAfterCopy bit NOT NULL DEFAULT 0; IF COL_LENGTH('JWDatabaseBackupSchedule','TargetServer') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD TargetServer nvarchar(300) NOT NULL DEFAULT N''; IF COL_LENGTH('JWDatabaseBackupSchedule','TargetUser') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD TargetUser nvarchar(200) NOT NULL DEFAULT N''; IF COL_LENGTH('JWDatabaseBackupSchedule','TargetPasswordCipher') IS NULL ALTER TABLE JWDatabaseBackupSchedule ADD TargetPasswordCipher nvarchar(2000) NOT NULL DEFAULT N''", cn).ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Loads all schedules ordered by time, target server and database. The column order must match
    /// the indexes read in ReadSchedule.
    /// </summary>
    public static async Task<IReadOnlyList<DatabaseBackupSchedule>> LoadSchedulesAsync(MainViewModel vm, CancellationToken token = default)
    {
        await EnsureScheduleTableAsync(vm, token);
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand("SELECT Id,DatabaseName,BackupTime,BackupDirectory,Enabled,TargetType,RemotePath,Endpoint,Bucket,AccessKey,SecretCipher,RemoteUser,RemotePasswordCipher,RetentionDays,SecondaryDirectory,DeleteSecondaryAfterCopy,TargetServer,TargetUser,TargetPasswordCipher FROM JWDatabaseBackupSchedule ORDER BY BackupTime,TargetServer,DatabaseName", cn);
        var result = new List<DatabaseBackupSchedule>();
        await using var reader = await cmd.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token)) result.Add(ReadSchedule(reader));
        return result;
    }

    /// <summary>
    /// Stores a new enabled schedule. Retention is clamped to 1 through 3650 days, and both
    /// directories must be off the system drive. A secondary directory must differ from the primary
    /// after both are made absolute and their trailing backslashes are removed, so "D:\bak\" and
    /// "D:\bak" count as the same. The cloud secret and both passwords are stored DPAPI-protected.
    /// The other text fields are trimmed.
    /// </summary>
    public static async Task AddScheduleAsync(MainViewModel vm, string database, TimeSpan time, string directory, string targetType, string remotePath, string endpoint, string bucket, string accessKey, string secret, string remoteUser, string remotePassword, int retentionDays, string secondaryDirectory, bool deleteSecondaryAfterCopy, string targetServer, string targetUser, string targetPassword, CancellationToken token = default)
    {
        ValidateName(database);
        Directory.CreateDirectory(directory);
        await EnsureScheduleTableAsync(vm, token);
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        retentionDays = Math.Clamp(retentionDays, 1, 3650);
        ValidateBackupDirectory(directory);
        if (!string.IsNullOrWhiteSpace(secondaryDirectory))
        {
            ValidateBackupDirectory(secondaryDirectory);
            if (string.Equals(Path.GetFullPath(directory).TrimEnd('\\'), Path.GetFullPath(secondaryDirectory).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("第二备份目录不能与主备份目录相同。");
        }
        await using var cmd = new SqlCommand("INSERT JWDatabaseBackupSchedule(DatabaseName,BackupTime,BackupDirectory,Enabled,TargetType,RemotePath,Endpoint,Bucket,AccessKey,SecretCipher,RemoteUser,RemotePasswordCipher,RetentionDays,SecondaryDirectory,DeleteSecondaryAfterCopy,TargetServer,TargetUser,TargetPasswordCipher) VALUES(@d,@t,@p,1,@type,@remote,@endpoint,@bucket,@access,@secret,@user,@password,@days,@secondary,@deleteSecondary,@targetServer,@targetUser,@targetPassword)", cn);
        // hh\:mm takes the hours and minutes of the TimeSpan, so 2:05 is stored as "02:05", the
        // same form as DateTime.Now.ToString("HH:mm") in the due queries.
        cmd.Parameters.AddWithValue("@d", database); cmd.Parameters.AddWithValue("@t", time.ToString(@"hh\:mm")); cmd.Parameters.AddWithValue("@p", directory);
        cmd.Parameters.AddWithValue("@type", targetType); cmd.Parameters.AddWithValue("@remote", remotePath.Trim()); cmd.Parameters.AddWithValue("@endpoint", endpoint.Trim()); cmd.Parameters.AddWithValue("@bucket", bucket.Trim()); cmd.Parameters.AddWithValue("@access", accessKey.Trim()); cmd.Parameters.AddWithValue("@secret", Protect(secret)); cmd.Parameters.AddWithValue("@user", remoteUser.Trim()); cmd.Parameters.AddWithValue("@password", Protect(remotePassword)); cmd.Parameters.AddWithValue("@days", retentionDays); cmd.Parameters.AddWithValue("@secondary", secondaryDirectory.Trim()); cmd.Parameters.AddWithValue("@deleteSecondary", deleteSecondaryAfterCopy);
        cmd.Parameters.AddWithValue("@targetServer", targetServer.Trim()); cmd.Parameters.AddWithValue("@targetUser", targetUser.Trim()); cmd.Parameters.AddWithValue("@targetPassword", Protect(targetPassword));
        await cmd.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Maps one row in the nineteen-column order used by both SELECTs. A BackupTime that cannot be
    /// parsed becomes midnight.
    /// </summary>
    private static DatabaseBackupSchedule ReadSchedule(IDataRecord reader)
    {
        var time = TimeSpan.TryParse(Convert.ToString(reader[2]), out var t) ? t : TimeSpan.Zero;
        return new DatabaseBackupSchedule(Convert.ToInt32(reader[0]), Convert.ToString(reader[1]) ?? "", time, Convert.ToString(reader[3]) ?? "", Convert.ToBoolean(reader[4]), Convert.ToString(reader[5]) ?? "Local", Convert.ToString(reader[6]) ?? "", Convert.ToString(reader[7]) ?? "", Convert.ToString(reader[8]) ?? "", Convert.ToString(reader[9]) ?? "", Convert.ToString(reader[10]) ?? "", Convert.ToString(reader[11]) ?? "", Convert.ToString(reader[12]) ?? "", Convert.ToInt32(reader[13]), Convert.ToString(reader[14]) ?? "", Convert.ToBoolean(reader[15]), Convert.ToString(reader[16]) ?? "", Convert.ToString(reader[17]) ?? "", Convert.ToString(reader[18]) ?? "");
    }

    /// <summary>
    /// Builds a connection that always uses "tcp:" before the server name, whether or not the input
    /// already had it. Two connection strings are passed, the second with the SQLOLEDB provider.
    /// </summary>
    private static SqlConnection CreateConnection(string server, string database, string user, string password)
    {
        var serverName = server.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase) ? server[4..] : server;
        return new SqlConnection($"Data Source=tcp:{serverName};Initial Catalog={database};User ID={user};Password={password};Connect Timeout=15;Encrypt=False;TrustServerCertificate=True;Application Name=SolnetixBackupAgent;", $"Provider=SQLOLEDB;Data Source={serverName};Initial Catalog={database};User ID={user};Password={password};Connect Timeout=15;Persist Security Info=False;");
    }

    /// <summary>
    /// Backs up one scheduled database. The target server, user and password each fall back
    /// separately to the given defaults when the schedule leaves them blank. The connection's
    /// initial catalog is the database itself. BACKUP TO DISK is carried out by the SQL Server
    /// process, so the path is resolved on the target server's machine, while
    /// Directory.CreateDirectory runs on this machine.
    /// </summary>
    private static async Task<string> BackupScheduleAsync(DatabaseBackupSchedule item, string fallbackServer, string fallbackUser, string fallbackPassword, CancellationToken token)
    {
        var server = string.IsNullOrWhiteSpace(item.TargetServer) ? fallbackServer : item.TargetServer;
        var user = string.IsNullOrWhiteSpace(item.TargetUser) ? fallbackUser : item.TargetUser;
        var password = string.IsNullOrWhiteSpace(item.TargetPasswordCipher) ? fallbackPassword : Unprotect(item.TargetPasswordCipher);
        ValidateName(item.DatabaseName); ValidateBackupDirectory(item.BackupDirectory);
        Directory.CreateDirectory(item.BackupDirectory);
        var path = Path.Combine(item.BackupDirectory, $"{item.DatabaseName}_{DateTime.Now:yyyyMMdd_HHmmss}.bak");
        await using var target = CreateConnection(server, item.DatabaseName, user, password);
        await target.OpenAsync(token);
        await using var backup = new SqlCommand("BACKUP DATABASE [" + item.DatabaseName + "] TO DISK=@path WITH INIT", target) { CommandTimeout = 3600 };
        backup.Parameters.AddWithValue("@path", path); await backup.ExecuteNonQueryAsync(token);
        return path;
    }

    /// <summary>
    /// Runs one schedule on demand with passwords typed by the user. The target password is
    /// protected into the copied record so that BackupScheduleAsync can unprotect it again. For S3
    /// targets the remote password field supplies the cloud secret. The original record is left
    /// unchanged.
    /// </summary>
    public static async Task<string> RunManualScheduleAsync(DatabaseBackupSchedule item, string targetPassword, string remotePassword, CancellationToken token = default)
    {
        // 云存储的 Secret Key 由界面以远程密码传入，上传时从 SecretCipher 读取。
        var executable = item with { TargetPasswordCipher = Protect(targetPassword), SecretCipher = item.TargetType.StartsWith("S3", StringComparison.Ordinal) ? Protect(remotePassword) : item.SecretCipher };
        var path = await BackupScheduleAsync(executable, item.TargetServer, item.TargetUser, targetPassword, token);
        await FinishBackupAsync(executable, path, item.RemoteUser, remotePassword, token);
        return path;
    }

    /// <summary>
    /// Finishes a backup: transfer to the remote target, an optional verified copy in the secondary
    /// directory, then retention cleanup. A transfer failure throws before any copy or cleanup. The
    /// secondary copy is compared to the source by SHA-256, and a mismatch deletes the copy and
    /// throws, while the primary file stays.
    /// </summary>
    public static async Task FinishBackupAsync(DatabaseBackupSchedule schedule, string localFile, string userName, string password, CancellationToken token = default)
    {
        await TransferBackupAsync(schedule, localFile, userName, password, token);
        if (!string.IsNullOrWhiteSpace(schedule.SecondaryDirectory))
        {
            ValidateBackupDirectory(schedule.SecondaryDirectory);
            Directory.CreateDirectory(schedule.SecondaryDirectory);
            var secondFile = Path.Combine(schedule.SecondaryDirectory, Path.GetFileName(localFile));
            File.Copy(localFile, secondFile, overwrite: true);
            var sourceHash = await ComputeSha256Async(localFile, token);
            var secondHash = await ComputeSha256Async(secondFile, token);
            if (!string.Equals(sourceHash, secondHash, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(secondFile);
                throw new IOException("第二目录备份校验失败，已删除损坏副本，主备份保留。 ");
            }
            // When DeleteSecondaryAfterCopy is set, the copy is removed right after its hash
            // matched. For that reason the secondary directory is not pruned below.
            if (schedule.DeleteSecondaryAfterCopy) File.Delete(secondFile);
        }

        CleanupExpiredBackups(schedule.BackupDirectory, schedule.DatabaseName, schedule.RetentionDays);
        if (!string.IsNullOrWhiteSpace(schedule.SecondaryDirectory) && !schedule.DeleteSecondaryAfterCopy)
            CleanupExpiredBackups(schedule.SecondaryDirectory, schedule.DatabaseName, schedule.RetentionDays);
    }

    /// <summary>
    /// Hashes the file with an async stream and a 1 MB buffer, and returns uppercase hex. Callers
    /// compare the result without regard to case.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken token)
    {
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
        using SHA256 sha = SHA256.Create();
        var bytes = await sha.ComputeHashAsync(stream, token);
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Deletes this database's backups in the top level of the directory when their last write time
    /// is older than the retention period. Retention is clamped to 1 through 3650 days, so 0 acts
    /// as 1 day, and a missing directory is ignored. A file is considered only when the text after
    /// "&lt;database&gt;_" parses exactly as yyyyMMdd_HHmmss.
    /// </summary>
    private static void CleanupExpiredBackups(string directory, string database, int retentionDays)
    {
        if (!Directory.Exists(directory)) return;
        var cutoff = DateTime.UtcNow.AddDays(-Math.Clamp(retentionDays, 1, 3650));
        foreach (var file in Directory.EnumerateFiles(directory, database + "_*.bak", SearchOption.TopDirectoryOnly))
        {
            // 只清理本库自己写出的 {库名}_yyyyMMdd_HHmmss.bak，不碰 pos_2023_… 这类其他库的备份
            if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file)[(database.Length + 1)..], "yyyyMMdd_HHmmss",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)) continue;
            // The age check uses the file's last write time, not the timestamp in its name.
            if (File.GetLastWriteTimeUtc(file) >= cutoff) continue;
            try
            {
                // An IOException whose HResult low word is 32 or 33 only skips that file and
                // records a notice. Any other error ends the cleanup by propagating.
                File.Delete(file);
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32 || (ex.HResult & 0xFFFF) == 33)
            {
                DatabaseGuardianManager.AppendCleanupNotice("保留期清理已跳过受保护文件：" + file);
            }
        }
    }

    /// <summary>
    /// Rejects empty directories and any directory whose drive root, after it is made absolute,
    /// equals the root of the Windows system directory. With Windows on C:, "C:\bak" is rejected
    /// and "D:\bak" is accepted. A relative path is resolved against the current directory first.
    /// </summary>
    private static void ValidateBackupDirectory(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException("备份目录不能为空。");
        var driveRoot = Path.GetPathRoot(Path.GetFullPath(directory));
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
        if (string.Equals(driveRoot, systemRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("数据库备份不能放在系统盘，请选择其他磁盘。");
    }

    /// <summary>
    /// Copies the finished backup according to TargetType. "Local" does nothing. "SMB" connects to
    /// the share with the given credentials and copies the file there, overwriting a file of the
    /// same name. Any type that starts with "S3" uploads the file under a fixed key prefix to the
    /// bucket. Any other type returns without transferring.
    /// </summary>
    public static async Task TransferBackupAsync(DatabaseBackupSchedule schedule, string localFile, string userName, string password, CancellationToken token = default)
    {
        if (schedule.TargetType == "Local") return;
        if (schedule.TargetType == "SMB")
        {
            if (string.IsNullOrWhiteSpace(schedule.RemotePath)) throw new InvalidOperationException("NAS共享路径为空。示例：\\\\192.168.1.20\\backup");
            using var connection = new NetworkConnection(schedule.RemotePath, userName, password);
            // Creating the share path also succeeds when it already exists. The using connection
            // is cancelled once the copy finishes.
            Directory.CreateDirectory(schedule.RemotePath);
            File.Copy(localFile, Path.Combine(schedule.RemotePath, Path.GetFileName(localFile)), true);
            return;
        }
        if (schedule.TargetType.StartsWith("S3", StringComparison.Ordinal))
        {
            ValidateDomesticCloudEndpoint(schedule.TargetType, schedule.Endpoint);
            // ForcePathStyle puts the bucket in the URL path rather than the host name, and the
            // endpoint has already been checked against the chosen type.
            var config = new AmazonS3Config { ServiceURL = schedule.Endpoint, ForcePathStyle = true };
            using var client = new AmazonS3Client(schedule.AccessKey, Unprotect(schedule.SecretCipher), config);
            await client.PutObjectAsync(new PutObjectRequest { BucketName = schedule.Bucket, Key = "solnetix-backup/" + Path.GetFileName(localFile), FilePath = localFile }, token);
        }
    }

    /// <summary>
    /// Checks remote settings before they are saved. For SMB it connects and lists at most one file
    /// of the share. For S3 it validates the endpoint and asks for the bucket location, which fails
    /// when the keys or the bucket are wrong. Here the secret is used as plain text, unlike
    /// TransferBackupAsync, which unprotects the stored cipher.
    /// </summary>
    public static async Task TestRemoteAsync(string targetType, string remotePath, string endpoint, string bucket, string accessKey, string secret, string user, string password, CancellationToken token = default)
    {
        _ = new DatabaseBackupSchedule(0, "", TimeSpan.Zero, "", true, targetType, remotePath, endpoint, bucket, accessKey, Protect(secret), "", "", 30, "", false, "", "", "");
        if (targetType == "SMB")
        {
            using var connection = new NetworkConnection(remotePath, user, password);
            _ = Directory.GetFiles(remotePath).Take(1).ToArray();
            return;
        }
        if (targetType.StartsWith("S3", StringComparison.Ordinal))
        {
            ValidateDomesticCloudEndpoint(targetType, endpoint);
            var config = new AmazonS3Config { ServiceURL = endpoint, ForcePathStyle = true };
            using var client = new AmazonS3Client(accessKey, secret, config);
            await client.GetBucketLocationAsync(new GetBucketLocationRequest { BucketName = bucket }, token);
        }
    }

    /// <summary>
    /// Accepts only an absolute HTTPS endpoint whose host ends in the suffix tied to the selected
    /// S3 type. Hosts are lowercased before the comparison. An unknown S3 type is never allowed.
    /// </summary>
    private static void ValidateDomesticCloudEndpoint(string type, string endpoint)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("云存储地址必须是正确的 HTTPS 地址。");
        var host = uri.Host.ToLowerInvariant();
        bool allowed = type == "S3Aliyun" ? host.EndsWith(".aliyuncs.com") : type == "S3Tencent" ? host.EndsWith(".myqcloud.com") : type == "S3Huawei" && host.EndsWith(".myhuaweicloud.com");
        if (!allowed) throw new InvalidOperationException("只允许连接所选的国内云官方地址：阿里云OSS、腾讯云COS或华为云OBS。");
    }

    /// <summary>
    /// Holds a Windows network connection to a share for the lifetime of a using block. The
    /// constructor connects, and Dispose cancels the connection with force.
    /// </summary>
    private sealed class NetworkConnection : IDisposable
    {
        /// <summary>
        /// Sequential Unicode layout, so the struct is passed as the native resource structure that
        /// the mpr.dll calls expect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NetResource
        {
            public int Scope, Type, DisplayType, Usage;
            public string? LocalName, RemoteName, Comment, Provider;
        }
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(ref NetResource resource, string? password, string? userName, int flags);
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);
        private readonly string _path;
        public NetworkConnection(string path, string user, string password)
        {
            _path = path;
            var resource = new NetResource { Scope = 2, Type = 1, DisplayType = 3, RemoteName = path };
            var result = WNetAddConnection2(ref resource, password, user, 0);
            // A result of 0 or 1219 lets the caller continue. Any other code throws with that
            // number in the message.
            if (result != 0 && result != 1219) throw new IOException("连接NAS失败，Windows错误码：" + result);
        }
        public void Dispose() => WNetCancelConnection2(_path, 0, true);
    }

    /// <summary>
    /// Encrypts with DPAPI in machine scope and returns Base64, so any process on the same machine,
    /// including the SYSTEM agent, can decrypt it, while another machine cannot. Empty input stays
    /// empty and is not encrypted.
    /// </summary>
    private static string Protect(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine));
    }

    /// <summary>
    /// Reverses Protect. An empty value returns "" without decryption, so blank password columns
    /// mean "no password".
    /// </summary>
    private static string Unprotect(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.LocalMachine));
    }

    /// <summary>
    /// Removes one schedule by id. An unknown id deletes nothing and raises no error.
    /// </summary>
    public static async Task DeleteScheduleAsync(MainViewModel vm, int id, CancellationToken token = default)
    {
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand("DELETE JWDatabaseBackupSchedule WHERE Id=@id", cn);
        cmd.Parameters.AddWithValue("@id", id); await cmd.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Runs due schedules from inside the app, but only when a user is logged in and the app runs
    /// on the database server itself. The due check is the same as in the agent: matching HH:mm and
    /// not yet run today. Every result, success or failure, is written to the maintenance log, and
    /// a failure does not stop the remaining schedules.
    /// </summary>
    public static async Task RunDueSchedulesAsync(MainViewModel vm, CancellationToken token = default)
    {
        if (!vm.IsLoggedIn || !await IsLocalServerAsync(vm, token)) return;
        await EnsureScheduleTableAsync(vm, token);
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        var all = await LoadSchedulesAsync(vm, token);
        var dueIds = new HashSet<int>();
        await using (var cmd = new SqlCommand("SELECT Id FROM JWDatabaseBackupSchedule WHERE Enabled=1 AND BackupTime=@time AND ISNULL(LastRunDate,'')<>@today", cn))
        {
            cmd.Parameters.AddWithValue("@time", DateTime.Now.ToString("HH:mm")); cmd.Parameters.AddWithValue("@today", DateTime.Today.ToString("yyyy-MM-dd"));
            await using var rd = await cmd.ExecuteReaderAsync(token); while (await rd.ReadAsync(token)) dueIds.Add(Convert.ToInt32(rd[0]));
        }
        // All schedules are loaded in full and then filtered by the due ids, so the due query only
        // needs to return Id.
        var items = all.Where(x => dueIds.Contains(x.Id)).ToList();
        foreach (var item in items)
        {
            try
            {
                // The view model's backup credentials are read for each schedule and serve as
                // fallbacks when a schedule has none of its own.
                var params_ = vm.GetBackupConnectionParameters(); var password = SecureToString(params_.Password);
                var path = await BackupScheduleAsync(item, params_.Server, params_.UserName ?? "", password, token);
                    await FinishBackupAsync(item, path, item.RemoteUser, Unprotect(item.RemotePasswordCipher), token);
                await using var update = new SqlCommand("UPDATE JWDatabaseBackupSchedule SET LastRunDate=@today WHERE Id=@id", cn);
                update.Parameters.AddWithValue("@today", DateTime.Today.ToString("yyyy-MM-dd")); update.Parameters.AddWithValue("@id", item.Id);
                await update.ExecuteNonQueryAsync(token);
                await WriteLogAsync(vm, "数据库备份", item.TargetServer + "/" + item.DatabaseName, "成功", path, token: token);
            }
            catch (Exception ex) { await WriteLogAsync(vm, "数据库备份", item.TargetServer + "/" + item.DatabaseName, "失败", ex.Message, token: token); }
        }
    }

    /// <summary>
    /// Accepts letters and digits, including non-Latin letters, plus '_', '-' and '#'. Names are
    /// placed inside square brackets in SQL text, so spaces, brackets, dots and quotes all make
    /// this throw. Example: "sales_2" passes, while "my db" and "a]b" fail.
    /// </summary>
    private static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Any(c => !char.IsLetterOrDigit(c) && c is not '_' and not '-' and not '#')) throw new InvalidOperationException("数据库或文件逻辑名称不安全。");
    }
}
