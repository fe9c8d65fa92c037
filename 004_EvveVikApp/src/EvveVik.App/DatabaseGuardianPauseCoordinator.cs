using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using EvveVik.Application.DatabaseGuardian;

namespace EvveVik.App;

/// <summary>
/// 守护服务端的临时关闭管道。只有当前配置绑定的工具箱程序（按 Windows 返回的真实映像路径和 SHA-256）
/// 可以请求临时关闭；暂停绑定到发起时的交互会话快照，最长 30 分钟，心跳（PING）中断、会话变化、
/// 授权程序变化或收到 RESUME 时立即恢复保护。暂停期间可签发一次性永久关闭授权码。
/// </summary>
internal sealed class DatabaseGuardianPauseCoordinator
{
    internal const string PipeName = "LanletoSolnetixDatabaseGuardian.Pause.v1";
    private static readonly TimeSpan MaximumPause = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan ClientSilenceLimit = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan AuthorizationLifetime = TimeSpan.FromMinutes(5);

    private readonly Action _onStateChanged;
    private readonly Func<CancellationToken, Task> _waitForControlGuardQuiescence;
    private readonly object _gate = new();
    private string? _authorizedPath;
    private string? _authorizedSha256;
    private bool _paused;
    private CancellationTokenSource? _activeSession;
    private (int ProcessId, string Nonce, DateTimeOffset ExpiresAtUtc)? _permanentDisableAuthorization;

    public DatabaseGuardianPauseCoordinator(Action onStateChanged, Func<CancellationToken, Task> waitForControlGuardQuiescence)
    {
        _onStateChanged = onStateChanged;
        _waitForControlGuardQuiescence = waitForControlGuardQuiescence;
    }

    public bool IsPaused
    {
        get
        {
            lock (_gate)
            {
                return _paused;
            }
        }
    }

    /// <summary>设置当前允许请求临时关闭的工具箱程序；路径或摘要变化会立即结束进行中的暂停。</summary>
    public void SetAuthorizedExecutablePath(string? path, string? sha256 = null)
    {
        lock (_gate)
        {
            var changed = !string.Equals(_authorizedPath, path, StringComparison.OrdinalIgnoreCase) ||
                          !string.Equals(_authorizedSha256, sha256, StringComparison.OrdinalIgnoreCase);
            _authorizedPath = string.IsNullOrWhiteSpace(path) ? null : path;
            _authorizedSha256 = string.IsNullOrWhiteSpace(path) ? null : sha256;
            if (changed)
            {
                _activeSession?.Cancel();
            }
        }
    }

    /// <summary>核验并作废维护代理收到的一次性永久关闭授权码。</summary>
    public bool TryConsumePermanentDisableAuthorization(int processId, string? nonce)
    {
        lock (_gate)
        {
            var authorization = _permanentDisableAuthorization;
            _permanentDisableAuthorization = null;
            return _paused &&
                   authorization is { } value &&
                   value.ProcessId == processId &&
                   value.ExpiresAtUtc > DateTimeOffset.UtcNow &&
                   nonce is { Length: 64 } &&
                   CryptographicOperations.FixedTimeEquals(
                       Encoding.ASCII.GetBytes(value.Nonce),
                       Encoding.ASCII.GetBytes(nonce.ToUpperInvariant()));
        }
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        await RunPipeServerAsync(CreatePipe, HandleClientAsync, "临时关闭管道异常：", cancellationToken).ConfigureAwait(false);

        EndPause(null);
    }

    /// <summary>命名管道服务端循环：每个连接交给 <paramref name="handleClient"/> 在后台处理；出错记日志，稍候再听。</summary>
    internal static async Task RunPipeServerAsync(
        Func<NamedPipeServerStream> createPipe,
        Func<NamedPipeServerStream, CancellationToken, Task> handleClient,
        string errorPrefix,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = createPipe();
                await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                var connected = pipe;
                pipe = null;
                _ = Task.Run(() => handleClient(connected, cancellationToken), CancellationToken.None);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                DatabaseGuardianLog.Write(errorPrefix + exception.Message);
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                pipe?.Dispose();
            }
        }
    }

    private static NamedPipeServerStream CreatePipe()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(
            PipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
    }

    private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken serviceToken)
    {
        CancellationTokenSource? session = null;
        var encoding = new UTF8Encoding(false);
        try
        {
            using var reader = new StreamReader(pipe, encoding, false, 1024, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, encoding, 1024, leaveOpen: true) { AutoFlush = true };
            using var firstLine = CancellationTokenSource.CreateLinkedTokenSource(serviceToken);
            firstLine.CancelAfter(TimeSpan.FromSeconds(10));
            var request = await reader.ReadLineAsync(firstLine.Token).ConfigureAwait(false);
            if (!string.Equals(request, "PAUSE", StringComparison.Ordinal))
            {
                await writer.WriteLineAsync("ERROR|不支持的请求").ConfigureAwait(false);
                return;
            }

            var clientProcessId = DatabaseGuardianPipeNative.GetClientProcessId(pipe);
            var lease = AuthorizeClient(clientProcessId, out var clientPath, out var refusal);
            if (lease is null)
            {
                await writer.WriteLineAsync("ERROR|" + refusal).ConfigureAwait(false);
                return;
            }

            lock (_gate)
            {
                if (_activeSession is not null)
                {
                    refusal = "已有另一个临时关闭连接";
                }
                else
                {
                    session = CancellationTokenSource.CreateLinkedTokenSource(serviceToken);
                    session.CancelAfter(MaximumPause);
                    _activeSession = session;
                    _paused = true;
                }
            }

            if (session is null)
            {
                await writer.WriteLineAsync("ERROR|" + refusal).ConfigureAwait(false);
                return;
            }

            DatabaseGuardianLog.Write($"工具箱（PID {clientProcessId}，{clientPath}）已临时关闭数据库守护。");
            _onStateChanged();
            await _waitForControlGuardQuiescence(session.Token).ConfigureAwait(false);
            await writer.WriteLineAsync("PAUSED").ConfigureAwait(false);

            while (!session.IsCancellationRequested)
            {
                using var silence = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
                silence.CancelAfter(ClientSilenceLimit);
                var line = await reader.ReadLineAsync(silence.Token).ConfigureAwait(false);
                if (line is null || string.Equals(line, "RESUME", StringComparison.Ordinal))
                {
                    break;
                }

                if (string.Equals(line, "PING", StringComparison.Ordinal))
                {
                    var decision = DatabaseGuardianInteractiveSessionPolicy.ValidateLease(lease, DatabaseGuardianPipeNative.GetInteractiveSessions());
                    if (!decision.AllowPause || !IsClientStillAuthorized(clientProcessId, clientPath))
                    {
                        await writer.WriteLineAsync("ERROR|" + (decision.AllowPause ? "工具箱身份已变化" : decision.Reason)).ConfigureAwait(false);
                        break;
                    }

                    await writer.WriteLineAsync("PONG").ConfigureAwait(false);
                }
                else if (string.Equals(line, "AUTHORIZE_PERMANENT_DISABLE", StringComparison.Ordinal))
                {
                    var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                    lock (_gate)
                    {
                        _permanentDisableAuthorization = (clientProcessId, nonce, DateTimeOffset.UtcNow + AuthorizationLifetime);
                    }

                    await writer.WriteLineAsync("AUTHORIZED|" + nonce).ConfigureAwait(false);
                }
                else
                {
                    await writer.WriteLineAsync("ERROR|不支持的请求").ConfigureAwait(false);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException or UnauthorizedAccessException)
        {
        }
        catch (Exception exception)
        {
            DatabaseGuardianLog.Write("临时关闭连接异常：" + exception.Message);
        }
        finally
        {
            if (session is not null)
            {
                EndPause(session);
                session.Dispose();
            }

            pipe.Dispose();
        }
    }

    private DatabaseGuardianInteractiveSessionLease? AuthorizeClient(int processId, out string clientPath, out string refusal)
    {
        clientPath = string.Empty;
        refusal = string.Empty;
        string? expectedPath;
        string? expectedSha256;
        lock (_gate)
        {
            expectedPath = _authorizedPath;
            expectedSha256 = _authorizedSha256;
        }

        if (expectedPath is null || expectedSha256 is null)
        {
            refusal = "守护当前没有可授权的工具箱程序";
            return null;
        }

        if (processId <= 0 ||
            !DatabaseGuardianManager.TryGetProcessImagePath((uint)processId, out clientPath) ||
            !string.Equals(Path.GetFullPath(clientPath), Path.GetFullPath(expectedPath), StringComparison.OrdinalIgnoreCase) ||
            !DatabaseGuardianPauseAuthorizationPolicy.IsAuthorizedExecutableImage(expectedSha256, clientPath))
        {
            refusal = "请求方不是守护配置绑定的工具箱程序";
            return null;
        }

        var decision = DatabaseGuardianInteractiveSessionPolicy.TryCreateLease(
            DatabaseGuardianPipeNative.GetInteractiveSessions(),
            DatabaseGuardianPipeNative.GetProcessSessionId(processId),
            out var lease);
        if (!decision.AllowPause)
        {
            refusal = decision.Reason;
        }

        return lease;
    }

    private bool IsClientStillAuthorized(int processId, string clientPath)
    {
        string? expectedPath;
        lock (_gate)
        {
            expectedPath = _authorizedPath;
        }

        return expectedPath is not null &&
               string.Equals(Path.GetFullPath(expectedPath), Path.GetFullPath(clientPath), StringComparison.OrdinalIgnoreCase) &&
               DatabaseGuardianManager.TryGetProcessImagePath((uint)processId, out var current) &&
               string.Equals(current, clientPath, StringComparison.OrdinalIgnoreCase);
    }

    private void EndPause(CancellationTokenSource? session)
    {
        bool changed;
        lock (_gate)
        {
            if (session is not null && !ReferenceEquals(_activeSession, session))
            {
                return;
            }

            _activeSession?.Cancel();
            _activeSession = null;
            changed = _paused;
            _paused = false;
            _permanentDisableAuthorization = null;
        }

        if (changed)
        {
            DatabaseGuardianLog.Write("临时关闭已结束，数据库守护恢复保护。");
            _onStateChanged();
        }
    }
}

/// <summary>命名管道客户端身份与 WTS 交互会话查询。</summary>
internal static class DatabaseGuardianPipeNative
{
    private const int WtsSessionInfoEx = 25;

    [StructLayout(LayoutKind.Sequential)]
    private struct WtsSessionInfo
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    public static int GetClientProcessId(PipeStream pipe) =>
        GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var processId) ? checked((int)processId) : 0;

    public static int GetProcessSessionId(int processId) =>
        processId > 0 && ProcessIdToSessionId((uint)processId, out var sessionId) ? checked((int)sessionId) : -1;

    /// <summary>枚举全部交互会话（不含服务会话 0 和监听会话）及其登录用户、连接与锁定状态。</summary>
    public static IReadOnlyList<DatabaseGuardianInteractiveSession>? GetInteractiveSessions()
    {
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var buffer, out var count))
        {
            return null;
        }

        try
        {
            var result = new List<DatabaseGuardianInteractiveSession>();
            var size = Marshal.SizeOf<WtsSessionInfo>();
            var os = Environment.OSVersion.Version;
            for (var index = 0; index < count; index++)
            {
                var info = Marshal.PtrToStructure<WtsSessionInfo>(buffer + index * size);
                var state = (DatabaseGuardianInteractiveSessionState)info.State;
                if (info.SessionId <= 0 || state == DatabaseGuardianInteractiveSessionState.Listen)
                {
                    continue;
                }

                if (!WTSQuerySessionInformation(IntPtr.Zero, info.SessionId, WtsSessionInfoEx, out var ex, out _))
                {
                    return null;
                }

                try
                {
                    // WTSINFOEXW：Level(4) + 对齐(4，LEVEL1 含 LARGE_INTEGER 按 8 字节对齐) + SessionId(4) + SessionState(4) + SessionFlags(4) + WinStationName[33] + UserName[21] + DomainName[18]
                    var flags = Marshal.ReadInt32(ex, 16);
                    var user = Marshal.PtrToStringUni(ex + 20 + 33 * 2) ?? string.Empty;
                    var domain = Marshal.PtrToStringUni(ex + 20 + 33 * 2 + 21 * 2) ?? string.Empty;
                    var lockState = DatabaseGuardianInteractiveSessionPolicy.InterpretSessionLockState(flags, os.Major, os.Minor);
                    if (lockState == DatabaseGuardianInteractiveSessionLockState.Unknown &&
                        state is not (DatabaseGuardianInteractiveSessionState.Active or DatabaseGuardianInteractiveSessionState.Connected
                            or DatabaseGuardianInteractiveSessionState.ConnectQuery or DatabaseGuardianInteractiveSessionState.Shadow))
                    {
                        // 不可操作的会话没有可用的锁定标志，按已锁定看待。
                        lockState = DatabaseGuardianInteractiveSessionLockState.Locked;
                    }

                    result.Add(new DatabaseGuardianInteractiveSession(
                        info.SessionId,
                        state,
                        string.IsNullOrEmpty(domain) ? user : domain + "\\" + user,
                        lockState));
                }
                finally
                {
                    WTSFreeMemory(ex);
                }
            }

            return result;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }
}
