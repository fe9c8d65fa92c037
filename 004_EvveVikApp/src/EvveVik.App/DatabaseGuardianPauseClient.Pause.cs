using System.IO.Pipes;
using System.Text;

namespace EvveVik.App;

/// <summary>工具箱端：经临时关闭管道请求守护服务暂停保护，并以 PING 心跳维持。</summary>
internal static partial class DatabaseGuardianPauseClient
{
    public static async Task PauseProtectionAsync()
    {
        await PauseOperationGate.WaitAsync().ConfigureAwait(false);
        CancellationTokenSource connecting;
        long operationId;
        try
        {
            lock (Gate)
            {
                if (_session is not null && _isPaused)
                {
                    return;
                }

                _connectingCancellation?.Cancel();
                connecting = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                _connectingCancellation = connecting;
                operationId = ++_operationId;
            }

            var pipe = new NamedPipeClientStream(".", DatabaseGuardianPauseCoordinator.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            StreamReader? reader = null;
            StreamWriter? writer = null;
            try
            {
                await pipe.ConnectAsync(connecting.Token).ConfigureAwait(false);
                var encoding = new UTF8Encoding(false);
                reader = new StreamReader(pipe, encoding, false, 1024, leaveOpen: true);
                writer = new StreamWriter(pipe, encoding, 1024, leaveOpen: true);
                await writer.WriteLineAsync("PAUSE").ConfigureAwait(false);
                await writer.FlushAsync(connecting.Token).ConfigureAwait(false);
                var reply = await reader.ReadLineAsync(connecting.Token).ConfigureAwait(false);
                if (!string.Equals(reply, "PAUSED", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        string.IsNullOrWhiteSpace(reply)
                            ? "守护服务没有确认临时关闭。"
                            : "守护服务拒绝临时关闭：" + (reply.StartsWith("ERROR|", StringComparison.Ordinal) ? reply[6..] : reply));
                }
            }
            catch (OperationCanceledException exception)
            {
                pipe.Dispose();
                throw new TimeoutException("连接数据库守护服务超时或已取消，未临时关闭保护。", exception);
            }
            catch
            {
                pipe.Dispose();
                throw;
            }

            var session = new ClientSession(pipe, reader, writer);
            lock (Gate)
            {
                if (operationId != _operationId || !ReferenceEquals(_connectingCancellation, connecting))
                {
                    // 建立期间已被 ResumeProtection 取消：立即释放，服务端随连接断开恢复保护。
                    session.Dispose();
                    return;
                }

                _connectingCancellation = null;
                _session = session;
                _isPaused = true;
                RaisePauseChangedNoThrow(true);
            }

            DatabaseGuardianLog.Write("数据库守护已临时关闭（工具箱保持连接，最长30分钟）。");
            _ = Task.Run(() => RunHeartbeatAsync(session));
        }
        finally
        {
            PauseOperationGate.Release();
        }
    }
}
