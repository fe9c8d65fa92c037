/*
 * Pushes local product and purchase data to a remote platform. SyncNowAsync holds one database
 * connection for the whole run. It first takes an upload lease for the store, then uploads recent
 * purchases, then posts changed products in batches, saving each batch's hashes once that batch is
 * accepted. MaybeAutoSyncAsync runs at most one background retry loop at a time. Every ten minutes
 * for a day, it runs a low-impact sync until one completes for the current date.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using EvveVik.Application.LegacySql;
using EvveVik.App.ViewModels;

namespace EvveVik.App;

public sealed partial class ProductDataCenterService
{
    /// <summary>
    /// 在金象连接仍然存活时生成并提交一批候选，服务端按字段评分合并。
    /// 进度记到数据库指纹，金象被关闭后下次可从断点继续。
    /// </summary>
    public async Task<string> SyncNowAsync(
        MainViewModel vm,
        string databaseId,
        CancellationToken token = default,
        bool lowImpact = false)
    {
        // A missing id returns before any connection is opened.
        if (string.IsNullOrWhiteSpace(databaseId)) return "没有取得注册唯一编号，暂不上传。";
        SqlConnection? conn = null;
        try
        {
            conn = await vm.OpenCurrentConnectionAsync(token);
            // In low-impact mode, a busy database stops the run before anything is uploaded.
            if (lowImpact && !await IsDatabaseQuietAsync(conn, true, token))
                return "数据库正在使用，后台同步已让路，稍后自动继续。";
            var region = await LoadRegionAsync(conn, token);
            JsonElement leaseJson;
            try
            {
                // Any failure to reach the platform ends the run with a message, and nothing local
                // has been written yet.
                leaseJson = await PostAsync("/upload-lease/acquire", new
                {
                    databaseId, storeNumber = vm.SelectedStore?.StoreNumber ?? 1,
                    machineName = Environment.MachineName
                }, token);
            }
            catch (Exception ex)
            {
                return $"平台暂时不可用，本地资料不受影响：{ex.Message}";
            }
            // Only an explicit false stops the run; a response without "acquired" lets the upload
            // go ahead.
            if (leaseJson.TryGetProperty("acquired", out var acquired) &&
                acquired.ValueKind == JsonValueKind.False)
                return "本店已有另一台电脑负责上传，本机不重复传输。";
            string procurement;
            // A failed purchase upload is folded into the message, and the product upload still
            // runs.
            try { procurement = await UploadLatestPurchasesAsync(conn, vm, databaseId, token); }
            catch (Exception ex) { procurement = $"最新进价暂未上传，下次自动续传：{ex.Message}"; }
            // Purchases have already been attempted by this point; only the product samples depend
            // on the region.
            if (!region.CanCompare)
                return $"{procurement} 客户地区暂未登记，普通商品价格样本本次不上传。";
            var scan = await ScanProductsAsync(conn, token);
            var uploaded = 0;
            // For example, 450 changed rows are sent as batches of 200, 200 and 50.
            foreach (var batch in scan.Changed.Chunk(200))
            {
                // The pause and busy check are skipped before the first batch and run between
                // later batches.
                if (lowImpact && uploaded > 0)
                {
                    await Task.Delay(800, token);
                    if (!await IsDatabaseQuietAsync(conn, true, token))
                        return $"已低速提交 {uploaded} 条；数据库开始繁忙，剩余资料下次从断点继续。";
                }
                // The batchId suffix is the count uploaded so far, so the second batch ends in
                // "-200".
                await PostAsync("/candidates/batch", new
                {
                    databaseId, storeName = vm.StoreName, storeNumber = vm.SelectedStore?.StoreNumber ?? 1,
                    region = new { province = region.Province, city = region.City, district = region.District, town = region.Town },
                    batchId = databaseId + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + "-" + uploaded,
                    items = batch.Select(x => new
                    {
                        barcode = x.Barcode, barcodes = SplitBarcodes(x), sku = x.ProductCode, name = x.Name, specification = x.Specification,
                        unit = x.Unit, packQuantity = x.PackQuantity, brand = x.Brand, origin = x.Origin,
                        supplierCode = x.SupplierCode, supplierName = x.SupplierName, shelfLife = x.ShelfLife,
                        mnemonic = x.Mnemonic, materialDescription = x.MaterialDescription, isStopped = x.IsStopped,
                        retailPrice = x.RetailPrice, memberPrice = x.MemberPrice, score = x.Score,
                        contentHash = x.ContentHash, modifiedAt = x.ModifiedAt
                    })
                }, token);
                // Hashes are saved only after the post succeeds, so progress is recorded batch by
                // batch.
                await SaveUploadedHashesAsync(conn, batch, token);
                uploaded += batch.Length;
            }
            // Every early return skips this step.
            await SaveSyncTimeAsync(conn, token);
            return $"同步完成：扫描 {scan.ValidCount} 个有效条码，提交 {uploaded} 个候选资料。{procurement} 平台按字段评分合并，不会用较差资料覆盖较好资料。";
        }
        finally
        {
            // The connection is disposed on every exit path, including early returns and
            // exceptions.
            if (conn is not null) await conn.DisposeAsync();
        }
    }

    /// <summary>在后台启动每日低负载同步循环（凌晨安静时段上传）；不等待、不抛错。</summary>
    public Task TryNightSyncAsync(MainViewModel vm, string databaseId) => MaybeAutoSyncAsync(vm, databaseId);

    /// <summary>按 24 小时后台同步商品；失败静默，不阻塞盘点。</summary>
    public async Task MaybeAutoSyncAsync(MainViewModel vm, string databaseId)
    {
        // With a zero timeout, a call made while another loop is running returns at once.
        if (!await AutomaticSyncLoopGate.WaitAsync(0)) return;
        try
        {
            // 144 cycles of 10 minutes each span 24 hours.
            for (int cycle = 0; cycle < 144; cycle++)
            {
                try
                {
                    await using var conn = await vm.OpenCurrentConnectionAsync();
                    await EnsureTablesAsync(conn);
                    await using var cmd = new SqlCommand(
                        "SELECT TOP 1 LastSuccessAt FROM JWProductCenterSyncState ORDER BY Id", conn);
                    var last = await cmd.ExecuteScalarAsync();
                    // A sync is attempted when no success has been recorded or the last success is
                    // on an earlier local date.
                    if (last is null || last is DBNull || Convert.ToDateTime(last).Date != DateTime.Today)
                    {
                        if (await IsDatabaseQuietAsync(conn, true))
                        {
                            var result = await SyncNowAsync(vm, databaseId, lowImpact: true);
                            // Any result that is not the completion text waits and retries.
                            if (!result.StartsWith("同步完成", StringComparison.Ordinal)) goto Wait;
                        }
                        else goto Wait;
                    }
                    // The loop exits when today is already synced or the sync just completed.
                    return;
                }
                catch { /* 后台同步不得打扰正在进行的盘点工作 */ }
            // Swallowed exceptions also fall through to this wait.
            Wait:
                await Task.Delay(TimeSpan.FromMinutes(10));
            }
        }
        finally
        {
            // Releasing the gate lets a later call start a new loop.
            AutomaticSyncLoopGate.Release();
        }
    }
}
