/*
 * Looks up product details from a remote service through GetAsync, and falls back to the
 * JWProductCenterSharedCache table when that fails. It also searches that cache and the local
 * jsptab product table. The usual flow reads a local product with GetLocalProductAsync and a
 * platform product with GetPlatformProductAsync, compares them with GetSafeChanges, and writes the
 * keys a user picks with ApplySafeChangesAsync. ImportPlatformProductAsync handles barcodes that
 * have no local row and refuses barcodes that already have one. Brand and origin live together in
 * the single ppcd column, with the brand code times 10000 plus the origin code. Region methods
 * query the same remote service, and town search adds a fixed list of local entries to the
 * results.
 */
using System.Net.Http;
using System.Text.Json;
using EvveVik.Application.LegacySql;
using EvveVik.Application.DTOs;
using EvveVik.App.ViewModels;
using EvveVik.Domain.Enums;

namespace EvveVik.App;

public sealed partial class ProductDataCenterService
{
    /// <summary>
    /// Throws before any request when databaseId is blank, and sends the barcode trimmed. Found is
    /// true only when the response field "found" is the JSON literal true; a missing field or a
    /// string "true" counts as not found.
    /// </summary>
    public async Task<PlatformProductDetail> GetPlatformProductAsync(string databaseId, string barcode, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(databaseId))
            throw new InvalidOperationException("没有取得本店注册唯一编号，无法查询公共商品库。");
        var root = await GetAsync("/product-detail?databaseId=" + Uri.EscapeDataString(databaseId) + "&barcode=" + Uri.EscapeDataString(barcode.Trim()), token);
        var found = root.TryGetProperty("found", out var foundItem) && foundItem.ValueKind == JsonValueKind.True;
        // The barcode list drops blank entries, trims the rest and removes duplicates without
        // regard to case, keeping the first spelling. With no allBarcodes array, it holds just the
        // response barcode, read with the trimmed input as the default.
        var barcodes = root.TryGetProperty("allBarcodes", out var allBarcodes) && allBarcodes.ValueKind == JsonValueKind.Array
            ? allBarcodes.EnumerateArray().Select(x => x.ToString().Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            : [Text(root, "barcode", barcode.Trim())];
        var pack = Decimal(root, "packageQuantity");
        // Reads the second field name when packageQuantity is not positive, so responses that use
        // either name give a pack quantity.
        if (pack <= 0) pack = Decimal(root, "packQuantity");
        var detail = new PlatformProductDetail(found, Text(root, "barcode", barcode.Trim()), barcodes, Text(root, "name"), Text(root, "specification"), Text(root, "unit"),
            pack, Text(root, "brand"), Text(root, "origin"), Text(root, "shelfLife"), Text(root, "mnemonic"), Text(root, "materialDescription"), Int(root, "score"), Text(root, "updatedAt"), Decimal(root, "purchaseMin"));
        return detail;
    }

    /// <summary>
    /// First tries the remote lookup. If that finds nothing, or throws for any reason other than
    /// cancellation of token, the shared cache table is tried. A cancelled token lets the exception
    /// escape.
    /// </summary>
    public async Task<PlatformProductDetail> GetPlatformProductWithCacheFallbackAsync(SqlConnection cn, string databaseId, string barcode, CancellationToken token = default)
    {
        try
        {
            var online = await GetPlatformProductAsync(databaseId, barcode, token);
            if (online.Found) return online;
        }
        catch when (!token.IsCancellationRequested) { }
        // The cache table is created if needed before it is queried, so a new database returns a
        // not-found result instead of a SQL error.
        await EnsureTablesAsync(cn, token);
        await using var cmd = new SqlCommand("SELECT TOP 1 Barcode,ProductName,Specification,Unit,PackQuantity,Brand,Origin,MaterialDescription,Score,PurchaseMin,PlatformUpdatedAt FROM JWProductCenterSharedCache WITH(NOLOCK) WHERE LTRIM(RTRIM(Barcode))=@barcode", cn);
        cmd.Parameters.AddWithValue("@barcode", barcode.Trim());
        await using var reader = await cmd.ExecuteReaderAsync(token);
        // A cache miss returns Found false with the trimmed barcode and zero or empty values
        // everywhere else.
        if (!await reader.ReadAsync(token)) return new PlatformProductDetail(false, barcode.Trim(), [barcode.Trim()], "", "", "", 0, "", "", "", "", "", 0, "", 0);
        // Cache rows have no shelf life or mnemonic, so both are empty. A NULL Score becomes 0.
        // Note the column order: PlatformUpdatedAt is column 10 and PurchaseMin is column 9.
        return new PlatformProductDetail(true, Text(reader, 0), [Text(reader, 0)], Clean(Text(reader, 1)), Clean(Text(reader, 2)), Clean(Text(reader, 3)),
            Number(reader, 4), Clean(Text(reader, 5)), Clean(Text(reader, 6)), "", "", Clean(Text(reader, 7)), Convert.ToInt32(reader.GetValue(8) is DBNull ? 0 : reader.GetValue(8), System.Globalization.CultureInfo.InvariantCulture), Text(reader, 10), Number(reader, 9));
    }

    public async Task<IReadOnlyList<PlatformProductDetail>> SearchSharedCacheAsync(SqlConnection cn, string keyword, bool nameOnly = false, int limit = 30, CancellationToken token = default)
    {
        await EnsureTablesAsync(cn, token);
        var where = nameOnly ? "ProductName LIKE @q" : "Barcode LIKE @q OR ProductName LIKE @q";
        // The limit is clamped to 1..100, so 0 gives TOP 1 and 500 gives TOP 100. Rows whose
        // barcode equals the keyword exactly sort first, then rows by higher Score, then by
        // barcode.
        await using var cmd = new SqlCommand($"SELECT TOP {Math.Clamp(limit,1,100)} Barcode,ProductName,Specification,Unit,PackQuantity,Brand,Origin,MaterialDescription,Score,PurchaseMin,PlatformUpdatedAt FROM JWProductCenterSharedCache WITH(NOLOCK) WHERE {where} ORDER BY CASE WHEN Barcode=@exact THEN 0 ELSE 1 END,Score DESC,Barcode", cn);
        cmd.Parameters.AddWithValue("@q", "%" + keyword.Trim() + "%");
        cmd.Parameters.AddWithValue("@exact", keyword.Trim());
        var rows = new List<PlatformProductDetail>();
        await using var reader = await cmd.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
            rows.Add(new PlatformProductDetail(true, Text(reader, 0), [Text(reader, 0)], Clean(Text(reader, 1)), Clean(Text(reader, 2)), Clean(Text(reader, 3)), Number(reader, 4), Clean(Text(reader, 5)), Clean(Text(reader, 6)), "", "", Clean(Text(reader, 7)), Convert.ToInt32(reader.GetValue(8) is DBNull ? 0 : reader.GetValue(8), System.Globalization.CultureInfo.InvariantCulture), Text(reader, 10), Number(reader, 9)));
        return rows;
    }

    public async Task<IReadOnlyList<PackagingProduct>> SearchLocalProductsAsync(SqlConnection cn, string keyword, int limit = 30, CancellationToken token = default)
    {
        // Each jsptab column is used only if it exists. A missing column becomes a constant such
        // as 0 or '', so the same query runs on tables with fewer columns.
        var columns = await GetColumnsAsync(cn, "jsptab", token);
        string Pick(string column, string fallback) => columns.Contains(column) ? "j.[" + column + "]" : fallback;
        // Without the sx# column no result can be keyed, so the search returns an empty list.
        if (!columns.Contains("sx#")) return Array.Empty<PackagingProduct>();
        var code = Pick("sx#", "0");
        var barcode = Pick("tm", "''");
        var name = Pick("na", "''");
        var spec = Pick("gg", "''");
        var pack = Pick("jj", "0");
        var price = Pick("lsj", "0");
        var stock = Pick("hs", "0");
        var limitValue = Math.Clamp(limit, 1, 100);
        // Matches the keyword anywhere in code, barcode or name, and ranks the rows. For keyword
        // "123": code 123 ranks 0, barcode "123" ranks 1, code 1234 ranks 2, a barcode starting
        // with "123" ranks 3, and any other match ranks 4. Ties are ordered by code.
        var sql = $"SELECT TOP {limitValue} {code},{barcode},{name},{spec},{pack},{price},{stock}\nFROM jsptab j WITH(NOLOCK)\nWHERE CONVERT(varchar(40),{code}) LIKE @q\n   OR LTRIM(RTRIM(CONVERT(varchar(40),{barcode}))) LIKE @q\n   OR LTRIM(RTRIM(CONVERT(varchar(200),{name}))) LIKE @q\nORDER BY CASE\n    WHEN CONVERT(varchar(40),{code})=@exact THEN 0\n    WHEN LTRIM(RTRIM(CONVERT(varchar(40),{barcode})))=@exact THEN 1\n    WHEN CONVERT(varchar(40),{code}) LIKE @prefix THEN 2\n    WHEN LTRIM(RTRIM(CONVERT(varchar(40),{barcode}))) LIKE @prefix THEN 3\n    ELSE 4 END,{code}";
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 15 };
        var text = keyword.Trim();
        cmd.Parameters.AddWithValue("@q", "%" + text + "%");
        cmd.Parameters.AddWithValue("@exact", text);
        cmd.Parameters.AddWithValue("@prefix", text + "%");
        var rows = new List<PackagingProduct>();
        await using var reader = await cmd.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
            rows.Add(new PackagingProduct(Long(reader, 0), Text(reader, 1), Clean(Text(reader, 2)), Clean(Text(reader, 3)), Number(reader, 4), Number(reader, 5), Long(reader, 6)));
        return rows;
    }

    public async Task<LocalProductInfo> GetLocalProductAsync(SqlConnection cn, string barcode, CancellationToken token = default)
    {
        var columns = await GetColumnsAsync(cn, "jsptab", token);
        string Pick(string column, string fallback) => columns.Contains(column) ? "j.[" + column + "]" : fallback;
        // The last selected column prefers cpcz, then hw, then an empty string. Its value ends up
        // in the material description.
        var productAreaSql = columns.Contains("cpcz") ? "j.[cpcz]" : Pick("hw", "''");
        var sql = $"SELECT TOP 1 {Pick("sx#", "0")},{Pick("tm", "''")},{Pick("na", "''")},{Pick("gg", "''")},{Pick("dw", "''")},{Pick("hz", "0")},{Pick("ppcd", "0")},{Pick("ddh", "0")},{Pick("z0", "''")},{productAreaSql} FROM jsptab j WITH(NOLOCK) WHERE LTRIM(RTRIM(CONVERT(varchar(40),{Pick("tm", "''")})))=@barcode";
        long productCode, ppcd;
        string localBarcode, name, spec, unit, shelf, mnemonic, material;
        decimal pack;
        // The reader is closed at the end of this block, before the dictionary lookups below run
        // further commands on the same connection.
        await using (var cmd = new SqlCommand(sql, cn))
        {
            cmd.Parameters.AddWithValue("@barcode", barcode.Trim());
            await using var reader = await cmd.ExecuteReaderAsync(token);
            // A missing barcode returns Found false with the trimmed input barcode and zero or
            // empty fields.
            if (!await reader.ReadAsync(token))
                return new LocalProductInfo(false, 0, barcode.Trim(), "", "", "", 0, "", "", "", "", "");
            productCode = Long(reader, 0);
            localBarcode = Text(reader, 1);
            name = Clean(Text(reader, 2));
            spec = Clean(Text(reader, 3));
            unit = Clean(Text(reader, 4));
            pack = Number(reader, 5);
            ppcd = Long(reader, 6);
            shelf = ShelfLife(reader.GetValue(7));
            mnemonic = Text(reader, 8);
            material = Clean(Text(reader, 9));
        }
        // ppcd packs two dictionary codes. For example, 230045 gives brand code 23 (looked up in
        // dictionary 14) and origin code 45 (looked up in dictionary 15).
        var brandCode = ppcd / 10000; var originCode = ppcd % 10000;
        var brand = await LookupDictionaryNameAsync(cn, 14, brandCode, token);
        var origin = await LookupDictionaryNameAsync(cn, 15, originCode, token);
        return new LocalProductInfo(true, productCode, localBarcode, name, spec, unit, pack, brand, origin, shelf, mnemonic, material);
    }

    /// <summary>
    /// Lists only the fields where the platform has a non-blank value that differs from the local
    /// one. Values are trimmed and compared without regard to case. A blank local value is shown as
    /// the placeholder text in the old-value column.
    /// </summary>
    public static IReadOnlyList<SafeProductChange> GetSafeChanges(LocalProductInfo local, PlatformProductDetail platform)
    {
        var result = new List<SafeProductChange>();
        void Add(string key, string label, string oldValue, string newValue)
        {
            if (string.IsNullOrWhiteSpace(newValue)) return;
            if (!string.Equals(oldValue.Trim(), newValue.Trim(), StringComparison.OrdinalIgnoreCase))
                result.Add(new SafeProductChange(key, label, string.IsNullOrWhiteSpace(oldValue) ? "本地为空" : oldValue, newValue));
        }
        Add("name", "品名", local.Name, platform.Name);
        Add("specification", "规格", local.Specification, platform.Specification);
        Add("unit", "单位", local.Unit, platform.Unit);
        // Pack quantities are compared as text in "0.####" format, so local 6.0000 and platform 6
        // both become "6" and give no change. A platform quantity of zero or less is never
        // offered.
        if (platform.PackQuantity > 0) Add("packQuantity", "装数", local.PackQuantity.ToString("0.####"), platform.PackQuantity.ToString("0.####"));
        Add("brand", "品牌", local.Brand, platform.Brand);
        Add("origin", "产地", local.Origin, platform.Origin);
        Add("shelfLife", "保质期", local.ShelfLife, platform.ShelfLife);
        Add("mnemonic", "助记码", local.Mnemonic, platform.Mnemonic);
        Add("materialDescription", "材质/成分说明", local.MaterialDescription, platform.MaterialDescription);
        return result;
    }

    public async Task<long> ImportPlatformProductAsync(
        SqlConnection cn,
        PlatformProductDetail product,
        long supplier,
        long category,
        long counter,
        decimal purchasePrice,
        decimal retailPrice,
        int employee,
        CancellationToken token = default)
    {
        // Requires a positive supplier and a barcode with no local row. Duplicates are sent to the
        // completion path (ApplySafeChangesAsync) instead.
        if (supplier <= 0) throw new InvalidOperationException("必须先选择有效货商，才能把平台商品导入本店。");
        var exists = await GetLocalProductAsync(cn, product.Barcode, token);
        if (exists.Found) throw new InvalidOperationException("本地已经存在该条码，不能重复导入；请使用“补全本地资料”。");
        // Builds one import row keyed by the import column headers. A pack quantity of 0 or less
        // becomes "1", negative prices become 0, and the member price is always "0".
        var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["条码"] = product.Barcode,
            ["品名"] = product.Name,
            ["规格"] = product.Specification,
            ["单位"] = product.Unit,
            ["装数"] = product.PackQuantity <= 0 ? "1" : product.PackQuantity.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["品牌"] = product.Brand,
            ["产地"] = product.Origin,
            ["保质期"] = product.ShelfLife,
            ["材质说明"] = product.MaterialDescription,
            ["进价"] = Math.Max(0, purchasePrice).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["零售价"] = Math.Max(0, retailPrice).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["会员价"] = "0"
        };
        var plan = new ImportPlan(ImportKind.BasicGoods, "平台公共商品库", row.Keys.ToArray(), [new ImportRow(1, row, [])]);
        var import = new EvveVik.Infrastructure.Data.Repositories.BasicDataImportService();
        var result = await import.ExecuteAsync(cn, plan, new ImportExecutionOptions(supplier, category, counter, "", false, 10, false, false), token);
        // Returns the product code of the first result row, or 0 when the import reports no rows.
        // The action log records the prices as passed in, before clamping.
        var productCode = result.Rows?.FirstOrDefault()?.ProductCode ?? 0;
        await WriteActionLogAsync(cn, employee, "平台商品导入", product.Barcode, $"货号={productCode};货商={supplier};分类={category};柜组={counter};进价={purchasePrice};售价={retailPrice}", token);
        return productCode;
    }

    /// <summary>
    /// Same import with purchase and retail price both 0.
    /// </summary>
    public Task<long> ImportPlatformProductAsync(SqlConnection cn, PlatformProductDetail product, long supplier, long category, long counter, int employee, CancellationToken token = default)
        => ImportPlatformProductAsync(cn, product, supplier, category, counter, 0, 0, employee, token);

    public async Task<int> ApplySafeChangesAsync(SqlConnection cn, LocalProductInfo local, PlatformProductDetail platform, IReadOnlyCollection<string> selectedKeys, int employee, CancellationToken token = default)
    {
        // Returns 0 without touching the database when the local product was not found or no keys
        // are selected.
        if (!local.Found || selectedKeys.Count == 0) return 0;
        var columns = await GetColumnsAsync(cn, "jsptab", token);
        await using var tx = await cn.BeginTransactionAsync(token);
        try
        {
            var assignments = new List<string>();
            var parameters = new List<(string Name, object? Value)>();
            // Adds an assignment only when its key was selected and its column exists. Parameters
            // are numbered @v0, @v1 and so on, in the order assigned.
            void Assign(string key, string column, object? value)
            {
                if (!selectedKeys.Contains(key) || !columns.Contains(column)) return;
                var name = "@v" + assignments.Count;
                assignments.Add("[" + column + "]=" + name);
                parameters.Add((name, value));
            }
            Assign("name", "na", await FitTextAsync(cn, tx, "na", Clean(platform.Name), token));
            Assign("specification", "gg", await FitTextAsync(cn, tx, "gg", Clean(platform.Specification), token));
            Assign("unit", "dw", await FitTextAsync(cn, tx, "dw", Clean(platform.Unit), token));
            if (platform.PackQuantity > 0) Assign("packQuantity", "hz", platform.PackQuantity);
            // Shelf life is written only when the platform text parses as a number, and it is
            // stored multiplied by 100000. For example, "12" is stored as 1200000.
            if (decimal.TryParse(platform.ShelfLife, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var shelfMonths))
                Assign("shelfLife", "ddh", shelfMonths * 100000);
            Assign("mnemonic", "z0", await FitTextAsync(cn, tx, "z0", platform.Mnemonic.Trim(), token));
            if (columns.Contains("cpcz"))
                Assign("materialDescription", "cpcz", await FitTextAsync(cn, tx, "cpcz", Clean(platform.MaterialDescription), token));
            // Brand and origin share ppcd, so changing one must rewrite both. The unselected half
            // is looked up from the local name. Example: a new brand code 37 and a kept origin
            // code 5 are written as 370005.
            if ((selectedKeys.Contains("brand") || selectedKeys.Contains("origin")) && columns.Contains("ppcd"))
            {
                var brand = selectedKeys.Contains("brand") ? await ResolveOrCreateDictionaryCodeAsync(cn, tx, 14, platform.Brand, token) : await ExistingDictionaryCodeAsync(cn, tx, 14, local.Brand, token);
                var origin = selectedKeys.Contains("origin") ? await ResolveOrCreateDictionaryCodeAsync(cn, tx, 15, platform.Origin, token) : await ExistingDictionaryCodeAsync(cn, tx, 15, local.Origin, token);
                var name = "@v" + parameters.Count; assignments.Add("[ppcd]=" + name); parameters.Add((name, brand * 10000 + origin));
            }
            // When nothing is applicable, for example every selected column is missing, the
            // transaction is rolled back and 0 is returned.
            if (assignments.Count == 0) { await tx.RollbackAsync(token); return 0; }
            // Also sets xgt, or else zjt, to the current time when either column exists. Otherwise
            // it adds a self-assignment that changes no data.
            assignments.Add(columns.Contains("xgt") ? "[xgt]=GETDATE()" : columns.Contains("zjt") ? "[zjt]=GETDATE()" : "[sx#]=[sx#]");
            await using var cmd = new SqlCommand("UPDATE jsptab SET " + string.Join(",", assignments) + " WHERE [sx#]=@code", cn, tx);
            foreach (var item in parameters) cmd.Parameters.AddWithValue(item.Name, item.Value);
            cmd.Parameters.AddWithValue("@code", local.ProductCode);
            var affected = await cmd.ExecuteNonQueryAsync(token);
            await tx.CommitAsync(token);
            await WriteActionLogAsync(cn, employee, "平台资料补全", platform.Barcode, string.Join(",", selectedKeys), token);
            return affected;
        }
        catch { await tx.RollbackAsync(CancellationToken.None); throw; }
    }

    /// <summary>
    /// Throws when databaseId is blank. level and query are added to the URL only when given. The
    /// response may be a bare array or an object with an "items" array; anything else gives an
    /// empty list. Entries without a code or name are dropped.
    /// </summary>
    public async Task<IReadOnlyList<RegionOption>> GetRegionsAsync(string databaseId, string parentCode = "", int? level = null, string query = "", CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(databaseId)) throw new InvalidOperationException("没有取得本店注册唯一编号，无法读取行政区划。");
        var url = "/regions?databaseId=" + Uri.EscapeDataString(databaseId) + "&parentCode=" + Uri.EscapeDataString(parentCode);
        if (level.HasValue) url += $"&level={level.Value}";
        if (!string.IsNullOrWhiteSpace(query)) url += "&query=" + Uri.EscapeDataString(query.Trim());
        var root = await GetAsync(url, token);
        // When "items" is missing, the default JsonElement has kind Undefined, which the check
        // below treats as no data.
        var items = root.ValueKind == JsonValueKind.Array ? root : (root.TryGetProperty("items", out var list) ? list : default);
        if (items.ValueKind != JsonValueKind.Array) return Array.Empty<RegionOption>();
        return items.EnumerateArray().Select(x => new RegionOption(Text(x, "code"), Text(x, "name"), Int(x, "level"), Text(x, "parentCode"), Text(x, "province"), Text(x, "city"), Text(x, "district"), Text(x, "town"))).Where(x => x.Code.Length > 0 && x.Name.Length > 0).ToArray();
    }

    /// <summary>
    /// Queries shorter than two characters after trimming return nothing. Remote failures are
    /// ignored unless the token is cancelled. At most 50 remote entries with a code are kept, and
    /// then the local town list is merged in.
    /// </summary>
    public async Task<IReadOnlyList<RegionOption>> SearchRegionsAsync(string databaseId, string query, CancellationToken token = default)
    {
        if (query.Trim().Length < 2) return Array.Empty<RegionOption>();
        var result = new List<RegionOption>();
        try
        {
            var root = await GetAsync("/regions/search?databaseId=" + Uri.EscapeDataString(databaseId) + "&query=" + Uri.EscapeDataString(query.Trim()), token);
            var items = root.ValueKind == JsonValueKind.Array ? root : (root.TryGetProperty("items", out var list) ? list : default);
            if (items.ValueKind == JsonValueKind.Array)
                result.AddRange(items.EnumerateArray().Select(x => new RegionOption(Text(x, "code"), Text(x, "name"), Int(x, "level"), Text(x, "parentCode"), Text(x, "province"), Text(x, "city"), Text(x, "district"), Text(x, "town"))).Where(x => x.Code.Length > 0).Take(50));
        }
        catch when (!token.IsCancellationRequested) { }
        AddDongguanTownFallback(result, query);
        return result;
    }

    /// <summary>
    /// Strips the suffixes 镇 and 街道 from the query and then needs at least two characters. Each
    /// listed town whose name contains the rest is added unless an entry with the same full name is
    /// already present. Example: "虎门镇" becomes "虎门", which adds "虎门镇" with code "DG-虎门", level 4
    /// and parent code 441900.
    /// </summary>
    private static void AddDongguanTownFallback(List<RegionOption> result, string query)
    {
        var text = query.Trim().Replace("镇", "").Replace("街道", "");
        if (text.Length < 2) return;
        foreach (var town in new[] { "莞城", "东城", "南城", "万江", "石碣", "石龙", "茶山", "石排", "企石", "横沥", "桥头", "谢岗", "东坑", "常平", "寮步", "樟木头", "大朗", "黄江", "清溪", "塘厦", "凤岗", "大岭山", "长安", "虎门", "厚街", "沙田", "道滘", "洪梅", "麻涌", "望牛墩", "中堂", "高埗", "松山湖" }.Where(x => x.Contains(text, StringComparison.OrdinalIgnoreCase)))
        {
            // Full names use 街道 for the four listed towns, 园区 for 松山湖 and 镇 for all others. The
            // same rule builds the name used in the duplicate check and in the added entry.
            if (!result.Any(x => x.Name == town + (town is "莞城" or "东城" or "南城" or "万江" ? "街道" : town == "松山湖" ? "园区" : "镇")))
                result.Add(new RegionOption("DG-" + town, town + (town is "莞城" or "东城" or "南城" or "万江" ? "街道" : town == "松山湖" ? "园区" : "镇"), 4, "441900", "广东省", "东莞市", "东莞市", town + (town is "莞城" or "东城" or "南城" or "万江" ? "街道" : town == "松山湖" ? "园区" : "镇")));
        }
    }
}
