namespace EvveVik.Application.DatabaseGuardian;

/// <summary>目录排除与程序白名单需要已安装守护支持该配置协议；旧服务先不带这些字段升级。</summary>
public static class DatabaseGuardianWhitelistProtocolPolicy
{
    /// <summary>代码中没有给出白名单协议的起始版本；按永久关闭协议的 1.0.365 取值。</summary>
    public static readonly Version MinimumWhitelistVersion = new(1, 0, 365);

    public static bool SupportsWhitelistConfiguration(string? installedVersion) =>
        Version.TryParse(installedVersion, out var version) &&
        new Version(version.Major, version.Minor, Math.Max(0, version.Build)) >= MinimumWhitelistVersion;

    public static bool HasWhitelistSettings(DatabaseGuardianConfiguration configuration) =>
        (configuration.ExcludedDirectories?.Length ?? 0) > 0 ||
        (configuration.ControlProgramWhitelist?.Length ?? 0) > 0;

    public static bool WhitelistSettingsEqual(DatabaseGuardianConfiguration requested, DatabaseGuardianConfiguration committed)
    {
        static IEnumerable<string> Directories(DatabaseGuardianConfiguration c) =>
            (c.ExcludedDirectories ?? []).Select(path => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)).ToUpperInvariant());
        static IEnumerable<string> Programs(DatabaseGuardianConfiguration c) =>
            (c.ControlProgramWhitelist ?? []).Select(entry =>
                Path.GetFullPath(entry.ExecutablePath).ToUpperInvariant() + "|" + (entry.ExecutableSha256 ?? string.Empty).Trim().ToUpperInvariant());

        return Directories(requested).ToHashSet().SetEquals(Directories(committed)) &&
               Programs(requested).ToHashSet().SetEquals(Programs(committed));
    }
}
