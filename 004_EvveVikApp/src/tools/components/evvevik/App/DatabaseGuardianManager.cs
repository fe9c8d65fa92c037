/*
 * Decides whether the Windows database guardian service is genuinely running under the current
 * configuration, and supports its install and maintenance steps. ValidateHeartbeat combines the
 * Service Control Manager state and PID from QueryService, the service's status file, a separately
 * read control guard heartbeat and the running process's image path. Before an existing same-named
 * service is replaced, its ownership is checked from `sc qc` output, and files are backed up with
 * hash checks. The SYSTEM maintenance helpers read and validate a request whose files must sit in
 * one fixed directory under the runtime root. They wait for a go.signal file there and exchange
 * results through result.json.
 */
using EvveVik.Application.DatabaseGuardian;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvveVik.App;

internal static partial class DatabaseGuardianManager
{
    /// <summary>
    /// Returns normally only when every check passes and throws HeartbeatNotReadyException at the
    /// first failure, so a caller can treat the exception as "not ready yet" and poll again. The
    /// checks run in this order: configuration token, version, instance id and PID, recovery health
    /// policy, security hardening, control guard heartbeat, heartbeat time window, scan interval,
    /// watch directories, state and error text, and finally the process image path.
    /// </summary>
    private static void ValidateHeartbeat(
        DatabaseGuardianConfiguration configuration,
        string targetVersion,
        DateTimeOffset startRequestedAt,
        DatabaseGuardianManager.ServiceSnapshot scm,
        DatabaseGuardianStatus status,
        bool requireSecurityHardened,
        bool allowAuthenticatedPause = false,
        bool allowProtectionScanWarning = false)
    {
        // 令牌与版本匹配证明“当前配置命令”已完成 STOP → 验证 → START；
        // 只再检查心跳时间会把旧版本或旧令牌的遗留运行状态误报为成功。
        if (!string.Equals(status.ConfigurationToken, configuration.InstanceToken, StringComparison.Ordinal))
            throw new HeartbeatNotReadyException("服务尚未载入本次配置令牌");
        if (!VersionsMatch(status.Version, targetVersion))
            throw new HeartbeatNotReadyException($"服务版本不匹配（{status.Version}）");

        // 必须同时存在服务侧实例标识和与 SCM 完全一致的 PID。
        // 仅靠时间或版本，旧实例、残留状态文件或 PID 编号被复用都无法再冒充本次启动成功。
        if (string.IsNullOrWhiteSpace(status.WorkerInstanceId))
            throw new HeartbeatNotReadyException("服务实例标识为空");
        // A PID of zero or less is rejected before the comparison, so a stopped service whose SCM
        // snapshot carries PID 0 cannot match a status file that also reports 0.
        if (status.WorkerProcessId <= 0 || status.WorkerProcessId != scm.ProcessId)
            throw new HeartbeatNotReadyException("状态文件进程号与 Windows 服务不一致");
        // The policy sees both the requested and the reported enabled flags plus pause, guard and
        // count figures. visibilityCount is the length of ProtectedFiles, and a null array counts
        // as 0. Its RequireControlGuard result decides below whether the separate control guard
        // heartbeat must be read at all.
        var mode = DatabaseGuardianRecoveryHealthPolicy.Evaluate(
            configuration.Enabled,
            status.Enabled,
            status.Paused,
            allowAuthenticatedPause: allowAuthenticatedPause,
            controlGuardActive: status.ControlProcessGuardActive,
            protectedCount: status.ProtectedCount,
            pendingCount: status.PendingCount,
            visibilityCount: status.ProtectedFiles?.Length ?? 0);
        if (!mode.IsAcceptable)
            throw new HeartbeatNotReadyException(mode.Reason);
        // Hardening is demanded only when the caller asks for it, so callers in a phase where
        // permissions are not yet applied can pass false.
        if (requireSecurityHardened && !status.ServiceSecurityHardened)
            throw new HeartbeatNotReadyException(
                "服务尚未确认服务对象和注册表项的防停止权限");
        bool requiresControlGuard = mode.RequireControlGuard;
        // Only the error text is used; the deserialized health object is discarded through the out
        // discard.
        if (requiresControlGuard &&
            !TryReadFreshControlGuardHealth(
                status,
                out _,
                out string controlGuardError))
            throw new HeartbeatNotReadyException(controlGuardError);

        // The heartbeat may predate the start request by at most one second, and it must be
        // younger than max(12, interval × 3 + 3) seconds. With a 2 second interval the limit is
        // max(12, 9) = 12 s. With 10 seconds it is 33 s. A timestamp in the future makes the age
        // negative, so it never fails the age half of this test.
        if (status.UpdatedAtUtc < startRequestedAt.AddSeconds(-1) ||
            DateTimeOffset.UtcNow - status.UpdatedAtUtc >
                TimeSpan.FromSeconds(Math.Max(12, configuration.ScanIntervalSeconds * 3 + 3)))
            throw new HeartbeatNotReadyException("服务心跳不是本次启动产生的新心跳");

        // 心跳必须來自本次配置的运行模式；残留旧扫描间隔或旧目录时
        // 即使服务仍在启动也已经不是本次配置生效的证明。
        if (status.ScanIntervalSeconds != configuration.ScanIntervalSeconds)
            throw new HeartbeatNotReadyException("服务扫描间隔与本次配置不一致");
        // The comparison ignores case, order and duplicates. For example, the reported list
        // {"D:\Data", "d:\data"} equals the configured {"D:\DATA"}.
        if (!new HashSet<string>(status.WatchDirectories, StringComparer.OrdinalIgnoreCase)
                .SetEquals(configuration.WatchDirectories))
            throw new HeartbeatNotReadyException("服务监控目录与本次配置不一致");

        // This is computed before the state test so that a non-empty LastError blocks success only
        // when the warning policy does not allow it. A State containing the error or waiting
        // markers still blocks regardless of this flag.
        bool benignRunningWarning =
            DatabaseGuardianHeartbeatWarningPolicy.IsAllowedForRunningRecovery(
                allowProtectionScanWarning,
                status.Enabled,
                status.Paused,
                status.ProtectionScanWarning,
                status.State,
                status.LastError);

        if (status.State.Contains("异常", StringComparison.OrdinalIgnoreCase) ||
            status.State.Contains("等待", StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(status.LastError) && !benignRunningWarning))
        {
            // The message prefers LastError and falls back to the State text when no error is
            // recorded.
            throw new HeartbeatNotReadyException(
                string.IsNullOrWhiteSpace(status.LastError) ? status.State : status.LastError);
        }

        // 同名但路径不同的进程不能被接受，防止攻击者停止真实服务后抢占PID和状态文件。
        if (!ProcessPathMatchesService(status.WorkerProcessId))
            throw new HeartbeatNotReadyException("服务进程路径与已安装守护程序不一致");
    }

    /// <summary>
    /// Expected failures come back as false with a readable reason instead of an exception. IO,
    /// access, JSON and invalid-data exceptions are turned into that reason, and any other
    /// exception type propagates. health can be non-null on a false return when the file parsed but
    /// did not belong to the current instance or state.
    /// </summary>
    private static bool TryReadFreshControlGuardHealth(
        DatabaseGuardianStatus status,
        out DatabaseGuardianControlGuardHealth? health,
        out string error)
    {
        health = null;
        error = string.Empty;
        try
        {
            // The leaf check runs before the existence test, and a missing file is allowed through
            // it. A missing heartbeat therefore reports "not yet generated" rather than an
            // exception.
            DatabaseGuardianRuntimePaths
                .EnsureRuntimeLeafIsRegularOrMissing(
                    DatabaseGuardianRuntimePaths
                        .ControlGuardStatusPath);
            if (!File.Exists(
                DatabaseGuardianRuntimePaths
                    .ControlGuardStatusPath))
            {
                error = "服务控制入口守护尚未生成独立健康心跳。";
                return false;
            }
            // The ACL is verified with writable: false before the file is opened. A failure raised
            // as one of the caught exception types becomes the error text below.
            VerifyLockedRuntimeFileAcl(
                DatabaseGuardianRuntimePaths
                    .ControlGuardStatusPath,
                writable: false);
            // The share flags allow other processes to keep writing or deleting the file while it
            // is read. Content that cannot be parsed surfaces as JsonException and is handled by
            // the catch.
            using var stream = new FileStream(
                DatabaseGuardianRuntimePaths
                    .ControlGuardStatusPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read |
                FileShare.Write |
                FileShare.Delete);
            health = JsonSerializer
                .Deserialize<DatabaseGuardianControlGuardHealth>(
                    stream,
                    JsonOptions);
            // A file whose JSON content is the literal null deserializes to null and is reported
            // here as an empty heartbeat.
            if (health == null)
            {
                error = "服务控制入口守护健康心跳为空。";
                return false;
            }
            // 单纯新鲜扫描时间会被旧守护进程复用；心跳还必须绑定
            // 当前服务实例、配置代次与锁定状态。
            if (string.IsNullOrWhiteSpace(status.WorkerInstanceId) ||
                !string.Equals(
                    health.WorkerInstanceId,
                    status.WorkerInstanceId,
                    StringComparison.Ordinal) ||
                health.WorkerProcessId <= 0 ||
                health.WorkerProcessId != status.WorkerProcessId)
            {
                error = "服务控制入口守护健康心跳不属于当前服务实例。";
                return false;
            }
            // Token, generation and active flag from the status file must agree with those in the
            // guard heartbeat. Matching only the instance above would accept a heartbeat written
            // before the current configuration was applied.
            if (!DatabaseGuardianControlGuardHeartbeatPolicy
                .MatchesExpectedState(
                    status.ConfigurationToken,
                    status.ControlProcessGuardGeneration,
                    status.ControlProcessGuardActive,
                    health.ConfigurationToken,
                    health.ConfigurationGeneration,
                    health.Active))
            {
                error = "服务控制入口守护健康心跳尚未应用当前配置代次或锁定状态。";
                return false;
            }
            var now = DateTimeOffset.UtcNow;
            // The last scan must fall inside [now − 2 s, now + 5 s], and a default timestamp means
            // no scan was ever recorded. A scan 3 s old fails. One stamped 4 s ahead passes, which
            // tolerates small clock differences between processes.
            if (health.LastScanUtc == default ||
                health.LastScanUtc > now.AddSeconds(5) ||
                now - health.LastScanUtc > TimeSpan.FromSeconds(2))
            {
                error = "服务控制入口守护最近2秒没有完成扫描。";
                return false;
            }
            // Health is tested last, so a stale or foreign heartbeat reports its ownership or
            // freshness problem rather than its own LastError.
            if (!health.Healthy)
            {
                error = string.IsNullOrWhiteSpace(health.LastError)
                    ? "服务控制入口守护报告运行异常。"
                    : $"服务控制入口守护异常：{health.LastError}";
                return false;
            }
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or
                         UnauthorizedAccessException or
                         JsonException or
                         InvalidDataException)
        {
            error =
                $"无法核验服务控制入口守护健康心跳：{exception.Message}";
            return false;
        }
    }

    /// <summary>
    /// Any exception, such as the process having exited or MainModule being unreadable, yields
    /// false, so the heartbeat is rejected. Both paths are made full before a case-insensitive
    /// comparison.
    /// </summary>
    private static bool ProcessPathMatchesService(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            string? path = process.MainModule?.FileName;
            return !string.IsNullOrWhiteSpace(path) &&
                   string.Equals(
                       Path.GetFullPath(path),
                       Path.GetFullPath(DatabaseGuardianRuntimePaths.ServiceExecutablePath),
                       StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Converts a failed native query into a Win32Exception that carries the native error code
    /// captured by TryQueryServiceNative.
    /// </summary>
    private static ServiceSnapshot QueryService()
    {
        ServiceSnapshot? snapshot =
            TryQueryServiceNative(out int nativeError);
        return snapshot ??
               throw new Win32Exception(
                   nativeError,
                   "无法查询数据库守护服务状态。");
    }

    // 读取 SCM 的 RUNNING/PID，不修改任何服务配置。
    private static ServiceSnapshot? TryQueryServiceNative(out int error)
    {
        error = 0;
        // Opens the manager with connect rights and the service with query-status rights only.
        // Each handle is closed in its own finally, in reverse order of opening, and error stays 0
        // on success.
        nint manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (manager == nint.Zero)
        {
            error = Marshal.GetLastWin32Error();
            return null;
        }
        try
        {
            nint service = OpenService(manager, "LanletoSolnetixDatabaseGuardian", SERVICE_QUERY_STATUS);
            if (service == nint.Zero)
            {
                error = Marshal.GetLastWin32Error();
                return null;
            }
            try
            {
                // The buffer is sized exactly to the managed struct, and the bytes-needed output
                // is ignored. A buffer that is too small therefore makes the call fail and return
                // null with the native error.
                int size = Marshal.SizeOf<ServiceStatusProcess>();
                nint buffer = Marshal.AllocHGlobal(size);
                try
                {
                    if (!QueryServiceStatusEx(
                            service,
                            SC_STATUS_PROCESS_INFO,
                            buffer,
                            size,
                            out _))
                    {
                        error = Marshal.GetLastWin32Error();
                        return null;
                    }
                    ServiceStatusProcess status =
                        Marshal.PtrToStructure<ServiceStatusProcess>(buffer);
                    // The checked context also covers the casts, so a state or PID above
                    // int.MaxValue throws OverflowException instead of wrapping to a negative
                    // value. That exception propagates to the callers, including ServiceExists.
                    return checked(new ServiceSnapshot(
                        (int)status.CurrentState,
                        (int)status.ProcessId));
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// Throws on open or start failure, but treats the already-running error as success. It does
    /// not wait for the RUNNING state, so callers must poll for that themselves.
    /// </summary>
    private static void StartServiceNative()
    {
        nint manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (manager == nint.Zero)
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                "无法打开 Windows 服务控制管理器。");
        }
        try
        {
            nint service = OpenService(manager, "LanletoSolnetixDatabaseGuardian", SERVICE_START);
            if (service == nint.Zero)
            {
                throw new Win32Exception(
                    Marshal.GetLastWin32Error(),
                    "无法打开数据库守护服务的启动权限。");
            }
            try
            {
                if (!StartService(service, 0, nint.Zero))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != ErrorServiceAlreadyRunning)
                    {
                        throw new Win32Exception(
                            error,
                            "无法启动数据库守护服务。");
                    }
                }
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// Parses text service output. The state is mandatory and throws when absent. The PID is
    /// optional: a missing or unparseable PID leaves processId at 0, because int.TryParse sets its
    /// out value to 0 on failure. NumberStyles.None rejects signs and surrounding whitespace.
    /// </summary>
    private static ServiceSnapshot ParseServiceSnapshot(string output)
    {
        Match match = ServiceStatePattern.Match(output);
        if (!match.Success ||
            !int.TryParse(
                match.Groups[1].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int state))
            throw new InvalidDataException("无法解析 Windows 服务状态：" + output.Trim());

        Match pidMatch = ServicePidPattern.Match(output);
        int processId = 0;
        if (pidMatch.Success)
        {
            int.TryParse(
                pidMatch.Groups[1].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out processId);
        }
        return new ServiceSnapshot(state, processId);
    }

    /// <summary>
    /// Any failure of the native query, including access denied, counts as "does not exist". An
    /// overflow in the snapshot conversion still propagates.
    /// </summary>
    private static bool ServiceExists()
    {
        return TryQueryServiceNative(out _) != null;
    }

    // 删旧服务前必须证明它就是本工具箱曾经安装的守护服务。所有权只接受：
    // 1) 规范命令行参数，且其中的配置摘要与当前配置文件一致；
    // 2) 1.0.364 之前版本的旧版命令行参数，且已安装程序通过产品身份校验。
    // 只要发现相同名称却不属于本工具的服务，就停止，绝不删除。
    private static void ValidateExistingServiceOwnership()
    {
        (_, string output) = RunSc(["qc", "LanletoSolnetixDatabaseGuardian"], allowFailure: true);
        // Output is parsed even when sc fails, because allowFailure suppresses the error. An
        // unparseable BINARY_PATH_NAME leaves binaryPathParsed false, and that alone leads to
        // rejection below.
        Match binaryMatch = ServiceBinaryPathPattern.Match(output);
        string executable = string.Empty;
        string arguments = string.Empty;
        bool binaryPathParsed =
            binaryMatch.Success &&
            TryParseServiceBinaryCommand(
                binaryMatch.Groups[1].Value.Trim(),
                out executable,
                out arguments);
        // The canonical form is accepted only when the configuration file exists and its SHA-256
        // equals the digest embedded in the arguments, compared without regard to case.
        bool acceptedV1 =
            binaryPathParsed &&
            DatabaseGuardianServiceCommandPolicy
                .TryParseCanonicalArguments(arguments, out string? configurationSha256) &&
            File.Exists(DatabaseGuardianRuntimePaths.ConfigurationPath) &&
            string.Equals(
                configurationSha256,
                ComputeSha256(DatabaseGuardianRuntimePaths.ConfigurationPath),
                StringComparison.OrdinalIgnoreCase);
        bool acceptedLegacy =
            binaryPathParsed &&
            DatabaseGuardianServiceCommandPolicy
                .IsLegacyArguments(arguments) &&
            IsSupportedLegacyServiceOwnership();
        // The parsed executable must resolve to the same full path as the installed guardian
        // executable, whichever argument form was recognised.
        bool sameExecutable =
            binaryPathParsed &&
            string.Equals(
                Path.GetFullPath(executable),
                Path.GetFullPath(DatabaseGuardianRuntimePaths.ServiceExecutablePath),
                StringComparison.OrdinalIgnoreCase);

        // Acceptance requires every condition together: parsed binary, same executable, one of the
        // two ownership forms, automatic start and the LocalSystem account. If any one fails, the
        // install stops instead of replacing the service.
        if (!binaryPathParsed ||
            !sameExecutable ||
            (!acceptedV1 && !acceptedLegacy) ||
            !ServiceAutoStartPattern.IsMatch(output) ||
            !ServiceLocalSystemPattern.IsMatch(output))
        {
            throw new InvalidOperationException(
                "系统中已存在同名服务“LanletoSolnetixDatabaseGuardian”，但它不是本工具箱安装的守护服务。为避免覆盖其他服务，安装已停止。");
        }
    }

    // 旧版服务只在已安装版本低于 1.0.364 且程序通过产品身份校验时被接受。
    private static bool IsSupportedLegacyServiceOwnership()
    {
        // An unparseable installed version is treated as unsupported. For example, 1.0.363
        // continues to the identity check, while 1.0.364 or above returns false at once.
        if (!Version.TryParse(
                GetInstalledVersion(),
                out Version? installedVersion) ||
            installedVersion >= new Version(1, 0, 364))
            return false;
        try
        {
            // Identity validation signals failure by throwing, and any exception here becomes
            // false.
            ValidateCandidateProductIdentity(
                DatabaseGuardianRuntimePaths.ServiceExecutablePath);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // 解析 sc.exe qc 的 BINARY_PATH_NAME，拆出完整可执行文件路径与其后参数；
    // 只比较尾部参数或 .exe 后续文本会把
    // `...exe arbitrary arguments` 误判成本工具箱守护服务。
    private static bool TryParseServiceBinaryCommand(
        string command,
        out string executable,
        out string arguments)
    {
        // For input "\"C:\A B\g.exe\" --x", the executable is C:\A B\g.exe and the arguments are
        // "--x". For unquoted "C:\g.exe --x", the split happens after the first ".exe".
        // closingQuote <= 1 rejects both a missing closing quote (-1) and an empty quoted path
        // (1).
        executable = string.Empty;
        arguments = string.Empty;
        if (string.IsNullOrWhiteSpace(command))
            return false;

        int argumentStart;
        if (command[0] == '"')
        {
            int closingQuote = command.IndexOf('"', 1);
            if (closingQuote <= 1)
                return false;
            executable = command[1..closingQuote];
            argumentStart = closingQuote + 1;
        }
        else
        {
            int executableEnd = command.IndexOf(
                ".exe",
                StringComparison.OrdinalIgnoreCase);
            if (executableEnd < 0)
                return false;
            // Adding 4 keeps the ".exe" suffix itself in the executable part.
            executableEnd += 4;
            executable = command[..executableEnd].Trim();
            argumentStart = executableEnd;
        }

        arguments = command[argumentStart..].Trim();
        return true;
    }

    // 旧版本可能从未安装过该文件。Copy 之后必须立即哈希验证；一旦返回成功即可作为
    // 新配置/程序失败时的回滚证据。备份失败绝不能继续停止服务。
    private static void BackupFileWithVerification(string source, string backup)
    {
        // A missing source is a no-op and creates no backup. overwrite: false makes an existing
        // backup file throw IOException. Hashing the source before and after the copy catches
        // changes made during the copy. On a mismatch the exception is thrown and the backup file
        // is left in place.
        if (!File.Exists(source))
            return;

        string originalHash = ComputeSha256(source);
        File.Copy(source, backup, overwrite: false);
        string sourceAfterCopy = ComputeSha256(source);
        string backupHash = ComputeSha256(backup);
        if (!string.Equals(originalHash, sourceAfterCopy, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(sourceAfterCopy, backupHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("备份现有文件失败，未停止服务：" + source);
    }

    // 维护入口只接受以 LocalSystem 令牌运行的进程。
    private static void EnsureCurrentProcessIsLocalSystem()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // The process user SID must equal the well-known LocalSystem SID. A token without a user
        // SID is rejected as well.
        var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        if (identity.User == null || !identity.User.Equals(localSystem))
            throw new UnauthorizedAccessException("该维护入口只允许由数据库守护服务以 LocalSystem 身份启动。");
    }

    // 旧维护请求文件可能由历史提权路径写入。每次读取都按固定结构复验，绝不接受任意目录或可写假证明。
    private static string ValidateSystemMaintenanceFilePath(string path, string expectedFileName, bool mustExist)
    {
        // The accepted shape is RootDirectory\<name matching the maintenance
        // pattern>\<expectedFileName>. With root R, R\m1\result.json passes, while
        // R\a\b\result.json fails because its grandparent is R\a. The normalized full path is
        // returned for later use.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new InvalidDataException("SYSTEM 维护文件路径不是绝对路径。");
        string full = Path.GetFullPath(path);
        if (!string.Equals(Path.GetFileName(full), expectedFileName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SYSTEM 维护文件名不正确。");
        string? directory = Path.GetDirectoryName(full);
        if (directory == null)
            throw new InvalidDataException("SYSTEM 维护文件没有父目录。");
        string? root = Path.GetDirectoryName(directory);
        if (root == null)
            throw new InvalidDataException("SYSTEM 维护目录没有受控根目录。");
        if (!string.Equals(Path.GetFullPath(root), Path.GetFullPath(DatabaseGuardianRuntimePaths.RootDirectory), StringComparison.OrdinalIgnoreCase) ||
            !MaintenanceDirectoryNamePattern.IsMatch(Path.GetFileName(directory)))
            throw new InvalidDataException("SYSTEM 维护文件不在固定受控目录中。");
        // The parent chain is checked with mustExist: true even when the file itself may still be
        // missing, so the directory must already exist.
        VerifyDirectoryChainContainsNoReparsePoints(directory, mustExist: true);
        // The entry must be a regular file or absent. An existing entry that is not a regular file
        // is rejected before the existence test.
        EnsureRegularFileSystemEntryOrMissing(full, mustBeReadOnly: false);
        if (mustExist && !File.Exists(full))
            throw new FileNotFoundException("SYSTEM 维护文件不存在。", full);
        return full;
    }

    private static string ValidateSystemTransactionDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new InvalidDataException("SYSTEM 事务目录不是绝对路径。");
        // Trailing separators are trimmed so that "…\transaction\" still yields the file name
        // "transaction". The result must be RootDirectory\<maintenance dir>\transaction.
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!string.Equals(Path.GetFileName(full), "transaction", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SYSTEM 事务目录名称不正确。");
        string parent = Path.GetDirectoryName(full)
            ?? throw new InvalidDataException("SYSTEM 事务目录没有父目录。");
        string grandParent = Path.GetDirectoryName(parent)
            ?? throw new InvalidDataException("SYSTEM 事务目录没有受控根目录。");
        if (!string.Equals(Path.GetFullPath(grandParent), Path.GetFullPath(DatabaseGuardianRuntimePaths.RootDirectory), StringComparison.OrdinalIgnoreCase) ||
            !MaintenanceDirectoryNamePattern.IsMatch(Path.GetFileName(parent)))
            throw new InvalidDataException("SYSTEM 事务目录不在固定受控目录中。");
        VerifyDirectoryChainContainsNoReparsePoints(parent, mustExist: true);
        return full;
    }

    /// <summary>
    /// The size must be between 1 byte and 1 MiB (1,048,576 bytes). It is checked from FileInfo
    /// before the whole file is read as UTF-8 text.
    /// </summary>
    private static DatabaseGuardianSystemInstallRequest ReadSystemInstallRequest(string requestPath)
    {
        var info = new FileInfo(requestPath);
        if (!info.Exists || info.Length <= 0 || info.Length > 1024 * 1024)
            throw new InvalidDataException("SYSTEM 维护请求大小不正确。");
        var request = JsonSerializer.Deserialize<DatabaseGuardianSystemInstallRequest>(
            File.ReadAllText(requestPath, Encoding.UTF8),
            JsonOptions);
        return request ?? throw new InvalidDataException("SYSTEM 维护请求为空。");
    }

    private static void ValidateSystemInstallRequest(
        DatabaseGuardianSystemInstallRequest request,
        string requestPath,
        bool requireCurrentProcessToBeHelper = true,
        bool requireCandidateIntegrity = true)
    {
        // The nonce must be exactly 32 hexadecimal characters in either case. For example, a
        // 36-character GUID string with dashes fails both the length and the hex test.
        if (request.ProtocolVersion != 1 ||
            string.IsNullOrWhiteSpace(request.RequestNonce) ||
            request.RequestNonce.Length != 32 ||
            request.RequestNonce.Any(character => !Uri.IsHexDigit(character)))
            throw new InvalidDataException("SYSTEM 维护请求协议或随机标识不正确。");
        // The creation time may differ from now by at most 6 minutes in either direction. A
        // request stamped 5 minutes in the future is still accepted.
        if (request.CreatedAtUtc == default ||
            Math.Abs((DateTimeOffset.UtcNow - request.CreatedAtUtc).TotalMinutes) > 6)
            throw new InvalidDataException("SYSTEM 维护请求已过期。");

        // Every referenced file must lie in the same directory as the request file. A path into
        // another maintenance directory fails even if that directory is valid on its own.
        string expectedDirectory = Path.GetDirectoryName(requestPath)!;
        // Which files must exist depends on the role: the helper binary in helper mode, the
        // recovery binary in recovery-monitor mode, and the candidate only when its integrity is
        // checked. The result file may always be absent.
        foreach ((string path, string name, bool mustExist) in new[]
        {
            (request.HelperExecutablePath, "maintenance-helper.exe", requireCurrentProcessToBeHelper),
            (request.RecoveryExecutablePath, "maintenance-recovery.exe", !requireCurrentProcessToBeHelper),
            (request.CandidateExecutablePath, "candidate.exe", requireCandidateIntegrity),
            (request.ResultPath, "result.json", false),
        })
        {
            string full = ValidateSystemMaintenanceFilePath(path, name, mustExist);
            if (!string.Equals(Path.GetDirectoryName(full), expectedDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SYSTEM 维护请求引用了其他事务目录。");
        }
        string transactionDirectory = ValidateSystemTransactionDirectory(request.TransactionDirectory);
        if (!string.Equals(Path.GetDirectoryName(transactionDirectory), expectedDirectory, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SYSTEM 维护事务目录与请求目录不一致。");

        // The running process is identified by both its full path and its SHA-256, so a file at
        // the right path with different content is refused.
        if (requireCurrentProcessToBeHelper)
        {
            string self = Path.GetFullPath(Environment.ProcessPath
                ?? throw new InvalidOperationException("无法取得 SYSTEM helper 进程路径。"));
            if (!string.Equals(self, Path.GetFullPath(request.HelperExecutablePath), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(ComputeSha256(self), request.HelperExecutableSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("当前 SYSTEM helper 不是服务端绑定的维护副本。");
        }
        else
        {
            string self = Path.GetFullPath(Environment.ProcessPath
                ?? throw new InvalidOperationException("无法取得 SYSTEM recovery monitor 进程路径。"));
            if (!string.Equals(self, Path.GetFullPath(request.RecoveryExecutablePath), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(ComputeSha256(self), request.RecoveryExecutableSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("当前 SYSTEM recovery monitor 不是服务端绑定的旧版本副本。");
        }

        if (requireCandidateIntegrity)
        {
            // This binds three values together: the actual candidate hash, the hash stated in the
            // request and the toolbox hash inside the requested configuration.
            if (!string.Equals(ComputeSha256(request.CandidateExecutablePath), request.CandidateExecutableSha256, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(request.CandidateExecutableSha256, request.Configuration.ToolboxExecutableSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SYSTEM 候选程序 SHA-256 与维护请求不一致。");
            string version = FileVersionInfo.GetVersionInfo(request.CandidateExecutablePath).FileVersion ?? string.Empty;
            if (!VersionsMatch(version, request.CandidateVersion))
                throw new InvalidDataException("SYSTEM 候选程序版本与维护请求不一致。");
            // 复验正式发布授权，并把发布身份绑定到候选文件的整文件摘要，
            // 防止在校验之后替换程序。
            var verifiedRelease = DatabaseGuardianReleaseAuthorizationVerifier
                .VerifyProductionCandidate(
                    request.CandidateExecutablePath,
                    request.Configuration.ReleaseAuthorizationEnvelope,
                    request.Configuration.ReleaseSequence);
            DatabaseGuardianOfficialReleasePolicy
                .EnsureRecoveredAuthorizationMatchesOfficial(
                    verifiedRelease,
                    DatabaseGuardianOfficialReleasePolicy
                        .GetNormalizedExecutableVersion(
                            request.CandidateExecutablePath));
            // Even after the envelope verifies, the payload's sequence and version and the
            // whole-file hash must also equal the request's own values.
            if (verifiedRelease.Payload.Sequence != request.Configuration.ReleaseSequence ||
                !VersionsMatch(verifiedRelease.Payload.Version, request.CandidateVersion) ||
                !string.Equals(
                    verifiedRelease.WholeFileSha256,
                    request.CandidateExecutableSha256,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "SYSTEM 候选程序未通过正式 RSA 发布授权复验。");
        }

        // The normalized configuration, not the raw request, is what the remaining checks and the
        // permanent-disable comparison use.
        DatabaseGuardianConfiguration normalized =
            BackupFileGuardianEngine.NormalizeAndValidate(request.Configuration);
        ValidateLocalConfiguration(normalized, true, true);

        // 已安装守护版本不支持 Disabled 状态时，在停服或改配置前拒绝请求。
        if (!normalized.Enabled &&
            !DatabaseGuardianOfflineRecoveryPolicy
                .SupportsPermanentDisableProtocol(GetInstalledVersion()))
            throw new UnauthorizedAccessException(
                "当前已安装守护版本不支持 Disabled 状态，SYSTEM helper 已在任何停服或改配置前拒绝请求。");

        // Only helper mode checks the permanent-disable flag against the installed configuration.
        // The recovery monitor skips this block.
        if (requireCurrentProcessToBeHelper)
        {
            // 永久关闭授权标记必须用已安装配置重新比较，不能只相信请求中的标记。
            DatabaseGuardianConfiguration runningPolicy =
                LoadVerifiedInstalledConfigurationForSystem();
            bool authorizedPermanentDisable =
                DatabaseGuardianMaintenanceAuthorization
                    .RequiresAuthenticatedPermanentDisable(runningPolicy,
                                                           normalized);
            // A mismatch in either direction is rejected: claiming the authorization was consumed
            // when the change does not need it, or omitting the claim when it does.
            if (authorizedPermanentDisable !=
                request.PermanentDisableAuthorizationConsumed)
                throw new UnauthorizedAccessException(
                    "SYSTEM 维护请求中的永久关闭授权标记与当前封存配置不一致。");
            if (authorizedPermanentDisable)
                DatabaseGuardianOfflineRecoveryPolicy
                    .EnsureProtectionScopeUnchanged(runningPolicy, normalized);
            if (authorizedPermanentDisable &&
                !DatabaseGuardianOfflineRecoveryPolicy
                    .CanUseOfflineRollbackValidation(
                        GetInstalledVersion(),
                        true, runningPolicy, normalized))
                throw new InvalidDataException(
                    "永久关闭的离线回滚协议要求当前已安装 v1.0.365 或以上守护版本。");
        }
    }

    /// <summary>
    /// Polls every 100 ms for go.signal in the directory of result.json. A 30 s timeout, for
    /// example, gives about 300 checks. The file is validated again once found, so an entry that is
    /// not a regular file throws instead of counting as the signal.
    /// </summary>
    private static async Task WaitForMaintenanceGoSignalAsync(
        DatabaseGuardianSystemInstallRequest request,
        TimeSpan timeout)
    {
        string signalPath = Path.Combine(Path.GetDirectoryName(request.ResultPath)!, "go.signal");
        signalPath = ValidateSystemMaintenanceFilePath(signalPath, "go.signal", mustExist: false);
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < timeout)
        {
            if (File.Exists(signalPath))
            {
                ValidateSystemMaintenanceFilePath(signalPath, "go.signal", mustExist: true);
                return;
            }
            await Task.Delay(100).ConfigureAwait(false);
        }
        throw new TimeoutException("维护恢复进程没有就绪，SYSTEM helper 未停止现有服务。");
    }

    /// <summary>
    /// Writes a uniquely named temporary file and then moves it over the destination, so readers
    /// see either the previous file or a complete new one. UTF-8 is written without a byte order
    /// mark. Every failure is swallowed.
    /// </summary>
    private static void TryWriteSystemInstallResult(
        string path,
        DatabaseGuardianInstallResult result)
    {
        try
        {
            string destination = ValidateSystemMaintenanceFilePath(path, "result.json", mustExist: false);
            string temporary = Path.Combine(
                Path.GetDirectoryName(destination)!,
                $"result-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(temporary,
                JsonSerializer.Serialize(result, JsonOptions),
                new UTF8Encoding(false));
            File.Move(temporary, destination, overwrite: true);
        }
        catch
        {
            // 结果写入失败不中断维护流程，读取方会得到缺失的结果。
        }
    }

    /// <summary>
    /// Returns null alike for a missing file, a failed path check, unreadable JSON or a JSON null,
    /// so callers cannot tell these cases apart.
    /// </summary>
    private static DatabaseGuardianInstallResult? TryReadSystemInstallResult(string path)
    {
        try
        {
            string actual = ValidateSystemMaintenanceFilePath(path, "result.json", mustExist: false);
            if (!File.Exists(actual))
                return null;
            return JsonSerializer.Deserialize<DatabaseGuardianInstallResult>(
                File.ReadAllText(actual, Encoding.UTF8),
                JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rejects non-positive PIDs and the current process's own PID. It waits up to the timeout,
    /// then kills the whole process tree and waits again without a limit. Errors from the kill or
    /// the second wait are swallowed.
    /// </summary>
    private static async Task WaitForProcessExitOrTerminateAsync(
        int processId,
        TimeSpan timeout)
    {
        if (processId <= 0 || processId == Environment.ProcessId)
            throw new InvalidDataException("SYSTEM helper 进程号无效。");
        try
        {
            using Process process = Process.GetProcessById(processId);
            using var cancellation = new CancellationTokenSource(timeout);
            try
            {
                await process.WaitForExitAsync(cancellation.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); }
                catch { }
                try
                {
                    await process.WaitForExitAsync(CancellationToken.None)
                        .ConfigureAwait(false);
                    return;
                }
                catch { return; }
            }
        }
        catch (ArgumentException)
        {
            // 进程已经结束，视为等待成功。
        }
    }

    /// <summary>
    /// The restore runs only when both backups exist. They are validated against the request before
    /// anything is stopped, and any stop error aborts before a file is touched. After the service
    /// releases its files, the executable and then the configuration are restored, the
    /// configuration is sealed and the status file is deleted. In every case the method ends by
    /// ensuring the service runs and reapplying security.
    /// </summary>
    private static void EmergencyRestoreAfterHelperCrash(DatabaseGuardianSystemInstallRequest request)
    {
        string transactionDirectory = ValidateSystemTransactionDirectory(request.TransactionDirectory);
        string binaryBackup = Path.Combine(transactionDirectory, "guardian.previous.exe");
        string configurationBackup = Path.Combine(transactionDirectory, "config.previous.json");
        if (File.Exists(binaryBackup) && File.Exists(configurationBackup))
        {
            ValidateLastKnownGoodBackup(
                binaryBackup,
                configurationBackup,
                request.Configuration,
                request.PermanentDisableAuthorizationConsumed);
            var rollbackErrors = new List<string>();
            TryStopServiceForRollback(rollbackErrors);
            if (rollbackErrors.Count > 0)
                throw new InvalidOperationException(string.Join("；", rollbackErrors));
            WaitForServiceFileRelease();
            RestoreOrRemoveFile(binaryBackup, DatabaseGuardianRuntimePaths.ServiceExecutablePath, restoreWhenPreviousMissing: true);
            RestoreOrRemoveFile(configurationBackup, DatabaseGuardianRuntimePaths.ConfigurationPath, restoreWhenPreviousMissing: true);
            SealConfigurationForSystem();
            // With the status file removed, any status read after this restore must have been
            // written after it, not by the replaced binary.
            TryDelete(DatabaseGuardianRuntimePaths.StatusPath);
        }
        EnsureGuardianServiceRunning();
        ReapplyCompleteSecurityAndVerify();
    }

    /// <summary>
    /// Returns at once only when the service is RUNNING with a positive PID. Otherwise the result
    /// of sc start is ignored, and the 30 second wait for RUNNING decides success.
    /// </summary>
    private static void EnsureGuardianServiceRunning()
    {
        ServiceSnapshot current = QueryService();
        if (current.State == SERVICE_RUNNING && current.ProcessId > 0)
            return;
        RunSc(["start", "LanletoSolnetixDatabaseGuardian"], allowFailure: true);
        WaitForServiceState(SERVICE_RUNNING, TimeSpan.FromSeconds(30));
    }

    private static Version ParseThreePartVersion(string text, string fieldName)
    {
        if (!Version.TryParse(text, out Version? version))
            throw new InvalidDataException($"{fieldName}格式不正确：" + text);
        return new Version(version.Major, version.Minor, Math.Max(0, version.Build));
    }
}
