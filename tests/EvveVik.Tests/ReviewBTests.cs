using EvveVik.Infrastructure.Data.Repositories;

namespace EvveVik.Tests;

public class ReviewBTests
{
    [Theory]
    [InlineData("ntext", 16, 0)]      // text/ntext 不截断（原先截成 16 个字）
    [InlineData("text", 16, 0)]
    [InlineData("nvarchar", 80, 40)]
    [InlineData("char", 30, 30)]
    public void ImportTextLimitFollowsTheColumnType(string type, int length, int expected) =>
        Assert.Equal(expected, BasicDataImportService.TextLimit(type, length));
}
