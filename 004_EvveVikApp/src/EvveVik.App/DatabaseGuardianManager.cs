/*
 * Commits and restores a signed last known good (LKG) recovery generation for the main guardian
 * service, and every public entry first requires the process to be LocalSystem. A commit verifies
 * that the installed executable is release-authorized and hash-matched, snapshots the executable,
 * configuration and configuration-authentication file into a new generation, then switches the
 * generation pointer, restoring the old pointer bytes if the result does not verify. Recovery
 * first settles any interrupted recovery-host upgrade recorded in the HMAC journal, then restores
 * the main files from the active generation if needed, restarts the service and waits for a
 * matching healthy heartbeat. The journal, the generation pointer and the recovery status files
 * are the state these steps share.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using EvveVik.Application.DatabaseGuardian;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace EvveVik.App;

internal static partial class DatabaseGuardianManager
{
    /// <summary>
    /// Adapts an Action to the generic overload so both forms share one error wrapping; the null
    /// result is discarded.
    /// </summary>
    private static void ExecuteInitialSecurityCommitStage(string stage, Action action)
    {
        ExecuteInitialSecurityCommitStage(stage, () =>
        {
            action();
            return (object?)null;
        });
    }

    /// <summary>
    /// Any exception from the action is rethrown as InvalidOperationException whose message names
    /// the stage, with the original kept as the inner exception; a successful result passes through
    /// unchanged.
    /// </summary>
    private static T ExecuteInitialSecurityCommitStage<T>(string stage, Func<T> action)
    {
        try
        {
            return action();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"首次安全提交阶段“{stage}”失败：{ex.Message}", ex);
        }
    }

    /// <summary>
    /// Commits with the installed configuration and no recovery-host initialization, so an existing
    /// recovery state that fails to load or verify makes the commit throw.
    /// </summary>
    internal static void CommitKnownGoodRecoveryState()
    {
        EnsureCurrentProcessIsLocalSystem();
        CommitKnownGoodRecoveryState(LoadVerifiedInstalledConfigurationForSystem(), false, null);
    }

    /// <summary>
    /// Same commit, but the transaction id is validated before anything is loaded, and the new
    /// generation is bound to that recovery-host upgrade journal before the pointer is switched.
    /// </summary>
    internal static void CommitKnownGoodRecoveryState(string recoveryHostUpgradeTransactionId)
    {
        EnsureCurrentProcessIsLocalSystem();
        ValidateMaintenanceTransactionId(recoveryHostUpgradeTransactionId);
        CommitKnownGoodRecoveryState(
            LoadVerifiedInstalledConfigurationForSystem(),
            false,
            null,
            recoveryHostUpgradeTransactionId);
    }

    /// <summary>
    /// Does nothing when the verified existing state already describes the same files, sequence and
    /// envelope; otherwise it builds a generation, writes the pointer, re-reads the state to
    /// confirm it, and cleans up old generations only after that succeeds.
    /// </summary>
    private static void CommitKnownGoodRecoveryState(
        DatabaseGuardianConfiguration configuration,
        bool initializeRecoveryHost,
        VerifiedRecoveryHost? recoveryHostOverride,
        string? recoveryHostUpgradeTransactionId = null)
    {
        // Repeated here so this overload refuses to run outside LocalSystem whichever entry point
        // reached it.
        EnsureCurrentProcessIsLocalSystem();
        EnsureRecoveryDirectoryForSystem();
        EnsureRecoveryGenerationsDirectoryForSystem();
        var executableHash = ComputeSha256(DatabaseGuardianRuntimePaths.ServiceExecutablePath);
        var executableAuthorizationHash = DatabaseGuardianReleaseAuthorizationVerifier
            .VerifyProductionCandidate(
                DatabaseGuardianRuntimePaths.ServiceExecutablePath,
                configuration.ReleaseAuthorizationEnvelope,
                configuration.ReleaseSequence)
            .WholeFileSha256;
        // The executable must be both authorized by the envelope for this release sequence and
        // byte-identical to the hash stored in the configuration; the hex comparisons ignore case.
        if (!string.Equals(executableAuthorizationHash, executableHash, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                executableHash,
                configuration.ToolboxExecutableSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("当前守护服务程序不能作为签名 LKG。");
        }

        DatabaseGuardianRecoveryState? existingState = null;
        try
        {
            // The exception filter catches load or verification failures only when initializing
            // the recovery host, where they are treated as "no existing state"; with the flag
            // false the exception propagates.
            existingState = LoadAndVerifyRecoveryState(null);
        }
        catch when (initializeRecoveryHost)
        {
        }

        // A caller-supplied host that is already verified replaces the one loaded from disk.
        var verifiedRecoveryHost = recoveryHostOverride ?? LoadAndVerifyRecoveryHost();
        // Despite the variable names, these are the SHA-256 hashes of the configuration file and
        // its authentication file, compared with the known-good values below.
        var executableHostHash = ComputeSha256(
            DatabaseGuardianRuntimePaths.ConfigurationPath);
        var executableHostAuthHash = ComputeSha256(
            DatabaseGuardianRuntimePaths.ConfigurationAuthenticationPath);
        // Early exit that makes repeated commits idempotent: no generation or pointer is written.
        // The envelope is compared ordinally, so it must match exactly, while the hashes ignore
        // case.
        if (existingState != null &&
            string.Equals(
                existingState.KnownGoodExecutableSha256,
                executableHash,
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                existingState.KnownGoodConfigurationSha256,
                executableHostHash,
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                existingState.KnownGoodConfigurationAuthenticationSha256,
                executableHostAuthHash,
                StringComparison.OrdinalIgnoreCase) &&
            existingState.KnownGoodReleaseSequence == configuration.ReleaseSequence &&
            string.Equals(
                existingState.KnownGoodReleaseAuthorizationEnvelope,
                configuration.ReleaseAuthorizationEnvelope,
                StringComparison.Ordinal))
        {
            return;
        }

        // The raw pointer bytes are kept for rollback and verified first, so a corrupt pointer
        // aborts the commit instead of being written back later.
        byte[]? previousPointerContent = null;
        if (File.Exists(DatabaseGuardianRuntimePaths.RecoveryGenerationPointerPath))
        {
            previousPointerContent = File.ReadAllBytes(
                DatabaseGuardianRuntimePaths.RecoveryGenerationPointerPath);
            VerifyRecoveryGenerationPointerDocument(previousPointerContent);
        }

        var generation = CreateAndVerifyImmutableRecoveryGeneration(
            DatabaseGuardianRuntimePaths.ServiceExecutablePath,
            DatabaseGuardianRuntimePaths.ConfigurationPath,
            DatabaseGuardianRuntimePaths.ConfigurationAuthenticationPath,
            configuration.ReleaseAuthorizationEnvelope,
            configuration.ReleaseSequence);
        // Binding happens only for a host-upgrade commit, after the generation exists and before
        // the pointer is written.
        if (!string.IsNullOrWhiteSpace(recoveryHostUpgradeTransactionId))
        {
            BindCandidateGenerationToRecoveryHostUpgradeJournal(
                recoveryHostUpgradeTransactionId,
                generation);
        }
        // Pointer format version 1: the active generation is the new one, and the previous
        // generation is the old state's id, or empty when there was no verified state.
        var pointer = new DatabaseGuardianRecoveryPointer(
            1,
            DateTimeOffset.UtcNow,
            generation.Manifest.GenerationId,
            existingState?.GenerationId ?? string.Empty);
        try
        {
            WriteRecoveryGenerationPointer(pointer);
            // The state is re-read through the verified host, and it must name exactly the new
            // generation and that host's hash; anything else is handled as a failed commit.
            var committedState = LoadAndVerifyRecoveryState(verifiedRecoveryHost);
            if (!string.Equals(
                    committedState.GenerationId,
                    generation.Manifest.GenerationId,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    committedState.RecoveryHostExecutableSha256,
                    verifiedRecoveryHost.Hash,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("恢复代指针提交后没有精确指向已验证的新一代。");
            }
        }
        catch (Exception ex)
        {
            // Rollback: if no pointer existed before, the new one is deleted; otherwise the saved
            // bytes are re-verified, written atomically and verified again after reading back.
            try
            {
                if (previousPointerContent is null)
                {
                    File.Delete(DatabaseGuardianRuntimePaths.RecoveryGenerationPointerPath);
                }
                else
                {
                    VerifyRecoveryGenerationPointerDocument(previousPointerContent);
                    WriteAtomicSystemFile(
                        DatabaseGuardianRuntimePaths.RecoveryGenerationPointerPath,
                        previousPointerContent,
                        false);
                    VerifyRecoveryGenerationPointerDocument(File.ReadAllBytes(
                        DatabaseGuardianRuntimePaths.RecoveryGenerationPointerPath));
                }
            }
            catch (Exception rollbackEx)
            {
                // When rollback also fails, both exceptions are kept in an AggregateException;
                // when rollback succeeds, the bare throw rethrows the original failure with its
                // stack intact.
                throw new InvalidOperationException(
                    "恢复代提交失败，且上一代指针原子回滚失败：" + rollbackEx.Message,
                    new AggregateException(ex, rollbackEx));
            }

            throw;
        }

        try
        {
            // Cleanup is best effort because the new pointer is already committed; a failure is
            // only logged, and a logging failure is swallowed as well.
            CleanupUnretainedRecoveryGenerations(pointer);
        }
        catch (Exception ex)
        {
            try
            {
                DatabaseGuardianLog.Write("新 LKG 已提交，但清理旧恢复代失败：" + ex.Message);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns a status text describing what was done; exceptions signal recovery that could not
    /// complete.
    /// </summary>
    internal static string RecoverFromKnownGoodIfRequired()
    {
        EnsureCurrentProcessIsLocalSystem();
        // When an interrupted host upgrade is being handed to the previous host, it returns at
        // once without touching the main service.
        if (ResolveInterruptedRecoveryHostUpgradeIfRequired())
        {
            return "旧恢复宿主正在显式接管";
        }

        // The state is verified before the lease check, so an invalid recovery state throws even
        // while a maintenance lease is active.
        var state = LoadAndVerifyRecoveryState(null);
        if (HasValidMaintenanceLease())
        {
            return "SYSTEM 维护事务进行中";
        }

        var service = TryQueryNamedService("LanletoSolnetixDatabaseGuardian");
        var mainArtifactsMatch = MainArtifactsMatchRecoveryState(state);
        var securityIsLocked = IsLockedServiceSecurity();
        // Example: running, files matching and security not locked counts as healthy without a
        // heartbeat check; once security is locked, the heartbeat must also be healthy.
        if ((service?.State == ServiceRunning) &&
            mainArtifactsMatch &&
            (!securityIsLocked || IsMainServiceHeartbeatHealthy(service)))
        {
            return "主守护运行正常";
        }

        // Any state other than stopped, including pending states, is stopped with a 30-second
        // wait, and then the wait for file release lets the executable be overwritten.
        if (service is not null && service.State != ServiceStopped)
        {
            RunSc(["stop", "LanletoSolnetixDatabaseGuardian"], false);
            WaitForNamedServiceState(
                "LanletoSolnetixDatabaseGuardian",
                ServiceStopped,
                TimeSpan.FromSeconds(30));
            WaitForServiceFileRelease();
        }

        // Files are restored only on a mismatch, and each copy is checked against the hash stored
        // in the verified state: executable first, then configuration, then its authentication
        // file.
        if (!mainArtifactsMatch)
        {
            var generationDirectory = GetRecoveryGenerationDirectory(state.GenerationId);
            CopyAtomicSystemFile(
                GetGenerationExecutablePath(generationDirectory),
                DatabaseGuardianRuntimePaths.ServiceExecutablePath,
                state.KnownGoodExecutableSha256);
            CopyAtomicSystemFile(
                GetGenerationConfigurationPath(generationDirectory),
                DatabaseGuardianRuntimePaths.ConfigurationPath,
                state.KnownGoodConfigurationSha256);
            CopyAtomicSystemFile(
                GetGenerationConfigurationAuthenticationPath(generationDirectory),
                DatabaseGuardianRuntimePaths.ConfigurationAuthenticationPath,
                state.KnownGoodConfigurationAuthenticationSha256);
        }

        // The configuration is loaded after any restore, so the heartbeat timeout and version
        // checks use the restored files.
        var configuration = LoadVerifiedInstalledConfigurationForSystem();
        var serviceWasAbsent = false;
        // Told whether the service existed, and given the hash of the configuration now on disk.
        ConfigureService(
            service is not null,
            ref serviceWasAbsent,
            ComputeSha256(DatabaseGuardianRuntimePaths.ConfigurationPath));

        // The timestamp is captured before the start command and passed to the heartbeat wait
        // together with the new process id.
        var startTimestampUtc = DateTimeOffset.UtcNow;
        RunSc(["start", "LanletoSolnetixDatabaseGuardian"], false);
        WaitForNamedServiceState(
            "LanletoSolnetixDatabaseGuardian",
            ServiceRunning,
            TimeSpan.FromSeconds(30));
        ApplyLockedServiceSecurityAndVerify("LanletoSolnetixDatabaseGuardian");
        ApplyLockedRuntimeSecurityAndVerify();
        var currentService = QueryService();
        // Timeout is max(35, 2 × scan interval + 15) seconds; for example, a 30-second interval
        // gives 75 seconds, and a 5-second interval gives 25, raised to 35.
        WaitForMatchingHealthyHeartbeat(
            configuration,
            GetInstalledVersion(),
            startTimestampUtc,
            currentService.ProcessId,
            TimeSpan.FromSeconds(Math.Max(35, configuration.ScanIntervalSeconds * 2 + 15)),
            true);
        // A fresh service query is rechecked after the heartbeat wait, so a service that failed in
        // the meantime is still rejected.
        if (!IsMainServiceHeartbeatHealthy(QueryService()))
        {
            throw new InvalidDataException("主守护重启后未能通过 SYSTEM-write 状态、PID 及入口守护一致性复核。");
        }

        // The message reports a restore from LKG only when files were actually replaced.
        if (!mainArtifactsMatch)
        {
            return $"已从签名 LKG 恢复并启动主守护（序号 {configuration.ReleaseSequence}）";
        }
        return "已重新启动主守护";
    }

    /// <summary>
    /// SYSTEM-write 主守护只能在事务锁与独立恢复服务双重认证后清除中断升级。
    /// 绝不接受参数传入的进程标识或“目标守护服务已停止”等外部状态作为授权证明。
    /// </summary>
    private static bool ResolveInterruptedRecoveryHostUpgradeIfRequired()
    {
        // Unlocked pre-check that avoids taking the lock in the common case; it is repeated under
        // the lock because the journal or lease can change between the two checks.
        if (!DatabaseGuardianMaintenanceLeasePolicy.ShouldResolveInterruptedRecoveryHostUpgrade(
                File.Exists(DatabaseGuardianRuntimePaths.RecoveryHostUpgradeJournalPath),
                HasValidMaintenanceLease()))
        {
            return false;
        }

        // The lock is held until the method returns, covering every journal and pointer change
        // below.
        using var guardianLock = AcquireMaintenanceTransactionLock(TimeSpan.FromSeconds(3));
        if (!DatabaseGuardianMaintenanceLeasePolicy.ShouldResolveInterruptedRecoveryHostUpgrade(
                File.Exists(DatabaseGuardianRuntimePaths.RecoveryHostUpgradeJournalPath),
                HasValidMaintenanceLease()))
        {
            return false;
        }

        // Both hosts named in the journal are verified from their own paths, and the journal
        // binding to them is validated before either is trusted.
        var journal = ReadRecoveryHostUpgradeJournal(false);
        var previousHost = LoadAndVerifyRecoveryHostPath(journal.PreviousExecutablePath);
        var candidateHost = LoadAndVerifyRecoveryHostPath(journal.CandidateExecutablePath);
        ValidateRecoveryHostJournalBinding(
            journal,
            previousHost,
            candidateHost,
            false);
        // The host loaded as the dispatch target is compared with both journal hosts; the two
        // flags feed the decision policy.
        var dispatchingHost = LoadAndVerifyRecoveryHost();
        var scmTargetIsCandidate = RecoveryHostsEqual(dispatchingHost, candidateHost);
        var scmTargetIsPrevious = RecoveryHostsEqual(dispatchingHost, previousHost);
        var runningRecoveryService = TryQueryNamedService(
            "LanletoSolnetixDatabaseGuardianRecovery") ??
            throw new InvalidOperationException("掉电恢复时独立恢复服务不存在。");
        // Only the process that the SCM reports as the running recovery service, with this
        // process's PID, may make the commit or rollback decision.
        if (runningRecoveryService.State != ServiceRunning ||
            runningRecoveryService.ProcessId != Environment.ProcessId)
        {
            throw new InvalidOperationException("掉电恢复决策只能由 SCM 当前恢复服务进程执行。");
        }

        // Checks the running service image against each host by path and file hash; only the
        // candidate match's start time is kept, for the rollback handoff binding.
        var runningCandidateHost = RunningRecoveryServiceMatchesHost(
            runningRecoveryService,
            candidateHost,
            out var runningCandidateStartedAtUtc);
        var runningPreviousHost = RunningRecoveryServiceMatchesHost(
            runningRecoveryService,
            previousHost,
            out _);

        // 掉电分析必须容忍损坏/越界的 Generations 指针；该指针只表达最近认知，
        // 不能覆盖通过 HMAC 验证的中断事务 journal。
        DatabaseGuardianRecoveryPointer? recoveryPointer = null;
        // Only the listed I/O, access, data, JSON and cryptographic errors leave the pointer null;
        // other exceptions propagate.
        try
        {
            recoveryPointer = ReadRecoveryGenerationPointer();
        }
        catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException or
            InvalidDataException or
            JsonException or
            CryptographicException)
        {
        }

        // The pointer "may commit" the candidate only when the candidate id is well formed and the
        // pointer's active id equals it.
        var hasValidCandidateGenerationId =
            DatabaseGuardianRecoveryGenerationPolicy.IsValidGenerationId(
                journal.CandidateActiveGenerationId);
        var pointerMayCommitCandidateAndPrevious =
            recoveryPointer is not null &&
            hasValidCandidateGenerationId &&
            string.Equals(
                recoveryPointer.ActiveGenerationId,
                journal.CandidateActiveGenerationId,
                StringComparison.OrdinalIgnoreCase);
        // Treated as candidate-active only if, in addition, the pointer's previous id matches the
        // journal and the candidate generation fully verifies against the candidate host.
        var pointerCandidateActive = pointerMayCommitCandidateAndPrevious &&
            string.Equals(
                recoveryPointer!.PreviousGenerationId,
                journal.PreviousActiveGenerationId,
                StringComparison.OrdinalIgnoreCase) &&
            TryLoadJournalGeneration(
                journal.CandidateActiveGenerationId,
                journal.CandidateActiveConfigurationSha256,
                journal.CandidateActiveConfigurationAuthenticationSha256,
                candidateHost,
                out _);
        // Previous-active requires that the pointer's active id is the journal's previous
        // generation and that this generation verifies against the previous host.
        var pointerPreviousActive = recoveryPointer is not null &&
            string.Equals(
                recoveryPointer.ActiveGenerationId,
                journal.PreviousActiveGenerationId,
                StringComparison.OrdinalIgnoreCase) &&
            TryLoadJournalGeneration(
                journal.PreviousActiveGenerationId,
                journal.PreviousActiveConfigurationSha256,
                journal.PreviousActiveConfigurationAuthenticationSha256,
                previousHost,
                out _);
        // With no readable pointer, or a pointer naming a candidate that fails verification, the
        // pointer is reset to the previous generation with an empty previous id; the strict load
        // throws if that generation is itself invalid.
        if (recoveryPointer is null ||
            pointerMayCommitCandidateAndPrevious && !pointerCandidateActive)
        {
            LoadJournalGenerationStrict(
                journal.PreviousActiveGenerationId,
                journal.PreviousActiveConfigurationSha256,
                journal.PreviousActiveConfigurationAuthenticationSha256,
                previousHost);
            pointerPreviousActive = true;
            WriteRecoveryGenerationPointer(new DatabaseGuardianRecoveryPointer(
                1,
                DateTimeOffset.UtcNow,
                journal.PreviousActiveGenerationId,
                string.Empty));
        }

        // Policy combines the two dispatch-target flags, the two running-host flags and the two
        // pointer flags into one action.
        var action = DatabaseGuardianInterruptedRecoveryHostUpgradePolicy.Decide(
            scmTargetIsCandidate,
            scmTargetIsPrevious,
            runningCandidateHost,
            runningPreviousHost,
            pointerCandidateActive,
            pointerPreviousActive);
        // A result that is not unique is refused rather than guessed, so generations from
        // different hosts are never mixed.
        if (action == DatabaseGuardianInterruptedRecoveryHostUpgradeAction.Indeterminate)
        {
            throw new InvalidDataException(
                "掉电恢复时 SCM 宿主与 HMAC active LKG 无法唯一判定提交/回滚，已拒绝混代。");
        }

        // Commit path: confirm the candidate pointer and the candidate service configuration,
        // prune old host generations, and delete the journal last so a crash before then repeats
        // this resolution.
        if (action == DatabaseGuardianInterruptedRecoveryHostUpgradeAction.CommitCandidate)
        {
            EnsureJournalCandidatePointerCommitted(journal, candidateHost);
            VerifyRecoveryServiceConfigurationAndFailurePolicy(candidateHost);
            CleanupUnretainedRecoveryHostGenerations(candidateHost, previousHost);
            TryDelete(DatabaseGuardianRuntimePaths.RecoveryHostUpgradeJournalPath);
            DatabaseGuardianLog.Write("已依 HMAC active 指针完成掉电后的新恢复宿主提交。");
            return false;
        }

        // Rollback by handoff: the candidate process itself is running, so the previous host must
        // take over.
        if (action == DatabaseGuardianInterruptedRecoveryHostUpgradeAction.HandoffRollback)
        {
            BeginInterruptedRecoveryHostRollbackHandoff(
                journal,
                previousHost,
                candidateHost,
                runningRecoveryService.ProcessId,
                runningCandidateStartedAtUtc);
            return true;
        }

        // In-place rollback: the previous host's service configuration is verified, runtime
        // security is locked, and the pointer is restored from the journal.
        VerifyRecoveryServiceConfigurationAndFailurePolicy(previousHost);
        ApplyLockedRuntimeSecurityAndVerify();
        RestorePreviousGenerationPointerFromJournal(journal, previousHost);
        // A monitor from an earlier handoff is still alive, so the journal is kept for it to
        // finish its checks.
        if (HandoffMonitorIsAlive(journal))
        {
            DatabaseGuardianLog.Write(
                "旧恢复宿主已接管并保持 HMAC journal，等待一次性交接 monitor 完成双心跳复核。");
            return false;
        }

        TryDelete(DatabaseGuardianRuntimePaths.RecoveryHostUpgradeJournalPath);
        DatabaseGuardianLog.Write(
            "已依 HMAC active 指针回滚掉电中断的恢复宿主升级。");
        return false;
    }

    /// <summary>
    /// Maps only the listed exception types to false with a null generation; other exceptions still
    /// propagate.
    /// </summary>
    private static bool TryLoadJournalGeneration(
        string generationId,
        string expectedConfigurationSha256,
        string expectedConfigurationAuthenticationSha256,
        VerifiedRecoveryHost expectedHost,
        out VerifiedRecoveryGeneration? generation)
    {
        generation = null;
        try
        {
            generation = LoadJournalGenerationStrict(
                generationId,
                expectedConfigurationSha256,
                expectedConfigurationAuthenticationSha256,
                expectedHost);
            return true;
        }
        catch (Exception ex) when (ex is IOException or
            UnauthorizedAccessException or
            InvalidDataException or
            JsonException or
            CryptographicException)
        {
            return false;
        }
    }

    private static VerifiedRecoveryGeneration LoadJournalGenerationStrict(
        string generationId,
        string expectedConfigurationSha256,
        string expectedConfigurationAuthenticationSha256,
        VerifiedRecoveryHost expectedHost,
        bool requireExactEnvelope = true)
    {
        // The id format is checked before it is turned into a directory path, so a malformed
        // journal value never reaches the file system.
        if (!DatabaseGuardianRecoveryGenerationPolicy.IsValidGenerationId(generationId))
        {
            throw new InvalidDataException("恢复宿主升级日志中的 LKG 代标识不正确。");
        }

        var generation = LoadAndVerifyRecoveryGeneration(
            GetRecoveryGenerationDirectory(generationId),
            generationId,
            false);
        // Sequence and executable hash must match the host, and both configuration hashes must
        // match the journal; the envelope must match ordinally unless the caller disables that
        // check.
        if (generation.Manifest.ReleaseSequence != expectedHost.Sequence ||
            !string.Equals(
                generation.Manifest.ExecutableSha256,
                expectedHost.Hash,
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                generation.Manifest.ConfigurationSha256,
                expectedConfigurationSha256,
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                generation.Manifest.ConfigurationAuthenticationSha256,
                expectedConfigurationAuthenticationSha256,
                StringComparison.OrdinalIgnoreCase) ||
            (requireExactEnvelope && !string.Equals(
                generation.Manifest.ReleaseAuthorizationEnvelope,
                expectedHost.Envelope,
                StringComparison.Ordinal)))
        {
            throw new InvalidDataException("恢复宿主升级日志没有精确绑定完整 LKG 代。");
        }

        return generation;
    }

    /// <summary>
    /// Paths are compared after full-path normalization and ignoring case, so a relative and an
    /// absolute path to the same file count as equal.
    /// </summary>
    private static bool RecoveryHostsEqual(
        VerifiedRecoveryHost left,
        VerifiedRecoveryHost right)
    {
        return left.Sequence == right.Sequence &&
            string.Equals(left.Hash, right.Hash, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(
                Path.GetFullPath(left.ExecutablePath),
                Path.GetFullPath(right.ExecutablePath),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the host's generation id only when it is well formed, otherwise an empty string.
    /// </summary>
    private static string NormalizeRecoveryHostGenerationId(VerifiedRecoveryHost host)
    {
        if (!DatabaseGuardianRecoveryGenerationPolicy.IsValidGenerationId(host.GenerationId))
        {
            return string.Empty;
        }

        return host.GenerationId;
    }

    /// <summary>
    /// Matches only a running service with a positive PID whose image path equals the host path and
    /// whose file hash equals the host hash; any exception yields false with a default start time.
    /// </summary>
    private static bool RunningRecoveryServiceMatchesHost(
        ServiceSnapshot service,
        VerifiedRecoveryHost expectedHost,
        out DateTimeOffset startedAtUtc)
    {
        startedAtUtc = default;
        try
        {
            if (service.State != ServiceRunning ||
                service.ProcessId <= 0 ||
                !TryGetProcessImagePath((uint)service.ProcessId, out var imagePath) ||
                !string.Equals(
                    Path.GetFullPath(imagePath!),
                    Path.GetFullPath(expectedHost.ExecutablePath),
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    ComputeSha256(imagePath!),
                    expectedHost.Hash,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            using var process = Process.GetProcessById(service.ProcessId);
            // Process.StartTime is local time, so it is converted to UTC with a zero offset before
            // being compared with journal times.
            startedAtUtc = new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void BeginInterruptedRecoveryHostRollbackHandoff(
        DatabaseGuardianRecoveryHostUpgradeJournal journal,
        VerifiedRecoveryHost previous,
        VerifiedRecoveryHost candidate,
        int sourceProcessId,
        DateTimeOffset sourceProcessStartedAtUtc)
    {
        var currentExecutablePath = Environment.ProcessPath ?? string.Empty;
        // Preconditions: the source is this process with a known start time, this process runs
        // from the candidate path, and the candidate file still has the signed hash.
        if (sourceProcessId != Environment.ProcessId ||
            sourceProcessStartedAtUtc == default ||
            !string.Equals(
                Path.GetFullPath(currentExecutablePath),
                Path.GetFullPath(candidate.ExecutablePath),
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                ComputeSha256(candidate.ExecutablePath),
                candidate.Hash,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("掉电回滚交接源不是 SCM 当前签名候选宿主进程。");
        }

        // The pointer goes back to the previous generation before the journal or service
        // configuration changes.
        RestorePreviousGenerationPointerFromJournal(journal, previous);
        // The journal is reused if it is already pending for this PID with a start time within 2
        // seconds; for example, 0.5 s and 2.0 s past the same minute differ by 1.5 s. Otherwise it
        // is re-marked as pending.
        var prepared = string.Equals(
                journal.Phase,
                "RollbackHandoffPending",
                StringComparison.Ordinal) &&
            journal.HandoffSourceProcessId == sourceProcessId &&
            Math.Abs(
                (journal.HandoffSourceProcessStartedAtUtc -
                    sourceProcessStartedAtUtc).TotalSeconds) <= 2
            ? journal
            : MarkRollbackHandoffPending(
                journal,
                sourceProcessId,
                sourceProcessStartedAtUtc);
        Process? monitorProcess = null;
        try
        {
            // A live monitor from an earlier attempt is reused: the service is pointed at the
            // previous host, status files are removed, and this process fails fast so the previous
            // host takes over.
            if (HandoffMonitorIsAlive(prepared))
            {
                RewriteAndLockRecoveryServiceConfiguration(previous, null);
                VerifyRecoveryServiceConfigurationAndFailurePolicy(previous);
                TryDelete(DatabaseGuardianRuntimePaths.RecoveryStatusPath);
                TryDelete(DatabaseGuardianRuntimePaths.RecoveryStatusAuthenticationPath);
                DatabaseGuardianLog.Write(
                    "掉电回滚 monitor 已绑定，候选恢复宿主立即异常退出以完成旧宿主接管。");
                Environment.FailFast("数据库守护恢复宿主掉电回滚交接");
                throw new InvalidOperationException("FailFast 未终止候选恢复宿主。");
            }

            // The monitor is started from the candidate executable with the handoff switch, the
            // transaction id and the source PID formatted with the invariant culture.
            monitorProcess = StartSystemChild(
                candidate.ExecutablePath,
                [
                    "--database-guardian-recovery-handoff",
                    prepared.TransactionId,
                    sourceProcessId.ToString(CultureInfo.InvariantCulture)
                ]);
            // The child's image path and hash must match the candidate, and its start time is
            // captured for the journal binding.
            if (!TryCaptureBoundProcess(
                    monitorProcess.Id,
                    candidate.ExecutablePath,
                    candidate.Hash,
                    out var monitorPath,
                    out var monitorStartedAtUtc))
            {
                throw new InvalidDataException(
                    "掉电回滚 monitor 未绑定到签名候选宿主进程。");
            }

            // The monitor identity is persisted in the journal, then re-checked, so a monitor that
            // exited right after starting is rejected.
            prepared = BindRollbackHandoffMonitor(
                prepared,
                monitorProcess.Id,
                monitorStartedAtUtc,
                monitorPath,
                candidate.Hash);
            if (!HandoffMonitorIsAlive(prepared))
            {
                throw new InvalidDataException(
                    "掉电回滚 monitor 持久化绑定后已不再存活。");
            }

            // Same switch to the previous host as above, now with the freshly bound monitor.
            RewriteAndLockRecoveryServiceConfiguration(previous, null);
            VerifyRecoveryServiceConfigurationAndFailurePolicy(previous);
            TryDelete(DatabaseGuardianRuntimePaths.RecoveryStatusPath);
            TryDelete(DatabaseGuardianRuntimePaths.RecoveryStatusAuthenticationPath);
            DatabaseGuardianLog.Write(
                "掉电回滚 monitor 已安全绑定，候选恢复宿主立即异常退出以触发旧宿主接管。");
            Environment.FailFast("数据库守护恢复宿主掉电回滚交接");
            throw new InvalidOperationException("FailFast 未终止候选恢复宿主。");
        }
        catch
        {
            // On any failure the monitor tree is killed and the service configuration is pointed
            // back at the candidate, both best effort, and the original exception is rethrown.
            try
            {
                monitorProcess?.Kill(true);
            }
            catch
            {
            }

            try
            {
                RewriteAndLockRecoveryServiceConfiguration(candidate, null);
                VerifyRecoveryServiceConfigurationAndFailurePolicy(candidate);
            }
            catch
            {
            }

            throw;
        }
        finally
        {
            // Releases only the Process handle; it runs on failure paths, since FailFast ends the
            // process without running finally blocks.
            monitorProcess?.Dispose();
        }
    }

    private static bool HandoffMonitorIsAlive(
        DatabaseGuardianRecoveryHostUpgradeJournal journal)
    {
        // No monitor counts as alive outside the pending phase, for a non-positive PID, or when
        // the PID is this process's own.
        if (!string.Equals(
                journal.Phase,
                "RollbackHandoffPending",
                StringComparison.Ordinal) ||
            journal.HandoffMonitorProcessId <= 0 ||
            journal.HandoffMonitorProcessId == Environment.ProcessId)
        {
            return false;
        }

        if (!TryCaptureBoundProcess(
                journal.HandoffMonitorProcessId,
                journal.HandoffMonitorExecutablePath,
                journal.HandoffMonitorExecutableSha256,
                out _,
                out var startedAtUtc))
        {
            return false;
        }

        // The start time must be within 2 seconds of the journaled value, so a reused PID that
        // belongs to a later process does not pass as the monitor.
        return Math.Abs((startedAtUtc - journal.HandoffMonitorProcessStartedAtUtc).TotalSeconds) <= 2;
    }
}
