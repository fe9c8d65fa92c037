/*
 * Holds the shared plumbing for moving product data between the local database and a remote
 * platform. Reader helpers turn database cells into trimmed text, numbers and dates, tolerating
 * nulls and bad values. Upload rows are scored and hashed over a fixed field order. Every HTTP
 * call goes through SendWithRetryAsync, which holds one static gate and one next-request
 * timestamp, so all callers share a single spacing schedule and rate-limit backoff. JSON helpers
 * read platform responses leniently, turning missing or malformed fields into defaults.
 */
using EvveVik.Application.LegacySql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvveVik.App;

/// <summary>
/// 商品数据中心只上传本机数据库清洗后的 DTO；登录口令和用户密钥不持久化。
/// </summary>
public sealed partial class ProductDataCenterService
{
    /// <summary>
    /// One client is shared by every request. The 25-second timeout makes a stalled send throw
    /// instead of waiting forever; the gate is still released in the finally block.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>
    /// 云平台限制同一服务器 IP 请求频率。上传、全量下载和增量补偿共用这个信号量与最小间隔，
    /// 避免新版 PK 补偿仍受历史链路并发推进影响。
    /// </summary>
    private static readonly SemaphoreSlim PlatformRequestGate = new(1, 1);

    /// <summary>
    /// 全量下载与增量补偿共用同一分页顺序。链路 PK 的连续性依赖平台侧分页快照，
    /// 因此两个下载任务不能交错读取 changeId 范围，否则已经保存的 Cursor 会把中间变更永久跳过。
    /// </summary>
    private static readonly SemaphoreSlim SharedSnapshotGate = new(1, 1);

    /// <summary>
    /// 自动增量的锁获取必须是非等待的。用户或外部导入正在使用共享快照读取器时，
    /// 下一轮自动检查需要立即跳过，而不是堆积等待同一个门禁的后台任务。
    /// </summary>
    private static readonly SemaphoreSlim AutomaticSyncLoopGate = new(1, 1);

    /// <summary>
    /// Earliest UTC time the next platform request may start. It is only read and written while
    /// PlatformRequestGate is held. MinValue lets the first request go out at once.
    /// </summary>
    private static DateTime _nextPlatformRequestUtc = DateTime.MinValue;

    /// <summary>
    /// Default gap after every response that is not rate-limited, whether it succeeded or failed.
    /// GetAsync callers can override it through normalSpacing.
    /// </summary>
    private static readonly TimeSpan PlatformRequestSpacing = TimeSpan.FromSeconds(3);

    private sealed record DownloadState(string Generation, string ServerTimeUtc, long ChangeId, bool SnapshotReady);

    private sealed record DatabaseLoad(int Connections, int Active, int Blocked);

    /// <summary>
    /// Filters only on TABLE_NAME, so same-named tables in different schemas contribute to one
    /// case-insensitive set. An unknown table gives an empty set.
    /// </summary>
    private static async Task<HashSet<string>> GetColumnsAsync(SqlConnection cn, string table, CancellationToken token)
    {
        HashSet<string> result = new(StringComparer.OrdinalIgnoreCase);
        await using SqlCommand cmd = new("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@table", cn);
        cmd.Parameters.AddWithValue("@table", table);
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token)) result.Add(Text(reader, 0));
        return result;
    }

    /// <summary>
    /// Starts at 20 and adds a fixed weight per filled field. For example, name plus unit gives
    /// 20+22+7=49. The weights total 95, so the cap at 100 only matters if they are raised.
    /// </summary>
    internal static int Score(ProductUploadRow x)
    {
        int s = 20;
        if (!string.IsNullOrWhiteSpace(x.Name)) s += 22;
        if (!string.IsNullOrWhiteSpace(x.Specification)) s += 10;
        if (!string.IsNullOrWhiteSpace(x.Unit)) s += 7;
        if (!string.IsNullOrWhiteSpace(x.Brand)) s += 8;
        if (!string.IsNullOrWhiteSpace(x.Origin)) s += 6;
        if (x.PackQuantity > 0) s += 5;
        if (x.RetailPrice > 0) s += 7;
        if (!string.IsNullOrWhiteSpace(x.ShelfLife)) s += 4;
        if (!string.IsNullOrWhiteSpace(x.Mnemonic)) s += 3;
        if (!string.IsNullOrWhiteSpace(x.MaterialDescription)) s += 3;
        return Math.Min(100, s);
    }

    /// <summary>
    /// Name weighs 100 and all other fields together add at most 34, so any named product outranks
    /// any unnamed one. For example, name plus specification gives 110.
    /// </summary>
    internal static int DataCompleteness(RawProduct x)
    {
        int score = 0;
        if (!string.IsNullOrWhiteSpace(x.Name)) score += 100;
        if (!string.IsNullOrWhiteSpace(x.Specification)) score += 10;
        if (!string.IsNullOrWhiteSpace(x.Unit)) score += 8;
        if (x.BrandOriginCode > 0) score += 6;
        if (!string.IsNullOrWhiteSpace(x.MaterialDescription)) score += 5;
        if (!string.IsNullOrWhiteSpace(x.ShelfLife)) score += 3;
        if (!string.IsNullOrWhiteSpace(x.Mnemonic)) score += 2;
        return score;
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the fields joined with "|" in this order. Changing any listed
    /// field, or the order, changes the hash.
    /// </summary>
    internal static string Hash(ProductUploadRow x) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        string.Join("|", x.Barcode, x.AuxiliaryBarcodes, x.Name, x.Specification, x.Unit,
            x.PackQuantity, x.Brand, x.Origin, x.ShelfLife, x.Mnemonic, x.MaterialDescription,
            x.RetailPrice, x.MemberPrice, x.IsStopped))));

    /// <summary>
    /// NFKC folds compatibility forms, such as full-width "ＡＢ１" becoming "AB1". Control characters
    /// are then dropped and the result is trimmed.
    /// </summary>
    private static string Clean(string value) => new string(value.Normalize(NormalizationForm.FormKC)
        .Where(c => !char.IsControl(c)).ToArray()).Trim();

    /// <summary>
    /// DBNull reads as 0. Values above 99,999 are divided by 100,000, so 1,200,000 becomes "12",
    /// while 365 stays "365". Up to four decimals are kept, with trailing zeros dropped.
    /// </summary>
    private static string ShelfLife(object value)
    {
        decimal raw = Convert.ToDecimal(value is DBNull ? 0 : value);
        return (raw > 99_999 ? raw / 100_000m : raw).ToString("0.####");
    }

    /// <summary>
    /// Null cells become "" and values are formatted with the invariant culture, so callers never
    /// see null.
    /// </summary>
    private static string Text(DbDataReader r, int i) => r.IsDBNull(i) ? "" :
        Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture)?.Trim() ?? "";

    /// <summary>
    /// Any conversion failure returns 0, so a non-numeric cell cannot be told apart from a real
    /// zero.
    /// </summary>
    private static decimal Number(DbDataReader r, int i)
    {
        try { return r.IsDBNull(i) ? 0 : Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture); }
        catch { return 0; }
    }

    private static long Long(DbDataReader r, int i)
    {
        try { return r.IsDBNull(i) ? 0 : Convert.ToInt64(r.GetValue(i), CultureInfo.InvariantCulture); }
        catch { return 0; }
    }

    /// <summary>
    /// Null means the cell was DBNull or could not be converted.
    /// </summary>
    private static DateTime? Date(object value)
    {
        try { return value is DBNull ? null : Convert.ToDateTime(value, CultureInfo.InvariantCulture); }
        catch { return null; }
    }

    /// <summary>
    /// The primary barcode comes first, then the comma-separated extras, trimmed and with empty
    /// entries dropped. Duplicates are removed case-insensitively, keeping the first occurrence, so
    /// "A" with " a, B,," gives ["A","B"].
    /// </summary>
    private static string[] SplitBarcodes(ProductUploadRow row) => new[] { row.Barcode }
        .Concat(row.AuxiliaryBarcodes.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// The key is trimmed after invariant conversion. An unknown code yields "".
    /// </summary>
    private static string Lookup(Dictionary<string, string> values, object key)
    {
        string code = Convert.ToString(key, CultureInfo.InvariantCulture)?.Trim() ?? "";
        return values.TryGetValue(code, out string? name) ? name : "";
    }

    /// <summary>
    /// Identifiers are bracket-quoted with "]" doubled, but condition is pasted into the SQL text
    /// as given. NOLOCK lets the read see uncommitted rows.
    /// </summary>
    private static async Task<Dictionary<string, string>> LoadDictionaryAsync(
        SqlConnection cn, string table, string codeColumn, string nameColumn, string condition,
        CancellationToken token)
    {
        Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            await using SqlCommand cmd = new($"SELECT [{codeColumn.Replace("]", "]]")}],[{nameColumn.Replace("]", "]]")}] FROM [{table.Replace("]", "]]")}] WITH(NOLOCK) WHERE {condition}", cn)
            {
                CommandTimeout = 60
            };
            await using DbDataReader reader = await cmd.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
            {
                string code = Text(reader, 0);
                // Rows with empty codes are skipped. A repeated code keeps the last name read.
                if (code.Length > 0) result[code] = Clean(Text(reader, 1));
            }
        }
        catch
        {
            // 字典缺失不阻断上传。
        }
        // Any exception, cancellation included, is swallowed, so this returns whatever rows were
        // read before the failure, possibly none.
        return result;
    }

    /// <summary>
    /// The payload is serialized once. The factory wraps the same JSON in a fresh message on every
    /// attempt.
    /// </summary>
    private static async Task<JsonElement> PostAsync(string path, object payload, CancellationToken token)
    {
        string json = JsonSerializer.Serialize(payload);
        return await SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Post, BaseUrl + path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        }, token);
    }

    /// <summary>
    /// Same as PostAsync, but the bearer header is set again on each recreated request.
    /// </summary>
    private static async Task<JsonElement> AuthorizedPostAsync(string path, string bearerToken,
        object payload, CancellationToken token)
    {
        string json = JsonSerializer.Serialize(payload);
        return await SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Post, BaseUrl + path)
        {
            Headers = { Authorization = new("Bearer", bearerToken) },
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        }, token);
    }

    private static async Task<JsonElement> GetAsync(string path, CancellationToken token,
        int maxRateLimitRetries = 7, TimeSpan? normalSpacing = null) => await SendWithRetryAsync(
        () => new HttpRequestMessage(HttpMethod.Get, BaseUrl + path), token,
        maxRateLimitRetries, normalSpacing);

    /// <summary>
    /// 网关返回 HTTP 429 时读取 Retry-After，而不是把限流误判为会话失效。
    /// 每次重试前重新创建请求，避免重复发送同一个 HttpRequestMessage。
    /// </summary>
    private static async Task<JsonElement> SendWithRetryAsync(
        Func<HttpRequestMessage> requestFactory, CancellationToken token, int maxRateLimitRetries = 7,
        TimeSpan? normalSpacing = null)
    {
        for (int attempt = 0; ; attempt++)
        {
            HttpStatusCode statusCode;
            string responseText;
            TimeSpan? retryDelay;
            // The gate covers the wait, the send and the body read, so platform requests go out
            // strictly one at a time.
            await PlatformRequestGate.WaitAsync(token);
            try
            {
                TimeSpan wait = _nextPlatformRequestUtc - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, token);
                using HttpRequestMessage request = requestFactory();
                using HttpResponseMessage response = await Http.SendAsync(request, token);
                responseText = await response.Content.ReadAsStringAsync(token);
                statusCode = response.StatusCode;
                // Uses Retry-After as a delta or as an absolute date. A past date gives a negative
                // span, which NormalizeRetryDelay raises to 2 seconds.
                retryDelay = response.Headers.RetryAfter?.Delta
                    ?? (response.Headers.RetryAfter?.Date is DateTimeOffset retryAt
                        ? retryAt - DateTimeOffset.UtcNow
                        : (TimeSpan?)null);
                // On a rate limit, the backoff itself becomes the next slot, so every other caller
                // also waits it out.
                TimeSpan interval = IsRateLimited(statusCode, responseText)
                    ? NormalizeRetryDelay(retryDelay, attempt)
                    : normalSpacing ?? PlatformRequestSpacing;
                // This is set before the status is checked, so failed requests also push back the
                // next request.
                _nextPlatformRequestUtc = DateTime.UtcNow + interval;
            }
            finally { PlatformRequestGate.Release(); }

            if ((int)statusCode is >= 200 and <= 299)
            {
                using JsonDocument document = JsonDocument.Parse(responseText);
                // Clone is needed because the document is disposed on return. A 2xx body that is
                // not JSON throws JsonException.
                return document.RootElement.Clone();
            }

            // Other errors throw at once, using the server's message. With the default of 7, a
            // rate-limited request is sent at most 8 times.
            if (!IsRateLimited(statusCode, responseText) || attempt >= maxRateLimitRetries)
                throw new InvalidOperationException(ServerError(responseText, $"平台返回 {(int)statusCode}"));

            // This delay runs outside the gate. Since the next slot was set to about the same
            // span, the wait at the top of the loop is then mostly already elapsed.
            await Task.Delay(NormalizeRetryDelay(retryDelay, attempt), token);
        }
    }

    /// <summary>
    /// Also matches the body text, so a 2xx body containing either phrase is returned but still
    /// sets the longer backoff spacing.
    /// </summary>
    internal static bool IsRateLimited(HttpStatusCode statusCode, string responseText) =>
        statusCode == HttpStatusCode.TooManyRequests ||
        responseText.Contains("请求过于频繁", StringComparison.OrdinalIgnoreCase) ||
        responseText.Contains("too many requests", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 两端分别限速后仍可能遇到瞬时抖动。这里用受控退避替代无限 429 重试。
    /// </summary>
    internal static TimeSpan NormalizeRetryDelay(TimeSpan? serverDelay, int attempt)
    {
        // A server-supplied delay replaces the schedule. Without one, attempt 2 waits 12 seconds.
        // Either way the result is clamped to 2–90 seconds, so 0.5 seconds becomes 2 and 300
        // becomes 90.
        TimeSpan delay = serverDelay ?? TimeSpan.FromSeconds(attempt switch
        {
            0 => 3,
            1 => 6,
            2 => 12,
            3 => 20,
            4 => 30,
            5 => 45,
            _ => 60
        });
        if (delay < TimeSpan.FromSeconds(2)) delay = TimeSpan.FromSeconds(2);
        if (delay > TimeSpan.FromSeconds(90)) delay = TimeSpan.FromSeconds(90);
        return delay;
    }

    /// <summary>
    /// Falls back when the body is not JSON, is not an object, or lacks "message".
    /// </summary>
    private static string ServerError(string json, string fallback)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return Text(document.RootElement, "message", fallback);
        }
        catch { return fallback; }
    }

    /// <summary>
    /// Unwraps a "data" object when present. Otherwise the root itself is treated as the payload.
    /// </summary>
    private static JsonElement Payload(JsonElement root) =>
        root.TryGetProperty("data", out JsonElement data) && data.ValueKind == JsonValueKind.Object ? data : root;

    /// <summary>
    /// Missing or null gives fallback. Strings come back unquoted, while numbers and objects come
    /// back as their raw JSON text.
    /// </summary>
    private static string Text(JsonElement root, string name, string fallback = "") =>
        !root.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null
            ? fallback : value.ToString();

    private static long Long(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number)) return number;
        // Any value kind is parsed from its text, so "12" and 12.0 give 12, while 12.5 gives 0.
        return long.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out number) ? number : 0;
    }

    private static int Int(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number)) return number;
        // Unlike Long, only numbers and numeric strings are accepted. Values outside the int range
        // give 0.
        return value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(),
            NumberStyles.Any, CultureInfo.InvariantCulture, out number) ? number : 0;
    }

    private static decimal Decimal(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement value) || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out decimal number)) return number;
        // NumberStyles.Any accepts thousands separators, so "1,234.5" gives 1234.5. Unparsable
        // text gives 0.
        return value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(),
            NumberStyles.Any, CultureInfo.InvariantCulture, out number) ? number : 0;
    }
}
