/*
 * Validates guardian configurations used by offline rollback and permanent-disable transitions.
 * Every validation path runs through ValidateProtectionPathStructure, which requires local
 * drive-letter absolute paths both before and after BackupFileGuardianEngine.NormalizeAndValidate.
 * The sealed variant also forbids leftover one-time disable authorization fields, and the rollback
 * variants then demand the enabled or disabled state they apply to. Version gates reduce the
 * installed version to three parts before comparing it.
 */
using System;
using System.IO;
using System.Linq;

namespace EvveVik.Application.DatabaseGuardian;

/// <summary>
/// Validates configurations for offline rollback and the permanent disable
/// transaction, which requires version 1.0.365 or later and an unchanged
/// protection scope.
/// </summary>
public static class DatabaseGuardianOfflineRecoveryPolicy
{
    public const string ValidationArgument = "--database-guardian-validate-offline-recovery";
    private static readonly Version MinimumProtocolVersion = new(1, 0, 365);

    /// <summary>
    /// Allows offline rollback validation only for an authenticated transition from enabled to
    /// disabled on an installed version that supports the permanent-disable protocol. A null
    /// configuration throws before any check runs.
    /// </summary>
    public static bool CanUseOfflineRollbackValidation(
        string installedVersion,
        bool authenticatedPermanentDisableTransition,
        DatabaseGuardianConfiguration previousConfiguration,
        DatabaseGuardianConfiguration requestedConfiguration)
    {
        ArgumentNullException.ThrowIfNull(previousConfiguration);
        ArgumentNullException.ThrowIfNull(requestedConfiguration);
        return authenticatedPermanentDisableTransition &&
            previousConfiguration.Enabled &&
            !requestedConfiguration.Enabled &&
            SupportsPermanentDisableProtocol(installedVersion);
    }

    public static bool SupportsPermanentDisableProtocol(string installedVersion) =>
        TryParseThreePartVersion(installedVersion, out var parsed) &&
        parsed >= MinimumProtocolVersion;

    /// <summary>
    /// Applies when the previous configuration was already disabled, and needs no authenticated
    /// transition.
    /// </summary>
    public static bool CanUseOfflineDisabledRollbackValidation(
        string installedVersion,
        DatabaseGuardianConfiguration previousConfiguration)
    {
        ArgumentNullException.ThrowIfNull(previousConfiguration);
        return !previousConfiguration.Enabled && SupportsPermanentDisableProtocol(installedVersion);
    }

    public static DatabaseGuardianConfiguration ValidateOfflineRollbackConfiguration(
        DatabaseGuardianConfiguration source)
    {
        var normalized = ValidateSealedConfigurationStructure(source);
        if (!normalized.Enabled)
        {
            throw new InvalidDataException("离线回滚校验只适用于上一个仍为启用状态的守护配置。");
        }

        return normalized;
    }

    public static DatabaseGuardianConfiguration ValidateOfflineDisabledRollbackConfiguration(
        DatabaseGuardianConfiguration source)
    {
        var normalized = ValidateSealedConfigurationStructure(source);
        if (normalized.Enabled)
        {
            throw new InvalidDataException("关闭态离线回滚校验只适用于旧配置已经永久关闭的情况。");
        }

        return normalized;
    }

    /// <summary>
    /// A persisted configuration must carry no pending one-time authorization, so a non-zero
    /// process id or a non-blank nonce is rejected.
    /// </summary>
    public static DatabaseGuardianConfiguration ValidateSealedConfigurationStructure(
        DatabaseGuardianConfiguration source)
    {
        var normalized = ValidateProtectionPathStructure(source);
        if (normalized.PermanentDisableAuthorizationProcessId != 0 ||
            !string.IsNullOrWhiteSpace(normalized.PermanentDisableAuthorizationNonce))
        {
            throw new InvalidDataException("已持久化的守护配置不能包含一次性永久关闭授权。");
        }

        return normalized;
    }

    public static DatabaseGuardianConfiguration ValidateProtectionPathStructure(
        DatabaseGuardianConfiguration source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Raw entries are checked before normalization. Null lists count as empty, and a null
        // whitelist entry is checked as an empty path, which fails.
        foreach (var watchDirectory in source.WatchDirectories ?? [])
        {
            ValidateLocalDriveAbsolutePath(watchDirectory, "备份目录");
        }
        foreach (var file in source.ExplicitFiles ?? [])
        {
            ValidateLocalDriveAbsolutePath(file, "指定备份文件");
        }
        foreach (var excludedDirectory in source.ExcludedDirectories ?? [])
        {
            ValidateLocalDriveAbsolutePath(excludedDirectory, "排除目录");
        }
        foreach (var program in source.ControlProgramWhitelist ?? [])
        {
            ValidateLocalDriveAbsolutePath(program?.ExecutablePath ?? string.Empty, "程序白名单路径");
        }

        // The check runs again on the normalized result so that the returned configuration itself
        // obeys the local-drive rule, whatever form normalization leaves the paths in.
        var normalized = BackupFileGuardianEngine.NormalizeAndValidate(source);
        foreach (var watchDirectory in normalized.WatchDirectories)
        {
            ValidateLocalDriveAbsolutePath(watchDirectory, "备份目录");
        }
        foreach (var file in normalized.ExplicitFiles)
        {
            ValidateLocalDriveAbsolutePath(file, "指定备份文件");
        }
        foreach (var excludedDirectory in normalized.ExcludedDirectories)
        {
            ValidateLocalDriveAbsolutePath(excludedDirectory, "排除目录");
        }
        foreach (var program in normalized.ControlProgramWhitelist)
        {
            ValidateLocalDriveAbsolutePath(program.ExecutablePath, "程序白名单路径");
        }

        return normalized;
    }

    /// <summary>
    /// Throws unless both configurations protect the same sets of watched directories, explicit
    /// files, exclusions and whitelisted programs. They must also share the subdirectory flag,
    /// stable seconds, scan interval and copies per type. Set comparison ignores order and letter
    /// case, and an InvalidOperationException raised during validation is rethrown as
    /// InvalidDataException with its message appended.
    /// </summary>
    public static void EnsureProtectionScopeUnchanged(
        DatabaseGuardianConfiguration? previousConfiguration,
        DatabaseGuardianConfiguration? requestedConfiguration)
    {
        DatabaseGuardianConfiguration previous, requested;
        try
        {
            previous = ValidateProtectionPathStructure(previousConfiguration!);
            requested = ValidateProtectionPathStructure(requestedConfiguration!);
        }
        catch (InvalidOperationException exception)
        {
            throw new InvalidDataException(
                "永久关闭事务的原保护范围或请求范围格式不正确：" + exception.Message,
                exception);
        }
        var directoryComparer = StringComparer.OrdinalIgnoreCase;
        var sameDirectories = previous.WatchDirectories.ToHashSet(directoryComparer)
            .SetEquals(requested.WatchDirectories);
        var sameFiles = previous.ExplicitFiles.ToHashSet(directoryComparer)
            .SetEquals(requested.ExplicitFiles);
        var sameExcluded = previous.ExcludedDirectories.ToHashSet(directoryComparer)
            .SetEquals(requested.ExcludedDirectories);
        var sameWhitelist = previous.ControlProgramWhitelist.Select(ProgramIdentity)
            .ToHashSet(directoryComparer)
            .SetEquals(requested.ControlProgramWhitelist.Select(ProgramIdentity));
        if (!sameDirectories ||
            !sameFiles ||
            !sameExcluded ||
            !sameWhitelist ||
            previous.IncludeSubdirectories != requested.IncludeSubdirectories ||
            previous.StableSeconds != requested.StableSeconds ||
            previous.ScanIntervalSeconds != requested.ScanIntervalSeconds ||
            previous.AutomaticCopiesPerType != requested.AutomaticCopiesPerType)
        {
            throw new InvalidDataException(
                "永久关闭事务不能同时更换原备份目录、指定文件、排除目录、程序白名单或扫描参数。");
        }
    }

    /// <summary>
    /// A whitelist identity joins the full path and the hash with a null character, so two entries
    /// match only when both parts match, ignoring case.
    /// </summary>
    private static string ProgramIdentity(DatabaseGuardianProgramWhitelistEntry entry) =>
        Path.GetFullPath(entry.ExecutablePath) + "\0" + entry.ExecutableSha256;

    private static bool TryParseThreePartVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        if (!Version.TryParse(text, out var parsed) ||
            parsed.Build < 0 ||
            parsed.Revision is not (-1 or 0))
        {
            return false;
        }

        version = new Version(parsed.Major, parsed.Minor, parsed.Build);
        return true;
    }

    /// <summary>
    /// Accepts only paths whose root is a drive letter, a colon and a separator, such as D:\data.
    /// Paths starting with two backslashes are rejected first, which covers UNC shares and device
    /// paths. Relative and drive-relative paths fail the fully qualified check.
    /// </summary>
    private static void ValidateLocalDriveAbsolutePath(string path, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(path) ||
            !Path.IsPathFullyQualified(path) ||
            path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            throw new InvalidDataException($"{fieldName}必须是本机盘符绝对路径：{path}");
        }

        var root = Path.GetPathRoot(Path.GetFullPath(path));
        if (string.IsNullOrWhiteSpace(root) ||
            root.Length != 3 ||
            !char.IsAsciiLetter(root[0]) ||
            root[1] != ':' ||
            (root[2] != Path.DirectorySeparatorChar && root[2] != Path.AltDirectorySeparatorChar))
        {
            throw new InvalidDataException($"{fieldName}必须是本机盘符绝对路径：{path}");
        }
    }
}
