using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvveVik.App;
using EvveVik.App.ViewModels;

namespace EvveVik.Tests;

public class ReceiptTests
{
    [Theory]
    [InlineData("dgwj", true)]      // 拼音首字母：东莞五金，莞是 GB2312 二级字
    [InlineData("五金", true)]      // 原文，只有原文那一半能匹配
    [InlineData("xyz", false)]
    [InlineData("", true)]
    public void SearchMatchesTextPinyinInitialsAndAmounts(string query, bool expected) =>
        Assert.Equal(expected, ReceiptSearch.Match(query, "SJ2025000001", "东莞五金", 1250m.ToString("0.00")));

    [Theory]
    [InlineData("", true)]
    [InlineData("a", false)]
    [InlineData("ab", true)]
    [InlineData("五", true)]
    public void SearchWaitsForTwoKeyCharactersUnlessChinese(string query, bool expected) =>
        Assert.Equal(expected, ReceiptSearch.Ready(query));

    [Fact]
    public void LeshuaFormIsSignedWithSortedMd5AndRepliesAreVerified()
    {
        var form = new SortedDictionary<string, string>(StringComparer.Ordinal) { ["service"] = "get_tdcode", ["amount"] = "100", ["merchant_id"] = "M1" };
        var sign = (string)Static("Sign", form, "K")!;
        Assert.Equal(Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("amount=100&merchant_id=M1&service=get_tdcode&key=K"))), sign);

        var reply = new Dictionary<string, string>(form) { ["sign"] = sign.ToLowerInvariant(), ["resp_code"] = "0", ["leshua"] = "x" };
        Assert.True((bool)Static("Verify", reply, "K")!);
        reply["amount"] = "1";
        Assert.False((bool)Static("Verify", reply, "K")!);
        reply.Remove("sign");
        Assert.False((bool)Static("Verify", reply, "K")!);
    }

    [Fact]
    public async Task RelayItemsAreHmacSignedAndTamperedItemsAreSkipped()
    {
        // RFC 4231 第 2 组
        Assert.Equal("5BDCC146BF60754E6A042426089575C75A003F089D2739839DEC58B964EC3843", Static("RelayHmac", "Jefe", "what do ya want for nothing?"));

        const string db = "DB0123456789ABCDEF", secret = "secret-0123456789", token = "TOKEN1";
        var canonical = string.Join("\n", db, token, "P0000001", "M123", "WECHAT", "1250", "PAID", "G1", "C1", "2025-01-02 03:04:05");
        string Items(int fen) => $$"""[{"status":"PAID","paymentNo":"P0000001","merchantId":"M123","channel":"WECHAT","amountFen":{{fen}},"gatewayOrderNo":"G1","channelTransactionNo":"C1","paidAt":"2025-01-02 03:04:05","signature":"{{Static("RelayHmac", secret, canonical)}}"}]""";
        var identity = Activator.CreateInstance(typeof(ReceiptService).GetNestedType("RelayIdentity", BindingFlags.NonPublic)!, db, secret);
        var apply = typeof(ReceiptService).GetMethod("ApplyRelayItemsAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Task Apply(int fen) => (Task)apply.Invoke(Service(), [identity, 7L, token, JsonDocument.Parse(Items(fen)).RootElement, CancellationToken.None])!;

        await Apply(1);                                           // 金额被改：验签不过，不入账
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Apply(1250));
        Assert.Equal("请先登录数据库。", ex.Message);             // 验签通过：走到入账，要连数据库
    }

    [Fact]
    public async Task BadInputIsRefusedBeforeTheDatabase()
    {
        var service = Service();
        var line = new ReceiptLineRow(1, "打印纸", "", "箱", 1, 10, 0);
        async Task<string> Refused(Func<Task> job) => (await Assert.ThrowsAsync<InvalidOperationException>(job)).Message;

        Assert.Equal("请输入至少2个字的作废原因。", await Refused(() => service.VoidAsync(1, " 错 ")));
        Assert.Equal("收款金额必须大于0。", await Refused(() => service.AddPaymentAsync(1, 0, "现金", "", "", false)));
        Assert.Equal("收据明细必须为1到8行。", await Refused(() => service.SaveAsync("MANUAL", "", "长沙五金", DateTime.Today, Enumerable.Repeat(line, 9).ToList(), "")));
        Assert.Equal("请检查项目名称、数量和单价。", await Refused(() => service.SaveAsync("MANUAL", "", "长沙五金", DateTime.Today, [line with { Quantity = 0 }], "")));
    }

    // 未登录的主视图模型：一连数据库就报“请先登录数据库。”，用来分辨服务是否走到了数据库这一步
    private static ReceiptService Service() => new((MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel)));

    private static object? Static(string name, params object[] args) =>
        typeof(ReceiptService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
}
