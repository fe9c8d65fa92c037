/*
 * Installs or upgrades the guardian Windows service as a transaction. A candidate executable and
 * configuration are staged and verified in a transaction directory, and the installed copy is
 * backed up and checked as a rollback point. Only then is the running service stopped, the files
 * swapped, the service reconfigured through sc and started. The install succeeds only when two
 * fresh heartbeats arrive from the same worker instance. Any failure runs RollbackInstallation,
 * which restores the backed-up files, rebinds the service to the restored configuration digest,
 * and either restarts the old service or deletes one this install created.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using EvveVik.Application.DatabaseGuardian;

namespace EvveVik.App;

internal static partial class DatabaseGuardianManager
{
    /// <summary>
    /// The progress flags declared below record how far the transaction got, and the catch block
    /// hands them to RollbackInstallation. Every failure before StopServiceAndWait leaves the
    /// existing service running.
    /// </summary>
    private static void InstallServiceFiles(
        DatabaseGuardianConfiguration configuration,
        string sourceExecutable,
        string targetVersion,
        string? transactionDirectoryOverride,
        bool lockServiceSecurity,
        bool permanentDisableAuthorizationConsumed = false)
    {
        // The rename guard and install lock are held by using declarations until the method
        // returns. The root is revalidated again after the lock is taken, because another
        // installer may have changed it while this one waited.
        InitializeSecureRuntimeRoot();
        using var runtimeRootRenameGuard = OpenRuntimeRootRenameGuard();
        HardenRuntimeDirectoryAcl(createRequiredDirectories: false);
        RevalidateSecureRuntimeRoot();
        using var installLock = AcquireInstallLock();
        RevalidateSecureRuntimeRoot();
        // With no override, a fresh GUID-named directory under the runtime root is used and
        // deleted in finally. A caller-supplied directory is validated and never deleted here.
        var ownsTransaction = string.IsNullOrWhiteSpace(transactionDirectoryOverride);
        var transactionDirectory = ownsTransaction
            ? Path.Combine(DatabaseGuardianRuntimePaths.RootDirectory, $".install-{Guid.NewGuid():N}")
            : ValidateSystemTransactionDirectory(transactionDirectoryOverride!);
        // The entry must be missing or a regular directory before creation. The chain is rechecked
        // for reparse points afterwards, in case something was substituted in between.
        EnsureRegularFileSystemEntryOrMissing(transactionDirectory, directory: true);
        Directory.CreateDirectory(transactionDirectory);
        VerifyDirectoryChainContainsNoReparsePoints(transactionDirectory, directory: true);
        var stagedExecutable = Path.Combine(transactionDirectory, "guardian.staged.exe");
        var stagedConfiguration = Path.Combine(transactionDirectory, "config.staged.json");
        var backupExecutable = Path.Combine(transactionDirectory, "guardian.previous.exe");
        var backupConfiguration = Path.Combine(transactionDirectory, "config.previous.json");
        var backupStatus = Path.Combine(transactionDirectory, "status.previous.json");
        var backupLog = Path.Combine(transactionDirectory, "guardian.previous.log");
        // A first install clears status, log and authentication files left by an earlier failed
        // attempt, so none of them is mistaken for output of the new service.
        var serviceExisted = ServiceExists();
        if (!serviceExisted)
        {
            RemoveOrphanedRuntimeArtifactsForFreshInstall();
        }

        // When the existing service already has locked security, this flag is passed to the
        // heartbeat wait as requireSecurityHardened.
        var preserveDeliberateDisableGuard = serviceExisted && IsLockedServiceSecurity();
        var serviceCreated = false;
        var serviceStopAttempted = false;
        var replaced = false;
        // Existence is captured before anything changes, so rollback can tell whether to restore a
        // backup or remove a file the install created.
        var hadExecutable = File.Exists(DatabaseGuardianRuntimePaths.ServiceExecutablePath);
        var hadConfiguration = File.Exists(DatabaseGuardianRuntimePaths.ConfigurationPath);
        var hadConfigurationAuthentication = File.Exists(DatabaseGuardianRuntimePaths.ConfigurationAuthenticationPath);
        var executingAsLocalSystem = IsCurrentProcessLocalSystem();
        // This is filled only when an existing service is upgraded while running as LocalSystem.
        // It is then compared with the hash of the backup copy.
        string? installedConfigurationSha256 = null;

        try
        {
            RevalidateSecureRuntimeRoot();
            VerifyDirectoryChainContainsNoReparsePoints(transactionDirectory, directory: true);
            // Staging and validation run before any service stop, so a bad candidate fails with
            // the old service untouched.
            StageAndValidateCandidate(sourceExecutable, stagedExecutable, stagedConfiguration, configuration, targetVersion);

            if (serviceExisted)
            {
                ValidateExistingServiceOwnership();
            }

            if (serviceExisted && executingAsLocalSystem)
            {
                LoadVerifiedInstalledConfigurationForSystem(out installedConfigurationSha256);
            }

            BackupFileWithVerification(DatabaseGuardianRuntimePaths.ServiceExecutablePath, backupExecutable);
            BackupFileWithVerification(DatabaseGuardianRuntimePaths.ConfigurationPath, backupConfiguration);
            // If the configuration changed between the verified load and the backup copy, the
            // backup no longer matches the verified bytes, and the install aborts before stopping
            // anything.
            if (!string.IsNullOrWhiteSpace(installedConfigurationSha256)
                && !string.Equals(ComputeSha256(backupConfiguration), installedConfigurationSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("现有守护配置在 HMAC 验证与回滚备份之间发生变化，未停止现有服务。");
            }
            if (serviceExisted)
            {
                // The backed-up executable and configuration must themselves pass validation. This
                // guarantees that rollback has a working version to restore.
                ValidateLastKnownGoodBackup(
                    backupExecutable,
                    backupConfiguration,
                    configuration,
                    permanentDisableAuthorizationConsumed);
            }

            if (serviceExisted)
            {
                // This flag is set before the stop call, so a stop that fails halfway is still
                // undone by rollback.
                serviceStopAttempted = true;
                StopServiceAndWait();
                WaitForServiceFileRelease();
            }

            // The old status and log are moved into the transaction directory. After that, the
            // heartbeat wait and the failure diagnostic only see files written by the new worker.
            if (File.Exists(DatabaseGuardianRuntimePaths.StatusPath))
            {
                File.Move(DatabaseGuardianRuntimePaths.StatusPath, backupStatus, overwrite: true);
            }
            if (File.Exists(DatabaseGuardianRuntimePaths.LogPath))
            {
                File.Move(DatabaseGuardianRuntimePaths.LogPath, backupLog, overwrite: true);
            }

            // replaced is set as soon as the executable is swapped. If the configuration move then
            // fails, rollback still restores or removes both files.
            MoveFileAtomically(stagedExecutable, DatabaseGuardianRuntimePaths.ServiceExecutablePath);
            replaced = true;
            MoveFileAtomically(stagedConfiguration, DatabaseGuardianRuntimePaths.ConfigurationPath);
            HardenRuntimeDirectoryAcl(lockDownForService: true);
            VerifyInstalledArtifacts(configuration);
            // The digest of the installed configuration is bound into the service command line by
            // ConfigureService.
            var installedConfigurationSha256ForSystem = ComputeSha256(DatabaseGuardianRuntimePaths.ConfigurationPath);
            if (executingAsLocalSystem)
            {
                SealConfigurationForSystem();
            }
            ConfigureService(serviceExisted, ref serviceCreated, installedConfigurationSha256ForSystem);

            // The time is taken before the start request and passed to ValidateHeartbeat together
            // with the SCM snapshot.
            var startRequestedAt = DateTimeOffset.UtcNow;
            RunSc(new[] { "start", "LanletoSolnetixDatabaseGuardian" });
            // State 4 is the SCM running state. The returned PID pins the heartbeat wait to this
            // exact process.
            var runningState = WaitForServiceState(4, TimeSpan.FromSeconds(30));
            WaitForMatchingHealthyHeartbeat(
                configuration,
                targetVersion,
                startRequestedAt,
                runningState.ProcessId,
                TimeSpan.FromSeconds(Math.Max(35, configuration.ScanIntervalSeconds * 2 + 15)),
                preserveDeliberateDisableGuard);

            if (lockServiceSecurity)
            {
                // As LocalSystem, the security lock is applied and verified directly. Otherwise it
                // is requested asynchronously and the call blocks until that request completes.
                if (executingAsLocalSystem)
                {
                    ApplyLockedServiceSecurityAndVerify();
                }
                else
                {
                    RequestInitialSystemSecurityLockAsync().GetAwaiter().GetResult();
                }
            }

            DatabaseGuardianLog.Write($"守护服务事务安装完成：版本 {targetVersion}，配置令牌 {configuration.InstanceToken}。");
        }
        catch (Exception failure)
        {
            // The log tail is read before rollback runs, so the diagnostic reflects what the
            // failed new worker wrote.
            var installDiagnostic = ReadInstallDiagnosticTail();
            var rollbackIssues = RollbackInstallation(
                serviceExisted,
                serviceCreated,
                serviceStopAttempted,
                replaced,
                hadExecutable,
                hadConfiguration,
                hadConfigurationAuthentication,
                backupExecutable,
                backupConfiguration);

            if (rollbackIssues.Count == 0)
            {
                // An existing service that was stopped or had its files replaced is reported as
                // restored and restarted. One that was never stopped is reported as untouched. A
                // fresh install is reported as cleaned up.
                var serviceState = serviceExisted
                    ? (serviceStopAttempted || replaced ? "原守护服务已恢复并重新启动" : "原守护服务没有被停止")
                    : "首次安装产生的服务已清理";
                var diagnostic = string.IsNullOrWhiteSpace(installDiagnostic)
                    ? string.Empty
                    : "；安装诊断：" + installDiagnostic;
                throw new InvalidOperationException($"数据库守护安装未完成，{serviceState}：{failure.Message}{diagnostic}", failure);
            }

            // The original failure comes first in the AggregateException, followed by one
            // InvalidOperationException per rollback issue.
            throw new InvalidOperationException(
                $"数据库守护安装失败，且自动恢复未能全部完成：{failure.Message}；恢复问题：{string.Join("；", rollbackIssues)}",
                new AggregateException(new Exception[] { failure }.Concat(rollbackIssues.Select(x => new InvalidOperationException(x)))));
        }
        finally
        {
            if (ownsTransaction)
            {
                TryDeleteTransactionDirectorySafely(transactionDirectory);
            }
        }
    }

    /// <summary>
    /// Best effort only: any failure to open or read the log yields an empty string, so the
    /// diagnostic never hides the real install error.
    /// </summary>
    private static string ReadInstallDiagnosticTail()
    {
        try
        {
            if (!File.Exists(DatabaseGuardianRuntimePaths.LogPath))
            {
                return string.Empty;
            }

            // ReadWrite and Delete sharing let a running service keep writing to or rotating the
            // log while it is read.
            using var stream = new FileStream(
                DatabaseGuardianRuntimePaths.LogPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Only the last 16 KiB is read. A 40,000-byte log starts at byte 23,616, and a
            // 10,000-byte log is read from 0.
            var start = Math.Max(0, stream.Length - 16 * 1024);
            stream.Position = start;
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: false);
            // Line breaks are flattened to spaces so the tail fits in one exception message. Then
            // at most the final 3000 characters are kept.
            var text = reader.ReadToEnd().Replace('\r', ' ').Replace('\n', ' ').Trim();
            return text.Length <= 3000 ? text : text[^3000..];
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The source is hashed and checked against the configuration anchor, then its release
    /// authorization is verified. It is copied, the source and the copy are both rehashed, the
    /// copy's file version is checked, and finally the staged executable validates the staged
    /// configuration in a child process.
    /// </summary>
    private static void StageAndValidateCandidate(
        string sourceExecutable,
        string stagedExecutable,
        string stagedConfiguration,
        DatabaseGuardianConfiguration configuration,
        string targetVersion)
    {
        // 配置中的 SHA-256 只能作为首次信任锚点；提权后重新读取源文件并校验，
        // 避免工具箱文件在安装意图确认与实际复制之间发生错位。
        var sourceSha256 = ComputeSha256(sourceExecutable);
        if (!string.Equals(sourceSha256, configuration.ToolboxExecutableSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("工具箱源程序在提权验证后发生变化，未停止现有服务；请重新执行安装。");
        }

        var release = DatabaseGuardianReleaseAuthorizationVerifier.VerifyProductionCandidate(
            sourceExecutable,
            configuration.ReleaseAuthorizationEnvelope,
            configuration.ReleaseSequence);
        DatabaseGuardianOfficialReleasePolicy.EnsureRecoveredAuthorizationMatchesOfficial(
            release,
            DatabaseGuardianOfficialReleasePolicy.GetNormalizedExecutableVersion(sourceExecutable));
        // The verified release must name the same sequence as the configuration, the target
        // version, and the exact whole-file hash just computed.
        if (release.Payload.Sequence != configuration.ReleaseSequence
            || !VersionsMatch(release.Payload.Version, targetVersion)
            || !string.Equals(release.WholeFileSha256, sourceSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("工具箱源程序与正式 RSA 发布授权不一致，未停止现有服务。");
        }

        // overwrite: false makes a leftover staged file fail the copy instead of being silently
        // replaced.
        File.Copy(sourceExecutable, stagedExecutable, overwrite: false);
        // The source is hashed again after the copy. This catches a source that changed during the
        // copy and a copy that differs from its source.
        var sourceAfterStage = ComputeSha256(sourceExecutable);
        var stagedSha256 = ComputeSha256(stagedExecutable);
        if (!string.Equals(sourceSha256, sourceAfterStage, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(sourceAfterStage, stagedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("守护程序暂存副本的 SHA-256 校验失败，未停止现有服务。");
        }

        if (!string.Equals(configuration.ToolboxExecutableSha256, sourceAfterStage, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("工具箱身份摘要在安装准备期间发生变化，未停止现有服务。");
        }

        // A missing file version becomes an empty string, which VersionsMatch compares against
        // targetVersion.
        var stagedVersion = FileVersionInfo.GetVersionInfo(stagedExecutable).FileVersion ?? string.Empty;
        if (!VersionsMatch(stagedVersion, targetVersion))
        {
            throw new InvalidDataException($"守护程序暂存副本版本不一致：期望 {targetVersion}，实际 {stagedVersion}。");
        }

        // The configuration is written as UTF-8 without a byte order mark.
        File.WriteAllText(stagedConfiguration, JsonSerializer.Serialize(configuration, JsonOptions), new System.Text.UTF8Encoding(false));
        RunGuardianValidationProcess(
            stagedExecutable,
            stagedConfiguration,
            "守护程序暂存副本验证",
            "未停止现有服务");
    }

    /// <summary>
    /// The online path is used when every watched directory and explicit file is reachable: strict
    /// local validation, then a child-process check. The offline path is allowed only when one of
    /// the two offline recovery policies accepts the installed version and configuration, and then
    /// it also requires a matching release authorization.
    /// </summary>
    private static void ValidateLastKnownGoodBackup(
        string backupExecutable,
        string backupConfiguration,
        DatabaseGuardianConfiguration requestedConfiguration,
        bool permanentDisableAuthorizationConsumed)
    {
        // An existing service with no executable or configuration to back up cannot be rolled
        // back, so the upgrade stops here.
        if (!File.Exists(backupExecutable) || !File.Exists(backupConfiguration))
        {
            throw new InvalidDataException("现有守护服务缺少可回滚的程序或配置，未停止现有服务。");
        }

        EnsureRegularFileSystemEntryOrMissing(backupExecutable, directory: false);
        EnsureRegularFileSystemEntryOrMissing(backupConfiguration, directory: false);

        DatabaseGuardianConfiguration backupConfigurationDocument;
        try
        {
            backupConfigurationDocument = JsonSerializer.Deserialize<DatabaseGuardianConfiguration>(
                File.ReadAllText(backupConfiguration, System.Text.Encoding.UTF8),
                JsonOptions) ?? throw new InvalidDataException("旧守护配置为空。");
            // The deserialized document is normalized and validated. Any failure, including an
            // empty document, is rethrown as one rollback-point error.
            backupConfigurationDocument = BackupFileGuardianEngine.NormalizeAndValidate(backupConfigurationDocument);
        }
        catch (Exception exception)
        {
            throw new InvalidDataException("现有守护配置无法作为可靠回滚点，未停止现有服务：" + exception.Message, exception);
        }

        if (AreProtectionPathsCurrentlyAvailable(backupConfigurationDocument))
        {
            ValidateLocalConfiguration(backupConfigurationDocument, strictPayload: true);
            RunGuardianValidationProcess(
                backupExecutable,
                backupConfiguration,
                "现有守护回滚副本验证",
                "未停止现有服务");
            return;
        }

        // A missing file version becomes an empty string. The installed version gates both offline
        // policies.
        var installedVersion = FileVersionInfo.GetVersionInfo(backupExecutable).FileVersion ?? string.Empty;
        var canUseOfflineRollback = DatabaseGuardianOfflineRecoveryPolicy.CanUseOfflineRollbackValidation(
            installedVersion,
            permanentDisableAuthorizationConsumed,
            backupConfigurationDocument,
            requestedConfiguration);
        var canUseOfflineDisabledRollback = DatabaseGuardianOfflineRecoveryPolicy.CanUseOfflineDisabledRollbackValidation(
            installedVersion,
            backupConfigurationDocument);
        if (!canUseOfflineRollback && !canUseOfflineDisabledRollback)
        {
            throw new InvalidDataException("现有守护回滚配置的备份目录或指定文件当前离线；只有已认证的 v1.0.365+ 永久关闭事务，或旧配置已经由 v1.0.365+ 安全封存为关闭状态时才可继续。");
        }

        // The offline-rollback validator takes priority when both policies allow the backup.
        backupConfigurationDocument = canUseOfflineRollback
            ? DatabaseGuardianOfflineRecoveryPolicy.ValidateOfflineRollbackConfiguration(backupConfigurationDocument)
            : DatabaseGuardianOfflineRecoveryPolicy.ValidateOfflineDisabledRollbackConfiguration(backupConfigurationDocument);
        var backupRelease = DatabaseGuardianReleaseAuthorizationVerifier.VerifyProductionCandidate(
            backupExecutable,
            backupConfigurationDocument.ReleaseAuthorizationEnvelope,
            backupConfigurationDocument.ReleaseSequence);
        DatabaseGuardianOfficialReleasePolicy.EnsureRecoveredAuthorizationMatchesOfficial(
            backupRelease,
            DatabaseGuardianOfficialReleasePolicy.GetNormalizedExecutableVersion(backupExecutable));
        // The backup executable's whole-file hash must equal the identity recorded in its own
        // sealed configuration.
        if (!string.Equals(backupRelease.WholeFileSha256, backupConfigurationDocument.ToolboxExecutableSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("离线回滚程序与 LocalSystem 封存配置中的发布身份不一致。");
        }

        // The offline-rollback case runs the guardian with the offline-recovery argument. The
        // disabled case uses the normal validation argument.
        RunGuardianValidationProcess(
            backupExecutable,
            backupConfiguration,
            "现有守护离线回滚副本验证",
            "未停止现有服务",
            canUseOfflineRollback
                ? "--database-guardian-validate-offline-recovery"
                : "--database-guardian-validate");
    }

    /// <summary>
    /// Each watch directory needs a path root, a ready drive and an existing directory. IO, access
    /// and argument errors count as unavailable. Every explicit file must also exist. Empty lists
    /// therefore count as available.
    /// </summary>
    private static bool AreProtectionPathsCurrentlyAvailable(DatabaseGuardianConfiguration configuration)
    {
        foreach (var directory in configuration.WatchDirectories)
        {
            try
            {
                var root = Path.GetPathRoot(directory);
                if (string.IsNullOrWhiteSpace(root)
                    || !new DriveInfo(root).IsReady
                    || !Directory.Exists(directory))
                {
                    return false;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return false;
            }
        }

        return configuration.ExplicitFiles.All(File.Exists);
    }

    /// <summary>
    /// The child process receives the validation argument and the configuration path as separate
    /// ArgumentList entries, so paths containing spaces need no manual quoting. Only exit code 0
    /// counts as success.
    /// </summary>
    private static void RunGuardianValidationProcess(
        string executablePath,
        string configurationPath,
        string operationName,
        string safeFailureAction,
        string validationArgument = "--database-guardian-validate")
    {
        var info = new ProcessStartInfo
        {
            FileName = executablePath,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // The working directory is the executable's folder, falling back to the runtime root when
        // no directory name can be derived.
        info.WorkingDirectory = Path.GetDirectoryName(executablePath)
            ?? DatabaseGuardianRuntimePaths.RootDirectory;
        info.ArgumentList.Add(validationArgument);
        info.ArgumentList.Add(configurationPath);

        using var process = Process.Start(info)
            ?? throw new InvalidOperationException($"无法启动{operationName}。");
        // After 30 seconds the whole process tree is killed on a best-effort basis, and kill
        // errors are ignored. The timeout is reported either way.
        if (!process.WaitForExit(30_000))
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
            }

            throw new TimeoutException($"{operationName}超过30秒，{safeFailureAction}。");
        }

        if (process.ExitCode != 0)
        {
            throw new InvalidDataException(
                $"{operationName}失败，退出代码 {process.ExitCode}，{safeFailureAction}。");
        }
    }

    /// <summary>
    /// Each phase has its own try block and records problems in the returned list instead of
    /// throwing. A failed stop therefore does not prevent the file restore, and a failed restore
    /// does not prevent the restart attempt. An empty list means rollback fully succeeded.
    /// </summary>
    private static List<string> RollbackInstallation(
        bool serviceExisted,
        bool serviceCreated,
        bool serviceStopAttempted,
        bool filesWereReplaced,
        bool hadExecutable,
        bool hadConfiguration,
        bool hadConfigurationAuthentication,
        string backupExecutable,
        string backupConfiguration)
    {
        var errors = new List<string>();

        try
        {
            // Even a partially completed stop must be undone before rollback.  Otherwise
            // a failed installation can intentionally leave the Windows service stopped.
            if (serviceCreated || (serviceExisted && (serviceStopAttempted || filesWereReplaced)))
            {
                TryStopServiceForRollback(errors);
                if (filesWereReplaced)
                {
                    // Waiting for the file handle release matters only when the executable is
                    // about to be overwritten.
                    WaitForServiceFileRelease();
                }
            }
        }
        catch (Exception exception)
        {
            errors.Add("停止失败的新服务时出错：" + exception.Message);
        }

        try
        {
            if (filesWereReplaced)
            {
                RestoreOrRemoveFile(backupExecutable, DatabaseGuardianRuntimePaths.ServiceExecutablePath, hadExecutable);
                RestoreOrRemoveFile(backupConfiguration, DatabaseGuardianRuntimePaths.ConfigurationPath, hadConfiguration);
                // With the original configuration restored under LocalSystem, it is sealed again.
                // On a fresh install, the files left by the attempt are removed. Otherwise, only
                // an authentication file that did not exist before is removed.
                if (IsCurrentProcessLocalSystem() && hadConfiguration && File.Exists(DatabaseGuardianRuntimePaths.ConfigurationPath))
                {
                    SealConfigurationForSystem();
                }
                else if (!serviceExisted)
                {
                    RemoveOrphanedRuntimeArtifactsForFreshInstall();
                }
                else if (!hadConfigurationAuthentication)
                {
                    RemoveConfigurationAuthenticationCreatedByFailedInstall();
                }

                // The status written by the failed worker is removed so it is not read as a
                // heartbeat from the restored service.
                TryDelete(DatabaseGuardianRuntimePaths.StatusPath);
                HardenRuntimeDirectoryAcl(lockDownForService: true);
            }
        }
        catch (Exception exception)
        {
            errors.Add("恢复原守护文件时出错：" + exception.Message);
        }

        // The service command line carried the new configuration digest. It is rebuilt from the
        // restored file's digest, and ownership is rechecked afterwards.
        if (serviceExisted && filesWereReplaced && hadConfiguration)
        {
            try
            {
                var restoredConfigurationSha256 = File.Exists(DatabaseGuardianRuntimePaths.ConfigurationPath)
                    ? ComputeSha256(DatabaseGuardianRuntimePaths.ConfigurationPath)
                    : throw new FileNotFoundException("回滚后的守护配置不存在。", DatabaseGuardianRuntimePaths.ConfigurationPath);
                var restoredServiceCreated = false;
                ConfigureService(true, ref restoredServiceCreated, restoredConfigurationSha256);
                ValidateExistingServiceOwnership();
            }
            catch (Exception exception)
            {
                errors.Add("恢复原守护服务配置摘要绑定时出错：" + exception.Message);
            }
        }

        // The original service is restarted and waited on for up to 30 s. If this install created
        // the service instead, it is deleted, and an error saying the service does not exist
        // counts as success.
        if (serviceExisted && (serviceStopAttempted || filesWereReplaced))
        {
            try
            {
                RunSc(new[] { "start", "LanletoSolnetixDatabaseGuardian" });
                WaitForServiceState(4, TimeSpan.FromSeconds(30));
            }
            catch (Exception exception)
            {
                errors.Add("重新启动原守护服务时出错：" + exception.Message);
            }
        }
        else if (serviceCreated)
        {
            try
            {
                var result = RunSc(new[] { "delete", "LanletoSolnetixDatabaseGuardian" }, throwOnError: false);
                if (result.ExitCode != 0 && !ContainsServiceError(result.Output, ErrorServiceDoesNotExist))
                {
                    throw new InvalidOperationException(result.Output.Trim());
                }

                WaitForServiceDeletion(TimeSpan.FromSeconds(15));
            }
            catch (Exception exception)
            {
                errors.Add("清理首次安装的服务项时出错：" + exception.Message);
            }
        }

        return errors;
    }

    private static void RemoveOrphanedRuntimeArtifactsForFreshInstall()
    {
        foreach (var path in GetOrphanedFreshInstallRuntimeArtifactPaths())
        {
            RemoveOrphanedFreshInstallRuntimeArtifact(path);
        }
    }

    /// <summary>
    /// Besides the main files, the list includes the status temporary file and the rotated log with
    /// a .1 suffix.
    /// </summary>
    internal static IReadOnlyList<string> GetOrphanedFreshInstallRuntimeArtifactPaths()
    {
        return new[]
        {
            DatabaseGuardianRuntimePaths.ConfigurationAuthenticationPath,
            DatabaseGuardianRuntimePaths.StatusPath,
            DatabaseGuardianRuntimePaths.StatusPath + ".tmp",
            DatabaseGuardianRuntimePaths.ControlGuardStatusPath,
            DatabaseGuardianRuntimePaths.LogPath,
            DatabaseGuardianRuntimePaths.LogPath + ".1",
        };
    }

    /// <summary>
    /// The reparse check runs before deletion. Access and IO errors are rethrown with the path, and
    /// existence is checked again because a delete call may return while the file is still present.
    /// </summary>
    private static void RemoveOrphanedFreshInstallRuntimeArtifact(string path)
    {
        EnsureRegularFileSystemEntryOrMissing(path, directory: false);
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            throw new UnauthorizedAccessException("无法清理上一次失败安装留下的运行时文件：" + path, exception);
        }

        if (File.Exists(path))
        {
            throw new UnauthorizedAccessException("无法清理上一次失败安装留下的运行时文件：" + path);
        }
    }

    /// <summary>
    /// Unlike the orphan cleanup, delete errors propagate unwrapped. A file that still exists after
    /// deletion is reported.
    /// </summary>
    private static void RemoveConfigurationAuthenticationCreatedByFailedInstall()
    {
        var authenticationPath = DatabaseGuardianRuntimePaths.ConfigurationAuthenticationPath;
        EnsureRegularFileSystemEntryOrMissing(authenticationPath, directory: false);
        if (!File.Exists(authenticationPath))
        {
            return;
        }

        File.Delete(authenticationPath);
        if (File.Exists(authenticationPath))
        {
            throw new UnauthorizedAccessException("无法清理上一次失败安装留下的配置鉴权文件。");
        }
    }

    /// <summary>
    /// binPath is the quoted executable path followed by canonical arguments that embed the
    /// configuration digest. serviceCreated is set only after create succeeds, so rollback deletes
    /// only a service this call actually made.
    /// </summary>
    private static void ConfigureService(bool serviceExists, ref bool serviceCreated, string configurationSha256)
    {
        var serviceArguments = DatabaseGuardianServiceCommandPolicy.BuildCanonicalArguments(configurationSha256);
        var binPath = $"\"{DatabaseGuardianRuntimePaths.ServiceExecutablePath}\" {serviceArguments}";
        if (!serviceExists)
        {
            RunSc(new[]
            {
                "create",
                "LanletoSolnetixDatabaseGuardian",
                "binPath=", binPath,
                "start=", "auto",
                "obj=", "LocalSystem",
                "DisplayName=", "新创佳为数据库守护服务",
            });
            serviceCreated = true;
        }
        else
        {
            RunSc(new[]
            {
                "config",
                "LanletoSolnetixDatabaseGuardian",
                "binPath=", binPath,
                "start=", "auto",
                "obj=", "LocalSystem",
                "DisplayName=", "新创佳为数据库守护服务",
            });
        }

        RunSc(new[] { "description", "LanletoSolnetixDatabaseGuardian", "保护已完成的 SQL Server .bak/.trn 备份文件；工具箱退出后仍持续运行。" });
        // After a failure, the service restarts after 5 s, then 15 s, then 60 s. The failure count
        // resets after 86400 s, which is one day.
        RunSc(new[] { "failure", "LanletoSolnetixDatabaseGuardian", "reset=", "86400", "actions=", "restart/5000/restart/15000/restart/60000" });
        // The failure flag makes the restart actions also apply when the service stops with an
        // error, not only when the process crashes.
        RunSc(new[] { "failureflag", "LanletoSolnetixDatabaseGuardian", "1" });
    }

    private static void StopServiceAndWait()
    {
        // State 1 is treated as already stopped.
        var state = QueryService().State;
        if (state == 1)
        {
            return;
        }

        var result = RunSc(new[] { "stop", "LanletoSolnetixDatabaseGuardian" }, throwOnError: false);
        // A nonzero sc result is tolerated only if it carries service error 1062. Then the loop
        // waits up to 30 s for state 1.
        if (result.ExitCode != 0 && !ContainsServiceError(result.Output, 1062))
        {
            throw new InvalidOperationException("无法停止原数据库守护服务：" + result.Output.Trim());
        }

        WaitForServiceState(1, TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Used only during rollback. A failed query means there is nothing to stop, and stop or wait
    /// errors are appended to the list instead of thrown.
    /// </summary>
    private static void TryStopServiceForRollback(List<string> errors)
    {
        var query = RunSc(new[] { "query", "LanletoSolnetixDatabaseGuardian" }, throwOnError: false);
        if (query.ExitCode != 0)
        {
            return;
        }

        var state = ParseServiceSnapshot(query.Output).State;
        if (state == 1)
        {
            return;
        }

        var result = RunSc(new[] { "stop", "LanletoSolnetixDatabaseGuardian" }, throwOnError: false);
        if (result.ExitCode != 0 && !ContainsServiceError(result.Output, 1062))
        {
            errors.Add("停止服务返回错误：" + result.Output.Trim());
        }

        try
        {
            WaitForServiceState(1, TimeSpan.FromSeconds(30));
        }
        catch (Exception exception)
        {
            errors.Add(exception.Message);
        }
    }

    /// <summary>
    /// Opening the executable with FileShare.None succeeds only once no other handle remains. The
    /// open is retried every 300 ms for up to 25 s, and a missing file needs no wait.
    /// </summary>
    private static void WaitForServiceFileRelease()
    {
        if (!File.Exists(DatabaseGuardianRuntimePaths.ServiceExecutablePath))
        {
            return;
        }

        var timer = Stopwatch.StartNew();
        while (timer.Elapsed < TimeSpan.FromSeconds(25))
        {
            try
            {
                using var _ = new FileStream(
                    DatabaseGuardianRuntimePaths.ServiceExecutablePath,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None);
                return;
            }
            catch (IOException)
            {
                Thread.Sleep(300);
            }
            catch (UnauthorizedAccessException)
            {
                Thread.Sleep(300);
            }
        }

        throw new IOException("数据库守护服务未能在25秒内释放程序文件，未覆盖正在运行的服务文件。");
    }

    /// <summary>
    /// The service is polled natively every 350 ms. Snapshots that cannot be read are skipped, so
    /// the timeout message reports 0 if no query ever succeeded.
    /// </summary>
    private static ServiceSnapshot WaitForServiceState(int expectedState, TimeSpan timeout)
    {
        var timer = Stopwatch.StartNew();
        var actualState = 0;
        while (timer.Elapsed < timeout)
        {
            var snapshot = TryQueryServiceNative(out _);
            if (snapshot is not null)
            {
                actualState = snapshot.State;
                if (snapshot.State == expectedState)
                {
                    return snapshot;
                }
            }

            Thread.Sleep(350);
        }

        throw new TimeoutException($"等待数据库守护服务进入状态 {expectedState} 超时，最后状态码 {actualState}。");
    }

    /// <summary>
    /// Deletion is polled every 300 ms, because the SCM can keep a service entry until its handles
    /// close.
    /// </summary>
    private static void WaitForServiceDeletion(TimeSpan timeout)
    {
        var timer = Stopwatch.StartNew();
        while (timer.Elapsed < timeout)
        {
            if (!ServiceExists())
            {
                return;
            }

            Thread.Sleep(300);
        }

        throw new TimeoutException("数据库守护服务项未能在15秒内删除。");
    }

    /// <summary>
    /// Success requires the SCM to keep the same PID in the running state, and ValidateHeartbeat to
    /// accept the status file. Two heartbeats with increasing timestamps must come from one worker
    /// instance, and the installed artifacts must verify once more. Any not-ready condition or
    /// listed transient error resets the sequence. Other exceptions end the wait immediately.
    /// </summary>
    private static void WaitForMatchingHealthyHeartbeat(
        DatabaseGuardianConfiguration configuration,
        string targetVersion,
        DateTimeOffset startRequestedAt,
        int initialScmProcessId,
        TimeSpan timeout,
        bool requireSecurityHardened)
    {
        var timer = Stopwatch.StartNew();
        var lastError = "尚未生成服务状态";
        var firstHeartbeatAt = default(DateTimeOffset);
        string? firstWorkerInstanceId = null;
        var firstProcessId = 0;

        while (timer.Elapsed < timeout)
        {
            try
            {
                // The SCM must still be running the exact process created for this install.
                var snapshot = QueryService();
                // When no PID was known at start, initialScmProcessId is 0 and any positive
                // running PID is accepted.
                if (snapshot.State != 4 || snapshot.ProcessId <= 0
                    || (initialScmProcessId > 0 && snapshot.ProcessId != initialScmProcessId))
                {
                    throw new HeartbeatNotReadyException("Windows 服务没有以本次启动的同一 PID 持续处于 RUNNING 状态");
                }

                if (!File.Exists(DatabaseGuardianRuntimePaths.StatusPath))
                {
                    throw new HeartbeatNotReadyException("服务尚未写入心跳");
                }

                DatabaseGuardianStatus? status;
                // The status is read with ReadWrite and Delete sharing so the service can keep
                // replacing it during the read.
                using (var statusStream = new FileStream(
                    DatabaseGuardianRuntimePaths.StatusPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    status = JsonSerializer.Deserialize<DatabaseGuardianStatus>(statusStream, JsonOptions);
                }

                if (status is null)
                {
                    throw new HeartbeatNotReadyException("服务状态为空");
                }

                ValidateHeartbeat(
                    configuration,
                    targetVersion,
                    startRequestedAt,
                    snapshot,
                    status,
                    requireSecurityHardened);

                // The default timestamp marks that no first heartbeat has been recorded yet.
                var sameServiceInstance = firstHeartbeatAt != default
                    && firstProcessId == snapshot.ProcessId
                    && string.Equals(firstWorkerInstanceId, status.WorkerInstanceId, StringComparison.Ordinal);
                if (!sameServiceInstance)
                {
                    // SCM PID can be reused, so every worker also creates a random in-memory
                    // instance identifier.  Require two different heartbeat timestamps from
                    // that same instance before declaring the new configuration healthy.
                    firstHeartbeatAt = status.UpdatedAtUtc;
                    firstWorkerInstanceId = status.WorkerInstanceId;
                    firstProcessId = snapshot.ProcessId;
                    lastError = "第一条有效心跳已确认，正在等待同一服务实例的下一条新心跳";
                    Thread.Sleep(350);
                    continue;
                }

                // The same instance must produce a strictly later timestamp. Rereading an
                // unchanged file does not count.
                if (status.UpdatedAtUtc <= firstHeartbeatAt)
                {
                    lastError = "正在等待同一服务实例产生时间不同的第二条心跳";
                    Thread.Sleep(350);
                    continue;
                }

                // The installed artifacts are verified again after the second heartbeat, so files
                // changed while the service ran are caught before success.
                VerifyInstalledArtifacts(configuration);
                return;
            }
            catch (HeartbeatNotReadyException exception)
            {
                // Any not-ready condition discards the first heartbeat. The two-heartbeat sequence
                // then restarts from scratch.
                firstHeartbeatAt = default;
                firstWorkerInstanceId = null;
                firstProcessId = 0;
                lastError = exception.Message;
            }
            catch (Exception exception) when (
                exception is IOException
                or UnauthorizedAccessException
                or JsonException
                or InvalidOperationException
                or ArgumentException)
            {
                firstHeartbeatAt = default;
                firstWorkerInstanceId = null;
                firstProcessId = 0;
                lastError = exception.Message;
            }

            // Failed attempts also sleep 350 ms before the next poll.
            Thread.Sleep(350);
        }

        throw new TimeoutException($"守护服务未能在{timeout.TotalSeconds:N0}秒内通过新配置心跳核验：{lastError}");
    }
}
