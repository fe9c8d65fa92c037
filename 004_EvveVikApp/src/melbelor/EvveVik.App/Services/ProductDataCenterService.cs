/*
 * Keeps product data center state in SQL Server: a shared product cache, download and upload
 * bookkeeping, a sync timestamp, an action log, and name/code lookups in jm0tab. EnsureTablesAsync
 * creates or widens every table it owns, and public reads and log writes call it first, so callers
 * need no separate setup. Download state is a single row with Id=1, read on its own and written
 * inside a caller's transaction along with the cache upserts built here. Dictionary helpers turn
 * brand or origin names into codes and add new codes under a key-range lock. Upload hashes are
 * read into a case-insensitive map and written back in one transaction.
 */
using EvveVik.Application.LegacySql;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvveVik.App;

public sealed partial class ProductDataCenterService
{
    /// <summary>
    /// Returns up to limit cache rows, best Score first, optionally filtered by keyword; it ensures
    /// the tables exist before querying, so it works on a database that has never synced.
    /// </summary>
    public async Task<IReadOnlyList<SharedProductCacheRow>> LoadSharedCacheCatalogAsync(SqlConnection cn,string keyword="",int limit=5000,CancellationToken token=default)
    {
        await EnsureTablesAsync(cn,token);
        // Keeps TOP in 1..10000, e.g. limit 0 becomes 1, 20000 becomes 10000 and the default 5000
        // passes through; since take is an int, only digits reach the SQL text.
        var take=Math.Clamp(limit,1,10000);
        // An empty @q matches every row; otherwise keyword "abc" becomes '%abc%' and is tested
        // against barcode, name, brand and origin. Ties on Score are ordered by Barcode, so the
        // result order is stable.
        var text=$"SELECT TOP {take} Barcode,ProductName,Specification,Unit,PackQuantity,Brand,Origin,MaterialDescription,Score,PurchaseMin,PurchaseAverage,PurchaseMax,RetailMin,RetailAverage,RetailMax,PlatformUpdatedAt,DownloadedAt FROM JWProductCenterSharedCache WITH(NOLOCK) WHERE (@q='' OR Barcode LIKE @like OR ProductName LIKE @like OR Brand LIKE @like OR Origin LIKE @like) ORDER BY Score DESC,Barcode";
        // keyword is trimmed before binding, so a whitespace-only keyword behaves like an empty
        // one and returns everything; keyword must not be null because Trim is called on it.
        using var cmd=new SqlCommand(text,cn){CommandTimeout=60};cmd.Parameters.AddWithValue("@q",keyword.Trim());cmd.Parameters.AddWithValue("@like","%"+keyword.Trim()+"%");
        var rows=new List<SharedProductCacheRow>();
        // Columns are read by ordinal, so the constructor arguments below must stay in the SELECT
        // list order; a null Score becomes 0 and a null DownloadedAt becomes DateTime.MinValue.
        using var reader=await cmd.ExecuteReaderAsync(token);
        while(await reader.ReadAsync(token))rows.Add(new SharedProductCacheRow(Text(reader,0),Clean(Text(reader,1)),Clean(Text(reader,2)),Clean(Text(reader,3)),Number(reader,4),Clean(Text(reader,5)),Clean(Text(reader,6)),Clean(Text(reader,7)),Convert.ToInt32(reader.GetValue(8)is DBNull?0:reader.GetValue(8),System.Globalization.CultureInfo.InvariantCulture),Number(reader,9),Number(reader,10),Number(reader,11),Number(reader,12),Number(reader,13),Number(reader,14),Text(reader,15),reader.GetValue(16)is DBNull?DateTime.MinValue:Convert.ToDateTime(reader.GetValue(16),System.Globalization.CultureInfo.InvariantCulture)));
        return rows;
    }
    /// <summary>
    /// Idempotent schema setup: each CREATE is guarded by OBJECT_ID and each ALTER by COL_LENGTH,
    /// so repeated calls change nothing once the schema is current. Added NOT NULL columns carry
    /// named defaults so tables that already hold rows can take them.
    /// </summary>
    static async Task EnsureTablesAsync(SqlConnection cn,CancellationToken token=default)
    {
        // The ALTERs must follow the CREATEs: a freshly created JWProductCenterDownloadState lacks
        // LastServerTimeUtc and LastChangeId, and a fresh JWProductCenterSharedCache lacks
        // FieldHash and LastChangeId, so both rely on the later ALTERs even on a first run.
        using var cmd=new SqlCommand("IF OBJECT_ID(N'JWProductCenterRegion',N'U') IS NULL CREATE TABLE JWProductCenterRegion(Id int IDENTITY(1,1) PRIMARY KEY,Province nvarchar(40) NOT NULL DEFAULT N'',City nvarchar(40) NOT NULL DEFAULT N'',District nvarchar(40) NOT NULL DEFAULT N'',Town nvarchar(60) NOT NULL DEFAULT N'',UpdatedAt datetime NOT NULL DEFAULT GETDATE()); IF OBJECT_ID(N'JWProductCenterSyncState',N'U') IS NULL CREATE TABLE JWProductCenterSyncState(Id int IDENTITY(1,1) PRIMARY KEY,LastSuccessAt datetime NULL,UpdatedAt datetime NOT NULL DEFAULT GETDATE()); IF OBJECT_ID(N'JWProductCenterUploadItem',N'U') IS NULL CREATE TABLE JWProductCenterUploadItem(Barcode varchar(40) NOT NULL PRIMARY KEY,ContentHash varchar(64) NOT NULL DEFAULT '',LastUploadedAt datetime NULL,LastSeenAt datetime NOT NULL DEFAULT GETDATE(),UpdatedAt datetime NOT NULL DEFAULT GETDATE()); IF OBJECT_ID(N'JWProductCenterDownloadState',N'U') IS NULL CREATE TABLE JWProductCenterDownloadState(Id int NOT NULL PRIMARY KEY,DataGeneration varchar(80) NOT NULL DEFAULT '',LastChangeVersion bigint NOT NULL DEFAULT 0,SnapshotVersion bigint NOT NULL DEFAULT 0,SnapshotReady bit NOT NULL DEFAULT 0,LastSuccessAt datetime NULL,UpdatedAt datetime NOT NULL DEFAULT GETDATE()); IF OBJECT_ID(N'JWProductCenterDownloadState',N'U') IS NOT NULL AND COL_LENGTH(N'JWProductCenterDownloadState',N'SnapshotReady') IS NULL ALTER TABLE JWProductCenterDownloadState ADD SnapshotReady bit NOT NULL CONSTRAINT DF_JWProductCenterDownloadState_SnapshotReady DEFAULT 0; IF OBJECT_ID(N'JWProductCenterDownloadState',N'U') IS NOT NULL AND COL_LENGTH(N'JWProductCenterDownloadState',N'LastServerTimeUtc') IS NULL ALTER TABLE JWProductCenterDownloadState ADD LastServerTimeUtc varchar(40) NOT NULL CONSTRAINT DF_JWProductCenterDownloadState_LastServerTimeUtc DEFAULT ''; IF OBJECT_ID(N'JWProductCenterDownloadState',N'U') IS NOT NULL AND COL_LENGTH(N'JWProductCenterDownloadState',N'LastChangeId') IS NULL ALTER TABLE JWProductCenterDownloadState ADD LastChangeId bigint NOT NULL CONSTRAINT DF_JWProductCenterDownloadState_LastChangeId DEFAULT 0; IF OBJECT_ID(N'JWProductCenterActionLog',N'U') IS NULL CREATE TABLE JWProductCenterActionLog(Id int IDENTITY(1,1) PRIMARY KEY,Employee int NOT NULL DEFAULT 0,ActionName nvarchar(40) NOT NULL DEFAULT N'',Barcode nvarchar(40) NOT NULL DEFAULT N'',Detail nvarchar(500) NOT NULL DEFAULT N'',CreatedAt datetime NOT NULL DEFAULT GETDATE()); IF OBJECT_ID(N'JWProductCenterLoadSample',N'U') IS NULL CREATE TABLE JWProductCenterLoadSample(Id int IDENTITY(1,1) PRIMARY KEY,SampledAt datetime NOT NULL DEFAULT GETDATE(),ConnectionCount int NOT NULL DEFAULT 0,ActiveCount int NOT NULL DEFAULT 0,BlockedCount int NOT NULL DEFAULT 0,MachineName nvarchar(80) NOT NULL DEFAULT N''); IF OBJECT_ID(N'JWProductCenterSharedCache',N'U') IS NULL CREATE TABLE JWProductCenterSharedCache(Id int IDENTITY(1,1) PRIMARY KEY,Barcode varchar(40) NOT NULL UNIQUE,ProductName nvarchar(120) NOT NULL DEFAULT N'',Specification nvarchar(80) NOT NULL DEFAULT N'',Unit nvarchar(20) NOT NULL DEFAULT N'',PackQuantity decimal(18,4) NOT NULL DEFAULT 0,Brand nvarchar(80) NOT NULL DEFAULT N'',Origin nvarchar(80) NOT NULL DEFAULT N'',MaterialDescription nvarchar(200) NOT NULL DEFAULT N'',Score int NOT NULL DEFAULT 0,PurchaseMin decimal(18,4) NOT NULL DEFAULT 0,PurchaseAverage decimal(18,4) NOT NULL DEFAULT 0,PurchaseMax decimal(18,4) NOT NULL DEFAULT 0,RetailMin decimal(18,4) NOT NULL DEFAULT 0,RetailAverage decimal(18,4) NOT NULL DEFAULT 0,RetailMax decimal(18,4) NOT NULL DEFAULT 0,PlatformUpdatedAt varchar(40) NOT NULL DEFAULT '',CacheGeneration varchar(80) NOT NULL DEFAULT '',DownloadedAt datetime NOT NULL DEFAULT GETDATE()); IF OBJECT_ID(N'JWProductCenterSharedCache',N'U') IS NOT NULL AND COL_LENGTH(N'JWProductCenterSharedCache',N'PackQuantity') IS NULL ALTER TABLE JWProductCenterSharedCache ADD PackQuantity decimal(18,4) NOT NULL CONSTRAINT DF_JWProductCenterSharedCache_PackQuantity DEFAULT 0; IF OBJECT_ID(N'JWProductCenterSharedCache',N'U') IS NOT NULL AND COL_LENGTH(N'JWProductCenterSharedCache',N'CacheGeneration') IS NULL ALTER TABLE JWProductCenterSharedCache ADD CacheGeneration varchar(80) NOT NULL CONSTRAINT DF_JWProductCenterSharedCache_CacheGeneration DEFAULT ''; IF OBJECT_ID(N'JWProductCenterSharedCache',N'U') IS NOT NULL AND COL_LENGTH(N'JWProductCenterSharedCache',N'FieldHash') IS NULL ALTER TABLE JWProductCenterSharedCache ADD FieldHash varchar(128) NOT NULL CONSTRAINT DF_JWProductCenterSharedCache_FieldHash DEFAULT ''; IF OBJECT_ID(N'JWProductCenterSharedCache',N'U') IS NOT NULL AND COL_LENGTH(N'JWProductCenterSharedCache',N'LastChangeId') IS NULL ALTER TABLE JWProductCenterSharedCache ADD LastChangeId bigint NOT NULL CONSTRAINT DF_JWProductCenterSharedCache_LastChangeId DEFAULT 0",cn);await cmd.ExecuteNonQueryAsync(token);
        // The purchase upload state table is keyed by DatabaseId rather than an identity, so one
        // row per database id can exist.
        using var purchaseState=new SqlCommand("IF OBJECT_ID(N'JWProductPurchaseUploadState',N'U') IS NULL CREATE TABLE JWProductPurchaseUploadState(DatabaseId varchar(80) NOT NULL PRIMARY KEY,LastCursorAt datetime NOT NULL DEFAULT '19000101',LastSuccessAt datetime NULL,LastItemCount int NOT NULL DEFAULT 0,UpdatedAt datetime NOT NULL DEFAULT GETDATE())",cn);await purchaseState.ExecuteNonQueryAsync(token);
    }
    /// <summary>
    /// Reads the single download-state row (Id=1). With no row it returns empty generation and
    /// server time, change id 0 and not ready; a null change id reads as 0 and a null SnapshotReady
    /// as false.
    /// </summary>
    static async Task<DownloadState> ReadDownloadStateAsync(SqlConnection cn,CancellationToken token)
    {
        using var cmd=new SqlCommand("SELECT TOP 1 DataGeneration,LastServerTimeUtc,LastChangeId,SnapshotReady FROM JWProductCenterDownloadState WHERE Id=1",cn);using var reader=await cmd.ExecuteReaderAsync(token);
        return await reader.ReadAsync(token)?new DownloadState(Text(reader,0),Text(reader,1),reader.GetValue(2)is DBNull?0:Convert.ToInt64(reader.GetValue(2),System.Globalization.CultureInfo.InvariantCulture),!(reader.GetValue(3)is DBNull)&&Convert.ToBoolean(reader.GetValue(3),System.Globalization.CultureInfo.InvariantCulture)):new DownloadState("","",0,false);
    }
    /// <summary>
    /// True when at least one cache row carries a CacheGeneration other than the given one; an
    /// empty cache yields false.
    /// </summary>
    static async Task<bool> HasForeignGenerationAsync(SqlConnection cn,string generation,CancellationToken token)
    {
        using var cmd=new SqlCommand("SELECT TOP 1 1 FROM JWProductCenterSharedCache WHERE CacheGeneration<>@generation",cn);
        cmd.Parameters.AddWithValue("@generation",generation);
        var value=await cmd.ExecuteScalarAsync(token);
        // ExecuteScalarAsync returns null when the SELECT yields no row, which is the only false
        // case.
        return value!=null;
    }
    /// <summary>
    /// Upserts row Id=1 on the caller's connection and transaction. SnapshotReady mirrors
    /// completed, and LastSuccessAt is stamped only when completed is true; otherwise an update
    /// keeps the previous value and an insert leaves it null.
    /// </summary>
    static async Task WriteDownloadStateAsync(SqlConnection cn,SqlTransaction tx,string generation,string serverTimeUtc,long changeId,bool completed,CancellationToken token)
    {
        const string SQL="IF EXISTS(SELECT 1 FROM JWProductCenterDownloadState WHERE Id=1) UPDATE JWProductCenterDownloadState SET DataGeneration=@generation,LastServerTimeUtc=@serverTimeUtc,LastChangeId=@changeId,SnapshotReady=@completed,LastSuccessAt=CASE WHEN @completed=1 THEN GETDATE() ELSE LastSuccessAt END,UpdatedAt=GETDATE() WHERE Id=1 ELSE INSERT INTO JWProductCenterDownloadState(Id,DataGeneration,LastServerTimeUtc,LastChangeId,SnapshotReady,LastSuccessAt,UpdatedAt) VALUES(1,@generation,@serverTimeUtc,@changeId,@completed,CASE WHEN @completed=1 THEN GETDATE() ELSE NULL END,GETDATE())";
        using var cmd=new SqlCommand(SQL,cn,tx);
        // completed is bound as 1 or 0 so the CASE WHEN @completed=1 branches compare against an
        // integer.
        cmd.Parameters.AddWithValue("@generation",generation);cmd.Parameters.AddWithValue("@serverTimeUtc",serverTimeUtc);cmd.Parameters.AddWithValue("@changeId",changeId);cmd.Parameters.AddWithValue("@completed",completed?1:0);
        await cmd.ExecuteNonQueryAsync(token);
    }
    /// <summary>
    /// Builds but does not run an upsert keyed on Barcode for one JSON item; the caller executes
    /// and disposes the command inside its transaction. Score and the price columns are not
    /// written, so an update keeps their values and an insert leaves them at their defaults of 0.
    /// </summary>
    static SqlCommand CreateCacheUpsertCommand(SqlConnection cn,SqlTransaction tx,JsonElement x,string barcode,string generation)
    {
        const string SQL="IF EXISTS(SELECT 1 FROM JWProductCenterSharedCache WHERE Barcode=@barcode) UPDATE JWProductCenterSharedCache SET ProductName=@name,Specification=@spec,Unit=@unit,PackQuantity=@pack,Brand=@brand,Origin=@origin,MaterialDescription=@material,PlatformUpdatedAt=@platformAt,CacheGeneration=@generation,FieldHash=@fieldHash,LastChangeId=@changeId,DownloadedAt=GETDATE() WHERE Barcode=@barcode ELSE INSERT INTO JWProductCenterSharedCache(Barcode,ProductName,Specification,Unit,PackQuantity,Brand,Origin,MaterialDescription,PlatformUpdatedAt,CacheGeneration,FieldHash,LastChangeId,DownloadedAt) VALUES(@barcode,@name,@spec,@unit,@pack,@brand,@origin,@material,@platformAt,@generation,@fieldHash,@changeId,GETDATE())";
        var cmd=new SqlCommand(SQL,cn,tx);
        // updatedAtUtc is read first, with the updatedAt value passed as its fallback; generation
        // is stamped on every written row so HasForeignGenerationAsync can later spot rows from
        // another generation.
        cmd.Parameters.AddWithValue("@barcode",barcode);cmd.Parameters.AddWithValue("@name",Text(x,"name",""));cmd.Parameters.AddWithValue("@spec",Text(x,"specification",""));cmd.Parameters.AddWithValue("@unit",Text(x,"unit",""));cmd.Parameters.AddWithValue("@pack",Decimal(x,"packageQuantity"));cmd.Parameters.AddWithValue("@brand",Text(x,"brand",""));cmd.Parameters.AddWithValue("@origin",Text(x,"origin",""));cmd.Parameters.AddWithValue("@material",Text(x,"materialDescription",""));cmd.Parameters.AddWithValue("@platformAt",Text(x,"updatedAtUtc",Text(x,"updatedAt","")));cmd.Parameters.AddWithValue("@generation",generation);cmd.Parameters.AddWithValue("@fieldHash",Text(x,"fieldHash",""));cmd.Parameters.AddWithValue("@changeId",Long(x,"changeId"));
        return cmd;
    }
    /// <summary>
    /// Maps a jm0tab code of the given type to its trimmed name; codes of 0 or below return ""
    /// without querying, and a missing row also ends up as "".
    /// </summary>
    static async Task<string> LookupDictionaryNameAsync(SqlConnection cn,int type,long code,CancellationToken token)
    {
        // The query runs without a transaction, so this is meant for reads outside the
        // dictionary-creating path.
        if(code<=0)return "";using var cmd=new SqlCommand("SELECT TOP 1 RTRIM([m_]) FROM jm0tab WITH(NOLOCK) WHERE [l_]=@type AND [d_]=@code",cn);cmd.Parameters.AddWithValue("@type",type);cmd.Parameters.AddWithValue("@code",code);
        return (Convert.ToString(await cmd.ExecuteScalarAsync(token),System.Globalization.CultureInfo.InvariantCulture)??"").Trim();
    }
    /// <summary>
    /// Finds an existing code for a name, matching the trimmed input against RTRIM([m_]); a null or
    /// blank name returns 0 without a query, as does a name with no match.
    /// </summary>
    static async Task<long> ExistingDictionaryCodeAsync(SqlConnection cn,SqlTransaction tx,int type,string name,CancellationToken token)
    {
        var value=(name??"").Trim();if(value.Length==0)return 0;
        using var cmd=new SqlCommand("SELECT TOP 1 [d_] FROM jm0tab WITH(NOLOCK) WHERE [l_]=@type AND RTRIM([m_])=@name",cn,tx);cmd.Parameters.AddWithValue("@type",type);cmd.Parameters.AddWithValue("@name",value);
        var found=await cmd.ExecuteScalarAsync(token);return found is null or DBNull?0:Convert.ToInt64(found,System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Returns the existing code for the name or inserts a new one. The MAX query holds UPDLOCK and
    /// HOLDLOCK on that type's rows until tx ends, so two callers adding names of the same type
    /// take turns instead of both getting the same number; the caller must commit or roll back to
    /// release them.
    /// </summary>
    static async Task<long> ResolveOrCreateDictionaryCodeAsync(SqlConnection cn,SqlTransaction tx,int type,string name,CancellationToken token)
    {
        var value=(name??"").Trim();if(value.Length==0)return 0;
        var existing=await ExistingDictionaryCodeAsync(cn,tx,type,value,token);if(existing>0)return existing;
        // The next code is the highest code of this type plus one, e.g. highest 37 gives 38, and a
        // type with no rows gives 1.
        long next;using(var max=new SqlCommand("SELECT ISNULL(MAX([d_]),0)+1 FROM jm0tab WITH(UPDLOCK,HOLDLOCK) WHERE [l_]=@type",cn,tx)){max.Parameters.AddWithValue("@type",type);next=Convert.ToInt64(await max.ExecuteScalarAsync(token),System.Globalization.CultureInfo.InvariantCulture);}
        // Codes stop at 9999: a highest code of 9999 gives next 10000 and throws; type 14 picks
        // one label for the message and any other type the other.
        if(next>9999)throw new InvalidOperationException((type==14?"品牌":"产地")+"编号已超过9999，无法自动新增："+value);
        using var insert=new SqlCommand("INSERT INTO jm0tab([l_],[d_],[m_]) VALUES(@type,@code,@name)",cn,tx);insert.Parameters.AddWithValue("@type",type);insert.Parameters.AddWithValue("@code",next);insert.Parameters.AddWithValue("@name",value);await insert.ExecuteNonQueryAsync(token);return next;
    }
    /// <summary>
    /// Cuts value to the declared length of the named jsptab column, reading system catalogs to
    /// find that length. Legacy connections read syscolumns/systypes and others read
    /// sys.columns/sys.types; both report lengths in bytes.
    /// </summary>
    static async Task<string> FitTextAsync(SqlConnection cn,SqlTransaction tx,string column,string value,CancellationToken token)
    {
        using var cmd=new SqlCommand(cn.IsLegacy
            ? "SELECT t.name,c.length FROM dbo.syscolumns c JOIN dbo.systypes t ON c.xusertype=t.xusertype WHERE c.id=OBJECT_ID('jsptab') AND c.name=@column"
            : "SELECT t.name,c.max_length FROM sys.columns c JOIN sys.types t ON c.user_type_id=t.user_type_id WHERE c.object_id=OBJECT_ID('jsptab') AND c.name=@column",
            cn,tx);cmd.Parameters.AddWithValue("@column",column);using var reader=await cmd.ExecuteReaderAsync(token);
        // An unknown column name returns the value unchanged.
        if(!await reader.ReadAsync(token))return value;
        var type=(Convert.ToString(reader.GetValue(0),System.Globalization.CultureInfo.InvariantCulture)??"").Trim();var raw=Convert.ToInt32(reader.GetValue(1),System.Globalization.CultureInfo.InvariantCulture);
        // Lengths of 0 or below and text/ntext are left unlimited; nvarchar/nchar lengths are
        // halved to get characters, e.g. nvarchar(40) reports 80 and allows 40, so a 50-character
        // value keeps its first 40.
        if(raw<=0||type=="text"||type=="ntext")return value;var max=type is "nvarchar" or "nchar"?raw/2:raw;return value.Length<=max?value:value.Substring(0,max);
    }
    /// <summary>
    /// Appends one action log row outside any transaction, ensuring the tables first so it can be
    /// called before any other method; a null barcode or detail is stored as an empty string.
    /// </summary>
    static async Task WriteActionLogAsync(SqlConnection cn,int employee,string action,string barcode,string detail,CancellationToken token)
    {
        await EnsureTablesAsync(cn,token);using var cmd=new SqlCommand("INSERT INTO JWProductCenterActionLog(Employee,ActionName,Barcode,Detail,CreatedAt) VALUES(@employee,@action,@barcode,@detail,GETDATE())",cn);
        cmd.Parameters.AddWithValue("@employee",employee);cmd.Parameters.AddWithValue("@action",action);cmd.Parameters.AddWithValue("@barcode",barcode??"");cmd.Parameters.AddWithValue("@detail",detail??"");
        await cmd.ExecuteNonQueryAsync(token);
    }
    static async Task SaveSyncTimeAsync(SqlConnection cn,CancellationToken token)
    {
        // The UPDATE has no WHERE clause, so every row is stamped; the INSERT runs only when the
        // table is empty, so it usually holds a single row.
        using var cmd=new SqlCommand(@"IF EXISTS(SELECT 1 FROM JWProductCenterSyncState) UPDATE JWProductCenterSyncState SET LastSuccessAt=GETDATE(),UpdatedAt=GETDATE() ELSE INSERT JWProductCenterSyncState(LastSuccessAt,UpdatedAt) VALUES(GETDATE(),GETDATE())",cn);
        await cmd.ExecuteNonQueryAsync(token);
    }
    static async Task<Dictionary<string,string>> LoadUploadHashesAsync(SqlConnection cn,CancellationToken token)
    {
        // Builds a barcode to content hash map that ignores case; empty barcodes are skipped, and
        // barcodes that differ only by case collapse to the last one read.
        var result=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);using var cmd=new SqlCommand("SELECT Barcode,ContentHash FROM JWProductCenterUploadItem WITH(NOLOCK)",cn){CommandTimeout=60};using var reader=await cmd.ExecuteReaderAsync(token);while(await reader.ReadAsync(token)){var barcode=Text(reader,0);if(barcode.Length>0)result[barcode]=Text(reader,1);}return result;
    }
    static async Task SaveUploadedHashesAsync(SqlConnection cn,IEnumerable<ProductUploadRow> rows,CancellationToken token)
    {
        // All rows share one transaction: if any upsert fails, every earlier write in this call is
        // rolled back and the exception is rethrown; an empty rows sequence commits an empty
        // transaction.
        using var tx=await cn.BeginTransactionAsync(token);
        // Each row is upserted by Barcode, setting the hash and stamping the upload, seen and
        // update times together.
        try{foreach(var row in rows){using var cmd=new SqlCommand("IF EXISTS(SELECT 1 FROM JWProductCenterUploadItem WHERE Barcode=@barcode) UPDATE JWProductCenterUploadItem SET ContentHash=@hash,LastUploadedAt=GETDATE(),LastSeenAt=GETDATE(),UpdatedAt=GETDATE() WHERE Barcode=@barcode ELSE INSERT INTO JWProductCenterUploadItem(Barcode,ContentHash,LastUploadedAt,LastSeenAt,UpdatedAt) VALUES(@barcode,@hash,GETDATE(),GETDATE(),GETDATE())",cn,tx);cmd.Parameters.AddWithValue("@barcode",row.Barcode);cmd.Parameters.AddWithValue("@hash",row.ContentHash);await cmd.ExecuteNonQueryAsync(token);}
            await tx.CommitAsync(token);}catch{await tx.RollbackAsync(token);throw;}
    }
}
