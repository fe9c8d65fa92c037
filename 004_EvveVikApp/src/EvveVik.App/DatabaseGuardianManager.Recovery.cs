using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvveVik.Application.DatabaseGuardian;

namespace EvveVik.App;

/// <summary>守护管理器：签名恢复宿主代、LKG 恢复代、宿主升级日志与独立恢复心跳。</summary>
internal static partial class DatabaseGuardianManager
{
    private const string RecoveryHostManifestPurpose = "guardian-recovery-host-v1";
    private const string RecoveryGenerationManifestPurpose = "guardian-recovery-generation-v1";
    private const string RecoveryHostJournalPurpose = "guardian-recovery-host-journal-v1";
    private const string RecoveryStatusPurpose = "guardian-recovery-status-v1";

    private static void EnsureRecoveryDirectoryForSystem()
    {
        EnsureCurrentProcessIsLocalSystem();
        EnsureRegularFileSystemEntryOrMissing(DatabaseGuardianRuntimePaths.RecoveryDirectory, expectDirectory: true);
        Directory.CreateDirectory(DatabaseGuardianRuntimePaths.RecoveryDirectory);
        VerifyDirectoryChainContainsNoReparsePoints(DatabaseGuardianRuntimePaths.RecoveryDirectory, mustExist: true);
        ApplyLockedRuntimeDirectoryAcl(DatabaseGuardianRuntimePaths.RecoveryDirectory);
    }

    private static VerifiedRecoveryHost LoadAndVerifyRecoveryHost() =>
        LoadAndVerifyRecoveryHostPath(
            TryGetConfiguredRecoveryHostExecutablePath()
            ?? throw new InvalidOperationException("独立恢复服务不存在。"));

    /// <summary>恢复宿主必须位于 hosts\&lt;32hex&gt;\guardian-recovery.exe，并与 HMAC 封存的 host.json 和 RSA 发布授权一致。</summary>
    private static VerifiedRecoveryHost LoadAndVerifyRecoveryHostPath(string executablePath)
    {
        var executable = Path.GetFullPath(executablePath);
        var directory = Path.GetDirectoryName(executable) ?? throw new InvalidDataException("恢复宿主没有目录。");
        var generationId = Path.GetFileName(directory);
        if (!string.Equals(Path.GetFileName(executable), "guardian-recovery.exe", StringComparison.OrdinalIgnoreCase) ||
            !DatabaseGuardianRecoveryGenerationPolicy.IsValidGenerationId(generationId) ||
            !string.Equals(
                Path.GetDirectoryName(directory),
                Path.GetFullPath(DatabaseGuardianRuntimePaths.RecoveryHostsDirectory).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("恢复宿主不在固定的签名宿主代目录中：" + executable);
        }

        VerifyDirectoryChainContainsNoReparsePoints(executable, mustExist: true);
        var manifest = JsonSerializer.Deserialize<DatabaseGuardianRecoveryHostManifest>(
                ReadAuthenticatedRecoveryDocument(
                    GetRecoveryHostManifestPath(directory),
                    GetRecoveryHostManifestAuthenticationPath(directory),
                    RecoveryHostManifestPurpose),
                JsonOptions)
            ?? throw new InvalidDataException("恢复宿主清单为空。");
        var envelope = ReadBoundTextFile(GetRecoveryHostAuthorizationPath(directory), DatabaseGuardianOfficialReleasePolicy.MaximumAuthorizationBytes);
        if (manifest.SchemaVersion != 1 ||
            !string.Equals(manifest.GenerationId, generationId, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(manifest.ReleaseAuthorizationEnvelope, envelope, StringComparison.Ordinal))
        {
            throw new InvalidDataException("恢复宿主清单与目录或发布授权不一致。");
        }

        VerifyRecoveryFile(executable, manifest.ExecutableSha256);
        var release = DatabaseGuardianReleaseAuthorizationVerifier.VerifyProductionCandidate(executable, envelope, manifest.ReleaseSequence);
        if (release.Payload.Sequence != manifest.ReleaseSequence)
        {
            throw new InvalidDataException("恢复宿主发布序号与清单不一致。");
        }

        return new VerifiedRecoveryHost(executable, directory, generationId, release.WholeFileSha256, manifest.ReleaseSequence, envelope);
    }

    /// <summary>把签名程序复制成不可变的新恢复宿主代：先在 .stage-&lt;id&gt; 中写齐并封存，再原子改名。</summary>
    private static VerifiedRecoveryHost CreateAndVerifyImmutableRecoveryHostGeneration(string sourceExecutable, string envelope, long sequence)
    {
        EnsureCurrentProcessIsLocalSystem();
        EnsureRecoveryDirectoryForSystem();
        EnsureRecoveryHostsDirectoryForSystem();
        var generationId = Guid.NewGuid().ToString("N");
        var stage = Path.Combine(DatabaseGuardianRuntimePaths.RecoveryHostsDirectory, ".stage-" + generationId);
        var final = GetRecoveryHostGenerationDirectory(generationId);
        try
        {
            Directory.CreateDirectory(stage);
            var stagedExecutable = GetRecoveryHostExecutablePath(stage);
            CopyBoundFile(sourceExecutable, stagedExecutable, null);
            var release = DatabaseGuardianReleaseAuthorizationVerifier.VerifyProductionCandidate(stagedExecutable, envelope, sequence);
            if (release.Payload.Sequence != sequence)
            {
                throw new InvalidDataException("恢复宿主发布序号与封存配置不一致。");
            }

            WriteAtomicSystemFile(GetRecoveryHostAuthorizationPath(stage), new UTF8Encoding(false).GetBytes(envelope), replaceExisting: false);
            var manifest = new DatabaseGuardianRecoveryHostManifest(1, generationId, DateTimeOffset.UtcNow, release.WholeFileSha256, sequence, envelope);
            WriteAuthenticatedRecoveryDocument(
                GetRecoveryHostManifestPath(stage),
                GetRecoveryHostManifestAuthenticationPath(stage),
                JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions),
                RecoveryHostManifestPurpose);
            ApplyLockedRuntimeFileAcl(stagedExecutable, expectEveryoneReadable: true);
            Directory.Move(stage, final);
            return LoadAndVerifyRecoveryHostPath(GetRecoveryHostExecutablePath(final));
        }
        catch
        {
            TryDeleteRecoveryHostGenerationDirectory(stage, allowStaging: true);
            TryDeleteRecoveryHostGenerationDirectory(final, allowStaging: false);
            throw;
        }
    }

    /// <summary>只保留两个指定的恢复宿主代，删除其余代与残留暂存目录。</summary>
    private static void CleanupUnretainedRecoveryHostGenerations(VerifiedRecoveryHost keep, VerifiedRecoveryHost other)
    {
        var retained = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            NormalizeRecoveryHostGenerationId(keep),
            NormalizeRecoveryHostGenerationId(other)
        };
        if (!Directory.Exists(DatabaseGuardianRuntimePaths.RecoveryHostsDirectory))
        {
            return;
        }

        foreach (var path in Directory.EnumerateDirectories(DatabaseGuardianRuntimePaths.RecoveryHostsDirectory))
        {
            var name = Path.GetFileName(path);
            if (!retained.Contains(name))
            {
                TryDeleteRecoveryHostGenerationDirectory(path, allowStaging: true);
            }
        }
    }

    /// <summary>
    /// 读取并核验一个恢复代：HMAC 封存的 generation.json 与三个文件的摘要；expectLkg 时还要求它是签名 LKG
    /// （guardian.exe 通过 RSA 发布授权）。
    /// </summary>
    private static VerifiedRecoveryGeneration LoadAndVerifyRecoveryGeneration(string directory, string generationId, bool expectLkg)
    {
        var full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        if (!DatabaseGuardianRecoveryGenerationPolicy.IsValidGenerationId(generationId) ||
            !string.Equals(full, Path.GetFullPath(GetRecoveryGenerationDirectory(generationId)), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("恢复代目录与代标识不一致。");
        }

        VerifyDirectoryChainContainsNoReparsePoints(full, mustExist: true);
        var manifest = JsonSerializer.Deserialize<DatabaseGuardianRecoveryGenerationManifest>(
                ReadAuthenticatedRecoveryDocument(
                    GetGenerationManifestPath(full),
                    GetGenerationManifestAuthenticationPath(full),
                    RecoveryGenerationManifestPurpose),
                JsonOptions)
            ?? throw new InvalidDataException("恢复代清单为空。");
        if (manifest.SchemaVersion != 1 || !string.Equals(manifest.GenerationId, generationId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("恢复代清单协议或代标识不正确。");
        }

        VerifyRecoveryFile(GetGenerationExecutablePath(full), manifest.ExecutableSha256);
        VerifyRecoveryFile(GetGenerationConfigurationPath(full), manifest.ConfigurationSha256);
        if (manifest.ConfigurationAuthenticationSha256 is not null)
        {
            VerifyRecoveryFile(GetGenerationConfigurationAuthenticationPath(full), manifest.ConfigurationAuthenticationSha256);
        }

        if (expectLkg)
        {
            var envelope = ReadBoundTextFile(GetGenerationReleaseAuthorizationPath(full), DatabaseGuardianOfficialReleasePolicy.MaximumAuthorizationBytes);
            if (!string.Equals(envelope, manifest.ReleaseAuthorizationEnvelope, StringComparison.Ordinal) ||
                DatabaseGuardianReleaseAuthorizationVerifier.VerifyProductionCandidate(
                    GetGenerationExecutablePath(full), envelope, manifest.ReleaseSequence).Payload.Sequence != manifest.ReleaseSequence)
            {
                throw new InvalidDataException("恢复代不是与发布授权精确绑定的签名 LKG。");
            }
        }

        return new VerifiedRecoveryGeneration(full, manifest);
    }

    /// <summary>把当前程序、配置与封存复制成新的不可变 LKG 恢复代。</summary>
    private static VerifiedRecoveryGeneration CreateAndVerifyImmutableRecoveryGeneration(
        string executablePath,
        string configurationPath,
        string configurationAuthenticationPath,
        string envelope,
        long sequence)
    {
        EnsureCurrentProcessIsLocalSystem();
        EnsureRecoveryGenerationsDirectoryForSystem();
        var generationId = Guid.NewGuid().ToString("N");
        var stage = Path.Combine(DatabaseGuardianRuntimePaths.RecoveryGenerationsDirectory, ".stage-" + generationId);
        var final = GetRecoveryGenerationDirectory(generationId);
        try
        {
            Directory.CreateDirectory(stage);
            CopyBoundFile(executablePath, GetGenerationExecutablePath(stage), null);
            CopyBoundFile(configurationPath, GetGenerationConfigurationPath(stage), null);
            CopyBoundFile(configurationAuthenticationPath, GetGenerationConfigurationAuthenticationPath(stage), null);
            WriteAtomicSystemFile(GetGenerationReleaseAuthorizationPath(stage), new UTF8Encoding(false).GetBytes(envelope), replaceExisting: false);
            var manifest = new DatabaseGuardianRecoveryGenerationManifest(
                1,
                generationId,
                DateTimeOffset.UtcNow,
                ComputeSha256(GetGenerationExecutablePath(stage)),
                ComputeSha256(GetGenerationConfigurationPath(stage)),
                ComputeSha256(GetGenerationConfigurationAuthenticationPath(stage)),
                sequence,
                envelope);
            WriteAuthenticatedRecoveryDocument(
                GetGenerationManifestPath(stage),
                GetGenerationManifestAuthenticationPath(stage),
                JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions),
                RecoveryGenerationManifestPurpose);
            Directory.Move(stage, final);
            return LoadAndVerifyRecoveryGeneration(final, generationId, expectLkg: true);
        }
        catch
        {
            TryDeleteRecoveryGenerationDirectory(stage, allowStaging: true);
            TryDeleteRecoveryGenerationDirectory(final, allowStaging: false);
            throw;
        }
    }

    /// <summary>当前恢复状态：HMAC 指针指向的 active LKG 代 + 已验证的恢复宿主。</summary>
    private static DatabaseGuardianRecoveryState LoadAndVerifyRecoveryState(VerifiedRecoveryHost? recoveryHost)
    {
        var host = recoveryHost ?? LoadAndVerifyRecoveryHost();
        var pointer = ReadRecoveryGenerationPointer();
        var generation = LoadAndVerifyRecoveryGeneration(
            GetRecoveryGenerationDirectory(pointer.ActiveGenerationId),
            pointer.ActiveGenerationId,
            expectLkg: true);
        return BuildRecoveryState(host, generation);
    }

    /// <summary>读取 HMAC 封存的宿主升级日志；expectLkg 时要求日志记录了可回滚的上一 LKG 代。</summary>
    private static DatabaseGuardianRecoveryHostUpgradeJournal ReadRecoveryHostUpgradeJournal(bool expectLkg)
    {
        EnsureRegularFileSystemEntryOrMissing(DatabaseGuardianRuntimePaths.RecoveryHostUpgradeJournalPath);
        DatabaseGuardianRecoveryAuthenticatedSingleFile document;
        byte[] payload;
        byte[] envelope;
        try
        {
            document = JsonSerializer.Deserialize<DatabaseGuardianRecoveryAuthenticatedSingleFile>(
                    File.ReadAllBytes(DatabaseGuardianRuntimePaths.RecoveryHostUpgradeJournalPath), JsonOptions)
                ?? throw new InvalidDataException("恢复宿主升级日志为空。");
            payload = Convert.FromBase64String(document.PayloadBase64);
            envelope = Convert.FromBase64String(document.AuthenticationBase64);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("恢复宿主升级日志格式不正确。", exception);
        }

        if (document.SchemaVersion != 1)
        {
            throw new InvalidDataException("恢复宿主升级日志协议不正确。");
        }

        var key = ReadAndVerifyMachineKeyForSystem();
        try
        {
            DatabaseGuardianAuthenticatedDocument.VerifyEnvelope(payload, envelope, key, RecoveryHostJournalPurpose);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        var journal = JsonSerializer.Deserialize<DatabaseGuardianRecoveryHostUpgradeJournal>(payload, JsonOptions)
            ?? throw new InvalidDataException("恢复宿主升级日志内容为空。");
        ValidateJournalShape(journal, expectLkg);
        return journal;
    }

    private static void WriteRecoveryHostUpgradeJournal(DatabaseGuardianRecoveryHostUpgradeJournal journal, bool expectLkg)
    {
        EnsureCurrentProcessIsLocalSystem();
        ValidateJournalShape(journal, expectLkg);
        EnsureRecoveryDirectoryForSystem();
        var payload = JsonSerializer.SerializeToUtf8Bytes(journal, JsonOptions);
        var key = ReadAndVerifyMachineKeyForSystem();
        try
        {
            var envelope = DatabaseGuardianAuthenticatedDocument.CreateEnvelope(payload, key, RecoveryHostJournalPurpose);
            var document = new DatabaseGuardianRecoveryAuthenticatedSingleFile(1, Convert.ToBase64String(payload), Convert.ToBase64String(envelope));
            WriteAtomicSystemFile(
                DatabaseGuardianRuntimePaths.RecoveryHostUpgradeJournalPath,
                JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions),
                replaceExisting: false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static void ValidateJournalShape(DatabaseGuardianRecoveryHostUpgradeJournal journal, bool expectLkg)
    {
        ValidateMaintenanceTransactionId(journal.TransactionId);
        if (journal.SchemaVersion != 2 ||
            string.IsNullOrWhiteSpace(journal.PreviousExecutablePath) ||
            string.IsNullOrWhiteSpace(journal.CandidateExecutablePath) ||
            (expectLkg && !DatabaseGuardianRecoveryGenerationPolicy.IsValidGenerationId(journal.PreviousActiveGenerationId)))
        {
            throw new InvalidDataException("恢复宿主升级日志内容不完整。");
        }
    }

    /// <summary>日志记录的上一/候选宿主必须与实际验证的两个宿主逐项一致；expectLkg 时上一 LKG 代也须精确绑定。</summary>
    private static void ValidateRecoveryHostJournalBinding(
        DatabaseGuardianRecoveryHostUpgradeJournal journal,
        VerifiedRecoveryHost previous,
        VerifiedRecoveryHost candidate,
        bool expectLkg)
    {
        static bool Matches(string path, string hash, long sequence, string envelope, VerifiedRecoveryHost host) =>
            string.Equals(Path.GetFullPath(path), host.ExecutablePath, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(hash, host.Hash, StringComparison.OrdinalIgnoreCase) &&
            sequence == host.Sequence &&
            string.Equals(envelope, host.Envelope, StringComparison.Ordinal);

        if (!Matches(journal.PreviousExecutablePath, journal.PreviousExecutableSha256, journal.PreviousReleaseSequence, journal.PreviousReleaseAuthorizationEnvelope, previous) ||
            !Matches(journal.CandidateExecutablePath, journal.CandidateExecutableSha256, journal.CandidateReleaseSequence, journal.CandidateReleaseAuthorizationEnvelope, candidate))
        {
            throw new InvalidDataException("恢复宿主升级日志没有精确绑定上一宿主与候选宿主。");
        }

        if (expectLkg)
        {
            LoadJournalGenerationStrict(
                journal.PreviousActiveGenerationId,
                journal.PreviousActiveConfigurationSha256,
                journal.PreviousActiveConfigurationAuthenticationSha256,
                previous);
        }
    }

    private static void BindCandidateGenerationToRecoveryHostUpgradeJournal(string transactionId, VerifiedRecoveryGeneration generation)
    {
        var journal = ReadRecoveryHostUpgradeJournal(expectLkg: true);
        if (!string.Equals(journal.TransactionId, transactionId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("新 LKG 代与恢复宿主升级日志不属于同一事务。");
        }

        WriteRecoveryHostUpgradeJournal(journal with
        {
            CandidateActiveGenerationId = generation.Manifest.GenerationId,
            CandidateActiveConfigurationSha256 = generation.Manifest.ConfigurationSha256,
            CandidateActiveConfigurationAuthenticationSha256 = generation.Manifest.ConfigurationAuthenticationSha256 ?? string.Empty,
            Phase = "CandidateGenerationBound"
        }, expectLkg: true);
    }

    private static DatabaseGuardianRecoveryHostUpgradeJournal MarkRollbackHandoffPending(
        DatabaseGuardianRecoveryHostUpgradeJournal journal,
        int sourceProcessId,
        DateTimeOffset sourceProcessStartedAtUtc)
    {
        var pending = journal with
        {
            Phase = "RollbackHandoffPending",
            HandoffSourceProcessId = sourceProcessId,
            HandoffSourceProcessStartedAtUtc = sourceProcessStartedAtUtc,
            HandoffMonitorProcessId = 0,
            HandoffMonitorProcessStartedAtUtc = default,
            HandoffMonitorExecutablePath = string.Empty,
            HandoffMonitorExecutableSha256 = string.Empty
        };
        WriteRecoveryHostUpgradeJournal(pending, expectLkg: false);
        return pending;
    }

    private static DatabaseGuardianRecoveryHostUpgradeJournal BindRollbackHandoffMonitor(
        DatabaseGuardianRecoveryHostUpgradeJournal journal,
        int monitorProcessId,
        DateTimeOffset monitorStartedAtUtc,
        string monitorExecutablePath,
        string monitorExecutableSha256)
    {
        var bound = journal with
        {
            HandoffMonitorProcessId = monitorProcessId,
            HandoffMonitorProcessStartedAtUtc = monitorStartedAtUtc,
            HandoffMonitorExecutablePath = Path.GetFullPath(monitorExecutablePath),
            HandoffMonitorExecutableSha256 = monitorExecutableSha256
        };
        WriteRecoveryHostUpgradeJournal(bound, expectLkg: false);
        return bound;
    }

    /// <summary>确保 active 指针指向日志绑定的候选 LKG 代（上一代为日志中的旧 LKG）。</summary>
    private static void EnsureJournalCandidatePointerCommitted(DatabaseGuardianRecoveryHostUpgradeJournal journal, VerifiedRecoveryHost candidate)
    {
        LoadJournalGenerationStrict(
            journal.CandidateActiveGenerationId,
            journal.CandidateActiveConfigurationSha256,
            journal.CandidateActiveConfigurationAuthenticationSha256,
            candidate,
            requireExactEnvelope: false);
        DatabaseGuardianRecoveryPointer? pointer = null;
        try
        {
            pointer = ReadRecoveryGenerationPointer();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or CryptographicException)
        {
        }

        if (pointer is null || !string.Equals(pointer.ActiveGenerationId, journal.CandidateActiveGenerationId, StringComparison.OrdinalIgnoreCase))
        {
            WriteRecoveryGenerationPointer(new DatabaseGuardianRecoveryPointer(
                1,
                DateTimeOffset.UtcNow,
                journal.CandidateActiveGenerationId,
                DatabaseGuardianRecoveryGenerationPolicy.IsValidGenerationId(journal.PreviousActiveGenerationId)
                    ? journal.PreviousActiveGenerationId
                    : string.Empty));
        }
    }

    /// <summary>把 active 指针恢复到日志记录的上一 LKG 代。</summary>
    private static void RestorePreviousGenerationPointerFromJournal(DatabaseGuardianRecoveryHostUpgradeJournal journal, VerifiedRecoveryHost previous)
    {
        LoadJournalGenerationStrict(
            journal.PreviousActiveGenerationId,
            journal.PreviousActiveConfigurationSha256,
            journal.PreviousActiveConfigurationAuthenticationSha256,
            previous);
        DatabaseGuardianRecoveryPointer? pointer = null;
        try
        {
            pointer = ReadRecoveryGenerationPointer();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or CryptographicException)
        {
        }

        if (pointer is null || !string.Equals(pointer.ActiveGenerationId, journal.PreviousActiveGenerationId, StringComparison.OrdinalIgnoreCase))
        {
            WriteRecoveryGenerationPointer(new DatabaseGuardianRecoveryPointer(1, DateTimeOffset.UtcNow, journal.PreviousActiveGenerationId, string.Empty));
        }
    }

    /// <summary>等待独立恢复服务（另一进程、期望的签名宿主）在基准时刻之后连续写出 beats 次认证心跳。</summary>
    private static void WaitForIndependentRecoveryHeartbeat(DateTimeOffset baseline, TimeSpan timeout, VerifiedRecoveryHost expected, int beats)
    {
        var timer = Stopwatch.StartNew();
        var seen = new HashSet<DateTimeOffset>();
        string? instance = null;
        var lastError = "尚未写出恢复心跳";
        while (timer.Elapsed < timeout)
        {
            try
            {
                var status = JsonSerializer.Deserialize<DatabaseGuardianRecoveryStatus>(
                    ReadAuthenticatedRecoveryDocument(
                        DatabaseGuardianRuntimePaths.RecoveryStatusPath,
                        DatabaseGuardianRuntimePaths.RecoveryStatusAuthenticationPath,
                        RecoveryStatusPurpose),
                    JsonOptions);
                if (status is not null &&
                    status.UpdatedAtUtc > baseline &&
                    status.WorkerProcessId > 0 &&
                    status.WorkerProcessId != Environment.ProcessId &&
                    string.Equals(status.HostExecutableSha256, expected.Hash, StringComparison.OrdinalIgnoreCase) &&
                    status.HostReleaseSequence == expected.Sequence &&
                    string.Equals(status.State, "恢复通道正常", StringComparison.Ordinal))
                {
                    if (!string.Equals(instance, status.WorkerInstanceId, StringComparison.Ordinal))
                    {
                        instance = status.WorkerInstanceId;
                        seen.Clear();
                    }

                    seen.Add(status.UpdatedAtUtc);
                    if (seen.Count >= beats)
                    {
                        return;
                    }
                }
                else if (status is not null)
                {
                    lastError = status.State + " " + status.LastError;
                }
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException or CryptographicException)
            {
                lastError = exception.Message;
            }

            Thread.Sleep(500);
        }

        throw new TimeoutException($"独立恢复服务未能在{timeout.TotalSeconds:N0}秒内写出 {beats} 次有效心跳：{lastError}");
    }

    /// <summary>恢复服务每轮写出 HMAC 认证的状态；自身错误只记日志，不让恢复循环中断。</summary>
    internal static void WriteRecoveryStatus(string workerInstanceId, DateTimeOffset startedAt, string state, string lastError)
    {
        try
        {
            VerifiedRecoveryHost? host = null;
            try
            {
                host = LoadAndVerifyRecoveryHostPath(Environment.ProcessPath ?? string.Empty);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException or CryptographicException or ArgumentException)
            {
            }

            var status = new DatabaseGuardianRecoveryStatus(
                1,
                workerInstanceId,
                Environment.ProcessId,
                startedAt,
                host?.GenerationId ?? string.Empty,
                host?.Hash ?? string.Empty,
                host?.Sequence ?? 0,
                DateTimeOffset.UtcNow,
                state,
                lastError);
            WriteAuthenticatedRecoveryDocument(
                DatabaseGuardianRuntimePaths.RecoveryStatusPath,
                DatabaseGuardianRuntimePaths.RecoveryStatusAuthenticationPath,
                JsonSerializer.SerializeToUtf8Bytes(status, JsonOptions),
                RecoveryStatusPurpose);
        }
        catch (Exception exception)
        {
            DatabaseGuardianLog.Write("写入独立恢复状态失败：" + exception.Message);
        }
    }
}
