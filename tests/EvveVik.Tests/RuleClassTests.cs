using EvveVik.Application.ProcessTracking;
using EvveVik.Application.ProductCenter;
using EvveVik.Application.Security;

namespace EvveVik.Tests;

public class RuleClassTests
{
    [Theory]
    [InlineData("6901234567892", "120001", true)]    // EAN-13
    [InlineData("6901234567891", "120001", false)]   // 校验位错
    [InlineData("69012345A7892", "120001", false)]   // 非数字
    [InlineData(" ", "120001", false)]
    [InlineData("96385074", "96385074 ", false)]     // 8 位货号本身校验位凑巧成立（读出来带空格），也不是商品条码
    public void OnlyStandardBarcodesAreUploadable(string barcode, string productCode, bool expected) =>
        Assert.Equal(expected, StandardBarcodePolicy.IsUploadable(barcode, productCode));

    [Theory]
    [InlineData(true, 0, "ReceiptManagement", false, "100", true)]    // 总管始终允许
    [InlineData(false, 200, "ProcessPrices", null, "100,200", true)] // 副管默认开放
    [InlineData(false, 200, "ReceiptManagement", null, null, false)] // 收款管理除外
    [InlineData(false, 200, "ExternalTools", true, "100", false)]    // 系统级关闭，单人授权也打不开
    [InlineData(false, 0, "UndoImport", null, "100,200", false)]     // 操作员默认没有
    [InlineData(false, 0, "UndoImport", null, "ALL", true)]
    [InlineData(false, 0, "UndoImport", true, "100,200", true)]      // 单人授权
    public void EmployeeFeaturePermission(bool chief, int role, string feature, bool? employee, string? global, bool expected) =>
        Assert.Equal(expected, EmployeeFeaturePermissionPolicy.IsAllowed(chief, role, feature, employee, global));

    [Fact]
    public void ProcessTreeTakesAllDescendantsAndStopsOnCycles()
    {
        var entries = new List<(int, int)> { (10, 1), (11, 10), (12, 11), (13, 12), (12, 13), (20, 20), (30, 2) };
        Assert.Equal([10, 11, 12, 13], LaunchedProcessTreePolicy.ExpandDescendants([10], entries).Order());
        Assert.Equal([20], LaunchedProcessTreePolicy.ExpandDescendants([20], entries));
    }
}
