using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using EvveVik.Application.DatabaseGuardian;

namespace EvveVik.App;

/// <summary>守护管理器的入口：维护窗口的安装/状态，以及 UAC 安装器、SYSTEM helper 与 SYSTEM 恢复监视器三种命令行模式。</summary>
internal static partial class DatabaseGuardianManager
{
    /// <summary>
    /// 安装、修复或更新守护（含永久关闭）：以 UAC 提权运行本程序 --database-guardian-install；
    /// 已锁定的服务由提权进程经 LocalSystem 维护代理更新。成功返回状态说明，失败抛出异常。
    /// </summary>
    public static async Task<string> InstallOrUpdateAsync(DatabaseGuardianConfiguration configuration, IProgress<string> progress)
    {
        var toolbox = Environment.ProcessPath ?? throw new InvalidOperationException("无法取得工具箱程序路径。");
        progress.Report("正在核对当前工具箱的正式发布授权…");
        var envelope = await ReadToolboxReleaseAuthorizationAsync(toolbox).ConfigureAwait(false);
        var release = DatabaseGuardianReleaseAuthorizationVerifier.VerifyProductionCandidate(toolbox, envelope, 0);
        DatabaseGuardianOfficialReleasePolicy.EnsureRecoveredAuthorizationMatchesOfficial(
            release,
            DatabaseGuardianOfficialReleasePolicy.GetNormalizedExecutableVersion(toolbox));
        configuration.ReleaseAuthorizationEnvelope = envelope;
        configuration.ReleaseSequence = release.Payload.Sequence;
        var prepared = PrepareTrustedConfiguration(configuration, toolbox);

        // 维护代理管道只允许管理员连接：已锁定的服务也由提权进程经 LocalSystem 维护代理更新。
        progress.Report("正在请求管理员授权安装守护服务…");
        var requestPath = Path.Combine(Path.GetTempPath(), $"evvevik-guardian-install-{Guid.NewGuid():N}.json");
        var resultPath = requestPath + ".result.json";
        await File.WriteAllTextAsync(requestPath, JsonSerializer.Serialize(prepared, JsonOptions), new UTF8Encoding(false)).ConfigureAwait(false);
        try
        {
            var info = new ProcessStartInfo(toolbox) { UseShellExecute = true, Verb = "runas" };
            info.ArgumentList.Add("--database-guardian-install");
            info.ArgumentList.Add(requestPath);
            Process process;
            try
            {
                process = Process.Start(info) ?? throw new InvalidOperationException("无法启动管理员安装进程。");
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                throw new OperationCanceledException("已取消管理员授权，守护服务没有改变。", exception);
            }

            using (process)
            {
                progress.Report("管理员安装进程正在安装并核验守护服务…");
                await process.WaitForExitAsync().ConfigureAwait(false);
                var result = File.Exists(resultPath)
                    ? JsonSerializer.Deserialize<DatabaseGuardianInstallResult>(await File.ReadAllTextAsync(resultPath).ConfigureAwait(false), JsonOptions)
                    : null;
                if (process.ExitCode != 0 || result?.Success != true)
                {
                    throw new InvalidOperationException(result?.Message ?? $"管理员安装进程失败，退出代码 {process.ExitCode}。");
                }

                return result.Message;
            }
        }
        finally
        {
            TryDelete(requestPath);
            TryDelete(resultPath);
        }
    }

    /// <summary>工具箱旁的 .release-auth.json，没有时从官网固定版本地址下载。</summary>
    private static async Task<string> ReadToolboxReleaseAuthorizationAsync(string toolbox)
    {
        var local = toolbox + ".release-auth.json";
        if (File.Exists(local))
        {
            return ReadBoundTextFile(local, DatabaseGuardianOfficialReleasePolicy.MaximumAuthorizationBytes);
        }

        var uri = DatabaseGuardianOfficialReleasePolicy.GetAuthorizationUri(
            DatabaseGuardianOfficialReleasePolicy.GetNormalizedExecutableVersion(toolbox));
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = DatabaseGuardianOfficialReleasePolicy.MaximumAuthorizationBytes };
        return await http.GetStringAsync(uri).ConfigureAwait(false);
    }

    /// <summary>读取服务心跳 status.json；缺失或不可读时给出合成状态，绝不返回 null。</summary>
    public static async Task<DatabaseGuardianStatus> ReadStatusAsync()
    {
        try
        {
            if (!File.Exists(DatabaseGuardianRuntimePaths.StatusPath))
            {
                return new DatabaseGuardianStatus
                {
                    State = File.Exists(DatabaseGuardianRuntimePaths.ConfigurationPath)
                        ? "守护服务尚未写出运行状态"
                        : "数据库守护服务未安装"
                };
            }

            await using var stream = new FileStream(
                DatabaseGuardianRuntimePaths.StatusPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, useAsync: true);
            var status = await JsonSerializer.DeserializeAsync<DatabaseGuardianStatus>(stream, JsonOptions).ConfigureAwait(false);
            return status ?? new DatabaseGuardianStatus { State = "无法读取守护状态", LastError = "状态文件为空。" };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new DatabaseGuardianStatus { State = "无法读取守护状态", LastError = exception.Message };
        }
    }

    /// <summary>--database-guardian-install：UAC 提权的首次安装或旧版未锁定服务的更新。</summary>
    public static async Task<int> RunElevatedInstallerAsync(string requestPath)
    {
        var resultPath = requestPath + ".result.json";
        try
        {
            var info = new FileInfo(requestPath);
            if (!info.Exists || info.Length <= 0 || info.Length > 1024 * 1024)
            {
                throw new InvalidDataException("安装请求不存在或大小不正确。");
            }

            var requested = JsonSerializer.Deserialize<DatabaseGuardianConfiguration>(
                    await File.ReadAllTextAsync(requestPath, Encoding.UTF8).ConfigureAwait(false), JsonOptions)
                ?? throw new InvalidDataException("安装请求为空。");
            var trustedSource = Path.GetFullPath(Environment.ProcessPath ?? throw new InvalidOperationException("无法取得安装程序路径。"));
            ValidateTrustedSourceExecutable(trustedSource);
            VerifyRequestedSourceIdentity(requested, trustedSource);
            var configuration = PrepareTrustedConfiguration(requested, trustedSource);
            if (MustUseSystemMaintenanceBroker())
            {
                var brokered = await RunInstallThroughSystemBrokerWithWhitelistCompatibilityAsync(configuration).ConfigureAwait(false);
                await WriteElevatedResultAsync(resultPath, brokered).ConfigureAwait(false);
                return brokered.Success ? 0 : 1;
            }

            var version = DatabaseGuardianOfficialReleasePolicy.GetNormalizedExecutableVersion(trustedSource);
            InstallServiceFiles(configuration, trustedSource, version, null, lockServiceSecurity: true);
            var message = $"数据库守护服务已安装（版本 {version}），防停止锁定与签名恢复点已提交。";
            await WriteElevatedResultAsync(resultPath, new DatabaseGuardianInstallResult(true, message)).ConfigureAwait(false);
            return 0;
        }
        catch (Exception exception)
        {
            DatabaseGuardianLog.Write("管理员安装守护失败：" + exception);
            await WriteElevatedResultAsync(resultPath, new DatabaseGuardianInstallResult(false, exception.Message)).ConfigureAwait(false);
            return 1;
        }
    }

    private static async Task WriteElevatedResultAsync(string path, DatabaseGuardianInstallResult result)
    {
        try
        {
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(result, JsonOptions), new UTF8Encoding(false)).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// --database-guardian-system-install：SYSTEM 维护 helper（候选程序副本）。等服务放行信号后升级恢复宿主、
    /// 事务安装新服务、提交新 LKG、确认宿主升级，写出 result.json 并清除维护租约。
    /// </summary>
    public static async Task<int> RunSystemInstallerAsync(string requestPath)
    {
        DatabaseGuardianSystemInstallRequest? request = null;
        try
        {
            EnsureCurrentProcessIsLocalSystem();
            request = ReadSystemInstallRequest(requestPath);
            ValidateSystemInstallRequest(request, Path.GetFullPath(requestPath));
            await WaitForMaintenanceGoSignalAsync(request, TimeSpan.FromMinutes(2)).ConfigureAwait(false);
            var configuration = BackupFileGuardianEngine.NormalizeAndValidate(request.Configuration);
            var hostUpgraded = UpgradeRecoveryHostForMaintenance(request);
            InstallServiceFiles(
                configuration,
                request.CandidateExecutablePath,
                request.CandidateVersion,
                request.TransactionDirectory,
                lockServiceSecurity: true,
                request.PermanentDisableAuthorizationConsumed);
            if (hostUpgraded)
            {
                CommitKnownGoodRecoveryState(request.RequestNonce);
            }
            else
            {
                CommitKnownGoodRecoveryState();
            }

            FinalizeRecoveryHostUpgrade(request.RequestNonce);
            var message = (configuration.Enabled ? "数据库守护已更新并运行" : "数据库守护已永久关闭")
                + $"（版本 {request.CandidateVersion}{(hostUpgraded ? "，独立恢复宿主已同步升级" : string.Empty)}）。";
            TryWriteSystemInstallResult(request.ResultPath, new DatabaseGuardianInstallResult(true, message));
            DatabaseGuardianLog.Write(message);
            ClearMaintenanceLease(request.RequestNonce);
            return 0;
        }
        catch (Exception exception)
        {
            DatabaseGuardianLog.Write("SYSTEM 维护 helper 失败：" + exception);
            if (request is not null)
            {
                try
                {
                    RollbackPendingRecoveryHostUpgrade(request.RequestNonce);
                }
                catch (Exception rollback)
                {
                    DatabaseGuardianLog.Write("SYSTEM 维护 helper 回滚恢复宿主失败：" + rollback.Message);
                }

                TryWriteSystemInstallResult(request.ResultPath, new DatabaseGuardianInstallResult(false, exception.Message));
            }

            return 1;
        }
    }

    /// <summary>
    /// --database-guardian-system-recovery：SYSTEM 恢复监视器（旧服务程序副本）。等 helper 退出（超时则终止），
    /// 没有成功结果且没有认证的提交证据时恢复上一可用服务与恢复宿主，最后清除维护租约。
    /// </summary>
    public static async Task<int> RunSystemRecoveryAsync(string requestPath, int helperProcessId)
    {
        DatabaseGuardianSystemInstallRequest? request = null;
        try
        {
            EnsureCurrentProcessIsLocalSystem();
            request = ReadSystemInstallRequest(requestPath);
            ValidateSystemInstallRequest(request, Path.GetFullPath(requestPath), requireCurrentProcessToBeHelper: false, requireCandidateIntegrity: false);
            await WaitForProcessExitOrTerminateAsync(helperProcessId, TimeSpan.FromMinutes(6)).ConfigureAwait(false);
            var result = TryReadSystemInstallResult(request.ResultPath);
            var action = DatabaseGuardianMaintenanceCommitPolicy.Decide(
                result is not null,
                result?.Success == true,
                CandidateCommitEvidenceMatches(request));
            if (action == DatabaseGuardianMaintenanceRecoveryAction.RollbackToPreviousRelease)
            {
                EmergencyRestoreAfterHelperCrash(request);
                RollbackPendingRecoveryHostUpgrade(request.RequestNonce);
                if (result is null)
                {
                    TryWriteSystemInstallResult(
                        request.ResultPath,
                        new DatabaseGuardianInstallResult(false, "SYSTEM 维护 helper 异常结束，已恢复上一可用守护服务。"));
                }

                DatabaseGuardianLog.Write("SYSTEM 恢复监视器已恢复上一可用守护服务。");
            }
            else if (result is null)
            {
                FinalizeRecoveryHostUpgrade(request.RequestNonce);
                TryWriteSystemInstallResult(
                    request.ResultPath,
                    new DatabaseGuardianInstallResult(true, $"数据库守护已更新（版本 {request.CandidateVersion}）。"));
            }

            ClearMaintenanceLease(request.RequestNonce);
            return 0;
        }
        catch (Exception exception)
        {
            DatabaseGuardianLog.Write("SYSTEM 恢复监视器失败：" + exception);
            if (request is not null)
            {
                try
                {
                    ClearMaintenanceLease(request.RequestNonce);
                }
                catch
                {
                }
            }

            return 1;
        }
    }

    /// <summary>认证的提交证据：active LKG 已是本次候选程序，且没有未决的宿主升级日志。</summary>
    private static bool CandidateCommitEvidenceMatches(DatabaseGuardianSystemInstallRequest request)
    {
        try
        {
            return !File.Exists(DatabaseGuardianRuntimePaths.RecoveryHostUpgradeJournalPath) &&
                   string.Equals(
                       LoadAndVerifyRecoveryState(null).KnownGoodExecutableSha256,
                       request.CandidateExecutableSha256,
                       StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
