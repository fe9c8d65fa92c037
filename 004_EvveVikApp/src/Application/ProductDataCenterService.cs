/*
 * Keeps a store's region and product master data in step between the local SQL Server database and
 * a remote HTTP service. The region lives in a local table that is read and upserted, and it can
 * also be pushed to the service. A product scan merges every barcode row of a product code into
 * one upload row, then compares that row's content hash with the hash saved at the last successful
 * upload to find what changed. A manual sync first uploads the latest purchase prices since a
 * saved cursor, then posts the changed products in batches of 200 and records the sync time. Price
 * comparison and platform statistics are read-only GET calls whose JSON answers are turned into
 * text or a record.
 */
using EvveVik.App.ViewModels;
using EvveVik.Application.ProductCenter;
using EvveVik.Application.LegacySql;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace EvveVik.App;

public sealed partial class ProductDataCenterService
{
    private const string BaseUrl = "https://product-center.example:18888/jxc/solnetix/product-center";

    /// <summary>
    /// Keeps only the region from the loaded state and drops its timestamp and source tag.
    /// </summary>
    public async Task<CustomerRegion> LoadRegionAsync(SqlConnection cn, CancellationToken token = default)
        => (await LoadRegionStateAsync(cn, token)).Region;

    /// <summary>
    /// An empty table gives a blank region stamped DateTime.MinValue. A NULL UpdatedAt also becomes
    /// MinValue, so callers can treat MinValue as "never set".
    /// </summary>
    public async Task<CustomerRegionState> LoadRegionStateAsync(SqlConnection cn, CancellationToken token = default)
    {
        await EnsureTablesAsync(cn, token);
        // SaveRegionAsync's UPDATE has no WHERE clause, so every row in the table holds the same
        // values. Reading the lowest Id is therefore enough.
        await using var cmd = new SqlCommand("SELECT TOP 1 Province,City,District,Town,UpdatedAt FROM JWProductCenterRegion ORDER BY Id", cn);
        await using var reader = await cmd.ExecuteReaderAsync(token);
        if (!await reader.ReadAsync(token))
            return new CustomerRegionState(new CustomerRegion("", "", "", ""), DateTime.MinValue, "local");

        // The invariant culture keeps the parse stable when the column comes back as text rather
        // than a datetime.
        var updatedAt = reader.GetValue(4) is DBNull
            ? DateTime.MinValue
            : Convert.ToDateTime(reader.GetValue(4), System.Globalization.CultureInfo.InvariantCulture);
        return new CustomerRegionState(
            new CustomerRegion(Text(reader, 0), Text(reader, 1), Text(reader, 2), Text(reader, 3)),
            updatedAt,
            "local");
    }

    /// <summary>
    /// Stamps the save with the local clock.
    /// </summary>
    public async Task SaveRegionAsync(SqlConnection cn, CustomerRegion region, CancellationToken token = default)
        => await SaveRegionAsync(cn, region, DateTime.Now, token);

    /// <summary>
    /// Updates any existing rows or inserts the first one, so the table never holds more than one
    /// distinct region.
    /// </summary>
    public async Task SaveRegionAsync(SqlConnection cn, CustomerRegion region, DateTime updatedAt, CancellationToken token = default)
    {
        await EnsureTablesAsync(cn, token);
        await using var cmd = new SqlCommand("IF EXISTS(SELECT 1 FROM JWProductCenterRegion) UPDATE JWProductCenterRegion SET Province=@p,City=@c,District=@d,Town=@t,UpdatedAt=@updatedAt ELSE INSERT JWProductCenterRegion(Province,City,District,Town,UpdatedAt) VALUES(@p,@c,@d,@t,@updatedAt)", cn);
        cmd.Parameters.AddWithValue("@p", region.Province); cmd.Parameters.AddWithValue("@c", region.City);
        cmd.Parameters.AddWithValue("@d", region.District); cmd.Parameters.AddWithValue("@t", region.Town);
        // Timestamps at or below MinValue plus one day count as unset and are replaced with now.
        // Passing back the MinValue from an empty LoadRegionStateAsync therefore stores the
        // current time.
        cmd.Parameters.AddWithValue("@updatedAt", updatedAt <= DateTime.MinValue.AddDays(1) ? DateTime.Now : updatedAt);
        await cmd.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Sends the region together with the store identity and a reporting time that carries its UTC
    /// offset.
    /// </summary>
    public async Task PushRegionAsync(string databaseId, string customerName, int storeNumber, CustomerRegion region, CancellationToken token = default)
        => await PostAsync("/customer-region", new { databaseId, customerName, storeNumber, province=region.Province, city=region.City, district=region.District, town=region.Town, reportedAt=DateTimeOffset.Now, source="solnetix-toolbox" }, token);


    public async Task<ProductScanResult> ScanProductsAsync(SqlConnection cn, CancellationToken token = default)
    {
        await EnsureTablesAsync(cn, token);
        // The column set lets the query adapt to the schema. Column yields a j.-prefixed name when
        // the column exists and otherwise a literal fallback. A missing "jj" column, for example,
        // makes PurchasePrice a constant 0.
        var columns = await GetColumnsAsync(cn, "jsptab", token);
        string Column(string name, string fallback = "''") => columns.Contains(name) ? "j." + BusinessDashboardService.Q(name) : fallback;
        // Material prefers cpcz, then hw, then an empty literal.
        string material = columns.Contains("cpcz") ? "j.[cpcz]" : Column("hw");
        // Rows with a blank barcode, or whose trimmed barcode equals the trimmed product code, are
        // excluded in SQL. NOLOCK keeps the scan from waiting on locks held by other sessions.
        string sql = $@"SELECT {Column("sx#")} ProductCode,{Column("tm")} Barcode,{Column("na")} ProductName,{Column("gg")} Specification,{Column("dw")} Unit,{Column("jj","0")} PurchasePrice,{Column("lsj","0")} RetailPrice,{Column("dj","0")} MemberPrice,{Column("hz","0")} PackQuantity,{Column("ppcd","0")} BrandOriginCode,{Column("dl")} CategoryCode,{Column("xg")} CounterCode,{Column("hs")} SupplierCode,{Column("ddh","0")} ShelfLife,{Column("z0")} Mnemonic,{material} MaterialDescription,{Column("bzt","0")} SaleStatus,{Column("xgt","NULL")} ModifiedAt FROM jsptab j WITH(NOLOCK) WHERE LTRIM(RTRIM(CONVERT(varchar(40),{Column("tm")})))<>'' AND LTRIM(RTRIM(CONVERT(varchar(40),{Column("sx#")})))<>LTRIM(RTRIM(CONVERT(varchar(40),{Column("tm")})))";
        var raw = new List<RawProduct>();
        await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 120 };
        await using var reader = await cmd.ExecuteReaderAsync(token);
        int readCount = 0;
        while (await reader.ReadAsync(token))
        {
            token.ThrowIfCancellationRequested();
            // Reader ordinals follow the SELECT list order, so changing one means changing the
            // other.
            var barcode = Text(reader,1).Trim(); if (barcode.Length==0) continue;
            // A SaleStatus of exactly 3 marks the product as stopped; any other value leaves it
            // active.
            raw.Add(new RawProduct(Text(reader,0), barcode, Clean(Text(reader,2)), Clean(Text(reader,3)), Clean(Text(reader,4)), Number(reader,5), Number(reader,6), Number(reader,7), Number(reader,8), Long(reader,9), Text(reader,10), Text(reader,11), Text(reader,12), ShelfLife(reader.GetValue(13)), Text(reader,14), Clean(Text(reader,15)), Long(reader,16)==3, Date(reader.GetValue(17))));
            // Yields every 500 rows so a long scan does not hold the calling context without a
            // break.
            if (++readCount % 500 == 0) await Task.Yield();
        }
        // Both lookups read jm0tab and differ only in the l_ filter; they feed the brand and
        // origin names below.
        var brands = await LoadDictionaryAsync(cn, "jm0tab", "d_", "m_", "l_=14", token);
        var origins = await LoadDictionaryAsync(cn, "jm0tab", "d_", "m_", "l_=15", token);
        var categories = await LoadDictionaryAsync(cn, "jlqtab", "c1", "lqm", "1=1", token);
        var counters = await LoadDictionaryAsync(cn, "jmgtab", "gz", "ms", "1=1", token);
        var suppliers = await LoadDictionaryAsync(cn, "jbrtab", "bx#", "mc", "1=1", token);
        // Maps each main barcode to the content hash saved when it was last uploaded without
        // failure.
        var hashes = await LoadUploadHashesAsync(cn, token);
        var changed = new List<ProductUploadRow>(); var all = new List<ProductUploadRow>();
        int valid=0, complete=0;
        // Product codes are grouped case-insensitively, so several barcode rows for one code
        // become one upload row.
        foreach (var group in raw.GroupBy(x => x.ProductCode, StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            var array = group.ToArray();
            // Only barcodes accepted by StandardBarcodePolicy for this code are kept, with
            // duplicates removed ignoring case. A group with none is dropped.
            var allCodes = array.Select(x=>x.Barcode).Where(x=>StandardBarcodePolicy.IsUploadable(x, group.Key)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (allCodes.Length==0) continue;
            // The primary row is the named row with the highest DataCompleteness, with the newest
            // ModifiedAt breaking ties. A group where every name is blank is dropped.
            var primary = array.Where(x=>!string.IsNullOrWhiteSpace(x.Name)).OrderByDescending(DataCompleteness).ThenByDescending(x=>x.ModifiedAt).FirstOrDefault();
            if (primary is null) continue;
            var mainBarcode = StandardBarcodePolicy.IsUploadable(primary.Barcode, primary.ProductCode) ? primary.Barcode : allCodes[0];
            // The main barcode comes first, and the remaining barcodes are joined with commas into
            // the row's extra-barcode field.
            var codes = new[]{mainBarcode}.Concat(allCodes.Where(x=>!x.Equals(mainBarcode,StringComparison.OrdinalIgnoreCase))).ToArray();
            // The packed code keeps the brand above the last four digits and the origin in them.
            // For example, 120034 splits into brand 12 and origin 34.
            long brand = primary.BrandOriginCode / 10000, origin = primary.BrandOriginCode % 10000;
            var row = new ProductUploadRow(primary.ProductCode, mainBarcode, primary.Name, primary.Specification, primary.Unit, primary.PurchasePrice, primary.RetailPrice, primary.MemberPrice, primary.PackQuantity, Lookup(brands, brand), Lookup(origins, origin), primary.CategoryCode, Lookup(categories, primary.CategoryCode), primary.CounterCode, Lookup(counters, primary.CounterCode), primary.SupplierCode, Lookup(suppliers, primary.SupplierCode), primary.ShelfLife, primary.Mnemonic, primary.MaterialDescription, string.Join(",", codes.Skip(1)), primary.IsStopped, primary.ModifiedAt, 0, "");
            // Score and Hash both read the finished row, so they replace the 0 and "" placeholders
            // only after the row is built.
            row = row with { Score = Score(row), ContentHash = Hash(row) };
            // A product counts as complete when its score is 95 or more.
            valid++; if (row.Score>=95) complete++;
            // The full list is only a sample capped at 300 rows; the changed list has no cap.
            if (all.Count<300) all.Add(row);
            // The comparison is keyed by main barcode. If a product's main barcode changes, the
            // product counts as changed even when its content does not.
            if (!hashes.TryGetValue(row.Barcode, out var old) || !string.Equals(old, row.ContentHash, StringComparison.OrdinalIgnoreCase)) changed.Add(row);
        }
        return new ProductScanResult(valid, changed.Count, complete, changed, all);
    }

    public async Task<string> ManualSyncNowAsync(MainViewModel vm, string databaseId, string maintenanceToken, CancellationToken token = default)
    {
        // Missing inputs come back as a status message rather than an exception.
        if (string.IsNullOrWhiteSpace(databaseId)) return "没有取得注册唯一编号，不能手工同步。";
        if (string.IsNullOrWhiteSpace(maintenanceToken)) return "维护人员登录已失效，请重新登录。";
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        string purchaseStatus;
        // A failed purchase upload becomes part of the status text so the product sync still runs.
        // Its cursor stays where it was, because the cursor is saved only after every batch
        // succeeds.
        try { purchaseStatus = await UploadLatestPurchasesAsync(cn, vm, databaseId, token); }
        catch(Exception ex) { purchaseStatus = "最新进价暂未上传，下次继续：" + ex.Message; }
        var scan = await ScanProductsAsync(cn, token);
        // Even with nothing to upload, the sync time is recorded.
        if (scan.Changed.Count == 0)
        {
            await SaveSyncTimeAsync(cn, token);
            return $"手工增量上传完成：扫描 {scan.ValidCount} 个有效条码，没有新增或修改资料，无需上传。{purchaseStatus}";
        }
        // One GUID per call plus a batch index gives each batch its own operation id.
        int created=0, improved=0, skipped=0, failed=0, batchIndex=0; var operationId = Guid.NewGuid().ToString("N");
        foreach (var batch in scan.Changed.Chunk(200))
        {
            token.ThrowIfCancellationRequested();
            var dto = await AuthorizedPostAsync("/manual-sync", maintenanceToken, new { databaseId, operationId = $"{databaseId}-{operationId}-{batchIndex++}", items = batch.Select(x => new { productCode=x.ProductCode, barcode=x.Barcode, name=x.Name, specification=x.Specification, unit=x.Unit, brand=x.Brand, origin=x.Origin, shelfLife=x.ShelfLife, packQuantity=x.PackQuantity, mnemonic=x.Mnemonic, materialDescription=x.MaterialDescription, barcodes=SplitBarcodes(x), updatedAt=x.ModifiedAt }) }, token);
            created += Int(dto,"createdProducts"); improved += Int(dto,"improvedFields"); skipped += Int(dto,"skipped"); failed += Int(dto,"failedCount");
            // Hashes are saved only for batches with no failures. Rows in a failed batch keep
            // their old hash and are sent again on the next run.
            if (Int(dto,"failedCount")==0) await SaveUploadedHashesAsync(cn, batch, token);
            // Pauses between batches but not after the last one. With 450 changed rows, the checks
            // run 200<450 and 400<450, and then 600 is not below 450, so no pause follows the
            // third batch.
            if (batchIndex * 200 < scan.Changed.Count) await Task.Delay(600, token);
        }
        await SaveSyncTimeAsync(cn, token);
        return $"手工增量上传完成：扫描 {scan.ValidCount} 个有效条码，本次仅上传 {scan.Changed.Count} 条新增或修改资料；平台新增 {created} 个商品，完善 {improved} 个字段，跳过 {skipped} 条，失败 {failed} 条。{purchaseStatus} 成功批次已保存断点。";
    }

    private async Task<string> UploadLatestPurchasesAsync(SqlConnection cn, MainViewModel vm, string databaseId, CancellationToken token)
    {
        await EnsureTablesAsync(cn, token);
        await using var now = new SqlCommand("SELECT GETDATE()", cn);
        // The cutoff comes from the database clock, the same clock the receipt times are compared
        // against.
        var cutoff = Convert.ToDateTime(await now.ExecuteScalarAsync(token), System.Globalization.CultureInfo.InvariantCulture);
        // With no stored cursor, the window starts at 1900-01-01 and covers all history.
        var lastCursor = new DateTime(1900,1,1);
        await using (var state = new SqlCommand("SELECT TOP 1 LastCursorAt FROM JWProductPurchaseUploadState WHERE DatabaseId=@databaseId", cn)) { state.Parameters.AddWithValue("@databaseId", databaseId); var raw = await state.ExecuteScalarAsync(token); if (raw is not null and not DBNull) lastCursor = Convert.ToDateTime(raw, System.Globalization.CultureInfo.InvariantCulture); }
        // Steps back one second to overlap the last window. A cursor of 10:00:00 reads from
        // 09:59:59.
        var from = lastCursor > new DateTime(1900,1,1) ? lastCursor.AddSeconds(-1) : lastCursor;
        var rows = new List<LatestPurchaseUploadRow>(); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The first statement finds, for each barcode, the latest receipt time among headers with
        // rkr>0 in the window. The second statement joins back to get price, time and receipt
        // number, with the highest receipt number first for each barcode.
        await using (var cmd = new SqlCommand(@"
SELECT RTRIM(CONVERT(varchar(40),p.[tm])) Barcode,MAX(h.[rkt]) ReceiptSignedAt
INTO #JWLatestPurchase
FROM [jrktab] h JOIN [jrstab] d ON d.[rd#]=h.[rk#] JOIN [jsptab] p ON p.[sx#]=d.[sp#]
WHERE h.[rkr]>0 AND h.[rkt]>=@from AND h.[rkt]<@cutoff
  AND LTRIM(RTRIM(CONVERT(varchar(40),p.[tm])))<>''
  AND LTRIM(RTRIM(CONVERT(varchar(40),p.[sx#])))<>LTRIM(RTRIM(CONVERT(varchar(40),p.[tm])))
GROUP BY RTRIM(CONVERT(varchar(40),p.[tm]));
SELECT x.Barcode,CONVERT(varchar(40),d.[sp#]),d.[jhj],h.[rkt],CONVERT(varchar(60),h.[rk#])
FROM #JWLatestPurchase x JOIN [jsptab] p ON RTRIM(CONVERT(varchar(40),p.[tm]))=x.Barcode
JOIN [jrstab] d ON d.[sp#]=p.[sx#] JOIN [jrktab] h ON h.[rk#]=d.[rd#] AND h.[rkt]=x.ReceiptSignedAt
WHERE h.[rkr]>0
ORDER BY x.Barcode,h.[rk#] DESC", cn) { CommandTimeout=180 })
        {
            cmd.Parameters.AddWithValue("@from", from); cmd.Parameters.AddWithValue("@cutoff", cutoff);
            await using var reader = await cmd.ExecuteReaderAsync(token);
            // seen.Add runs before the policy check, so only the first row per barcode is
            // considered. If that row fails the policy, the barcode is skipped entirely.
            while (await reader.ReadAsync(token)) { var barcode=Text(reader,0); var productCode=Text(reader,1); if (seen.Add(barcode) && StandardBarcodePolicy.IsUploadable(barcode, productCode)) rows.Add(new LatestPurchaseUploadRow(barcode, productCode, Number(reader,2), Convert.ToDateTime(reader.GetValue(3),System.Globalization.CultureInfo.InvariantCulture), Text(reader,4))); }
        }
        int accepted=0, updated=0, skipped=0; int batchIndex=0;
        // Falls back to store number 1 when no store is selected.
        int storeNumber = vm.SelectedStore?.StoreNumber ?? 1;
        foreach (var batch in rows.Chunk(200))
        {
            var dto = await PostAsync("/purchase-latest/batch", new
            {
                databaseId,
                storeName = vm.StoreName,
                storeNumber,
                batchId = $"{databaseId}-purchase-{cutoff:yyyyMMddHHmmssfff}-{batchIndex++}",
                items = batch.Select(x => new
                {
                    barcode = x.Barcode,
                    productCode = x.ProductCode,
                    purchasePrice = x.PurchasePrice,
                    receiptSignedAt = x.ReceiptSignedAt.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture),
                    receiptNo = x.ReceiptNo
                })
            }, token);
            // Any failed item aborts before the cursor is saved, so the whole window is read again
            // next time, including batches the service already accepted.
            var batchFailed = Int(dto,"failedCount"); if (batchFailed>0) throw new InvalidOperationException($"平台拒绝 {batchFailed} 条最新进价，游标未推进。");
            accepted += Int(dto,"accepted"); updated += Int(dto,"updated"); skipped += Int(dto,"skipped");
        }
        // This also runs when no rows were found, so an empty window still moves the cursor up to
        // the cutoff.
        await using (var save = new SqlCommand("IF EXISTS(SELECT 1 FROM JWProductPurchaseUploadState WHERE DatabaseId=@databaseId) UPDATE JWProductPurchaseUploadState SET LastCursorAt=@cutoff,LastSuccessAt=GETDATE(),LastItemCount=@count,UpdatedAt=GETDATE() WHERE DatabaseId=@databaseId ELSE INSERT INTO JWProductPurchaseUploadState(DatabaseId,LastCursorAt,LastSuccessAt,LastItemCount,UpdatedAt) VALUES(@databaseId,@cutoff,GETDATE(),@count,GETDATE())", cn))
        { save.Parameters.AddWithValue("@databaseId", databaseId); save.Parameters.AddWithValue("@cutoff", cutoff); save.Parameters.AddWithValue("@count", rows.Count); await save.ExecuteNonQueryAsync(token); }
        return rows.Count==0 ? "没有新的已审核入库记录。" : $"最新进价上传 {rows.Count} 条（接收 {accepted}、更新 {updated}、忽略旧值 {skipped}）。";
    }


    /// <summary>
    /// Every failure, including network errors, is returned as message text rather than thrown.
    /// </summary>
    public async Task<string> ComparePriceAsync(string databaseId, string barcode, CancellationToken token = default)
    {
        try
        {
            var result = await GetAsync($"/price-compare?databaseId={Uri.EscapeDataString(databaseId)}&barcode={Uri.EscapeDataString(barcode)}", token);
            // Only an explicit false for "available" means "no data"; a missing property goes on
            // to the statistics.
            if (result.TryGetProperty("available", out var a) && a.ValueKind==JsonValueKind.False)
                return Text(result, "message", "当前区域样本不足，暂不显示价格。");
            // When there is no purchasePrice object, the price fields are read from the root
            // object.
            var purchase = result.TryGetProperty("purchasePrice", out var p) ? p : result;
            // A missing retailPrice leaves a default JsonElement whose kind is Undefined, so the
            // retail line below is skipped.
            var retailElement = result.TryGetProperty("retailPrice", out var r) ? r : default;
            var retail = retailElement;
            // The "0.####" format shows at most four decimals and drops trailing zeros, so 3.50
            // prints as 3.5.
            string text = $"商品：{Text(result, "productName", "未命名")}\n区域：{Text(result, "regionName", "当前区域")}（{Text(result, "regionLevel", "")}）\n不同超市：{Int(result, "customerCount")} 家　样本数：{Int(result, "sampleCount")}\n进价：最低 {Decimal(purchase, "minPrice"):0.####}　平均 {Decimal(purchase, "averagePrice"):0.####}　中位 {Decimal(purchase, "medianPrice"):0.####}　最高 {Decimal(purchase, "maxPrice"):0.####}";
            if (retail.ValueKind == JsonValueKind.Object)
                text += $"\n零售价：最低 {Decimal(retail, "minPrice"):0.####}　平均 {Decimal(retail, "averagePrice"):0.####}　中位 {Decimal(retail, "medianPrice"):0.####}　最高 {Decimal(retail, "maxPrice"):0.####}";
            return text + "\n统计时间：" + Text(result, "calculatedAt", "");
        }
        catch(Exception ex){ return "平台暂时无法查询：" + ex.Message; }
    }

    /// <summary>
    /// Unlike ManualSyncNowAsync, a blank id here throws instead of returning a message.
    /// </summary>
    public async Task<PlatformProductStats> GetPlatformStatsAsync(string databaseId, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(databaseId))
            throw new InvalidOperationException("没有取得本店注册唯一编号，无法读取平台统计。");
        var result = await GetAsync($"/stats?databaseId={Uri.EscapeDataString(databaseId)}", token);
        return new PlatformProductStats(Int(result,"totalProducts"),Int(result,"completeProducts"),Int(result,"incompleteProducts"),Int(result,"totalPriceSamples"),Text(result,"updatedAt","--"));
    }
}
