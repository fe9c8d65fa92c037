using EvveVik.Application.DatabaseGuardian;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32.SafeHandles;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace EvveVik.App;

/// <summary>
/// 数据库备份文件守护服务。它是唯一的文件句柄持有者；页面只通过 Windows 命名管道发送暂停、
/// 恢复和状态请求。备份期间会释放句柄，避免业务程序、云同步、杀毒或 Windows 因占用而拒绝操作。
/// </summary>
internal sealed class DatabaseGuardianWorker : BackgroundService
{
    private readonly string _expectedBootstrapConfigurationSha256;
    private readonly string _workerInstanceId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// The maximum count of 1 merges wake requests that arrive before the loop waits again into one
    /// early wake-up. WakeForPauseStateChange ignores the resulting SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _wakeSignal = new(0, 1);
    private BackupFileGuardianEngine? _engine;
    private DatabaseGuardianConfiguration? _activeConfiguration;
    private DatabaseGuardianPauseCoordinator? _pauseCoordinator;
    private DatabaseGuardianMaintenanceBroker? _maintenanceBroker;
    private DatabaseGuardianControlProcessGuard? _controlProcessGuard;
    private long _controlGuardGeneration;
    private bool _serviceSecurityHardened;
    // 只有安装/修复器确认完整锁定提交句柄后才允许进程入口守护阻断控制软件。
    // 锁定前若服务异常，守护状态会报告安全加固不完整，但绝不能先把恢复入口也盲目封死；
    // 备份期间的临时释放句柄仍不触发这一状态，守护不会在正常业务等待中反复抖动控制软件。
    private bool _serviceSecurityLockCommitted;
    private string _configurationIdentity = string.Empty;
    private string _lastConfigurationWarning = string.Empty;
    private HashSet<string> _lastProtectedFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This starts true, so before the first load the control guard reports locked whenever the
    /// security lock is committed and pause is off, even with no configuration.
    /// </summary>
    private bool _configurationFailClosed = true;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public DatabaseGuardianWorker(string expectedBootstrapConfigurationSha256)
    {
        _expectedBootstrapConfigurationSha256 = expectedBootstrapConfigurationSha256;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Held for the whole of ExecuteAsync, including the shutdown awaits in finally.
        using var runtimeRootGuard = DatabaseGuardianRuntimePaths.OpenRuntimeRootLifetimeGuard();
        if (DatabaseGuardianManager.IsLockedServiceSecurity())
        {
            // LocalSystem 会在本 Worker 创建任何命名管道、状态文件或工具箱连接前再次确认
            // 版本化 SDDL。若曾有人为降削 ACE，这里会先删除可被篡改的锁定标记，再由
            // LocalSystem 重建并提升约束；旧 ACL 不再充当后续入站控制帧的信任底座。
            DatabaseGuardianManager.ReapplyCompleteSecurityAndVerify();
            _serviceSecurityHardened = true;
            _serviceSecurityLockCommitted = true;
        }

        DatabaseGuardianLog.Write("数据库备份文件守护服务已启动。");

        _pauseCoordinator = new DatabaseGuardianPauseCoordinator(OnProtectionStateChanged, WaitForControlGuardQuiescenceAsync);
        var pipeTask = _pauseCoordinator.RunAsync(stoppingToken);
        _maintenanceBroker = new DatabaseGuardianMaintenanceBroker(_pauseCoordinator, () =>
        {
            // Both flags are written before OnProtectionStateChanged bumps the generation. The
            // process guard therefore reads the committed lock on its next state read.
            Volatile.Write(ref _serviceSecurityLockCommitted, true);
            Volatile.Write(ref _serviceSecurityHardened, true);
            OnProtectionStateChanged();
        });
        var maintenanceTask = _maintenanceBroker.RunAsync(stoppingToken);
        _controlProcessGuard = new DatabaseGuardianControlProcessGuard(_workerInstanceId, WakeForPauseStateChange);
        var processGuardTask = _controlProcessGuard.RunAsync(GetControlGuardState, stoppingToken);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Before any configuration is active the loop waits 5 seconds.
                var delaySeconds = _activeConfiguration?.ScanIntervalSeconds ?? 5;
                try
                {
                    RevalidateCommittedServiceSecurity();
                    DatabaseGuardianConfiguration? configuration = null;
                    string configurationWarning = string.Empty;
                    var configurationFailsClosed = true;
                    try
                    {
                        configuration = LoadConfiguration();
                        if (configuration is null)
                        {
                            configurationWarning = "数据库守护配置文件不存在。";
                        }
                        else
                        {
                            // Only enabled configurations must name a fully qualified toolbox
                            // path. A disabled configuration skips both this check and the hash
                            // check.
                            if (configuration.Enabled && (string.IsNullOrWhiteSpace(configuration.ToolboxExecutablePath) || !Path.IsPathFullyQualified(configuration.ToolboxExecutablePath)))
                            {
                                throw new InvalidDataException("数据库守护配置中的工具箱程序路径无效。");
                            }
                            // A null hash gives a null Length, which is not 64, so it is rejected.
                            // The hash must be exactly 64 hexadecimal characters.
                            if (configuration.Enabled && (configuration.ToolboxExecutableSha256?.Length != 64 || configuration.ToolboxExecutableSha256.Any(character => !Uri.IsHexDigit(character))))
                            {
                                throw new InvalidDataException("数据库守护配置中的工具箱程序 SHA-256 身份值无效。");
                            }
                            configuration = BackupFileGuardianEngine.NormalizeAndValidate(configuration);
                        }
                        // Reached only when no exception was thrown. A missing file (null)
                        // therefore does not fail closed; only read or validation errors do.
                        configurationFailsClosed = false;
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or InvalidOperationException or ArgumentException or NotSupportedException)
                    {
                        configuration = null;
                        configurationWarning = $"读取数据库守护配置失败：{exception.Message}";
                    }
                    SetConfigurationFailClosed(configurationFailsClosed);

                    // A disabled configuration releases every handle and skips scanning. The wait
                    // still uses its own scan interval.
                    if (configuration is not null && !configuration.Enabled)
                    {
                        LogConfigurationWarning(configurationWarning);
                        DeactivateGuardian();
                        delaySeconds = configuration.ScanIntervalSeconds;
                        WriteStatus(CreateInactiveStatus("守护已永久关闭", configuration, configurationWarning));
                        goto WaitForNextScan;
                    }

                    BackupFileGuardianSnapshot? initialSnapshot = null;
                    if (configuration is not null)
                    {
                        initialSnapshot = ActivateConfiguration(configuration, DateTimeOffset.UtcNow, out var activationWarning);
                        configurationWarning = activationWarning;
                    }
                    LogConfigurationWarning(configurationWarning);
                    if (_engine is null || _activeConfiguration is null)
                    {
                        WriteStatus(CreateInactiveStatus(string.IsNullOrWhiteSpace(configurationWarning) ? "等待配置" : "配置异常", configuration, configurationWarning));
                        goto WaitForNextScan;
                    }

                    delaySeconds = _activeConfiguration.ScanIntervalSeconds;
                    var nowUtc = DateTimeOffset.UtcNow;
                    // When ActivateConfiguration has just adopted an engine, its scan is reused so
                    // the same cycle does not scan twice. A null snapshot means the old engine is
                    // kept and is scanned here.
                    var snapshot = initialSnapshot ?? _engine.ScanOnce(nowUtc, _pauseCoordinator.IsPaused);
                    LogNewlyProtectedFiles(snapshot);
                    WriteStatus(CreateStatus(_activeConfiguration, snapshot, configurationWarning));
                }
                catch (Exception exception)
                {
                    DatabaseGuardianLog.Write($"守护扫描发生异常：{exception}");
                    try
                    {
                        // Enabled and Paused are overwritten with live runtime values because the
                        // inactive status hard-codes Paused to false. A failed status write is
                        // swallowed so the loop keeps running.
                        WriteStatus(WithRuntimeState(CreateInactiveStatus("运行异常", _activeConfiguration, exception.Message), _activeConfiguration?.Enabled == true, _pauseCoordinator.IsPaused));
                    }
                    catch
                    {
                    }
                }

            // The interval is bounded: 0 becomes 2 seconds and 300 becomes 60 seconds. A wake
            // release ends the wait early, and a timeout returns false without throwing.
            WaitForNextScan:
                await _wakeSignal.WaitAsync(TimeSpan.FromSeconds(Math.Clamp(delaySeconds, 2, 60)), stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            // This explicit clear happens before the engine releases anything.  A lingering named-pipe
            // acceptor/client receives this callback and can no longer treat the stale path as authority.
            _pauseCoordinator.SetAuthorizedExecutablePath(null);
            // Only cancellation during shutdown is swallowed. The engine, and with it the file
            // handles, is disposed after these three loops have been awaited.
            try { await pipeTask.ConfigureAwait(false); } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            try { await maintenanceTask.ConfigureAwait(false); } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            try { await processGuardTask.ConfigureAwait(false); } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            _engine?.Dispose();
            _engine = null;
            DatabaseGuardianLog.Write("数据库备份文件守护服务已停止，文件句柄已经释放。");
        }
    }

    /// <summary>读取并验证安装目录外的可信配置根与作用域表。</summary>
    private DatabaseGuardianConfiguration? LoadConfiguration()
    {
        return DatabaseGuardianManager.LoadVerifiedRuntimeConfiguration(_expectedBootstrapConfigurationSha256);
    }

    private BackupFileGuardianSnapshot? ActivateConfiguration(
        DatabaseGuardianConfiguration configuration,
        DateTimeOffset nowUtc,
        out string activationWarning)
    {
        activationWarning = string.Empty;
        // The serialized JSON is the configuration identity. It is compared ordinally, so any
        // changed field or list order counts as a new configuration.
        var serializedConfiguration = JsonSerializer.Serialize(configuration, JsonOptions);
        // Unchanged configuration keeps the running engine and its handles. Only the authorized
        // toolbox path and hash are republished.
        if (_engine is not null && string.Equals(serializedConfiguration, _configurationIdentity, StringComparison.Ordinal))
        {
            _activeConfiguration = configuration;
            _pauseCoordinator.SetAuthorizedExecutablePath(
                configuration.ToolboxExecutablePath,
                configuration.ToolboxExecutableSha256);
            return null;
        }

        // Pipe requests authorize only the currently active path/hash pair.  Clear it while
        // constructing/scanning a candidate; shutdown, pause and validation failures all preserve
        // this conservative state instead of temporarily trusting the replacement executable.
        _pauseCoordinator.SetAuthorizedExecutablePath(null);
        if (_engine is not null && _pauseCoordinator.IsPaused)
        {
            // 临时关闭不应重建引擎，否则会丢失当前受保护句柄清单并释放仍被业务软件占用的文件。
            activationWarning = "临时关闭守护期间检测到新配置；为避免未经核验就替换保护范围，已延后到恢复守护后接管。";
            return null;
        }

        var replacement = new BackupFileGuardianEngine(configuration);
        BackupFileGuardianSnapshot snapshot;
        try
        {
            // The pause state is carried into the candidate scan only when the toolbox path
            // resolves to the same full path, compared without regard to case.
            var retainsCurrentPause = _activeConfiguration is not null
                && string.Equals(
                    Path.GetFullPath(_activeConfiguration.ToolboxExecutablePath),
                    Path.GetFullPath(configuration.ToolboxExecutablePath),
                    StringComparison.OrdinalIgnoreCase);
            snapshot = replacement.ScanOnce(nowUtc, retainsCurrentPause && _pauseCoordinator.IsPaused);
        }
        catch
        {
            replacement.Dispose();
            throw;
        }
        // With an engine already running, a replacement is adopted only after a complete scan with
        // zero pending files. On first activation a partial result is still taken.
        if (_engine is not null && (!snapshot.ScanComplete || snapshot.PendingCount > 0))
        {
            replacement.Dispose();
            activationWarning = snapshot.ScanComplete
                ? $"新守护配置尚有 {snapshot.PendingCount} 个文件未完成或未成功占用；继续沿用原配置和原保护句柄，稍后重试。"
                : "新守护配置本轮扫描不完整；继续沿用原配置和原保护句柄，稍后重试。";
            return null;
        }

        // The new engine holds its handles before the old one is disposed, so files protected by
        // both are never left unheld during the swap.
        var previousEngine = _engine;
        _engine = replacement;
        _activeConfiguration = configuration;
        // A generation bump makes the process guard re-read the configuration and token.
        Interlocked.Increment(ref _controlGuardGeneration);
        _configurationIdentity = serializedConfiguration;
        // Clearing this causes every file in the new snapshot to be logged as newly protected.
        _lastProtectedFiles.Clear();

        previousEngine?.Dispose();
        DatabaseGuardianLog.Write($"守护配置已载入：{string.Join("；", configuration.WatchDirectories)}");
        return snapshot;
    }

    private void DeactivateGuardian()
    {
        _pauseCoordinator.SetAuthorizedExecutablePath(null);
        var previous = _engine;
        _engine = null;
        // The generation is bumped only on a real transition, so repeated disabled cycles do not
        // keep waking the process guard.
        if (_activeConfiguration is not null)
        {
            // Publish the generation transition before runtime fields become unavailable.  The
            // process guard may see a harmless generation mismatch without authority, but it must
            // never keep the old authorized path/token while this field read is cleared.
            _activeConfiguration = null;
            Interlocked.Increment(ref _controlGuardGeneration);
        }
        previous?.Dispose();
        _configurationIdentity = string.Empty;
        _lastProtectedFiles.Clear();
    }

    private DatabaseGuardianControlGuardState GetControlGuardState()
    {
        DatabaseGuardianConfiguration? configuration;
        bool paused;
        long generation;
        // Values are re-read until the generation is stable, so configuration and pause state
        // belong to the same generation.
        do
        {
            generation = Volatile.Read(ref _controlGuardGeneration);
            configuration = Volatile.Read(ref _activeConfiguration);
            paused = _pauseCoordinator?.IsPaused ?? true;
        }
        while (generation != Volatile.Read(ref _controlGuardGeneration));
        // Locked requires a committed security lock and no pause, plus either a failed
        // configuration load or an enabled configuration.
        return new DatabaseGuardianControlGuardState(
            Volatile.Read(ref _serviceSecurityLockCommitted) &&
            !paused &&
            (Volatile.Read(ref _configurationFailClosed) || configuration?.Enabled == true),
            generation,
            configuration?.InstanceToken ?? string.Empty,
            !paused && configuration?.Enabled == true,
            configuration?.ControlProgramWhitelist ?? []);
    }

    private void RevalidateCommittedServiceSecurity()
    {
        if (!Volatile.Read(ref _serviceSecurityLockCommitted))
        {
            // 只在明确已经提交的锁定生命周期内重新核验。首次安装尚未完成锁定时若存在历史
            // 加固标记，也不由 LocalSystem 在运行中擅自重建；该路径交给安装器从头替换清理，
            // 避免旧 Worker 或历史安装环境通过标记获得提前修改控制权。
            return;
        }
        if (DatabaseGuardianManager.IsCompleteSecurityCommit())
        {
            return;
        }

        // If reapplying throws, the hardened flag stays false and the outer loop reports a runtime
        // error.
        Volatile.Write(ref _serviceSecurityHardened, false);
        DatabaseGuardianManager.ReapplyCompleteSecurityAndVerify();
        Volatile.Write(ref _serviceSecurityHardened, true);
        DatabaseGuardianLog.Write("检测到守护服务权限偏离，LocalSystem 已重新锁定服务对象和注册表树。");
    }

    private void OnProtectionStateChanged()
    {
        Interlocked.Increment(ref _controlGuardGeneration);
        WakeForPauseStateChange();
    }

    private void SetConfigurationFailClosed(bool value)
    {
        // Only a real change bumps the generation and wakes the loop. Otherwise every successful
        // load would trigger a wake-up.
        if (Volatile.Read(ref _configurationFailClosed) == value)
        {
            return;
        }

        Volatile.Write(ref _configurationFailClosed, value);
        OnProtectionStateChanged();
    }

    private Task WaitForControlGuardQuiescenceAsync(CancellationToken cancellationToken)
    {
        return _controlProcessGuard?.WaitForQuiescenceAsync(cancellationToken) ?? Task.CompletedTask;
    }

    private void WakeForPauseStateChange()
    {
        try
        {
            _wakeSignal.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    private void LogConfigurationWarning(string warning)
    {
        // Repeated identical warnings are logged once. An empty warning resets the record, so the
        // same warning logs again after it clears.
        if (string.Equals(warning, _lastConfigurationWarning, StringComparison.Ordinal))
        {
            return;
        }

        _lastConfigurationWarning = warning;
        if (!string.IsNullOrWhiteSpace(warning))
        {
            DatabaseGuardianLog.Write(
                warning + (_engine is null ? string.Empty : "；继续沿用最后一次有效配置和现有保护句柄。"));
        }
    }

    private void LogNewlyProtectedFiles(BackupFileGuardianSnapshot snapshot)
    {
        var protectedFiles = snapshot.ProtectedFiles;
        var currentPaths = protectedFiles.Select(x => x.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in protectedFiles.Where(x => !_lastProtectedFiles.Contains(x.FullPath)))
        {
            DatabaseGuardianLog.Write($"已占用保护备份文件：{file.FullPath}（{file.Length} 字节）");
        }

        // Logged once, on the transition from some held files to none while paused.
        if (snapshot.Paused && _lastProtectedFiles.Count > 0 && currentPaths.Count == 0)
        {
            DatabaseGuardianLog.Write("守护处于临时关闭状态，已释放全部备份文件句柄。");
        }

        _lastProtectedFiles = currentPaths;
    }

    private DatabaseGuardianStatus CreateStatus(
        DatabaseGuardianConfiguration configuration,
        BackupFileGuardianSnapshot snapshot,
        string? configurationWarning)
    {
        var controlState = GetControlGuardState();
        var controlGuardLocked = controlState.IsLocked;
        // This placeholder snapshot is used before the process guard exists.
        var controlProcessSnapshot = _controlProcessGuard?.GetSnapshot() ?? new DatabaseGuardianControlProcessSnapshot(0, string.Empty, default, false, default, "进程入口守护尚未启动。", 0d, 0L, string.Empty, long.MinValue, false);
        var errors = new List<string>();
        if (!string.IsNullOrWhiteSpace(configurationWarning))
        {
            errors.Add(configurationWarning);
        }
        // At most three errors are reported, the configuration warning included. For example, a
        // warning plus 5 scan errors gives the warning and the first 2.
        errors.AddRange(snapshot.Errors.Take(Math.Max(0, 3 - errors.Count)));
        return new DatabaseGuardianStatus
        {
            State = snapshot.Paused ? "临时关闭（工具箱保持连接）" : !string.IsNullOrWhiteSpace(configurationWarning) ? "守护运行中（沿用上次有效配置）" : snapshot.Errors.Count == 0 ? "守护运行中" : "守护运行中（有提醒）",
            Version = CurrentVersion,
            ConfigurationToken = configuration.InstanceToken,
            WorkerInstanceId = _workerInstanceId,
            WorkerProcessId = Environment.ProcessId,
            ScanIntervalSeconds = configuration.ScanIntervalSeconds,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            Enabled = true,
            Paused = snapshot.Paused,
            ProtectedCount = snapshot.ProtectedFiles.Count,
            PendingCount = snapshot.PendingCount,
            BlockedControlProcessCount = controlProcessSnapshot.BlockedCount,
            LastBlockedControlProcess = controlProcessSnapshot.LastBlockedProcess,
            LastBlockedControlProcessAtUtc = controlProcessSnapshot.LastBlockedAtUtc,
            ControlProcessGuardHealthy = controlProcessSnapshot.Healthy,
            ControlProcessGuardActive = controlGuardLocked,
            ControlProcessGuardGeneration = controlState.Generation,
            ControlProcessGuardLastScanUtc = controlProcessSnapshot.LastScanUtc,
            ControlProcessGuardLastError = controlProcessSnapshot.LastError,
            ControlProcessGuardLastScanDurationMilliseconds = controlProcessSnapshot.LastScanDurationMilliseconds,
            ControlProcessGuardScanOverrunCount = controlProcessSnapshot.ScanOverrunCount,
            ServiceSecurityHardened = Volatile.Read(ref _serviceSecurityHardened),
            ProtectionScanWarning = snapshot.Errors.Count > 0,
            LastError = string.Join("；", errors),
            WatchDirectories = configuration.WatchDirectories,
            ProtectedFiles = snapshot.ProtectedFiles.Take(500).Select(x => new DatabaseGuardianProtectedFileStatus(
                x.FullPath, Path.GetFileName(x.FullPath), x.Length, x.LastWriteTimeUtc, x.ProtectedAtUtc)).ToArray()
        };
    }

    private DatabaseGuardianStatus CreateInactiveStatus(
        string state,
        DatabaseGuardianConfiguration? configuration,
        string error)
    {
        var controlState = GetControlGuardState();
        var controlGuardLocked = controlState.IsLocked;
        var controlProcessSnapshot = _controlProcessGuard?.GetSnapshot() ?? new DatabaseGuardianControlProcessSnapshot(0, string.Empty, default, false, default, "进程入口守护尚未启动。", 0d, 0L, string.Empty, long.MinValue, false);
        return new DatabaseGuardianStatus
        {
            State = state,
            Version = CurrentVersion,
            ConfigurationToken = configuration?.InstanceToken ?? string.Empty,
            WorkerInstanceId = _workerInstanceId,
            WorkerProcessId = Environment.ProcessId,
            ScanIntervalSeconds = configuration?.ScanIntervalSeconds ?? 5,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            Enabled = configuration?.Enabled == true,
            Paused = false,
            BlockedControlProcessCount = controlProcessSnapshot.BlockedCount,
            LastBlockedControlProcess = controlProcessSnapshot.LastBlockedProcess,
            LastBlockedControlProcessAtUtc = controlProcessSnapshot.LastBlockedAtUtc,
            ControlProcessGuardHealthy = controlProcessSnapshot.Healthy,
            ControlProcessGuardActive = controlGuardLocked,
            ControlProcessGuardGeneration = controlState.Generation,
            ControlProcessGuardLastScanUtc = controlProcessSnapshot.LastScanUtc,
            ControlProcessGuardLastError = controlProcessSnapshot.LastError,
            ControlProcessGuardLastScanDurationMilliseconds = controlProcessSnapshot.LastScanDurationMilliseconds,
            ControlProcessGuardScanOverrunCount = controlProcessSnapshot.ScanOverrunCount,
            ServiceSecurityHardened = Volatile.Read(ref _serviceSecurityHardened),
            LastError = error,
            WatchDirectories = configuration?.WatchDirectories ?? []
        };
    }

    private static DatabaseGuardianStatus WithRuntimeState(DatabaseGuardianStatus status, bool enabled, bool paused)
    {
        status.Enabled = enabled;
        status.Paused = paused;
        return status;
    }

    private static void WriteStatus(DatabaseGuardianStatus status)
    {
        DatabaseGuardianRuntimePaths.EnsureRuntimeRootIsTrusted();
        DatabaseGuardianRuntimePaths.EnsureRuntimeLeafIsRegularOrMissing(DatabaseGuardianRuntimePaths.StatusPath);
        // The temporary file lives in the same directory as the status file, so the move replaces
        // it in place. CreateNew fails if the name already exists.
        var tempPath = Path.Combine(DatabaseGuardianRuntimePaths.RootDirectory, $"status.json.{Guid.NewGuid():N}.tmp");
        try
        {
            var bytes = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(status, JsonOptions));
            // WriteThrough together with Flush(true) pushes the bytes to disk before the file is
            // renamed.
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 16 * 1024, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }

            // The ACL is hardened before the move, so the status path never carries the default
            // permissions.
            DatabaseGuardianManager.HardenSystemWrittenRuntimeFile(tempPath);
            // Both leaves are re-checked immediately before the move, after the earlier checks and
            // the write.
            DatabaseGuardianRuntimePaths.EnsureRuntimeLeafIsRegularOrMissing(tempPath);
            DatabaseGuardianRuntimePaths.EnsureRuntimeLeafIsRegularOrMissing(DatabaseGuardianRuntimePaths.StatusPath);
            File.Move(tempPath, DatabaseGuardianRuntimePaths.StatusPath, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temporary file is gone, and deleting a missing file
                // does not throw. Cleanup errors are ignored so they do not replace an earlier
                // exception.
                DatabaseGuardianRuntimePaths.EnsureRuntimeLeafIsRegularOrMissing(tempPath);
                File.Delete(tempPath);
            }
            catch
            {
            }
        }
    }

    private static string CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
}
