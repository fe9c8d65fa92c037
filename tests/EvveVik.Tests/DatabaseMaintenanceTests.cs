using EvveVik.App;

namespace EvveVik.Tests;

public class DatabaseMaintenanceTests
{
    [Theory]
    [InlineData(20000, 4000, 16000, 800, 4800, true)]
    [InlineData(3000, 2500, 500, 512, 3012, false)]       // 空闲不足 1 GB
    [InlineData(20000, 15500, 4500, 3100, 18600, false)]  // 空闲超过 1 GB 但不足 25%
    public void DataFileShrinkPlanKeepsReserveAndRecommendsOnlyWithEnoughFreeSpace(long size, long used, long free, long reserve, int target, bool recommended)
    {
        var plan = DatabaseMaintenanceService.AnalyzeDataFile(new DatabaseFileInfo("pos_Data", @"D:\pos.mdf", "数据", size, used, free));

        Assert.Equal((reserve, target, recommended), (plan.ReserveMb, plan.TargetMb, plan.Recommended));
        Assert.Contains(recommended ? "可以进行一次性安全优化" : "不建议收缩", plan.Summary);
    }

    [Fact]
    public void DataFileShrinkPlanRefusesLogFiles() =>
        Assert.Throws<InvalidOperationException>(() => DatabaseMaintenanceService.AnalyzeDataFile(new DatabaseFileInfo("pos_Log", @"D:\pos.ldf", "日志", 9000, 10, 8990)));

    [Fact]
    public async Task FinishedBackupIsCopiedVerifiedAndExpiredBackupsOfThatDatabaseAreRemoved()
    {
        var main = TestEnvironment.TempDirectory();
        var second = TestEnvironment.TempDirectory();
        string Backup(string directory, string name, int ageDays)
        {
            var path = Path.Combine(directory, name);
            File.WriteAllText(path, name);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
            return path;
        }
        var fresh = Backup(main, "pos_20261210_010000.bak", 0);
        var expired = Backup(main, "pos_20261101_010000.bak", 40);
        var otherDatabase = Backup(main, "pos_2023_20261101_010000.bak", 40); // 库 pos_2023 的备份
        var expiredSecond = Backup(second, "pos_20261101_010000.bak", 40);
        var schedule = new DatabaseBackupSchedule(1, "pos", TimeSpan.FromHours(1), main, true, RetentionDays: 30, SecondaryDirectory: second);

        await DatabaseMaintenanceService.FinishBackupAsync(schedule, fresh, "", "");

        Assert.Equal(File.ReadAllText(fresh), File.ReadAllText(Path.Combine(second, Path.GetFileName(fresh))));
        Assert.False(File.Exists(expired));
        Assert.False(File.Exists(expiredSecond));
        Assert.True(File.Exists(otherDatabase));
        Assert.True(File.Exists(fresh));
    }
}
