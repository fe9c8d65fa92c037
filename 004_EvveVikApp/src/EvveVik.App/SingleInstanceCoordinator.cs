using System.Diagnostics;
using System.IO.Pipes;

namespace EvveVik.App;

/// <summary>
/// 单实例：命名互斥量判断是否第一个启动；第一个实例开命名管道，
/// 后启动的实例发“activate”让它把主窗口恢复到前台，然后自己退出。
/// </summary>
internal sealed class SingleInstanceCoordinator : IDisposable
{
    internal const string DefaultKey = "melbelor";
    private const string ActivateCommand = "activate";
    private const string AcknowledgeReply = "ok";

    private readonly string _key;
    private Mutex? _mutex;
    private bool _isPrimary;
    private CancellationTokenSource? _serverCancellation;

    public SingleInstanceCoordinator() : this(DefaultKey)
    {
    }

    internal SingleInstanceCoordinator(string key) => _key = key;

    private static string MutexName(string key) => $@"Local\{key}-{Environment.UserName}-single-instance";

    private static string PipeName(string key) => $"{key}-{Environment.UserName}-activate";

    public bool TryBecomePrimary()
    {
        if (_isPrimary) return true;
        // 上一次没抢到时握着的句柄先放掉，否则旧实例退出后互斥量仍被自己“占着”存在
        _mutex?.Dispose();
        _mutex = new Mutex(true, MutexName(_key), out var createdNew);
        _isPrimary = createdNew;
        return createdNew;
    }

    public void StartActivationServer(Action onActivate)
    {
        if (!_isPrimary || _serverCancellation is not null) return;
        var cancellation = _serverCancellation = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(PipeName(_key), PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(cancellation.Token);
                    using var reader = new StreamReader(server, leaveOpen: true);
                    await using var writer = new StreamWriter(server, leaveOpen: true) { AutoFlush = true };
                    var command = await reader.ReadLineAsync(cancellation.Token);
                    if (string.Equals(command, ActivateCommand, StringComparison.Ordinal))
                    {
                        onActivate();
                        await writer.WriteLineAsync(AcknowledgeReply);
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception)
                {
                    // 某一次连接出错不影响后续激活
                    await Task.Delay(200);
                }
            }
        });
    }

    /// <summary>通知已运行的实例显示主窗口；在时限内收到确认才返回 true。</summary>
    public static Task<bool> TryActivateExistingAsync(TimeSpan timeout) => TryActivateExistingAsync(timeout, DefaultKey);

    internal static async Task<bool> TryActivateExistingAsync(TimeSpan timeout, string key)
    {
        using var cancellation = new CancellationTokenSource(timeout);
        try
        {
            await using var client = new NamedPipeClientStream(".", PipeName(key), PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(cancellation.Token);
            using var reader = new StreamReader(client, leaveOpen: true);
            await using var writer = new StreamWriter(client, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(ActivateCommand);
            return string.Equals(await reader.ReadLineAsync(cancellation.Token), AcknowledgeReply, StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>结束同一程序路径的其他进程（不含自己）；结束了至少一个才返回 true。</summary>
    public static bool TerminateExistingInstance()
    {
        var currentPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentPath)) return false;
        using var current = Process.GetCurrentProcess();
        var terminated = 0;
        foreach (var process in Process.GetProcessesByName(current.ProcessName))
        {
            try
            {
                if (process.Id == current.Id) continue;
                if (!string.Equals(process.MainModule?.FileName, currentPath, StringComparison.OrdinalIgnoreCase)) continue;
                process.Kill(entireProcessTree: false); // 只结束旧工具箱，它启动的收银后台等程序照常运行
                process.WaitForExit(3000);
                terminated++;
            }
            catch (Exception)
            {
                // 无权访问或已退出的进程跳过
            }
            finally
            {
                process.Dispose();
            }
        }
        return terminated > 0;
    }

    public void Dispose()
    {
        _serverCancellation?.Cancel();
        _serverCancellation?.Dispose();
        _serverCancellation = null;
        if (_mutex is not null && _isPrimary)
        {
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { }
        }
        _mutex?.Dispose();
        _mutex = null;
        _isPrimary = false;
    }
}
