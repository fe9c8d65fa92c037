using System.Buffers.Binary;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvveVik.Application.LegacySql;

namespace EvveVik.App;

internal sealed class RegistrationCloudBackupService
{
    private const string UploadUrl = "https://platform.example:18888/jxc/solnetix/registration-backups/upload";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<string> UploadAsync(SqlConnection cn, string databaseId, string customerName, int storeNumber,
        Func<string, bool>? confirmReplace = null, CancellationToken token = default)
    {
        databaseId = databaseId.Trim();
        if (databaseId.Length < 8) throw new InvalidOperationException("未取得有效的注册唯一码，已停止云端登记。");

        var jbr = await ReadDatasetAsync(cn, "SELECT * FROM jbrtab WITH(NOLOCK) WHERE [bx#] IN(0,10000,20000) ORDER BY [bx#]", token);
        var jqx = await ReadDatasetAsync(cn, "SELECT * FROM jqxtab WITH(NOLOCK) WHERE [q#]=7", token);
        var dataFingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { jbr, jqx }))).ToLowerInvariant();
        var createdAt = DateTime.Now;
        var backup = new { appVersion = "1", solnetix = new { jbr, jqx }, manifest = new { name = $"melbelor备份 {createdAt:yyyy-MM-dd HH:mm:ss}", storeNumber, customerName } };
        var rawJson = JsonSerializer.SerializeToUtf8Bytes(backup);
        using var output = new MemoryStream();
        await using (var gzip = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true)) await gzip.WriteAsync(rawJson, token);
        var gzipBytes = output.ToArray();
        var sha256 = Convert.ToHexString(SHA256.HashData(gzipBytes)).ToLowerInvariant();
        var previousSha = await ReadPreviousShaAsync(cn, databaseId, storeNumber, token);
        var replace = !string.IsNullOrWhiteSpace(previousSha);
        if (replace && confirmReplace?.Invoke("平台已经有该注册唯一码的备份。\n\n是否用本次注册备份替换线上备份？") == false)
            return "已保留本地备份，未更新云端备份。";
        var request = new
        {
            backupId = "jw-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{databaseId}|{storeNumber}|{sha256}"))).ToLowerInvariant(),
            databaseId, customerName, storeNumber, replaceExisting = replace, machineName = Environment.MachineName, clientVersion = typeof(RegistrationCloudBackupService).Assembly.GetName().Version?.ToString(3) ?? "",
            backupCreatedAt = createdAt.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            encoding = "gzip", sha256, contentBase64 = Convert.ToBase64String(gzipBytes)
        };
        using var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(UploadUrl, content, token);
        var text = await response.Content.ReadAsStringAsync(token);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"平台返回 {(int)response.StatusCode}：{ServerMessage(text)}");
        await SaveUploadedShaAsync(cn, databaseId, storeNumber, dataFingerprint, token);
        return $"云端备份成功（{gzipBytes.Length:N0} 字节，SHA256 {sha256[..12]}…）";
    }

    private static async Task<string> ReadPreviousShaAsync(SqlConnection cn, string databaseId, int storeNumber, CancellationToken token)
    {
        await EnsureStateTableAsync(cn, token);
        await using var cmd = new SqlCommand("SELECT TOP 1 LastSha256 FROM JWRegistrationCloudBackupState WHERE DatabaseId=@databaseId AND StoreNumber=@storeNumber", cn);
        cmd.Parameters.AddWithValue("@databaseId", databaseId); cmd.Parameters.AddWithValue("@storeNumber", storeNumber);
        return Convert.ToString(await cmd.ExecuteScalarAsync(token))?.Trim() ?? "";
    }
    private static async Task SaveUploadedShaAsync(SqlConnection cn, string databaseId, int storeNumber, string sha256, CancellationToken token)
    {
        await using var cmd = new SqlCommand("UPDATE JWRegistrationCloudBackupState SET LastSha256=@sha,LastUploadedAt=GETDATE() WHERE DatabaseId=@databaseId AND StoreNumber=@storeNumber; IF @@ROWCOUNT=0 INSERT JWRegistrationCloudBackupState(DatabaseId,StoreNumber,LastSha256,LastUploadedAt) VALUES(@databaseId,@storeNumber,@sha,GETDATE())", cn);
        cmd.Parameters.AddWithValue("@databaseId", databaseId); cmd.Parameters.AddWithValue("@storeNumber", storeNumber); cmd.Parameters.AddWithValue("@sha", sha256);
        await cmd.ExecuteNonQueryAsync(token);
    }
    private static async Task EnsureStateTableAsync(SqlConnection cn, CancellationToken token)
    {
        await using var cmd = new SqlCommand("IF OBJECT_ID(N'JWRegistrationCloudBackupState',N'U') IS NULL BEGIN CREATE TABLE JWRegistrationCloudBackupState(DatabaseId nvarchar(64) NOT NULL,StoreNumber int NOT NULL,LastSha256 varchar(64) NOT NULL,LastUploadedAt datetime NOT NULL DEFAULT GETDATE(),CONSTRAINT PK_JWRegistrationCloudBackupState PRIMARY KEY(DatabaseId,StoreNumber)) END", cn);
        await cmd.ExecuteNonQueryAsync(token);
    }
    private static async Task<object> ReadDatasetAsync(SqlConnection cn, string sql, CancellationToken token)
    {
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 60 };
        await using var reader = await cmd.ExecuteReaderAsync(token);
        var columns = Enumerable.Range(0, reader.FieldCount).Select(i => new { name = reader.GetName(i), type = reader.GetDataTypeName(i) }).ToArray();
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(token))
        {
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = JsonValue(reader.GetValue(i));
            rows.Add(row);
        }
        return new { schema = "solnetix-local-schema", columns, rows };
    }
    private static object? JsonValue(object value) => value switch { DBNull => null, byte[] bytes => Convert.ToBase64String(bytes), DateTime date => date.ToString("O", System.Globalization.CultureInfo.InvariantCulture), _ => value };
    private static string ServerMessage(string text)
    {
        try { using var doc = JsonDocument.Parse(text); return doc.RootElement.TryGetProperty("message", out var message) ? message.ToString() : text; }
        catch { return text.Length > 300 ? text[..300] : text; }
    }
}
