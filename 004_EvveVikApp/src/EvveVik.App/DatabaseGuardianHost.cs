using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EvveVik.App;

/// <summary>以 Windows 服务方式承载主守护 Worker（--database-guardian-service）。</summary>
internal static class DatabaseGuardianHost
{
    public static async Task RunServiceAsync(string? configurationSha256)
    {
        var builder = Host.CreateDefaultBuilder();
        builder.UseContentRoot(AppContext.BaseDirectory);
        builder.UseWindowsService(options => options.ServiceName = "LanletoSolnetixDatabaseGuardian");
        builder.ConfigureLogging(logging => logging.ClearProviders());
        // 旧版（1.0.364 前）服务参数不带配置摘要：Worker 以空摘要运行，LoadVerifiedRuntimeConfiguration 会拒绝配置并保持失败关闭。
        builder.ConfigureServices(services =>
            services.AddHostedService(_ => new DatabaseGuardianWorker(configurationSha256 ?? string.Empty)));
        using var host = builder.Build();
        await host.RunAsync().ConfigureAwait(false);
    }
}
