/*
 * Connects local database registrations to customer records on a remote sales platform and manages
 * per-customer label templates there. Every remote call goes through the shared HttpClient with a
 * bearer token and ends in ParseResponse, which throws on bad JSON or a failed result, so callers
 * only ever see parsed success data. Login yields the token and employee details used by the later
 * calls. Binding first records the link on the platform, then mirrors it into a local SQL table
 * that EnsureTableAsync creates on demand. Loosely shaped JSON replies are read through Unwrap,
 * Text and Number, which try several field names in order.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using EvveVik.Application.LegacySql;

namespace EvveVik.App;

public sealed class AfterSalesCustomerBindingService
{
    private const string BaseUrl = "https://sales-platform.example:18888/jxc";
    /// <summary>
    /// One client instance serves every request in this class. Its 15-second timeout also covers
    /// uploads and downloads, and it surfaces as an OperationCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Asks the platform for the current user and counts the session as valid only if the reply is
    /// a JSON object. Any failure, including a rejected token, gives false rather than an
    /// exception.
    /// </summary>
    public async Task<bool> IsSessionValidAsync(SalesPlatformSession session, CancellationToken token = default)
    {
        if (session is null || string.IsNullOrWhiteSpace(session.Token))
        {
            return false;
        }

        try
        {
            var me = await GetAsync("/me", session.Token, token);
            return me.ValueKind == JsonValueKind.Object;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// There are two outcomes. When the platform asks for a tenant, it returns a null session plus
    /// the tenants to choose from, and the caller retries with one tenantCode. Otherwise it returns
    /// a session and an empty list.
    /// </summary>
    public async Task<(SalesPlatformSession? Session, IReadOnlyList<(string TenantCode, string CompanyName)> Tenants)> LoginAsync(
        string account, string password, string tenantCode = "", CancellationToken token = default)
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["phone"] = account.Trim(),
            ["password"] = password,
            ["tenantCode"] = tenantCode.Trim(),
            ["deviceId"] = "solnetix-after-sales-" + Environment.MachineName
        });
        using var resp = await Http.PostAsync(BaseUrl + "/login", content, token);
        var text = await resp.Content.ReadAsStringAsync(token);
        // Throws when the status code is non-success or the body has "success": false, so bad
        // credentials never reach the checks below.
        using var doc = ParseResponse(resp, text);
        var root = doc.RootElement;
        if (root.TryGetProperty("requiresTenantSelection", out var needTenant) &&
            needTenant.ValueKind == JsonValueKind.True)
        {
            var tenants = new List<(string, string)>();
            if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray())
                {
                    tenants.Add((Text(item, "tenantCode"), Text(item, "companyName")));
                }
            }
            return (null, tenants);
        }

        var authToken = Text(root, "token");
        if (string.IsNullOrWhiteSpace(authToken))
        {
            throw new InvalidOperationException("新创销售管理登录成功但未返回登录凭证。");
        }
        // A second call, made with the new token, fills in the employee and company names. The
        // account is stored trimmed, just as it was sent.
        var me = await GetAsync("/me", authToken, token);
        return (new SalesPlatformSession(authToken, Text(me, "realName"), Text(me, "companyName"), account.Trim()), []);
    }

    public async Task<IReadOnlyList<SalesPlatformCustomer>> SearchCustomersAsync(
        string tokenValue, string query, CancellationToken token = default)
    {
        // The reply may hold its list under any of several property names. The first one present
        // that is an array wins.
        var root = await GetAsync("/customers?query=" + Uri.EscapeDataString(query.Trim()), tokenValue, token);
        // default(JsonElement) has ValueKind Undefined, so the check below also catches the case
        // where no listed property was found.
        var array = default(JsonElement);
        foreach (var name in new[] { "items", "customers", "data", "rows", "list" })
        {
            if (root.TryGetProperty(name, out var node) && node.ValueKind == JsonValueKind.Array)
            {
                array = node;
                break;
            }
        }
        if (array.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        // Rows with no id, a non-positive id or a blank name are dropped before the cap. The
        // result therefore holds at most 50 usable customers, even if the platform returned more
        // rows.
        return array.EnumerateArray().Select(x => new SalesPlatformCustomer(
            Number(x, "customerId", "id"), Text(x, "name", "customerName"), Text(x, "phone"), Text(x, "address")))
            .Where(x => x.CustomerId > 0 && !string.IsNullOrWhiteSpace(x.Name)).Take(50).ToArray();
    }

    public async Task<SalesPlatformCustomer> CreateCustomerAsync(
        string tokenValue, string customerName, CancellationToken token = default)
    {
        var name = customerName.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidOperationException("请输入要新建的客户名称。");
        }
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["customerName"] = name
        });
        using var request = Authorized(HttpMethod.Post, "/solnetix/customers/create", tokenValue, content);
        using var resp = await Http.SendAsync(request, token);
        var text = await resp.Content.ReadAsStringAsync(token);
        using var doc = ParseResponse(resp, text);
        // Accepts the customer either nested under one of these keys or at the top level of the
        // reply.
        var item = Unwrap(doc.RootElement, "customer", "item", "data");
        var customer = new SalesPlatformCustomer(
            Number(item, "customerId", "id"),
            Text(item, "name", "customerName"),
            Text(item, "phone"),
            Text(item, "address"));
        // A success status is not enough on its own. Unless the reply carries a positive id and a
        // name, the creation is treated as failed.
        if (customer.CustomerId <= 0 || string.IsNullOrWhiteSpace(customer.Name))
        {
            throw new InvalidOperationException("平台已处理客户，但没有返回有效的客户编号和名称。");
        }
        return customer;
    }

    /// <summary>
    /// Reads the region the platform holds for this database id, using the same reply shape as the
    /// supplement call.
    /// </summary>
    public async Task<CustomerAddressSyncResult> GetCustomerRegionAsync(
        string tokenValue, string databaseId, CancellationToken token = default)
    {
        using var request = Authorized(HttpMethod.Get,
            "/solnetix/customer-region-sync?databaseId=" + Uri.EscapeDataString(databaseId), tokenValue);
        using var response = await Http.SendAsync(request, token);
        var text = await response.Content.ReadAsStringAsync(token);
        using var doc = ParseResponse(response, text);
        return ReadCustomerRegion(doc.RootElement);
    }

    /// <summary>
    /// Sends a locally known region together with a timestamp and a source tag. The reply states
    /// whether the platform took the update or kept its own value.
    /// </summary>
    public async Task<CustomerAddressSyncResult> SupplementCustomerRegionAsync(
        string tokenValue, string databaseId, CustomerRegion region, CancellationToken token = default)
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["databaseId"] = databaseId,
            ["provinceName"] = region.Province,
            ["cityName"] = region.City,
            ["districtName"] = region.District,
            ["townName"] = region.Town,
            ["updatedAt"] = DateTimeOffset.Now.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ["source"] = "solnetix-toolbox"
        });
        using var request = Authorized(HttpMethod.Post, "/solnetix/customer-region-sync", tokenValue, content);
        using var response = await Http.SendAsync(request, token);
        var text = await response.Content.ReadAsStringAsync(token);
        using var doc = ParseResponse(response, text);
        return ReadCustomerRegion(doc.RootElement);
    }

    /// <summary>
    /// The platform binding comes first. If ParseResponse throws, the local table and license are
    /// left unchanged, so the local side never records a binding the platform rejected.
    /// </summary>
    public async Task BindAsync(SqlConnection connection, RegistrationState registration,
        SalesPlatformSession session, SalesPlatformCustomer customer, CancellationToken token = default)
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["databaseId"] = registration.DatabaseId,
            ["requestCode"] = DatabaseRegistrationService.BuildShortRequestCode(registration.DatabaseId),
            ["registrationCustomerName"] = registration.CustomerName,
            ["customerId"] = customer.CustomerId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["customerName"] = customer.Name
        });
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/solnetix/customer-binding") { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        using var response = await Http.SendAsync(request, token);
        var text = await response.Content.ReadAsStringAsync(token);
        // Parsed only for its error checks. The document is disposed at once because nothing from
        // the reply is used.
        ParseResponse(response, text).Dispose();

        await EnsureTableAsync(connection, token);
        // The table has unique indexes on both DatabaseId and PlatformCustomerId, so any row
        // sharing either value must go before the insert. For example, if database A is already
        // bound to customer 7 and database B is now bound to 7, A's row is deleted.
        await using (var delete = new SqlCommand(
            "DELETE FROM JWImporterCustomerBinding WHERE DatabaseId=@databaseId OR PlatformCustomerId=@customerId",
            connection))
        {
            delete.Parameters.AddWithValue("@databaseId", registration.DatabaseId);
            delete.Parameters.AddWithValue("@customerId", customer.CustomerId);
            await delete.ExecuteNonQueryAsync(token);
        }
        await using (var insert = new SqlCommand("""
            INSERT JWImporterCustomerBinding(DatabaseId,RequestCode,PlatformCustomerId,PlatformCustomerName,PlatformCustomerPhone,BoundBy,BoundAt,UpdatedAt)
            VALUES(@databaseId,@requestCode,@customerId,@name,@phone,@boundBy,GETDATE(),GETDATE())
            """, connection))
        {
            insert.Parameters.AddWithValue("@databaseId", registration.DatabaseId);
            insert.Parameters.AddWithValue("@requestCode", DatabaseRegistrationService.BuildShortRequestCode(registration.DatabaseId));
            insert.Parameters.AddWithValue("@customerId", customer.CustomerId);
            insert.Parameters.AddWithValue("@name", customer.Name);
            insert.Parameters.AddWithValue("@phone", customer.Phone);
            insert.Parameters.AddWithValue("@boundBy", session.EmployeeName);
            await insert.ExecuteNonQueryAsync(token);
        }
        // Keeps the license record's customer name in step with the newly bound platform customer.
        await using (var update = new SqlCommand(
            "UPDATE JWImporterLicense SET CustomerName=@name,UpdatedAt=GETDATE() WHERE DatabaseId=@databaseId",
            connection))
        {
            update.Parameters.AddWithValue("@name", customer.Name);
            update.Parameters.AddWithValue("@databaseId", registration.DatabaseId);
            await update.ExecuteNonQueryAsync(token);
        }
    }

    public async Task<SalesLabelTemplate> UploadLabelTemplateAsync(
        string tokenValue, long customerId, string filePath, CancellationToken token = default)
    {
        // The extension check comes before the existence and size checks. A wrong extension is
        // therefore reported even when the file does not exist.
        if (!string.Equals(Path.GetExtension(filePath), ".fr3", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("只能上传 FastReport 的 .fr3 标签格式文件。");
        }
        var file = new FileInfo(filePath);
        if (!file.Exists)
        {
            throw new FileNotFoundException("标签格式文件不存在。", filePath);
        }
        // The limit is 10 × 1024 × 1024 = 10,485,760 bytes.
        if (file.Length > 10 * 1024 * 1024)
        {
            throw new InvalidOperationException("单个标签格式文件不能超过 10MB。");
        }

        // FileShare.ReadWrite lets the file stay open in another program while it is read here.
        await using var stream = new FileStream(
            filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 128 * 1024, true);
        var sha256 = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream, token));
        // Hashing reads the stream to its end. Without rewinding, StreamContent would send an
        // empty file body.
        stream.Position = 0;

        using var content = new MultipartFormDataContent();
        content.Add(MultipartField("customerId", customerId.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        content.Add(MultipartField("templateName", Path.GetFileNameWithoutExtension(file.Name)));
        content.Add(MultipartField("fileName", file.Name));
        content.Add(MultipartField("sha256", sha256));
        var filePart = new StreamContent(stream);
        filePart.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        filePart.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = "\"file\"",
            FileName = "\"" + (file.Name.All(ch => ch <= 127) ? file.Name : "label-template.fr3") + "\"",
            FileNameStar = file.Name
        };
        content.Add(filePart);

        using var request = Authorized(HttpMethod.Post, "/solnetix/label-templates/upload", tokenValue, content);
        using var response = await Http.SendAsync(request, token);
        var text = await response.Content.ReadAsStringAsync(token);
        using var doc = ParseResponse(response, text);
        return ReadTemplate(Unwrap(doc.RootElement, "template", "item", "data"));
    }

    /// <summary>
    /// Builds one multipart text field. The field name is wrapped in quotes as the form-data header
    /// expects.
    /// </summary>
    private static StringContent MultipartField(string name, string value) => new(value, Encoding.UTF8)
    {
        Headers = { ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"" + name + "\"" } }
    };

    /// <summary>
    /// Takes the first array found under the listed names and keeps only templates with a positive
    /// id. Unlike the customer search, it applies no count limit.
    /// </summary>
    public async Task<IReadOnlyList<SalesLabelTemplate>> SearchLabelTemplatesAsync(
        string tokenValue, string query, CancellationToken token = default)
    {
        using var request = Authorized(HttpMethod.Get,
            "/solnetix/label-templates?query=" + Uri.EscapeDataString(query.Trim()), tokenValue);
        using var response = await Http.SendAsync(request, token);
        var text = await response.Content.ReadAsStringAsync(token);
        using var doc = ParseResponse(response, text);
        var root = doc.RootElement;
        foreach (var name in new[] { "items", "templates", "data", "rows", "list" })
        {
            if (root.TryGetProperty(name, out var array) && array.ValueKind == JsonValueKind.Array)
            {
                return array.EnumerateArray().Select(ReadTemplate).Where(x => x.Id > 0).ToArray();
            }
        }
        return [];
    }

    /// <summary>
    /// Asks the platform to copy an existing template to another customer and returns the template
    /// record from the reply.
    /// </summary>
    public async Task<SalesLabelTemplate> CopyLabelTemplateAsync(
        string tokenValue, long sourceTemplateId, long targetCustomerId, CancellationToken token = default)
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["sourceTemplateId"] = sourceTemplateId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["targetCustomerId"] = targetCustomerId.ToString(System.Globalization.CultureInfo.InvariantCulture)
        });
        using var request = Authorized(HttpMethod.Post, "/solnetix/label-templates/copy", tokenValue, content);
        using var response = await Http.SendAsync(request, token);
        var text = await response.Content.ReadAsStringAsync(token);
        using var doc = ParseResponse(response, text);
        return ReadTemplate(Unwrap(doc.RootElement, "template", "item", "data"));
    }

    public async Task<byte[]> DownloadLabelTemplateAsync(
        string tokenValue, long templateId, CancellationToken token = default)
    {
        using var request = Authorized(HttpMethod.Get,
            "/solnetix/label-templates/download?id=" + templateId.ToString(System.Globalization.CultureInfo.InvariantCulture), tokenValue);
        // ResponseHeadersRead returns once headers arrive, so the status can be checked before the
        // file body is buffered.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (!response.IsSuccessStatusCode)
        {
            var text = await response.Content.ReadAsStringAsync(token);
            // The status is non-success here, so ParseResponse always throws: either the
            // platform's error or a format error. The download below is reached only on success.
            using var ignored = ParseResponse(response, text);
        }
        return await response.Content.ReadAsByteArrayAsync(token);
    }

    /// <summary>
    /// Returns null when this database has no binding row. Otherwise it returns the newest row by
    /// Id; the unique index normally leaves only one.
    /// </summary>
    public async Task<AfterSalesCustomerBinding?> LoadBindingAsync(
        SqlConnection connection, string databaseId, CancellationToken token = default)
    {
        await EnsureTableAsync(connection, token);
        await using var cmd = new SqlCommand("""
            SELECT TOP 1 CONVERT(varchar(64),DatabaseId),CONVERT(varchar(30),RequestCode),PlatformCustomerId,
                   CONVERT(varchar(120),PlatformCustomerName),CONVERT(varchar(30),PlatformCustomerPhone),
                   CONVERT(varchar(80),BoundBy),BoundAt
            FROM JWImporterCustomerBinding WHERE DatabaseId=@databaseId ORDER BY Id DESC
            """, connection);
        cmd.Parameters.AddWithValue("@databaseId", databaseId);
        await using var reader = await cmd.ExecuteReaderAsync(token);
        if (!await reader.ReadAsync(token))
        {
            return null;
        }
        // Every selected column is NOT NULL in the table definition, so GetString does not meet
        // DBNull. Values are trimmed after the varchar conversion.
        return new AfterSalesCustomerBinding(reader.GetString(0).Trim(), reader.GetString(1).Trim(), Convert.ToInt64(reader.GetValue(2)),
            reader.GetString(3).Trim(), reader.GetString(4).Trim(), reader.GetString(5).Trim(), Convert.ToDateTime(reader.GetValue(6)));
    }

    /// <summary>
    /// Creates the binding table and its two unique indexes only when the table is missing. It is
    /// safe to call before every read or write, and both BindAsync and LoadBindingAsync do so.
    /// </summary>
    private static async Task EnsureTableAsync(SqlConnection connection, CancellationToken token)
    {
        await using var cmd = new SqlCommand("""
            IF OBJECT_ID(N'JWImporterCustomerBinding',N'U') IS NULL
            BEGIN
                CREATE TABLE JWImporterCustomerBinding(
                    Id int IDENTITY(1,1) PRIMARY KEY,
                    DatabaseId nvarchar(64) NOT NULL,
                    RequestCode nvarchar(30) NOT NULL,
                    PlatformCustomerId bigint NOT NULL,
                    PlatformCustomerName nvarchar(120) NOT NULL,
                    PlatformCustomerPhone nvarchar(30) NOT NULL DEFAULT N'',
                    BoundBy nvarchar(80) NOT NULL DEFAULT N'',
                    BoundAt datetime NOT NULL DEFAULT GETDATE(),
                    UpdatedAt datetime NOT NULL DEFAULT GETDATE());
                CREATE UNIQUE INDEX UX_JWImporterCustomerBinding_DatabaseId ON JWImporterCustomerBinding(DatabaseId);
                CREATE UNIQUE INDEX UX_JWImporterCustomerBinding_CustomerId ON JWImporterCustomerBinding(PlatformCustomerId);
            END
            """, connection);
        await cmd.ExecuteNonQueryAsync(token);
    }

    private static async Task<JsonElement> GetAsync(string path, string tokenValue, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenValue);
        using var response = await Http.SendAsync(request, token);
        var text = await response.Content.ReadAsStringAsync(token);
        using var doc = ParseResponse(response, text);
        // Clone copies the root out of the document. The document is disposed when this method
        // returns, and an uncloned element would point into released memory.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Builds a request to the platform path with a bearer token and optional body. The caller owns
    /// both the message and the content.
    /// </summary>
    private static HttpRequestMessage Authorized(HttpMethod method, string path, string tokenValue,
        HttpContent? content = null) => new(method, BaseUrl + path)
        {
            Content = content,
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", tokenValue) }
        };

    /// <summary>
    /// Returns the first named property that is a JSON object, or else the root itself. For
    /// example, {"data":{"id":5}} yields the inner object, while {"id":5} yields the root.
    /// </summary>
    private static JsonElement Unwrap(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object)
            {
                return value;
            }
        }
        return root;
    }

    private static SalesLabelTemplate ReadTemplate(JsonElement x)
    {
        // If the date is missing or cannot be parsed, updatedAt keeps its default value,
        // DateTime.MinValue.
        _ = DateTime.TryParse(Text(x, "uploadedAt", "updatedAt"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var updatedAt);
        // A missing numeric field becomes 0, which the search call uses to drop rows without an
        // id. The version is cast from long to int.
        return new SalesLabelTemplate(
            Number(x, "id", "templateId"),
            Number(x, "customerId"),
            Text(x, "customerName"),
            Text(x, "templateName", "name"),
            Text(x, "fileName"),
            (int)Number(x, "version", "versionNo"),
            Number(x, "size", "fileSize"),
            Text(x, "sha256"),
            Text(x, "uploadedBy", "operatorName"),
            updatedAt);
    }

    private static CustomerAddressSyncResult ReadCustomerRegion(JsonElement root)
    {
        // A region part may be an object with a name or label, or a plain string. Any other shape,
        // or a missing property, gives an empty string.
        string TokenRegionName(JsonElement node, string name)
        {
            if (!node.TryGetProperty(name, out var value))
            {
                return string.Empty;
            }
            return value.ValueKind switch
            {
                JsonValueKind.Object => Text(value, "name", "label"),
                JsonValueKind.String => value.GetString() ?? string.Empty,
                _ => string.Empty
            };
        }
        // The region parts may be nested under "region" or sit directly on the root, while the
        // flags and dates are always read from the root.
        var source = root.TryGetProperty("region", out var region) && region.ValueKind == JsonValueKind.Object ? region : root;
        _ = DateTime.TryParse(Text(root, "updatedAt", "modifiedAt"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var updatedAt);
        // Only a literal JSON true sets the flags. A string "true" or a missing property counts as
        // false.
        return new CustomerAddressSyncResult(
            root.TryGetProperty("updated", out var updated) && updated.ValueKind == JsonValueKind.True,
            root.TryGetProperty("platformWon", out var platformWon) && platformWon.ValueKind == JsonValueKind.True,
            Text(root, "source"),
            Text(root, "customerName"),
            new CustomerRegion(TokenRegionName(source, "province"), TokenRegionName(source, "city"), TokenRegionName(source, "district"), TokenRegionName(source, "town")),
            updatedAt);
    }

    /// <summary>
    /// Parses the body, then throws when the HTTP status is non-success or the body says "success":
    /// false. On success the caller owns the returned document and must dispose it.
    /// </summary>
    private static JsonDocument ParseResponse(HttpResponseMessage response, string text)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(text);
        }
        catch
        {
            // A body that is not JSON, such as an HTML error page, becomes a generic message that
            // carries only the status code.
            throw new InvalidOperationException($"平台返回格式不正确（HTTP {(int)response.StatusCode}）。");
        }
        if (!response.IsSuccessStatusCode || (doc.RootElement.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False))
        {
            var safeMessage = Text(doc.RootElement, "message", "error");
            doc.Dispose();
            // The platform's own message is shown only if it is non-blank, at most 160 characters,
            // and contains none of the listed fragments, compared without regard to case. For
            // example, "customer not found" passes, while any text containing "sql" gets the
            // generic retry message.
            if (!string.IsNullOrWhiteSpace(safeMessage) && safeMessage.Length <= 160 &&
                !new[] { "http", "www.", "select ", "insert ", "update ", "delete ", "exception", "sql", "dbo.", " at " }
                    .Any(x => safeMessage.Contains(x, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(safeMessage);
            }
            throw new InvalidOperationException("平台处理失败，请稍后重试。");
        }
        return doc;
    }

    /// <summary>
    /// Returns the first property present among the names, even if it is empty. Non-string values
    /// come back as their JSON text, so 42 becomes "42". If no name is present, the result is an
    /// empty string.
    /// </summary>
    private static string Text(JsonElement node, params string[] names)
    {
        foreach (var name in names)
        {
            if (node.TryGetProperty(name, out var value))
            {
                return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString();
            }
        }
        return string.Empty;
    }

    private static long Number(JsonElement node, params string[] names)
    {
        foreach (var name in names)
        {
            if (node.TryGetProperty(name, out var value) &&
                (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) || long.TryParse(value.ToString(), out number)))
            {
                return number;
            }
        }
        // A result of 0 means no listed property held a whole number. Callers treat 0 as a missing
        // id.
        return 0;
    }
}
