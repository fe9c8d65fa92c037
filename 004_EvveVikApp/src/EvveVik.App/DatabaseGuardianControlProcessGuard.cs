using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using EvveVik.Application.DatabaseGuardian;

namespace EvveVik.App;

/// <summary>
/// 服务控制入口守护：守护锁定生效时，每 0.5 秒枚举交互会话中的进程，结束能停止服务、改注册表或绕过
/// 页面直连数据库的控制程序（<see cref="DatabaseGuardianControlProcessPolicy"/>），精确白名单（路径 + SHA-256）除外；
/// 白名单程序文件被只读占用以防替换。每轮把健康心跳写入 control-guard.json。
/// </summary>
internal sealed class DatabaseGuardianControlProcessGuard
{
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(500);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _workerInstanceId;
    private readonly Action _wake;
    private readonly object _gate = new();
    private readonly Dictionary<string, FileStream> _pinnedPrograms = new(StringComparer.OrdinalIgnoreCase);
    private long _completedScans;
    private DatabaseGuardianControlProcessSnapshot _snapshot =
        new(0, string.Empty, default, false, default, "进程入口守护尚未完成首轮扫描。", 0d, 0L, string.Empty, long.MinValue, false);

    public DatabaseGuardianControlProcessGuard(string workerInstanceId, Action wake)
    {
        _workerInstanceId = workerInstanceId;
        _wake = wake;
    }

    public DatabaseGuardianControlProcessSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            return _snapshot;
        }
    }

    /// <summary>等到调用之后开始的一整轮扫描完成，确保在途的阻断动作已经结束。</summary>
    public async Task WaitForQuiescenceAsync(CancellationToken cancellationToken)
    {
        var target = Interlocked.Read(ref _completedScans) + 2;
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(10);
        while (Interlocked.Read(ref _completedScans) < target && DateTime.UtcNow < deadline)
        {
            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task RunAsync(Func<DatabaseGuardianControlGuardState> getState, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var timer = Stopwatch.StartNew();
                var state = getState();
                var blocked = new List<string>();
                string error = string.Empty;
                try
                {
                    try
                    {
                        PinWhitelistedPrograms(state.ShouldPinProgramWhitelist ? state.ProgramWhitelist : []);
                    }
                    catch (Exception pinException)
                    {
                        error = pinException.Message;
                    }

                    if (state.IsLocked)
                    {
                        ScanAndBlock(state.ProgramWhitelist, blocked);
                    }
                }
                catch (Exception exception)
                {
                    error = exception.Message;
                }

                timer.Stop();
                var now = DateTimeOffset.UtcNow;
                lock (_gate)
                {
                    var previous = _snapshot;
                    _snapshot = new DatabaseGuardianControlProcessSnapshot(
                        previous.BlockedCount + blocked.Count,
                        blocked.Count > 0 ? blocked[^1] : previous.LastBlockedProcess,
                        blocked.Count > 0 ? now : previous.LastBlockedAtUtc,
                        error.Length == 0,
                        now,
                        error,
                        timer.Elapsed.TotalMilliseconds,
                        previous.ScanOverrunCount + (timer.Elapsed > Interval ? 1 : 0),
                        state.ConfigurationToken,
                        state.Generation,
                        state.IsLocked);
                }

                WriteHealth(GetSnapshot());
                Interlocked.Increment(ref _completedScans);
                if (blocked.Count > 0)
                {
                    DatabaseGuardianLog.Write("已阻止服务控制程序：" + string.Join("；", blocked));
                    _wake();
                }

                await Task.Delay(Interval, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            PinWhitelistedPrograms([]);
        }
    }

    private static void ScanAndBlock(DatabaseGuardianProgramWhitelistEntry[] whitelist, List<string> blocked)
    {
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    var sessionId = process.SessionId;
                    if (sessionId <= 0 ||
                        !DatabaseGuardianControlProcessPolicy.IsControlledExecutableName(process.ProcessName + ".exe") ||
                        !DatabaseGuardianManager.TryGetProcessImagePath((uint)process.Id, out var imagePath))
                    {
                        continue;
                    }

                    var leaf = Path.GetFileName(imagePath);
                    var commandLine = string.Equals(leaf, "mmc.exe", StringComparison.OrdinalIgnoreCase)
                        ? ProcessNative.TryGetCommandLine(process.Id)
                        : string.Empty;
                    if (!DatabaseGuardianControlProcessPolicy.ShouldBlock(leaf, commandLine, sessionId, ProcessNative.IsLocalSystem(process.Id)))
                    {
                        continue;
                    }

                    if (whitelist.Length > 0 &&
                        DatabaseGuardianControlProcessPolicy.IsExactWhitelistMatch(whitelist, imagePath, ComputeSha256(imagePath)))
                    {
                        continue;
                    }

                    process.Kill(entireProcessTree: true);
                    blocked.Add($"{leaf}（PID {process.Id}，会话 {sessionId}）");
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    // 进程已经退出或无法访问：下一轮重新判断。
                }
            }
        }
    }

    private void PinWhitelistedPrograms(DatabaseGuardianProgramWhitelistEntry[] whitelist)
    {
        var wanted = whitelist.ToDictionary(entry => Path.GetFullPath(entry.ExecutablePath), entry => entry.ExecutableSha256, StringComparer.OrdinalIgnoreCase);
        foreach (var path in _pinnedPrograms.Keys.Where(path => !wanted.ContainsKey(path)).ToArray())
        {
            _pinnedPrograms[path].Dispose();
            _pinnedPrograms.Remove(path);
        }

        foreach (var (path, sha256) in wanted)
        {
            if (_pinnedPrograms.ContainsKey(path) || !File.Exists(path))
            {
                continue;
            }

            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha256, StringComparison.OrdinalIgnoreCase))
            {
                stream.Dispose();
                continue;
            }

            _pinnedPrograms[path] = stream;
        }
    }

    private void WriteHealth(DatabaseGuardianControlProcessSnapshot snapshot)
    {
        var health = new DatabaseGuardianControlGuardHealth
        {
            WorkerProcessId = Environment.ProcessId,
            WorkerInstanceId = _workerInstanceId,
            ConfigurationGeneration = snapshot.ConfigurationGeneration,
            ConfigurationToken = snapshot.ConfigurationToken,
            Active = snapshot.Active,
            Healthy = snapshot.Healthy,
            LastScanUtc = snapshot.LastScanUtc,
            LastError = snapshot.LastError,
            LastScanDurationMilliseconds = snapshot.LastScanDurationMilliseconds,
            ScanOverrunCount = snapshot.ScanOverrunCount
        };
        var temporary = Path.Combine(DatabaseGuardianRuntimePaths.RootDirectory, $"control-guard.json.{Guid.NewGuid():N}.tmp");
        try
        {
            DatabaseGuardianRuntimePaths.EnsureRuntimeLeafIsRegularOrMissing(DatabaseGuardianRuntimePaths.ControlGuardStatusPath);
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(health, JsonOptions));
            DatabaseGuardianManager.HardenSystemWrittenRuntimeFile(temporary);
            File.Move(temporary, DatabaseGuardianRuntimePaths.ControlGuardStatusPath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            try { File.Delete(temporary); } catch { }
        }
    }

    private static string ComputeSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static class ProcessNative
    {
        private const uint ProcessQueryLimitedInformation = 0x1000;
        private const uint TokenQuery = 0x0008;
        private const int ProcessCommandLineInformation = 60;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr process, int infoClass, IntPtr buffer, int length, out int returnLength);

        public static bool IsLocalSystem(int processId)
        {
            var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
            if (process == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                if (!OpenProcessToken(process, TokenQuery, out var token))
                {
                    return false;
                }

                try
                {
                    using var identity = new WindowsIdentity(token);
                    return identity.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true;
                }
                finally
                {
                    CloseHandle(token);
                }
            }
            finally
            {
                CloseHandle(process);
            }
        }

        /// <summary>读取进程命令行（ProcessCommandLineInformation 返回 UNICODE_STRING + 缓冲区）。</summary>
        public static string TryGetCommandLine(int processId)
        {
            var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
            if (process == IntPtr.Zero)
            {
                return string.Empty;
            }

            var buffer = IntPtr.Zero;
            try
            {
                NtQueryInformationProcess(process, ProcessCommandLineInformation, IntPtr.Zero, 0, out var length);
                if (length <= 0 || length > 1 << 20)
                {
                    return string.Empty;
                }

                buffer = Marshal.AllocHGlobal(length);
                if (NtQueryInformationProcess(process, ProcessCommandLineInformation, buffer, length, out _) != 0)
                {
                    return string.Empty;
                }

                var bytes = (ushort)Marshal.ReadInt16(buffer);
                var text = Marshal.ReadIntPtr(buffer, IntPtr.Size);
                return text == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUni(text, bytes / 2);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }

                CloseHandle(process);
            }
        }
    }
}
