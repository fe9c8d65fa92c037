using System.Net;
using EvveVik.App;
using EvveVik.Application.ProductCenter;

namespace EvveVik.Tests;

public class ProductDataCenterTests
{
    private static ProductUploadRow Row(string name = "可乐", decimal retail = 3m, decimal purchase = 2m, string supplier = "供应商") =>
        new("120001", "6901234567892", name, "500ml", "瓶", purchase, retail, 2.8m, 24m, "可口可乐", "中国", "1", "饮料", "1", "一柜", "12", supplier,
            "12", "KL", "碳酸饮料", "", false, new DateTime(2024, 1, 1), 0, "");

    [Fact]
    public void UploadScoreCompletenessAndRowHash()
    {
        var empty = new ProductUploadRow("1", "6901234567892", "", "", "", 0, 0, 0, 0, "", "", "", "", "", "", "", "", "", "", "", "", false, null, 0, "");
        Assert.Equal((20, 95, 73), (ProductDataCenterService.Score(empty), ProductDataCenterService.Score(Row()), ProductDataCenterService.Score(Row(name: ""))));

        // 选主行：有品名的压过一切，其次按规格、单位、品牌产地……的完整度
        ProductDataCenterService.RawProduct Raw(string name, bool full) => new("1", "6901234567892", name, full ? "500ml" : "", full ? "瓶" : "",
            0, 0, 0, 0, full ? 140015 : 0, "", "", "", full ? "12" : "", full ? "KL" : "", full ? "碳酸" : "", false, null);
        Assert.Equal((134, 100, 34), (ProductDataCenterService.DataCompleteness(Raw("可乐", true)),
            ProductDataCenterService.DataCompleteness(Raw("可乐", false)), ProductDataCenterService.DataCompleteness(Raw("", true))));

        // 变化检测只看上传的资料：进价、货商、修改时间变了不算变化；售价、品名变了才重传
        var hash = ProductDataCenterService.Hash(Row());
        Assert.Equal(hash, ProductDataCenterService.Hash(Row(purchase: 9m, supplier: "别家") with { ModifiedAt = DateTime.Now, Score = 95 }));
        Assert.NotEqual(hash, ProductDataCenterService.Hash(Row(retail: 3.5m)));
        Assert.NotEqual(hash, ProductDataCenterService.Hash(Row(name: "雪碧")));
    }

    [Fact]
    public void SafeChangesFillOnlyWhatThePlatformHasAndPreTickEmptyLocalFields()
    {
        var local = new LocalProductInfo(true, 120001, "6901234567892", "可乐", "", "瓶", 0, "", "", "", "", "");
        var platform = new PlatformProductDetail(true, "6901234567892", ["6901234567892"], " 可乐 ", "500ml", "罐", 24.5m, "可口可乐", "", "12", "KL", "", 90, "");

        var changes = ProductDataCenterService.GetSafeChanges(local, platform);

        Assert.Equal(["specification", "unit", "packQuantity", "brand", "shelfLife", "mnemonic"], changes.Select(x => x.Key));
        Assert.Equal(("本地为空", "0", "24.5"), (changes[0].LocalValue, changes[2].LocalValue, changes[2].PlatformValue));
        // 本地为空或为 0 的字段默认勾选；本地已有不同值（单位）要用户自己决定
        Assert.Equal(["specification", "packQuantity", "brand", "shelfLife", "mnemonic"],
            changes.Select(x => new SelectableProductChange(x)).Where(x => x.IsSelected).Select(x => x.Key));
    }

    [Theory]
    [InlineData(null, 1, 6)]
    [InlineData(null, 9, 60)]
    [InlineData(10, 5, 10)]   // Retry-After 优先
    [InlineData(1, 0, 2)]     // 不短于 2 秒
    [InlineData(120, 0, 90)]  // 不长于 90 秒
    public void RequestBackOffSchedule(int? retryAfterSeconds, int attempt, int expectedSeconds) =>
        Assert.Equal(TimeSpan.FromSeconds(expectedSeconds),
            ProductDataCenterService.NormalizeRetryDelay(retryAfterSeconds is { } s ? TimeSpan.FromSeconds(s) : null, attempt));

    [Theory]
    [InlineData(429, "", true)]
    [InlineData(503, "{\"message\":\"请求过于频繁\"}", true)]
    [InlineData(400, "Too Many Requests", true)]
    [InlineData(500, "内部错误", false)]
    public void RateLimitIsRecognisedByStatusOrText(int status, string body, bool expected) =>
        Assert.Equal(expected, ProductDataCenterService.IsRateLimited((HttpStatusCode)status, body));

    [Fact]
    public async Task RegionCacheRoundTripIgnoresCaseOfDatabaseId()
    {
        var id = "Db" + Guid.NewGuid().ToString("N");
        var region = new CustomerRegion("广东省", "东莞市", "东莞市", "长安镇");
        await ProductRegionLocalCache.SaveAsync(id, region);
        Assert.Equal(region, await ProductRegionLocalCache.LoadAsync(" " + id.ToLowerInvariant() + " "));

        var moved = region with { Town = "虎门镇" };
        await ProductRegionLocalCache.SaveAsync(id.ToUpperInvariant(), moved);
        Assert.Equal(moved, await ProductRegionLocalCache.LoadAsync(id));

        await ProductRegionLocalCache.SaveAsync("Other" + id, new CustomerRegion("广东省", "", "", ""));
        Assert.False((await ProductRegionLocalCache.LoadAsync("Other" + id)).CanCompare);
    }
}
