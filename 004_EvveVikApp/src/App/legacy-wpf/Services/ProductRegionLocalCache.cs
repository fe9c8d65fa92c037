/*
 * Stores one region per database identifier in a single JSON file under the user's local
 * application data folder. Load and save share a one-slot semaphore, so a save's read-modify-write
 * never overlaps another cache access in this process. Keys are trimmed and matched
 * case-insensitively, and a missing, blank or unparsable entry yields an empty region.
 */
using System.IO;
using System.Text.Json;

namespace EvveVik.App;

/// <summary>
/// 商品中心区域本地缓存，按数据库标识保存
/// </summary>
internal static class ProductRegionLocalCache
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvveVik",
        "商品中心区域缓存.json");

    public static async Task<CustomerRegion> LoadAsync(string databaseId, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(databaseId) || !File.Exists(CachePath)) return Empty();
        await Gate.WaitAsync(token);
        try
        {
            await using var stream = File.OpenRead(CachePath);
            var values = new Dictionary<string, CustomerRegion>(StringComparer.OrdinalIgnoreCase);
            // Copying into a case-insensitive dictionary lets "DB1" find a key stored as "db1",
            // and a JSON null document gives no entries.
            foreach (var pair in await JsonSerializer.DeserializeAsync<Dictionary<string, CustomerRegion>>(stream, cancellationToken: token) ?? []) values[pair.Key] = pair.Value;
            return values.TryGetValue(databaseId.Trim(), out var region) ? region : Empty();
        }
        catch (JsonException) { return Empty(); }
        finally { Gate.Release(); }
    }

    public static async Task SaveAsync(string databaseId, CustomerRegion region, CancellationToken token = default)
    {
        // Regions whose CanCompare is false are dropped without touching the file.
        if (string.IsNullOrWhiteSpace(databaseId) || !region.CanCompare) return;
        await Gate.WaitAsync(token);
        try
        {
            var values = new Dictionary<string, CustomerRegion>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(CachePath))
            {
                // If the existing file is not valid JSON, its contents are discarded and the
                // rewrite keeps only the new entry.
                try
                {
                    await using var input = File.OpenRead(CachePath);
                    foreach (var pair in await JsonSerializer.DeserializeAsync<Dictionary<string, CustomerRegion>>(input, cancellationToken: token) ?? []) values[pair.Key] = pair.Value;
                }
                catch (JsonException) { }
            }
            values[databaseId.Trim()] = region;
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            var temporary = CachePath + ".tmp";
            await using (var output = File.Create(temporary))
                await JsonSerializer.SerializeAsync(output, values, cancellationToken: token);
            // Writing a temporary file and then replacing the cache means a failed or cancelled
            // serialization leaves the previous file intact.
            File.Move(temporary, CachePath, true);
        }
        finally { Gate.Release(); }
    }

    private static CustomerRegion Empty() => new("", "", "", "");
}
