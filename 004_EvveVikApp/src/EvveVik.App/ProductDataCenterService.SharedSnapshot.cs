/*
 * Pulls the shared product catalogue from the platform's paged change feed into the local table
 * JWProductCenterSharedCache, and keeps a resume cursor in JWProductCenterDownloadState.
 * DownloadSharedSnapshotAsync only adapts the main view model's connection opener and hands off to
 * RefreshSharedSnapshotManuallyAsync. That method takes a static gate so only one download runs at
 * a time. It then loops over pages and writes each page's upserts, deletes and new cursor in one
 * transaction. It starts over from an empty cursor when the server's data generation changes or
 * when the local row count falls short of the server's unique count.
 */
using System.Data;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using EvveVik.Application.LegacySql;

namespace EvveVik.App;

public sealed partial class ProductDataCenterService : IDisposable
{
    /// <summary>共享资料下载：按主界面当前连接打开数据库，再走手工刷新。</summary>
    public Task<string> DownloadSharedSnapshotAsync(ViewModels.MainViewModel vm, string databaseId, CancellationToken cancellationToken = default, IProgress<string>? progress = null)
        => RefreshSharedSnapshotManuallyAsync(new SqlConnectionOptions(vm.OpenCurrentConnectionAsync), databaseId, progress, cancellationToken);

    /// <summary>所有连接、门禁都是静态或按次打开，无需释放。</summary>
    public void Dispose() { }

    /// <summary>
    /// 手工刷新：旧共享缓存（任何 v4）+ 未下完（增量）→ 全量重下；不改 jsptab。
    /// </summary>
    public async Task<string> RefreshSharedSnapshotManuallyAsync(
        SqlConnectionOptions options,
        string databaseId,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // A blank id returns a message before the gate or the database is touched, so nothing
        // needs releasing.
        if (string.IsNullOrWhiteSpace(databaseId))
        {
            return "没有取得注册唯一编号，不能下载共享资料。";
        }

        // With a zero timeout, a second click while a download holds the gate gets a message back
        // at once instead of queueing.
        if (!await SharedSnapshotGate.WaitAsync(0, cancellationToken).ConfigureAwait(true))
        {
            return "共享资料正在下载，请不要重复点击。";
        }

        try
        {
            // The connection is opened per call and disposed when the try block exits; every
            // command and transaction below shares it.
            await using var cmd = await options.OpenCurrentConnectionAsync(cancellationToken);
            // Tables must exist before the stored state is read from them.
            await EnsureTablesAsync(cmd, cancellationToken).ConfigureAwait(true);
            DownloadState state = await ReadDownloadStateAsync(cmd, cancellationToken).ConfigureAwait(true);
            string generation = state.Generation;
            string lastServerTimeUtc = state.ServerTimeUtc;
            long afterChangeId = state.ChangeId;
            // A full download is needed when the stored state is not marked ready or has no
            // generation; otherwise the run continues incrementally from the stored cursor.
            bool resetForCompleteDownload = !state.SnapshotReady
                || string.IsNullOrWhiteSpace(generation);
            bool repairIncompleteDownload = false;
            int downloaded = 0;
            int updated = 0;
            int deleted = 0;
            long serverUniqueCount = 0;
            long changedUniqueCount = 0;

            while (true)
            {
                // 与平台 ISO（含小数秒）对齐，避免边界处少传、导致删除不全
                string sinceForDb = lastServerTimeUtc;
                // If the stored time does not parse, as with an empty cursor, it is sent as is.
                if (DateTimeOffset.TryParse(
                        lastServerTimeUtc,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal,
                        out DateTimeOffset cursorTime))
                {
                    DateTimeOffset sqlMin = new(1753, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    // Steps the cursor back one second so rows stamped on the boundary are fetched
                    // again, and clamps at the SQL Server datetime minimum. A cursor at
                    // 10:00:05.250 is sent as 10:00:04.250.
                    DateTimeOffset clampedSince = cursorTime <= sqlMin.AddSeconds(1)
                        ? sqlMin
                        : cursorTime.AddSeconds(-1);
                    sinceForDb = clampedSince.ToUniversalTime()
                        .ToString("O", CultureInfo.InvariantCulture);
                }

                JsonElement payload = await GetAsync(
                        $"/changes-v2?databaseId={Uri.EscapeDataString(databaseId)}&sinceTimeUtc={Uri.EscapeDataString(sinceForDb)}&afterChangeId={afterChangeId}&pageSize=500",
                        cancellationToken,
                        20,
                        TimeSpan.FromMilliseconds(100));
                JsonElement effective = Payload(payload);
                string payloadGen = Text(effective, "dataGeneration");
                // A first run with no stored generation adopts whatever generation the server
                // reports.
                if (string.IsNullOrWhiteSpace(generation))
                {
                    generation = payloadGen;
                }
                else if (!string.Equals(payloadGen, generation, StringComparison.Ordinal))
                {
                    // 已有本地缓存：改资源库会涨代际——只更替缓存快照，保留 jsptab/进售价
                    await using (var resetCommand = new SqlCommand(
                                     "DELETE FROM JWProductCenterSharedCache; DELETE FROM JWProductCenterDownloadState WHERE Id=1",
                                     cmd))
                    {
                        // Clears every cached row and the state row, then restarts the loop from
                        // cursor zero under the new generation, so rows from two generations are
                        // never mixed.
                        await resetCommand.ExecuteNonQueryAsync(cancellationToken);
                    }

                    generation = payloadGen;
                    lastServerTimeUtc = string.Empty;
                    afterChangeId = 0;
                    resetForCompleteDownload = true;
                    continue;
                }

                serverUniqueCount = Long(effective, "uniqueProductCount");
                changedUniqueCount = Long(effective, "changedUniqueCount");
                JsonElement items = effective.TryGetProperty("items", out JsonElement i) && i.ValueKind == JsonValueKind.Array
                    ? i
                    : default;
                long nextId = Long(effective, "nextChangeId");
                string nextTime = Text(effective, "nextSinceTimeUtc", Text(effective, "serverTimeUtc"));
                int pageItemCount = items.ValueKind == JsonValueKind.Array ? items.GetArrayLength() : 0;
                // hasMore counts as set when it is JSON true, a nonzero number, or a string that
                // parses as true; a missing or other value counts as false.
                bool hasMore = effective.TryGetProperty("hasMore", out JsonElement more)
                    && (more.ValueKind == JsonValueKind.True
                        || (more.ValueKind == JsonValueKind.Number
                            && more.TryGetInt32(out int hasMoreNumber)
                            && hasMoreNumber != 0)
                        || (more.ValueKind == JsonValueKind.String
                            && bool.TryParse(more.GetString(), out bool bv)
                            && bv));
                // 部分链路未带回 hasMore：只有本页确实 500 条且游标前移时才续拉
                if (!hasMore && pageItemCount >= 500 && nextId > afterChangeId)
                {
                    // Example: with no hasMore, a page of 500 items whose nextChangeId is 1500
                    // after cursor 1000 keeps paging. A short page, or a cursor that did not
                    // advance, stops the loop.
                    hasMore = true;
                }

                // The completeness check runs only on an incremental run, before anything has been
                // written, and only once. The repair flag and the reset flag both block it after a
                // restart.
                if (!resetForCompleteDownload
                    && !repairIncompleteDownload
                    && downloaded == 0
                    && serverUniqueCount > 0)
                {
                    await using var countCommand = new SqlCommand(
                        "SELECT COUNT(*) FROM JWProductCenterSharedCache WITH(NOLOCK) WHERE CacheGeneration=@generation",
                        cmd);
                    countCommand.Parameters.AddWithValue("@generation", generation);
                    long localCount = Convert.ToInt64(
                        await countCommand.ExecuteScalarAsync(cancellationToken),
                        CultureInfo.InvariantCulture);
                    // Example: 900,000 local rows against 1,000,000 on the server triggers a wipe
                    // and a full download. Clearing the generation lets the next page adopt the
                    // server's generation.
                    if (localCount < serverUniqueCount)
                    {
                        // 极老客户端或中断任务可能留下不完整的唯一商品快照。
                        // 手工刷新自动清掉并完整重下，避免搜索结果少于百万级总数。
                        await using (var resetCommand = new SqlCommand(
                                         "DELETE FROM JWProductCenterSharedCache; DELETE FROM JWProductCenterDownloadState WHERE Id=1",
                                         cmd))
                        {
                            await resetCommand.ExecuteNonQueryAsync(cancellationToken);
                        }

                        generation = string.Empty;
                        lastServerTimeUtc = string.Empty;
                        afterChangeId = 0;
                        resetForCompleteDownload = true;
                        repairIncompleteDownload = true;
                        progress?.Report(
                            $"发现旧下载不完整（本机 {localCount:N0}/平台 {serverUniqueCount:N0}），正在自动重新完整下载…");
                        continue;
                    }
                }

                // Each page commits its rows together with its cursor. If a page fails, the stored
                // cursor still points at the last committed page, and the next run resumes there.
                await using SqlTransaction transaction = await cmd.BeginTransactionAsync(cancellationToken);
                try
                {
                    // 与软件启动时的自动更新一样处理账户条码重新指定商品的情况：先精准移除
                    // 旧商品的账户条码快照，再由新商品记录重新建立。最后一次写入负责更新本地游标。
                    await using (var clearAlias = new SqlCommand(
                                     "DELETE FROM JWProductCenterSharedCache WHERE Barcode=@barcode",
                                     cmd,
                                     transaction))
                    {
                        // The parameter is added once and its value swapped for each deleted
                        // barcode.
                        clearAlias.Parameters.AddWithValue("@barcode", string.Empty);
                        if (items.ValueKind == JsonValueKind.Array)
                        {
                            foreach (JsonElement item in items.EnumerateArray())
                            {
                                // Items with a blank barcode are skipped and do not count toward
                                // the totals.
                                string barcode = Text(item, "barcode").Trim();
                                if (barcode.Length == 0)
                                {
                                    continue;
                                }

                                // Only a literal JSON true marks a deletion. It removes all rows
                                // with that barcode, whatever their generation.
                                if (item.TryGetProperty("isDeleted", out JsonElement isDeleted)
                                    && isDeleted.ValueKind == JsonValueKind.True)
                                {
                                    clearAlias.Parameters["@barcode"] = barcode;
                                    await clearAlias.ExecuteNonQueryAsync(cancellationToken);
                                    deleted++;
                                    downloaded++;
                                    continue;
                                }

                                // A fresh upsert command is built and disposed for each live item,
                                // tagged with the current generation.
                                await using SqlCommand upsert = CreateCacheUpsertCommand(cmd, transaction, item, barcode, generation);
                                await upsert.ExecuteNonQueryAsync(cancellationToken);
                                updated++;
                                downloaded++;
                            }
                        }

                        // The final flag is !hasMore, so it is true only when the last page
                        // commits.
                        await WriteDownloadStateAsync(
                                cmd, transaction, generation, nextTime, nextId, !hasMore, cancellationToken)
                            .ConfigureAwait(true);
                        await transaction.CommitAsync(cancellationToken);
                    }
                }
                catch
                {
                    // Rollback uses CancellationToken.None so that a cancelled token cannot
                    // interrupt it before the exception is rethrown.
                    await transaction.RollbackAsync(CancellationToken.None);
                    throw;
                }

                // The in-memory cursor advances only after the commit has succeeded.
                lastServerTimeUtc = nextTime;
                afterChangeId = nextId;
                // A full run measures progress against the server's unique count, and an
                // incremental run against the changed count. Example: 250 of 1,000 reports 25%. A
                // zero or negative total reports 100%, and Math.Min caps the value because
                // deletions also count as processed.
                long progressTotal = resetForCompleteDownload ? serverUniqueCount : changedUniqueCount;
                double progressPercent = progressTotal <= 0
                    ? 100d
                    : Math.Min(100d, downloaded * 100d / progressTotal);
                progress?.Report(
                    $"正在{(resetForCompleteDownload ? "完整" : "增量")}更新：已处理 {downloaded:N0}/{progressTotal:N0} 个唯一商品（{progressPercent:0}%）…");
                if (!hasMore)
                {
                    break;
                }
            }

            // The reported total counts only rows carrying the final generation.
            await using var finalCount = new SqlCommand(
                "SELECT COUNT(*) FROM JWProductCenterSharedCache WITH(NOLOCK) WHERE CacheGeneration=@generation",
                cmd);
            finalCount.Parameters.AddWithValue("@generation", generation);
            long localTotal = Convert.ToInt64(
                await finalCount.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
            return $"手工{(resetForCompleteDownload ? "完整" : "增量")}下载完成：本机已有 {localTotal:N0} 个唯一商品，本次更新 {updated:N0}、删除 {deleted:N0}。未修改 jsptab 和本店进售价。";
        }
        finally
        {
            // Released in finally so that an exception or a cancellation after the gate was taken
            // does not block later downloads.
            SharedSnapshotGate.Release();
        }
    }
}
