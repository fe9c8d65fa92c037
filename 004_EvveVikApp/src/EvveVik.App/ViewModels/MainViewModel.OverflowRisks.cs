/*
 * Scans every user table's numeric and character columns and reports those whose stored values
 * come close to the column's capacity. A catalog query first collects each column's type, length,
 * precision and scale on one connection. Then, column by column, the method runs a read-only
 * aggregate query on that same connection. A column is flagged when its text length reaches 90% of
 * its declared byte length, or when its largest absolute value or its absolute-value total reaches
 * 80% of the type's maximum. The resulting lines replace `ExternalResults`, and `IsBusy` and
 * `StatusMessage` report progress along the way.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using EvveVik.Application.DTOs;
using EvveVik.Domain;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using EvveVik.Application.LegacySql;

namespace EvveVik.App.ViewModels;

public partial class MainViewModel
{
    public async Task ScanOverflowRisksAsync(CancellationToken token = default)
    {
        // Requires prior connection parameters; without them the scan stops before touching the
        // database.
        if (_connectionParameters is null)
        {
            throw new InvalidOperationException("数据库未连接。");
        }

        // `IsBusy` is cleared in the finally block, so it resets even when the scan throws or is
        // cancelled.
        IsBusy = true;
        StatusMessage = "正在读取全数据库字段定义…";
        try
        {
            await using var cn = await _connectionFactory.CreateConnectionAsync(_connectionParameters, token);
            var columns = new List<(string Table,string Column,string Type,int Length,int Precision,int Scale)>();
            // Reads the legacy catalog views, ordered by table and then column position, so
            // results follow table layout.
            await using (var cmd = new SqlCommand("SELECT o.name,c.name,t.name,c.length,c.prec,c.scale FROM sysobjects o JOIN syscolumns c ON o.id=c.id JOIN systypes t ON c.xusertype=t.xusertype WHERE o.xtype='U' AND o.status>=0 AND t.name IN('tinyint','smallint','int','bigint','smallmoney','money','decimal','numeric','char','varchar','nchar','nvarchar') ORDER BY o.name,c.colid", cn, null))
            {
                cmd.CommandTimeout = 30;
                await using var reader = await cmd.ExecuteReaderAsync(token);
                while (await reader.ReadAsync(token))
                {
                    // Null catalog values become empty strings or zero, and the type name is
                    // lower-cased so the pattern match on types below compares exactly.
                    columns.Add((
                        reader.IsDBNull(0) ? string.Empty : Convert.ToString(reader.GetValue(0)) ?? string.Empty,
                        reader.IsDBNull(1) ? string.Empty : Convert.ToString(reader.GetValue(1)) ?? string.Empty,
                        (reader.IsDBNull(2) ? string.Empty : Convert.ToString(reader.GetValue(2)) ?? string.Empty).ToLowerInvariant(),
                        reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3)),
                        reader.IsDBNull(4) ? 0 : Convert.ToInt32(reader.GetValue(4)),
                        reader.IsDBNull(5) ? 0 : Convert.ToInt32(reader.GetValue(5))));
                }
            }

            var risks = new List<string>();
            int skipped = 0;
            for (int index = 0; index < columns.Count; index++)
            {
                token.ThrowIfCancellationRequested();
                var c = columns[index];
                // Doubling `]` and wrapping in brackets keeps names with spaces or brackets valid
                // inside the dynamic SQL.
                var table = "[" + c.Table.Replace("]", "]]", StringComparison.Ordinal) + "]";
                var column = "[" + c.Column.Replace("]", "]]", StringComparison.Ordinal) + "]";
                // Any failing column query is counted as skipped rather than aborting the scan.
                // This includes cancellation raised inside a query, after which the next loop
                // check throws.
                try
                {
                    if (c.Type is "char" or "varchar" or "nchar" or "nvarchar")
                    {
                        await using var cmd = new SqlCommand($"SELECT MAX(DATALENGTH({column})) FROM {table} WITH(NOLOCK)", cn, null) { CommandTimeout = 60 };
                        var result = await cmd.ExecuteScalarAsync(token);
                        int used = result is null or DBNull ? 0 : Convert.ToInt32(result);
                        // Both sides are byte counts; e.g. Length 100 and used 90 gives 90 >= 90,
                        // reported as 90.0%. Non-positive lengths are never flagged.
                        if (c.Length > 0 && used >= c.Length * 0.9)
                        {
                            risks.Add($"文字接近上限：{c.Table}.{c.Column}  已用 {used}/{c.Length} 字节（{used * 100.0 / c.Length:0.0}%）");
                        }
                    }
                    else
                    {
                        // Converting to float before ABS and SUM keeps the aggregate from
                        // overflowing the column's own type.
                        await using var cmd = new SqlCommand($"SELECT MAX(ABS(CONVERT(float,{column}))),SUM(ABS(CONVERT(float,{column}))) FROM {table} WITH(NOLOCK) WHERE {column} IS NOT NULL", cn, null) { CommandTimeout = 60 };
                        await using var reader = await cmd.ExecuteReaderAsync(token);
                        if (await reader.ReadAsync(token))
                        {
                            double max = reader.IsDBNull(0) ? 0 : reader.GetDouble(0);
                            double sum = reader.IsDBNull(1) ? 0 : reader.GetDouble(1);
                            double capacity = GetNumericTypeMaximum(c.Type, c.Precision, c.Scale);
                            // With capacity 32767, a max of 26214 meets the threshold of 26213.6
                            // and is reported.
                            if (capacity > 0 && max >= capacity * 0.8)
                            {
                                risks.Add($"数值接近上限：{c.Table}.{c.Column}  最大值 {max:0.######} / {capacity:0.######}（{max * 100.0 / capacity:0.0}%）");
                            }
                            if (capacity > 0 && sum >= capacity * 0.8)
                            {
                                risks.Add($"累计计算风险：{c.Table}.{c.Column}  绝对值合计 {sum:0.######}，继续汇总可能超过 {c.Type} 上限 {capacity:0.######}");
                            }
                        }
                    }
                }
                catch
                {
                    skipped++;
                }

                // Progress updates only every tenth column, so the messages read 1/N, 11/N, 21/N
                // and so on.
                if (index % 10 == 0)
                {
                    StatusMessage = $"正在检查字段 {index + 1}/{columns.Count}，已发现 {risks.Count} 项风险…";
                }
            }
            if (risks.Count == 0) { risks.Add("未发现达到字段容量 80% 的数字风险或达到 90% 的文字长度风险。"); }
            if (skipped > 0) { risks.Add($"另有 {skipped} 个字段因旧版数据库、权限或数据类型原因无法检查。"); }
            ExternalResults.ReplaceRange(risks);
            // The subtraction leaves the skipped-column note out of the count. When no risk was
            // found, the "none found" line still counts as one item.
            StatusMessage = $"全库检查完成：检查 {columns.Count} 个字段，发现 {risks.Count - (skipped>0?1:0)} 项提示。此功能只读，未修改任何数据。";
        }
        finally { IsBusy = false; }
    }
}
