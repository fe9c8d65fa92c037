namespace EvveVik.Application.DatabaseGuardian;

/// <summary>主守护服务 ImagePath 的参数形式：1.0.364 起绑定配置摘要，之前只有固定开关。</summary>
public static class DatabaseGuardianServiceCommandPolicy
{
    public const string ServiceSwitch = "--database-guardian-service";
    public const string ConfigurationSwitch = "--configuration-sha256";

    public static string BuildCanonicalArguments(string configurationSha256)
    {
        if (!IsSha256(configurationSha256))
        {
            throw new ArgumentException("配置摘要必须是 64 位十六进制值。", nameof(configurationSha256));
        }

        return ServiceSwitch + " " + ConfigurationSwitch + " " + configurationSha256.ToUpperInvariant();
    }

    public static bool TryParseCanonicalArguments(string? arguments, out string? configurationSha256)
    {
        configurationSha256 = null;
        var parts = (arguments ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 ||
            !string.Equals(parts[0], ServiceSwitch, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(parts[1], ConfigurationSwitch, StringComparison.OrdinalIgnoreCase) ||
            !IsSha256(parts[2]))
        {
            return false;
        }

        configurationSha256 = parts[2].ToUpperInvariant();
        return true;
    }

    public static bool IsLegacyArguments(string? arguments) =>
        string.Equals((arguments ?? string.Empty).Trim(), ServiceSwitch, StringComparison.OrdinalIgnoreCase);

    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
