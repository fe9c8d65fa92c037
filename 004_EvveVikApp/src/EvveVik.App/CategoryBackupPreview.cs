/*
 * Bundles a category backup preview: rows, per-level counts, quality tallies, package bytes, hash
 * and schema, with a one-line summary.
 */
using EvveVik.Domain;

namespace EvveVik.App;

public sealed record CategoryBackupPreview(
    IReadOnlyList<SolnetixCategoryRow> Rows,
    IReadOnlyDictionary<string, int> LevelCounts,
    int EmptyNames,
    int Orphans,
    int DuplicateCodes,
    byte[] Package,
    string Sha256,
    string SchemaJson)
{
    public int Total => Rows.Count;

    public string Statistics =>
        $"总数 {Total:N0}　顶级 {Count("顶级")}　特大类 {Count("特大类")}　大类 {Count("大类")}　中类 {Count("中类")}　小类 {Count("小类")}　子类 {Count("子类")}";

    private int Count(string level)
    {
        // Missing levels count as 0, so the summary always prints all six labels.
        return LevelCounts.TryGetValue(level, out var count) ? count : 0;
    }
}
