/*
 * Checks a maintenance request to change the guardian configuration before it is applied. Every
 * check throws rather than returning false, so callers learn that a request was accepted only
 * because no exception was raised. ValidateCandidate runs the client path check with path
 * migration refused, then the release check. The path check compares the requested toolbox path
 * against the authenticated process path and, unless migration is allowed, also compares the
 * sealed path against it. The release check requires the request to match the verified release's
 * sequence and hashes, and requires a higher sequence whenever the executable hash changes.
 */
namespace EvveVik.Application.DatabaseGuardian;

public static class DatabaseGuardianMaintenanceAuthorization
{
    /// <summary>
    /// 先校验客户端路径绑定，再校验已验签的发布包。
    /// </summary>
    public static void ValidateCandidate(
        DatabaseGuardianConfiguration sealedConfiguration,
        DatabaseGuardianConfiguration requestedConfiguration,
        string authenticatedClientPath,
        DatabaseGuardianVerifiedRelease verifiedRelease,
        bool allowAuthenticatedPermanentDisable = false)
    {
        // Passing false means the sealed path must also match, so this combined entry point never
        // accepts a path migration.
        ValidateClientPath(sealedConfiguration, requestedConfiguration, authenticatedClientPath, false);
        ValidateVerifiedCandidate(sealedConfiguration, requestedConfiguration, verifiedRelease, allowAuthenticatedPermanentDisable);
    }

    /// <summary>
    /// 校验维护客户端路径绑定。
    /// </summary>
    public static void ValidateClientPath(
        DatabaseGuardianConfiguration sealedConfiguration,
        DatabaseGuardianConfiguration requestedConfiguration,
        string authenticatedClientPath,
        bool allowVerifiedPathMigration = false)
    {
        ArgumentNullException.ThrowIfNull(sealedConfiguration);
        ArgumentNullException.ThrowIfNull(requestedConfiguration);
        // Relative paths are rejected before GetFullPath is called, so the outcome cannot depend
        // on the service's current directory.
        if (string.IsNullOrWhiteSpace(authenticatedClientPath)
            || !Path.IsPathFullyQualified(authenticatedClientPath))
            throw new InvalidDataException("维护客户端真实进程路径无效。");

        // GetFullPath normalizes spellings such as C:\a\.\b.exe to C:\a\b.exe, so equivalent forms
        // compare equal, and the ordinal ignore-case comparison treats differently cased paths as
        // the same.
        var clientPath = Path.GetFullPath(authenticatedClientPath);
        if (string.IsNullOrWhiteSpace(requestedConfiguration.ToolboxExecutablePath)
            || !Path.IsPathFullyQualified(requestedConfiguration.ToolboxExecutablePath)
            || !string.Equals(
                Path.GetFullPath(requestedConfiguration.ToolboxExecutablePath),
                clientPath,
                StringComparison.OrdinalIgnoreCase))
        {
            // A missing, relative or different requested path is treated as invalid data, while a
            // mismatch with the sealed path below is treated as an authorization failure.
            throw new InvalidDataException("维护请求路径与 Windows 返回的真实管理员客户端进程不一致。");
        }

        // 允许已验证的路径迁移时，不要求与封存路径一致。
        if (!allowVerifiedPathMigration
            && (string.IsNullOrWhiteSpace(sealedConfiguration.ToolboxExecutablePath)
                || !Path.IsPathFullyQualified(sealedConfiguration.ToolboxExecutablePath)
                || !string.Equals(
                    Path.GetFullPath(sealedConfiguration.ToolboxExecutablePath),
                    clientPath,
                    StringComparison.OrdinalIgnoreCase)))
        {
            // A sealed path that is missing or relative also ends here, so migration must be
            // allowed explicitly to replace such a value.
            throw new UnauthorizedAccessException("维护客户端路径与当前服务已封存的授权工具箱路径不一致。");
        }
    }

    /// <summary>
    /// 维护请求必须与已验签发布包的序号和程序哈希一致。
    /// </summary>
    public static void ValidateVerifiedCandidate(
        DatabaseGuardianConfiguration sealedConfiguration,
        DatabaseGuardianConfiguration requestedConfiguration,
        DatabaseGuardianVerifiedRelease verifiedRelease,
        bool allowAuthenticatedPermanentDisable = false)
    {
        // All three arguments are checked for null before any comparison runs.
        ArgumentNullException.ThrowIfNull(sealedConfiguration);
        ArgumentNullException.ThrowIfNull(requestedConfiguration);
        ArgumentNullException.ThrowIfNull(verifiedRelease);

        // If the sealed configuration is enabled, the requested one is disabled and the flag is
        // false, the call throws; every other combination passes this step.
        if (RequiresAuthenticatedPermanentDisable(sealedConfiguration, requestedConfiguration)
            && !allowAuthenticatedPermanentDisable)
        {
            throw new InvalidDataException("永久关闭数据库守护必须经过当前工具箱重新认证，并由同一条暂停连接签发一次性授权。");
        }

        // Three values must agree: the signed sequence must equal the requested sequence, and both
        // the signed executable hash and the whole-file hash must equal the requested executable
        // hash, with hex case ignored.
        if (verifiedRelease.Payload.Sequence != requestedConfiguration.ReleaseSequence
            || !string.Equals(
                verifiedRelease.Payload.ExecutableSha256,
                requestedConfiguration.ToolboxExecutableSha256,
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                verifiedRelease.WholeFileSha256,
                requestedConfiguration.ToolboxExecutableSha256,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("维护请求与正式 RSA 发布授权不一致。");
        }

        // For example, with a sealed sequence of 5, a new hash at sequence 5 throws and at
        // sequence 6 passes; an unchanged hash passes this step at any sequence.
        if (!string.Equals(
                requestedConfiguration.ToolboxExecutableSha256,
                sealedConfiguration.ToolboxExecutableSha256,
                StringComparison.OrdinalIgnoreCase)
            && requestedConfiguration.ReleaseSequence <= sealedConfiguration.ReleaseSequence)
        {
            throw new InvalidDataException("工具箱程序身份已变化，但发布序号没有严格单调增加。");
        }
    }

    /// <summary>
    /// This returns true only when the guard is currently enabled and the request turns it off.
    /// </summary>
    public static bool RequiresAuthenticatedPermanentDisable(
        DatabaseGuardianConfiguration sealedConfiguration,
        DatabaseGuardianConfiguration requestedConfiguration)
    {
        ArgumentNullException.ThrowIfNull(sealedConfiguration);
        ArgumentNullException.ThrowIfNull(requestedConfiguration);
        return sealedConfiguration.Enabled && !requestedConfiguration.Enabled;
    }
}
