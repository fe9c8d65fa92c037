using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using EvveVik.Application.DTOs;
using EvveVik.Infrastructure.Update;
using Microsoft.Extensions.Configuration;

namespace EvveVik.Tests;

public class UpdateServiceTests
{
    [Fact]
    public async Task CheckReadsTheManifestAndHonoursEnabled()
    {
        using var server = LoopbackServer.Start(_ => Encoding.UTF8.GetBytes(
            """{"version":"999.0.0","downloadUrl":"http://127.0.0.1/x.exe","sha256":"AB","releaseNotes":"说明","sequence":7}"""));

        var result = await Service(true, server.Url + "update.json").CheckAsync();
        Assert.True(result.HasUpdate);
        Assert.Equal("发现新版本 999.0.0", result.Message);
        Assert.Equal(7, result.Manifest!.Sequence);

        Assert.False((await Service(false, server.Url + "update.json").CheckAsync()).HasUpdate);
    }

    [Fact]
    public async Task DownloadWithAWrongSha256OrWithoutReleaseAuthorizationIsRefused()
    {
        using var server = LoopbackServer.Start(_ => new byte[200_000]);
        var progress = new List<int>();
        var manifest = new UpdateManifest("9.9.9", server.Url + "EvveVik.App.exe", new string('0', 64), "");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Service(true, server.Url).DownloadAndInstallAsync(manifest, new SynchronousProgress(progress.Add)));
        Assert.Contains("SHA-256", error.Message);
        Assert.Equal(100, progress.Last());

        // 哈希对得上但清单没有发布授权签名：正在运行的程序不启动下载的文件
        var unsigned = manifest with { Sha256 = Convert.ToHexString(SHA256.HashData(new byte[200_000])) };
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => Service(true, server.Url).DownloadAndInstallAsync(unsigned));
        Assert.Contains("发布授权", refused.Message);
    }

    private static UpdateService Service(bool enabled, string url) => new(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["Update:Enabled"] = enabled.ToString(), ["Update:ManifestUrl"] = url })
        .Build());

    private sealed class SynchronousProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }

    /// <summary>测试自己起的本机 HTTP 服务，只监听 127.0.0.1。</summary>
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }

        private LoopbackServer(Func<string, byte[]> body)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = await _listener.GetContextAsync();
                        var bytes = body(context.Request.Url!.AbsolutePath);
                        context.Response.ContentLength64 = bytes.Length;
                        await context.Response.OutputStream.WriteAsync(bytes);
                        context.Response.Close();
                    }
                    catch (Exception) when (!_listener.IsListening) { }
                }
            });
        }

        public static LoopbackServer Start(Func<string, byte[]> body) => new(body);

        public void Dispose() => _listener.Close();
    }
}
