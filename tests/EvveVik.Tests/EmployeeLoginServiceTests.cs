using EvveVik.Infrastructure.Data.Repositories;

namespace EvveVik.Tests;

public class EmployeeLoginServiceTests
{
    [Theory]
    [InlineData(102, 100)]
    [InlineData(200, 200)]
    [InlineData(300, 0)]
    public void JiaweiPostMapsToRole(int code, int role) => Assert.Equal(role, EmployeeLoginService.MapRole(code));

    [Theory]
    [InlineData(null, false, false)]
    [InlineData("000000000000000000019", false, true)]  // 第 20 位：同条码系列，其后的位不影响
    [InlineData("0000000000000000001", true, false)]    // 第 19 位：一品多商；不足 20 位按 0 补齐
    public void ProductModeReadsCharacters19And20(string? value, bool multipleSuppliers, bool sameBarcodeSeries) =>
        Assert.Equal((multipleSuppliers, sameBarcodeSeries), EmployeeLoginService.ParseProductMode(value));
}
