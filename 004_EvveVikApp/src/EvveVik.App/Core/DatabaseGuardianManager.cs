/*
 * Runs both ends of a maintenance handshake for an installed database guardian Windows service:
 * client-side methods talk to the service over a named pipe, and LocalSystem-side methods check
 * and stage each update. On the client side, RunInstallThroughSystemBrokerAsync sends a JSON
 * broker request, receives a Base64 result-file path and polls that file until a result appears.
 * On the LocalSystem side, PrepareAndLaunchSystemMaintenance checks the request against the
 * verified installed configuration. It then copies the candidate and the running service
 * executable into a fresh ACL-hardened transaction directory, writes a request file and starts a
 * helper and a recovery child. ReleaseSystemMaintenance creates the go.signal file and
 * CancelSystemMaintenance kills the helper, both using the launch record returned earlier.
 * PrepareTrustedConfiguration and VerifyRequestedSourceIdentity tie a requested configuration to
 * the executable that asked for it.
 */
using EvveVik.Application.DatabaseGuardian;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvveVik.App;

internal static partial class DatabaseGuardianManager
{
    /// <summary>
    /// Every check runs before the transaction directory is created, so a rejected request throws
    /// without staging files or starting processes. The returned launch record carries the result
    /// path, the go.signal path and the helper's process id, which Release and Cancel use later.
    /// </summary>
    internal static DatabaseGuardianMaintenanceLaunch PrepareAndLaunchSystemMaintenance(
        DatabaseGuardianMaintenanceBrokerRequest brokerRequest,
        int authenticatedClientProcessId,
        bool permanentDisableAuthorized = false)
    {
        EnsureCurrentProcessIsLocalSystem();
        EnsureNoActiveMaintenanceTransaction();
        // Only protocols 1 and 2 are accepted. The process id written inside the request must
        // equal the id the pipe layer authenticated, so a client cannot speak for another process.
        if (brokerRequest.ProtocolVersion is not 1 and not 2 ||
            brokerRequest.InstallerProcessId != authenticatedClientProcessId)
        {
            throw new InvalidDataException("维护请求协议或客户端进程号不正确。");
        }

        // The request time must be set and within two minutes of now in either direction. For
        // example, a request stamped 3 minutes ahead gives an absolute difference of 3, which is
        // more than 2, so it is rejected as expired.
        if (brokerRequest.RequestedAtUtc == default ||
            Math.Abs((DateTimeOffset.UtcNow - brokerRequest.RequestedAtUtc).TotalMinutes) > 2)
        {
            throw new InvalidDataException("维护请求已经过期。");
        }

        var config = BackupFileGuardianEngine.NormalizeAndValidate(brokerRequest.Configuration);
        ValidateLocalConfiguration(config, requireTrustedToolboxPath: true, requireHealthyService: true);
        if (string.IsNullOrWhiteSpace(config.ToolboxExecutablePath) ||
            !File.Exists(config.ToolboxExecutablePath))
        {
            throw new FileNotFoundException("维护请求中的新工具箱程序不存在。", config.ToolboxExecutablePath);
        }

        // The client's image path comes from Windows for the authenticated id, not from the
        // request. ValidateClientPath checks it later.
        if (!TryGetProcessImagePath((uint)authenticatedClientProcessId, out var requestingClientImagePath))
        {
            throw new InvalidDataException("无法取得 Windows 返回的真实管理员客户端进程路径。");
        }

        var installedConfiguration = LoadVerifiedInstalledConfigurationForSystem();
        // Refuses a disabled configuration when the installed version lacks the disable protocol,
        // before anything is stopped or changed.
        if (!config.Enabled && !DatabaseGuardianOfflineRecoveryPolicy.SupportsPermanentDisableProtocol(GetInstalledVersion()))
        {
            throw new UnauthorizedAccessException(
                "当前已安装守护版本不支持 Disabled 状态，已在任何停服或改配置前拒绝请求。");
        }

        // Protocol 2 is required exactly when the installed and requested configurations call for
        // permanent-disable authorization; otherwise it must be 1. A mismatch in either direction
        // is rejected.
        var requiresPermanentDisableAuthorization =
            DatabaseGuardianMaintenanceAuthorization.RequiresAuthenticatedPermanentDisable(
                installedConfiguration,
                config);
        var expectedProtocolVersion = requiresPermanentDisableAuthorization
            ? 2
            : 1;
        if (brokerRequest.ProtocolVersion != expectedProtocolVersion)
        {
            throw new UnauthorizedAccessException(requiresPermanentDisableAuthorization
                ? "永久关闭必须使用 v2 专用维护协议；旧守护会在任何停服或改配置前拒绝该协议。"
                : "普通更新不能使用永久关闭专用维护协议。");
        }

        // The caller's flag must agree with what the configurations imply. A flagged call cannot
        // carry an ordinary update, and a disable cannot come in through the unflagged path.
        if (requiresPermanentDisableAuthorization != permanentDisableAuthorized)
        {
            throw new UnauthorizedAccessException(
                "永久关闭守护只能由专用的一次性授权事务提交，普通配置更新不能改变启用状态。");
        }

        if (requiresPermanentDisableAuthorization)
        {
            DatabaseGuardianOfflineRecoveryPolicy.EnsureProtectionScopeUnchanged(
                installedConfiguration,
                config);
        }

        // 客户端可以读取服务配置，但不能伪造永久关闭授权字段来绕过服务端判断。
        if (!requiresPermanentDisableAuthorization &&
            (config.PermanentDisableAuthorizationProcessId != 0 ||
             !string.IsNullOrWhiteSpace(config.PermanentDisableAuthorizationNonce)))
        {
            throw new InvalidDataException("普通守护更新不能携带永久关闭授权字段。");
        }

        // 永久关闭授权必须绑定仍在运行、身份未变的原工具箱进程。
        if (requiresPermanentDisableAuthorization)
        {
            // The short-circuit runs the checked cast only after the id was found to be positive.
            // The bound process must still be running, and its image must pass the check against
            // the installed toolbox SHA-256.
            if (!IsWellFormedPermanentDisableAuthorization(config) ||
                !TryGetProcessImagePath(
                    checked((uint)config.PermanentDisableAuthorizationProcessId),
                    out var authorizedPauseClientImagePath) ||
                !DatabaseGuardianPauseAuthorizationPolicy.IsAuthorizedExecutableImage(
                    installedConfiguration.ToolboxExecutableSha256,
                    authorizedPauseClientImagePath))
            {
                throw new UnauthorizedAccessException(
                    "永久关闭授权所绑定的原工具箱进程已经退出或身份发生变化。");
            }
        }

        // 候选程序的发布授权以已安装配置里的工具箱 SHA-256 和发布序号为准。
        var installedRelease = DatabaseGuardianReleaseAuthorizationVerifier.VerifyProductionCandidate(
            config.ToolboxExecutablePath,
            config.ReleaseAuthorizationEnvelope,
            installedConfiguration.ReleaseSequence);
        // The release data recovered from the authorization envelope must match the candidate
        // file's own normalized version.
        DatabaseGuardianOfficialReleasePolicy.EnsureRecoveredAuthorizationMatchesOfficial(
            installedRelease,
            DatabaseGuardianOfficialReleasePolicy.GetNormalizedExecutableVersion(
                config.ToolboxExecutablePath!));
        // True when the candidate's sequence is greater, or when it is equal and the whole-file
        // hash equals the installed toolbox hash. For example, installed 7 and candidate 8 gives
        // true, and candidate 7 with the same hash also gives true. Candidate 7 with a different
        // hash gives false.
        var candidateHasStrictlyHigherReleaseSequence =
            installedRelease.Payload.Sequence > installedConfiguration.ReleaseSequence ||
            (installedRelease.Payload.Sequence == installedConfiguration.ReleaseSequence &&
             string.Equals(
                 installedRelease.WholeFileSha256,
                 installedConfiguration.ToolboxExecutableSha256,
                 StringComparison.OrdinalIgnoreCase));
        DatabaseGuardianMaintenanceAuthorization.ValidateClientPath(
            installedConfiguration,
            config,
            requestingClientImagePath,
            candidateHasStrictlyHigherReleaseSequence);
        DatabaseGuardianMaintenanceAuthorization.ValidateVerifiedCandidate(
            installedConfiguration,
            config,
            installedRelease,
            permanentDisableAuthorized);

        ValidateTrustedSourceExecutable(config.ToolboxExecutablePath!);
        InitializeSecureRuntimeRoot();
        // The rename guard stays open until the method returns, and the root is revalidated after
        // it is opened. This ties the later path work to the root that was checked.
        using var parentRenameGuard = OpenRuntimeRootRenameGuard();
        RevalidateSecureRuntimeRoot();

        // Equal versions pass, which allows a same-version repair. Installed 1.0.365 with
        // candidate 1.0.364 throws.
        var installedVersion = ParseThreePartVersion(GetInstalledVersion(), "已安装守护版本");
        var candidateVersion = ParseThreePartVersion(
            FileVersionInfo.GetVersionInfo(config.ToolboxExecutablePath!).FileVersion
            ?? throw new InvalidDataException("候选工具箱没有文件版本。"),
            "候选工具箱版本");
        if (candidateVersion < installedVersion)
        {
            throw new InvalidDataException(
                $"禁止把数据库守护从 {installedVersion} 降级到 {candidateVersion}；" +
                "同版修复或更高版本才允许进入 SYSTEM 维护代理。");
        }

        ValidateCandidateProductIdentity(config.ToolboxExecutablePath!);
        // The "N" GUID format gives 32 hex digits without dashes, so each transaction gets its own
        // directory name under the runtime root.
        var transactionDirectory = Path.Combine(
            DatabaseGuardianRuntimePaths.RootDirectory,
            $".maintenance-{Guid.NewGuid():N}");
        // The path must be missing or an ordinary directory before it is created. After hardening,
        // the whole chain is checked for reparse points.
        EnsureRegularFileSystemEntryOrMissing(transactionDirectory, allowDirectory: true);
        Directory.CreateDirectory(transactionDirectory);
        HardenSystemMaintenanceDirectoryAcl(transactionDirectory);
        VerifyDirectoryChainContainsNoReparsePoints(transactionDirectory, allowDirectory: true);
        var helperPath = Path.Combine(transactionDirectory, "maintenance-helper.exe");
        var currentRecoveryPath = Path.Combine(transactionDirectory, "maintenance-recovery.exe");
        var stagedCandidatePath = Path.Combine(transactionDirectory, "candidate.exe");
        var requestPath = Path.Combine(transactionDirectory, "request.json");
        var resultPath = Path.Combine(transactionDirectory, "result.json");
        var goSignalPath = Path.Combine(transactionDirectory, "go.signal");
        var durableTransactionDirectory = Path.Combine(
            transactionDirectory,
            "transaction");
        // Only the installed service executable may launch maintenance. Its own file becomes the
        // recovery copy below.
        var servicePath = Environment.ProcessPath
            ?? throw new InvalidOperationException("无法取得当前守护服务程序路径。");
        if (!string.Equals(
            Path.GetFullPath(servicePath),
            Path.GetFullPath(DatabaseGuardianRuntimePaths.ServiceExecutablePath),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("SYSTEM 维护代理只能由当前受控守护服务发起。");
        }

        // The helper and the staged candidate are both copies of the candidate toolbox, bound to
        // the requested hash. The recovery copy has no expected hash, because the configuration
        // carries none for the service; its hash is measured after copying.
        CopyBoundFile(config.ToolboxExecutablePath!, helperPath, config.ToolboxExecutableSha256);
        CopyBoundFile(servicePath, currentRecoveryPath, expectedSha256: null);
        CopyBoundFile(
            config.ToolboxExecutablePath!,
            stagedCandidatePath,
            config.ToolboxExecutableSha256);
        // The ACL is hardened again now that the copied files exist inside the directory.
        HardenSystemMaintenanceDirectoryAcl(transactionDirectory);

        // Hashes are taken from the staged copies, so the request names exactly the bytes in the
        // transaction directory. The candidate is then checked again for hash and version against
        // what was approved earlier.
        var helperSha256 = ComputeSha256(helperPath);
        var recoverySha256 = ComputeSha256(currentRecoveryPath);
        var stagedCandidateSha256 = ComputeSha256(stagedCandidatePath);
        if (!string.Equals(stagedCandidateSha256, config.ToolboxExecutableSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("SYSTEM 暂存候选程序与管理员请求绑定的 SHA-256 不一致。");
        }

        if (!VersionsMatch(
            FileVersionInfo.GetVersionInfo(stagedCandidatePath).FileVersion ?? string.Empty,
            candidateVersion.ToString(3)))
        {
            throw new InvalidDataException("SYSTEM 暂存候选程序版本发生变化。");
        }

        // 永久关闭授权字段不写入特权请求。
        config.PermanentDisableAuthorizationProcessId = 0;
        config.PermanentDisableAuthorizationNonce = string.Empty;

        // The configuration is normalized again after the authorization fields are cleared, so the
        // privileged request carries a validated object.
        config = BackupFileGuardianEngine.NormalizeAndValidate(config);
        Directory.CreateDirectory(durableTransactionDirectory);

        var request = new DatabaseGuardianSystemInstallRequest(
            1,
            DateTimeOffset.UtcNow,
            Guid.NewGuid().ToString("N"),
            helperPath,
            helperSha256,
            currentRecoveryPath,
            recoverySha256,
            stagedCandidatePath,
            stagedCandidateSha256,
            candidateVersion.ToString(3),
            resultPath,
            durableTransactionDirectory,
            config,
            permanentDisableAuthorized);
        WriteSystemRequest(requestPath, request);
        // 写入请求后再次强化事务目录 ACL。
        HardenSystemMaintenanceDirectoryAcl(transactionDirectory);
        // The staged candidate first runs in validation mode against a configuration written into
        // the transaction directory. A failure here throws before the helper starts, and the
        // existing service is left running.
        RunGuardianValidationProcess(
            stagedCandidatePath,
            WriteCandidateValidationConfiguration(transactionDirectory, config),
            "SYSTEM 暂存候选程序验证",
            "未停止现有服务",
            "--database-guardian-validate");

        // 只启动两个隔离子进程；绝不让 SYSTEM 操纵客户端传入的其他目录或任意程序路径。
        using var helper = StartSystemChild(
            helperPath,
            ["--database-guardian-system-install", requestPath]);
        Process? recovery = null;
        try
        {
            // The recovery child receives the helper's process id. The lease records both ids,
            // paths and hashes under the request nonce.
            recovery = StartSystemChild(currentRecoveryPath, ["--database-guardian-system-recovery", requestPath, helper.Id.ToString(CultureInfo.InvariantCulture)]);
            CreateMaintenanceLease(
                request.RequestNonce,
                helper.Id,
                helperPath,
                helperSha256,
                recovery.Id,
                currentRecoveryPath,
                recoverySha256);
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is the one rethrown. Both
            // children are killed and the lease is cleared.
            try { helper.Kill(entireProcessTree: true); } catch { }
            try { recovery?.Kill(entireProcessTree: true); } catch { }
            // 子进程未能全部启动，清除租约，避免后续维护被从未开始的事务卡住。
            try { ClearMaintenanceLease(request.RequestNonce); } catch { }

            throw;
        }
        finally
        {
            // Only the handle to the recovery process is released here. Disposing a Process object
            // does not end that process, and the helper handle is disposed by its using when the
            // method returns.
            recovery?.Dispose();
        }

        var launchedProcessId = helper.Id;
        return new DatabaseGuardianMaintenanceLaunch(resultPath, goSignalPath, launchedProcessId);
    }

    /// <summary>
    /// Normalizes the requested configuration and compares it with the verified installed one,
    /// using the same rule as the launch path. It runs only under LocalSystem.
    /// </summary>
    internal static bool RequiresPermanentDisableAuthorization(
        DatabaseGuardianConfiguration requestedConfiguration)
    {
        EnsureCurrentProcessIsLocalSystem();
        var installedConfiguration = LoadVerifiedInstalledConfigurationForSystem();
        var normalizedRequestedConfiguration =
            BackupFileGuardianEngine.NormalizeAndValidate(requestedConfiguration);
        return DatabaseGuardianMaintenanceAuthorization.RequiresAuthenticatedPermanentDisable(
            installedConfiguration,
            normalizedRequestedConfiguration);
    }

    /// <summary>
    /// The signal path is validated with mustExist false because the file must not exist yet.
    /// CreateNew makes a second release for the same transaction throw IOException instead of
    /// overwriting the file.
    /// </summary>
    internal static void ReleaseSystemMaintenance(
        DatabaseGuardianMaintenanceLaunch launch)
    {
        EnsureCurrentProcessIsLocalSystem();
        var signalPath = ValidateSystemMaintenanceFilePath(
            launch.GoSignalPath,
            "go.signal",
            mustExist: false);
        using var stream = new FileStream(
            signalPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.Read,
            bufferSize: 64,
            FileOptions.WriteThrough);
        // A single byte is written with write-through and flushed to disk, so the file has content
        // on disk before the method returns.
        stream.WriteByte(1);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Kills the helper only when its image is maintenance-helper.exe in the same directory as
    /// go.signal. Any mismatch or lookup failure returns quietly. Errors of the listed kinds are
    /// logged instead of thrown.
    /// </summary>
    internal static void CancelSystemMaintenance(
        DatabaseGuardianMaintenanceLaunch launch)
    {
        EnsureCurrentProcessIsLocalSystem();
        try
        {
            var signalPath = ValidateSystemMaintenanceFilePath(
                launch.GoSignalPath,
                "go.signal",
                mustExist: false);
            var expectedHelperPath = Path.Combine(
                Path.GetDirectoryName(signalPath)
                ?? throw new InvalidDataException("SYSTEM 维护信号没有有效目录。"),
                "maintenance-helper.exe");
            // 只结束映像路径仍是本事务 helper 的进程，避免误杀重用了进程号的其他程序。
            if (!TryGetProcessImagePath(checked((uint)launch.HelperProcessId), out var helperImagePath) ||
                !string.Equals(
                    Path.GetFullPath(helperImagePath),
                    Path.GetFullPath(expectedHelperPath),
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            using var helper = Process.GetProcessById(launch.HelperProcessId);
            if (!helper.HasExited)
            {
                helper.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or IOException or UnauthorizedAccessException)
        {
            DatabaseGuardianLog.Write("取消未放行的 SYSTEM 维护 helper 时收到提示：" + ex.Message);
        }
    }

    /// <summary>
    /// No service gives false, and an installed version of 1.0.364 or later gives true. An older or
    /// unparseable version, such as 1.0.363, falls through to the service security descriptor
    /// check.
    /// </summary>
    private static bool MustUseSystemMaintenanceBroker()
    {
        if (!ServiceExists())
        {
            return false;
        }

        // 已安装的 1.0.364 及更新版本可能处于永久锁定状态，只能经由维护代理更新；
        // 更早的版本按实际服务安全描述判断是否已锁定。
        if (System.Version.TryParse(GetInstalledVersion(), out var installedVersion) &&
            installedVersion >= new System.Version(1, 0, 364))
        {
            return true;
        }

        return IsLockedServiceSecurity();
    }

    /// <summary>
    /// Allows 15 seconds to connect and 3 minutes for the exchange. It sends one line of "COMMIT|"
    /// followed by JSON and accepts only the exact reply "LOCKED".
    /// </summary>
    private static async Task RequestInitialSystemSecurityLockAsync()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(
                ".",
                "LanletoSolnetixDatabaseGuardian.Maintenance.v1",
                PipeDirection.InOut,
                PipeOptions.Asynchronous);
            using (var connectTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            {
                await pipe.ConnectAsync(connectTimeout.Token).ConfigureAwait(false);
            }

            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true)
            {
                AutoFlush = true
            };
            using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1024, leaveOpen: true);
            var request = new DatabaseGuardianSecurityCommitRequest(
                1,
                Environment.ProcessId,
                DateTimeOffset.UtcNow);
            using var commitTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            await writer.WriteLineAsync(
                ("COMMIT|" + JsonSerializer.Serialize(request, PipeJsonOptions)).AsMemory(),
                commitTimeout.Token).ConfigureAwait(false);
            var response = await reader.ReadLineAsync(commitTimeout.Token).ConfigureAwait(false);
            if (!string.Equals(response, "LOCKED", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "LocalSystem 服务没有确认防停止权限锁定。" + (string.IsNullOrWhiteSpace(response) ? string.Empty : " " + response));
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or TimeoutException or InvalidOperationException)
        {
            // The InvalidOperationException thrown for an unexpected reply is caught by this
            // filter too. Any listed failure is ignored when the security commit is already
            // verifiably complete.
            if (!IsCompleteSecurityCommit())
            {
                throw new InvalidOperationException(
                    "LocalSystem 服务未能提交防停止权限，仍保持可回滚状态。原因：" + ex.Message,
                    ex);
            }
        }
    }

    /// <summary>
    /// When the installed service lacks whitelist support and the request uses whitelist settings,
    /// two installs run. The first uses the existing configuration stripped of whitelist and
    /// exclusion data but carrying the new toolbox identity. The second sends the full request,
    /// after which the committed configuration is read back and its whitelist settings compared.
    /// </summary>
    private static async Task<DatabaseGuardianInstallResult>
        RunInstallThroughSystemBrokerWithWhitelistCompatibilityAsync(
            DatabaseGuardianConfiguration requestedConfiguration)
    {
        if (!DatabaseGuardianWhitelistProtocolPolicy.SupportsWhitelistConfiguration(
                GetInstalledVersion()) &&
            DatabaseGuardianWhitelistProtocolPolicy.HasWhitelistSettings(requestedConfiguration))
        {
            // 旧服务不支持白名单字段：先用不带白名单的现有配置把服务升级到支持版本，
            // 成功后再提交相同工具箱的白名单配置。
            var compatibilityConfiguration = BackupFileGuardianEngine.NormalizeAndValidate(
                LoadConfiguration() ??
                throw new InvalidDataException("旧守护服务缺少可用于协议升级的现有配置，未改变保护范围。"));
            // Exclusions, the whitelist and the disable-authorization fields are emptied. The
            // toolbox identity, release data and control directory come from the request, so the
            // first stage installs the same toolbox.
            compatibilityConfiguration.ExcludedDirectories = [];
            compatibilityConfiguration.ControlProgramWhitelist = [];
            compatibilityConfiguration.PermanentDisableAuthorizationProcessId = 0;
            compatibilityConfiguration.PermanentDisableAuthorizationNonce = string.Empty;
            compatibilityConfiguration.InstanceToken = Guid.NewGuid().ToString(
                "N",
                CultureInfo.InvariantCulture);
            compatibilityConfiguration.ToolboxExecutablePath =
                requestedConfiguration.ToolboxExecutablePath;
            compatibilityConfiguration.ToolboxExecutableSha256 =
                requestedConfiguration.ToolboxExecutableSha256;
            compatibilityConfiguration.ReleaseSequence =
                requestedConfiguration.ReleaseSequence;
            compatibilityConfiguration.ReleaseAuthorizationEnvelope =
                requestedConfiguration.ReleaseAuthorizationEnvelope;
            compatibilityConfiguration.ControlDirectory =
                requestedConfiguration.ControlDirectory;
            var compatibilityResult =
                await RunInstallThroughSystemBrokerAsync(compatibilityConfiguration)
                    .ConfigureAwait(false);
            if (!compatibilityResult.Success)
            {
                return compatibilityResult;
            }

            // A successful first stage must leave an installed version that supports whitelists;
            // otherwise the second stage is not attempted.
            if (!DatabaseGuardianWhitelistProtocolPolicy.SupportsWhitelistConfiguration(
                    GetInstalledVersion()))
            {
                throw new InvalidDataException("守护服务协议升级返回成功，但实际版本仍不支持目录排除和程序白名单。");
            }
        }

        var result = await RunInstallThroughSystemBrokerAsync(requestedConfiguration)
            .ConfigureAwait(false);
        if (!result.Success)
        {
            return result;
        }

        var committed = LoadConfiguration()
            ?? throw new InvalidDataException("守护更新返回成功，但未读取到已提交配置。");
        if (!DatabaseGuardianWhitelistProtocolPolicy.WhitelistSettingsEqual(
                requestedConfiguration,
                committed))
        {
            throw new InvalidDataException(
                "新版守护未精确保存目录排除或程序白名单，已拒绝把不完整配置显示为成功。");
        }

        return result;
    }

    /// <summary>
    /// Starts the service and waits up to 30 seconds when it is not running. One 15-second token
    /// covers the connect, the write and the read of the first reply.
    /// </summary>
    private static async Task<DatabaseGuardianInstallResult> RunInstallThroughSystemBrokerAsync(
        DatabaseGuardianConfiguration configuration)
    {
        if (QueryService().State != ServiceState.Running)
        {
            StartServiceNative();
            WaitForServiceState(ServiceState.Running, TimeSpan.FromSeconds(30));
        }
        using var pipe = new NamedPipeClientStream(
            ".",
            "LanletoSolnetixDatabaseGuardian.Maintenance.v1",
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            await pipe.ConnectAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or TimeoutException)
        {
            // 服务无响应时不回退为由管理员强行停止服务，以免重新开放停止/改配置的权限缺口。
            throw new InvalidOperationException(
                "已安装的防停止守护服务没有响应 LocalSystem 维护代理。" +
                "为避免绕过保护，未尝试由管理员强行停止；请先重启电脑后再更新。",
                ex);
        }

        // Protocol 2 is chosen when either permanent-disable field is set, and protocol 1
        // otherwise. This matches the check on the LocalSystem side.
        var brokerRequest = new DatabaseGuardianMaintenanceBrokerRequest(
            configuration.PermanentDisableAuthorizationProcessId > 0 ||
            !string.IsNullOrWhiteSpace(
                configuration.PermanentDisableAuthorizationNonce)
                ? 2
                : 1,
            Environment.ProcessId,
            DateTimeOffset.UtcNow,
            configuration);
        using var writer = new StreamWriter(
            pipe,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            bufferSize: 16384,
            leaveOpen: true)
        {
            AutoFlush = true
        };

        using var reader = new StreamReader(
            pipe,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            detectEncodingFromByteOrderMarks: false,
            bufferSize: 16384,
            leaveOpen: true);
        await writer.WriteLineAsync(
            JsonSerializer.Serialize(brokerRequest, PipeJsonOptions).AsMemory(),
            timeout.Token
                ).ConfigureAwait(false);
        var response = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(response) ||
            !response.StartsWith("STARTED|", StringComparison.Ordinal))
        {
            // "ERROR|" is 6 characters, so the reason is the text after it. A null reply uses the
            // fixed fallback text, and any other reply is shown whole.
            var reason = response?.StartsWith("ERROR|", StringComparison.Ordinal) == true
                ? response[6..]
                : response ?? "无响应";
            throw new InvalidOperationException("LocalSystem 维护代理拒绝了更新：" + reason);
        }

        string resultPath;
        try
        {
            // "STARTED|" is 8 characters, and the rest is a Base64 UTF-8 path that must name
            // result.json in a maintenance directory. Decode or validation failures become
            // InvalidDataException.
            resultPath = Encoding.UTF8.GetString(
                Convert.FromBase64String(response[8..]));
            resultPath = ValidateSystemMaintenanceFilePath(
                resultPath,
                "result.json",
                mustExist: false);
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("LocalSystem 维护代理返回了无效的结果路径。", ex);
        }

        // The pipe and its streams are closed before the long poll, so the connection is not held
        // during the wait.
        writer.Dispose();
        reader.Dispose();
        pipe.Dispose();
        var stopwatch = Stopwatch.StartNew();
        // Polls every 350 ms for up to 3 minutes, about 500 attempts. A failed result is returned
        // as is. A successful one must also pass the security-commit check and show a running
        // service with a positive process id.
        while (stopwatch.Elapsed < TimeSpan.FromMinutes(3))
        {
            var result = TryReadSystemInstallResult(resultPath);
            if (result is not null)
            {
                if (result.Success)
                {
                    if (!IsCompleteSecurityCommit())
                    {
                        throw new InvalidOperationException("SYSTEM 更新已返回成功，但独立恢复或完整 DACL 未通过精确核验。");
                    }

                    var service = QueryService();
                    if (service.State != ServiceState.Running || service.ProcessId <= 0)
                    {
                        throw new InvalidOperationException("SYSTEM 更新已返回成功，但守护服务没有保持运行。");
                    }
                }
                return result;
            }

            await Task.Delay(350).ConfigureAwait(false);
        }

        throw new TimeoutException("LocalSystem 维护代理超过3分钟仍未返回；独立恢复进程会恢复上一个可用服务，请稍后刷新状态。");
    }

    public static void AppendCleanupNotice(string message)
    {
        DatabaseGuardianLog.Write(message);
    }

    /// <summary>
    /// The hash is checked first, with the requested value trimmed and compared case-insensitively.
    /// The full paths are then compared case-insensitively.
    /// </summary>
    private static void VerifyRequestedSourceIdentity(
        DatabaseGuardianConfiguration requested,
        string trustedSourceExecutable)
    {
        var sourceSha256 = ComputeSha256(trustedSourceExecutable);
        if (string.IsNullOrWhiteSpace(requested.ToolboxExecutableSha256) ||
            !string.Equals(requested.ToolboxExecutableSha256.Trim(), sourceSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("管理员安装进程收到的工具箱身份摘要与发起更新的主程序不一致，已拒绝执行。");
        }

        if (string.IsNullOrWhiteSpace(requested.ToolboxExecutablePath) ||
            !string.Equals(
                Path.GetFullPath(requested.ToolboxExecutablePath),
                Path.GetFullPath(trustedSourceExecutable),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("管理员安装进程与发起更新的工具箱主程序路径不一致，已拒绝执行。");
        }
    }

    /// <summary>
    /// Identity fields are always taken from the trusted executable, whatever the request carried,
    /// and the requested start time is cleared. The start time then either comes from a valid,
    /// enabled existing configuration or is set to now.
    /// </summary>
    private static DatabaseGuardianConfiguration PrepareTrustedConfiguration(
        DatabaseGuardianConfiguration requested,
        string trustedSourceExecutable)
    {
        requested.ToolboxExecutablePath = trustedSourceExecutable;
        requested.ToolboxExecutableSha256 = ComputeSha256(trustedSourceExecutable);
        requested.ControlDirectory = DatabaseGuardianRuntimePaths.ControlDirectory;
        requested.InstanceToken = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
        requested.AutomaticSinceUtc = default;
        var normalized = BackupFileGuardianEngine.NormalizeAndValidate(requested);
        ValidateLocalConfiguration(normalized, requireTrustedToolboxPath: true, requireHealthyService: true);

        var now = DateTimeOffset.UtcNow;
        var existing = LoadConfiguration();
        DatabaseGuardianConfiguration? normalizedExisting = null;
        if (existing is not null)
        {
            try
            {
                normalizedExisting = BackupFileGuardianEngine.NormalizeAndValidate(existing);
                if (normalizedExisting.Enabled && normalizedExisting.AutomaticSinceUtc != default)
                {
                    // 只有目标目录集合完全相同才延续原始自动保护起点；
                    // 新增或移除目录形成新的保护范围。
                    var existingTargets = new HashSet<string>(
                        normalizedExisting.WatchDirectories,
                        StringComparer.OrdinalIgnoreCase);
                    var requestedTargets = new HashSet<string>(
                        normalized.WatchDirectories,
                        StringComparer.OrdinalIgnoreCase);
                    if (existingTargets.SetEquals(requestedTargets))
                    {
                        normalized.AutomaticSinceUtc = normalizedExisting.AutomaticSinceUtc;
                    }
                }
            }
            catch
            {
                // 已安装配置无效时不继承其中任何时间线；下面只会创建新的自动保护起点。
            }
        }

        // When there is no existing configuration, or it fails validation, normalizedExisting is
        // null and this is false. A disabled request then follows the ordinary-update rules.
        var permanentDisableRequested = normalizedExisting?.Enabled == true && !normalized.Enabled;
        if (!normalized.Enabled && !DatabaseGuardianOfflineRecoveryPolicy.SupportsPermanentDisableProtocol(
                GetInstalledVersion()))
        {
            throw new InvalidOperationException("当前已安装守护版本不支持永久关闭；必须先保持启用升级到 v1.0.365 或以上版本。");
        }

        if (permanentDisableRequested && normalizedExisting is not null)
        {
            DatabaseGuardianOfflineRecoveryPolicy.EnsureProtectionScopeUnchanged(
                normalizedExisting,
                normalized);
        }

        if (permanentDisableRequested &&
            !DatabaseGuardianOfflineRecoveryPolicy.CanUseOfflineRollbackValidation(
                GetInstalledVersion(), true, normalizedExisting, normalized))
        {
            throw new InvalidOperationException(
                "当前守护版本不支持永久关闭专用事务；必须先保持启用升级到 v1.0.365 或以上版本。");
        }

        if (permanentDisableRequested && !IsWellFormedPermanentDisableAuthorization(normalized))
        {
            throw new UnauthorizedAccessException(
                "永久关闭请求缺少当前已认证暂停连接签发的一次性授权。");
        }

        if (!permanentDisableRequested)
        {
            // 启用和普通更新不能借永久关闭授权字段绕过常规校验。
            if (normalized.PermanentDisableAuthorizationProcessId != 0 ||
                !string.IsNullOrWhiteSpace(normalized.PermanentDisableAuthorizationNonce))
            {
                throw new InvalidDataException("启用或普通更新守护时不能携带永久关闭授权。");
            }
        }

        // The value here is either default or the inherited start, because it was cleared before
        // the first normalization. An enabled configuration with no start, or one more than a
        // minute in the future, gets now.
        if (!normalized.Enabled)
        {
            normalized.AutomaticSinceUtc = default;
        }
        else if (normalized.AutomaticSinceUtc == default ||
                 normalized.AutomaticSinceUtc > now.AddMinutes(1))
        {
            normalized.AutomaticSinceUtc = now;
        }

        // A fresh instance token is issued again, so the returned token differs from the one
        // assigned at the top. The result is normalized once more before returning.
        normalized.InstanceToken = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
        normalized.ToolboxExecutablePath = trustedSourceExecutable;
        normalized.ToolboxExecutableSha256 = ComputeSha256(trustedSourceExecutable);
        normalized.ControlDirectory = DatabaseGuardianRuntimePaths.ControlDirectory;
        return BackupFileGuardianEngine.NormalizeAndValidate(normalized);
    }

    /// <summary>
    /// Needs a positive process id and a nonce of exactly 64 hex characters, upper or lower case. A
    /// 64-character hex nonce passes; 63 characters or any non-hex character fails.
    /// </summary>
    private static bool IsWellFormedPermanentDisableAuthorization(
        DatabaseGuardianConfiguration configuration)
    {
        return configuration.PermanentDisableAuthorizationProcessId > 0 &&
               configuration.PermanentDisableAuthorizationNonce is { Length: 64 } nonce &&
               nonce.All(Uri.IsHexDigit);
    }
}
