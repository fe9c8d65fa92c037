/*
 * Creates and seeds a shared settings table on the given SQL connection, then loads its values
 * into view-model properties and two permission dictionaries. The seeding batch inserts a default
 * row for a key only when that key is absent, so values edited later survive reruns. A one-time
 * migration raises the idle-minute defaults, guarded by a marker row. Global values are read
 * first; per-employee overrides are read only when EmployeeNumber parses as an integer, and
 * RefreshPermissionProperties runs at the end of both paths.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Forms;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvveVik.Application;
using EvveVik.Application.LegacySql;
using EvveVik.Infrastructure;
using MessageBox = System.Windows.MessageBox;

namespace EvveVik.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Both permission dictionaries are cleared and rebuilt on every call, so calling this again
    /// reloads all settings from the table.
    /// </summary>
    private async Task EnsureGlobalSettingsTableAsync(SqlConnection connection, CancellationToken token)
    {
        // EXEC creates the table only when OBJECT_ID finds no user table by that name, and each
        // seed insert is guarded by IF NOT EXISTS. Role lists are stored as comma-separated text
        // such as "100,200".
        string sql = "IF OBJECT_ID(N'JWImporterSettings',N'U') IS NULL EXEC('CREATE TABLE JWImporterSettings (SettingKey nvarchar(100) NOT NULL PRIMARY KEY,SettingValue nvarchar(4000) NOT NULL,Note nvarchar(500) NULL,UpdatedAt datetime NOT NULL DEFAULT GETDATE(),UpdatedBy int NOT NULL DEFAULT 0)');"
            + " IF NOT EXISTS(SELECT 1 FROM JWImporterSettings WHERE SettingKey=N'Permission.ImportNewProductOrder') INSERT JWImporterSettings(SettingKey,SettingValue,Note) VALUES(N'Permission.ImportNewProductOrder',N'100,200',N'导新品单允许角色');"
            + " IF NOT EXISTS(SELECT 1 FROM JWImporterSettings WHERE SettingKey=N'Permission.ProcessPrices') INSERT JWImporterSettings(SettingKey,SettingValue,Note) VALUES(N'Permission.ProcessPrices',N'100,200',N'价格处理允许角色');"
            + " IF NOT EXISTS(SELECT 1 FROM JWImporterSettings WHERE SettingKey=N'Permission.ManagePackaging') INSERT JWImporterSettings(SettingKey,SettingValue,Note) VALUES(N'Permission.ManagePackaging',N'100,200',N'打包拆分允许角色');"
            + " IF NOT EXISTS(SELECT 1 FROM JWImporterSettings WHERE SettingKey=N'Permission.UndoImport') INSERT JWImporterSettings(SettingKey,SettingValue,Note) VALUES(N'Permission.UndoImport',N'100,200',N'撤销导入允许角色');"
            + " IF NOT EXISTS(SELECT 1 FROM JWImporterSettings WHERE SettingKey=N'Permission.ExternalTools') INSERT JWImporterSettings(SettingKey,SettingValue,Note) VALUES(N'Permission.ExternalTools',N'100',N'外部工具允许角色');"
            + " IF NOT EXISTS(SELECT 1 FROM JWImporterSettings WHERE SettingKey=N'Import.GdjMode') INSERT JWImporterSettings(SettingKey,SettingValue,Note) VALUES(N'Import.GdjMode',N'10',N'商品导入改价权限');"
            + " IF NOT EXISTS(SELECT 1 FROM JWImporterSettings WHERE SettingKey=N'Import.NewProductOrder') INSERT JWImporterSettings(SettingKey,SettingValue,Note) VALUES(N'Import.NewProductOrder',N'0',N'新品单导入');"
            + " IF NOT EXISTS(SELECT 1 FROM JWImporterSettings WHERE SettingKey=N'UI.FloatingOpacity') INSERT JWImporterSettings(SettingKey,SettingValue,Note) VALUES(N'UI.FloatingOpacity',N'85',N'悬浮窗口透明度');"
            + " IF NOT EXISTS(SELECT 1 FROM JWImporterSettings WHERE SettingKey=N'UI.AppIdleMinutes') INSERT JWImporterSettings(SettingKey,SettingValue,Note) VALUES(N'UI.AppIdleMinutes',N'0',N'本程序空闲进入托盘分钟');"
            + " IF NOT EXISTS(SELECT 1 FROM JWImporterSettings WHERE SettingKey=N'UI.ComputerIdleMinutes') INSERT JWImporterSettings(SettingKey,SettingValue,Note) VALUES(N'UI.ComputerIdleMinutes',N'0',N'电脑空闲隐藏全部分钟');"
            + " IF NOT EXISTS(SELECT 1 FROM JWImporterSettings WHERE SettingKey=N'AI.DeepSeekApiKey') INSERT JWImporterSettings(SettingKey,SettingValue,Note) VALUES(N'AI.DeepSeekApiKey',N'',N'DeepSeek API Key（加密）');";
        await using (var cmd = new SqlCommand(sql, connection) { CommandTimeout = 30 }) await cmd.ExecuteNonQueryAsync(token);

        // The marker row Migration.DefaultIdleMinutes5 limits this block to one run per database.
        // The first run sets both idle settings that still hold 0 to 5 and inserts the marker.
        // Later runs skip the block, so a value set back to 0 afterwards stays 0.
        const string oldIdleDefaultMigration = "IF NOT EXISTS(SELECT 1 FROM JWImporterSettings WHERE SettingKey=N'Migration.DefaultIdleMinutes5') BEGIN UPDATE JWImporterSettings SET SettingValue=N'5',UpdatedAt=GETDATE() WHERE SettingKey IN(N'UI.AppIdleMinutes',N'UI.ComputerIdleMinutes') AND SettingValue=N'0'; INSERT JWImporterSettings(SettingKey,SettingValue,Note) VALUES(N'Migration.DefaultIdleMinutes5',N'1',N'空闲时间默认改为5分钟'); END";
        await using (var legacyIdleCmd = new SqlCommand(oldIdleDefaultMigration, connection) { CommandTimeout = 30 })
        await legacyIdleCmd.ExecuteNonQueryAsync(token);

        _globalPermissions.Clear();
        _employeePermissions.Clear();
        // Each key is read with its own query. Keys not matched by the branches below go into
        // _globalPermissions with the "Permission." prefix stripped, so "Permission.UndoImport" is
        // stored as "UndoImport" with a value such as "100,200".
        var keys = new[] { "Permission.ImportNewProductOrder", "Permission.ProcessPrices", "Permission.ManagePackaging", "Permission.UndoImport", "Permission.ExternalTools", "Import.GdjMode", "Import.NewProductOrder", "UI.FloatingOpacity", "UI.AppIdleMinutes", "UI.ComputerIdleMinutes", "AI.DeepSeekApiKey" };
        foreach (string key in keys)
        {
            await using var q = new SqlCommand("SELECT TOP 1 CONVERT(varchar(4000),SettingValue) FROM JWImporterSettings WITH(NOLOCK) WHERE SettingKey=@key", connection);
            q.Parameters.AddWithValue("@key", key);
            // A missing row or a NULL value becomes an empty string, so the parse fallbacks below
            // apply to it.
            string value = Convert.ToString(await q.ExecuteScalarAsync(token))?.Trim() ?? string.Empty;
            // Fallbacks on unparsable input: GdjMode becomes 10 and opacity becomes 85. A parsed
            // opacity is clamped to 35–100, so "20" becomes 35 and "150" becomes 100. Negative
            // idle minutes become 0. The API key is decrypted with DecryptSharedPassword, and if
            // decryption throws, the key is left empty and the load continues.
            if (key == "Import.GdjMode") ImportPricePermissionCode = int.TryParse(value,out int mode) ? mode : 10;
            else if (key == "Import.NewProductOrder") ImportNewProductOrder = value == "1";
            else if (key == "UI.FloatingOpacity") FloatingOpacity = int.TryParse(value,out int opacity) ? Math.Clamp(opacity,35,100) : 85;
            else if (key == "UI.AppIdleMinutes") AppIdleMinutes = int.TryParse(value,out int mins) ? Math.Max(0,mins) : 0;
            else if (key == "UI.ComputerIdleMinutes") ComputerIdleMinutes = int.TryParse(value,out int mins) ? Math.Max(0,mins) : 0;
            else if (key == "AI.DeepSeekApiKey") { try { DeepSeekApiKey = string.IsNullOrWhiteSpace(value) ? string.Empty : DecryptSharedPassword(value); } catch { DeepSeekApiKey = string.Empty; } }
            else _globalPermissions[key.Replace("Permission.","")] = value;
        }

        // Without a numeric employee number, no per-employee overrides are read, and permissions
        // are refreshed from the global values alone.
        if (!int.TryParse(EmployeeNumber, out int empNo))
        {
            RefreshPermissionProperties();
            return;
        }

        // Only the values "0" and "1" are recorded as false or true. Any other value, or a missing
        // row, leaves no entry for that feature in _employeePermissions.
        foreach (string key in EmployeeFeatureKeys)
        {
            await using var q = new SqlCommand("SELECT TOP 1 CONVERT(varchar(20),SettingValue) FROM JWImporterSettings WITH(NOLOCK) WHERE SettingKey=@key", connection);
            // The lookup key is built from the employee number and the feature key by
            // GetEmployeePermissionSettingKey.
            q.Parameters.AddWithValue("@key", GetEmployeePermissionSettingKey(empNo, key));
            string? value = Convert.ToString(await q.ExecuteScalarAsync(token))?.Trim();
            if (value is "0" or "1") _employeePermissions[key] = value == "1";
        }
        // This runs after both dictionaries are filled, so the refreshed properties see the global
        // values and the employee overrides together.
        RefreshPermissionProperties();
    }
}
