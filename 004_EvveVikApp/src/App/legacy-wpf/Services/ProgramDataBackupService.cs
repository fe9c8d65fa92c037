/*
 * Copies every user table whose name starts with JW into one JSON file and writes it back later.
 * BackupAsync finds the tables through sysobjects and reads each one with SELECT *. It stores each
 * column's name, CLR type name and auto-increment flag, and turns each value into an
 * invariant-culture string through SerializeValue. RestoreAsync reads that file and, inside one
 * transaction, empties the tables and then re-inserts their rows. It turns each string back into a
 * typed value through DeserializeValue and the stored type name, and any exception rolls the whole
 * restore back.
 */
using System.Data;
using System.Data.Common;
using EvveVik.Application.LegacySql;
using System.IO;
using System.Text.Json;

namespace EvveVik.App;

/// <summary>
/// 程序JW表数据整体备份与恢复
/// </summary>
internal static class ProgramDataBackupService
{
    /// <summary>
    /// Builds MyDocuments\佳为软件备份\{n}号店\{machine}\yyyy-MM-dd.json, so store 3 gets a "3号店" folder.
    /// Because the name is per day, a second backup on the same day replaces the first.
    /// </summary>
    public static string GetDailyPath(int storeNumber)
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "佳为软件备份",
            $"{storeNumber}号店",
            Environment.MachineName);
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, $"{DateTime.Today:yyyy-MM-dd}.json");
    }

    public static async Task<string> BackupAsync(SqlConnection connection, int storeNumber,
        string? path = null, CancellationToken token = default)
    {
        path ??= GetDailyPath(storeNumber);
        var tables = new List<TableData>();
        await using var names = new SqlCommand(
            "SELECT name FROM sysobjects WHERE xtype='U' AND name LIKE 'JW%' ORDER BY name", connection, null);
        var tableNames = new List<string>();
        // Every table name is read and this reader is closed before any per-table command runs on
        // the same connection.
        await using (var reader = await names.ExecuteReaderAsync(token))
            while (await reader.ReadAsync(token)) tableNames.Add(reader.GetString(0));

        foreach (var tableName in tableNames)
        {
            // Names that fail IsSafeName are skipped without notice here, whereas RestoreAsync
            // throws on them.
            if (!IsSafeName(tableName)) continue;
            await using var command = new SqlCommand($"SELECT * FROM [{tableName}]", connection, null);
            await using var reader = await command.ExecuteReaderAsync(token);
            // The schema rows give the column order used by every row below. The "is true" test
            // counts a DBNull or false IsAutoIncrement as no identity.
            var schema = reader.GetSchemaTable();
            var columns = new List<ColumnData>();
            if (schema is not null)
                foreach (DataRow row in schema.Rows)
                    columns.Add(new(Convert.ToString(row["ColumnName"])!,
                        ((Type)row["DataType"]).AssemblyQualifiedName!,
                        row["IsAutoIncrement"] is true));

            var rows = new List<List<string?>>();
            while (await reader.ReadAsync(token))
            {
                var current = new List<string?>(reader.FieldCount);
                // Values are stored by position, so row[i] always belongs to columns[i], and
                // restore depends on this.
                for (var i = 0; i < reader.FieldCount; i++) current.Add(SerializeValue(reader.IsDBNull(i) ? null : reader.GetValue(i)));
                rows.Add(current);
            }
            tables.Add(new(tableName, columns, rows));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The JSON goes to a .tmp file first, so an existing file at path is replaced only after
        // the whole text has been written.
        var temporary = path + ".tmp";
        var backup = new BackupFile("1", DateTime.Now, Environment.MachineName, storeNumber, tables);
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(backup,
            new JsonSerializerOptions { WriteIndented = true }), token);
        File.Move(temporary, path, true);
        return path;
    }

    public static async Task RestoreAsync(SqlConnection connection, string path, CancellationToken token = default)
    {
        // A file that deserializes to null is rejected before the transaction starts.
        var backup = JsonSerializer.Deserialize<BackupFile>(await File.ReadAllTextAsync(path, token)) ??
                     throw new InvalidOperationException("备份文件内容无效。");
        await using var transaction = await connection.BeginTransactionAsync(token);
        try
        {
            var order = RestoreOrder(backup.Tables.Select(x => x.Name));
            // Tables are looked up by exact name, so if a name appears twice, the first entry
            // wins.
            var tables = order.Select(name => backup.Tables.First(x => x.Name == name)).ToList();
            // 先按倒序清空（子表先删），再按顺序写回（父表先插），外键才不会挡住恢复
            foreach (var table in Enumerable.Reverse(tables))
            {
                if (!IsSafeName(table.Name)) throw new InvalidOperationException("备份中包含无效表名：" + table.Name);
                await using var exists = new SqlCommand("SELECT COUNT(*) FROM sysobjects WHERE xtype='U' AND name=@name",
                    connection, transaction);
                exists.Parameters.AddWithValue("@name", table.Name);
                // Every table is checked in this delete pass, before any insert, and a missing
                // table aborts and rolls back.
                if (Convert.ToInt32(await exists.ExecuteScalarAsync(token)) == 0)
                    throw new InvalidOperationException("当前数据库缺少表 " + table.Name + "，请先正常启动一次程序后再恢复。");

                await new SqlCommand($"DELETE FROM [{table.Name}]", connection, transaction).ExecuteNonQueryAsync(token);
            }
            foreach (var table in tables)
            {
                // One identity-flagged column is enough to switch on explicit identity inserts for
                // the whole table.
                var identity = table.Columns.Any(x => x.IsIdentity);
                if (identity)
                    await new SqlCommand($"SET IDENTITY_INSERT [{table.Name}] ON", connection, transaction).ExecuteNonQueryAsync(token);
                try
                {
                    // The column list comes from the backup, not from the live table, so columns
                    // added since then get their defaults.
                    var columnSql = string.Join(",", table.Columns.Select(x => QuoteName(x.Name)));
                    var valueSql = string.Join(",", table.Columns.Select((_, i) => $"@p{i}"));
                    foreach (var row in table.Rows)
                    {
                        await using var insert = new SqlCommand($"INSERT INTO [{table.Name}]({columnSql}) VALUES({valueSql})",
                            connection, transaction);
                        for (var i = 0; i < table.Columns.Count; i++)
                            insert.Parameters.AddWithValue($"@p{i}", DeserializeValue(row[i], table.Columns[i].TypeName) ?? DBNull.Value);
                        await insert.ExecuteNonQueryAsync(token);
                    }
                }
                finally
                {
                    // This runs in finally because SQL Server lets only one table per session have
                    // IDENTITY_INSERT on, and the next table could not turn it on otherwise.
                    if (identity)
                        await new SqlCommand($"SET IDENTITY_INSERT [{table.Name}] OFF", connection, transaction)
                            .ExecuteNonQueryAsync(token);
                }
            }
            await transaction.CommitAsync(token);
        }
        catch { await transaction.RollbackAsync(token); throw; }
    }

    /// <summary>写回顺序：本程序的外键子表都以父表名开头（JWImporterReceipt → JWImporterReceiptLine），按名字排序即父表在前。</summary>
    internal static List<string> RestoreOrder(IEnumerable<string> tables) =>
        tables.Order(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Requires a case-insensitive JW prefix and only letters, digits or underscores, so "JW_Item"
    /// passes and "JW Item]" fails. This keeps the bracketed names in the built SQL intact.
    /// </summary>
    private static bool IsSafeName(string value) => value.StartsWith("JW", StringComparison.OrdinalIgnoreCase) &&
        value.All(c => char.IsLetterOrDigit(c) || c == '_');

    /// <summary>
    /// A closing bracket is doubled, so "a]b" becomes "[a]]b]".
    /// </summary>
    private static string QuoteName(string value) => "[" + value.Replace("]", "]]") + "]";

    /// <summary>
    /// Order matters here: byte[] gets a "base64:" prefix, dates use the round-trip "O" format, and
    /// other IFormattable values such as decimal, Guid and TimeSpan use the invariant culture, so
    /// 1.5 is written as "1.5".
    /// </summary>
    private static string? SerializeValue(object? value) => value switch
    {
        null => null,
        byte[] bytes => "base64:" + Convert.ToBase64String(bytes),
        DateTime time => time.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
        DateTimeOffset offset => offset.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    /// <summary>
    /// An unknown type name falls back to string. The 7-character "base64:" prefix is stripped
    /// before decoding, and any other type goes through Convert.ChangeType, so "12.50" with a
    /// decimal type becomes 12.50m.
    /// </summary>
    private static object? DeserializeValue(string? value, string typeName)
    {
        if (value is null) return null;
        var type = Type.GetType(typeName) ?? typeof(string);
        if (type == typeof(byte[])) return Convert.FromBase64String(value.StartsWith("base64:") ? value[7..] : value);
        if (type == typeof(DateTime)) return DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);
        if (type == typeof(Guid)) return Guid.Parse(value);
        if (type == typeof(TimeSpan)) return TimeSpan.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);
        if (type == typeof(string)) return value;
        return Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// This is the JSON layout, and Version is always written as "1".
    /// </summary>
    private sealed record BackupFile(string Version, DateTime CreatedAt, string Machine, int StoreNumber,
        List<TableData> Tables);
    /// <summary>
    /// Each inner list in Rows is aligned with Columns by index.
    /// </summary>
    private sealed record TableData(string Name, List<ColumnData> Columns, List<List<string?>> Rows);
    private sealed record ColumnData(string Name, string TypeName, bool IsIdentity);
}
