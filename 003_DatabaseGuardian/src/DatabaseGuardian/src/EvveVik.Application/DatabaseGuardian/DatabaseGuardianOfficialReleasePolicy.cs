/*
 * Builds and checks the fixed download and authorization addresses for a release from a canonical
 * three-part version. Versions are read from an executable's FileVersion and normalized to X.Y.Z,
 * and the address builders accept only that exact form. A recovered authorization must name the
 * same version and the exact executable address built from it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace EvveVik.Application.DatabaseGuardian;

/// <summary>
/// Centralizes bundled-update identity rules.
/// </summary>
public static class DatabaseGuardianOfficialReleasePolicy
{
    public const string UpdateBaseUrl = "http://updates.example:888/updates/solnetix-supplier-import/";

    /// <summary>Bounds the size of the JSON authorization file.</summary>
    public const int MaximumAuthorizationBytes = 128 * 1024;

    /// <summary>
    /// Requires a fully qualified path before reading the file's version resource.
    /// </summary>
    public static string GetNormalizedExecutableVersion(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath) ||
            !Path.IsPathFullyQualified(executablePath))
        {
            throw new InvalidDataException("工具箱程序必须是本机绝对路径。");
        }

        return NormalizeThreePartVersion(
            FileVersionInfo.GetVersionInfo(executablePath).FileVersion);
    }

    /// <summary>Derives X.Y.Z from a version X.Y.Z or X.Y.Z.0.</summary>
    public static string NormalizeThreePartVersion(string? rawVersion)
    {
        if (!Version.TryParse(rawVersion, out var version) ||
            version.Major < 1 ||
            version.Build < 0 ||
            version.Revision is not (-1 or 0))
        {
            throw new InvalidDataException("工具箱 FileVersion 必须是三段版本号，第四段只能为 0。");
        }

        return $"{version.Major}.{version.Minor}.{version.Build}";
    }

    public static Uri GetExecutableUri(string normalizedVersion)
    {
        normalizedVersion = RequireNormalizedVersion(normalizedVersion);
        return new Uri(
            $"{UpdateBaseUrl}SolnetixTool-v{normalizedVersion}.exe",
            UriKind.Absolute);
    }

    /// <summary>
    /// The authorization file sits beside the executable, at its address plus a fixed suffix.
    /// </summary>
    public static Uri GetAuthorizationUri(string normalizedVersion) =>
        new(GetExecutableUri(normalizedVersion).AbsoluteUri + ".release-auth.json",
            UriKind.Absolute);

    public static void EnsureRecoveredAuthorizationMatchesOfficial(
        DatabaseGuardianVerifiedRelease verified,
        string normalizedVersion)
    {
        ArgumentNullException.ThrowIfNull(verified);
        normalizedVersion = RequireNormalizedVersion(normalizedVersion);
        if (!string.Equals(verified.Payload.Version, normalizedVersion, StringComparison.Ordinal))
        {
            throw new InvalidDataException("官网发布授权版本与当前工具箱 FileVersion 不一致。");
        }

        var expectedDownload = GetExecutableUri(normalizedVersion).AbsoluteUri;
        if (!string.Equals(verified.Payload.DownloadUrl, expectedDownload, StringComparison.Ordinal))
        {
            throw new InvalidDataException("官网发布授权未绑定产品固定版本下载地址。");
        }
    }

    private static string RequireNormalizedVersion(string value)
    {
        var normalized = NormalizeThreePartVersion(value);
        if (!string.Equals(value, normalized, StringComparison.Ordinal))
        {
            throw new InvalidDataException("版本化发布地址必须使用无第四段的规范三段版本号。");
        }

        return normalized;
    }
}
