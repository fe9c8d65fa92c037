using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using EvveVik.Application.DatabaseGuardian;
using Microsoft.Win32;

namespace EvveVik.App;

/// <summary>守护管理器：配置封存与读取、程序身份与版本、服务锁定状态。</summary>
internal static partial class DatabaseGuardianManager
{
    private const string ConfigurationPurpose = "guardian-configuration-v1";
    private const string MainServiceName = "LanletoSolnetixDatabaseGuardian";
    private const string RecoveryServiceName = "LanletoSolnetixDatabaseGuardianRecovery";

    /// <summary>工具箱（非特权）读取已安装配置；不存在时返回 null。</summary>
    public static DatabaseGuardianConfiguration? LoadConfiguration()
    {
        var path = DatabaseGuardianRuntimePaths.ConfigurationPath;
        if (!File.Exists(path))
        {
            return null;
        }

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return JsonSerializer.Deserialize<DatabaseGuardianConfiguration>(stream, JsonOptions);
    }

    private static DatabaseGuardianConfiguration LoadVerifiedInstalledConfigurationForSystem() =>
        LoadVerifiedInstalledConfigurationForSystem(out _);

    /// <summary>SYSTEM 读取 config.json，用机器密钥核验 HMAC 封存，并按规则规范化。</summary>
    private static DatabaseGuardianConfiguration LoadVerifiedInstalledConfigurationForSystem(out string sha256)
    {
        EnsureCurrentProcessIsLocalSystem();
        EnsureRegularFileSystemEntryOrMissing(DatabaseGuardianRuntimePaths.ConfigurationPath);
        EnsureRegularFileSystemEntryOrMissing(DatabaseGuardianRuntimePaths.ConfigurationAuthenticationPath);
        var payload = File.ReadAllBytes(DatabaseGuardianRuntimePaths.ConfigurationPath);
        var envelope = File.ReadAllBytes(DatabaseGuardianRuntimePaths.ConfigurationAuthenticationPath);
        var key = ReadAndVerifyMachineKeyForSystem();
        try
        {
            DatabaseGuardianAuthenticatedDocument.VerifyEnvelope(payload, envelope, key, ConfigurationPurpose);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }

        sha256 = Convert.ToHexString(SHA256.HashData(payload));
        var configuration = JsonSerializer.Deserialize<DatabaseGuardianConfiguration>(payload, JsonOptions)
            ?? throw new InvalidDataException("已封存的守护配置为空。");
        return BackupFileGuardianEngine.NormalizeAndValidate(configuration);
    }

    /// <summary>
    /// 服务端读取运行配置：config.json 的摘要必须等于 SCM 启动参数里绑定的摘要（只有管理员能写 ImagePath），
    /// 再用机器密钥核验封存。首次安装尚未封存且服务未锁定时，由 LocalSystem 以该摘要为信任锚完成封存。
    /// </summary>
    internal static DatabaseGuardianConfiguration? LoadVerifiedRuntimeConfiguration(string expectedSha256)
    {
        EnsureRegularFileSystemEntryOrMissing(DatabaseGuardianRuntimePaths.ConfigurationPath);
        if (!File.Exists(DatabaseGuardianRuntimePaths.ConfigurationPath))
        {
            return null;
        }

        var actualSha256 = ComputeSha256(DatabaseGuardianRuntimePaths.ConfigurationPath);
        if (!string.IsNullOrWhiteSpace(expectedSha256) &&
            !string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("守护配置摘要与服务启动参数绑定的摘要不一致。");
        }

        if (!File.Exists(DatabaseGuardianRuntimePaths.ConfigurationAuthenticationPath) &&
            !string.IsNullOrWhiteSpace(expectedSha256) &&
            !IsLockedServiceSecurity())
        {
            SealConfigurationForSystem();
        }

        var configuration = LoadVerifiedInstalledConfigurationForSystem(out var verifiedSha256);
        if (!string.Equals(verifiedSha256, actualSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("守护配置在核验期间发生变化。");
        }

        return configuration;
    }

    /// <summary>读取 256 位机器密钥（只有 SYSTEM 可读）。调用方用完须清零。</summary>
    private static byte[] ReadAndVerifyMachineKeyForSystem()
    {
        EnsureCurrentProcessIsLocalSystem();
        var path = DatabaseGuardianRuntimePaths.MachineKeyPath;
        EnsureRegularFileSystemEntryOrMissing(path);
        var key = File.ReadAllBytes(path);
        if (key.Length != DatabaseGuardianAuthenticatedDocument.MachineKeyBytes)
        {
            CryptographicOperations.ZeroMemory(key);
            throw new InvalidDataException("守护机器密钥长度不正确。");
        }

        return key;
    }

    /// <summary>SYSTEM 封存当前 config.json：缺少机器密钥时先生成（仅 SYSTEM 可访问）。</summary>
    private static void SealConfigurationForSystem()
    {
        EnsureCurrentProcessIsLocalSystem();
        EnsureRecoveryDirectoryForSystem();
        if (!File.Exists(DatabaseGuardianRuntimePaths.MachineKeyPath))
        {
            var newKey = DatabaseGuardianAuthenticatedDocument.GenerateMachineKey();
            try
            {
                WriteAtomicSystemFile(DatabaseGuardianRuntimePaths.MachineKeyPath, newKey, replaceExisting: false);
                var security = new FileSecurity();
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new FileSystemAccessRule(SystemSid, FileSystemRights.FullControl, AccessControlType.Allow));
                new FileInfo(DatabaseGuardianRuntimePaths.MachineKeyPath).SetAccessControl(security);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(newKey);
            }
        }

        var payload = File.ReadAllBytes(DatabaseGuardianRuntimePaths.ConfigurationPath);
        var key = ReadAndVerifyMachineKeyForSystem();
        try
        {
            var envelope = DatabaseGuardianAuthenticatedDocument.CreateEnvelope(payload, key, ConfigurationPurpose);
            WriteAtomicSystemFile(DatabaseGuardianRuntimePaths.ConfigurationAuthenticationPath, envelope, replaceExisting: true, everyoneReadable: true);
            DatabaseGuardianAuthenticatedDocument.VerifyEnvelope(
                File.ReadAllBytes(DatabaseGuardianRuntimePaths.ConfigurationPath),
                File.ReadAllBytes(DatabaseGuardianRuntimePaths.ConfigurationAuthenticationPath),
                key,
                ConfigurationPurpose);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>本机配置检查：启用时备份目录是本机固定盘上的现有目录；可要求工具箱程序身份与服务归属。</summary>
    private static void ValidateLocalConfiguration(
        DatabaseGuardianConfiguration configuration,
        bool requireTrustedToolboxPath = false,
        bool requireHealthyService = false,
        bool strictPayload = false)
    {
        if (configuration.Enabled)
        {
            foreach (var directory in configuration.WatchDirectories)
            {
                if (!Path.IsPathFullyQualified(directory) || directory.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    throw new InvalidDataException("备份目录必须是本机绝对路径：" + directory);
                }

                var root = Path.GetPathRoot(directory);
                if (string.IsNullOrEmpty(root) || new DriveInfo(root).DriveType != DriveType.Fixed || !Directory.Exists(directory))
                {
                    throw new DirectoryNotFoundException("备份目录不在本机固定磁盘上或不存在：" + directory);
                }

                VerifyDirectoryChainContainsNoReparsePoints(directory, mustExist: true);
            }
        }

        if (requireTrustedToolboxPath)
        {
            ValidateTrustedSourceExecutable(configuration.ToolboxExecutablePath);
            if (!string.Equals(ComputeSha256(configuration.ToolboxExecutablePath), configuration.ToolboxExecutableSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("工具箱程序 SHA-256 与配置不一致。");
            }
        }

        if (strictPayload &&
            (string.IsNullOrWhiteSpace(configuration.InstanceToken) ||
             configuration.PermanentDisableAuthorizationProcessId != 0 ||
             !string.IsNullOrWhiteSpace(configuration.PermanentDisableAuthorizationNonce)))
        {
            throw new InvalidDataException("已封存守护配置缺少实例令牌或带有一次性授权。");
        }

        if (requireHealthyService && ServiceExists())
        {
            ValidateExistingServiceOwnership();
        }
    }

    /// <summary>已安装的程序与配置恰好是本次请求的那一份。</summary>
    private static void VerifyInstalledArtifacts(DatabaseGuardianConfiguration configuration)
    {
        if (!string.Equals(ComputeSha256(DatabaseGuardianRuntimePaths.ServiceExecutablePath), configuration.ToolboxExecutableSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("已安装的守护程序与本次请求的工具箱程序不一致。");
        }

        var installed = LoadConfiguration() ?? throw new InvalidDataException("已安装的守护配置不存在。");
        if (!string.Equals(installed.InstanceToken, configuration.InstanceToken, StringComparison.Ordinal) ||
            installed.Enabled != configuration.Enabled)
        {
            throw new InvalidDataException("已安装的守护配置不是本次请求的配置。");
        }
    }

    private static void ValidateCandidateProductIdentity(string executablePath)
    {
        var info = FileVersionInfo.GetVersionInfo(executablePath);
        if (!string.Equals(info.ProductName?.Trim(), DatabaseGuardianReleaseAuthorization.ProductName, StringComparison.Ordinal))
        {
            throw new InvalidDataException("候选程序的产品名称不是本工具箱：" + info.ProductName);
        }
    }

    private static void ValidateTrustedSourceExecutable(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath) ||
            !Path.IsPathFullyQualified(executablePath) ||
            executablePath.StartsWith(@"\\", StringComparison.Ordinal) ||
            !string.Equals(Path.GetExtension(executablePath), ".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("工具箱程序必须是本机绝对路径的 .exe：" + executablePath);
        }

        VerifyDirectoryChainContainsNoReparsePoints(executablePath, mustExist: true);
        EnsureRegularFileSystemEntryOrMissing(executablePath);
        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException("工具箱程序不存在。", executablePath);
        }
    }

    private static string GetInstalledVersion()
    {
        try
        {
            return File.Exists(DatabaseGuardianRuntimePaths.ServiceExecutablePath)
                ? FileVersionInfo.GetVersionInfo(DatabaseGuardianRuntimePaths.ServiceExecutablePath).FileVersion ?? string.Empty
                : string.Empty;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>前三段版本号相同即视为同一版本。</summary>
    internal static bool VersionsMatch(string? left, string? right) =>
        Version.TryParse(left, out var a) &&
        Version.TryParse(right, out var b) &&
        a.Major == b.Major && a.Minor == b.Minor && Math.Max(0, a.Build) == Math.Max(0, b.Build);

    private static bool IsCurrentProcessLocalSystem()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) == true;
    }

    /// <summary>以当前（SYSTEM）令牌启动受控子进程，不显示窗口。</summary>
    private static Process StartSystemChild(string executablePath, string[] arguments)
    {
        var info = new ProcessStartInfo
        {
            FileName = executablePath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? DatabaseGuardianRuntimePaths.RootDirectory
        };
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        return Process.Start(info) ?? throw new InvalidOperationException("无法启动 SYSTEM 子进程：" + executablePath);
    }

    private static void WriteSystemRequest(string path, DatabaseGuardianSystemInstallRequest request) =>
        WriteAtomicSystemFile(path, JsonSerializer.SerializeToUtf8Bytes(request, JsonOptions), replaceExisting: false);

    private static string WriteCandidateValidationConfiguration(string transactionDirectory, DatabaseGuardianConfiguration configuration)
    {
        var path = Path.Combine(transactionDirectory, "candidate-config.json");
        WriteAtomicSystemFile(path, JsonSerializer.SerializeToUtf8Bytes(configuration, JsonOptions), replaceExisting: false);
        return path;
    }

    /// <summary>主服务对象已是固定锁定 DACL（1.0.364 起的永久锁定）。</summary>
    internal static bool IsLockedServiceSecurity()
    {
        try
        {
            return TryQueryNamedService(MainServiceName) is not null &&
                   DatabaseGuardianServiceSecurityPolicy.IsLockedDescriptor(QueryServiceSecuritySddl(MainServiceName));
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or System.ComponentModel.Win32Exception or IOException or TimeoutException)
        {
            return false;
        }
    }

    private static void ApplyLockedServiceSecurityAndVerify(string serviceName = MainServiceName)
    {
        RunSc(["sdset", serviceName, DatabaseGuardianServiceSecurityPolicy.LockedDescriptor]);
        DatabaseGuardianServiceSecurityPolicy.ValidateLockedDescriptor(QueryServiceSecuritySddl(serviceName));
        ApplyLockedServiceRegistryAcl(serviceName);
    }

    /// <summary>服务注册表项：SYSTEM 完全控制，管理员与用户只读，防止绕过 SCM 改 ImagePath。</summary>
    private static void ApplyLockedServiceRegistryAcl(string serviceName)
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\" + serviceName,
            RegistryKeyPermissionCheck.ReadWriteSubTree,
            RegistryRights.ReadKey | RegistryRights.ChangePermissions | RegistryRights.TakeOwnership)
            ?? throw new InvalidOperationException("服务注册表项不存在：" + serviceName);
        var security = new RegistrySecurity();
        security.SetAccessRuleProtection(true, false);
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit;
        security.AddAccessRule(new RegistryAccessRule(SystemSid, RegistryRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new RegistryAccessRule(AdministratorsSid, RegistryRights.ReadKey, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new RegistryAccessRule(UsersSid, RegistryRights.ReadKey, inherit, PropagationFlags.None, AccessControlType.Allow));
        key.SetAccessControl(security);
        VerifyLockedServiceRegistryAcl(serviceName);
    }

    private static void VerifyLockedServiceRegistryAcl(string serviceName)
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName)
            ?? throw new InvalidOperationException("服务注册表项不存在：" + serviceName);
        foreach (RegistryAccessRule rule in key.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            const RegistryRights writeLike = RegistryRights.SetValue | RegistryRights.CreateSubKey | RegistryRights.Delete |
                                             RegistryRights.ChangePermissions | RegistryRights.TakeOwnership | RegistryRights.CreateLink;
            if (rule.AccessControlType == AccessControlType.Allow &&
                !rule.IdentityReference.Equals(SystemSid) &&
                (rule.RegistryRights & writeLike) != 0)
            {
                throw new UnauthorizedAccessException($"服务 {serviceName} 的注册表项允许 {rule.IdentityReference} 写入。");
            }
        }
    }

    internal static bool IsRecoveryServiceFullyLocked()
    {
        try
        {
            if (TryQueryNamedService(RecoveryServiceName) is null ||
                !DatabaseGuardianServiceSecurityPolicy.IsLockedDescriptor(QueryServiceSecuritySddl(RecoveryServiceName)))
            {
                return false;
            }

            VerifyRecoveryServiceConfigurationAndFailurePolicy();
            VerifyLockedServiceRegistryAcl(RecoveryServiceName);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>两个服务对象、注册表项、运行目录 ACL 与恢复服务配置全部精确处于锁定状态。</summary>
    internal static bool IsCompleteSecurityCommit()
    {
        try
        {
            if (!IsLockedServiceSecurity() || !IsRecoveryServiceFullyLocked())
            {
                return false;
            }

            VerifyLockedServiceRegistryAcl(MainServiceName);
            VerifyMainServiceConfigurationAndFailurePolicy(ComputeSha256(DatabaseGuardianRuntimePaths.ConfigurationPath));
            VerifyLockedRuntimeDirectoryAcl(DatabaseGuardianRuntimePaths.RootDirectory);
            VerifyLockedRuntimeDirectoryAcl(DatabaseGuardianRuntimePaths.RecoveryDirectory);
            VerifyLockedRuntimeFileAcl(DatabaseGuardianRuntimePaths.ConfigurationPath, expectEveryoneReadable: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>LocalSystem 重新锁定两个服务对象、注册表项与运行目录并核验。</summary>
    internal static void ReapplyCompleteSecurityAndVerify()
    {
        EnsureCurrentProcessIsLocalSystem();
        ApplyLockedServiceSecurityAndVerify(MainServiceName);
        if (TryQueryNamedService(RecoveryServiceName) is not null)
        {
            ApplyLockedServiceSecurityAndVerify(RecoveryServiceName);
        }

        ApplyLockedRuntimeSecurityAndVerify();
    }

    /// <summary>首次锁定提交前，恢复宿主只检查、不改动任何对象，返回当前阶段说明。</summary>
    internal static string ValidateInitialSecurityBootstrapWithoutMutation()
    {
        var service = TryQueryNamedService(MainServiceName);
        if (service is null)
        {
            return "主守护服务尚未安装";
        }

        if (!File.Exists(DatabaseGuardianRuntimePaths.ConfigurationPath))
        {
            return "主守护尚无配置，等待安装完成";
        }

        return service.State == ServiceState.Running
            ? "主守护运行中，等待首次防停止锁定提交"
            : $"主守护未运行（状态 {service.State}），等待安装器完成首次锁定提交";
    }

    /// <summary>
    /// 首次安装的安全提交（维护管道 COMMIT|）：锁定主服务，建立签名恢复宿主与首个 LKG，启动独立恢复服务，
    /// 最后锁定全部运行对象。请求方必须是配置绑定的工具箱程序。
    /// </summary>
    internal static void CommitInitialSecurityLock(DatabaseGuardianSecurityCommitRequest request, int clientProcessId)
    {
        EnsureCurrentProcessIsLocalSystem();
        ExecuteInitialSecurityCommitStage("校验请求", () =>
        {
            if (request.ProtocolVersion != 1 ||
                request.InstallerProcessId != clientProcessId ||
                Math.Abs((DateTimeOffset.UtcNow - request.RequestedAtUtc).TotalMinutes) > 2)
            {
                throw new InvalidDataException("锁定提交请求的协议、进程号或时间不正确。");
            }
        });
        var configuration = ExecuteInitialSecurityCommitStage("读取封存配置", LoadVerifiedInstalledConfigurationForSystem);
        ExecuteInitialSecurityCommitStage("核验安装进程", () =>
        {
            if (!TryGetProcessImagePath((uint)clientProcessId, out var clientPath) ||
                !DatabaseGuardianPauseAuthorizationPolicy.IsAuthorizedExecutableImage(configuration.ToolboxExecutableSha256, clientPath))
            {
                throw new UnauthorizedAccessException("锁定提交请求不是由配置绑定的工具箱程序发起。");
            }
        });
        ExecuteInitialSecurityCommitStage("锁定主服务对象", () => ApplyLockedServiceSecurityAndVerify(MainServiceName));
        var recoveryHost = ExecuteInitialSecurityCommitStage("准备独立恢复宿主", () =>
        {
            var host = CreateAndVerifyImmutableRecoveryHostGeneration(
                DatabaseGuardianRuntimePaths.ServiceExecutablePath,
                configuration.ReleaseAuthorizationEnvelope,
                configuration.ReleaseSequence);
            PrepareAndLockRecoveryServiceBeforeStart(host);
            return host;
        });
        ExecuteInitialSecurityCommitStage("提交签名 LKG", () => CommitKnownGoodRecoveryState(configuration, true, recoveryHost));
        ExecuteInitialSecurityCommitStage("启动独立恢复服务", () => StartLockedRecoveryService(recoveryHost));
        ExecuteInitialSecurityCommitStage("锁定运行目录与注册表", ReapplyCompleteSecurityAndVerify);
        VerifyMainServiceConfigurationAndFailurePolicy(ComputeSha256(DatabaseGuardianRuntimePaths.ConfigurationPath));
    }
}
