/*
 * Holds the dashboard's report thresholds and ranking size as one settings object. Load reads it
 * from an indented JSON file under the user's Documents folder, and Save writes it back there.
 */
using System.Data.Common;
using System.IO;
using System.Text.Json;

namespace EvveVik.App;

/// <summary>
/// 经营驾驶舱报表配置（阈值/排名条数），持久化到 dashboard-settings.json。
/// </summary>
public sealed class DashboardConfig
{
    /// <summary>
    /// These starting values are the defaults for a new instance and for any property missing from
    /// the saved JSON.
    /// </summary>
    public int SlowMovingDays { get; set; } = 30;
    public decimal FastStockoutDays { get; set; } = 3;
    public decimal ExcessStockDays { get; set; } = 90;
    public decimal SalesDropPercent { get; set; } = 20;
    public decimal DiscountPercent { get; set; } = 30;
    public int RankingCount { get; set; } = 15;

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "佳为软件备份", "经营驾驶舱", "dashboard-settings.json");

    public static DashboardConfig Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<DashboardConfig>(File.ReadAllText(FilePath)) ?? new DashboardConfig()
                : new DashboardConfig();
        }
        catch
        {
            // Any read or parse error falls back to defaults instead of throwing.
            return new DashboardConfig();
        }
    }

    public void Save()
    {
        // The folder is created first so the first save succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
