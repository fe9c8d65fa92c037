using System.Globalization;
using EvveVik.Application.DTOs;
using EvveVik.Application.Interfaces;
using EvveVik.Application.LegacySql;
using EvveVik.Domain.Enums;

namespace EvveVik.Infrastructure.Data.Repositories;

/// <summary>
/// 把导入计划写入佳为基础资料表：货商 jbrtab、分类 jlqtab、柜组 jmgtab、商品 jsptab；
/// 撤销刚才的导入；批量整理零售价/会员价。每个动作都在一个事务里完成。
/// </summary>
public sealed class BasicDataImportService : IBasicDataImportService
{
    public async Task<ImportResult> ExecuteAsync(SqlConnection connection, ImportPlan plan, ImportExecutionOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new ImportExecutionOptions(0, 0, 0, string.Empty, false);
        if (options.ImportNewProductOrder)
            throw new InvalidOperationException("当前数据库版本未提供新品单表，不能按新品单导入，请改为按货商导入。");
        var rows = plan.Rows.Where(x => x.IsValid).ToList();
        if (rows.Count == 0)
            return new ImportResult(0, plan.Rows.Count, "没有可导入的有效行。", Array.Empty<ImportedDataRow>());

        await using var tx = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            var result = plan.Kind == ImportKind.Product
                ? await ImportProductsAsync(connection, tx, rows, options, cancellationToken)
                : await ImportCodesAsync(connection, tx, plan.Kind, rows, cancellationToken);
            await tx.CommitAsync(cancellationToken);
            return result;
        }
        catch
        {
            await tx.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    public async Task<int> UndoAsync(SqlConnection connection, ImportPlan plan, IReadOnlyList<ImportedDataRow> importedRows, CancellationToken cancellationToken = default)
    {
        var (sql, keys) = UndoSet(plan.Kind, importedRows);
        if (keys.Count == 0) return 0;
        await using var tx = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            var deleted = 0;
            foreach (var key in keys)
            {
                await using var cmd = new SqlCommand(sql, connection, tx);
                cmd.Parameters.AddWithValue("@code", key);
                deleted += await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            await tx.CommitAsync(cancellationToken);
            return deleted;
        }
        catch
        {
            await tx.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    public async Task<string> ProcessPricesAsync(SqlConnection connection, bool retailPrice, bool memberPrice, bool truncate, CancellationToken cancellationToken = default)
    {
        if (!retailPrice && !memberPrice) return "请至少选择零售价或会员价。";
        var backup = $"__jsptabjg{DateTime.Now:yyyyMMddHHmmss}bak";
        await using var tx = await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            await using (var copy = new SqlCommand($"SELECT * INTO [{backup}] FROM jsptab", connection, tx) { CommandTimeout = 300 })
                await copy.ExecuteNonQueryAsync(cancellationToken);
            int changed;
            await using (var update = new SqlCommand(PriceUpdateSql(retailPrice, memberPrice, truncate), connection, tx) { CommandTimeout = 300 })
                changed = await update.ExecuteNonQueryAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
            var prices = retailPrice && memberPrice ? "零售价和会员价" : retailPrice ? "零售价" : "会员价";
            return $"价格处理完成：{prices}已按{(truncate ? "直接舍去" : "四舍五入")}保留到角，共修改 {changed} 个商品；原商品表已备份为 {backup}。";
        }
        catch
        {
            await tx.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>价格保留一位小数（角）：ROUND(x,1) 四舍五入，ROUND(x,1,1) 直接舍去；只改有变化的商品。</summary>
    internal static string PriceUpdateSql(bool retailPrice, bool memberPrice, bool truncate)
    {
        var mode = truncate ? ",1" : string.Empty;
        var columns = new[] { (retailPrice, "lsj"), (memberPrice, "dj") }.Where(x => x.Item1).Select(x => x.Item2).ToArray();
        return "UPDATE jsptab SET " + string.Join(",", columns.Select(c => $"[{c}]=ROUND([{c}],1{mode})"))
            + " WHERE " + string.Join(" OR ", columns.Select(c => $"[{c}]<>ROUND([{c}],1{mode})"));
    }

    /// <summary>撤销时要删的表和键：商品按 sx#，货商/分类/柜组按各自编码。</summary>
    internal static (string Sql, IReadOnlyList<long> Keys) UndoSet(ImportKind kind, IReadOnlyList<ImportedDataRow> rows)
    {
        var (sql, key) = kind switch
        {
            ImportKind.Supplier => ("DELETE FROM jbrtab WHERE [bx#]=@code", (Func<ImportedDataRow, long>)(x => x.SupplierCode)),
            ImportKind.Category => ("DELETE FROM jlqtab WHERE lb=1 AND c1=@code", x => x.CategoryCode),
            ImportKind.Department => ("DELETE FROM jmgtab WHERE gz=@code", x => x.CounterCode),
            _ => ("DELETE FROM jsptab WHERE [sx#]=@code", x => x.ProductCode),
        };
        return (sql, rows.Select(key).Where(x => x > 0).Distinct().ToArray());
    }

    /// <summary>货号在货商号段内顺延：货商 n 的商品占 n*10000+1 … n*10000+9999。</summary>
    internal static long NextProductCode(long supplier, long currentMax)
    {
        if (supplier is < 1 or > 9999)
            throw new InvalidOperationException($"货商号 {supplier} 无效，必须在 1～9999 之间。");
        var next = Math.Max(currentMax, supplier * 10000) + 1;
        if (next > supplier * 10000 + 9999)
            throw new InvalidOperationException($"货商 {supplier} 的货号已用完（{supplier * 10000 + 1}～{supplier * 10000 + 9999}）。");
        return next;
    }

    /// <summary>空条码：设置了生鲜散装码就用散装码，否则按货号生成自编码。</summary>
    internal static string ResolveBarcode(string? barcode, long productCode, string? bulkBarcodeCode) =>
        !string.IsNullOrWhiteSpace(barcode) ? barcode.Trim()
        : !string.IsNullOrWhiteSpace(bulkBarcodeCode) ? bulkBarcodeCode.Trim()
        : productCode.ToString(CultureInfo.InvariantCulture);

    /// <summary>行里有有效编码就用行里的，否则用界面选的默认值。</summary>
    internal static long CodeOrDefault(IReadOnlyDictionary<string, string> values, string header, long fallback) =>
        long.TryParse(values.GetValueOrDefault(header)?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var code) && code > 0 ? code : fallback;

    /// <summary>列可写的字符数：nchar/nvarchar 字节数折半；text/ntext 的 16 只是指针长度，不限长（同 FitTextAsync）。</summary>
    internal static int TextLimit(string type, int length) =>
        type is "text" or "ntext" ? 0 : type is "nchar" or "nvarchar" && length > 0 ? length / 2 : length;

    internal static decimal Number(IReadOnlyDictionary<string, string> values, string header) =>
        decimal.TryParse(values.GetValueOrDefault(header)?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0m;

    private static async Task<ImportResult> ImportCodesAsync(SqlConnection cn, SqlTransaction tx, ImportKind kind, IReadOnlyList<ImportRow> rows, CancellationToken token)
    {
        var (table, codeColumn, nameColumn, codeHeader, nameHeader, label, where) = kind switch
        {
            ImportKind.Supplier => ("jbrtab", "bx#", "mc", "货商号", "货商名", "货商", ""),
            ImportKind.Category => ("jlqtab", "c1", "lqm", "分类码", "分类名", "分类", " AND lb=1"),
            _ => ("jmgtab", "gz", "ms", "柜组码", "柜组名", "柜组", ""),
        };
        var shape = await TableShape.ReadAsync(cn, tx, table, token);
        var inserted = new List<ImportedDataRow>();
        var skipped = 0;
        foreach (var row in rows)
        {
            var code = long.Parse(row.Values[codeHeader].Trim(), CultureInfo.InvariantCulture);
            var name = row.Values.GetValueOrDefault(nameHeader)?.Trim() ?? string.Empty;
            if (code <= 0 || kind == ImportKind.Supplier && code > 9999 || await ExistsAsync(cn, tx, $"SELECT COUNT(1) FROM {table} WHERE [{codeColumn}]=@v{where}", code, token))
            {
                skipped++;
                continue;
            }
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { [codeColumn] = code, [nameColumn] = name };
            if (kind == ImportKind.Category)
            {
                values["lsm"] = string.Empty;
                values["lb"] = 1;
            }
            await shape.InsertAsync(cn, tx, values, token);
            inserted.Add(new ImportedDataRow(0, string.Empty, name, string.Empty, string.Empty, 0, 0, 0,
                kind == ImportKind.Supplier ? code : 0, kind == ImportKind.Category ? code : 0, kind == ImportKind.Department ? code : 0));
        }
        return new ImportResult(inserted.Count, skipped, $"{label}资料导入完成：新增 {inserted.Count} 条，已存在或编码无效跳过 {skipped} 条", inserted);
    }

    private static async Task<ImportResult> ImportProductsAsync(SqlConnection cn, SqlTransaction tx, IReadOnlyList<ImportRow> rows, ImportExecutionOptions options, CancellationToken token)
    {
        var shape = await TableShape.ReadAsync(cn, tx, "jsptab", token);
        var nextCodes = new Dictionary<long, long>();
        var inserted = new List<ImportedDataRow>();
        var skipped = 0;
        foreach (var row in rows)
        {
            var v = row.Values;
            var supplier = CodeOrDefault(v, "货商号", options.DefaultSupplier);
            var category = CodeOrDefault(v, "分类码", options.DefaultCategory);
            var counter = CodeOrDefault(v, "柜组码", options.DefaultCounter);
            var fileBarcode = v.GetValueOrDefault("条码") is { Length: > 0 } main ? main : v.GetValueOrDefault("主条码");
            var spec = v.GetValueOrDefault("规格")?.Trim() ?? string.Empty;
            // 一品多商：同条码在其他货商下不算重复；同条码系列：同条码不同规格不算重复
            if (!string.IsNullOrWhiteSpace(fileBarcode))
            {
                await using var exists = new SqlCommand(
                    "SELECT COUNT(1) FROM jsptab WITH(UPDLOCK,HOLDLOCK) WHERE RTRIM([tm])=@tm AND (@multi=0 OR [hs]=@hs) AND (@series=0 OR RTRIM(ISNULL([gg],''))=@gg)", cn, tx);
                exists.Parameters.AddWithValue("@tm", fileBarcode.Trim());
                exists.Parameters.AddWithValue("@multi", options.MultipleSuppliers ? 1 : 0);
                exists.Parameters.AddWithValue("@hs", supplier);
                exists.Parameters.AddWithValue("@series", options.SameBarcodeSeries ? 1 : 0);
                exists.Parameters.AddWithValue("@gg", spec);
                if (Convert.ToInt32(await exists.ExecuteScalarAsync(token)) > 0)
                {
                    skipped++;
                    continue;
                }
            }

            if (!nextCodes.TryGetValue(supplier, out var currentMax))
            {
                await using var max = new SqlCommand("SELECT ISNULL(MAX([sx#]),@b) FROM jsptab WITH(UPDLOCK,HOLDLOCK) WHERE [sx#]>@b AND [sx#]<@e", cn, tx);
                max.Parameters.AddWithValue("@b", supplier * 10000);
                max.Parameters.AddWithValue("@e", supplier * 10000 + 10000);
                currentMax = Convert.ToInt64(await max.ExecuteScalarAsync(token), CultureInfo.InvariantCulture);
            }
            var productCode = NextProductCode(supplier, currentMax);
            nextCodes[supplier] = productCode;

            var barcode = ResolveBarcode(fileBarcode, productCode, options.BulkBarcodeCode);
            var name = v.GetValueOrDefault("品名")?.Trim() ?? string.Empty;
            var unit = v.GetValueOrDefault("单位")?.Trim() ?? string.Empty;
            var purchase = Number(v, "进价");
            var retail = Number(v, "零售价");
            var member = Number(v, "会员价");
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["sx#"] = productCode, ["tm"] = barcode, ["na"] = name, ["gg"] = spec, ["dw"] = unit,
                ["jj"] = purchase, ["htj"] = purchase, ["lsj"] = retail, ["dj"] = member,
                ["hz"] = Number(v, "装数") is > 0 and var pack ? pack : 1m,
                ["dl"] = category, ["xg"] = counter, ["hs"] = supplier,
                ["gdj"] = options.PricePermissionCode,
                ["xgt"] = DateTime.Now, ["zjt"] = DateTime.Now,
            };
            if (v.GetValueOrDefault("助记码") is { Length: > 0 } mnemonic) values["z0"] = mnemonic.Trim();
            if (v.GetValueOrDefault("材质说明") is { Length: > 0 } material) values["cpcz"] = material.Trim();
            if (Number(v, "保质期") is > 0 and var months) values["ddh"] = months * 100000;
            var brand = await ResolveDictionaryCodeAsync(cn, tx, 14, v.GetValueOrDefault("品牌"), token);
            var origin = await ResolveDictionaryCodeAsync(cn, tx, 15, v.GetValueOrDefault("产地"), token);
            if (brand > 0 || origin > 0) values["ppcd"] = brand * 10000 + origin;

            await shape.InsertAsync(cn, tx, values, token);
            inserted.Add(new ImportedDataRow(productCode, barcode, name, spec, unit, purchase, retail, member, supplier, category, counter));
        }
        return new ImportResult(inserted.Count, skipped, $"商品资料导入完成：新增 {inserted.Count} 条，条码已存在跳过 {skipped} 条", inserted);
    }

    private static async Task<bool> ExistsAsync(SqlConnection cn, SqlTransaction tx, string sql, long code, CancellationToken token)
    {
        await using var cmd = new SqlCommand(sql, cn, tx);
        cmd.Parameters.AddWithValue("@v", code);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(token)) > 0;
    }

    /// <summary>品牌（l_=14）、产地（l_=15）字典：按名称找编号，没有就顺延新增（最大 9999）。</summary>
    private static async Task<long> ResolveDictionaryCodeAsync(SqlConnection cn, SqlTransaction tx, int type, string? name, CancellationToken token)
    {
        var value = name?.Trim() ?? string.Empty;
        if (value.Length == 0) return 0;
        await using (var find = new SqlCommand("SELECT TOP 1 [d_] FROM jm0tab WHERE [l_]=@type AND RTRIM([m_])=@name", cn, tx))
        {
            find.Parameters.AddWithValue("@type", type);
            find.Parameters.AddWithValue("@name", value);
            if (await find.ExecuteScalarAsync(token) is { } found and not DBNull)
                return Convert.ToInt64(found, CultureInfo.InvariantCulture);
        }
        long next;
        await using (var max = new SqlCommand("SELECT ISNULL(MAX([d_]),0)+1 FROM jm0tab WITH(UPDLOCK,HOLDLOCK) WHERE [l_]=@type", cn, tx))
        {
            max.Parameters.AddWithValue("@type", type);
            next = Convert.ToInt64(await max.ExecuteScalarAsync(token), CultureInfo.InvariantCulture);
        }
        if (next > 9999)
            throw new InvalidOperationException((type == 14 ? "品牌" : "产地") + "编号已超过9999，无法自动新增：" + value);
        await using var insert = new SqlCommand("INSERT INTO jm0tab([l_],[d_],[m_]) VALUES(@type,@code,@name)", cn, tx);
        insert.Parameters.AddWithValue("@type", type);
        insert.Parameters.AddWithValue("@code", next);
        insert.Parameters.AddWithValue("@name", value);
        await insert.ExecuteNonQueryAsync(token);
        return next;
    }

    /// <summary>
    /// 目标表的实际列：只写表里存在的列，文本按列长截断，
    /// 不可为空又没有默认值的其余列按类型补 0 / 空串 / 当前时间。
    /// </summary>
    private sealed record TableShape(string Table, IReadOnlyDictionary<string, (string Type, int Length, bool Required)> Columns)
    {
        public static async Task<TableShape> ReadAsync(SqlConnection cn, SqlTransaction tx, string table, CancellationToken token)
        {
            var sql = cn.IsLegacy
                ? "SELECT c.name,t.name,c.length,CASE WHEN c.isnullable=0 AND c.cdefault=0 AND COLUMNPROPERTY(c.id,c.name,'IsIdentity')=0 AND c.iscomputed=0 AND t.name<>'timestamp' THEN 1 ELSE 0 END FROM dbo.syscolumns c JOIN dbo.systypes t ON c.xusertype=t.xusertype WHERE c.id=OBJECT_ID(@table)"
                : "SELECT c.name,t.name,c.max_length,CASE WHEN c.is_nullable=0 AND c.default_object_id=0 AND c.is_identity=0 AND c.is_computed=0 AND t.name<>'timestamp' THEN 1 ELSE 0 END FROM sys.columns c JOIN sys.types t ON c.user_type_id=t.user_type_id WHERE c.object_id=OBJECT_ID(@table)";
            var columns = new Dictionary<string, (string, int, bool)>(StringComparer.OrdinalIgnoreCase);
            await using var cmd = new SqlCommand(sql, cn, tx);
            cmd.Parameters.AddWithValue("@table", table);
            await using var reader = await cmd.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
            {
                var type = Convert.ToString(reader.GetValue(1))?.Trim().ToLowerInvariant() ?? string.Empty;
                var length = Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture);
                columns[Convert.ToString(reader.GetValue(0))!.Trim()] = (type, TextLimit(type, length), Convert.ToInt32(reader.GetValue(3)) == 1);
            }
            if (columns.Count == 0) throw new InvalidOperationException($"当前数据库没有 {table} 表。");
            return new TableShape(table, columns);
        }

        public async Task InsertAsync(SqlConnection cn, SqlTransaction tx, IReadOnlyDictionary<string, object?> values, CancellationToken token)
        {
            var row = new List<(string Column, object? Value)>();
            foreach (var (column, (type, length, required)) in Columns)
            {
                if (values.TryGetValue(column, out var value))
                    row.Add((column, value is string text && length > 0 && text.Length > length ? text[..length] : value));
                else if (required)
                    row.Add((column, type switch
                    {
                        "char" or "varchar" or "nchar" or "nvarchar" or "text" or "ntext" or "sysname" => string.Empty,
                        "datetime" or "smalldatetime" or "date" or "datetime2" => DateTime.Now,
                        "uniqueidentifier" => Guid.NewGuid(),
                        "binary" or "varbinary" or "image" => Array.Empty<byte>(),
                        _ => 0,
                    }));
            }
            await using var cmd = new SqlCommand(
                $"INSERT INTO {Table}({string.Join(",", row.Select(x => "[" + x.Column + "]"))}) VALUES({string.Join(",", row.Select((_, i) => "@p" + i))})", cn, tx);
            for (var i = 0; i < row.Count; i++) cmd.Parameters.AddWithValue("@p" + i, row[i].Value);
            await cmd.ExecuteNonQueryAsync(token);
        }
    }
}
