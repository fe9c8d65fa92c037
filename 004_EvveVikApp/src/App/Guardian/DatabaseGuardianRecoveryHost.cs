/*
 * Hosts a Windows service whose single background worker repeats a database guardian check every
 * three seconds until the host stops. Each pass reads the security lock state once. It then either
 * runs recovery from a known-good state or validates the initial security bootstrap without
 * changing anything. When the lock is set but the security commit is incomplete, it reapplies full
 * security. Each pass ends by recording a status tagged with the worker's instance id and process
 * start time. A failing pass is logged and recorded as a failure status, and the loop continues.
 */
using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using EvveVik.Application.DatabaseGuardian;

namespace EvveVik.App;

internal static class DatabaseGuardianRecoveryHost
{
    public static async Task RunServiceAsync()
    {
        // The content root is the executable's base directory, so relative paths resolve beside
        // the binary rather than under the service's working directory.
        var builder = Host.CreateDefaultBuilder();
        builder.UseContentRoot(AppContext.BaseDirectory);
        builder.UseWindowsService(options =>
        {
            options.ServiceName = "LanletoSolnetixDatabaseGuardianRecovery";
        });
        builder.ConfigureLogging(logging =>
        {
            // Default logging providers are removed; the worker writes its own entries through
            // DatabaseGuardianLog.
            logging.ClearProviders();
        });
        builder.ConfigureServices(services =>
        {
            services.AddHostedService<DatabaseGuardianRecoveryWorker>();
        });
        var host = builder.Build();
        try
        {
            await host.RunAsync().ConfigureAwait(false);
        }
        finally
        {
            // Disposal sits in finally, so it runs even when RunAsync throws.
            host.Dispose();
        }
    }
}

internal sealed class DatabaseGuardianRecoveryWorker : BackgroundService
{
    /// <summary>
    /// A new id is made per worker instance, so status entries from a restarted worker differ from
    /// earlier ones.
    /// </summary>
    private readonly string _workerInstanceId = Guid.NewGuid().ToString("N");
    private readonly DateTimeOffset _workerStartedAtUtc = GetCurrentProcessStartedAtUtc();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        DatabaseGuardianLog.Write("独立数据库守护恢复服务已启动。");
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The lock state is read once per pass and reused both to choose recovery or
                // validation and to gate the reapply step, so both decisions see the same value.
                var lockedAttribute = DatabaseGuardianManager.IsLockedServiceSecurity();
                var result = DatabaseGuardianRecoveryBootstrapPolicy.ShouldRunRecovery(
                    lockedAttribute)
                    ? DatabaseGuardianManager
                        .RecoverFromKnownGoodIfRequired()
                    : DatabaseGuardianManager
                        .ValidateInitialSecurityBootstrapWithoutMutation();
                // Reapplying happens only when all four conditions hold; a result equal to the
                // in-progress maintenance string skips it.
                if (!string.Equals(
                    result,
                    "SYSTEM 维护事务进行中",
                    StringComparison.Ordinal) &&
                    lockedAttribute &&
                    DatabaseGuardianManager
                        .IsRecoveryServiceFullyLocked() &&
                    !DatabaseGuardianManager
                        .IsCompleteSecurityCommit())
                {
                    DatabaseGuardianManager
                        .ReapplyCompleteSecurityAndVerify();
                }
                // The healthy status is written only after the reapply step; if that step throws,
                // the catch records the failure instead.
                DatabaseGuardianManager.WriteRecoveryStatus(
                    _workerInstanceId,
                    _workerStartedAtUtc,
                    "恢复通道正常",
                    result);
            }
            catch (Exception exception)
            {
                DatabaseGuardianManager.WriteRecoveryStatus(
                    _workerInstanceId,
                    _workerStartedAtUtc,
                    "恢复通道异常",
                    exception.Message);
                DatabaseGuardianLog.Write(
                    "独立数据库守护恢复检查失败：" +
                    exception);
            }

            try
            {
                // Cancellation during the delay is swallowed only when the stopping token caused
                // it; the loop condition then ends the worker.
                await Task.Delay(
                    TimeSpan.FromSeconds(3),
                    stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
                when (stoppingToken.IsCancellationRequested)
            {
            }
        }
    }

    private static DateTimeOffset GetCurrentProcessStartedAtUtc()
    {
        using var process = Process.GetCurrentProcess();
        // The process start time is converted to UTC with a zero offset before being stored.
        return new DateTimeOffset(
            process.StartTime.ToUniversalTime(),
            TimeSpan.Zero);
    }
}

internal sealed record DatabaseGuardianMaintenanceLease(
    int SchemaVersion,
    string TransactionId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    int OwnerProcessId,
    DateTimeOffset OwnerProcessStartedAtUtc,
    string OwnerExecutablePath,
    string OwnerExecutableSha256,
    int MonitorProcessId,
    DateTimeOffset MonitorProcessStartedAtUtc,
    string MonitorExecutablePath,
    string MonitorExecutableSha256);

internal sealed record DatabaseGuardianRecoveryStatus(
    int SchemaVersion,
    string WorkerInstanceId,
    int WorkerProcessId,
    DateTimeOffset WorkerStartedAtUtc,
    string HostGenerationId,
    string HostExecutableSha256,
    long HostReleaseSequence,
    DateTimeOffset UpdatedAtUtc,
    string State,
    string LastError);
