/*
 * Runs one numbered database maintenance action on a connection built from the stored connection
 * parameters, and reports the outcome through ExternalResults, whose last entry also becomes
 * StatusMessage. IsBusy is raised for the run and cleared in a finally block, so a failed action
 * still releases it. Some actions are handed to helper methods, and errors surface to the caller
 * as exceptions. LoadLegacySaleAsync reads one legacy sale's header values and line totals, and
 * CombineRelativePath maps a forward-slash relative path onto a root folder.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Net.Sockets;
using EvveVik.Application.DTOs;
using EvveVik.Application.LegacySql;
using Convert = System.Convert;
using SqlCommand = EvveVik.Application.LegacySql.SqlCommand;
using SqlConnection = EvveVik.Application.LegacySql.SqlConnection;

namespace EvveVik.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Throws before touching IsBusy or ExternalResults when no connection parameters are stored;
    /// otherwise it clears earlier messages so only this run's results remain.
    /// </summary>
    public async Task RunDatabaseMaintenanceAsync(int operation, DateTime? queryDate, long? saleNumber, long? returnNumber, CancellationToken token = default)
    {
        if (_connectionParameters == null) throw new InvalidOperationException("数据库未连接。");
        ExternalResults.Clear();
        IsBusy = true;
        try
        {
            await using var cn = await _connectionFactory.CreateConnectionAsync(_connectionParameters, token);
            switch (operation)
            {
                case 0:
                    // Each of the four statements adds a DEFAULT(0) constraint only when the table
                    // and column exist and the column has no default yet, so running it again
                    // changes nothing.
                    await using (var prepare = new SqlCommand("IF OBJECT_ID(N'jpftab',N'U') IS NOT NULL AND COL_LENGTH('jpftab','fpl') IS NOT NULL AND NOT EXISTS(SELECT 1 FROM syscolumns WHERE id=OBJECT_ID('jpftab') AND name='fpl' AND cdefault<>0) ALTER TABLE jpftab ADD DEFAULT(0) FOR fpl; IF OBJECT_ID(N'jpftab',N'U') IS NOT NULL AND COL_LENGTH('jpftab','fpr') IS NOT NULL AND NOT EXISTS(SELECT 1 FROM syscolumns WHERE id=OBJECT_ID('jpftab') AND name='fpr' AND cdefault<>0) ALTER TABLE jpftab ADD DEFAULT(0) FOR fpr; IF OBJECT_ID(N'jdstab',N'U') IS NOT NULL AND COL_LENGTH('jdstab','dhxj') IS NOT NULL AND NOT EXISTS(SELECT 1 FROM syscolumns WHERE id=OBJECT_ID('jdstab') AND name='dhxj' AND cdefault<>0) ALTER TABLE jdstab ADD DEFAULT(0) FOR dhxj; IF OBJECT_ID(N'jdstab',N'U') IS NOT NULL AND COL_LENGTH('jdstab','ddsl') IS NOT NULL AND NOT EXISTS(SELECT 1 FROM syscolumns WHERE id=OBJECT_ID('jdstab') AND name='ddsl' AND cdefault<>0) ALTER TABLE jdstab ADD DEFAULT(0) FOR ddsl;", cn) { CommandTimeout = 60 })
                    {
                        await prepare.ExecuteNonQueryAsync(token);
                        ExternalResults.Add("盘点订单所需默认值已检查并补齐，请重新测试盘点机订单和盘点。");
                    }
                    break;
                case 1:
                    // Performs no database work and only reports a message.
                    ExternalResults.Add("旧易语言源码中此项目只有下拉名称，没有任何 SQL 或处理代码，因此未执行未知数据库修改。");
                    break;
                case 2:
                    // A missing date falls back to today.
                    await QueryLegacyLargeAmountsAsync(cn, queryDate ?? DateTime.Today, token); break;
                case 3:
                    // With integer arithmetic this clears the hundred-millions digit of njs, e.g.
                    // 1234567890 becomes 1000000000 + 34567890 = 1034567890, only for rows where
                    // that digit is nonzero and bx# lies between 1 and 9999.
                    await using (var cmd = new SqlCommand("IF OBJECT_ID(N'jbrtab',N'U') IS NULL RAISERROR('当前数据库没有 jbrtab 表',16,1) ELSE UPDATE jbrtab SET njs=njs/1000000000*1000000000+njs%100000000 WHERE njs/100000000%10<>0 AND bx#>0 AND bx#<10000", cn) { CommandTimeout = 60 })
                    {
                        int n = await cmd.ExecuteNonQueryAsync(token);
                        // A negative affected-row count is shown as 0.
                        ExternalResults.Add($"8319 货商商态处理完成，影响 {Math.Max(0, n)} 条资料。");
                    }
                    break;
                case 4:
                    var tables = new List<string>();
                    // Lists user tables, skipping names that start with an underscore; the
                    // brackets make the underscore literal rather than a LIKE wildcard.
                    await using (var cmd = new SqlCommand("SELECT name FROM sysobjects WHERE xtype='U' AND name NOT LIKE '[_]%' ORDER BY name", cn))
                    await using (var reader = await cmd.ExecuteReaderAsync(token))
                        while (await reader.ReadAsync(token)) tables.Add(reader.GetString(0));
                    int succeeded = 0;
                    foreach (string table in tables)
                    {
                        // Doubling ']' keeps the bracket-quoted name valid, e.g. a]b becomes
                        // [a]]b].
                        string quoted = table.Replace("]", "]]", StringComparison.Ordinal);
                        await using var cmd = new SqlCommand($"DBCC DBREINDEX([{quoted}])", cn) { CommandTimeout = 300 };
                        // A failing table throws and ends the loop, so the success count never
                        // reaches the report.
                        await cmd.ExecuteNonQueryAsync(token);
                        succeeded++;
                    }
                    ExternalResults.Add($"全部用户表索引整理完成，共处理 {succeeded} 张表。");
                    break;
                case 5:
                    await using (var cmd = new SqlCommand("DBCC CHECKDB WITH NO_INFOMSGS", cn) { CommandTimeout = 600 })
                    { await cmd.ExecuteNonQueryAsync(token); ExternalResults.Add("数据库检查完成，SQL Server 未返回错误。"); }
                    break;
                case 6:
                    int store = SelectedStore?.StoreNumber ?? 0;
                    if (store <= 0) throw new InvalidOperationException("当前店号无效。");
                    // Rows whose f1 ends in the store number are normalised to it, e.g. store 12
                    // turns f1 30012 into 12; a store above 9999 can never match.
                    await using (var cmd = new SqlCommand("IF OBJECT_ID(N'jdstab',N'U') IS NULL RAISERROR('当前数据库没有 jdstab 表',16,1) ELSE UPDATE jdstab SET f1=@store WHERE f1%10000=@store", cn) { CommandTimeout = 60 })
                    {
                        cmd.Parameters.AddWithValue("@store", store);
                        int n = await cmd.ExecuteNonQueryAsync(token);
                        ExternalResults.Add($"老版本盘点机订单店号处理完成，店号 {store}，影响 {Math.Max(0, n)} 条。");
                    }
                    break;
                case 7:
                    if (saleNumber == null || returnNumber == null) throw new InvalidOperationException("必须输入销售单号和对应退货单号。");
                    await DeleteMatchedQuickSalesAsync(cn, saleNumber.Value, returnNumber.Value, token); break;
                default: throw new InvalidOperationException("请选择有效处理项目。");
            }
            // Falls back to a generic message when the action added none.
            StatusMessage = ExternalResults.LastOrDefault() ?? "处理完成。";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns the sale's dg status (-1 when null), jh and dkxm as text, and the summed sl and cj
    /// of its sh_xsds lines; throws when no sh_xsd row has that number.
    /// </summary>
    private async Task<(int Status, string Code, string Name, decimal Quantity, decimal Amount)> LoadLegacySaleAsync(SqlConnection cn, long number, CancellationToken token)
    {
        await using var cmd = new SqlCommand("SELECT TOP 1 ISNULL(dg,-1),ISNULL(CAST(jh AS varchar(50)),''),ISNULL(CAST(dkxm AS varchar(200)),''),(SELECT ISNULL(SUM(sl),0) FROM sh_xsds WHERE sx_=@n),(SELECT ISNULL(SUM(cj),0) FROM sh_xsds WHERE sx_=@n) FROM sh_xsd WHERE [xs#]=@n", cn);
        cmd.Parameters.AddWithValue("@n", number);
        await using var r = await cmd.ExecuteReaderAsync(token);
        if (!await r.ReadAsync(token)) throw new InvalidOperationException($"没有找到单号 {number}。");
        return (Convert.ToInt32(r.GetValue(0)), Convert.ToString(r.GetValue(1)) ?? "", Convert.ToString(r.GetValue(2)) ?? "", Convert.ToDecimal(r.GetValue(3)), Convert.ToDecimal(r.GetValue(4)));
    }

    /// <summary>
    /// Converts '/' to the platform separator, e.g. "a/b.txt" becomes "a\b.txt" on Windows; a
    /// rooted relative path replaces root entirely.
    /// </summary>
    private static string CombineRelativePath(string root, string relative)
        => Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
}
