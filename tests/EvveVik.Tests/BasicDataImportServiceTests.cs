using EvveVik.Application.DTOs;
using EvveVik.Domain.Enums;
using EvveVik.Infrastructure.Data.Repositories;

namespace EvveVik.Tests;

public class BasicDataImportServiceTests
{
    [Theory]
    [InlineData("ntext", 16, 0)]      // text/ntext 不截断（原先截成 16 个字）
    [InlineData("nvarchar", 80, 40)]
    [InlineData("char", 30, 30)]
    public void ImportTextLimitFollowsTheColumnType(string type, int length, int expected) =>
        Assert.Equal(expected, BasicDataImportService.TextLimit(type, length));

    [Theory]
    [InlineData(12, 120041, 120042)]
    public void ProductCodeContinuesInsideTheSupplierBlock(long supplier, long currentMax, long expected) =>
        Assert.Equal(expected, BasicDataImportService.NextProductCode(supplier, currentMax));

    [Theory]
    [InlineData(12, 129999)]   // 号段已满
    [InlineData(0, 0)]         // 没有货商
    public void ProductCodeRefusesAFullBlockOrAnInvalidSupplier(long supplier, long currentMax) =>
        Assert.Throws<InvalidOperationException>(() => BasicDataImportService.NextProductCode(supplier, currentMax));

    [Theory]
    [InlineData(" 6901234567892 ", "", "6901234567892")]
    [InlineData("", "2200001", "2200001")]   // 生鲜散装码
    [InlineData("  ", "", "120001")]        // 按货号生成自编码
    public void BlankBarcodeBecomesBulkCodeOrSelfCode(string barcode, string bulk, string expected) =>
        Assert.Equal(expected, BasicDataImportService.ResolveBarcode(barcode, 120001, bulk));

    [Fact]
    public void RowCodesOverrideTheChosenDefaults()
    {
        var row = new Dictionary<string, string> { ["分类码"] = "305", ["柜组码"] = "abc", ["零售价"] = "12.5" };
        Assert.Equal(305, BasicDataImportService.CodeOrDefault(row, "分类码", 7));
        Assert.Equal(9, BasicDataImportService.CodeOrDefault(row, "柜组码", 9));
        Assert.Equal(3, BasicDataImportService.CodeOrDefault(row, "货商号", 3));
        Assert.Equal(12.5m, BasicDataImportService.Number(row, "零售价"));
    }

    [Fact]
    public void UndoDeletesExactlyTheImportedKeysOfThePlanKind()
    {
        ImportedDataRow Row(long product, long supplier) => new(product, "", "", "", "", 0, 0, 0, supplier, 5, 6);
        var rows = new[] { Row(120001, 12), Row(120002, 12), Row(120002, 12) };

        var (productSql, products) = BasicDataImportService.UndoSet(ImportKind.BasicGoods, rows);
        Assert.Contains("jsptab", productSql);
        Assert.Equal([120001L, 120002L], products);

        var (supplierSql, suppliers) = BasicDataImportService.UndoSet(ImportKind.Supplier, rows);
        Assert.Contains("jbrtab", supplierSql);
        Assert.Equal([12L], suppliers);
    }

    [Fact]
    public void PriceUpdateTouchesOnlyTheChosenPricesInTheChosenMode()
    {
        var retailTruncate = BasicDataImportService.PriceUpdateSql(true, false, true);
        Assert.Contains("[lsj]=ROUND([lsj],1,1)", retailTruncate);
        Assert.DoesNotContain("[dj]", retailTruncate);

        var memberRound = BasicDataImportService.PriceUpdateSql(false, true, false);
        Assert.Contains("[dj]=ROUND([dj],1)", memberRound);
        Assert.DoesNotContain("[lsj]", memberRound);
    }
}
