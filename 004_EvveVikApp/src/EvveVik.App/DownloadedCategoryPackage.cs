/*
 * Records hold a downloaded category package (rows, level counts, check counts, raw bytes and
 * hash) and a replace's outcome.
 */
using System.Text.Json;

namespace EvveVik.App;

public sealed record DownloadedCategoryPackage(
    string DatabaseId,
    long CustomerId,
    string CustomerName,
    int StoreNumber,
    string StoreName,
    string UploadedBy,
    DateTime GeneratedAt,
    string Note,
    IReadOnlyList<SolnetixCategoryRow> Rows,
    IReadOnlyDictionary<string, int> LevelCounts,
    int EmptyNames,
    int Orphans,
    int DuplicateCodes,
    byte[] OriginalBytes,
    string Sha256,
    JsonElement RawRows)
{
    /// <summary>
    /// Total uses N0 grouping (1234 shows as 1,234); the six fixed labels follow in order, with an
    /// absent label shown as 0 and unlisted labels ignored.
    /// </summary>
    public string Statistics => $"总数 {Rows.Count:N0}　" + string.Join("　",
        new[] { "顶级", "特大类", "大类", "中类", "小类", "子类" }
            .Select(x => $"{x} {(LevelCounts.TryGetValue(x, out var n) ? n : 0)}"));
}

public sealed record CategoryReplaceResult(int Removed, int Imported, long SafetyBackupId, string LocalBackupPath);
