using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace EvveVik.App;

/// <summary>守护管理器的文件安全：摘要、原子写入、重解析点检查与运行目录 ACL。</summary>
internal static partial class DatabaseGuardianManager
{
    private static SecurityIdentifier SystemSid => new(WellKnownSidType.LocalSystemSid, null);
    private static SecurityIdentifier AdministratorsSid => new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static SecurityIdentifier UsersSid => new(WellKnownSidType.BuiltinUsersSid, null);

    private const FileSystemRights WriteLikeRights =
        FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes |
        FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles |
        FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    private static string ComputeSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // 清理失败保留现场。
        }
    }

    /// <summary>路径不存在，或是期望种类的普通文件/目录（不是链接或重解析点）。</summary>
    private static void EnsureRegularFileSystemEntryOrMissing(
        string path,
        bool expectDirectory = false,
        bool directory = false,
        bool allowDirectory = false,
        bool mustBeReadOnly = false,
        bool requireVerifiedAcl = false)
    {
        var full = Path.GetFullPath(path);
        var isFile = File.Exists(full);
        var isDirectory = Directory.Exists(full);
        if (!isFile && !isDirectory)
        {
            return;
        }

        var attributes = File.GetAttributes(full);
        var wantDirectory = expectDirectory || directory;
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("守护路径是链接或重解析点，已拒绝：" + full);
        }

        if (isDirectory && !wantDirectory && !allowDirectory)
        {
            throw new InvalidDataException("守护文件位置被目录占用：" + full);
        }

        if (isFile && wantDirectory)
        {
            throw new InvalidDataException("守护目录位置被文件占用：" + full);
        }

        if (mustBeReadOnly && isFile && (attributes & FileAttributes.ReadOnly) == 0)
        {
            throw new InvalidDataException("守护文件应为只读：" + full);
        }

        if (requireVerifiedAcl)
        {
            if (isDirectory)
            {
                VerifyLockedRuntimeDirectoryAcl(full);
            }
            else
            {
                VerifyLockedRuntimeFileAcl(full);
            }
        }
    }

    /// <summary>从路径逐级向上检查：已存在的每一级都不能是重解析点。</summary>
    private static void VerifyDirectoryChainContainsNoReparsePoints(
        string path,
        bool allowMissingLeaf = false,
        bool mustExist = false,
        bool allowDirectory = false,
        bool directory = false)
    {
        var full = Path.GetFullPath(path);
        var leafExists = File.Exists(full) || Directory.Exists(full);
        if (!leafExists && mustExist)
        {
            throw new DirectoryNotFoundException("守护路径不存在：" + full);
        }

        if (directory && File.Exists(full))
        {
            throw new InvalidDataException("守护目录位置被文件占用：" + full);
        }

        for (var current = full; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("守护路径链路中存在链接或重解析点：" + current);
            }
        }
    }

    private static DirectorySecurity CreateRuntimeDirectorySecurity(bool administratorsMayWrite)
    {
        var security = new DirectorySecurity();
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(SystemSid, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            AdministratorsSid,
            administratorsMayWrite ? FileSystemRights.FullControl : FileSystemRights.ReadAndExecute,
            inherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(UsersSid, FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
        return security;
    }

    /// <summary>锁定目录：只有 SYSTEM 可写，管理员与用户只读。</summary>
    private static void ApplyLockedRuntimeDirectoryAcl(string directory)
    {
        new DirectoryInfo(directory).SetAccessControl(CreateRuntimeDirectorySecurity(administratorsMayWrite: false));
        VerifyLockedRuntimeDirectoryAcl(directory);
    }

    private static void VerifyLockedRuntimeDirectoryAcl(string directory)
    {
        var security = new DirectoryInfo(directory).GetAccessControl();
        VerifyOnlySystemMayWrite(security, directory, requireUsersRead: false);
    }

    /// <summary>锁定文件：SYSTEM 完全控制，管理员只读；需要时普通用户也可读。</summary>
    private static void ApplyLockedRuntimeFileAcl(string path, bool expectEveryoneReadable = false, bool expectLkg = false)
    {
        var security = new FileSecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(SystemSid, FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(AdministratorsSid, FileSystemRights.Read, AccessControlType.Allow));
        if (expectEveryoneReadable)
        {
            security.AddAccessRule(new FileSystemAccessRule(UsersSid, FileSystemRights.Read, AccessControlType.Allow));
        }

        new FileInfo(path).SetAccessControl(security);
        VerifyLockedRuntimeFileAcl(path, expectEveryoneReadable);
    }

    private static void VerifyLockedRuntimeFileAcl(string path, bool expectEveryoneReadable = false, bool writable = false)
    {
        var security = new FileInfo(path).GetAccessControl();
        VerifyOnlySystemMayWrite(security, path, expectEveryoneReadable);
    }

    private static void VerifyOnlySystemMayWrite(FileSystemSecurity security, string path, bool requireUsersRead)
    {
        var usersCanRead = false;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow)
            {
                continue;
            }

            if (!rule.IdentityReference.Equals(SystemSid) && (rule.FileSystemRights & WriteLikeRights) != 0)
            {
                throw new UnauthorizedAccessException($"守护运行文件 ACL 允许 {rule.IdentityReference} 写入或改权限：{path}");
            }

            usersCanRead |= (rule.IdentityReference.Equals(UsersSid) ||
                             rule.IdentityReference.Equals(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null))) &&
                            (rule.FileSystemRights & FileSystemRights.ReadData) != 0;
        }

        if (requireUsersRead && !usersCanRead)
        {
            throw new UnauthorizedAccessException("守护状态文件没有授予普通用户只读权限：" + path);
        }
    }

    /// <summary>
    /// 运行目录 ACL。锁定提交前管理员安装器仍须写入，所以管理员可写；一旦 LocalSystem 已锁定服务，
    /// 再由 SYSTEM 执行时只应用锁定 ACL，绝不放宽。
    /// </summary>
    private static void HardenRuntimeDirectoryAcl(bool createRequiredDirectories = true, bool lockDownForService = false)
    {
        var root = DatabaseGuardianRuntimePaths.RootDirectory;
        if (createRequiredDirectories)
        {
            Directory.CreateDirectory(root);
        }

        if (!Directory.Exists(root))
        {
            return;
        }

        VerifyDirectoryChainContainsNoReparsePoints(root, mustExist: true);
        var locked = IsCurrentProcessLocalSystem() && IsLockedServiceSecurity();
        new DirectoryInfo(root).SetAccessControl(CreateRuntimeDirectorySecurity(administratorsMayWrite: !locked));
        if (lockDownForService && locked)
        {
            ApplyLockedRuntimeSecurityAndVerify();
        }
    }

    /// <summary>SYSTEM 维护事务目录：只有 SYSTEM 可写，管理员只读。</summary>
    private static void HardenSystemMaintenanceDirectoryAcl(string directory)
    {
        EnsureCurrentProcessIsLocalSystem();
        VerifyDirectoryChainContainsNoReparsePoints(directory, mustExist: true);
        var security = new DirectorySecurity();
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(SystemSid, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(AdministratorsSid, FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(directory).SetAccessControl(security);
        VerifyLockedRuntimeDirectoryAcl(directory);
    }

    /// <summary>LocalSystem 把整个运行目录（含恢复目录与主要文件）锁定为只有 SYSTEM 可写并核验。</summary>
    private static void ApplyLockedRuntimeSecurityAndVerify()
    {
        EnsureCurrentProcessIsLocalSystem();
        var root = DatabaseGuardianRuntimePaths.RootDirectory;
        VerifyDirectoryChainContainsNoReparsePoints(root, mustExist: true);
        ApplyLockedRuntimeDirectoryAcl(root);
        foreach (var directory in new[] { DatabaseGuardianRuntimePaths.RecoveryDirectory, DatabaseGuardianRuntimePaths.ControlDirectory })
        {
            if (Directory.Exists(directory))
            {
                EnsureRegularFileSystemEntryOrMissing(directory, expectDirectory: true);
                ApplyLockedRuntimeDirectoryAcl(directory);
            }
        }

        foreach (var (path, everyoneReadable) in new[]
                 {
                     (DatabaseGuardianRuntimePaths.ServiceExecutablePath, true),
                     (DatabaseGuardianRuntimePaths.ConfigurationPath, true),
                     (DatabaseGuardianRuntimePaths.ConfigurationAuthenticationPath, true),
                     (DatabaseGuardianRuntimePaths.StatusPath, true),
                     (DatabaseGuardianRuntimePaths.ControlGuardStatusPath, true)
                 })
        {
            EnsureRegularFileSystemEntryOrMissing(path);
            if (File.Exists(path))
            {
                ApplyLockedRuntimeFileAcl(path, expectEveryoneReadable: everyoneReadable);
            }
        }
    }

    /// <summary>SYSTEM 写出的临时状态文件在替换前：SYSTEM 完全控制，用户只读。</summary>
    internal static void HardenSystemWrittenRuntimeFile(string path)
    {
        DatabaseGuardianRuntimePaths.EnsureRuntimeLeafIsRegularOrMissing(path);
        ApplyLockedRuntimeFileAcl(path, expectEveryoneReadable: true);
    }

    private static void InitializeSecureRuntimeRoot()
    {
        var root = DatabaseGuardianRuntimePaths.RootDirectory;
        VerifyDirectoryChainContainsNoReparsePoints(root);
        EnsureRegularFileSystemEntryOrMissing(root, expectDirectory: true);
        HardenRuntimeDirectoryAcl(createRequiredDirectories: true);
        DatabaseGuardianRuntimePaths.EnsureRuntimeRootIsTrusted();
    }

    private static IDisposable OpenRuntimeRootRenameGuard() => DatabaseGuardianRuntimePaths.OpenRuntimeRootLifetimeGuard();

    private static void RevalidateSecureRuntimeRoot() => DatabaseGuardianRuntimePaths.EnsureRuntimeRootIsTrusted();

    /// <summary>同一时刻只允许一个安装/修复事务。</summary>
    private static IDisposable AcquireInstallLock()
    {
        var timer = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try
            {
                EnsureRegularFileSystemEntryOrMissing(DatabaseGuardianRuntimePaths.InstallLockPath);
                return new FileStream(DatabaseGuardianRuntimePaths.InstallLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException) when (timer.Elapsed < TimeSpan.FromSeconds(20))
            {
                Thread.Sleep(250);
            }
        }
    }

    /// <summary>SYSTEM 原子写入：同目录临时文件、落盘、锁定 ACL 后替换。</summary>
    private static void WriteAtomicSystemFile(string path, byte[] content, bool replaceExisting, bool everyoneReadable = false)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? throw new InvalidDataException("守护文件没有父目录。");
        VerifyDirectoryChainContainsNoReparsePoints(directory, mustExist: true);
        EnsureRegularFileSystemEntryOrMissing(path);
        var temporary = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(content);
                stream.Flush(flushToDisk: true);
            }

            ApplyLockedRuntimeFileAcl(temporary, everyoneReadable);
            if (replaceExisting && File.Exists(path))
            {
                File.Replace(temporary, path, null, ignoreMetadataErrors: false);
            }
            else
            {
                File.Move(temporary, path, overwrite: true);
            }
        }
        finally
        {
            TryDelete(temporary);
        }
    }

    private static void MoveFileAtomically(string source, string destination)
    {
        EnsureRegularFileSystemEntryOrMissing(source);
        EnsureRegularFileSystemEntryOrMissing(destination);
        File.Move(source, destination, overwrite: true);
    }

    /// <summary>复制并以 SHA-256 绑定：源在复制前后不变，副本与源一致，且（给定时）等于期望摘要。</summary>
    private static void CopyBoundFile(string source, string destination, string? expectedSha256)
    {
        EnsureRegularFileSystemEntryOrMissing(source);
        var sourceSha256 = ComputeSha256(source);
        if (expectedSha256 is not null && !string.Equals(sourceSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("源文件摘要与绑定值不一致：" + Path.GetFileName(source));
        }

        File.Copy(source, destination, overwrite: false);
        if (!string.Equals(ComputeSha256(destination), sourceSha256, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(ComputeSha256(source), sourceSha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(destination);
            throw new InvalidDataException("复制后摘要不一致：" + Path.GetFileName(source));
        }
    }

    /// <summary>只删除运行目录下本工具创建的 .install-* / .maintenance-* 事务目录。</summary>
    private static void TryDeleteTransactionDirectorySafely(string directory)
    {
        try
        {
            var full = Path.GetFullPath(directory);
            var name = Path.GetFileName(full);
            if (!string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(DatabaseGuardianRuntimePaths.RootDirectory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) ||
                !(name.StartsWith(".install-", StringComparison.Ordinal) || name.StartsWith(".maintenance-", StringComparison.Ordinal)) ||
                !Directory.Exists(full))
            {
                return;
            }

            VerifyDirectoryChainContainsNoReparsePoints(full, mustExist: true);
            Directory.Delete(full, recursive: true);
        }
        catch
        {
            // 清理失败保留现场供诊断。
        }
    }

    /// <summary>回滚：原先有文件时用已校验的备份恢复，原先没有时删除新文件。</summary>
    private static void RestoreOrRemoveFile(string backup, string target, bool restoreWhenPreviousMissing)
    {
        EnsureRegularFileSystemEntryOrMissing(target);
        if (restoreWhenPreviousMissing)
        {
            if (!File.Exists(backup))
            {
                throw new FileNotFoundException("回滚备份不存在。", backup);
            }

            var temporary = target + $".{Guid.NewGuid():N}.restore";
            CopyBoundFile(backup, temporary, null);
            File.Move(temporary, target, overwrite: true);
            return;
        }

        if (File.Exists(target))
        {
            File.Delete(target);
        }
    }
}
