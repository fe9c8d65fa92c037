using System.Collections;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Security.Cryptography;
using System.Text.Json;
using EvveVik.App;
using EvveVik.Domain.Enums;
using EvveVik.Infrastructure.Data.Excel;

namespace EvveVik.Tests;

public class AppStartTests
{
    [Fact]
    public async Task SecondInstanceIsNotPrimaryAndItsActivationReachesTheFirst()
    {
        var key = "evvevik-test-" + Guid.NewGuid().ToString("N")[..12];
        Assert.False(await SingleInstanceCoordinator.TryActivateExistingAsync(TimeSpan.FromMilliseconds(300), key));

        using var first = new SingleInstanceCoordinator(key);
        using var second = new SingleInstanceCoordinator(key);
        Assert.True(first.TryBecomePrimary());
        Assert.False(second.TryBecomePrimary());

        var activated = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        first.StartActivationServer(() => activated.TrySetResult());
        Assert.True(await SingleInstanceCoordinator.TryActivateExistingAsync(TimeSpan.FromSeconds(5), key));
        await activated.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task TwoChatServicesFindEachOtherOnLoopbackAndExchangeTextAndFiles()
    {
        int portA = FreeUdpPort(), portB = FreeUdpPort();
        using var b = new LanChatService(portB, []);
        using var a = new LanChatService(portA, [new IPEndPoint(IPAddress.Loopback, portB)]);
        var unread = 0;
        b.UnreadChanged += count => Volatile.Write(ref unread, count);
        b.Start(1, "1001", "张三", "一号店");
        a.Start(1, "1002", "李四", "一号店");
        await WaitUntilAsync(() => a.Peers.Count == 1 && b.Peers.Count == 1);

        var file = Path.Combine(TestEnvironment.TempDirectory(), "价目表.txt");
        await File.WriteAllTextAsync(file, "苹果 5.00");
        await a.SendTextAsync(b.SelfId, "你好");
        await a.SendFileAsync(b.SelfId, file);
        await WaitUntilAsync(() => b.Messages.Count == 2 && Volatile.Read(ref unread) == 2);

        var messages = b.Messages.OrderBy(x => x.Kind).ToArray();
        Assert.All(messages, x => Assert.True(x.Incoming));
        Assert.Contains("李四", messages[0].SenderName);
        Assert.Equal("价目表.txt", messages[0].FileName);
        Assert.Equal("苹果 5.00", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(messages[0].FileData)));
        Assert.Equal("你好", messages[1].Text);
        b.MarkRead();
        Assert.Equal(0, b.UnreadCount);

        a.Stop();
        await WaitUntilAsync(() => b.Peers.Count == 0);
        await Assert.ThrowsAsync<InvalidOperationException>(() => b.SendTextAsync(a.SelfId, "还在吗"));
    }

    [Fact]
    public async Task SelfUpdateSwapsTheProgramWhenTheNewVersionConfirmsItsStart()
    {
        var (_, request, target, _) = PrepareUpdate(ConfirmingScript);
        Assert.Equal(SelfUpdateHelper.Succeeded, await SelfUpdateHelper.SwapAsync(request, TimeSpan.FromSeconds(20)));
        Assert.Equal(ConfirmingScript, await File.ReadAllTextAsync(target));
        Assert.False(File.Exists(target + ".update-backup"));
    }

    [Theory]
    [InlineData(SelfUpdateHelper.RolledBack)]
    [InlineData(SelfUpdateHelper.HashMismatch)]
    [InlineData(SelfUpdateHelper.Failed)] // 请求没有发布授权签名
    public async Task SelfUpdateKeepsTheOldProgramWhenTheNewOneFailsOrIsNotTheExpectedSignedFile(int expected)
    {
        var (requestPath, request, target, oldContent) = PrepareUpdate("#!/bin/sh\n# 新版本启动即退出，不写确认\n", expected == SelfUpdateHelper.HashMismatch);
        Assert.Equal(expected, expected == SelfUpdateHelper.RolledBack
            ? await SelfUpdateHelper.SwapAsync(request, TimeSpan.FromSeconds(20))
            : await SelfUpdateHelper.RunAsync(requestPath, TimeSpan.FromSeconds(20)));
        Assert.Equal(oldContent, await File.ReadAllTextAsync(target));
        Assert.False(File.Exists(target + ".update-backup"));
    }

    [Fact]
    public void ToolPackageExtractionKeepsFilesAlreadyInTheFolder()
    {
        var root = TestEnvironment.TempDirectory();
        var package = Path.Combine(TestEnvironment.TempDirectory(), "label.zip");
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "Print.exe", "模板/默认.fr3", "../outside.txt" })
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write("新");
            }
        }
        File.WriteAllText(Path.Combine(root, "Print.exe"), "门店原有");

        Assert.Equal(1, ExternalToolPackageService.ExtractWithoutOverwrite(package, root));
        Assert.Equal("门店原有", File.ReadAllText(Path.Combine(root, "Print.exe")));
        Assert.Equal("新", File.ReadAllText(Path.Combine(root, "模板", "默认.fr3")));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(root)!, "outside.txt")));
    }

    [Fact]
    public async Task ImportTemplateShippedInTheProgramIsReadAsAProductSheet()
    {
        using var resources = typeof(SelfUpdateHelper).Assembly.GetManifestResourceStream("EvveVik.App.g.resources")!;
        using var reader = new ResourceReader(resources);
        var entry = reader.Cast<DictionaryEntry>().Single(x =>
            string.Equals(Uri.UnescapeDataString((string)x.Key), "assets/佳为供货商资料导入模板.xls", StringComparison.OrdinalIgnoreCase));
        var path = Path.Combine(TestEnvironment.TempDirectory(), "模板.xls");
        await using (var file = File.Create(path)) ((Stream)entry.Value!).CopyTo(file);

        var plan = await new ImportFileReader().ReadAsync(path, ImportKind.Supplier);
        Assert.Equal(ImportKind.Product, plan.Kind);
        Assert.Empty(plan.Rows);
        Assert.Contains("条码", plan.Headers);
    }

    private const string ConfirmingScript = """
        #!/bin/sh
        if [ "$1" = "--confirm-self-update-startup" ]; then
          printf '{"ProtocolVersion":1,"ConfirmedAtUtc":"2026-01-01T00:00:00+00:00","Nonce":"%s","ProcessId":%s,"ExecutablePath":"%s"}' "$3" "$$" "$0" > "$2"
        fi

        """;

    private static (string RequestPath, SelfUpdateRequest Request, string Target, string OldContent) PrepareUpdate(string newContent, bool wrongHash = false)
    {
        var directory = TestEnvironment.TempDirectory();
        var target = Path.Combine(directory, "app", "EvveVik.App");
        var source = Path.Combine(directory, "download", "EvveVik.App");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        const string oldContent = "#!/bin/sh\n# 旧版本\n";
        File.WriteAllText(target, oldContent);
        File.WriteAllText(source, newContent);
        foreach (var path in new[] { target, source })
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(source)));
        var request = new SelfUpdateRequest(1, DateTimeOffset.UtcNow, source, target, wrongHash ? new string('0', 64) : hash,
            1, string.Empty, 0, Path.Combine(directory, "ready.flag"), Path.Combine(directory, "confirm.json"),
            Guid.NewGuid().ToString("N"), Path.Combine(directory, "update.log"), directory);
        var requestPath = Path.Combine(directory, "request.json");
        File.WriteAllText(requestPath, JsonSerializer.Serialize(request));
        return (requestPath, request, target, oldContent);
    }

    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "等待超时");
            await Task.Delay(50);
        }
    }
}
