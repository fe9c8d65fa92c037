/*
 * Holds one parsed import: each row keeps its number, column values and error list, and the plan
 * derives valid and error counts from those lists.
 */
using System.Collections.Generic;
using System.Linq;

using EvveVik.Domain.Enums;

namespace EvveVik.Application.DTOs;

/// <summary>一行待写入的数据。<paramref name="Values"/> 的键是<b>目标表/视图的列名</b>，不是文件表头。</summary>
public sealed record ImportRow(
    int RowNumber,
    IReadOnlyDictionary<string, string> Values,
    IReadOnlyList<string> Errors)
{
    public bool IsValid => Errors.Count == 0;
}

/// <summary>
/// 一次导入的全部意图。有错误的行单独标记，不影响整批的其余行。
/// </summary>
public sealed record ImportPlan(
    ImportKind Kind,
    string SourcePath,
    IReadOnlyList<string> Headers,
    IReadOnlyList<ImportRow> Rows)
{
    /// <summary>
    /// Rescans all rows on every access.
    /// </summary>
    public int ValidCount => Rows.Count(x => x.IsValid);
    /// <summary>
    /// Derived by subtraction, e.g. 10 rows with 7 valid gives 3.
    /// </summary>
    public int ErrorCount => Rows.Count - ValidCount;
}
