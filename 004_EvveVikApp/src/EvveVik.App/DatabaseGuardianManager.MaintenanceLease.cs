/*
 * Coordinates SYSTEM-only maintenance of the recovery service. A file-handle lock serializes
 * transactions. An authenticated lease ties a transaction id to a running owner and monitor
 * process, identified by PID, start time, image path and SHA-256. An authenticated upgrade journal
 * records the previous and candidate recovery hosts, so a switch can later be finalized or rolled
 * back. UpgradeRecoveryHostForMaintenance writes the journal before touching the service and rolls
 * back on any failure. RunInterruptedRecoveryHostHandoffAsync handles a journal left in the
 * RollbackHandoffPending phase: it restores the previous host and deletes the journal only after
 * heartbeats are re-checked under the lock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;

namespace EvveVik.App;

internal static partial class DatabaseGuardianManager
{
    /// <summary>
    /// Runs in the one-shot monitor process named by the journal. Returns 0 once the previous host
    /// is running under a new PID and the journal is deleted, and 1 on any failure. Failures are
    /// logged rather than thrown.
    /// </summary>
    internal static async Task<int> RunInterruptedRecoveryHostHandoffAsync(string transactionId,int sourceProcessId)
    {
        // Declared outside the try so the catch can restart the previous host. It stays null if
        // the failure happened before that host was verified, and then no fallback is attempted.
        VerifiedRecoveryHost?previous=null;
        try
        {
            EnsureCurrentProcessIsLocalSystem();
            ValidateMaintenanceTransactionId(transactionId);
            // The source must be some other live process, because this monitor waits for it to
            // exit; zero, negative and its own PID are rejected.
            if(sourceProcessId<=0||sourceProcessId==Environment.ProcessId)throw new InvalidDataException("恢复宿主交接源进程号不正确。");
            // The lock is a FileStream handle, not a thread-bound primitive, so it stays valid
            // across the await inside this block. It is held through source exit, reconfiguration
            // and restart.
            DateTimeOffset independentBaseline;VerifiedRecoveryHost candidate;using(AcquireMaintenanceTransactionLock(TimeSpan.FromSeconds(30)))
            {
                var earlyJournal=ReadRecoveryHostUpgradeJournal(expectLkg:false);
                // Four bindings must all hold: the transaction id (case-insensitive), the exact
                // phase name, the source PID, and this process as the recorded monitor.
                if(!string.Equals(earlyJournal.TransactionId,transactionId,StringComparison.OrdinalIgnoreCase)||!string.Equals(earlyJournal.Phase,"RollbackHandoffPending",StringComparison.Ordinal)||earlyJournal.HandoffSourceProcessId!=sourceProcessId||earlyJournal.HandoffMonitorProcessId!=Environment.ProcessId)throw new InvalidDataException("恢复宿主交接 monitor 与 HMAC phase/PID 不一致。");
                // Both host paths are reloaded from the journal and verified, and this running
                // process must be the candidate executable itself.
                previous=LoadAndVerifyRecoveryHostPath(earlyJournal.PreviousExecutablePath);candidate=LoadAndVerifyRecoveryHostPath(earlyJournal.CandidateExecutablePath);ValidateRecoveryHostJournalBinding(earlyJournal,previous,candidate,expectLkg:false);ValidateCurrentHandoffMonitor(earlyJournal,candidate);
                // The bound source has to be gone before the service is pointed back at the
                // previous host. Otherwise the candidate could still be running as the recovery
                // process.
                await WaitForBoundHandoffSourceExitAsync(earlyJournal,candidate,TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                RestorePreviousGenerationPointerFromJournal(earlyJournal,previous);RewriteAndLockRecoveryServiceConfiguration(previous);VerifyRecoveryServiceConfigurationAndFailurePolicy(previous);
                // Status files are removed before the baseline is taken, so the later heartbeat
                // wait does not start from a status left by the source process.
                TryDelete(DatabaseGuardianRuntimePaths.RecoveryStatusPath);
                TryDelete(DatabaseGuardianRuntimePaths.RecoveryStatusAuthenticationPath);
                // The baseline is captured before any stop or start below, so only heartbeats
                // after this moment can count toward the two required.
                independentBaseline=DateTimeOffset.UtcNow;ServiceSnapshot? liveRecovery=TryQueryNamedService("LanletoSolnetixDatabaseGuardianRecovery")??throw new InvalidOperationException("独立恢复服务不存在。");
                // A running service is stopped if it is the source PID or is not running the
                // previous image. A service in a transitional state is first allowed to settle
                // into Running or Stopped.
                if(liveRecovery.State==ServiceState.Running){if(liveRecovery.ProcessId==sourceProcessId||!RunningRecoveryServiceMatchesHost(liveRecovery,previous,out _)){RunSc(["stop","LanletoSolnetixDatabaseGuardianRecovery"],false);WaitForNamedServiceState("LanletoSolnetixDatabaseGuardianRecovery",ServiceState.Stopped,TimeSpan.FromSeconds(30));liveRecovery=TryQueryNamedService("LanletoSolnetixDatabaseGuardianRecovery")??throw new InvalidOperationException("独立恢复服务在停止后消失。");}}else if(liveRecovery.State!=ServiceState.Stopped)liveRecovery=WaitForNamedServiceRunningOrStopped("LanletoSolnetixDatabaseGuardianRecovery",TimeSpan.FromSeconds(30));
                // Whether it was stopped above or was already stopped, the service is started from
                // the previous host and must reach Running within 30 seconds.
                if(liveRecovery.State==ServiceState.Stopped){StartLockedRecoveryService(previous);WaitForNamedServiceState("LanletoSolnetixDatabaseGuardianRecovery",ServiceState.Running,TimeSpan.FromSeconds(30));}
                // After security is reapplied, the live service must have a PID other than the
                // source and must match the previous host. The same PID would mean the source was
                // never replaced.
                ApplyLockedServiceSecurityAndVerify("LanletoSolnetixDatabaseGuardianRecovery");ApplyLockedRuntimeSecurityAndVerify();VerifyRecoveryServiceConfigurationAndFailurePolicy(previous);var recoveryAfterRollback=TryQueryNamedService("LanletoSolnetixDatabaseGuardianRecovery")??throw new InvalidOperationException("旧恢复宿主启动后服务消失。");if(recoveryAfterRollback.ProcessId==sourceProcessId||!RunningRecoveryServiceMatchesHost(recoveryAfterRollback,previous,out _))throw new InvalidDataException("旧恢复宿主没有以不同 PID 和精确签名路径接管。");
            }
            // Runs with no lock held, waiting up to 40 seconds for two heartbeats from the
            // previous host after the baseline. For this reason the journal is re-read and
            // re-bound under a new lock afterwards.
            WaitForIndependentRecoveryHeartbeat(independentBaseline,TimeSpan.FromSeconds(40),previous,2);
            using(AcquireMaintenanceTransactionLock(TimeSpan.FromSeconds(15)))
            {
                var committedJournal=ReadRecoveryHostUpgradeJournal(expectLkg:false);
                // Transaction id, phase and monitor PID must be unchanged since the unlocked wait.
                // Another transaction taking over the journal aborts the commit.
                if(!string.Equals(committedJournal.TransactionId,transactionId,StringComparison.OrdinalIgnoreCase)||!string.Equals(committedJournal.Phase,"RollbackHandoffPending",StringComparison.Ordinal)||committedJournal.HandoffMonitorProcessId!=Environment.ProcessId)throw new InvalidDataException("双心跳后恢复宿主交接事务已发生变化。");
                // previous is reassigned from the re-read journal, so the catch-path fallback uses
                // the host verified most recently.
                var committedCandidate=LoadAndVerifyRecoveryHostPath(committedJournal.CandidateExecutablePath);previous=LoadAndVerifyRecoveryHostPath(committedJournal.PreviousExecutablePath);ValidateRecoveryHostJournalBinding(committedJournal,previous,committedCandidate,expectLkg:false);ValidateCurrentHandoffMonitor(committedJournal,committedCandidate);RestorePreviousGenerationPointerFromJournal(committedJournal,previous);
                VerifyRecoveryServiceConfigurationAndFailurePolicy(previous);var committedRecovery=TryQueryNamedService("LanletoSolnetixDatabaseGuardianRecovery")??throw new InvalidOperationException("双心跳复核时旧恢复服务不存在。");
                // Deleting the journal is the commit point. After it,
                // EnsureNoActiveMaintenanceTransaction no longer reports a pending handoff, and
                // generation cleanup runs with previous and candidate passed in.
                if(committedRecovery.ProcessId==sourceProcessId||!RunningRecoveryServiceMatchesHost(committedRecovery,previous,out _))throw new InvalidDataException("双心跳复核时旧恢复宿主 PID/路径/摘要不正确。");TryDelete(DatabaseGuardianRuntimePaths.RecoveryHostUpgradeJournalPath);CleanupUnretainedRecoveryHostGenerations(previous,committedCandidate);
            }
            DatabaseGuardianLog.Write("旧恢复宿主已以新 PID 完成两次 HMAC 心跳，掉电回滚交接提交完成。");
            return 0;
        }
        catch(Exception error)
        {
            // Logging is wrapped so that a failing log write cannot replace the original error or
            // skip the fallback.
            try{DatabaseGuardianLog.Write("恢复宿主掉电回滚 monitor 失败："+error);}catch{}
            // The fallback is best effort under a short 5-second lock. Every error inside it is
            // swallowed, and the method still returns 1.
            if(previous is not null)
            {
                try
                {
                    using var fallbackLock=AcquireMaintenanceTransactionLock(TimeSpan.FromSeconds(5));
                    RewriteAndLockRecoveryServiceConfiguration(previous);VerifyRecoveryServiceConfigurationAndFailurePolicy(previous);
                    // The previous host is started only when the service is Stopped. A service
                    // that is running, or in any other state, is left as it is.
                    if(TryQueryNamedService("LanletoSolnetixDatabaseGuardianRecovery")?.State==ServiceState.Stopped)StartLockedRecoveryService(previous);
                    ApplyLockedServiceSecurityAndVerify("LanletoSolnetixDatabaseGuardianRecovery");
                }catch{}
            }
            return 1;
        }
    }
    /// <summary>
    /// Proves this process is the candidate host acting as monitor. Its PID must match the journal,
    /// and its start time must be within 2 seconds of the recorded one: a 1.5-second gap passes, a
    /// 3-second gap fails. Its full path must equal both the journal's monitor path and the
    /// candidate path. The journal hash and a freshly computed image hash must both equal the
    /// candidate hash.
    /// </summary>
    private static void ValidateCurrentHandoffMonitor(DatabaseGuardianRecoveryHostUpgradeJournal journal,VerifiedRecoveryHost candidate)
    {
        string monitorPath=Path.GetFullPath(Environment.ProcessPath??throw new InvalidOperationException("无法取得交接 monitor 映像路径。"));using var monitor=Process.GetCurrentProcess();var actualStartedAtUtc=new DateTimeOffset(monitor.StartTime.ToUniversalTime(),TimeSpan.Zero);
        if(journal.HandoffMonitorProcessId!=Environment.ProcessId||Math.Abs((journal.HandoffMonitorProcessStartedAtUtc-actualStartedAtUtc).TotalSeconds)>2||!string.Equals(monitorPath,Path.GetFullPath(journal.HandoffMonitorExecutablePath),StringComparison.OrdinalIgnoreCase)||!string.Equals(monitorPath,Path.GetFullPath(candidate.ExecutablePath),StringComparison.OrdinalIgnoreCase)||!string.Equals(journal.HandoffMonitorExecutableSha256,candidate.Hash,StringComparison.OrdinalIgnoreCase)||!string.Equals(ComputeSha256(monitorPath),candidate.Hash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("当前一次性交接 monitor 未与候选签名宿主完整绑定。");
    }
    /// <summary>
    /// Waits for the journal's source process to exit, then asks for the process tree to be killed
    /// if the timeout passes, then waits for confirmation. If no process has that PID,
    /// GetProcessById throws ArgumentException, which the outer catch treats as the source having
    /// already exited.
    /// </summary>
    private static async Task WaitForBoundHandoffSourceExitAsync(DatabaseGuardianRecoveryHostUpgradeJournal journal,VerifiedRecoveryHost candidate,TimeSpan timeout)
    {
        try
        {
            // The start time must be within 2 seconds and the image path and hash must match the
            // candidate. A mismatch means the PID now belongs to some other process, so nothing is
            // killed. The checked cast is fine because the caller has already required a positive
            // PID.
            using var source=Process.GetProcessById(journal.HandoffSourceProcessId);if(Math.Abs((new DateTimeOffset(source.StartTime.ToUniversalTime(),TimeSpan.Zero)-journal.HandoffSourceProcessStartedAtUtc).TotalSeconds)>2||!TryGetProcessImagePath(checked((uint)journal.HandoffSourceProcessId),out var actualPath)||!string.Equals(Path.GetFullPath(actualPath),Path.GetFullPath(candidate.ExecutablePath),StringComparison.OrdinalIgnoreCase)||!string.Equals(ComputeSha256(actualPath),candidate.Hash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("交接源 PID 已复用或不再是签名候选恢复宿主。");
            using var wait=new CancellationTokenSource(timeout);
            // The first wait is bounded by the caller's timeout, 30 seconds from the handoff path.
            try{await source.WaitForExitAsync(wait.Token).ConfigureAwait(false);}
            catch(OperationCanceledException)
            {
                // The token can fire just as the process exits, so HasExited is checked before any
                // kill is requested.
                if(!source.HasExited)
                {
                    try{source.Kill(entireProcessTree:true);}
                    catch(Exception termination)
                    {
                        // A kill can fail because the process exited in the meantime; that case
                        // counts as success and returns.
                        try{if(source.HasExited)return;}catch{}
                        throw new InvalidOperationException("交接源在宽限期后仍存活，且无法终止已精确绑定的源进程。",termination);
                    }
                }

                // Kill only promises a request. The one-shot monitor may exit
                // only after the OS has observed that exact bound source exit.
                using var terminationConfirmation=new CancellationTokenSource(EvveVik.Application.DatabaseGuardian.DatabaseGuardianHandoffExitPolicy.GetTerminationConfirmationTimeout(timeout));
                // The confirmation window comes from the policy applied to the original timeout.
                // When it expires a TimeoutException is thrown, which makes the handoff return 1.
                try{await source.WaitForExitAsync(terminationConfirmation.Token).ConfigureAwait(false);}
                catch(OperationCanceledException confirmationTimeout)
                {
                    throw new TimeoutException("已请求终止交接源，但未在有界时间内确认进程退出。",confirmationTimeout);
                }
            }
        }
        catch(ArgumentException){}
    }
    /// <summary>
    /// Refuses when the policy says a live lease blocks creation. Owner and monitor must be two
    /// different running processes whose images match the given paths and hashes, and neither may
    /// be the caller. Their observed start times are stored so later checks can detect PID reuse.
    /// </summary>
    internal static void CreateMaintenanceLease(string transactionId,int ownerProcessId,string ownerExecutablePath,string ownerExecutableSha256,int monitorProcessId,string monitorExecutablePath,string monitorExecutableSha256)
    {
        EnsureCurrentProcessIsLocalSystem();ValidateMaintenanceTransactionId(transactionId);
        if(!EvveVik.Application.DatabaseGuardian.DatabaseGuardianMaintenanceLeasePolicy.CanCreate(HasValidMaintenanceLease()))throw new InvalidOperationException("另一个 SYSTEM 维护事务仍由已绑定进程持有，已拒绝覆盖全局租约。");
        if(!TryCaptureBoundProcess(ownerProcessId,ownerExecutablePath,ownerExecutableSha256,out var ownerPath,out var ownerStartedAt)||!TryCaptureBoundProcess(monitorProcessId,monitorExecutablePath,monitorExecutableSha256,out var monitorPath,out var monitorStartedAt)||ownerProcessId==monitorProcessId)throw new InvalidDataException("SYSTEM 维护租约没有绑定正在运行的受控 helper。");
        // Schema 2, expiring 8 minutes after creation. This is inside the 9-minute ceiling that
        // HasValidMaintenanceLease and VerifyMaintenanceLeaseOwnedByCurrentHelper accept.
        var lease=new DatabaseGuardianMaintenanceLease(2,transactionId,DateTimeOffset.UtcNow,DateTimeOffset.UtcNow.AddMinutes(8),ownerProcessId,ownerStartedAt,Path.GetFullPath(ownerPath),ownerExecutableSha256,monitorProcessId,monitorStartedAt,Path.GetFullPath(monitorPath),monitorExecutableSha256);
        WriteAuthenticatedRecoveryDocument(DatabaseGuardianRuntimePaths.MaintenanceLeasePath,DatabaseGuardianRuntimePaths.MaintenanceLeaseAuthenticationPath,JsonSerializer.SerializeToUtf8Bytes(lease,JsonOptions),"guardian-maintenance-lease-v1");
    }
    /// <summary>
    /// Returns an exclusively opened lock file; disposing the stream releases the lock, so callers
    /// wrap it in using. Opening is retried every 100 ms until the timeout, so a 30-second timeout
    /// allows roughly 300 attempts.
    /// </summary>
    internal static FileStream AcquireMaintenanceTransactionLock(TimeSpan timeout)
    {
        // The timeout must lie in the range (0, 5 minutes]. The lock path is checked before
        // opening, and checked again once the handle is held.
        EnsureCurrentProcessIsLocalSystem();if(timeout<=TimeSpan.Zero||timeout>TimeSpan.FromMinutes(5))throw new ArgumentOutOfRangeException(nameof(timeout));EnsureRecoveryDirectoryForSystem();EnsureRegularFileSystemEntryOrMissing(DatabaseGuardianRuntimePaths.MaintenanceTransactionLockPath,requireVerifiedAcl:false);
        var watch=Stopwatch.StartNew();IOException? last=null;
        while(watch.Elapsed<timeout)
        {
            try
            {
                var stream=new FileStream(DatabaseGuardianRuntimePaths.MaintenanceTransactionLockPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None,1,FileOptions.WriteThrough);
                try
                {
                    // The open handle is the cross-process mutual exclusion.
                    // It must exclude all sharing; otherwise two SYSTEM
                    // transactions could mutate recovery state concurrently.
                    EnsureRegularFileSystemEntryOrMissing(DatabaseGuardianRuntimePaths.MaintenanceTransactionLockPath,requireVerifiedAcl:false);
                    // The ACL is applied while the exclusive handle is held. If this throws, the
                    // inner catch disposes the stream so a failed attempt never keeps the lock.
                    ApplyLockedRuntimeFileAcl(DatabaseGuardianRuntimePaths.MaintenanceTransactionLockPath,expectLkg:false);return stream;
                }
                catch{stream.Dispose();throw;}
            }
            catch(IOException error)
            {
                // Only IOException, typically a sharing violation from another holder, is retried;
                // the last one becomes the inner exception of the timeout error.
                last=error;Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException("另一个数据库守护 SYSTEM 维护事务尚未收尾。",last);
    }
    /// <summary>
    /// Throws when a live lease exists or when any upgrade journal file exists. A journal that
    /// reads back as valid means a pending transaction; one that fails verification is reported as
    /// unverifiable. In neither case may new maintenance begin.
    /// </summary>
    internal static void EnsureNoActiveMaintenanceTransaction()
    {
        EnsureCurrentProcessIsLocalSystem();
        if(HasValidMaintenanceLease())throw new InvalidOperationException("另一个 SYSTEM 维护事务仍由已绑定进程持有。");
        if(File.Exists(DatabaseGuardianRuntimePaths.RecoveryHostUpgradeJournalPath))
        {
            try{ReadRecoveryHostUpgradeJournal(expectLkg:false);}
            catch(Exception error){throw new InvalidDataException("存在不可验证的恢复宿主升级日志；为避免覆盖未决事务已拒绝新维护。",error);}
            throw new InvalidOperationException("存在尚未完成的恢复宿主升级/掉电回滚事务。");
        }
    }

    /// <summary>
    /// Deletes the lease only when the policy matches the stored transaction id with the given one.
    /// The authentication file is removed before the lease file.
    /// </summary>
    internal static void ClearMaintenanceLease(string transactionId)
    {
        EnsureCurrentProcessIsLocalSystem();ValidateMaintenanceTransactionId(transactionId);
        try
        {
            // Missing files and unreadable, unauthenticated or malformed contents mean there is
            // nothing to clear and are ignored. Other errors, such as a failing delete, propagate.
            var lease=JsonSerializer.Deserialize<DatabaseGuardianMaintenanceLease>(ReadAuthenticatedRecoveryDocument(DatabaseGuardianRuntimePaths.MaintenanceLeasePath,DatabaseGuardianRuntimePaths.MaintenanceLeaseAuthenticationPath,"guardian-maintenance-lease-v1"),JsonOptions);
            if(lease is not null&&EvveVik.Application.DatabaseGuardian.DatabaseGuardianMaintenanceLeasePolicy.ShouldClear(lease.TransactionId,transactionId)){File.Delete(DatabaseGuardianRuntimePaths.MaintenanceLeaseAuthenticationPath);File.Delete(DatabaseGuardianRuntimePaths.MaintenanceLeasePath);}
        }
        catch(FileNotFoundException){}
        catch(DirectoryNotFoundException){}
        catch(InvalidDataException){}
        catch(JsonException){}
        catch(CryptographicException){}
    }
    /// <summary>
    /// Requires exactly 32 hex digits in either case. A GUID in "N" format passes; the 36-character
    /// hyphenated form fails.
    /// </summary>
    private static void ValidateMaintenanceTransactionId(string transactionId)
    {
        if(string.IsNullOrWhiteSpace(transactionId)||transactionId.Length!=32||transactionId.Any(character=>!Uri.IsHexDigit(character)))throw new InvalidDataException("SYSTEM 维护租约事务标识不正确。");
    }
    /// <summary>
    /// Returns false on any error, which treats unreadable or forged leases as absent. The lease
    /// counts as held while either the owner or the monitor is still alive. For example, a lease
    /// created at T expires at T+8 min and is invalid from then on, whatever processes still run.
    /// </summary>
    private static bool HasValidMaintenanceLease()
    {
        try
        {
            var lease=JsonSerializer.Deserialize<DatabaseGuardianMaintenanceLease>(ReadAuthenticatedRecoveryDocument(DatabaseGuardianRuntimePaths.MaintenanceLeasePath,DatabaseGuardianRuntimePaths.MaintenanceLeaseAuthenticationPath,"guardian-maintenance-lease-v1"),JsonOptions);
            // CreatedAtUtc may be at most 1 minute in the future, allowing for clock skew. The
            // expiry must still lie ahead, and no more than 9 minutes after creation.
            if(lease is null||lease.SchemaVersion!=2||lease.CreatedAtUtc>DateTimeOffset.UtcNow.AddMinutes(1)||lease.ExpiresAtUtc<=DateTimeOffset.UtcNow||lease.ExpiresAtUtc>lease.CreatedAtUtc.AddMinutes(9)||lease.OwnerProcessId<=0||lease.MonitorProcessId<=0||lease.OwnerProcessId==lease.MonitorProcessId)return false;
            return BoundProcessIsAlive(lease.OwnerProcessId,lease.OwnerProcessStartedAtUtc,lease.OwnerExecutablePath,lease.OwnerExecutableSha256)||BoundProcessIsAlive(lease.MonitorProcessId,lease.MonitorProcessStartedAtUtc,lease.MonitorExecutablePath,lease.MonitorExecutableSha256);
        }
        catch{return false;}
    }
    /// <summary>
    /// Both outputs are reset first, so a false result leaves an empty path and a default time. The
    /// image path is compared as a case-insensitive full path, and the hash is computed from the
    /// actual image rather than the expected path. The start time is read only after those checks
    /// pass.
    /// </summary>
    private static bool TryCaptureBoundProcess(int processId,string executablePath,string executableSha256,out string actualPath,out DateTimeOffset startedAtUtc)
    {
        actualPath=string.Empty;startedAtUtc=default;
        try{if(processId<=0||processId==Environment.ProcessId||!TryGetProcessImagePath(checked((uint)processId),out actualPath)||!string.Equals(Path.GetFullPath(actualPath),Path.GetFullPath(executablePath),StringComparison.OrdinalIgnoreCase)||!string.Equals(ComputeSha256(actualPath),executableSha256,StringComparison.OrdinalIgnoreCase))return false;using var process=Process.GetProcessById(processId);startedAtUtc=new DateTimeOffset(process.StartTime.ToUniversalTime(),TimeSpan.Zero);return true;}
        catch{return false;}
    }
    /// <summary>
    /// Alive means the identity checks pass and the start time is within 2 seconds of the recorded
    /// one. Because TryCaptureBoundProcess refuses its own PID, a process never sees itself as a
    /// live bound owner or monitor.
    /// </summary>
    private static bool BoundProcessIsAlive(int processId,DateTimeOffset expectedStartedAtUtc,string expectedPath,string expectedSha256)
    {
        if(!TryCaptureBoundProcess(processId,expectedPath,expectedSha256,out _,out var startedAtUtc))return false;return Math.Abs((startedAtUtc-expectedStartedAtUtc).TotalSeconds)<=2;
    }
    /// <summary>
    /// The inverse of HasValidMaintenanceLease: the current process must be the lease owner, with
    /// the same time window, its own image path and hash, and a start time within 2 seconds. Any
    /// mismatch throws instead of returning false.
    /// </summary>
    private static void VerifyMaintenanceLeaseOwnedByCurrentHelper(string transactionId)
    {
        var lease=JsonSerializer.Deserialize<DatabaseGuardianMaintenanceLease>(ReadAuthenticatedRecoveryDocument(DatabaseGuardianRuntimePaths.MaintenanceLeasePath,DatabaseGuardianRuntimePaths.MaintenanceLeaseAuthenticationPath,"guardian-maintenance-lease-v1"),JsonOptions)??throw new InvalidDataException("SYSTEM 维护租约为空。");
        if(lease.SchemaVersion!=2||!string.Equals(lease.TransactionId,transactionId,StringComparison.OrdinalIgnoreCase)||lease.OwnerProcessId!=Environment.ProcessId||lease.CreatedAtUtc>DateTimeOffset.UtcNow.AddMinutes(1)||lease.ExpiresAtUtc<=DateTimeOffset.UtcNow||lease.ExpiresAtUtc>lease.CreatedAtUtc.AddMinutes(9)||!TryGetProcessImagePath(checked((uint)Environment.ProcessId),out var actualPath)||!string.Equals(Path.GetFullPath(actualPath),Path.GetFullPath(lease.OwnerExecutablePath),StringComparison.OrdinalIgnoreCase)||!string.Equals(ComputeSha256(actualPath),lease.OwnerExecutableSha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("恢复宿主升级没有绑定当前受控 helper 的有效维护租约。");
        using var process=Process.GetCurrentProcess();if(Math.Abs((new DateTimeOffset(process.StartTime.ToUniversalTime(),TimeSpan.Zero)-lease.OwnerProcessStartedAtUtc).TotalSeconds)>2)throw new InvalidDataException("维护租约 helper 的进程启动时间不匹配。");
    }
    /// <summary>
    /// The active generation named by the pointer must carry the host's release sequence and hash
    /// (case-insensitive) and exactly the same authorization envelope.
    /// </summary>
    private static VerifiedRecoveryGeneration LoadStrictActiveRecoveryGeneration(VerifiedRecoveryHost expectedHost)
    {
        var pointer=ReadRecoveryGenerationPointer();
        var generation=LoadAndVerifyRecoveryGeneration(GetRecoveryGenerationDirectory(pointer.ActiveGenerationId),pointer.ActiveGenerationId,expectLkg:false);
        if(generation.Manifest.ReleaseSequence!=expectedHost.Sequence||!string.Equals(generation.Manifest.ExecutableSha256,expectedHost.Hash,StringComparison.OrdinalIgnoreCase)||!string.Equals(generation.Manifest.ReleaseAuthorizationEnvelope,expectedHost.Envelope,StringComparison.Ordinal))throw new InvalidDataException("恢复宿主升级前 active LKG 未与当前签名宿主精确绑定。");
        return generation;
    }

    /// <summary>
    /// Returns false when the policy finds no change, and true once the candidate is running with
    /// two heartbeats. It throws on refusal or on a failed switch, after rolling back. On success
    /// the journal stays for FinalizeRecoveryHostUpgrade.
    /// </summary>
    internal static bool UpgradeRecoveryHostForMaintenance(DatabaseGuardianSystemInstallRequest request)
    {
        EnsureCurrentProcessIsLocalSystem();
        // 只有持有一次性 SYSTEM 维护租约的 helper 才能进入特权宿主事务。
        if(string.IsNullOrWhiteSpace(request.RequestNonce)||request.RequestNonce.Length!=32||request.RequestNonce.Any(character=>!Uri.IsHexDigit(character)))throw new InvalidDataException("恢复宿主升级事务标识不正确。");
        VerifyMaintenanceLeaseOwnedByCurrentHelper(request.RequestNonce);
        var previous=LoadAndVerifyRecoveryHost();VerifyRecoveryServiceConfigurationAndFailurePolicy(previous);
        VerifiedRecoveryGeneration previousLkg=LoadStrictActiveRecoveryGeneration(previous);
        // The candidate generation is created before the policy is evaluated, which is why the
        // NoChange branch must delete its directory.
        var candidate=CreateAndVerifyImmutableRecoveryHostGeneration(request.CandidateExecutablePath,request.Configuration.ReleaseAuthorizationEnvelope,request.Configuration.ReleaseSequence);
        var decision=EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryHostUpgradePolicy.Evaluate(previous.Sequence,previous.Hash,candidate.Sequence,candidate.Hash);
        if(decision.Action==EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryHostUpgradeAction.NoChange)
        {
            TryDeleteRecoveryHostGenerationDirectory(candidate.DirectoryPath,allowStaging:false);return false;
        }
        if(decision.Action==EvveVik.Application.DatabaseGuardian.DatabaseGuardianRecoveryHostUpgradeAction.Refuse)throw new InvalidDataException(decision.Reason);
        // The journal is written in the Prepared phase, expiring after 12 minutes, before the
        // service is touched. Its handoff fields are empty or zero at this point. While it exists,
        // EnsureNoActiveMaintenanceTransaction refuses new maintenance.
        WriteRecoveryHostUpgradeJournal(new DatabaseGuardianRecoveryHostUpgradeJournal(2,request.RequestNonce,DateTimeOffset.UtcNow,DateTimeOffset.UtcNow.AddMinutes(12),previous.ExecutablePath,previous.Hash,previous.Sequence,previous.Envelope,previousLkg.Manifest.GenerationId,previousLkg.Manifest.ConfigurationSha256,previousLkg.Manifest.ConfigurationAuthenticationSha256,candidate.ExecutablePath,candidate.Hash,candidate.Sequence,candidate.Envelope,string.Empty,string.Empty,string.Empty,"Prepared",0,default,0,default,string.Empty,string.Empty),expectLkg:true);
        try
        {
            StopRecoveryServiceAndWait();
            TryDelete(DatabaseGuardianRuntimePaths.RecoveryStatusPath);TryDelete(DatabaseGuardianRuntimePaths.RecoveryStatusAuthenticationPath);
            RewriteAndLockRecoveryServiceConfiguration(candidate);
            // The baseline is taken just before the start, so only heartbeats from the candidate
            // process count. Two are required within 35 seconds.
            var independentBaseline=DateTimeOffset.UtcNow;StartLockedRecoveryService(candidate);WaitForIndependentRecoveryHeartbeat(independentBaseline,TimeSpan.FromSeconds(35),candidate,2);ApplyLockedRuntimeSecurityAndVerify();VerifyRecoveryServiceConfigurationAndFailurePolicy(candidate);
        }
        catch(Exception primary)
        {
            try
            {
                // Rollback uses the same nonce as the journal. If it also fails, both exceptions
                // travel together in an AggregateException.
                RollbackPendingRecoveryHostUpgrade(request.RequestNonce);
            }
            catch(Exception rollback)
            {
                throw new InvalidOperationException("恢复宿主升级失败，且旧恢复宿主回滚也失败："+rollback.Message,new AggregateException(primary,rollback));
            }
            throw new InvalidOperationException("恢复宿主升级失败，已恢复并复核旧恢复宿主："+primary.Message,primary);
        }
        return true;
    }

    /// <summary>
    /// A missing journal makes this a no-op. Otherwise the journal's transaction must match, and
    /// both hosts are re-verified and re-bound before the service is switched back.
    /// </summary>
    internal static void RollbackPendingRecoveryHostUpgrade(string transactionId)
    {
        EnsureCurrentProcessIsLocalSystem();
        if(!File.Exists(DatabaseGuardianRuntimePaths.RecoveryHostUpgradeJournalPath))return;
        var journal=ReadRecoveryHostUpgradeJournal(expectLkg:true);
        if(!string.Equals(journal.TransactionId,transactionId,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("恢复宿主回滚事务与 HMAC 日志不一致。");
        var previous=LoadAndVerifyRecoveryHostPath(journal.PreviousExecutablePath);var candidate=LoadAndVerifyRecoveryHostPath(journal.CandidateExecutablePath);ValidateRecoveryHostJournalBinding(journal,previous,candidate,expectLkg:true);
        StopRecoveryServiceAndWait();TryDelete(DatabaseGuardianRuntimePaths.RecoveryStatusPath);TryDelete(DatabaseGuardianRuntimePaths.RecoveryStatusAuthenticationPath);
        RewriteAndLockRecoveryServiceConfiguration(previous);
        var rollbackStarted=DateTimeOffset.UtcNow;StartLockedRecoveryService(previous);WaitForIndependentRecoveryHeartbeat(rollbackStarted,TimeSpan.FromSeconds(35),previous,2);ApplyLockedRuntimeSecurityAndVerify();VerifyRecoveryServiceConfigurationAndFailurePolicy(previous);
        // The generation pointer is restored only after the previous host has proven itself with
        // two heartbeats. The journal is deleted last, so a failure at any earlier step leaves it
        // for another attempt.
        RestorePreviousGenerationPointerFromJournal(journal,previous);
        TryDelete(DatabaseGuardianRuntimePaths.RecoveryHostUpgradeJournalPath);
    }

    /// <summary>
    /// A missing journal makes this a no-op. The service must already point exactly at the
    /// candidate's path and hash, and the candidate pointer must be committed. Only then are
    /// generations cleaned up and the journal deleted.
    /// </summary>
    internal static void FinalizeRecoveryHostUpgrade(string transactionId)
    {
        EnsureCurrentProcessIsLocalSystem();
        if(!File.Exists(DatabaseGuardianRuntimePaths.RecoveryHostUpgradeJournalPath))return;
        var journal=ReadRecoveryHostUpgradeJournal(expectLkg:true);
        if(!string.Equals(journal.TransactionId,transactionId,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("恢复宿主提交事务与 HMAC 日志不一致。");
        var previous=LoadAndVerifyRecoveryHostPath(journal.PreviousExecutablePath);var candidate=LoadAndVerifyRecoveryHostPath(journal.CandidateExecutablePath);ValidateRecoveryHostJournalBinding(journal,previous,candidate,expectLkg:true);
        var current=LoadAndVerifyRecoveryHost();if(!string.Equals(current.ExecutablePath,candidate.ExecutablePath,StringComparison.OrdinalIgnoreCase)||!string.Equals(current.Hash,candidate.Hash,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("恢复宿主提交时 SCM 尚未精确指向已验证候选代。");
        EnsureJournalCandidatePointerCommitted(journal,candidate);
        VerifyRecoveryServiceConfigurationAndFailurePolicy(candidate);CleanupUnretainedRecoveryHostGenerations(candidate,previous);TryDelete(DatabaseGuardianRuntimePaths.RecoveryHostUpgradeJournalPath);
    }
}
