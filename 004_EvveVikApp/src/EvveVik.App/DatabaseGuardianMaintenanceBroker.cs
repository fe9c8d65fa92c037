using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace EvveVik.App;

/// <summary>
/// LocalSystem 维护代理管道（仅管理员可连）。一行 JSON 更新请求 → 启动 SYSTEM 维护 helper，
/// 回复 STARTED|base64(result.json 路径) 后放行；COMMIT|{…} → 首次安装的防停止锁定提交，回复 LOCKED。
/// </summary>
internal sealed class DatabaseGuardianMaintenanceBroker
{
    internal const string PipeName = "LanletoSolnetixDatabaseGuardian.Maintenance.v1";
    private const int MaximumRequestCharacters = 1024 * 1024;
    private static readonly JsonSerializerOptions PipeJsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly DatabaseGuardianPauseCoordinator _pauseCoordinator;
    private readonly Action _onSecurityCommitted;
    private readonly SemaphoreSlim _oneRequestAtATime = new(1, 1);

    public DatabaseGuardianMaintenanceBroker(DatabaseGuardianPauseCoordinator pauseCoordinator, Action onSecurityCommitted)
    {
        _pauseCoordinator = pauseCoordinator;
        _onSecurityCommitted = onSecurityCommitted;
    }

    public Task RunAsync(CancellationToken cancellationToken) =>
        DatabaseGuardianPauseCoordinator.RunPipeServerAsync(CreatePipe, HandleClientAsync, "维护代理管道异常：", cancellationToken);

    private static NamedPipeServerStream CreatePipe()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(
            PipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 16384, 16384, security);
    }

    private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken serviceToken)
    {
        var encoding = new UTF8Encoding(false);
        try
        {
            using var reader = new StreamReader(pipe, encoding, false, 16384, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, encoding, 16384, leaveOpen: true) { AutoFlush = true };
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(serviceToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            var line = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false);
            var clientProcessId = DatabaseGuardianPipeNative.GetClientProcessId(pipe);
            string response;
            if (!await _oneRequestAtATime.WaitAsync(TimeSpan.FromSeconds(5), serviceToken).ConfigureAwait(false))
            {
                response = "ERROR|另一个维护请求正在处理";
            }
            else
            {
                try
                {
                    response = string.IsNullOrWhiteSpace(line) || line.Length > MaximumRequestCharacters || clientProcessId <= 0
                        ? "ERROR|维护请求为空或过大"
                        : line.StartsWith("COMMIT|", StringComparison.Ordinal)
                            ? CommitSecurity(line[7..], clientProcessId)
                            : await LaunchMaintenanceAsync(line, clientProcessId, writer).ConfigureAwait(false);
                }
                finally
                {
                    _oneRequestAtATime.Release();
                }
            }

            if (response.Length > 0)
            {
                await writer.WriteLineAsync(response).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        catch (Exception exception)
        {
            DatabaseGuardianLog.Write("维护代理连接异常：" + exception.Message);
        }
        finally
        {
            pipe.Dispose();
        }
    }

    private string CommitSecurity(string json, int clientProcessId)
    {
        try
        {
            var request = JsonSerializer.Deserialize<DatabaseGuardianSecurityCommitRequest>(json, PipeJsonOptions)
                ?? throw new InvalidDataException("锁定提交请求为空。");
            DatabaseGuardianManager.CommitInitialSecurityLock(request, clientProcessId);
            _onSecurityCommitted();
            DatabaseGuardianLog.Write("LocalSystem 已提交守护服务防停止锁定与首个签名 LKG。");
            return "LOCKED";
        }
        catch (Exception exception)
        {
            DatabaseGuardianLog.Write("防停止锁定提交失败：" + exception);
            return "ERROR|" + OneLine(exception.Message);
        }
    }

    private async Task<string> LaunchMaintenanceAsync(string json, int clientProcessId, StreamWriter writer)
    {
        DatabaseGuardianMaintenanceLaunch? launch = null;
        try
        {
            var request = JsonSerializer.Deserialize<DatabaseGuardianMaintenanceBrokerRequest>(json, PipeJsonOptions)
                ?? throw new InvalidDataException("维护请求为空。");
            var configuration = request.Configuration ?? throw new InvalidDataException("维护请求缺少配置。");
            var permanentDisableAuthorized =
                (configuration.PermanentDisableAuthorizationProcessId != 0 ||
                 !string.IsNullOrWhiteSpace(configuration.PermanentDisableAuthorizationNonce)) &&
                _pauseCoordinator.TryConsumePermanentDisableAuthorization(
                    configuration.PermanentDisableAuthorizationProcessId,
                    configuration.PermanentDisableAuthorizationNonce);
            launch = DatabaseGuardianManager.PrepareAndLaunchSystemMaintenance(request, clientProcessId, permanentDisableAuthorized);
            await writer.WriteLineAsync(
                "STARTED|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(launch.ResultPath))).ConfigureAwait(false);
            DatabaseGuardianManager.ReleaseSystemMaintenance(launch);
            DatabaseGuardianLog.Write($"已为管理员进程 PID {clientProcessId} 放行 SYSTEM 维护事务（helper PID {launch.HelperProcessId}）。");
            return string.Empty;
        }
        catch (Exception exception)
        {
            if (launch is not null)
            {
                DatabaseGuardianManager.CancelSystemMaintenance(launch);
            }

            DatabaseGuardianLog.Write("SYSTEM 维护请求被拒绝：" + exception.Message);
            return launch is null ? "ERROR|" + OneLine(exception.Message) : string.Empty;
        }
    }

    private static string OneLine(string text) => text.Replace('\r', ' ').Replace('\n', ' ');
}
