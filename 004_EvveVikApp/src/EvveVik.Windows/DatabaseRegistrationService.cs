/*
 * Keeps a licence record for the connected SQL database in a JWImporterLicense table and syncs it
 * with a remote licensing server through form-posted HTTP requests. LoadAsync is the first step of
 * every public flow: it ensures the table exists, then reads the first row or inserts a new one
 * whose id comes from the database creation time and a store name. ApplyAsync and RefreshAsync
 * send that id to the server, parse the JSON reply into a RegistrationState, write it back to the
 * row, and, for a valid state, run the token exchange. The exchange binds the licence token to an
 * RSA key pair stored per database id in a DPAPI-protected file, checks the server's echoed values
 * and signature, and saves the decrypted token in the same row.
 */
namespace EvveVik.App;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using EvveVik.Application.LegacySql;
public sealed class DatabaseRegistrationService
{
    private const string BaseUrl="http://license.example:18888/importer/license";
    /// <summary>
    /// One client is shared by every request in this class. Its 12-second timeout caps each call,
    /// and the network lookup applies a shorter limit of its own.
    /// </summary>
    private static readonly HttpClient Http=new(){Timeout=TimeSpan.FromSeconds(12)};
    /// <summary>
    /// Returns the stored registration, creating or repairing the row first; ApplyAsync and
    /// RefreshAsync both start here, so the id they send always exists in the table.
    /// </summary>
    public async Task<RegistrationState> LoadAsync(SqlConnection connection,string storeName="",CancellationToken token=default)
    {
        // The table must exist before the SELECT below, because the first run on a new database
        // has no table yet.
        await EnsureTableAsync(connection,token);
        // When several rows exist, only the one with the lowest identity Id is used. A missing row
        // gives an empty string, which leads to the insert path.
        var id=Convert.ToString(await ScalarAsync(connection,"SELECT TOP 1 CONVERT(varchar(64),DatabaseId) FROM JWImporterLicense ORDER BY Id",token))?.Trim()??string.Empty;
        if(!string.IsNullOrWhiteSpace(id))
        {
            var legacy=await ReadLegacySafeAsync(connection,id,token);
            // A row that is still unregistered, has never been sent to the server, and holds a
            // 32-hex-digit GUID id (format "N") is given a new timestamp-and-store id instead. The
            // swap happens only when a store name is supplied to build it from.
            if(legacy.Status=="UNREGISTERED" && legacy.RequestCount==0 && Guid.TryParseExact(legacy.DatabaseId,"N",out _) && !string.IsNullOrWhiteSpace(storeName))
            {
                var rebuilt=await BuildDatabaseIdAsync(connection,storeName,token);
                // The update matches on the old id, so the row keeps its identity Id and the other
                // columns while DatabaseId and CustomerName change.
                await using(var cmd=new SqlCommand("UPDATE JWImporterLicense SET DatabaseId=@newId,CustomerName=@name,UpdatedAt=GETDATE() WHERE DatabaseId=@oldId",connection))
                {cmd.Parameters.AddWithValue("@newId",rebuilt.Id);cmd.Parameters.AddWithValue("@name",storeName.Trim());cmd.Parameters.AddWithValue("@oldId",legacy.DatabaseId);await cmd.ExecuteNonQueryAsync(token);}
                // The returned state must carry the new id, because callers post it to the server
                // and save against it.
                legacy=legacy with{DatabaseId=rebuilt.Id,CustomerName=storeName.Trim()};
            }
            // Fills a blank stored customer name from the store name. An existing name is never
            // overwritten here.
            if(string.IsNullOrWhiteSpace(legacy.CustomerName) && !string.IsNullOrWhiteSpace(storeName))
                await using(var cmd=new SqlCommand("UPDATE JWImporterLicense SET CustomerName=@name,UpdatedAt=GETDATE() WHERE DatabaseId=@id",connection)){cmd.Parameters.AddWithValue("@name",storeName.Trim());cmd.Parameters.AddWithValue("@id",legacy.DatabaseId);await cmd.ExecuteNonQueryAsync(token);legacy=legacy with{CustomerName=storeName.Trim()};}
            return legacy;
        }
        // No row exists, so a new id is built. The creation date it also returns is discarded; the
        // state below uses the local clock instead.
        var (newId,_)=await BuildDatabaseIdAsync(connection,storeName,token);
        await using(var cmd=new SqlCommand("INSERT JWImporterLicense(DatabaseId,CustomerName,Status,CreatedAt,UpdatedAt) VALUES(@id,@name,N'UNREGISTERED',GETDATE(),GETDATE())",connection)){cmd.Parameters.AddWithValue("@id",newId);cmd.Parameters.AddWithValue("@name",storeName.Trim());await cmd.ExecuteNonQueryAsync(token);}
        // Request count 0 and status UNREGISTERED match the defaults just inserted; contact, phone
        // and expiry start empty.
        return new(newId,storeName.Trim(),"","",0,"UNREGISTERED",DateTime.Now,null,"首次使用，可免费试用 10 天");
    }
    /// <summary>
    /// Sends a registration request for the current database and stores the server's answer. A
    /// non-success reply throws, and no local state is written in that case.
    /// </summary>
    public async Task<RegistrationState> ApplyAsync(SqlConnection connection,string customer,string contact,string phone,string storeName,int storeNumber,CancellationToken token=default)
    {
        var current=await LoadAsync(connection,storeName,token);
        // Network details are best effort; a failed lookup sends empty strings rather than
        // blocking the request.
        var network=await GetPublicNetworkInfoAsync(token);
        using var content=new FormUrlEncodedContent(new Dictionary<string,string>{
            ["databaseId"]=current.DatabaseId,["customerName"]=customer.Trim(),
            ["contactName"]=string.IsNullOrWhiteSpace(contact)?"未填写":contact.Trim(),
            ["phone"]=string.IsNullOrWhiteSpace(phone)?"未填写":phone.Trim(),
            ["storeName"]=storeName.Trim(),["storeNumber"]=storeNumber.ToString(CultureInfo.InvariantCulture),
            ["requestCode"]=BuildShortRequestCode(current.DatabaseId),
            ["appVersion"]=typeof(DatabaseRegistrationService).Assembly.GetName().Version?.ToString(3)??"1.0.0",
            ["publicIp"]=network.PublicIp,
            ["ipLocation"]=network.IpLocation,["isp"]=network.Isp});
        using var response=await Http.PostAsync(BaseUrl+"/apply",content,token);
        var text=await response.Content.ReadAsStringAsync(token);
        // The error text is the server's JSON "message" when present; otherwise it is a fallback
        // that includes the numeric HTTP status.
        if(!response.IsSuccessStatusCode)throw new InvalidOperationException(ReadServerError(text,$"注册服务器返回错误 {(int)response.StatusCode}"));
        // The server's reply never changes the local id or creation date; Parse takes both from
        // the current state.
        var state=Parse(text,current.DatabaseId,current.CreatedAt);
        // The state is saved first, then any licence token in the same reply.
        // SaveLicenseTokenAsync ignores replies without a usable token.
        await SaveAsync(connection,state,token);await SaveLicenseTokenAsync(connection,state.DatabaseId,text,token);
        // Runs only for a valid state, and the exchange itself returns early when a token of at
        // least 16 characters is already stored.
        if(state.IsValid)await EnsureOnlineLicenseTokenAsync(connection,state.DatabaseId,token);
        return state;
    }
    /// <summary>
    /// Looks up the machine's public IP, location and ISP. Every failure, including the 4-second
    /// limit, returns three empty strings instead of throwing.
    /// </summary>
    private static async Task<(string PublicIp,string IpLocation,string Isp)> GetPublicNetworkInfoAsync(CancellationToken token)
    {
        // The linked source still follows the caller's token but adds its own 4-second deadline.
        using var cancellation=CancellationTokenSource.CreateLinkedTokenSource(token);
        cancellation.CancelAfter(TimeSpan.FromSeconds(4));
        try
        {
            var text=await Http.GetStringAsync("https://myip.ipip.net/json",cancellation.Token);
            using var document=JsonDocument.Parse(text);
            var data=document.RootElement.GetProperty("data");
            // Missing or JSON-null fields become empty strings.
            string S(string name)=>data.TryGetProperty(name,out var property)?property.GetString()??string.Empty:string.Empty;
            var publicIp=S("ip");
            // Keeps only non-blank location entries, so index arithmetic below works on real
            // values.
            var parts=data.TryGetProperty("location",out var location)
                ?location.EnumerateArray().Select(x=>x.GetString()??string.Empty).Where(x=>!string.IsNullOrWhiteSpace(x)).ToArray()
                :Array.Empty<string>();
            // The last entry is taken as the ISP and all earlier ones as places. For example, four
            // parts [country, province, city, isp] give isp = isp and places = country, province,
            // city.
            var isp=parts.Length==0?string.Empty:parts[^1];
            var places=parts.Take(Math.Max(0,parts.Length-1));
            // IPIP返回国家、省、市、区，并以 ISP 作为末尾附加项；国家放在最前面。
            if(parts.Length>2&&string.Equals(parts[0],"中国",StringComparison.OrdinalIgnoreCase))
                places=places.Skip(1);
            // Places are joined with no separator, so province "P" and city "C" become "PC".
            var ipLocation=string.Concat(places);
            return(publicIp,ipLocation,isp);
        }
        catch(OperationCanceledException) when(!token.IsCancellationRequested)
        {
            return(string.Empty,string.Empty,string.Empty);
        }
        catch
        {
            return(string.Empty,string.Empty,string.Empty);
        }
    }
    /// <summary>
    /// Derives the short request code: SHA-256 of the UTF-8 id, first 10 bytes as uppercase hex.
    /// The result is "JW" plus 20 hex characters, 22 characters in all.
    /// </summary>
    public static string BuildShortRequestCode(string databaseId)
    {
        var bytes=System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(databaseId));
        return "JW"+Convert.ToHexString(bytes.AsSpan(0,10));
    }
    /// <summary>
    /// Asks the server for the current status and stores it. If anything fails and the stored state
    /// can still be used, that state is returned with an offline message instead.
    /// </summary>
    public async Task<RegistrationState> RefreshAsync(SqlConnection connection,string storeName="",CancellationToken token=default)
    {
        var current=await LoadAsync(connection,storeName,token);
        // Only the id is sent; the server answers from its own records.
        using var content=new FormUrlEncodedContent(new Dictionary<string,string>{["databaseId"]=current.DatabaseId});
        try
        {
            using var response=await Http.PostAsync(BaseUrl+"/status",content,token);
            response.EnsureSuccessStatusCode();
            var text=await response.Content.ReadAsStringAsync(token);
            var state=Parse(text,current.DatabaseId,current.CreatedAt);
            await SaveAsync(connection,state,token);await SaveLicenseTokenAsync(connection,state.DatabaseId,text,token);
            if(state.IsValid)await EnsureOnlineLicenseTokenAsync(connection,state.DatabaseId,token);
            return state;
        }
        catch when(current.CanUse)
        {
            // A trial state reports its remaining trial days; any other usable state reports that
            // the saved licence is in use.
            return current with{Message=current.IsTrial?$"注册服务器暂时无法连接，仍可试用 {current.TrialDaysLeft} 天":
                "当前使用数据库内已保存的有效授权（服务器暂时无法连接）"};
        }
    }
    /// <summary>
    /// Creates the table if it is missing, then upgrades older layouts. Each statement checks
    /// first, so running it on every load is harmless.
    /// </summary>
    private static async Task EnsureTableAsync(SqlConnection cn,CancellationToken token)
    {
        // COL_LENGTH returns bytes, and nvarchar(2000) takes 4000 bytes, so the ALTER runs only
        // while LicenseToken is narrower than 2000 characters. A missing CreatedAt column is added
        // with a GETDATE default so existing rows get a value.
        await using var cmd=new SqlCommand("IF OBJECT_ID(N'JWImporterLicense',N'U') IS NULL CREATE TABLE JWImporterLicense(Id int IDENTITY(1,1) PRIMARY KEY,DatabaseId nvarchar(64) NOT NULL UNIQUE,CustomerName nvarchar(120) NOT NULL DEFAULT N'',ContactName nvarchar(80) NOT NULL DEFAULT N'',Phone nvarchar(30) NOT NULL DEFAULT N'',RequestCount int NOT NULL DEFAULT 0,Status nvarchar(20) NOT NULL DEFAULT N'UNREGISTERED',LicenseToken nvarchar(2000) NOT NULL DEFAULT N'',CreatedAt datetime NOT NULL DEFAULT GETDATE(),ExpiresAt datetime NULL,LastServerCheck datetime NULL,UpdatedAt datetime NOT NULL DEFAULT GETDATE()); IF COL_LENGTH('JWImporterLicense','CreatedAt') IS NULL ALTER TABLE JWImporterLicense ADD CreatedAt datetime NOT NULL CONSTRAINT DF_JWImporterLicense_CreatedAt DEFAULT GETDATE(); IF COL_LENGTH('JWImporterLicense','LicenseToken')<4000 ALTER TABLE JWImporterLicense ALTER COLUMN LicenseToken nvarchar(2000) NOT NULL",cn);
        await cmd.ExecuteNonQueryAsync(token);
    }
    /// <summary>
    /// Builds a state from a server reply, using the local id and creation date. Missing string
    /// fields become empty, a missing requestCount becomes 0, and an unparseable or absent
    /// expiresAt becomes null.
    /// </summary>
    private static RegistrationState Parse(string json,string databaseId,DateTime createdAt)
    {
        using var document=JsonDocument.Parse(json);
        var root=document.RootElement;
        string S(string k)=>root.TryGetProperty(k,out var x)?x.GetString()??string.Empty:string.Empty;
        int I=root.TryGetProperty("requestCount",out var c)?c.GetInt32():0;
        return new(databaseId,S("customerName"),S("contactName"),S("phone"),I,S("status"),createdAt,DateTime.TryParse(S("expiresAt"),out var e)?e:null,S("message"));
    }
    /// <summary>
    /// Returns the reply's non-blank "message" string, or the fallback when it is missing, blank,
    /// or the text is not parseable JSON.
    /// </summary>
    private static string ReadServerError(string text,string fallback)
    {
        try
        {
            using var document=JsonDocument.Parse(text);
            return document.RootElement.TryGetProperty("message",out var property)&&!string.IsNullOrWhiteSpace(property.GetString())
                ?property.GetString()!:fallback;
        }
        catch{return fallback;}
    }
    /// <summary>
    /// Reads the row one column at a time, each through its own scalar query converted to varchar,
    /// and returns a state with an empty message.
    /// </summary>
    private static async Task<RegistrationState> ReadLegacySafeAsync(SqlConnection cn,string databaseId,CancellationToken token)
    {
        async Task<object?> One(string expression){await using var cmd=new SqlCommand("SELECT TOP 1 "+expression+" FROM JWImporterLicense WHERE DatabaseId=@id",cn);cmd.Parameters.AddWithValue("@id",databaseId);return await cmd.ExecuteScalarAsync(token);}
        var customer=Convert.ToString(await One("CONVERT(varchar(120),CustomerName)"))?.Trim()??string.Empty;
        var contact=Convert.ToString(await One("CONVERT(varchar(80),ContactName)"))?.Trim()??string.Empty;
        var phone=Convert.ToString(await One("CONVERT(varchar(30),Phone)"))?.Trim()??string.Empty;
        // A missing row yields null, which is turned into 0 before conversion.
        var count=Convert.ToInt32(await One("RequestCount")??0);
        var status=Convert.ToString(await One("CONVERT(varchar(20),Status)"))?.Trim()??"UNREGISTERED";
        // With no row, the creation time falls back to the local clock.
        var created=Convert.ToDateTime(await One("CreatedAt")??DateTime.Now);
        // ExpiresAt is nullable in the table, so both a missing row (null) and a SQL NULL (DBNull)
        // map to no expiry.
        var expiresValue=await One("ExpiresAt");DateTime? expires=expiresValue is null or DBNull?null:Convert.ToDateTime(expiresValue);
        return new(databaseId,customer,contact,phone,count,status,created,expires,string.Empty);
    }
    private static async Task<object?> ScalarAsync(SqlConnection cn,string sql,CancellationToken token,string? databaseId=null)
    {
        await using var cmd=new SqlCommand(sql,cn);if(databaseId is not null)cmd.Parameters.AddWithValue("@id",databaseId);return await cmd.ExecuteScalarAsync(token);
    }
    /// <summary>
    /// Writes the server-derived fields into the row with the same id. LicenseToken and CreatedAt
    /// are left untouched, and LastServerCheck records the time of this save.
    /// </summary>
    private static async Task SaveAsync(SqlConnection cn,RegistrationState x,CancellationToken token)
    {
        await using var cmd=new SqlCommand("UPDATE JWImporterLicense SET CustomerName=@customer,ContactName=@contact,Phone=@phone,RequestCount=@count,Status=@status,ExpiresAt=@expires,LastServerCheck=GETDATE(),UpdatedAt=GETDATE() WHERE DatabaseId=@id",cn);
        cmd.Parameters.AddWithValue("@customer",x.CustomerName);cmd.Parameters.AddWithValue("@contact",x.ContactName);cmd.Parameters.AddWithValue("@phone",x.Phone);
        // A null expiry must be sent as DBNull, because a plain null parameter value is not
        // accepted as SQL NULL.
        cmd.Parameters.AddWithValue("@count",x.RequestCount);cmd.Parameters.AddWithValue("@status",x.Status);cmd.Parameters.AddWithValue("@expires",(object?)x.ExpiresAt??DBNull.Value);cmd.Parameters.AddWithValue("@id",x.DatabaseId);
        await cmd.ExecuteNonQueryAsync(token);
    }
    /// <summary>
    /// Stores a token that came directly in an apply or status reply. Values shorter than 16 or
    /// longer than 2000 characters after trimming are ignored, and the stored token is kept.
    /// </summary>
    private static async Task SaveLicenseTokenAsync(SqlConnection cn,string databaseId,string json,CancellationToken token)
    {
        using var document=JsonDocument.Parse(json);
        if(!document.RootElement.TryGetProperty("licenseToken",out var property))return;
        var value=property.GetString()?.Trim()??string.Empty;
        if(value.Length<16||value.Length>2000)return;
        await using var cmd=new SqlCommand("UPDATE JWImporterLicense SET LicenseToken=@token,UpdatedAt=GETDATE() WHERE DatabaseId=@id",cn);
        cmd.Parameters.AddWithValue("@token",value);cmd.Parameters.AddWithValue("@id",databaseId);await cmd.ExecuteNonQueryAsync(token);
    }
    /// <summary>
    /// Obtains a licence token bound to this device when the row has none. A stored token of at
    /// least 16 characters means nothing is done.
    /// </summary>
    public static async Task EnsureOnlineLicenseTokenAsync(SqlConnection cn,string databaseId,CancellationToken token)
    {
        var current=await ScalarAsync(cn,"SELECT TOP 1 CONVERT(varchar(2000),LicenseToken) FROM JWImporterLicense WHERE DatabaseId=@id",token,databaseId);
        if((Convert.ToString(current)?.Trim()??string.Empty).Length>=16)return;
        var requestCode=BuildShortRequestCode(databaseId);
        // Each database id has its own key file, so a changed id leads to a new key pair and
        // device id.
        var keyPath=TokenKeyPath(databaseId);
        using var rsa=RSA.Create();
        if(File.Exists(keyPath))
        {
            var protectedData=await File.ReadAllBytesAsync(keyPath,token);
            // DPAPI with CurrentUser scope and a fixed entropy string means only the same Windows
            // user can unprotect the file. The decrypted private key bytes are zeroed right after
            // import.
            var pkcs8=ProtectedData.Unprotect(protectedData,System.Text.Encoding.UTF8.GetBytes("SolnetixReceiptRelayV1"),DataProtectionScope.CurrentUser);
            try{rsa.ImportRSAPrivateKey(pkcs8,out _);}finally{CryptographicOperations.ZeroMemory(pkcs8);}
        }
        else
        {
            // Setting KeySize before the first export makes the generated key 2048 bits.
            rsa.KeySize=2048;
            // The key is exported as an RSAPrivateKey blob, which matches ImportRSAPrivateKey in
            // the branch above.
            var pkcs8=rsa.ExportRSAPrivateKey();
            var protectedData=ProtectedData.Protect(pkcs8,System.Text.Encoding.UTF8.GetBytes("SolnetixReceiptRelayV1"),DataProtectionScope.CurrentUser);
            CryptographicOperations.ZeroMemory(pkcs8);
            Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
            await File.WriteAllBytesAsync(keyPath,protectedData,token);
        }
        var parameters=rsa.ExportParameters(false);
        var modulus=parameters.Modulus??throw new InvalidOperationException("设备公钥生成失败。");
        var exponent=parameters.Exponent??throw new InvalidOperationException("设备公钥生成失败。");
        // The public key hash is SHA-256 over the modulus bytes followed by the exponent bytes, as
        // 64 uppercase hex characters.
        var publicKeyHash=Convert.ToHexString(SHA256.HashData(modulus.Concat(exponent).ToArray()));
        // The device id ties the database id to this key: "JWDEVICE1-" plus SHA-256 hex of id,
        // newline, and public key hash.
        var deviceId="JWDEVICE1-"+Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{databaseId}\n{publicKeyHash}")));
        var timestamp=DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        // 24 random bytes give a 48-character hex nonce.
        var nonce=Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        using var content=new FormUrlEncodedContent(new Dictionary<string,string>{
            ["databaseId"]=databaseId,["requestCode"]=requestCode,["deviceId"]=deviceId,
            ["modulus"]=Convert.ToBase64String(modulus),["exponent"]=Convert.ToBase64String(exponent),
            ["timestamp"]=timestamp,["nonce"]=nonce});
        using var response=await Http.PostAsync(BaseUrl+"/token-exchange",content,token);
        var text=await response.Content.ReadAsStringAsync(token);
        if(!response.IsSuccessStatusCode)throw new InvalidOperationException(ReadServerError(text,"授权签名资料领取失败。"));
        using var document=JsonDocument.Parse(text);
        var root=document.RootElement;
        string S(string name)=>root.TryGetProperty(name,out var x)?x.GetString()??string.Empty:string.Empty;
        var encrypted=S("encryptedLicenseToken");
        var signature=S("serverSignature");
        var returnedRequestCode=S("requestCode");
        var returnedDeviceHash=S("deviceHash");
        var returnedPublicHash=S("publicKeyHash");
        long returnedTimestamp=root.TryGetProperty("timestamp",out var ts)?ts.GetInt64():0;
        // The reply must echo this request code and key hash, and its timestamp must be within 300
        // seconds of the local clock in either direction. A missing timestamp reads as 0 and fails
        // this check.
        if(returnedRequestCode!=requestCode||returnedPublicHash!=publicKeyHash||Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds()-returnedTimestamp)>300)
            throw new InvalidOperationException("授权签名资料的设备校验失败。");
        // The server returns SHA-256 of the device id rather than the id itself. The comparison is
        // ordinal, so the reply must use uppercase hex.
        var expectedDeviceHash=Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(deviceId)));
        if(returnedDeviceHash!=expectedDeviceHash)throw new InvalidOperationException("授权签名资料的设备校验失败。");
        // The server's public key is fetched separately to check the signature on the exchange
        // reply.
        using var keyResponse=await Http.GetAsync(BaseUrl+"/public-key",token);
        keyResponse.EnsureSuccessStatusCode();
        var keyText=await keyResponse.Content.ReadAsStringAsync(token);
        using var keyDocument=JsonDocument.Parse(keyText);
        var serverModulus=Convert.FromBase64String(keyDocument.RootElement.GetProperty("modulus").GetString()??"");
        var serverExponent=Convert.FromBase64String(keyDocument.RootElement.GetProperty("exponent").GetString()??"");
        using var serverRsa=RSA.Create();
        serverRsa.ImportParameters(new RSAParameters{Modulus=serverModulus,Exponent=serverExponent});
        // The signed text joins "JWLT1", the request code, device hash, key hash, timestamp, and
        // encrypted token with newlines. Any change to this order or content breaks verification.
        var signedText=string.Join("\n","JWLT1",requestCode,returnedDeviceHash,returnedPublicHash,
            returnedTimestamp.ToString(CultureInfo.InvariantCulture),encrypted);
        if(!serverRsa.VerifyData(System.Text.Encoding.UTF8.GetBytes(signedText),Convert.FromBase64String(signature),
            HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))
            throw new InvalidOperationException("授权签名资料的服务端签名无效。");
        // Decryption happens only after the signature check passes; OAEP with SHA-1 must match how
        // the server encrypted to this public key.
        var clientPlain=rsa.Decrypt(Convert.FromBase64String(encrypted),RSAEncryptionPadding.OaepSHA1);
        string licenseToken;
        try{licenseToken=System.Text.Encoding.UTF8.GetString(clientPlain);}
        finally{CryptographicOperations.ZeroMemory(clientPlain);}
        // The 16 to 2000 character limits match SaveLicenseTokenAsync and the column size.
        if(licenseToken.Length<16||licenseToken.Length>2000)throw new InvalidOperationException("授权签名资料内容无效。");
        await using var update=new SqlCommand("UPDATE JWImporterLicense SET LicenseToken=@token,UpdatedAt=GETDATE() WHERE DatabaseId=@id",cn);
        update.Parameters.AddWithValue("@token",licenseToken);update.Parameters.AddWithValue("@id",databaseId);await update.ExecuteNonQueryAsync(token);
    }
    /// <summary>
    /// Builds the key file path under the user's local application data folder. The file name uses
    /// the SHA-256 hex of the id, giving "relay-" plus 64 hex characters plus ".key".
    /// </summary>
    private static string TokenKeyPath(string databaseId)
    {
        var name=Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(databaseId)));
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvveVik","relay-"+name+".key");
    }
    /// <summary>
    /// Builds an id from the database creation time and store name, formatted as a 14-digit
    /// timestamp, an underscore, and the cleaned name.
    /// </summary>
    private static async Task<(string Id,DateTime Created)> BuildDatabaseIdAsync(SqlConnection cn,string storeName,CancellationToken token)
    {
        await using var cmd=new SqlCommand("SELECT crdate FROM master.dbo.sysdatabases WHERE name=DB_NAME()",cn);
        // If no row matches the current database name, the local clock is used instead.
        var created=(DateTime?)await cmd.ExecuteScalarAsync(token) ?? DateTime.Now;
        // A blank name becomes a fixed placeholder. Invalid file name characters become
        // underscores, so "A/B" becomes "A_B", and names longer than 35 characters are cut to the
        // first 35.
        var clean=string.IsNullOrWhiteSpace(storeName)?"未命名客户":storeName.Trim();foreach(var c in Path.GetInvalidFileNameChars())clean=clean.Replace(c,'_');if(clean.Length>35)clean=clean[..35];
        return($"{created:yyyyMMddHHmmss}_{clean}",created);
    }
}
