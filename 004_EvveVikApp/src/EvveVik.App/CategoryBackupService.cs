/*
 * Moves the lb=1 rows of the SQL Server table jlqtab between the local database and a remote HTTP
 * platform. ReadPreviewAsync reads the rows and packs them as gzip-compressed JSON with a SHA-256
 * and per-level statistics, and UploadAsync posts that package. SearchAsync, DownloadAsync and
 * ParsePackage find, fetch and rebuild a stored package. ReplaceAllAsync then swaps the table
 * contents inside one transaction, after writing a verified local file backup and an in-database
 * safety copy. Every HTTP call goes through Authorized and Parse, which share one static
 * HttpClient and turn a non-success status into an exception.
 */
using Microsoft.Win32;
using EvveVik.Application.LegacySql;
using System.Data;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvveVik.App;

/// <summary>jlqtab 商品目录的备份上传、下载与整套替换。</summary>
sealed class CategoryBackupService
{
    /// <summary>
    /// Root URL that every request path from Authorized is appended to.
    /// </summary>
    const string BaseUrl = "https://platform.example:18888/jxc";
    /// <summary>
    /// One client shared by all instances and calls, so requests reuse connections; any request
    /// that runs past 60 seconds fails.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Returns typed rows and integrity figures together with the gzip package and hash that
    /// UploadAsync later sends.
    /// </summary>
    public async Task<CategoryBackupPreview> ReadPreviewAsync(SqlConnection cn, string databaseId, long customerId, string customerName, int storeNumber, string storeName, string uploadedBy, string note, CancellationToken token = default)
    {
        var rows = new List<SolnetixCategoryRow>();
        var rawRows = new List<Dictionary<string, object?>>();
        // NOLOCK reads without taking shared locks, so the preview may include uncommitted changes
        // from other sessions.
        await using var cmd = new SqlCommand("SELECT * FROM jlqtab WITH(NOLOCK) WHERE lb=1 ORDER BY c,c1", cn) { CommandTimeout = 60 };
        await using var reader = await cmd.ExecuteReaderAsync(token);
        // Maps column names to ordinals case-insensitively so coo can find "C1" or "c1"; two
        // columns whose names differ only in case would make ToDictionary throw.
        var ord = Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => i, StringComparer.OrdinalIgnoreCase);
        // Column name, SQL type name and ordinal are captured once from the reader metadata and
        // sent as the upload's schema field.
        var schemaJson = JsonSerializer.Serialize(Enumerable.Range(0, reader.FieldCount).Select(i => new { name = reader.GetName(i), type = reader.GetDataTypeName(i), ordinal = i }));
        while (await reader.ReadAsync(token))
        {
            var raw = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // Binary values become Base64 strings and DB nulls become null, so every raw value can
            // be written as JSON.
            for (int i = 0; i < reader.FieldCount; i++) raw[reader.GetName(i)] = !reader.IsDBNull(i) ? reader.GetValue(i) is byte[] b ? Convert.ToBase64String(b) : reader.GetValue(i) : null;
            rawRows.Add(raw);
            // Looks up a field of the current row by name; a missing column throws
            // KeyNotFoundException, and a DB null in a numeric column makes the Convert call after
            // it fail.
            object? coo(string name) => reader.GetValue(ord[name]);
            // Both numbers are converted with the invariant culture, so string-typed columns parse
            // the same on any machine.
            var top = Convert.ToInt16(coo("c"), System.Globalization.CultureInfo.InvariantCulture);
            var code = Convert.ToInt32(coo("c1"), System.Globalization.CultureInfo.InvariantCulture);
            var (level, parent) = DecodeHierarchy(top, code);
            rows.Add(new(Convert.ToInt16(coo("lb"), System.Globalization.CultureInfo.InvariantCulture), top, Convert.ToInt32(coo("c_"), System.Globalization.CultureInfo.InvariantCulture), Convert.ToInt32(coo("c0"), System.Globalization.CultureInfo.InvariantCulture), code,
                Convert.ToString(coo("lqm"))?.Trim() ?? "", Convert.ToString(coo("lsm"))?.Trim() ?? "",
                Convert.ToInt32(coo("jy1f"), System.Globalization.CultureInfo.InvariantCulture), Convert.ToInt32(coo("jhm"), System.Globalization.CultureInfo.InvariantCulture),
                Convert.ToString(coo("tlfx"))?.Trim() ?? "", Convert.ToInt32(coo("dzds"), System.Globalization.CultureInfo.InvariantCulture), Convert.ToInt32(coo("ssxx"), System.Globalization.CultureInfo.InvariantCulture), level, parent));
        }
        // The orphan count treats a non-empty ParentCode as an orphan when no row has that
        // FullCode, so top-level rows with an empty parent are never counted.
        var keys = rows.Select(x => x.FullCode).ToHashSet(StringComparer.Ordinal);
        // Counts distinct codes that occur more than once, not the surplus rows: three rows
        // sharing one code add 1.
        int duplicates = rows.GroupBy(x => x.FullCode, StringComparer.Ordinal).Count(x => x.Count() > 1);
        int orphans = rows.Count(x => x.ParentCode.Length != 0 && !keys.Contains(x.ParentCode));
        var levels = rows.GroupBy(x => x.Level).ToDictionary(x => x.Key, x => x.Count());
        // Serialises the raw dictionaries, not the typed rows, so the package keeps every column
        // of the table.
        var json = JsonSerializer.SerializeToUtf8Bytes(rawRows);
        byte[] package;
        using (var memory = new MemoryStream())
        {
            // The gzip stream is disposed inside this block so it flushes its trailer before
            // ToArray; leaveOpen=true keeps the MemoryStream readable after that.
            using (var gzip = new System.IO.Compression.GZipStream(memory, System.IO.Compression.CompressionLevel.Optimal, true)) await gzip.WriteAsync(json, token);
            package = memory.ToArray();
        }
        // The hash is taken over the uncompressed JSON, which matches the value DownloadAsync and
        // ParsePackage compute after decompressing.
        return new(rows, levels, rows.Count(x => string.IsNullOrWhiteSpace(x.Name)), orphans, duplicates, package, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(json)).ToLowerInvariant(), schemaJson);
    }

    /// <summary>
    /// Posts the package as form fields and returns the platform's record, together with a flag
    /// that is true when the response marks it as existing or duplicate.
    /// </summary>
    public async Task<(bool Duplicate, PlatformCategoryBackup Item)> UploadAsync(string tokenValue, CategoryBackupPreview preview, string databaseId, long customerId, string customerName, int storeNumber, string storeName, string uploadedBy, string note, CancellationToken token = default)
    {
        // LevelCounts is serialised as a JSON object keyed by level name, for example
        // {"大类":12,"中类":40}.
        var levelStatsJson = JsonSerializer.Serialize(preview.LevelCounts);
        var values = new Dictionary<string, string>
        {
            ["databaseId"] = databaseId, ["customerId"] = customerId.ToString(System.Globalization.CultureInfo.InvariantCulture), ["storeNo"] = storeNumber.ToString(System.Globalization.CultureInfo.InvariantCulture), ["storeName"] = storeName,
            ["remark"] = note, ["recordCount"] = preview.Total.ToString(System.Globalization.CultureInfo.InvariantCulture), ["contentEncoding"] = "gzip",
            ["sha256"] = preview.Sha256, ["payload"] = Convert.ToBase64String(preview.Package), ["schema"] = preview.SchemaJson, ["levelStats"] = levelStatsJson,
        };
        // The gzip package travels as Base64 text inside a form-encoded body, and contentEncoding
        // tells the server it is gzip.
        using var content = new FormUrlEncodedContent(values);
        using var request = Authorized(HttpMethod.Post, "/solnetix/category-backups", tokenValue, content);
        using var response = await Http.SendAsync(request, token);
        var text = await response.Content.ReadAsStringAsync(token);
        using var json = Parse(response, text);
        // The record may sit under item, backup or data; FindObject otherwise falls back to the
        // root object.
        var root = json.RootElement; var item = FindObject(root);
        return (Bool(root, "existing", "duplicate"), ReadItem(item));
    }

    /// <summary>
    /// Keyword search returning only the first page of at most 100 records.
    /// </summary>
    public async Task<IReadOnlyList<PlatformCategoryBackup>> SearchAsync(string tokenValue, string query, CancellationToken token = default)
    {
        // The keyword is trimmed and URL-escaped, so a blank query is sent as an empty keyword.
        using var request = Authorized(HttpMethod.Get, $"/solnetix/category-backups?keyword={Uri.EscapeDataString(query.Trim())}&page=1&pageSize=100", tokenValue);
        using var response = await Http.SendAsync(request, token);
        var text = await response.Content.ReadAsStringAsync(token); using var json = Parse(response, text); var arr = FindArray(json.RootElement);
        // When no array is found, FindArray returns a default element, whose kind is Undefined,
        // and the result is empty; entries without a positive id are dropped.
        return arr.ValueKind == JsonValueKind.Array ? arr.EnumerateArray().Select(ReadItem).Where(x => x.BackupId > 0).ToArray() : [];
    }

    /// <summary>
    /// Returns the compressed bytes as received, with the SHA-256 of their decompressed content.
    /// </summary>
    public async Task<(byte[] Package, string Sha256)> DownloadAsync(string tokenValue, long backupId, CancellationToken token = default)
    {
        using var request = Authorized(HttpMethod.Get, $"/solnetix/category-backups/{backupId}/download", tokenValue);
        // ResponseHeadersRead lets the status be checked before the body is buffered.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // On an error status, Parse is called only for the exception it throws with the server's
        // message; its document is never used.
        if (!response.IsSuccessStatusCode) { var text = await response.Content.ReadAsStringAsync(token); using var _ = Parse(response, text); }
        var bytes = await response.Content.ReadAsByteArrayAsync(token);
        using var input = new MemoryStream(bytes);
        using var gzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress);
        using var output = new MemoryStream();
        await gzip.CopyToAsync(output, token);
        // The hash covers the decompressed bytes, so it can be compared with the sha256 reported
        // at upload, which covers the uncompressed JSON.
        return (bytes, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(output.ToArray())).ToLowerInvariant());
    }

    /// <summary>
    /// Rebuilds typed rows and the same statistics as ReadPreviewAsync from a downloaded package,
    /// copying the customer and store fields from the search result.
    /// </summary>
    public DownloadedCategoryPackage ParsePackage(byte[] bytes, PlatformCategoryBackup item)
    {
        using var input = new MemoryStream(bytes);
        using var gzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress);
        using var memory = new MemoryStream();
        gzip.CopyTo(memory);
        // The decompressed content must be a JSON array of row objects, as written by
        // ReadPreviewAsync; anything else raises InvalidDataException.
        using var doc = JsonDocument.Parse(memory.ToArray());
        if (doc.RootElement.ValueKind != JsonValueKind.Array) throw new InvalidDataException("分类备份格式不正确。");
        // Clone detaches the row array from doc, so it stays usable after doc is disposed at the
        // end of the method.
        var schema = doc.RootElement.Clone();
        var rows = new List<SolnetixCategoryRow>();
        foreach (var item2 in doc.RootElement.EnumerateArray())
        {
            // Missing or non-numeric fields become 0 and missing text becomes "", so a malformed
            // row is kept with default values instead of failing.
            var top = (short)Number(item2, "c"); var code = (int)Number(item2, "c1");
            var details = DecodeHierarchy(top, code);
            rows.Add(new((short)Number(item2, "lb"), top, (int)Number(item2, "c_"), (int)Number(item2, "c0"), code, Text(item2, "lqm"), Text(item2, "lsm"), (int)Number(item2, "jy1f"), (int)Number(item2, "jhm"), Text(item2, "tlfx"), (int)Number(item2, "dzds"), (int)Number(item2, "ssxx"), details.Level, details.Parent));
        }
        var levels = rows.GroupBy(x => x.Level).ToDictionary(x => x.Key, x => x.Count());
        var keys = rows.Select(x => x.FullCode).ToHashSet(StringComparer.Ordinal);
        // Unlike ReadPreviewAsync, this duplicate count groups with the default string comparer
        // rather than an ordinal one.
        return new(string.Empty, item.CustomerId, item.CustomerName, item.StoreNumber, item.StoreName, item.UploadedBy, item.UploadedAt, item.Note, rows, levels, rows.Count(x => string.IsNullOrWhiteSpace(x.Name)), rows.Count(x => x.ParentCode.Length != 0 && !keys.Contains(x.ParentCode)), rows.GroupBy(x => x.FullCode).Count(x => x.Count() > 1), bytes, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(memory.ToArray())).ToLowerInvariant(), schema);
    }

    /// <summary>
    /// Counts the lb=1 rows without locking, for example to show before a replacement.
    /// </summary>
    public async Task<int> GetCurrentCategoryCountAsync(SqlConnection cn, CancellationToken token = default)
    {
        await using var cmd = new SqlCommand("SELECT COUNT(*) FROM jlqtab WITH(NOLOCK) WHERE lb=1", cn);
        var value = await cmd.ExecuteScalarAsync(token);
        return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Replaces every lb=1 row with the package rows and returns the deleted and imported counts,
    /// the safety backup id and the local file path.
    /// </summary>
    public async Task<CategoryReplaceResult> ReplaceAllAsync(SqlConnection cn, DownloadedCategoryPackage package, string employee, int storeNumber, CancellationToken token = default)
    {
        // The local file is written and read back before anything changes in the database, so a
        // failed write or check aborts the replacement with the table untouched.
        var localBackupPath = await CreateAndVerifyLocalSafetyBackupAsync(cn, employee, storeNumber, token);
        // Runs before BeginTransactionAsync because a SqlCommand on a connection with an open
        // local transaction must be given that transaction.
        await EnsureSafetyTableAsync(cn, token);
        await using var tx = await cn.BeginTransactionAsync(token);
        try
        {
            // UPDLOCK,HOLDLOCK keeps the selected rows locked until commit or rollback, so the
            // snapshot stored below matches what the DELETE removes.
            var current = await ReadRawJlqtabAsync(cn, tx, token);
            long safetyId;
            using (var payload = new MemoryStream())
            {
                // Same dispose-before-ToArray and leaveOpen pattern as in ReadPreviewAsync, so the
                // stored payload is a complete gzip stream.
                using (var zip = new System.IO.Compression.GZipStream(payload, System.IO.Compression.CompressionLevel.Optimal, true))
                    await zip.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(current), token);
                // Stores the gzip snapshot with the source package hash and reads back the new
                // identity value as the safety backup id.
                await using var backup = new SqlCommand("INSERT [JWCategoryImportSafetyBackup]([CreatedAt],[CreatedBy],[SourceSha256],[RowCount],[Payload]) VALUES(GETDATE(),@by,@sha,@count,@payload); SELECT CAST(@@IDENTITY AS bigint)", cn, tx);
                backup.Parameters.AddWithValue("@by", employee); backup.Parameters.AddWithValue("@sha", package.Sha256); backup.Parameters.AddWithValue("@count", current.Count); backup.Parameters.AddWithValue("@payload", payload.ToArray());
                safetyId = Convert.ToInt64(await backup.ExecuteScalarAsync(token), System.Globalization.CultureInfo.InvariantCulture);
            }
            // The old rows are deleted first, then each package row is inserted; any exception
            // from here on rolls back both steps.
            await using (var delete = new SqlCommand("DELETE FROM jlqtab WHERE lb=1", cn, tx)) await delete.ExecuteNonQueryAsync(token);
            int imported = 0;
            foreach (var row in package.RawRows.EnumerateArray())
            {
                // A row with lb other than 1, or with no fields, aborts the whole import, so no
                // partial table is committed.
                if (Number(row, "lb") != 1) throw new InvalidDataException("备份包含非 lb=1 记录。"); var properties = row.EnumerateObject().ToArray(); if (properties.Length == 0) throw new InvalidDataException("备份记录没有字段。");
                // Column names come from the JSON property names, bracket-quoted, while the values
                // go in numbered parameters @p0, @p1 and so on.
                var columns = string.Join(",", properties.Select(x => QuoteIdentifier(x.Name))); var parameters = string.Join(",", properties.Select((_, i) => "@p" + i));
                await using var insert = new SqlCommand($"INSERT [jlqtab]({columns}) VALUES({parameters})", cn, tx);
                // JsonValue turns JSON null into DBNull and integer numbers into long, so a row
                // {"lb":1,"lqm":null} binds 1L and DBNull.
                for (int i = 0; i < properties.Length; i++) insert.Parameters.AddWithValue("@p" + i, JsonValue(properties[i].Value));
                await insert.ExecuteNonQueryAsync(token); imported++;
            }
            // Creates the log table inside the transaction, since a command without tx would fail
            // on this connection.
            await EnsureActionLogAsync(cn, tx, token);
            await using (var log = new SqlCommand("INSERT JWCategoryImportActionLog(ActionAt,Employee,SourceSha256,SafetyBackupId,AddedCount,SkippedCount,Details) VALUES(GETDATE(),@employee,@sha,@backup,@added,0,@details)", cn, tx))
            {
                log.Parameters.AddWithValue("@employee", employee); log.Parameters.AddWithValue("@sha", package.Sha256); log.Parameters.AddWithValue("@backup", safetyId); log.Parameters.AddWithValue("@added", imported); log.Parameters.AddWithValue("@details", $"整套替换：删除{current.Count}条，导入{imported}条");
                await log.ExecuteNonQueryAsync(token);
            }
            // Commit makes the delete, the inserts, the safety backup and the log entry visible
            // together; a failed commit is rolled back by the catch below.
            await tx.CommitAsync(token);
            return new(current.Count, imported, safetyId, localBackupPath);
        }
        catch { await tx.RollbackAsync(token); throw; }
    }

    /// <summary>
    /// Reads every lb=1 row as a name-to-value dictionary inside the caller's transaction, keeping
    /// binary values as byte arrays.
    /// </summary>
    private static async Task<List<Dictionary<string, object?>>> ReadRawJlqtabAsync(SqlConnection cn, SqlTransaction tx, CancellationToken token)
    {
        // Same row set and order as the preview query, but locked instead of read with NOLOCK.
        await using var cmd = new SqlCommand("SELECT * FROM jlqtab WITH(UPDLOCK,HOLDLOCK) WHERE lb=1 ORDER BY c,c1", cn, tx);
        await using var reader = await cmd.ExecuteReaderAsync(token);
        var result = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(token))
        {
            var row = new Dictionary<string, object?>();
            for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            result.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Writes a gzip JSON file of the current lb=1 rows under the user's Documents folder, reads it
    /// back to check it, and returns its full path.
    /// </summary>
    private static async Task<string> CreateAndVerifyLocalSafetyBackupAsync(SqlConnection cn, string employee, int storeNumber, CancellationToken token)
    {
        var columns = new List<Dictionary<string, string>>();
        var rows = new List<Dictionary<string, object?>>();
        await using (var cmd = new SqlCommand("SELECT * FROM jlqtab WITH(NOLOCK) WHERE lb=1 ORDER BY c,c1", cn) { CommandTimeout = 60 })
        await using (var reader = await cmd.ExecuteReaderAsync(token))
        {
            for (int i = 0; i < reader.FieldCount; i++) columns.Add(new() { ["name"] = reader.GetName(i), ["type"] = reader.GetDataTypeName(i) });
            while (await reader.ReadAsync(token))
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                // Binary columns are stored as Base64 strings, as in ReadPreviewAsync.
                for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = !reader.IsDBNull(i) ? reader.GetValue(i) is byte[] bytes ? Convert.ToBase64String(bytes) : reader.GetValue(i) : null;
                rows.Add(row);
            }
        }
        // contentSha is computed over the serialised {columns, rows} object, and that object is
        // embedded unchanged as the data element of the file.
        var dataBytes = JsonSerializer.SerializeToUtf8Bytes(new { columns, rows });
        var contentSha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(dataBytes)).ToLowerInvariant();
        // Parsing and cloning the bytes lets the data be embedded as raw JSON rather than
        // re-serialised from the lists.
        using var dataDoc = JsonDocument.Parse(dataBytes);
        var document = JsonSerializer.SerializeToUtf8Bytes(new
        {
            format = "solnetix-jlqtab-local-safety-v1",
            createdAt = DateTimeOffset.Now,
            uploadedBy = employee,
            storeNumber,
            rowCount = rows.Count,
            contentSha256 = contentSha,
            data = dataDoc.RootElement.Clone()
        });
        // One folder per store number, created if missing.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "佳为软件备份", "分类备份", storeNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Directory.CreateDirectory(dir);
        // The millisecond timestamp keeps file names distinct, and FileMode.CreateNew throws
        // rather than overwrite an existing file.
        var path = Path.Combine(dir, $"jlqtab-店{storeNumber}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json.gz");
        await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true))
        await using (var gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionLevel.Optimal))
            await gzip.WriteAsync(document, token);
        byte[] verifiedRaw;
        await using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true))
        await using (var gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            await gzip.CopyToAsync(output, token);
            verifiedRaw = output.ToArray();
        }
        using var verifyDoc = JsonDocument.Parse(verifiedRaw);
        var root = verifyDoc.RootElement;
        // Verification reads the file back from disk, so a truncated or corrupt gzip fails here
        // before any database change.
        if (!root.TryGetProperty("rowCount", out var countEl) || countEl.GetInt32() != rows.Count)
            throw new InvalidDataException("本地安全备份记录数校验失败。");
        var dataElement = root.GetProperty("data");
        // Hashes the data element's raw text from the reread file and compares it with both the
        // computed hash and the contentSha256 stored in the file.
        var verifiedDataSha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(dataElement.GetRawText()))).ToLowerInvariant();
        if (!string.Equals(contentSha, verifiedDataSha, StringComparison.OrdinalIgnoreCase) || !string.Equals(contentSha, Text(root, "contentSha256"), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("本地安全备份 SHA256 校验失败。");
        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Creates the safety backup table the first time it is needed; later calls change nothing.
    /// </summary>
    private static async Task EnsureSafetyTableAsync(SqlConnection cn, CancellationToken token)
    {
        await using var cmd = new SqlCommand("IF OBJECT_ID(N'JWCategoryImportSafetyBackup',N'U') IS NULL CREATE TABLE [JWCategoryImportSafetyBackup]([Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,[CreatedAt] datetime NOT NULL,[CreatedBy] nvarchar(80) NOT NULL,[SourceSha256] varchar(64) NOT NULL,[RowCount] int NOT NULL,[Payload] image NOT NULL)", cn);
        await cmd.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Creates the action log table when it is missing, inside the caller's transaction.
    /// </summary>
    private static async Task EnsureActionLogAsync(SqlConnection cn, SqlTransaction tx, CancellationToken token)
    {
        await using var cmd = new SqlCommand("IF OBJECT_ID(N'JWCategoryImportActionLog',N'U') IS NULL CREATE TABLE JWCategoryImportActionLog(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,ActionAt datetime NOT NULL,Employee nvarchar(80) NOT NULL,SourceSha256 varchar(64) NOT NULL,SafetyBackupId bigint NOT NULL,AddedCount int NOT NULL,SkippedCount int NOT NULL,Details ntext NULL)", cn, tx);
        await cmd.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Maps level names to a sort position from 0 to 5, and any other text to 6.
    /// </summary>
    private static int LevelOrder(string level) => level switch { "顶级" => 0, "特大类" => 1, "大类" => 2, "中类" => 3, "小类" => 4, "子类" => 5, _ => 6 };

    /// <summary>
    /// Wraps a name in brackets and doubles any closing bracket, so "a]b" becomes "[a]]b]".
    /// </summary>
    private static string QuoteIdentifier(string name) => "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>
    /// Converts a JSON value to a SQL parameter value: integers to long, other numbers to decimal,
    /// and objects or arrays to their JSON text.
    /// </summary>
    private static object? JsonValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Null => DBNull.Value,
        JsonValueKind.String => value.GetString() ?? string.Empty,
        JsonValueKind.Number when value.TryGetInt64(out var i) => i,
        JsonValueKind.Number when value.TryGetDecimal(out var d) => d,
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => value.ToString()
    };

    /// <summary>
    /// Derives the level name and parent key from the digit count of the code's absolute value,
    /// with the parent written as "top:prefix".
    /// </summary>
    private static (string Level, string Parent) DecodeHierarchy(short top, int value)
    {
        if (value == 0) return ("顶级", "");
        // The value is widened to long before Math.Abs, so int.MinValue does not overflow and a
        // negative code is treated like its absolute value.
        var absolute = Math.Abs((long)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Takes at most length leading characters, so a short text is returned whole.
        static string Prefix(string text, int length) => text[..Math.Min(length, text.Length)];
        // For top=3 and value=12345 there are five digits, giving "中类" with parent "3:123"; for
        // value=45, two digits give "特大类" with parent "3:0".
        return absolute.Length switch
        {
            1 => ("顶级", ""),
            2 => ("特大类", $"{top}:0"),
            3 => ("大类", $"{top}:{Prefix(absolute, 2)}"),
            <= 5 => ("中类", $"{top}:{Prefix(absolute, 3)}"),
            <= 7 => ("小类", $"{top}:{Prefix(absolute, 5)}"),
            _ => ("子类", $"{top}:{Prefix(absolute, 7)}")
        };
    }

    /// <summary>
    /// Builds a request to BaseUrl+path with a Bearer token header and optional content.
    /// </summary>
    private static HttpRequestMessage Authorized(HttpMethod method, string path, string token, HttpContent? content = null)
        => new(method, BaseUrl + path) { Content = content, Headers = { Authorization = new("Bearer", token) } };

    /// <summary>
    /// A non-success status throws with the status code and a short message; an empty success body
    /// is parsed as "{}".
    /// </summary>
    private static JsonDocument Parse(HttpResponseMessage response, string text)
    {
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"平台返回 {(int)response.StatusCode}：{Error(text)}");
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
    }

    /// <summary>
    /// Takes the message, error or detail property if the body is a JSON object that has one; for
    /// any other body the exception is swallowed and the raw text is used.
    /// </summary>
    private static string Error(string text)
    {
        try
        {
            using var d = JsonDocument.Parse(text);
            foreach (var k in new[] { "message", "error", "detail" })
                if (d.RootElement.TryGetProperty(k, out var e)) return e.ToString();
        }
        catch { }
        // A 500-character plain-text body is cut to its first 300 characters.
        return text.Length <= 300 ? text : text[..300];
    }

    /// <summary>
    /// Returns the first of item, backup or data that holds an object, or else the root itself.
    /// </summary>
    private static JsonElement FindObject(JsonElement root)
    {
        foreach (var key in new[] { "item", "backup", "data" })
            if (root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Object) return value;
        return root;
    }

    /// <summary>
    /// Accepts a bare array, or the first array found under items, backups, data, rows or list.
    /// </summary>
    private static JsonElement FindArray(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Array) return root;
        foreach (var key in new[] { "items", "backups", "data", "rows", "list" })
            if (root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Array) return value;
        // default(JsonElement) has kind Undefined, which SearchAsync treats as no results.
        return default;
    }

    /// <summary>
    /// Each field accepts the alternative names listed, and the first one present with a usable
    /// value wins.
    /// </summary>
    private static PlatformCategoryBackup ReadItem(JsonElement x) => new(Number(x, "backupId", "id"), Number(x, "customerId"),
        Text(x, "customerName"), (int)Number(x, "storeNo", "storeNumber"), Text(x, "storeName"), (int)Number(x, "version"),
        (int)Number(x, "recordCount"), Text(x, "sha256"), Text(x, "uploadedByName", "uploadedBy"),
        Date(x, "uploadedAt", "createdAt"), Text(x, "remark", "note"));

    /// <summary>
    /// Returns the first non-null property as text, so numbers come back as their JSON text, and ""
    /// when none matches.
    /// </summary>
    private static string Text(JsonElement x, params string[] names)
    {
        foreach (var n in names)
            if (x.ValueKind == JsonValueKind.Object && x.TryGetProperty(n, out var v) && v.ValueKind != JsonValueKind.Null)
                return v.ToString();
        return "";
    }

    /// <summary>
    /// Accepts integer JSON numbers or strings such as "12"; a value like 1.5 fails both checks, so
    /// the next name is tried or 0 is returned.
    /// </summary>
    private static long Number(JsonElement x, params string[] names)
    {
        foreach (var n in names)
            if (x.ValueKind == JsonValueKind.Object && x.TryGetProperty(n, out var v) && (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var i) || long.TryParse(v.ToString(), out i))) return i;
        return 0;
    }

    /// <summary>
    /// True only for a JSON true or a string that parses as true, such as "True"; anything else
    /// moves on to the next name.
    /// </summary>
    private static bool Bool(JsonElement x, params string[] names)
    {
        foreach (var n in names)
            if (x.ValueKind == JsonValueKind.Object && x.TryGetProperty(n, out var v) && (v.ValueKind == JsonValueKind.True || bool.TryParse(v.ToString(), out var b) && b)) return true;
        return false;
    }

    /// <summary>
    /// Parses the value's text with the current culture's date rules; if no name yields a date,
    /// DateTime.MinValue is returned.
    /// </summary>
    private static DateTime Date(JsonElement x, params string[] names)
    {
        foreach (var n in names)
            if (x.ValueKind == JsonValueKind.Object && x.TryGetProperty(n, out var v) && DateTime.TryParse(v.ToString(), out var d)) return d;
        return DateTime.MinValue;
    }
}
