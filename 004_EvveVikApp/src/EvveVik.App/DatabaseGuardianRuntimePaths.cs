using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace EvveVik.App;

/// <summary>
/// 数据库守护的运行目录（%ProgramData% 下，由 LocalSystem 锁定 ACL）及其中各文件的固定位置。
/// </summary>
internal static class DatabaseGuardianRuntimePaths
{
    /// <summary>运行根目录；测试可指向临时目录。</summary>
    internal static string RootDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "EvveVik",
        "DatabaseGuardian");

    public static string ServiceExecutablePath => Path.Combine(RootDirectory, "guardian.exe");
    public static string ConfigurationPath => Path.Combine(RootDirectory, "config.json");
    public static string ConfigurationAuthenticationPath => Path.Combine(RootDirectory, "config.auth.json");
    public static string StatusPath => Path.Combine(RootDirectory, "status.json");
    public static string LogPath => Path.Combine(RootDirectory, "guardian.log");
    public static string ControlGuardStatusPath => Path.Combine(RootDirectory, "control-guard.json");
    public static string ControlDirectory => Path.Combine(RootDirectory, "control");
    public static string InstallLockPath => Path.Combine(RootDirectory, "install.lock");
    public static string RecoveryDirectory => Path.Combine(RootDirectory, "recovery");
    public static string MachineKeyPath => Path.Combine(RecoveryDirectory, "machine.key");
    public static string RecoveryHostsDirectory => Path.Combine(RecoveryDirectory, "hosts");
    public static string RecoveryGenerationsDirectory => Path.Combine(RecoveryDirectory, "generations");
    public static string RecoveryGenerationPointerPath => Path.Combine(RecoveryDirectory, "active-generation.json");
    public static string RecoveryHostUpgradeJournalPath => Path.Combine(RecoveryDirectory, "host-upgrade.journal.json");
    public static string RecoveryStatusPath => Path.Combine(RecoveryDirectory, "recovery-status.json");
    public static string RecoveryStatusAuthenticationPath => Path.Combine(RecoveryDirectory, "recovery-status.auth.json");
    public static string MaintenanceLeasePath => Path.Combine(RecoveryDirectory, "maintenance-lease.json");
    public static string MaintenanceLeaseAuthenticationPath => Path.Combine(RecoveryDirectory, "maintenance-lease.auth.json");
    public static string MaintenanceTransactionLockPath => Path.Combine(RecoveryDirectory, "maintenance.lock");

    /// <summary>运行目录内的文件只能是普通文件或不存在；目录、链接与重解析点一律拒绝。</summary>
    public static void EnsureRuntimeLeafIsRegularOrMissing(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(RootDirectory));
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("守护运行文件不在固定运行目录中：" + path);
        }

        var info = new FileInfo(full);
        if (!info.Exists && !Directory.Exists(full))
        {
            return;
        }

        if ((info.Attributes & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0)
        {
            throw new InvalidDataException("守护运行文件位置被目录或重解析点占用：" + path);
        }
    }

    /// <summary>运行根目录及其每一级父目录都必须是真实目录，不能是链接或重解析点。</summary>
    public static void EnsureRuntimeRootIsTrusted()
    {
        var current = new DirectoryInfo(Path.GetFullPath(RootDirectory));
        if (!current.Exists)
        {
            throw new DirectoryNotFoundException("守护运行目录不存在：" + RootDirectory);
        }

        for (var directory = current; directory is not null; directory = directory.Parent)
        {
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("守护运行目录链路中存在重解析点：" + directory.FullName);
            }
        }
    }

    /// <summary>
    /// 在服务生命周期内持有运行根目录句柄（不共享删除），使根目录无法被改名或替换。
    /// </summary>
    public static IDisposable OpenRuntimeRootLifetimeGuard()
    {
        EnsureRuntimeRootIsTrusted();
        var handle = CreateFileW(
            Path.GetFullPath(RootDirectory),
            GenericRead,
            FileShareRead | FileShareWrite,
            IntPtr.Zero,
            OpenExisting,
            FileFlagBackupSemantics | FileFlagOpenReparsePoint,
            IntPtr.Zero);
        if (handle.IsInvalid)
        {
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new Win32Exception(error, "无法锁定守护运行目录。");
        }

        EnsureRuntimeRootIsTrusted();
        return handle;
    }

    private const uint GenericRead = 0x80000000;
    private const uint FileShareRead = 1;
    private const uint FileShareWrite = 2;
    private const uint OpenExisting = 3;
    private const uint FileFlagBackupSemantics = 0x02000000;
    private const uint FileFlagOpenReparsePoint = 0x00200000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);
}
