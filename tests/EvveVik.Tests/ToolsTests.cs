using EvveVik.App;

namespace EvveVik.Tests;

// 经营看板、看板配置、分类行、注册申请码、程序资料备份。
// 打包导入表头识别（PackagingWindow.ReadPackageRows）、后台分类码分配（BackendWindow）和 DeepSeek 回答提取
// （DeepSeekQueryWindow.ExtractAnswer/NewSuffix/IsSameConversation）都写在 WPF 窗口类里，测试宿主加载不了这些类，不在此测。
public class ToolsTests
{
    [Theory]
    [InlineData("日报", "2026-03-18 15:30", "2026-03-18", "2026-03-19", "2026-03-17")]
    [InlineData("周报", "2026-03-18", "2026-03-16", "2026-03-23", "2026-03-09")]
    [InlineData("周报", "2026-03-22", "2026-03-16", "2026-03-23", "2026-03-09")]
    [InlineData("月报", "2026-03-18", "2026-03-01", "2026-04-01", "2026-02-01")]
    public void Dashboard_period_ranges(string type, string anchor, string from, string to, string previous)
    {
        var range = BusinessDashboardService.Range(type, DateTime.Parse(anchor));
        Assert.Equal((DateTime.Parse(from), DateTime.Parse(to), DateTime.Parse(previous)), range);
    }

    [Fact]
    public void Dashboard_report_grades_ABC_by_cumulative_sales_and_splits_quadrants_by_averages()
    {
        static BusinessDashboardService.ProductMetric P(long code, decimal sales, decimal cost) =>
            new(code, "商品" + code, 1, 1, 1, 10, sales, cost, 0, 0, null);
        var products = new List<BusinessDashboardService.ProductMetric> { P(1, 700, 630), P(2, 200, 100), P(3, 100, 50) };
        var empty = new Dictionary<long, string>();
        var text = BusinessDashboardService.BuildReport("日报", new DateTime(2026, 3, 18), new DateTime(2026, 3, 19),
            (1000m, 780m, 1000m, 0m, 3), (0m, 0m, 0m, 0m, 0), (0m, 0m, 0m, 0m, 0), products, (empty, empty, empty),
            (new List<(int, decimal, int)>(), new List<(int, decimal, int)>()), [], new DashboardConfig());

        Assert.Contains("[A] 1 商品1", text);
        Assert.Contains("[B] 2 商品2", text);
        Assert.Contains("[C] 3 商品3", text);
        Assert.Contains("高销售×低毛利：1 个商品", text);
        Assert.Contains("低销售×高毛利：2 个商品", text);
        Assert.Contains("环比：--", text);
    }

    [Fact]
    public void Dashboard_config_defaults_when_missing_or_corrupt_and_round_trips()
    {
        Assert.False(File.Exists(DashboardConfig.FilePath));
        Assert.Equal(30, DashboardConfig.Load().SlowMovingDays);

        new DashboardConfig { SlowMovingDays = 45, FastStockoutDays = 2.5m, ExcessStockDays = 120 }.Save();
        var loaded = DashboardConfig.Load();
        Assert.Equal((45, 2.5m, 120m, 15), (loaded.SlowMovingDays, loaded.FastStockoutDays, loaded.ExcessStockDays, loaded.RankingCount));

        File.WriteAllText(DashboardConfig.FilePath, "{不是JSON");
        Assert.Equal(90m, DashboardConfig.Load().ExcessStockDays);
    }

    [Theory]
    [InlineData("123456789", "1", "2", "3", "45", "67", "89")]
    [InlineData("12345", "1", "2", "3", "45", "", "")]
    [InlineData("7", "7", "", "", "", "", "")]
    public void Category_row_splits_code_into_six_levels(string code, string top, string special, string large, string middle, string small, string child)
    {
        var row = CategoryManagerRow.Create(code, "名", "说明");
        Assert.Equal((top, special, large, middle, small, child), (row.Top, row.Special, row.Large, row.Middle, row.Small, row.Child));
    }

    [Fact]
    public void Short_request_code_is_JW_and_first_ten_bytes_of_sha256()
    {
        Assert.Equal("JWE915AF34BA806C7B76AE", DatabaseRegistrationService.BuildShortRequestCode("20200101120000_一号店"));
        Assert.NotEqual(DatabaseRegistrationService.BuildShortRequestCode("20200101120000_二号店"),
            DatabaseRegistrationService.BuildShortRequestCode("20200101120000_一号店"));
    }

    [Fact]
    public void Program_backup_goes_to_a_dated_file_per_store_and_machine()
    {
        var path = ProgramDataBackupService.GetDailyPath(3);
        var expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "佳为软件备份", "3号店",
            Environment.MachineName, $"{DateTime.Today:yyyy-MM-dd}.json");
        Assert.Equal(expected, path);
        Assert.True(Directory.Exists(Path.GetDirectoryName(path)));
    }
}
