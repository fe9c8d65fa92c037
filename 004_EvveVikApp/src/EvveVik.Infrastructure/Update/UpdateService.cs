using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using EvveVik.App;
using EvveVik.Application.DatabaseGuardian;
using EvveVik.Application.DTOs;
using EvveVik.Application.Interfaces;
using Microsoft.Extensions.Configuration;

namespace EvveVik.Infrastructure.Update;

/// <summary>
/// 自动更新：按 Update:ManifestUrl 读取更新清单，版本更高才提示；
/// 下载新程序并核对 SHA-256 和发布授权签名，写好 SelfUpdateRequest 后以 --apply-self-update 交给新程序替换旧程序。
/// 它编进程序自身的项目，因为 SelfUpdateRequest 是程序内部类型。
/// </summary>
public sealed class UpdateService(IConfiguration configuration) : IUpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly JsonSerializerOptions ManifestJson = new() { PropertyNameCaseInsensitive = true };

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (!bool.TryParse(configuration["Update:Enabled"], out var enabled) || !enabled)
            return new UpdateCheckResult(false, null, "自动更新已关闭");
        var url = configuration["Update:ManifestUrl"];
        if (string.IsNullOrWhiteSpace(url))
            return new UpdateCheckResult(false, null, "未配置更新地址");

        await using var stream = await Http.GetStreamAsync(url, cancellationToken);
        var manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(stream, ManifestJson, cancellationToken)
            ?? throw new InvalidOperationException("更新清单为空。");
        var current = typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);
        return IsNewer(manifest.Version, current)
            ? new UpdateCheckResult(true, manifest, "发现新版本 " + manifest.Version)
            : new UpdateCheckResult(false, manifest, "已是最新版本");
    }

    public async Task DownloadAndInstallAsync(UpdateManifest manifest, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        var directory = Path.Combine(Path.GetTempPath(), "EvveVik", "update", DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(directory);
        var fileName = Path.GetFileName(new Uri(manifest.DownloadUrl).LocalPath);
        var package = Path.Combine(directory, fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? fileName : "EvveVik.App.exe");

        using (var response = await Http.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var target = File.Create(package);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                if (total > 0) progress?.Report((int)(received * 100 / total));
            }
        }
        progress?.Report(100);

        string actual;
        await using (var file = File.OpenRead(package))
            actual = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken));
        if (!string.Equals(actual, manifest.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(package);
            throw new InvalidOperationException("下载的更新文件校验失败（SHA-256 不一致），已放弃安装。");
        }
        // 启动下载的程序之前，由正在运行的程序核验发布授权：签名须绑定这个文件，序号不低于清单的发布序号
        DatabaseGuardianReleaseAuthorizationVerifier.VerifyProductionCandidate(package, manifest.SignedEnvelope ?? string.Empty, manifest.Sequence);

        var request = new SelfUpdateRequest(
            1,
            DateTimeOffset.UtcNow,
            package,
            Environment.ProcessPath ?? throw new InvalidOperationException("无法确定当前程序路径。"),
            actual,
            manifest.Sequence,
            manifest.SignedEnvelope ?? string.Empty,
            Environment.ProcessId,
            Path.Combine(directory, "ready.flag"),
            Path.Combine(directory, "startup-confirmation.json"),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
            Path.Combine(directory, "update.log"),
            AppContext.BaseDirectory);
        var requestPath = Path.Combine(directory, "self-update-request.json");
        await File.WriteAllTextAsync(requestPath, JsonSerializer.Serialize(request), cancellationToken);

        // 正在运行的旧程序文件不能被覆盖，所以由下载好的新程序执行替换
        var start = new ProcessStartInfo(package) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
        start.ArgumentList.Add("--apply-self-update");
        start.ArgumentList.Add(requestPath);
        using var _ = Process.Start(start) ?? throw new InvalidOperationException("无法启动更新程序。");
    }

    /// <summary>只比较前三段（主.次.修订），清单版本更高才算有更新；前缀 v 忽略。</summary>
    internal static bool IsNewer(string? manifestVersion, Version current)
    {
        var text = manifestVersion?.Trim().TrimStart('v', 'V') ?? string.Empty;
        if (!Version.TryParse(text.Contains('.') ? text : text + ".0", out var offered)) return false;
        static Version Three(Version v) => new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0));
        return Three(offered) > Three(current);
    }
}
