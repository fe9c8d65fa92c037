/*
 * Keeps store receipts in SQL Server and collects what is still owed on them through an online
 * payment gateway, either directly or through a signed relay service. EnsureSchemaAsync creates
 * the receipt tables on demand, and many calls run it before touching them. SaveAsync,
 * AddPaymentAsync and VoidAsync change a receipt inside a transaction that also writes an audit
 * row. For online payment, OnlinePaymentCodesAsync registers the receipt with the relay and
 * returns a QR image of its public link, while CreatePaymentFromPublicTokenAsync asks the gateway
 * for a pay URL and stores it as a PAYING row. SyncOnlinePaymentsAsync later polls both sides and
 * turns confirmed payments into payment rows that raise PaidAmount.
 */
using System.Data;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.AccessControl;
using QRCoder;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using EvveVik.Application.LegacySql;
using EvveVik.App.ViewModels;

namespace EvveVik.App;

/// <summary>
/// The view model supplies the open database connection, the store name and the operator number and
/// name that are stamped on payment and audit rows.
/// </summary>
public sealed class ReceiptService(MainViewModel vm)
{
    private const string LeshuaGateway = "https://paygate.leshuazf.com/cgi-bin/lepos_pay_gateway.cgi";
    private const string RelayRoot = "http://www.receipt-relay.example:18888";
    /// <summary>
    /// Both HTTP clients are static, so every instance of the service shares them. Gateway calls
    /// time out after 15 seconds and relay calls after 20.
    /// </summary>
    private static readonly HttpClient LeshuaHttp = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly HttpClient RelayHttp = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Falls back to a fixed name when the store name is blank. The value is sent to the relay and
    /// is also part of the signed text in UpsertRelayAsync, so both must use the same string.
    /// </summary>
    public string CompanyName => string.IsNullOrWhiteSpace(vm.StoreName) ? "新创佳为工具箱" : vm.StoreName.Trim();
    /// <summary>
    /// The approved license row as read by RelayIdentityAsync. DatabaseId identifies the store to
    /// the relay, and Secret is the HMAC key for every relay request and reply.
    /// </summary>
    private sealed record RelayIdentity(string DatabaseId, string Secret);

    /// <summary>
    /// Builds the settings shown to the user by merging the machine ini file with the LESHUA row of
    /// the pay-config table. A missing row falls back to the ini merchant id. A stored merchant id
    /// overrides the ini one. The method is reported as enabled when the Enabled flag is set or any
    /// merchant id is known. The key counts as ready only when the ini trade key has at least 16
    /// characters.
    /// </summary>
    public async Task<LeshuaLocalSettings> LeshuaSettingsAsync(CancellationToken token = default)
    {
        await EnsureSchemaAsync(token);
        var machine = LoadMachinePaymentConfig();
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand("SELECT Enabled,ISNULL(MerchantId,'') FROM JWImporterReceiptPayConfig WHERE MethodCode='LESHUA'", cn);
        await using var r = await cmd.ExecuteReaderAsync(token);
        if (!await r.ReadAsync(token)) return new LeshuaLocalSettings(machine.MerchantId.Length > 0, machine.MerchantId, machine.TradeKey.Length >= 16);
        var merchant = Text(r, 1);
        if (merchant.Length == 0) merchant = machine.MerchantId;
        return new LeshuaLocalSettings(Convert.ToBoolean(r.GetValue(0)) || merchant.Length > 0, merchant, machine.TradeKey.Length >= 16);
    }

    /// <summary>
    /// Only the enabled flag and the merchant id are saved. The trade key stays in the ini file,
    /// and TradeKeyProtected is cleared on every save. Validation runs only when enabling, so
    /// disabling can store an empty or short merchant id. A blank id first falls back to the ini
    /// value and must then have at least 4 characters.
    /// </summary>
    public async Task SaveLeshuaSettingsAsync(bool enabled, string merchantId, CancellationToken token = default)
    {
        merchantId = merchantId.Trim();
        var machine = LoadMachinePaymentConfig();
        if (enabled && merchantId.Length == 0) merchantId = machine.MerchantId;
        if (enabled && merchantId.Length < 4) throw new InvalidOperationException("请输入正确的乐刷商户号。");
        if (enabled && machine.TradeKey.Length < 16) throw new InvalidOperationException("本机尚未安装销售管理支付参数，请先完成本机支付配置。");
        await EnsureSchemaAsync(token);
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand("UPDATE JWImporterReceiptPayConfig SET Enabled=@e,MerchantId=@m,TradeKeyProtected=NULL,UpdatedAt=GETDATE() WHERE MethodCode='LESHUA'", cn);
        cmd.Parameters.AddWithValue("@e", enabled);
        cmd.Parameters.AddWithValue("@m", merchantId);
        await cmd.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Returns the merchant id and trade key used for gateway calls. The merchant comes from the
    /// database row when it has one, otherwise from the ini file. A disabled row that has a
    /// merchant id still returns that id. Callers check both parts themselves;
    /// CreatePaymentFromPublicTokenAsync requires a merchant and a key of 16 characters or more.
    /// </summary>
    private async Task<(string Merchant, string Key)> ActiveLeshuaAsync(CancellationToken token)
    {
        await EnsureSchemaAsync(token);
        var machine = LoadMachinePaymentConfig();
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand("SELECT Enabled,ISNULL(MerchantId,'') FROM JWImporterReceiptPayConfig WHERE MethodCode='LESHUA'", cn);
        await using var r = await cmd.ExecuteReaderAsync(token);
        if (!await r.ReadAsync(token)) return (machine.MerchantId, machine.TradeKey);
        var enabled = Convert.ToBoolean(r.GetValue(0));
        var merchant = Text(r, 1);
        if (merchant.Length == 0) merchant = machine.MerchantId;
        if (!enabled && merchant.Length == 0) return ("", machine.TradeKey);
        return (merchant, machine.TradeKey);
    }

    /// <summary>
    /// Lists the places to look for the machine ini file, in order: the application folder first,
    /// then three folder layouts under the root of each ready fixed or removable drive. Drives that
    /// throw while being inspected are skipped, and a failure to list drives leaves only the
    /// application-folder path.
    /// </summary>
    private static IEnumerable<string> PaymentConfigCandidates()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "乐刷支付参数.ini");
        DriveInfo[] drives = [];
        try { drives = DriveInfo.GetDrives(); } catch { }
        foreach (var d in drives)
        {
            try { if (!d.IsReady || d.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue; } catch { continue; }
            var root = d.RootDirectory.FullName;
            yield return Path.Combine(root, "欧阳输入法服务端", "服务端程序", "乐刷支付参数.ini");
            yield return Path.Combine(root, "新创销售管理", "乐刷支付参数.ini");
            yield return Path.Combine(root, "新创软件", "新创销售管理", "乐刷支付参数.ini");
        }
    }

    /// <summary>
    /// Reads candidate files in order and returns the first one whose TradeKey has at least 16
    /// characters. Paths that differ only in letter case are read once. A file that is missing,
    /// unreadable or has a short key is passed over. With no usable file, both parts are empty
    /// strings, which the callers treat as not configured.
    /// </summary>
    private static LeshuaMachineConfig LoadMachinePaymentConfig()
    {
        foreach (var path in PaymentConfigCandidates().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!File.Exists(path)) continue;
                string merchant = "", key = "";
                foreach (var line in File.ReadLines(path, System.Text.Encoding.UTF8))
                {
                    // Lines are parsed as name=value. A line with no '=' or with '=' as its first
                    // character is ignored. A name that appears twice keeps its last value, and
                    // names are matched without regard to case.
                    var split = line.IndexOf('=');
                    if (split <= 0) continue;
                    var name = line[..split].Trim();
                    var value = line[(split + 1)..].Trim();
                    if (name.Equals("TradeKey", StringComparison.OrdinalIgnoreCase)) key = value;
                    else if (name.Equals("MerchantId", StringComparison.OrdinalIgnoreCase)) merchant = value;
                }
                if (key.Length >= 16) return new LeshuaMachineConfig(merchant, key);
            }
            catch { }
        }
        return new LeshuaMachineConfig("", "");
    }

    private static string LoadLocalTradeKey() => LoadMachinePaymentConfig().TradeKey;

    /// <summary>
    /// Works out the unpaid balance as Total minus Paid; for example, total 100.00 with 30.00 paid
    /// gives 70.00. No codes are offered when nothing is owed or the status is VOID or PAID.
    /// Otherwise the receipt is pushed to the relay and one entry is returned whose image is a QR
    /// code of the relay's public link, not a gateway order.
    /// </summary>
    public async Task<IReadOnlyList<ReceiptPayConfig>> OnlinePaymentCodesAsync(long receiptId, CancellationToken token = default)
    {
        var d = await GetAsync(receiptId, token);
        var amount = d.Header.Total - d.Header.Paid;
        if (amount <= 0 || d.Header.Status is "VOID" or "PAID") return [];
        var url = await UpsertRelayAsync(d, token);
        return [new ReceiptPayConfig("LESHUA", "乐刷扫码支付", true, "微信/支付宝", $"本单金额 ¥{amount:N2}", QrPng(url))];
    }

    /// <summary>
    /// Returns the receipt's public token and creates it on first use. The read takes UPDLOCK and
    /// HOLDLOCK inside a serializable transaction, so two concurrent callers cannot both find the
    /// token empty and write different values. A new token is 24 random bytes as 48 hex characters,
    /// which fits the varchar(64) column.
    /// </summary>
    private async Task<string> EnsurePublicTokenAsync(long receiptId, CancellationToken token)
    {
        await EnsureSchemaAsync(token);
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var tx = await cn.BeginTransactionAsync(IsolationLevel.Serializable, token);
        try
        {
            await using var q = new SqlCommand("SELECT ISNULL(PublicToken,'') FROM JWImporterReceipt WITH(UPDLOCK,HOLDLOCK) WHERE ReceiptId=@r", cn, tx);
            q.Parameters.AddWithValue("@r", receiptId);
            var value = Convert.ToString(await q.ExecuteScalarAsync(token)) ?? "";
            if (value.Length == 0)
            {
                value = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                await using var up = new SqlCommand("UPDATE JWImporterReceipt SET PublicToken=@t WHERE ReceiptId=@r", cn, tx);
                up.Parameters.AddWithValue("@t", value);
                up.Parameters.AddWithValue("@r", receiptId);
                await up.ExecuteNonQueryAsync(token);
            }
            await tx.CommitAsync(token);
            return value;
        }
        catch { await tx.RollbackAsync(token); throw; }
    }

    /// <summary>
    /// Entry point for a payer who arrives with a receipt's public token. The way must be WXZF or
    /// ZFBZF. The method resolves the receipt id, checks that gateway credentials are complete, and
    /// reloads the receipt to get the current balance. It refuses a receipt with nothing left to
    /// pay before it checks for VOID. The pay URL is either reused or newly created by
    /// ReuseOrCreateLeshuaAsync.
    /// </summary>
    internal async Task<(ReceiptDocument Document, string Url)> CreatePaymentFromPublicTokenAsync(string publicToken, string way, CancellationToken token = default)
    {
        if (way is not ("WXZF" or "ZFBZF")) throw new InvalidOperationException("支付方式错误。");
        await EnsureSchemaAsync(token);
        long id;
        await using (var cn = await vm.OpenCurrentConnectionAsync(token))
        {
            await using var q = new SqlCommand("SELECT ReceiptId FROM JWImporterReceipt WHERE PublicToken=@t", cn);
            q.Parameters.AddWithValue("@t", publicToken);
            var raw = await q.ExecuteScalarAsync(token);
            if (raw is null or DBNull) throw new InvalidOperationException("收据不存在。");
            id = Convert.ToInt64(raw);
        }
        var auth = await ActiveLeshuaAsync(token);
        if (auth.Merchant.Length == 0 || auth.Key.Length < 16) throw new InvalidOperationException("本机支付参数尚未配置完成。");
        var d = await GetAsync(id, token);
        var amount = d.Header.Total - d.Header.Paid;
        if (amount <= 0) throw new InvalidOperationException("这张收据已经结清。");
        if (d.Header.Status == "VOID") throw new InvalidOperationException("这张收据已经作废。");
        return (d, await ReuseOrCreateLeshuaAsync(d, amount, way, auth.Merchant, auth.Key, token));
    }

    /// <summary>
    /// Resolves a public token to its receipt id and loads the full document through GetAsync. An
    /// unknown token throws the same not-found error as GetAsync.
    /// </summary>
    internal async Task<ReceiptDocument> GetByPublicTokenAsync(string publicToken, CancellationToken token = default)
    {
        await EnsureSchemaAsync(token);
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var q = new SqlCommand("SELECT ReceiptId FROM JWImporterReceipt WHERE PublicToken=@t", cn);
        q.Parameters.AddWithValue("@t", publicToken);
        var raw = await q.ExecuteScalarAsync(token);
        if (raw is null or DBNull) throw new InvalidOperationException("收据不存在。");
        return await GetAsync(Convert.ToInt64(raw), token);
    }

    /// <summary>
    /// A URL is reused when there is an unexpired PAYING row for the same receipt, way and exact
    /// amount, so repeated scans within the expiry window do not create new gateway orders.
    /// Otherwise a new order number is drawn and the gateway is asked for a pay URL.
    /// </summary>
    private async Task<string> ReuseOrCreateLeshuaAsync(ReceiptDocument d, decimal amount, string way, string merchant, string key, CancellationToken token)
    {
        const string vocabulary = "JWSABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        await using (var lookup = await vm.OpenCurrentConnectionAsync(token))
        {
            // The newest matching row wins. Rows copied in from the relay get ExpiresAt set to the
            // moment of insertion, so this filter never returns them.
            await using var q = new SqlCommand("SELECT TOP 1 PayUrl FROM JWImporterReceiptOnlinePayment WHERE ReceiptId=@r AND PayWay=@w AND Amount=@a AND Status='PAYING' AND ExpiresAt>GETDATE() ORDER BY OnlinePaymentId DESC", lookup);
            q.Parameters.AddWithValue("@r", d.Header.Id);
            q.Parameters.AddWithValue("@w", way);
            q.Parameters.AddWithValue("@a", amount);
            var raw = await q.ExecuteScalarAsync(token);
            if (raw is not null and not DBNull && Convert.ToString(raw) is { } reusable) return reusable;
        }

        var body = $"收据{d.Header.No} {d.Header.Title}";
        // The order description is the receipt number plus title, cut to its first 100 characters.
        if (body.Length > 100) body = body[..100];
        const int tokenLength = 36;
        // Up to four attempts are made. An attempt is repeated only when the insert below hits a
        // unique-index violation on PaymentNo, and each repeat draws a new number and calls the
        // gateway again.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var bytes = new byte[tokenLength];
            var accepted = 0;
            while (accepted < tokenLength)
            {
                var chunk = RandomNumberGenerator.GetBytes(tokenLength);
                foreach (var value in chunk)
                {
                    // Rejection sampling keeps the choice of position uniform. The vocabulary has
                    // 35 characters, and 256 / 35 is 7 in integer division, so bytes from 245 to
                    // 255 are thrown away. The 245 kept values map evenly onto 35 positions, 7
                    // each; for example, byte 37 gives index 2.
                    if (value >= vocabulary.Length * (256 / vocabulary.Length)) continue;
                    bytes[accepted++] = (byte)vocabulary[value % vocabulary.Length];
                    if (accepted == tokenLength) break;
                }
            }
            var no = Encoding.ASCII.GetString(bytes);
            // The sorted dictionary with ordinal ordering fixes the key order that Sign
            // concatenates. The amount is sent in fen, rounded half away from zero; 12.50 becomes
            // "1250" and 12.345 becomes "1235". jspay_flag takes a different value for WXZF than
            // for any other way.
            var p = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["service"] = "get_tdcode",
                ["pay_way"] = way,
                ["merchant_id"] = merchant,
                ["third_order_id"] = no,
                ["amount"] = ((int)Math.Round(amount * 100, 0, MidpointRounding.AwayFromZero)).ToString(),
                ["jspay_flag"] = way == "WXZF" ? "2" : "0",
                ["jump_url"] = WebUtility.UrlEncode("https://qr.leshuazf.com/"),
                ["client_ip"] = "127.0.0.1",
                ["body"] = body, ["attach"] = body,
                ["order_expiration"] = "60",
                ["nonce_str"] = Guid.NewGuid().ToString("N")
            };
            // The signature is computed over every other field and added last, and Sign skips the
            // "sign" key. The reply must pass ValidateResponse before any of its fields are
            // trusted.
            p["sign"] = Sign(p, key);
            var r = await PostLeshuaAsync(p, token);
            ValidateResponse(r, p, merchant, no, key);
            // jspay_url is preferred and td_code is the fallback. A reply with neither is treated
            // as a failure.
            var url = Get(r, "jspay_url");
            if (url.Length == 0) url = Get(r, "td_code");
            if (url.Length == 0) throw new InvalidOperationException("乐刷没有返回付款二维码地址。");
            try
            {
                await using var cn = await vm.OpenCurrentConnectionAsync(token);
                // The local row expires one minute after insert, so reuse by the lookup above
                // lasts only that long. The unique index on PaymentNo turns a duplicate random
                // number into error 2601 or 2627, which the catch below absorbs so that the loop
                // tries again.
                await using var cmd = new SqlCommand("INSERT JWImporterReceiptOnlinePayment(ReceiptId,PaymentNo,PayWay,MerchantId,Amount,GatewayOrderNo,PayUrl,Status,ExpiresAt) VALUES(@r,@n,@w,@m,@a,@g,@u,'PAYING',DATEADD(minute,1,GETDATE()))", cn);
                cmd.Parameters.AddWithValue("@r", d.Header.Id);
                cmd.Parameters.AddWithValue("@n", no);
                cmd.Parameters.AddWithValue("@w", way);
                cmd.Parameters.AddWithValue("@m", merchant);
                cmd.Parameters.AddWithValue("@a", amount);
                cmd.Parameters.AddWithValue("@g", Get(r, "leshua_order_id"));
                cmd.Parameters.AddWithValue("@u", url);
                await cmd.ExecuteNonQueryAsync(token);
                return url;
            }
            catch (SqlException ex) when (ex.Number is 2601 or 2627)
            {
            }
        }
        throw new InvalidOperationException("付款码已存在，请稍后重试。");
    }

    /// <summary>
    /// Polls for payments made outside the app. The relay is checked first; an exception there
    /// propagates and skips the gateway polling below. Gateway polling needs only a trade key of 16
    /// or more characters. It reads up to 100 of the newest PAYING or CLOSED online rows whose
    /// receipt is still UNPAID or PARTIAL, and the connection is closed before any network calls
    /// are made.
    /// </summary>
    public async Task SyncOnlinePaymentsAsync(CancellationToken token = default)
    {
        await SyncRelayPaymentsAsync(token);
        var auth = await ActiveLeshuaAsync(token);
        if (auth.Key.Length < 16) return;
        var pending = new List<(long OnlineId, long ReceiptId, string No, string Way, string Merchant, decimal Amount)>();
        await using (var cn = await vm.OpenCurrentConnectionAsync(token))
        {
            await using var cmd = new SqlCommand("SELECT TOP 100 p.OnlinePaymentId,p.ReceiptId,p.PaymentNo,p.PayWay,p.MerchantId,p.Amount FROM JWImporterReceiptOnlinePayment p INNER JOIN JWImporterReceipt r ON r.ReceiptId=p.ReceiptId WHERE p.Status IN('PAYING','CLOSED') AND r.Status IN('UNPAID','PARTIAL') ORDER BY p.OnlinePaymentId DESC", cn);
            await using var r = await cmd.ExecuteReaderAsync(token);
            while (await r.ReadAsync(token))
                pending.Add((Long(r, 0), Long(r, 1), Text(r, 2), Text(r, 3), Text(r, 4), Money(r, 5)));
        }

        foreach (var item in pending)
        {
            try
            {
                var query = new SortedDictionary<string, string>(StringComparer.Ordinal)
                {
                    ["service"] = "query_status",
                    ["merchant_id"] = item.Merchant,
                    ["third_order_id"] = item.No,
                    ["nonce_str"] = Guid.NewGuid().ToString("N")
                };
                query["sign"] = Sign(query, auth.Key);
                var reply = await PostLeshuaAsync(query, token);
                // Unsigned or badly signed replies are skipped without recording a check. A
                // verified reply updates LastCheckedAt even when the order is not paid.
                if (!Verify(reply, auth.Key)) continue;
                await TouchChecked(item.OnlineId, token);
                // A status of "2" is the only one treated as paid. The paid amount must then match
                // the row's amount in fen exactly; for example, a row of 12.50 needs "1250".
                // Merchant and order ids are compared only when the reply includes them.
                if (Get(reply, "status") != "2") continue;
                var expectedAmount = (int)Math.Round(item.Amount * 100, 0, MidpointRounding.AwayFromZero);
                if (Get(reply, "amount") != expectedAmount.ToString()) continue;
                if ((Get(reply, "merchant_id").Length > 0 && Get(reply, "merchant_id") != item.Merchant) ||
                    (Get(reply, "third_order_id").Length > 0 && Get(reply, "third_order_id") != item.No)) continue;
                // Exceptions for a single row are swallowed so that one failing order does not
                // stop the rest of the batch. Its LastCheckedAt may therefore stay unchanged.
                await ApplyOnlineAsync(item.OnlineId, item.ReceiptId, item.Amount, item.Way, item.No, Get(reply, "leshua_order_id"), Get(reply, "out_transaction_id"), token);
            }
            catch { }
        }
    }

    /// <summary>
    /// Records that the gateway was asked about this online row, whatever the answer was.
    /// </summary>
    private async Task TouchChecked(long id, CancellationToken token)
    {
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand("UPDATE JWImporterReceiptOnlinePayment SET LastCheckedAt=GETDATE(),UpdatedAt=GETDATE() WHERE OnlinePaymentId=@i", cn);
        cmd.Parameters.AddWithValue("@i", id);
        await cmd.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Turns a confirmed gateway payment into a receipt payment. The receipt row is locked under
    /// serializable isolation. A missing receipt returns without commit, and disposing the
    /// uncommitted transaction rolls it back. A void or fully paid receipt commits without changes.
    /// </summary>
    private async Task ApplyOnlineAsync(long onlineId, long receiptId, decimal amount, string way, string paymentNo, string gateway, string channel, CancellationToken token)
    {
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var tx = await cn.BeginTransactionAsync(IsolationLevel.Serializable, token);
        try
        {
            await using var q = new SqlCommand("SELECT TotalAmount,PaidAmount,Status FROM JWImporterReceipt WITH(UPDLOCK,HOLDLOCK) WHERE ReceiptId=@r", cn, tx);
            q.Parameters.AddWithValue("@r", receiptId);
            await using var r = await q.ExecuteReaderAsync(token);
            if (!await r.ReadAsync(token)) return;
            var total = Money(r, 0); var paid = Money(r, 1); var status = Text(r, 2);
            await r.CloseAsync();
            if (status != "VOID" && paid < total)
            {
                // The recorded amount is capped at the balance. For example, total 100, already
                // paid 80 and online amount 30 records 20, and the receipt becomes PAID.
                var effectiveAmount = Math.Min(amount, total - paid);
                // The whole batch runs only while this online row is still PAYING or CLOSED, so
                // applying the same payment twice adds nothing. It inserts the payment, raises
                // PaidAmount and sets the status, then marks this row PAID and every other open
                // row on the receipt CANCELLED.
                await using var add = new SqlCommand("IF EXISTS(SELECT 1 FROM JWImporterReceiptOnlinePayment WHERE OnlinePaymentId=@o AND Status IN('PAYING','CLOSED')) BEGIN INSERT JWImporterReceiptPayment(ReceiptId,PaidAt,Amount,PayMethod,ReferenceNo,OperatorNo,OperatorName,Remark) VALUES(@r,GETDATE(),@a,@way,@ref,@op,@name,N'乐刷扫码支付自动确认');UPDATE JWImporterReceipt SET PaidAmount=PaidAmount+@a,Status=CASE WHEN PaidAmount+@a>=TotalAmount THEN 'PAID' ELSE 'PARTIAL' END,UpdatedAt=GETDATE() WHERE ReceiptId=@r;UPDATE JWImporterReceiptOnlinePayment SET Status=CASE WHEN OnlinePaymentId=@o THEN 'PAID' ELSE 'CANCELLED' END,GatewayOrderNo=CASE WHEN OnlinePaymentId=@o THEN @g ELSE GatewayOrderNo END,ChannelOrderNo=CASE WHEN OnlinePaymentId=@o THEN @c ELSE ChannelOrderNo END,UpdatedAt=GETDATE() WHERE ReceiptId=@r AND Status IN('PAYING','CLOSED') END", cn, tx);
                add.Parameters.AddWithValue("@o", onlineId); add.Parameters.AddWithValue("@r", receiptId);
                add.Parameters.AddWithValue("@a", effectiveAmount); add.Parameters.AddWithValue("@way", way == "WXZF" ? "微信扫码支付" : "支付宝扫码支付");
                add.Parameters.AddWithValue("@ref", paymentNo); add.Parameters.AddWithValue("@op", vm.EmployeeNumber); add.Parameters.AddWithValue("@name", vm.EmployeeName);
                add.Parameters.AddWithValue("@g", gateway); add.Parameters.AddWithValue("@c", channel);
                await add.ExecuteNonQueryAsync(token);
            }
            await tx.CommitAsync(token);
        }
        catch { await tx.RollbackAsync(token); throw; }
    }

    /// <summary>
    /// Encodes the value as a QR PNG at error-correction level M, 12 pixels per module.
    /// </summary>
    private static byte[] QrPng(string value)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(value, QRCodeGenerator.ECCLevel.M);
        using var png = new PngByteQRCode(data);
        return png.GetGraphic(12);
    }

    /// <summary>
    /// Builds the signing text as key=value pairs joined by '&amp;' in the dictionary's sorted
    /// order, leaving out "sign", and appends "&amp;key=" plus the trade key. The result is the MD5
    /// of the UTF-8 bytes as uppercase hex. For {a=1, b=2} the hashed text is
    /// "a=1&amp;b=2&amp;key=&lt;key&gt;".
    /// </summary>
    private static string Sign(SortedDictionary<string, string> p, string key)
    {
        var b = new StringBuilder();
        foreach (var kv in p)
        {
            if (kv.Key == "sign") continue;
            if (b.Length > 0) b.Append('&');
            b.Append(kv.Key).Append('=').Append(kv.Value);
        }
        b.Append("&key=").Append(key);
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(b.ToString())));
    }

    /// <summary>
    /// Rebuilds the signature over every reply field except sign, leshua and resp_code, and
    /// compares hex without regard to case. A reply with no sign field fails.
    /// </summary>
    private static bool Verify(Dictionary<string, string> p, string key)
    {
        var sign = Get(p, "sign"); if (sign.Length == 0) return false;
        var data = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in p) if (kv.Key is not ("sign" or "leshua" or "resp_code")) data[kv.Key] = kv.Value ?? "";
        return string.Equals(Sign(data, key), sign, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks run in order: signature, then resp_code and result_code both "0", then merchant and
    /// order ids when the reply includes them. A gateway error_msg becomes the exception text when
    /// one is present.
    /// </summary>
    private static void ValidateResponse(Dictionary<string, string> r, SortedDictionary<string, string> request, string merchant, string no, string key)
    {
        if (!Verify(r, key)) throw new InvalidOperationException("乐刷响应验签失败。");
        if (Get(r, "resp_code") != "0" || Get(r, "result_code") != "0") throw new InvalidOperationException(Get(r, "error_msg").Length > 0 ? Get(r, "error_msg") : "乐刷暂时无法生成付款码。");
        if (Get(r, "merchant_id").Length > 0 && Get(r, "merchant_id") != merchant) throw new InvalidOperationException("乐刷返回商户号不一致。");
        if (Get(r, "third_order_id").Length > 0 && Get(r, "third_order_id") != no) throw new InvalidOperationException("乐刷返回订单号不一致。");
    }

    /// <summary>
    /// Looks up a field and returns an empty string for a missing key or a null value, so callers
    /// can compare results without null checks.
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, string> p, string key) => p.TryGetValue(key, out var v) ? v ?? "" : "";

    /// <summary>
    /// Posts the fields as a URL-encoded form and throws on a non-success HTTP status. The XML
    /// reply is flattened to name → inner text for the direct children of the root element only.
    /// Nested structure is lost, and a repeated element name keeps its last value.
    /// </summary>
    private static async Task<Dictionary<string, string>> PostLeshuaAsync(SortedDictionary<string, string> p, CancellationToken token)
    {
        using var content = new FormUrlEncodedContent(p);
        using var response = await LeshuaHttp.PostAsync(LeshuaGateway, content, token);
        response.EnsureSuccessStatusCode();
        var xml = await response.Content.ReadAsStringAsync(token);
        var document = new XmlDocument(); document.LoadXml(xml);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (document.DocumentElement is not null)
            foreach (XmlNode child in document.DocumentElement.ChildNodes) result[child.Name] = child.InnerText;
        return result;
    }

    /// <summary>
    /// Reads the first approved license row by Id. When its secret is shorter than 16 characters,
    /// DatabaseRegistrationService is asked to ensure a token on the same connection and the row is
    /// read again. No approved row, or a DatabaseId or secret still under 16 characters, throws
    /// before any relay call.
    /// </summary>
    private async Task<RelayIdentity> RelayIdentityAsync(CancellationToken token)
    {
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        async Task<RelayIdentity?> ReadAsync()
        {
            await using var cmd = new SqlCommand("SELECT TOP 1 CONVERT(varchar(64),DatabaseId),CONVERT(varchar(2000),LicenseToken) FROM JWImporterLicense WHERE Status=N'APPROVED' ORDER BY Id", cn);
            await using var r = await cmd.ExecuteReaderAsync(token);
            return await r.ReadAsync(token) ? new RelayIdentity(Text(r, 0), Text(r, 1)) : null;
        }
        var identity = await ReadAsync() ?? throw new InvalidOperationException("本店尚未完成佳为工具箱软件注册，不能生成长期付款码。");
        if (identity.Secret.Length < 16)
        {
            await DatabaseRegistrationService.EnsureOnlineLicenseTokenAsync(cn, identity.DatabaseId, token);
            identity = await ReadAsync();
        }
        if (identity is null || identity.DatabaseId.Length < 16 || identity.Secret.Length < 16)
            throw new InvalidOperationException("本店注册授权资料不完整，请先刷新软件注册状态。");
        return identity;
    }

    /// <summary>
    /// HMAC-SHA256 keyed with the UTF-8 secret, returned as 64 uppercase hex characters. Every
    /// relay request and every relay reply item is signed this way.
    /// </summary>
    private static string RelayHmac(string secret, string canonical)
        => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(canonical)));

    /// <summary>
    /// Unix seconds in invariant culture, paired with a 48-hex-character random nonce, go into each
    /// signed relay request.
    /// </summary>
    private static string Unix() => DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
    private static string Nonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    /// <summary>
    /// The body is parsed as JSON even on an HTTP error, so that the server's message can be shown.
    /// A body that is not JSON gives a generic error. A call fails unless the status is a success
    /// and "success" is true. On success the caller owns the returned document and must dispose it.
    /// </summary>
    private static async Task<JsonDocument> RelayPost(string path, Dictionary<string, string> form, CancellationToken token)
    {
        using var content = new FormUrlEncodedContent(form);
        using var response = await RelayHttp.PostAsync(RelayRoot + path, content, token);
        var json = await response.Content.ReadAsStringAsync(token);
        JsonDocument document;
        try { document = JsonDocument.Parse(json); }
        catch { throw new InvalidOperationException("收据付款服务返回异常。"); }
        if (!response.IsSuccessStatusCode || !document.RootElement.TryGetProperty("success", out var success) || !success.GetBoolean())
        {
            var message = document.RootElement.TryGetProperty("message", out var m) ? m.GetString() : null;
            document.Dispose();
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "收据付款服务暂时不可用。" : message);
        }
        return document;
    }

    /// <summary>
    /// Registers or refreshes the receipt on the relay and returns its public payment link. Amounts
    /// are sent in fen, for example 99.90 as 9990. Status is CANCELLED for VOID, PAID once paid fen
    /// reach total fen, and OPEN otherwise.
    /// </summary>
    private async Task<string> UpsertRelayAsync(ReceiptDocument d, CancellationToken token)
    {
        var identity = await RelayIdentityAsync(token);
        var receiptToken = await EnsurePublicTokenAsync(d.Header.Id, token);
        var total = (int)Math.Round(d.Header.Total * 100, 0, MidpointRounding.AwayFromZero);
        var paid = (int)Math.Round(d.Header.Paid * 100, 0, MidpointRounding.AwayFromZero);
        var status = d.Header.Status == "VOID" ? "CANCELLED" : paid >= total ? "PAID" : "OPEN";
        // The idempotency key depends only on the store and the receipt. It is "JW-", then at most
        // the first 12 characters of DatabaseId, then "-" and the receipt id, for example
        // "JW-<prefix>-57" for receipt 57. Repeated calls therefore target the same relay record.
        var idempotency = "JW-" + identity.DatabaseId[..Math.Min(12, identity.DatabaseId.Length)] + "-" + d.Header.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var timestamp = Unix(); var nonce = Nonce();
        // The canonical text joins the same values as the form with newlines, in a fixed order.
        // The relay must rebuild exactly this order, so adding or reordering a field means
        // changing both sides.
        var canonical = string.Join("\n", identity.DatabaseId, receiptToken, CompanyName, d.Header.No, total.ToString(System.Globalization.CultureInfo.InvariantCulture), paid.ToString(System.Globalization.CultureInfo.InvariantCulture), status, idempotency, timestamp, nonce);
        var form = new Dictionary<string, string>
        {
            ["databaseId"] = identity.DatabaseId, ["receiptToken"] = receiptToken,
            ["storeName"] = CompanyName, ["receiptNo"] = d.Header.No,
            ["totalFen"] = total.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["paidFen"] = paid.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["status"] = status, ["idempotencyKey"] = idempotency,
            ["timestamp"] = timestamp, ["nonce"] = nonce,
            ["signature"] = RelayHmac(identity.Secret, canonical)
        };
        using var doc = await RelayPost("/solnetix-receipt-relay/upsert", form, token);
        // A reply that omits the token value is taken as the local token. A different token, or a
        // link shorter than 20 characters, is rejected. A missing property makes GetProperty
        // throw.
        var resultToken = doc.RootElement.GetProperty("receiptToken").GetString() ?? receiptToken;
        var url = doc.RootElement.GetProperty("publicUrl").GetString() ?? "";
        if (resultToken != receiptToken || url.Length < 20) throw new InvalidOperationException("收据付款服务返回的固定码校验失败。");
        return url;
    }

    /// <summary>
    /// Collects unpaid or partly paid receipts that have a public token, least recently updated
    /// first, and queries them in batches of 100. With none pending it returns before the license
    /// lookup, so an unregistered store does not fail here.
    /// </summary>
    private async Task SyncRelayPaymentsAsync(CancellationToken token)
    {
        var pending = new List<(long ReceiptId, string Token)>();
        await EnsureSchemaAsync(token);
        await using (var cn = await vm.OpenCurrentConnectionAsync(token))
        {
            await using var cmd = new SqlCommand("SELECT ReceiptId,ISNULL(PublicToken,'') FROM JWImporterReceipt WHERE Status IN('UNPAID','PARTIAL') AND ISNULL(PublicToken,'')<>'' ORDER BY UpdatedAt", cn);
            await using var r = await cmd.ExecuteReaderAsync(token);
            while (await r.ReadAsync(token)) pending.Add((Long(r, 0), Text(r, 1)));
        }
        if (pending.Count == 0) return;
        var identity = await RelayIdentityAsync(token);
        foreach (var batch in pending.Chunk(100)) await QueryRelayBatchAsync(identity, batch, token);
    }

    /// <summary>
    /// Sends the comma-joined tokens of one batch, signed together with the store id, timestamp and
    /// nonce. Each returned group is mapped back to its receipt by token. Groups with an unknown
    /// token or without an items array are ignored. A reply without a top-level items array throws.
    /// </summary>
    private async Task QueryRelayBatchAsync(RelayIdentity identity, IReadOnlyList<(long ReceiptId, string Token)> batch, CancellationToken token)
    {
        var tokens = string.Join(",", batch.Select(x => x.Token));
        var timestamp = Unix(); var nonce = Nonce();
        var canonical = string.Join("\n", identity.DatabaseId, tokens, timestamp, nonce);
        var form = new Dictionary<string, string>
        {
            ["databaseId"] = identity.DatabaseId,
            ["receiptTokens"] = tokens,
            ["timestamp"] = timestamp,
            ["nonce"] = nonce,
            ["signature"] = RelayHmac(identity.Secret, canonical)
        };
        using var doc = await RelayPost("/solnetix-receipt-relay/query-batch", form, token);
        if (!doc.RootElement.TryGetProperty("items", out var groups) || groups.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("收据付款批量查询返回异常。");
        var ids = batch.ToDictionary(x => x.Token, x => x.ReceiptId, StringComparer.Ordinal);
        foreach (var group in groups.EnumerateArray())
        {
            var receiptToken = group.TryGetProperty("receiptToken", out var value) ? value.GetString() ?? "" : "";
            if (!ids.TryGetValue(receiptToken, out var receiptId) || !group.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) continue;
            await ApplyRelayItemsAsync(identity, receiptId, receiptToken, items, token);
        }
    }

    /// <summary>
    /// Single-receipt form of the batch query. The empty paymentNo is still signed as an empty line
    /// between the token and the timestamp.
    /// </summary>
    private async Task QueryRelayOneAsync(RelayIdentity identity, long receiptId, string receiptToken, CancellationToken token)
    {
        var timestamp = Unix(); var nonce = Nonce();
        var canonical = string.Join("\n", identity.DatabaseId, receiptToken, "", timestamp, nonce);
        var form = new Dictionary<string, string>
        {
            ["databaseId"] = identity.DatabaseId, ["receiptToken"] = receiptToken, ["paymentNo"] = "",
            ["timestamp"] = timestamp, ["nonce"] = nonce,
            ["signature"] = RelayHmac(identity.Secret, canonical)
        };
        using var doc = await RelayPost("/solnetix-receipt-relay/query", form, token);
        if (doc.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            await ApplyRelayItemsAsync(identity, receiptId, receiptToken, items, token);
    }

    /// <summary>
    /// Each item's ten fields are re-signed locally and compared in constant time. Hex that cannot
    /// be parsed becomes an empty array, which never matches, and that item is skipped. A missing
    /// property or a non-integer amountFen throws.
    /// </summary>
    private async Task ApplyRelayItemsAsync(RelayIdentity identity, long receiptId, string receiptToken, JsonElement items, CancellationToken token)
    {
        foreach (var item in items.EnumerateArray())
        {
            var status = item.GetProperty("status").GetString() ?? "";
            var no = item.GetProperty("paymentNo").GetString() ?? "";
            var merchant = item.GetProperty("merchantId").GetString() ?? "";
            var channel = item.GetProperty("channel").GetString() ?? "";
            // amountFen is an integer in fen; 1250 becomes 12.50 through the division by 100m
            // below.
            var fen = item.GetProperty("amountFen").GetInt32();
            var gateway = item.GetProperty("gatewayOrderNo").GetString() ?? "";
            var channelNo = item.GetProperty("channelTransactionNo").GetString() ?? "";
            var paidAt = item.GetProperty("paidAt").GetString() ?? "";
            var signature = item.GetProperty("signature").GetString() ?? "";
            var canonical = string.Join("\n",
                identity.DatabaseId, receiptToken, no, merchant, channel,
                fen.ToString(System.Globalization.CultureInfo.InvariantCulture), status, gateway, channelNo, paidAt);
            var expected = RelayHmac(identity.Secret, canonical);
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expected), SafeHex(signature))) continue;

            // The first verified PAID item is applied and the remaining items for this receipt are
            // not looked at. Items before it that are not paid are cached as local online rows.
            if (status == "PAID")
            {
                await ApplyRelayPaidAsync(receiptId, no, channel, fen / 100m, gateway, channelNo, paidAt, token);
                return;
            }
            await CacheRelayOrderAsync(receiptId, no, channel, merchant, fen / 100m, status, gateway, token);
        }
    }

    /// <summary>
    /// Copies an open relay order into the online payment table so that the gateway polling in
    /// SyncOnlinePaymentsAsync can also check it. Rows with a short payment number or merchant id,
    /// a non-positive amount, or a status other than PAYING or CLOSED are dropped. A channel of
    /// ALIPAY maps to ZFBZF and any other channel to WXZF.
    /// </summary>
    private async Task CacheRelayOrderAsync(long receiptId, string paymentNo, string channel, string merchant, decimal amount, string status, string gateway, CancellationToken token)
    {
        if (paymentNo.Length < 8 || merchant.Length < 4 || amount <= 0 || status is not ("PAYING" or "CLOSED")) return;
        var way = channel == "ALIPAY" ? "ZFBZF" : "WXZF";
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        // An existing PaymentNo is left untouched. The empty PayUrl and an ExpiresAt of now keep
        // the reuse lookup in ReuseOrCreateLeshuaAsync from handing these rows out.
        await using var cmd = new SqlCommand("IF NOT EXISTS(SELECT 1 FROM JWImporterReceiptOnlinePayment WHERE PaymentNo=@n) INSERT JWImporterReceiptOnlinePayment(ReceiptId,PaymentNo,PayWay,MerchantId,Amount,GatewayOrderNo,PayUrl,Status,ExpiresAt) VALUES(@r,@n,@w,@m,@a,@g,N'',@s,GETDATE())", cn);
        cmd.Parameters.AddWithValue("@r", receiptId); cmd.Parameters.AddWithValue("@n", paymentNo); cmd.Parameters.AddWithValue("@w", way);
        cmd.Parameters.AddWithValue("@m", merchant); cmd.Parameters.AddWithValue("@a", amount); cmd.Parameters.AddWithValue("@g", gateway); cmd.Parameters.AddWithValue("@s", status);
        await cmd.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Turns bad hex into an empty array instead of an exception, so a malformed signature just
    /// fails the comparison.
    /// </summary>
    private static byte[] SafeHex(string value)
    {
        try { return Convert.FromHexString(value); } catch { return []; }
    }

    /// <summary>
    /// Records a relay-confirmed payment while the receipt row is locked. A void or already settled
    /// receipt, or a payment whose number is already stored as a ReferenceNo, commits with no
    /// change. This makes repeated polling of the same item harmless.
    /// </summary>
    private async Task ApplyRelayPaidAsync(long receiptId, string paymentNo, string channel, decimal amount, string gateway, string channelNo, string paidAt, CancellationToken token)
    {
        if (paymentNo.Length < 8 || amount <= 0) return;
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var tx = await cn.BeginTransactionAsync(IsolationLevel.Serializable, token);
        try
        {
            await using var q = new SqlCommand("SELECT TotalAmount,PaidAmount,Status FROM JWImporterReceipt WITH(UPDLOCK,HOLDLOCK) WHERE ReceiptId=@r", cn, tx);
            q.Parameters.AddWithValue("@r", receiptId);
            await using var r = await q.ExecuteReaderAsync(token);
            if (!await r.ReadAsync(token)) return;
            var total = Money(r,0); var paid = Money(r,1); var status = Text(r,2);
            await r.CloseAsync();
            if (status == "VOID" || paid >= total) { await tx.CommitAsync(token); return; }
            await using var dup = new SqlCommand("SELECT COUNT(1) FROM JWImporterReceiptPayment WITH(UPDLOCK,HOLDLOCK) WHERE ReceiptId=@r AND ReferenceNo=@n", cn, tx);
            dup.Parameters.AddWithValue("@r", receiptId); dup.Parameters.AddWithValue("@n", paymentNo);
            if (Convert.ToInt32(await dup.ExecuteScalarAsync(token)) > 0) { await tx.CommitAsync(token); return; }
            // Unlike ApplyOnlineAsync, a relay amount larger than the balance is not capped. For
            // example, total 100, paid 90 and relay amount 20 gives an effective 10, which differs
            // from 20, so the transaction rolls back and nothing is recorded.
            var effective = Math.Min(amount, total - paid);
            if (effective != amount) { await tx.RollbackAsync(token); return; }
            await using var add = new SqlCommand("INSERT JWImporterReceiptPayment(ReceiptId,PaidAt,Amount,PayMethod,ReferenceNo,OperatorNo,OperatorName,Remark) VALUES(@r,@at,@a,@way,@ref,@op,@name,@remark);UPDATE JWImporterReceipt SET PaidAmount=PaidAmount+@a,Status=CASE WHEN PaidAmount+@a>=TotalAmount THEN 'PAID' ELSE 'PARTIAL' END,UpdatedAt=GETDATE() WHERE ReceiptId=@r", cn, tx);
            add.Parameters.AddWithValue("@r", receiptId);
            // paidAt is parsed with the current culture. If it cannot be parsed, the local time
            // now is stored.
            add.Parameters.AddWithValue("@at", DateTime.TryParse(paidAt, out var parsed) ? parsed : DateTime.Now);
            add.Parameters.AddWithValue("@a", effective);
            add.Parameters.AddWithValue("@way", channel == "ALIPAY" ? "支付宝扫码支付" : "微信扫码支付");
            add.Parameters.AddWithValue("@ref", paymentNo);
            add.Parameters.AddWithValue("@op", vm.EmployeeNumber);
            add.Parameters.AddWithValue("@name", vm.EmployeeName);
            add.Parameters.AddWithValue("@remark", "服务端验签确认；平台单号=" + gateway + "；渠道单号=" + channelNo);
            await add.ExecuteNonQueryAsync(token);
            await tx.CommitAsync(token);
        }
        catch { await tx.RollbackAsync(token); throw; }
    }

    /// <summary>
    /// Reader helpers that map DBNull to "", 0, 0 or DateTime.MinValue. Text also trims, which
    /// drops the padding from char columns.
    /// </summary>
    private static string Text(System.Data.Common.DbDataReader r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i))?.Trim() ?? "";
    private static long Long(System.Data.Common.DbDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt64(r.GetValue(i));
    private static decimal Money(System.Data.Common.DbDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToDecimal(r.GetValue(i));
    private static DateTime Time(System.Data.Common.DbDataReader r, int i) => r.IsDBNull(i) ? DateTime.MinValue : Convert.ToDateTime(r.GetValue(i));

    /// <summary>
    /// Creates or upgrades the receipt schema in an order that respects dependencies: tables, added
    /// columns, indexes, seed rows and then the version row. Each statement checks for existence
    /// first, so running it again changes nothing. The static SchemaGate lets one caller at a time
    /// in the process run it. It looks objects up through sysobjects, syscolumns and sysindexes,
    /// and every call sends all the statements again.
    /// </summary>
    public async Task EnsureSchemaAsync(CancellationToken token = default)
    {
        await SchemaGate.WaitAsync(token);
        try
        {
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        string[] statements =
        [
            "IF NOT EXISTS(SELECT 1 FROM sysobjects WHERE xtype='U' AND name='JWImporterReceiptSchema') CREATE TABLE JWImporterReceiptSchema(VersionNo int NOT NULL,AppliedAt datetime NOT NULL DEFAULT GETDATE(),CONSTRAINT PK_JWImporterReceiptSchema PRIMARY KEY(VersionNo))",
            """
            IF NOT EXISTS(SELECT 1 FROM sysobjects WHERE xtype='U' AND name='JWImporterReceipt')
            CREATE TABLE JWImporterReceipt(
              ReceiptId bigint IDENTITY(1,1) NOT NULL,
              ReceiptNo varchar(40) NOT NULL,
              ReceiptDate datetime NOT NULL,
              TitleSource varchar(20) NOT NULL,
              TitleCode varchar(40) NULL,
              TitleName nvarchar(160) NOT NULL,
              TotalAmount decimal(18,2) NOT NULL,
              PaidAmount decimal(18,2) NOT NULL DEFAULT 0,
              WriteOffAmount decimal(18,2) NOT NULL DEFAULT 0,
              Status varchar(20) NOT NULL,
              VoidReason nvarchar(300) NULL,
              Remark nvarchar(500) NULL,
              CreatedBy varchar(30) NOT NULL,
              CreatedByName nvarchar(80) NULL,
              CreatedAt datetime NOT NULL DEFAULT GETDATE(),
              UpdatedAt datetime NOT NULL DEFAULT GETDATE(),
              CONSTRAINT PK_JWImporterReceipt PRIMARY KEY(ReceiptId)
            )
            """,
            """
            IF NOT EXISTS(SELECT 1 FROM sysobjects WHERE xtype='U' AND name='JWImporterReceiptLine')
            CREATE TABLE JWImporterReceiptLine(
              LineId bigint IDENTITY(1,1) NOT NULL,
              ReceiptId bigint NOT NULL,
              [LineNo] int NOT NULL,
              ItemName nvarchar(200) NOT NULL,
              Specification nvarchar(200) NULL,
              Unit nvarchar(30) NULL,
              Quantity decimal(18,4) NOT NULL,
              UnitPrice decimal(18,4) NOT NULL,
              LineAmount decimal(18,2) NOT NULL,
              CONSTRAINT PK_JWImporterReceiptLine PRIMARY KEY(LineId),
              CONSTRAINT FK_JWImporterReceiptLine_Header FOREIGN KEY(ReceiptId) REFERENCES JWImporterReceipt(ReceiptId)
            )
            """,
            """
            IF NOT EXISTS(SELECT 1 FROM sysobjects WHERE xtype='U' AND name='JWImporterReceiptPayment')
            CREATE TABLE JWImporterReceiptPayment(
              PaymentId bigint IDENTITY(1,1) NOT NULL,
              ReceiptId bigint NOT NULL,
              PaidAt datetime NOT NULL,
              Amount decimal(18,2) NOT NULL,
              PayMethod nvarchar(30) NOT NULL,
              ReferenceNo nvarchar(100) NULL,
              OperatorNo varchar(30) NOT NULL,
              OperatorName nvarchar(80) NULL,
              Remark nvarchar(300) NULL,
              CreatedAt datetime NOT NULL DEFAULT GETDATE(),
              CONSTRAINT PK_JWImporterReceiptPayment PRIMARY KEY(PaymentId),
              CONSTRAINT FK_JWImporterReceiptPayment_Header FOREIGN KEY(ReceiptId) REFERENCES JWImporterReceipt(ReceiptId)
            )
            """,
            "IF NOT EXISTS(SELECT 1 FROM sysobjects WHERE xtype='U' AND name='JWImporterReceiptItem') CREATE TABLE JWImporterReceiptItem(ItemId bigint IDENTITY(1,1) NOT NULL,ItemName nvarchar(200) NOT NULL,Specification nvarchar(200) NULL,Unit nvarchar(30) NULL,LastPrice decimal(18,4) NOT NULL,UseCount int NOT NULL,UpdatedAt datetime NOT NULL DEFAULT GETDATE(),CONSTRAINT PK_JWImporterReceiptItem PRIMARY KEY(ItemId))",
            "IF NOT EXISTS(SELECT 1 FROM sysobjects WHERE xtype='U' AND name='JWImporterReceiptTitle') CREATE TABLE JWImporterReceiptTitle(TitleId bigint IDENTITY(1,1) NOT NULL,TitleName nvarchar(160) NOT NULL,UseCount int NOT NULL,UpdatedAt datetime NOT NULL DEFAULT GETDATE(),CONSTRAINT PK_JWImporterReceiptTitle PRIMARY KEY(TitleId))",
            "IF NOT EXISTS(SELECT 1 FROM sysobjects WHERE xtype='U' AND name='JWImporterReceiptPayConfig') CREATE TABLE JWImporterReceiptPayConfig(MethodCode varchar(20) NOT NULL,DisplayName nvarchar(30) NOT NULL,Enabled bit NOT NULL,PayeeName nvarchar(100) NULL,AccountText nvarchar(200) NULL,QrImage image NULL,UpdatedAt datetime NOT NULL DEFAULT GETDATE(),CONSTRAINT PK_JWImporterReceiptPayConfig PRIMARY KEY(MethodCode))",
            "IF NOT EXISTS(SELECT 1 FROM syscolumns WHERE id=OBJECT_ID('JWImporterReceiptPayConfig') AND name='MerchantId') ALTER TABLE JWImporterReceiptPayConfig ADD MerchantId varchar(64) NULL",
            "IF NOT EXISTS(SELECT 1 FROM syscolumns WHERE id=OBJECT_ID('JWImporterReceiptPayConfig') AND name='TradeKeyProtected') ALTER TABLE JWImporterReceiptPayConfig ADD TradeKeyProtected image NULL",
            "IF NOT EXISTS(SELECT 1 FROM syscolumns WHERE id=OBJECT_ID('JWImporterReceipt') AND name='PublicToken') ALTER TABLE JWImporterReceipt ADD PublicToken varchar(64) NULL",
            "IF NOT EXISTS(SELECT 1 FROM sysobjects WHERE xtype='U' AND name='JWImporterReceiptOnlinePayment') CREATE TABLE JWImporterReceiptOnlinePayment(OnlinePaymentId bigint IDENTITY(1,1) NOT NULL,ReceiptId bigint NOT NULL,PaymentNo varchar(50) NOT NULL,PayWay varchar(16) NOT NULL,MerchantId varchar(64) NOT NULL,Amount decimal(18,2) NOT NULL,GatewayOrderNo varchar(64) NULL,ChannelOrderNo varchar(128) NULL,PayUrl nvarchar(1000) NOT NULL,Status varchar(20) NOT NULL,ExpiresAt datetime NOT NULL,LastCheckedAt datetime NULL,CreatedAt datetime NOT NULL DEFAULT GETDATE(),UpdatedAt datetime NOT NULL DEFAULT GETDATE(),CONSTRAINT PK_JWImporterReceiptOnlinePayment PRIMARY KEY(OnlinePaymentId),CONSTRAINT FK_JWImporterReceiptOnlinePayment_Receipt FOREIGN KEY(ReceiptId) REFERENCES JWImporterReceipt(ReceiptId))",
            "IF NOT EXISTS(SELECT 1 FROM sysobjects WHERE xtype='U' AND name='JWImporterReceiptSequence') CREATE TABLE JWImporterReceiptSequence(SequenceKey varchar(20) NOT NULL,CurrentValue int NOT NULL,UpdatedAt datetime NOT NULL DEFAULT GETDATE(),CONSTRAINT PK_JWImporterReceiptSequence PRIMARY KEY(SequenceKey))",
            "IF NOT EXISTS(SELECT 1 FROM sysobjects WHERE xtype='U' AND name='JWImporterReceiptAudit') CREATE TABLE JWImporterReceiptAudit(AuditId bigint IDENTITY(1,1) NOT NULL,ReceiptId bigint NULL,ActionName varchar(30) NOT NULL,OperatorNo varchar(30) NOT NULL,OperatorName nvarchar(80) NULL,Detail nvarchar(500) NULL,CreatedAt datetime NOT NULL DEFAULT GETDATE(),CONSTRAINT PK_JWImporterReceiptAudit PRIMARY KEY(AuditId))",
            "IF NOT EXISTS(SELECT 1 FROM sysindexes WHERE name='UX_JWImporterReceipt_No') CREATE UNIQUE INDEX UX_JWImporterReceipt_No ON JWImporterReceipt(ReceiptNo)",
            "IF NOT EXISTS(SELECT 1 FROM sysindexes WHERE name='IX_JWImporterReceipt_Date') CREATE INDEX IX_JWImporterReceipt_Date ON JWImporterReceipt(ReceiptDate)",
            "IF NOT EXISTS(SELECT 1 FROM sysindexes WHERE name='IX_JWImporterReceiptLine_Receipt') CREATE INDEX IX_JWImporterReceiptLine_Receipt ON JWImporterReceiptLine(ReceiptId,[LineNo])",
            "IF NOT EXISTS(SELECT 1 FROM sysindexes WHERE name='IX_JWImporterReceiptPayment_Receipt') CREATE INDEX IX_JWImporterReceiptPayment_Receipt ON JWImporterReceiptPayment(ReceiptId,PaidAt)",
            "IF NOT EXISTS(SELECT 1 FROM sysindexes WHERE name='UX_JWImporterReceiptOnlinePayment_No') CREATE UNIQUE INDEX UX_JWImporterReceiptOnlinePayment_No ON JWImporterReceiptOnlinePayment(PaymentNo)",
            "IF NOT EXISTS(SELECT 1 FROM sysindexes WHERE name='IX_JWImporterReceiptTitle_Name') CREATE INDEX IX_JWImporterReceiptTitle_Name ON JWImporterReceiptTitle(TitleName)",
            // 唯一索引只容一个 NULL：SQL Server 2008 起改为筛选索引，2000/2005 不支持筛选索引，只去掉旧索引
            "IF LEFT(CONVERT(varchar(32),SERVERPROPERTY('ProductVersion')),2) IN('8.','9.') BEGIN IF EXISTS(SELECT 1 FROM sysindexes WHERE name='UX_JWImporterReceipt_PublicToken') DROP INDEX JWImporterReceipt.UX_JWImporterReceipt_PublicToken END ELSE EXEC('IF EXISTS(SELECT 1 FROM sys.indexes WHERE name=''UX_JWImporterReceipt_PublicToken'' AND object_id=OBJECT_ID(''JWImporterReceipt'') AND has_filter=0) DROP INDEX UX_JWImporterReceipt_PublicToken ON JWImporterReceipt; IF NOT EXISTS(SELECT 1 FROM sysindexes WHERE name=''UX_JWImporterReceipt_PublicToken'') CREATE UNIQUE INDEX UX_JWImporterReceipt_PublicToken ON JWImporterReceipt(PublicToken) WHERE PublicToken IS NOT NULL')",
            "IF NOT EXISTS(SELECT 1 FROM JWImporterReceiptPayConfig WHERE MethodCode='WECHAT') INSERT JWImporterReceiptPayConfig(MethodCode,DisplayName,Enabled) VALUES('WECHAT',N'微信支付',0)",
            "IF NOT EXISTS(SELECT 1 FROM JWImporterReceiptPayConfig WHERE MethodCode='ALIPAY') INSERT JWImporterReceiptPayConfig(MethodCode,DisplayName,Enabled) VALUES('ALIPAY',N'支付宝',0)",
            "IF NOT EXISTS(SELECT 1 FROM JWImporterReceiptPayConfig WHERE MethodCode='LESHUA') INSERT JWImporterReceiptPayConfig(MethodCode,DisplayName,Enabled) VALUES('LESHUA',N'乐刷聚合支付',0)",
            "IF NOT EXISTS(SELECT 1 FROM JWImporterReceiptPayConfig WHERE MethodCode='BANK') INSERT JWImporterReceiptPayConfig(MethodCode,DisplayName,Enabled) VALUES('BANK',N'银行转账',0)",
            "IF NOT EXISTS(SELECT 1 FROM JWImporterReceiptSchema WHERE VersionNo=1) INSERT JWImporterReceiptSchema(VersionNo) VALUES(1)"
        ];
        // Each statement is sent on its own with a 30-second timeout. A failure stops the rest,
        // and statements that already ran stay applied.
        foreach (var sql in statements)
        {
            await using var cmd = new SqlCommand(sql, cn) { CommandTimeout = 30 };
            await cmd.ExecuteNonQueryAsync(token);
        }
        }
        finally { SchemaGate.Release(); }
    }

    /// <summary>
    /// With an empty query, returns receipts still open plus any dated within the last three days.
    /// Otherwise it matches the text anywhere in the receipt number or title. At most 500 rows come
    /// back, newest date first, then highest id first.
    /// </summary>
    public async Task<IReadOnlyList<ReceiptRow>> ListAsync(string query = "", CancellationToken token = default)
    {
        await EnsureSchemaAsync(token);
        var rows = new List<ReceiptRow>();
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand("SELECT TOP 500 ReceiptId,ReceiptNo,ReceiptDate,TitleName,TotalAmount,PaidAmount,Status,ISNULL(CreatedByName,CreatedBy),ISNULL(Remark,'') FROM JWImporterReceipt WHERE ((@q<>'' AND (ReceiptNo LIKE @like OR TitleName LIKE @like)) OR (@q='' AND (Status IN ('UNPAID','PARTIAL') OR ReceiptDate>=DATEADD(day,-3,GETDATE())))) ORDER BY ReceiptDate DESC,ReceiptId DESC", cn);
        cmd.Parameters.AddWithValue("@q", query.Trim()); cmd.Parameters.AddWithValue("@like", "%" + query.Trim() + "%");
        await using var r = await cmd.ExecuteReaderAsync(token);
        while (await r.ReadAsync(token)) rows.Add(new ReceiptRow(Long(r,0), Text(r,1), Time(r,2), Text(r,3), Money(r,4), Money(r,5), Text(r,6), Text(r,7), Text(r,8)));
        return rows;
    }


    /// <summary>
    /// Builds the title list from saved manual titles, most used first, followed by rows from
    /// jbrtab when that table has the needed columns. A jbrtab name that repeats a saved title,
    /// ignoring case, is dropped. Everything passes through ReceiptSearch.Match, and the result is
    /// cut to 100 entries, so saved titles come first.
    /// </summary>
    public async Task<IReadOnlyList<ReceiptSupplier>> SuppliersAsync(string query = "", CancellationToken token = default)
    {
        await EnsureSchemaAsync(token);
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        var list = new List<ReceiptSupplier>();

        var q = query.Trim();
        await using (var saved = new SqlCommand("SELECT TOP 500 CONVERT(varchar(40),TitleId),TitleName FROM JWImporterReceiptTitle WITH(NOLOCK) ORDER BY UseCount DESC,UpdatedAt DESC", cn))
        await using (var r = await saved.ExecuteReaderAsync(token))
            while (await r.ReadAsync(token))
            {
                var item = new ReceiptSupplier(Text(r, 0), Text(r, 1), "MANUAL");
                if (ReceiptSearch.Match(q, item.Code, item.Name)) list.Add(item);
            }

        if (await HasColumns(cn, "jbrtab", token, "bx#", "mc"))
        {
            // Only codes from 1 to 9999 with a non-blank name that does not start with '*' are
            // read, up to 2000 of them.
            await using var legacy = new SqlCommand("SELECT TOP 2000 CAST([bx#] AS varchar(20)),RTRIM(mc) FROM jbrtab WITH(NOLOCK) WHERE [bx#]>0 AND [bx#]<10000 AND mc IS NOT NULL AND RTRIM(mc)<>'' AND mc NOT LIKE '*%' ORDER BY [bx#]", cn);
            await using var r = await legacy.ExecuteReaderAsync(token);
            while (await r.ReadAsync(token))
            {
                var item = new ReceiptSupplier(Text(r, 0), Text(r, 1), "jbrtab");
                if (ReceiptSearch.Match(q, item.Code, item.Name) && !list.Any(x => string.Equals(x.Name, item.Name, StringComparison.OrdinalIgnoreCase)))
                    list.Add(item);
            }
        }

        return list.Take(100).ToList();
    }

    /// <summary>
    /// Returns true only when the user table has every named column. It stops at the first one that
    /// is missing.
    /// </summary>
    private static async Task<bool> HasColumns(SqlConnection cn, string table, CancellationToken token, params string[] columns)
    {
        foreach (var column in columns)
        {
            await using var cmd = new SqlCommand("SELECT COUNT(1) FROM sysobjects o JOIN syscolumns c ON c.id=o.id WHERE o.xtype='U' AND o.name=@t AND c.name=@c", cn);
            cmd.Parameters.AddWithValue("@t", table); cmd.Parameters.AddWithValue("@c", column);
            if (Convert.ToInt32(await cmd.ExecuteScalarAsync(token) ?? 0) == 0) return false;
        }
        return true;
    }

    /// <summary>
    /// Reads up to 2000 catalogued items by use count, filters them with ReceiptSearch.Match, and
    /// returns at most 200.
    /// </summary>
    public async Task<IReadOnlyList<ReceiptItemHistory>> ItemHistoryAsync(string query = "", CancellationToken token = default)
    {
        await EnsureSchemaAsync(token);
        var list = new List<ReceiptItemHistory>();
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand("SELECT TOP 2000 ItemName,ISNULL(Specification,''),ISNULL(Unit,''),LastPrice,UseCount FROM JWImporterReceiptItem WITH(NOLOCK) ORDER BY UseCount DESC,UpdatedAt DESC", cn);
        await using var r = await cmd.ExecuteReaderAsync(token);
        while (await r.ReadAsync(token))
        {
            var item = new ReceiptItemHistory(Text(r, 0), Text(r, 1), Text(r, 2), Money(r, 3), Convert.ToInt32(r.GetValue(4)));
            if (ReceiptSearch.Match(query, item.Name, item.Specification, item.Unit)) list.Add(item);
        }
        return list.Take(200).ToList();
    }

    /// <summary>
    /// Returns the pay-config rows with BANK, WECHAT and ALIPAY first and every other code after
    /// them. A null QrImage means no image is stored.
    /// </summary>
    public async Task<IReadOnlyList<ReceiptPayConfig>> PayConfigsAsync(CancellationToken token = default)
    {
        await EnsureSchemaAsync(token);
        var list = new List<ReceiptPayConfig>();
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand("SELECT MethodCode,DisplayName,Enabled,ISNULL(PayeeName,''),ISNULL(AccountText,''),QrImage FROM JWImporterReceiptPayConfig ORDER BY CASE MethodCode WHEN 'BANK' THEN 1 WHEN 'WECHAT' THEN 2 WHEN 'ALIPAY' THEN 3 ELSE 4 END", cn);
        await using var r = await cmd.ExecuteReaderAsync(token);
        while (await r.ReadAsync(token))
            list.Add(new ReceiptPayConfig(Text(r, 0), Text(r, 1), Convert.ToBoolean(r.GetValue(2)), Text(r, 3), Text(r, 4), r.IsDBNull(5) ? null : (byte[])r.GetValue(5)));
        return list;
    }

    /// <summary>
    /// Saves every entry in one transaction, so an image over 5 MB rolls back the entries that were
    /// already written. A null QrImage keeps the stored image, and a code with no matching row
    /// updates nothing.
    /// </summary>
    public async Task SavePayConfigsAsync(IReadOnlyList<ReceiptPayConfig> configs, CancellationToken token = default)
    {
        await EnsureSchemaAsync(token);
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var tx = await cn.BeginTransactionAsync(token);
        try
        {
            foreach (var config in configs)
            {
                if (config.QrImage?.Length > 5 * 1024 * 1024)
                    throw new InvalidOperationException(config.DisplayName + "二维码图片不能超过5MB。");
                var sql = config.QrImage is null
                    ? "UPDATE JWImporterReceiptPayConfig SET DisplayName=@display,Enabled=@enabled,PayeeName=@payee,AccountText=@account,UpdatedAt=GETDATE() WHERE MethodCode=@code"
                    : "UPDATE JWImporterReceiptPayConfig SET DisplayName=@display,Enabled=@enabled,PayeeName=@payee,AccountText=@account,QrImage=@image,UpdatedAt=GETDATE() WHERE MethodCode=@code";
                await using var cmd = new SqlCommand(sql, cn, tx);
                cmd.Parameters.AddWithValue("@display", config.DisplayName);
                cmd.Parameters.AddWithValue("@enabled", config.Enabled);
                cmd.Parameters.AddWithValue("@payee", config.PayeeName.Trim());
                cmd.Parameters.AddWithValue("@account", config.AccountText.Trim());
                if (config.QrImage is not null) cmd.Parameters.AddWithValue("@image", config.QrImage);
                cmd.Parameters.AddWithValue("@code", config.MethodCode);
                await cmd.ExecuteNonQueryAsync(token);
            }
            await tx.CommitAsync(token);
        }
        catch { await tx.RollbackAsync(token); throw; }
    }

    /// <summary>
    /// Validates the lines and numbers them 1 to n. Each line amount is quantity times price
    /// rounded to 2 places with Math.Round's default to-even rule; 3 × 0.125 = 0.375 becomes 0.38.
    /// Prices of zero are allowed, but the total must be above zero.
    /// </summary>
    public async Task<long> SaveAsync(string titleSource, string titleCode, string titleName, DateTime date, IReadOnlyList<ReceiptLineRow> lines, string remark, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(titleName)) throw new InvalidOperationException("请输入收据抬头。");
        if (lines.Count is < 1 or > 8) throw new InvalidOperationException("收据明细必须为1到8行。");
        var normalized = lines.Select((x, i) => x with { LineNo = i + 1, Amount = Math.Round(x.Quantity * x.Price, 2) }).ToList();
        if (normalized.Any(x => string.IsNullOrWhiteSpace(x.Name) || x.Quantity <= 0 || x.Price < 0)) throw new InvalidOperationException("请检查项目名称、数量和单价。");
        var total = normalized.Sum(x => x.Amount);
        if (total <= 0) throw new InvalidOperationException("收据金额必须大于0。");
        await EnsureSchemaAsync(token);
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var tx = await cn.BeginTransactionAsync(IsolationLevel.Serializable, token);
        try
        {
            // The yearly counter is created if it is missing and incremented under lock in the
            // same serializable transaction, so concurrent saves get distinct numbers. For
            // example, counter value 42 gives "SJ" + year + "000042". The unique index on
            // ReceiptNo backs this up.
            var year = date.Year;
            var seedKey = "R" + year;
            await using var seed = new SqlCommand("IF NOT EXISTS(SELECT 1 FROM JWImporterReceiptSequence WITH(UPDLOCK,HOLDLOCK) WHERE SequenceKey=@k) INSERT JWImporterReceiptSequence(SequenceKey,CurrentValue) VALUES(@k,0);UPDATE JWImporterReceiptSequence SET CurrentValue=CurrentValue+1,UpdatedAt=GETDATE() WHERE SequenceKey=@k;SELECT CurrentValue FROM JWImporterReceiptSequence WHERE SequenceKey=@k", cn, tx);
            seed.Parameters.AddWithValue("@k", seedKey);
            var n = Convert.ToInt32(await seed.ExecuteScalarAsync(token));
            var no = $"SJ{year}{n:000000}";
            await using var add = new SqlCommand("INSERT JWImporterReceipt(ReceiptNo,ReceiptDate,TitleSource,TitleCode,TitleName,TotalAmount,PaidAmount,Status,Remark,CreatedBy,CreatedByName) VALUES(@no,@date,@source,@code,@name,@total,0,'UNPAID',@remark,@operator,@operatorName);SELECT CONVERT(bigint,SCOPE_IDENTITY())", cn, tx);
            add.Parameters.AddWithValue("@no", no); add.Parameters.AddWithValue("@date", date); add.Parameters.AddWithValue("@source", titleSource);
            add.Parameters.AddWithValue("@code", string.IsNullOrWhiteSpace(titleCode) ? DBNull.Value : titleCode);
            add.Parameters.AddWithValue("@name", titleName.Trim()); add.Parameters.AddWithValue("@total", total);
            add.Parameters.AddWithValue("@remark", remark.Trim()); add.Parameters.AddWithValue("@operator", vm.EmployeeNumber); add.Parameters.AddWithValue("@operatorName", vm.EmployeeName);
            var id = Convert.ToInt64(await add.ExecuteScalarAsync(token));
            // Keeps a usage count per title text so that SuppliersAsync can list frequent titles
            // first.
            await using var title = new SqlCommand("IF EXISTS(SELECT 1 FROM JWImporterReceiptTitle WITH(UPDLOCK,HOLDLOCK) WHERE TitleName=@name) UPDATE JWImporterReceiptTitle SET UseCount=UseCount+1,UpdatedAt=GETDATE() WHERE TitleName=@name ELSE INSERT JWImporterReceiptTitle(TitleName,UseCount) VALUES(@name,1)", cn, tx);
            title.Parameters.AddWithValue("@name", titleName.Trim()); await title.ExecuteNonQueryAsync(token);
            foreach (var x in normalized)
            {
                await using var line = new SqlCommand("INSERT JWImporterReceiptLine(ReceiptId,[LineNo],ItemName,Specification,Unit,Quantity,UnitPrice,LineAmount) VALUES(@id,@line,@name,@spec,@unit,@qty,@price,@amount)", cn, tx);
                line.Parameters.AddWithValue("@id", id); line.Parameters.AddWithValue("@line", x.LineNo); line.Parameters.AddWithValue("@name", x.Name.Trim());
                line.Parameters.AddWithValue("@spec", x.Specification.Trim()); line.Parameters.AddWithValue("@unit", x.Unit.Trim());
                line.Parameters.AddWithValue("@qty", x.Quantity); line.Parameters.AddWithValue("@price", x.Price); line.Parameters.AddWithValue("@amount", x.Amount);
                await line.ExecuteNonQueryAsync(token);
                // The item catalogue is keyed by name plus specification, with a null
                // specification treated as empty. An existing entry takes the latest unit and
                // price and has its use count raised.
                await using var item = new SqlCommand("IF EXISTS(SELECT 1 FROM JWImporterReceiptItem WHERE ItemName=@name AND ISNULL(Specification,'')=@spec) UPDATE JWImporterReceiptItem SET Unit=@unit,LastPrice=@price,UseCount=UseCount+1,UpdatedAt=GETDATE() WHERE ItemName=@name AND ISNULL(Specification,'')=@spec ELSE INSERT JWImporterReceiptItem(ItemName,Specification,Unit,LastPrice,UseCount) VALUES(@name,@spec,@unit,@price,1)", cn, tx);
                item.Parameters.AddWithValue("@name", x.Name.Trim()); item.Parameters.AddWithValue("@spec", x.Specification.Trim());
                item.Parameters.AddWithValue("@unit", x.Unit.Trim()); item.Parameters.AddWithValue("@price", x.Price); await item.ExecuteNonQueryAsync(token);
            }
            // The audit row is written in the same transaction, so it is committed or rolled back
            // together with the receipt.
            await Audit(cn, tx, id, "CREATE", $"收据={no}；金额={total:0.00}", token);
            await tx.CommitAsync(token); return id;
        }
        catch { await tx.RollbackAsync(token); throw; }
    }

    /// <summary>
    /// Loads the header, lines and payments on one connection. The header reader is closed before
    /// the next command runs, since the connection has one reader open at a time. This method does
    /// not run EnsureSchemaAsync.
    /// </summary>
    public async Task<ReceiptDocument> GetAsync(long id, CancellationToken token = default)
    {
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var cmd = new SqlCommand("SELECT ReceiptId,ReceiptNo,ReceiptDate,TitleName,TotalAmount,PaidAmount,Status,ISNULL(CreatedByName,CreatedBy),ISNULL(Remark,'') FROM JWImporterReceipt WHERE ReceiptId=@id", cn);
        cmd.Parameters.AddWithValue("@id", id); await using var r = await cmd.ExecuteReaderAsync(token);
        ReceiptRow? h = null;
        if (await r.ReadAsync(token)) h = new ReceiptRow(Long(r,0), Text(r,1), Time(r,2), Text(r,3), Money(r,4), Money(r,5), Text(r,6), Text(r,7), Text(r,8));
        await r.CloseAsync();
        if (h is null) throw new InvalidOperationException("收据不存在。");
        var lines = new List<ReceiptLineRow>();
        await using (var l = new SqlCommand("SELECT [LineNo],ItemName,ISNULL(Specification,''),ISNULL(Unit,''),Quantity,UnitPrice,LineAmount FROM JWImporterReceiptLine WHERE ReceiptId=@id ORDER BY [LineNo]", cn))
        { l.Parameters.AddWithValue("@id", id); await using var x = await l.ExecuteReaderAsync(token); while (await x.ReadAsync(token)) lines.Add(new ReceiptLineRow(Convert.ToInt32(x.GetValue(0)),Text(x,1),Text(x,2),Text(x,3),Money(x,4),Money(x,5),Money(x,6))); }
        var payments = new List<ReceiptPaymentRow>();
        await using (var p = new SqlCommand("SELECT PaymentId,PaidAt,Amount,PayMethod,ISNULL(ReferenceNo,''),ISNULL(OperatorName,OperatorNo),ISNULL(Remark,'') FROM JWImporterReceiptPayment WHERE ReceiptId=@id ORDER BY PaidAt,PaymentId", cn))
        { p.Parameters.AddWithValue("@id", id); await using var x = await p.ExecuteReaderAsync(token); while (await x.ReadAsync(token)) payments.Add(new ReceiptPaymentRow(Long(x,0),Time(x,1),Money(x,2),Text(x,3),Text(x,4),Text(x,5),Text(x,6))); }
        return new ReceiptDocument(h, lines, payments);
    }

    /// <summary>
    /// Adds a manual payment while the receipt row is locked. Overpaying is refused. With
    /// closeShort, the rest of the balance is written off and the receipt becomes PAID; for
    /// example, total 100, paid 40 and amount 50 gives a write-off of 10. Without closeShort it
    /// stays PARTIAL until payments reach the total exactly.
    /// </summary>
    public async Task AddPaymentAsync(long id, decimal amount, string method, string reference, string remark, bool closeShort, CancellationToken token = default)
    {
        if (amount <= 0) throw new InvalidOperationException("收款金额必须大于0。");
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var tx = await cn.BeginTransactionAsync(IsolationLevel.Serializable, token);
        try
        {
            await using var q = new SqlCommand("SELECT TotalAmount,PaidAmount,Status FROM JWImporterReceipt WITH(UPDLOCK,HOLDLOCK) WHERE ReceiptId=@id", cn, tx);
            q.Parameters.AddWithValue("@id", id); await using var r = await q.ExecuteReaderAsync(token);
            if (!await r.ReadAsync(token)) throw new InvalidOperationException("收据不存在。");
            var total = Money(r,0); var paid = Money(r,1); var status = Text(r,2);
            await r.CloseAsync();
            if (status == "VOID") throw new InvalidOperationException("作废收据不能收款。");
            var next = paid + amount;
            if (next > total) throw new InvalidOperationException("本次收款超过剩余金额。");
            var writeOff = closeShort ? total - next : 0m;
            var newStatus = closeShort || next == total ? "PAID" : "PARTIAL";
            await using var add = new SqlCommand("INSERT JWImporterReceiptPayment(ReceiptId,PaidAt,Amount,PayMethod,ReferenceNo,OperatorNo,OperatorName,Remark) VALUES(@id,GETDATE(),@amount,@method,@ref,@operator,@name,@remark);UPDATE JWImporterReceipt SET PaidAmount=@paid,WriteOffAmount=@writeoff,Status=@status,UpdatedAt=GETDATE() WHERE ReceiptId=@id", cn, tx);
            add.Parameters.AddWithValue("@id", id); add.Parameters.AddWithValue("@amount", amount); add.Parameters.AddWithValue("@method", method); add.Parameters.AddWithValue("@ref", reference.Trim()); add.Parameters.AddWithValue("@operator", vm.EmployeeNumber); add.Parameters.AddWithValue("@name", vm.EmployeeName); add.Parameters.AddWithValue("@remark", remark.Trim()); add.Parameters.AddWithValue("@paid", next); add.Parameters.AddWithValue("@writeoff", writeOff); add.Parameters.AddWithValue("@status", newStatus);
            await add.ExecuteNonQueryAsync(token);
            await Audit(cn, tx, id, "PAY", $"本次={amount:0.00}；累计={next:0.00}；少收={writeOff:0.00}", token);
            await tx.CommitAsync(token);
        }
        catch { await tx.RollbackAsync(token); throw; }
    }

    /// <summary>
    /// Voids the receipt and cancels its PAYING online rows in one batch. The affected count covers
    /// both updates, and zero means neither changed a row. CLOSED online rows are left as they are.
    /// </summary>
    public async Task VoidAsync(long id, string reason, CancellationToken token = default)
    {
        if (reason.Trim().Length < 2) throw new InvalidOperationException("请输入至少2个字的作废原因。");
        await using var cn = await vm.OpenCurrentConnectionAsync(token);
        await using var tx = await cn.BeginTransactionAsync(token);
        try
        {
            await using var cmd = new SqlCommand("UPDATE JWImporterReceipt SET Status='VOID',VoidReason=@reason,UpdatedAt=GETDATE() WHERE ReceiptId=@id AND Status<>'VOID'; UPDATE JWImporterReceiptOnlinePayment SET Status='CANCELLED',UpdatedAt=GETDATE() WHERE ReceiptId=@id AND Status='PAYING'", cn, tx);
            cmd.Parameters.AddWithValue("@reason", reason.Trim()); cmd.Parameters.AddWithValue("@id", id);
            if (await cmd.ExecuteNonQueryAsync(token) == 0) throw new InvalidOperationException("收据不存在或已经作废。");
            await Audit(cn, tx, id, "VOID", reason.Trim(), token);
            await tx.CommitAsync(token);
        }
        catch { await tx.RollbackAsync(token); throw; }
    }

    /// <summary>
    /// Runs on the caller's connection and transaction, so audit rows never outlive a rolled-back
    /// change.
    /// </summary>
    private async Task Audit(SqlConnection cn, SqlTransaction tx, long id, string action, string detail, CancellationToken token)
    {
        await using var cmd = new SqlCommand("INSERT JWImporterReceiptAudit(ReceiptId,ActionName,OperatorNo,OperatorName,Detail) VALUES(@id,@action,@operator,@name,@detail)", cn, tx);
        cmd.Parameters.AddWithValue("@id", id); cmd.Parameters.AddWithValue("@action", action); cmd.Parameters.AddWithValue("@operator", vm.EmployeeNumber); cmd.Parameters.AddWithValue("@name", vm.EmployeeName); cmd.Parameters.AddWithValue("@detail", detail);
        await cmd.ExecuteNonQueryAsync(token);
    }
    /// <summary>
    /// A single permit shared by all instances, used only by EnsureSchemaAsync.
    /// </summary>
    private static readonly SemaphoreSlim SchemaGate = new(1, 1);
}
