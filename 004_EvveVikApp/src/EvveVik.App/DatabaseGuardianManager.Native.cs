using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvveVik.App;

/// <summary>守护管理器的 Windows 服务控制管理器（SCM）调用、sc.exe 与共享常量。</summary>
internal static partial class DatabaseGuardianManager
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>管道协议按行分帧，JSON 必须单行。</summary>
    private static readonly JsonSerializerOptions PipeJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    internal sealed record ServiceSnapshot(int State, int ProcessId);

    private sealed record RecoveryServiceConfigurationSnapshot(
        uint ServiceType,
        uint StartType,
        uint ErrorControl,
        string BinaryPathName,
        string LoadOrderGroup,
        string Dependencies,
        string ServiceStartName,
        string DisplayName);

    private readonly record struct ScResult(int ExitCode, string Output);

    private sealed class HeartbeatNotReadyException(string message) : Exception(message);

    /// <summary>SERVICE_STATUS_PROCESS.dwCurrentState 取值。</summary>
    private static class ServiceState
    {
        public const int Stopped = 1;
        public const int Running = 4;
    }

    private const int ServiceRunning = ServiceState.Running;
    private const int ServiceStopped = ServiceState.Stopped;
    private const int SERVICE_RUNNING = ServiceState.Running;

    private const uint ScManagerConnect = 0x0001;
    private const uint SC_MANAGER_CONNECT = ScManagerConnect;
    private const uint ServiceQueryConfig = 0x0001;
    private const uint SERVICE_QUERY_STATUS = 0x0004;
    private const uint SERVICE_START = 0x0010;
    private const int SC_STATUS_PROCESS_INFO = 0;
    private const uint ServiceWin32OwnProcess = 0x10;
    private const uint ServiceAutoStart = 2;
    private const uint ServiceErrorNormal = 1;
    private const uint ServiceConfigFailureActions = 2;
    private const uint ServiceConfigFailureActionsFlag = 4;
    private const uint ScActionRestart = 1;
    private const int ErrorInsufficientBuffer = 122;
    private const int ErrorServiceAlreadyRunning = 1056;
    private const int ErrorServiceDoesNotExist = 1060;
    private const uint ProcessQueryLimitedInformation = 0x1000;

    private static readonly Regex ServiceStatePattern = new(@"STATE\s*:\s*(\d+)", RegexOptions.CultureInvariant);
    private static readonly Regex ServicePidPattern = new(@"PID\s*:\s*(\d+)", RegexOptions.CultureInvariant);
    private static readonly Regex ServiceBinaryPathPattern = new(@"BINARY_PATH_NAME\s*:\s*(.+)", RegexOptions.CultureInvariant);
    private static readonly Regex ServiceAutoStartPattern = new(@"START_TYPE\s*:\s*2\b", RegexOptions.CultureInvariant);
    private static readonly Regex ServiceLocalSystemPattern = new(@"SERVICE_START_NAME\s*:\s*LocalSystem\s*$", RegexOptions.CultureInvariant | RegexOptions.Multiline | RegexOptions.IgnoreCase);
    private static readonly Regex MaintenanceDirectoryNamePattern = new(@"^\.maintenance-[0-9a-fA-F]{32}$", RegexOptions.CultureInvariant);

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RecoveryQueryServiceConfig
    {
        public uint ServiceType;
        public uint StartType;
        public uint ErrorControl;
        public IntPtr BinaryPathName;
        public IntPtr LoadOrderGroup;
        public uint TagId;
        public IntPtr Dependencies;
        public IntPtr ServiceStartName;
        public IntPtr DisplayName;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RecoveryServiceFailureActions
    {
        public uint ResetPeriod;
        public IntPtr RebootMessage;
        public IntPtr Command;
        public uint ActionCount;
        public IntPtr Actions;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RecoveryServiceAction
    {
        public uint Type;
        public uint Delay;
    }

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr manager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool StartService(IntPtr service, int argumentCount, IntPtr arguments);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceStatusEx(IntPtr service, int infoLevel, IntPtr buffer, int bufferSize, out int bytesNeeded);

    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceConfigForRecovery(IntPtr service, IntPtr buffer, uint bufferSize, out uint bytesNeeded);

    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig2W", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryServiceConfig2ForRecovery(IntPtr service, uint infoLevel, IntPtr buffer, uint bufferSize, out uint bytesNeeded);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder exeName, ref uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>运行 %SystemRoot%\System32\sc.exe，返回退出码与输出。</summary>
    private static ScResult RunSc(string[] arguments, bool throwOnError = true, bool allowFailure = false)
    {
        var info = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "sc.exe"),
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        using var process = Process.Start(info) ?? throw new InvalidOperationException("无法启动 sc.exe。");
        var errorTask = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(60_000))
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw new TimeoutException("sc.exe " + string.Join(" ", arguments.Take(2)) + " 超过60秒未返回。");
        }

        output += errorTask.GetAwaiter().GetResult();
        if (process.ExitCode != 0 && throwOnError && !allowFailure)
        {
            throw new InvalidOperationException(
                $"sc.exe {string.Join(" ", arguments.Take(2))} 失败（{process.ExitCode}）：{output.Trim()}");
        }

        return new ScResult(process.ExitCode, output);
    }

    /// <summary>sc.exe 输出里是否带有指定的 Win32 错误码（如 “FAILED 1060:”）。</summary>
    private static bool ContainsServiceError(string scOutput, int code) =>
        Regex.IsMatch(scOutput ?? string.Empty, $@"(?<!\d){code}\s*:", RegexOptions.CultureInvariant);

    /// <summary>查询任一服务的状态与 PID；服务不存在时返回 null。</summary>
    private static ServiceSnapshot? TryQueryNamedService(string serviceName)
    {
        var manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "无法打开 Windows 服务控制管理器。");
        }

        try
        {
            var service = OpenService(manager, serviceName, SERVICE_QUERY_STATUS);
            if (service == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                return error == ErrorServiceDoesNotExist
                    ? null
                    : throw new Win32Exception(error, "无法打开服务 " + serviceName + "。");
            }

            try
            {
                var size = Marshal.SizeOf<ServiceStatusProcess>();
                var buffer = Marshal.AllocHGlobal(size);
                try
                {
                    if (!QueryServiceStatusEx(service, SC_STATUS_PROCESS_INFO, buffer, size, out _))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error(), "无法查询服务 " + serviceName + " 的状态。");
                    }

                    var status = Marshal.PtrToStructure<ServiceStatusProcess>(buffer);
                    return new ServiceSnapshot(checked((int)status.CurrentState), checked((int)status.ProcessId));
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    private static ServiceSnapshot WaitForNamedServiceState(string serviceName, int expectedState, TimeSpan timeout)
    {
        var timer = Stopwatch.StartNew();
        ServiceSnapshot? last = null;
        while (timer.Elapsed < timeout)
        {
            last = TryQueryNamedService(serviceName);
            if (last is not null && last.State == expectedState)
            {
                return last;
            }

            Thread.Sleep(300);
        }

        throw new TimeoutException($"等待服务 {serviceName} 进入状态 {expectedState} 超时，最后状态 {last?.State.ToString() ?? "不存在"}。");
    }

    private static ServiceSnapshot WaitForNamedServiceRunningOrStopped(string serviceName, TimeSpan timeout)
    {
        var timer = Stopwatch.StartNew();
        while (timer.Elapsed < timeout)
        {
            var snapshot = TryQueryNamedService(serviceName)
                ?? throw new InvalidOperationException("服务 " + serviceName + " 不存在。");
            if (snapshot.State is ServiceState.Running or ServiceState.Stopped)
            {
                return snapshot;
            }

            Thread.Sleep(300);
        }

        throw new TimeoutException($"服务 {serviceName} 长时间停留在过渡状态。");
    }

    private static void StopRecoveryServiceAndWait()
    {
        const string name = "LanletoSolnetixDatabaseGuardianRecovery";
        var service = TryQueryNamedService(name);
        if (service is null || service.State == ServiceState.Stopped)
        {
            return;
        }

        var result = RunSc(["stop", name], throwOnError: false);
        if (result.ExitCode != 0 && !ContainsServiceError(result.Output, 1062))
        {
            throw new InvalidOperationException("无法停止独立恢复服务：" + result.Output.Trim());
        }

        WaitForNamedServiceState(name, ServiceState.Stopped, TimeSpan.FromSeconds(30));
    }

    /// <summary>读取服务对象的安全描述（sc sdshow 的 SDDL 行）。</summary>
    private static string QueryServiceSecuritySddl(string serviceName)
    {
        var result = RunSc(["sdshow", serviceName]);
        return result.Output
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault(line => line.Contains("D:", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("无法读取服务 " + serviceName + " 的安全描述。");
    }

    /// <summary>用 Windows 返回的真实映像路径识别进程（不信任进程自报的名称）。</summary>
    internal static bool TryGetProcessImagePath(uint processId, out string path)
    {
        path = string.Empty;
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            var capacity = 32_768u;
            var builder = new StringBuilder((int)capacity);
            if (!QueryFullProcessImageName(process, 0, builder, ref capacity))
            {
                return false;
            }

            path = builder.ToString(0, (int)capacity);
            return path.Length > 0;
        }
        finally
        {
            CloseHandle(process);
        }
    }
}
