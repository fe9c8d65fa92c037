using System.Net;
using System.Net.Sockets;
using EvveVik.App.ViewModels;
using EvveVik.Application.DTOs;
using EvveVik.Application.Security;
using EvveVik.Infrastructure.Configuration;
using EvveVik.Infrastructure.Data.Excel;
using EvveVik.Infrastructure.Data.SqlServer;

namespace EvveVik.Tests;

[Collection("settings.json")]
public sealed class MainViewModelTests
{
    // 程序注册的真实服务；导入、登录、更新服务本测试的路径用不到
    private static MainViewModel CreateViewModel() =>
        new(new SolnetixConnectionFactory(new SolnetixIniParser()), new ImportFileReader(), null!, null!, new UserSettingsStore(), null!);

    [Fact]
    public void LauncherPasswordCipherRoundTripsWithFreshIv()
    {
        var first = MainViewModel.EncryptSharedPassword("密码123");
        var second = MainViewModel.EncryptSharedPassword("密码123");
        Assert.NotEqual(first, second);
        var launcher = new SoftwareLauncher(1, "佳为后台", @"D:\jwpos\jv800.exe", "", 1, true, true, "1001", first, 1500);
        Assert.Equal("密码123", CreateViewModel().GetSoftwarePassword(launcher));
    }

    [Theory]
    [InlineData("123 - 名称", 123L)]
    [InlineData("名称", 0L)]
    public void ParseLeadingNumberReadsCodeBeforeSeparator(string text, long expected) =>
        Assert.Equal(expected, MainViewModel.ParseLeadingNumber(text));

    [Theory]
    [InlineData("int", 10, 0, 2147483647d)]
    [InlineData("decimal", 5, 2, 999.99)]
    [InlineData("numeric", 2, 2, 0d)]      // 没有整数位
    public void GetNumericTypeMaximumGivesColumnCapacity(string type, int precision, int scale, double expected) =>
        Assert.Equal(expected, MainViewModel.GetNumericTypeMaximum(type, precision, scale), 6);

    [Fact]
    public void MaintenanceFullAccessOpensEveryFeatureUntilCleared()
    {
        var vm = CreateViewModel();
        Assert.False(vm.CanProcessPrices || vm.CanUseExternalTools || vm.CanUseReceiptManagement);
        vm.SetMaintenanceFullAccess(true);
        Assert.True(vm.IsChiefManager && vm.CanProcessPrices && vm.CanUseExternalTools && vm.CanUseReceiptManagement);
        Assert.Equal("维护人员（临时全权限）", vm.CurrentEmployeeRoleName);
        vm.SetMaintenanceFullAccess(false);
        Assert.False(vm.CanManagePackaging);
    }

    [Fact]
    public async Task InitializeProbesSavedStoresAndSelectsTheLastOne()
    {
        // 本机回环上一个接受后立刻断开的端口：检测很快失败，不连任何数据库
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () => { while (true) (await listener.AcceptTcpClientAsync()).Dispose(); });
        var server = $"127.0.0.1,{((IPEndPoint)listener.LocalEndpoint).Port}";
        var settings = new UserSettingsStore();
        var first = new SolnetixConnectionInfo(1, "127.0.0.1", server, "", "一店");
        var last = new SolnetixConnectionInfo(2, "127.0.0.1", server, "", "二店");
        await settings.SaveSuccessfulStoreAsync(first);
        await settings.SaveSuccessfulStoreAsync(last);
        var vm = CreateViewModel();

        Assert.False(await vm.InitializeAsync());
        Assert.Contains(vm.Stores, x => x.StoreNumber == 1);
        Assert.All(vm.Stores, x => Assert.False(x.IsReachable));
        Assert.Equal(2, vm.SelectedStore?.StoreNumber);
        Assert.True(vm.IsConnectionSettingsVisible);
    }

    [Theory]
    [InlineData("货商号,货商名\n1,甲\n2,乙\n", true)]
    [InlineData("货商号,货商名\n1,甲\nx,乙\n", false)]
    public async Task ImportFilePreviewAllowsImportOnlyWithoutErrorRows(string csv, bool canImport)
    {
        var path = Path.Combine(TestEnvironment.TempDirectory(), "货商.csv");
        await File.WriteAllTextAsync(path, csv);
        var vm = CreateViewModel();
        vm.SelectedImportKind = EvveVik.Domain.Enums.ImportKind.Product; // 按表头认出是货商资料

        await vm.LoadImportFileAsync(path);

        Assert.Equal(2, vm.PreviewRows.Count);
        Assert.Equal(canImport, vm.CanExecuteImport);
        Assert.False(vm.CurrentFileImported);
        Assert.Equal(EvveVik.Domain.Enums.ImportKind.Supplier, vm.SelectedImportKind);
    }
}
