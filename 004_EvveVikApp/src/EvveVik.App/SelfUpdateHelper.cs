using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using EvveVik.Application.DatabaseGuardian;

namespace EvveVik.App;

/// <summary>
/// 自我更新的执行端（--apply-self-update 请求文件）：由下载好的新程序运行。
/// 等旧程序退出，核对 SHA-256 和发布授权，备份并替换旧程序，带 --confirm-self-update-startup 启动新程序；
/// 新程序界面加载后写回确认文件，时限内收不到确认就把旧程序换回来并重新启动旧程序。
/// </summary>
internal static class SelfUpdateHelper
{
    public const int Succeeded = 0;
    public const int InvalidRequest = 2;
    public const int HashMismatch = 3;
    public const int OldProcessStillRunning = 4;
    public const int RolledBack = 5;
    public const int Failed = 6;

    private static readonly TimeSpan OldProcessExitTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan DefaultConfirmationTimeout = TimeSpan.FromSeconds(90);

    public static async Task<int> RunAsync(string requestPath) => await RunAsync(requestPath, DefaultConfirmationTimeout);

    internal static async Task<int> RunAsync(string requestPath, TimeSpan confirmationTimeout)
    {
        SelfUpdateRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<SelfUpdateRequest>(await File.ReadAllTextAsync(requestPath));
        }
        catch (Exception)
        {
            return InvalidRequest;
        }
        if (request is null || string.IsNullOrWhiteSpace(request.SourceExecutablePath)
            || string.IsNullOrWhiteSpace(request.TargetExecutablePath) || !File.Exists(request.SourceExecutablePath))
        {
            return InvalidRequest;
        }

        void Log(string message) => AppendLog(request.LogPath, message);
        try
        {
            if (!string.IsNullOrWhiteSpace(request.ReadyFilePath))
            {
                await File.WriteAllTextAsync(request.ReadyFilePath, Environment.ProcessId.ToString());
            }

            if (!await WaitForExitAsync(request.OldProcessId))
            {
                Log($"旧程序（进程 {request.OldProcessId}）在时限内没有退出，放弃更新。");
                return OldProcessStillRunning;
            }

            string actual;
            await using (var source = File.OpenRead(request.SourceExecutablePath))
            {
                actual = Convert.ToHexString(await SHA256.HashDataAsync(source));
            }
            if (!string.Equals(actual, request.ExpectedSha256?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                Log($"新程序 SHA-256 不一致（{actual}），放弃更新。");
                return HashMismatch;
            }

            // 与守护核验其它候选程序一样：发布授权签名须绑定这个文件，序号不低于请求中的发布序号；不通过即抛出，旧程序不动
            DatabaseGuardianReleaseAuthorizationVerifier.VerifyProductionCandidate(
                request.SourceExecutablePath, request.ReleaseAuthorizationEnvelope, request.ReleaseSequence);
        }
        catch (Exception ex)
        {
            Log("更新失败：" + ex);
            return Failed;
        }
        return await SwapAsync(request, confirmationTimeout);
    }

    /// <summary>替换步骤（核对通过之后）：备份并替换旧程序，启动新程序等确认，收不到确认就回滚。</summary>
    internal static async Task<int> SwapAsync(SelfUpdateRequest request, TimeSpan confirmationTimeout)
    {
        void Log(string message) => AppendLog(request.LogPath, message);
        var target = Path.GetFullPath(request.TargetExecutablePath);
        var backup = target + ".update-backup";
        var replaced = false;
        try
        {
            if (File.Exists(target)) File.Copy(target, backup, overwrite: true);
            File.Copy(request.SourceExecutablePath, target, overwrite: true);
            replaced = true;
            Log("已替换程序文件：" + target);

            if (!string.IsNullOrWhiteSpace(request.StartupConfirmationFilePath))
            {
                File.Delete(request.StartupConfirmationFilePath);
            }
            using var started = StartTarget(request, target, confirm: true);
            if (await WaitForConfirmationAsync(request, started, target, confirmationTimeout))
            {
                Log($"新程序已确认启动（进程 {started.Id}）。");
                TryDelete(backup);
                return Succeeded;
            }

            Log("新程序没有在时限内确认启动，回滚到旧程序。");
            try
            {
                if (!started.HasExited) started.Kill(entireProcessTree: true);
                await started.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            }
            catch (Exception)
            {
            }
            RestoreBackup(target, backup);
            using var _ = StartTarget(request, target, confirm: false);
            return RolledBack;
        }
        catch (Exception ex)
        {
            Log("更新失败：" + ex);
            if (replaced)
            {
                try { RestoreBackup(target, backup); }
                catch (Exception restoreException) { Log("回滚失败：" + restoreException); }
            }
            return Failed;
        }
    }

    /// <summary>新程序首次显示主窗口后调用：写入带本进程信息和随机码的确认文件。</summary>
    public static void WriteStartupConfirmation(string path, string nonce)
    {
        var confirmation = new SelfUpdateStartupConfirmation(1, DateTimeOffset.UtcNow, nonce, Environment.ProcessId,
            Environment.ProcessPath ?? string.Empty);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(confirmation));
        File.Move(temporary, path, overwrite: true);
    }

    private static void AppendLog(string logPath, string message)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(logPath)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logPath))!);
            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch (Exception)
        {
        }
    }

    private static async Task<bool> WaitForExitAsync(int processId)
    {
        if (processId <= 0 || processId == Environment.ProcessId) return true;
        try
        {
            using var process = Process.GetProcessById(processId);
            await process.WaitForExitAsync().WaitAsync(OldProcessExitTimeout);
            return true;
        }
        catch (ArgumentException)
        {
            return true; // 已经退出
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    private static Process StartTarget(SelfUpdateRequest request, string target, bool confirm)
    {
        var start = new ProcessStartInfo(target)
        {
            UseShellExecute = false,
            WorkingDirectory = string.IsNullOrWhiteSpace(request.WorkingDirectory)
                ? Path.GetDirectoryName(target)!
                : request.WorkingDirectory,
        };
        if (confirm)
        {
            start.ArgumentList.Add("--confirm-self-update-startup");
            start.ArgumentList.Add(request.StartupConfirmationFilePath);
            start.ArgumentList.Add(request.StartupConfirmationNonce);
        }
        return Process.Start(start) ?? throw new InvalidOperationException("无法启动程序：" + target);
    }

    private static async Task<bool> WaitForConfirmationAsync(SelfUpdateRequest request, Process started, string target, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var exited = started.HasExited;
            try
            {
                if (File.Exists(request.StartupConfirmationFilePath))
                {
                    var confirmation = JsonSerializer.Deserialize<SelfUpdateStartupConfirmation>(
                        await File.ReadAllTextAsync(request.StartupConfirmationFilePath));
                    if (confirmation is not null
                        && string.Equals(confirmation.Nonce, request.StartupConfirmationNonce, StringComparison.Ordinal)
                        && confirmation.ProcessId == started.Id
                        && string.Equals(Path.GetFullPath(confirmation.ExecutablePath), target, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // 文件正在写入，下一轮再读
            }
            if (exited) return false;
            await Task.Delay(200);
        }
        return false;
    }

    private static void RestoreBackup(string target, string backup)
    {
        if (!File.Exists(backup)) return;
        File.Copy(backup, target, overwrite: true);
        File.Delete(backup);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception) { }
    }
}
