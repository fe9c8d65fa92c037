/*
 * Holds one authenticated named-pipe session to a guardian service while protection is paused, and
 * reports pause-state changes through an event. The shared fields are guarded by the Gate lock.
 * Each session also has its own IoGate semaphore, so the heartbeat's PING/PONG, the
 * permanent-disable request and RESUME never overlap on the pipe. A heartbeat loop pings every
 * four seconds and ends the session on a bad reply, an error or the 30-minute session expiry.
 * ResumeProtection detaches the session before sending RESUME on a best-effort basis. Two records
 * carry recovery-state and generation-manifest data.
 */
using System.IO;
using System.IO.Pipes;
using System.Media;
using System.Runtime;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using ExcelDataReader;
using EvveVik.Application;
using EvveVik.Infrastructure;
using QRCoder;

namespace EvveVik.App;

internal static partial class DatabaseGuardianPauseClient
{
    /// <summary>
    /// Guards _session, _isPaused, _operationId and _connectingCancellation. PauseChanged is raised
    /// while this lock is held, so handlers run inside it.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly SemaphoreSlim PauseOperationGate = new(1, 1);
    private static ClientSession? _session;
    private static CancellationTokenSource? _connectingCancellation;
    private static long _operationId;
    private static bool _isPaused;

    public static event Action<bool>? PauseChanged;

    public static bool IsPaused
    {
        get
        {
            lock (Gate)
            {
                return _isPaused;
            }
        }
    }

    /// <summary>
    /// Fire-and-forget wrapper around PauseProtectionAsync. Only faults are logged, on the default
    /// scheduler. With OnlyOnFaulted, a successful or cancelled task just cancels the continuation.
    /// </summary>
    public static void PauseProtection()
    {
        PauseProtectionAsync().ContinueWith(task =>
        {
            DatabaseGuardianLog.Write("数据库守护临时关闭失败：" + task.Exception?.GetBaseException().Message);
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    /// <summary>
    /// 在已认证的暂停连接上向守护服务请求永久关闭授权，返回64位十六进制授权码。
    /// </summary>
    public static async Task<string> RequestPermanentDisableAuthorizationAsync()
    {
        ClientSession session;
        // This first check under Gate fails fast when there is no session or the pause has already
        // ended.
        lock (Gate)
        {
            session = _session ?? throw new InvalidOperationException("数据库守护尚未建立已认证的临时关闭连接。");
            if (!_isPaused)
            {
                throw new InvalidOperationException("数据库守护暂停连接已经失效。");
            }
        }

        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(8));
        // This wait happens before the try block. If it times out, it surfaces as
        // OperationCanceledException rather than TimeoutException, and nothing is released.
        await session.IoGate.WaitAsync(timeout.Token).ConfigureAwait(false);
        try
        {
            // 发送前再次验证：只有在仍是当前会话且仍处于暂停状态时，才允许取得永久关闭授权。
            lock (Gate)
            {
                // The session may have been replaced or ended while this call waited for IoGate.
                if (!ReferenceEquals(_session, session) || !_isPaused)
                {
                    throw new InvalidOperationException("数据库守护暂停连接已经变化。");
                }
            }
            await session.Writer.WriteLineAsync("AUTHORIZE_PERMANENT_DISABLE").ConfigureAwait(false);
            await session.Writer.FlushAsync(timeout.Token).ConfigureAwait(false);
            string? response = await session.Reader.ReadLineAsync(timeout.Token).ConfigureAwait(false);
            const string prefix = "AUTHORIZED|";
            // The reply must be exactly "AUTHORIZED|" plus 64 characters, which is 11 + 64 = 75
            // characters in total. A null reply at end of stream, a blank reply or any other
            // length is rejected, and the reply text goes into the error message.
            if (string.IsNullOrWhiteSpace(response) ||
                !response.StartsWith(prefix, StringComparison.Ordinal) ||
                response.Length != prefix.Length + 64)
            {
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(response) ? "守护服务没有签发永久关闭授权。" : "守护服务拒绝永久关闭授权：" + response);
            }

            // Uri.IsHexDigit accepts both cases, so uppercasing first makes the returned code
            // uppercase hex.
            string authorization = response[prefix.Length..].ToUpperInvariant();
            if (authorization.Any(character => !Uri.IsHexDigit(character)))
            {
                throw new InvalidDataException("守护服务返回的永久关闭授权格式不正确。");
            }
            return authorization;
        }
        catch (OperationCanceledException exception)
        {
            // This covers a cancellation by the 8-second timeout during the flush or the read.
            throw new TimeoutException("等待守护服务签发永久关闭授权超时。", exception);
        }
        finally
        {
            session.IoGate.Release();
        }
    }

    /// <summary>
    /// Shared state is cleared under Gate first, so IsPaused reads false and listeners are notified
    /// before any pipe I/O is attempted.
    /// </summary>
    public static void ResumeProtection()
    {
        ClientSession? session;
        lock (Gate)
        {
            _operationId++;
            // Stops any connection attempt still in progress, so it cannot install a new session
            // after this resume.
            _connectingCancellation?.Cancel();
            _connectingCancellation = null;
            session = _session;
            _session = null;
            bool wasPaused = _isPaused;
            _isPaused = false;
            if (wasPaused)
            {
                RaisePauseChangedNoThrow(false);
            }
        }

        if (session is not null)
        {
            bool sentResume = false;
            try
            {
                // 最多等待150毫秒取得IO锁，避免恢复路径被心跳长时间阻塞。
                sentResume = session.IoGate.Wait(150);
                if (sentResume && session.Pipe.IsConnected)
                {
                    session.Writer.WriteLine("RESUME");
                    session.Writer.Flush();
                }
            }
            catch
            {
                // 恢复指令发送失败时直接释放会话。
            }
            finally
            {
                // Release happens only when Wait succeeded. Releasing an unacquired semaphore with
                // a maximum count of 1 would throw SemaphoreFullException.
                if (sentResume)
                {
                    session.IoGate.Release();
                }
                // Disposing cancels the session token, which stops the heartbeat. The heartbeat's
                // later EndSession finds _session already cleared, and its second Dispose returns
                // immediately.
                session.Dispose();
            }
        }
    }


    /// <summary>
    /// Each tick takes IoGate, sends PING and expects PONG, case-insensitively, within 6 seconds
    /// via a token linked to the session's. Failures other than cancellation are logged, and
    /// EndSession runs in every case.
    /// </summary>
    private static async Task RunHeartbeatAsync(ClientSession session)
    {
        try
        {
            using PeriodicTimer timer = new(TimeSpan.FromSeconds(4));
            // Cancelling the session token, whether through Dispose or the 30-minute expiry set in
            // ClientSession, throws OperationCanceledException here and leaves the loop quietly.
            while (await timer.WaitForNextTickAsync(session.Cancellation.Token).ConfigureAwait(false))
            {
                await session.IoGate.WaitAsync(session.Cancellation.Token).ConfigureAwait(false);
                try
                {
                    await session.Writer.WriteLineAsync("PING").ConfigureAwait(false);
                    await session.Writer.FlushAsync(session.Cancellation.Token).ConfigureAwait(false);
                    using CancellationTokenSource replyTimeout = CancellationTokenSource.CreateLinkedTokenSource(session.Cancellation.Token);
                    replyTimeout.CancelAfter(TimeSpan.FromSeconds(6));
                    string? reply = await session.Reader.ReadLineAsync(replyTimeout.Token).ConfigureAwait(false);
                    // A null reply, meaning the pipe was closed, also fails this check.
                    if (!string.Equals(reply, "PONG", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException(string.IsNullOrWhiteSpace(reply) ? "守护服务已断开控制连接。" : "守护服务返回：" + reply);
                    }

                }
                finally
                {
                    session.IoGate.Release();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // 会话到期或被释放时取消心跳。
        }
        catch (Exception exception)
        {
            DatabaseGuardianLog.Write("数据库守护临时关闭连接结束：" + exception.Message);
        }
        finally
        {
            EndSession(session);
        }
    }

    /// <summary>
    /// Shared state is cleared only if this session is still the current one, so an older session
    /// ending cannot clear the paused flag of a newer one. The session is disposed either way.
    /// </summary>
    private static void EndSession(ClientSession session)
    {
        lock (Gate)
        {
            if (ReferenceEquals(_session, session))
            {
                _session = null;
                bool wasPaused = _isPaused;
                _isPaused = false;
                if (wasPaused)
                {
                    RaisePauseChangedNoThrow(false);
                }
            }
        }
        session.Dispose();
    }

    /// <summary>
    /// Handler exceptions are logged and not rethrown, so callers holding Gate finish their state
    /// change.
    /// </summary>
    private static void RaisePauseChangedNoThrow(bool paused)
    {
        try
        {
            PauseChanged?.Invoke(paused);
        }
        catch (Exception exception)
        {
            DatabaseGuardianLog.Write("数据库守护暂停状态通知失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Owns the pipe, reader and writer, plus a token that cancels itself after 30 minutes. IoGate
    /// keeps each request and its reply together.
    /// </summary>
    private sealed class ClientSession : IDisposable
    {
        private int _disposed;

        public ClientSession(NamedPipeClientStream pipe, StreamReader reader, StreamWriter writer)
        {
            Pipe = pipe;
            Reader = reader;
            Writer = writer;
            Cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        }

        public NamedPipeClientStream Pipe { get; }
        public StreamReader Reader { get; }
        public StreamWriter Writer { get; }
        public CancellationTokenSource Cancellation { get; }
        public SemaphoreSlim IoGate { get; } = new(1, 1);

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first caller proceed when the heartbeat and
            // resume paths dispose concurrently.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            try
            {
                // Cancelling first ends pending awaits on the token before the pipe and streams
                // are closed.
                Cancellation.Cancel();
            }
            catch
            {
                // 忽略异常，继续释放其余资源。
            }

            try
            {
                Pipe.Dispose();
            }
            catch
            {
                // 忽略异常，继续释放其余资源。
            }

            try
            {
                Writer.Dispose();
            }
            catch
            {
                // 忽略异常，继续释放其余资源。
            }

            try
            {
                Reader.Dispose();
            }
            catch
            {
                // 忽略异常，继续释放其余资源。
            }

            Cancellation.Dispose();
        }
    }
}

/// <summary>
/// Positional record for recovery state: a generation id, plus hashes and release sequences for the
/// recovery host and for the known-good executable and configuration. The authentication hash and
/// authorization envelopes may be null.
/// </summary>
internal sealed record DatabaseGuardianRecoveryState(
    int SchemaVersion,
    string GenerationId,
    DateTimeOffset UpdatedAtUtc,
    string RecoveryHostExecutableSha256,
    long RecoveryHostReleaseSequence,
    string? RecoveryHostReleaseAuthorizationEnvelope,
    string KnownGoodExecutableSha256,
    string KnownGoodConfigurationSha256,
    string? KnownGoodConfigurationAuthenticationSha256,
    long KnownGoodReleaseSequence,
    string? KnownGoodReleaseAuthorizationEnvelope);

/// <summary>
/// Positional record describing one recovery generation's executable and configuration hashes and
/// release sequence. Its authentication hash and authorization envelope may be null.
/// </summary>
internal sealed record DatabaseGuardianRecoveryGenerationManifest(
    int SchemaVersion,
    string GenerationId,
    DateTimeOffset CreatedAtUtc,
    string ExecutableSha256,
    string ConfigurationSha256,
    string? ConfigurationAuthenticationSha256,
    long ReleaseSequence,
    string? ReleaseAuthorizationEnvelope);
