/*
 * Settings and maintenance actions for the main view model. Each save method checks the caller's
 * role and that `_connectionParameters` is set, then opens a fresh connection from
 * `_connectionFactory`. It writes one settings row, or the `jm0tab` row, and then copies the new
 * value into a view-model property so the UI reflects it without reloading. Deputy permissions are
 * read from the in-memory `_globalPermissions` dictionary and written back inside one transaction.
 * The other methods undo the last import, scan the local subnet with ping and reverse DNS, and
 * back up registration tables locally before trying a cloud upload. They also list user tables and
 * permission-card people, and rebuild one table's indexes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvveVik.Application.DTOs;
using EvveVik.Application.Interfaces;
using EvveVik.App.Collections;
using Microsoft.Win32;
using ExcelDataReader;
using System.Data;
using System.Net;
using System.Net.NetworkInformation;
using EvveVik.Application.LegacySql;

namespace EvveVik.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public async Task SaveDeepSeekApiKeyAsync(string apiKey, CancellationToken token = default)
    {
        // `&&` binds tighter than `||`, so this reads as (not chief and role not 200) or no
        // connection: a chief manager or role 200 passes, provided connection parameters exist.
        if (!IsChiefManager && CurrentEmployeeRole != 200 || _connectionParameters is null) throw new InvalidOperationException("只有总管、副管或已登录的维护人员可以设置 DeepSeek API Key。");
        apiKey=apiKey.Trim();
        // An all-blank key trims to empty, skips the prefix check and is stored as an empty
        // string, which clears the setting; any other key must start with "sk-", ignoring case.
        if(apiKey.Length>0&&!apiKey.StartsWith("sk-",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("DeepSeek API Key 格式不正确，应以 sk- 开头。");
        var encrypted=apiKey.Length==0?string.Empty:EncryptSharedPassword(apiKey);
        await using var cn=await _connectionFactory.CreateConnectionAsync(_connectionParameters,token);
        await using var cmd=new SqlCommand("UPDATE JWImporterSettings SET SettingValue=@v,UpdatedAt=GETDATE(),UpdatedBy=@u WHERE SettingKey=N'AI.DeepSeekApiKey'",cn);
        // `UpdatedBy` falls back to 0 when `EmployeeNumber` is not numeric, whereas the other save
        // methods use `int.Parse` and would throw.
        cmd.Parameters.AddWithValue("@v",encrypted);cmd.Parameters.AddWithValue("@u",int.TryParse(EmployeeNumber,out var uid)?uid:0);
        await cmd.ExecuteNonQueryAsync(token);
        // The property keeps the plaintext key while the table holds the encrypted form; the
        // affected-row count is not checked, so the property changes even if no
        // `AI.DeepSeekApiKey` row exists.
        DeepSeekApiKey=apiKey;
    }

    /// <summary>
    /// A feature counts as open to deputies only when its stored value equals "ALL", ignoring case;
    /// a missing key defaults to "100,200" and any other value such as "100" also maps to false.
    /// </summary>
    public IReadOnlyDictionary<string,bool> GetDeputyPermissionSettings()=>new Dictionary<string,bool>{
        ["ImportNewProductOrder"]=_globalPermissions.GetValueOrDefault("ImportNewProductOrder","100,200").Equals("ALL",StringComparison.OrdinalIgnoreCase),
        ["ProcessPrices"]=_globalPermissions.GetValueOrDefault("ProcessPrices","100,200").Equals("ALL",StringComparison.OrdinalIgnoreCase),
        ["ManagePackaging"]=_globalPermissions.GetValueOrDefault("ManagePackaging","100,200").Equals("ALL",StringComparison.OrdinalIgnoreCase),
        ["UndoImport"]=_globalPermissions.GetValueOrDefault("UndoImport","100,200").Equals("ALL",StringComparison.OrdinalIgnoreCase),
        ["ExternalTools"]=_globalPermissions.GetValueOrDefault("ExternalTools","100,200").Equals("ALL",StringComparison.OrdinalIgnoreCase)
    };
    public async Task SaveDeputyPermissionSettingsAsync(IReadOnlyDictionary<string,bool> settings,CancellationToken token=default)
    {
        if(!IsChiefManager||_connectionParameters is null)throw new InvalidOperationException("只有总管可以修改功能权限参数。");
        await using var cn=await _connectionFactory.CreateConnectionAsync(_connectionParameters,token);
        await using var tx=await cn.BeginTransactionAsync(token);
        try
        {
            // The snapshot is taken once before the loop, so each requested value is compared with
            // the state at method start.
            var current=GetDeputyPermissionSettings();
            foreach(var item in settings)
            {
                // 没改动的项不重写：否则只允许总管的“100”（外部工具默认）一保存就变成“100,200”
                if(current.TryGetValue(item.Key,out var was)&&was==item.Value)continue;
                // True is stored as "ALL" and false as "100,200", under the key "Permission." plus
                // the item name, e.g. "Permission.UndoImport".
                var value=item.Value?"ALL":"100,200";
                await using var cmd=new SqlCommand("UPDATE JWImporterSettings SET SettingValue=@v,UpdatedAt=GETDATE(),UpdatedBy=@u WHERE SettingKey=@k",cn,tx);
                cmd.Parameters.AddWithValue("@v",value);cmd.Parameters.AddWithValue("@u",int.Parse(EmployeeNumber));cmd.Parameters.AddWithValue("@k","Permission."+item.Key);
                // The cache entry is updated as each row is written, so
                // `RefreshPermissionProperties` after the commit sees the new values.
                await cmd.ExecuteNonQueryAsync(token);_globalPermissions[item.Key]=value;
            }
            await tx.CommitAsync(token);RefreshPermissionProperties();StatusMessage="全局权限参数已保存，其他电脑下次登录立即生效。";
        }
        catch{await tx.RollbackAsync();throw;}
    }

    public async Task SaveProductModeAsync(bool sameBarcode,bool multipleSuppliers,CancellationToken token=default)
    {
        if(!IsChiefManager&&CurrentEmployeeRole!=200||_connectionParameters is null)throw new InvalidOperationException("只有总管、副管或已登录的维护人员可以修改参数。");
        await using var cn=await _connectionFactory.CreateConnectionAsync(_connectionParameters,token);
        // The value is read as text, treated as empty when NULL, and padded with '0' to 20
        // characters; then character 19 (1-based) becomes the multi-supplier flag and character 20
        // the same-barcode flag. For example, "1010" becomes "1010" plus sixteen zeros, then ends
        // "10" for multi=true, same=false. Values longer than 20 keep everything except those two
        // characters.
        await using var cmd=new SqlCommand("UPDATE jm0tab SET [m_]=STUFF(STUFF(CASE WHEN LEN(ISNULL(CAST([m_] AS varchar(4000)),''))<20 THEN ISNULL(CAST([m_] AS varchar(4000)),'')+REPLICATE('0',20-LEN(ISNULL(CAST([m_] AS varchar(4000)),''))) ELSE CAST([m_] AS varchar(4000)) END,19,1,@multi),20,1,@same) WHERE [l_]=3 AND [d_]=2",cn);
        cmd.Parameters.AddWithValue("@multi",multipleSuppliers?"1":"0");cmd.Parameters.AddWithValue("@same",sameBarcode?"1":"0");
        // Zero affected rows means the configuration row is absent; the method throws before
        // touching the properties.
        if(await cmd.ExecuteNonQueryAsync(token)==0)throw new InvalidOperationException("佳为系统参数 jm0tab 中没有找到 l_=3、d_=2 的配置行。");
        SameBarcodeSeries=sameBarcode;MultipleSuppliersPerProduct=multipleSuppliers;
    }
    public async Task SaveImportPricePermissionAsync(int code,CancellationToken token=default)
    {
        if(!IsChiefManager&&CurrentEmployeeRole!=200||_connectionParameters is null)throw new InvalidOperationException("只有总管、副管或已登录的维护人员可以修改参数。");
        // Only these six codes are accepted; `ToString("00")` stores them as two digits, so 2
        // becomes "02" and 0 becomes "00".
        if(code is not(0 or 2 or 10 or 12 or 20 or 22))throw new InvalidOperationException("导入改价参数无效。");
        await using var cn=await _connectionFactory.CreateConnectionAsync(_connectionParameters,token);
        await using var cmd=new SqlCommand("UPDATE JWImporterSettings SET SettingValue=@v,UpdatedAt=GETDATE(),UpdatedBy=@u WHERE SettingKey=N'Import.GdjMode'",cn);
        cmd.Parameters.AddWithValue("@v",code.ToString("00"));cmd.Parameters.AddWithValue("@u",int.Parse(EmployeeNumber));
        await cmd.ExecuteNonQueryAsync(token);ImportPricePermissionCode=code;
    }

    public async Task SaveImportNewProductModeAsync(bool enabled,CancellationToken token=default)
    {
        // Unlike the other parameter saves, role 200 alone does not pass here; only the chief
        // manager may change this.
        if(!IsChiefManager||_connectionParameters is null)throw new InvalidOperationException("只有总管或已登录的维护人员可以修改新品单导入参数。");
        await using var cn=await _connectionFactory.CreateConnectionAsync(_connectionParameters,token);
        await using var cmd=new SqlCommand("UPDATE JWImporterSettings SET SettingValue=@v,UpdatedAt=GETDATE(),UpdatedBy=@u WHERE SettingKey=N'Import.NewProductOrder'",cn);
        cmd.Parameters.AddWithValue("@v",enabled?"1":"0");cmd.Parameters.AddWithValue("@u",int.Parse(EmployeeNumber));
        await cmd.ExecuteNonQueryAsync(token);ImportNewProductOrder=enabled;
    }

    public async Task UndoLastImportAsync(CancellationToken cancellationToken = default)
    {
        if (!CanUndoLastImport || CurrentPlan is null || _connectionParameters is null)
        {
            // The method returns quietly instead of throwing when there is nothing to undo.
            StatusMessage = "当前没有可以撤销的导入。";
            return;
        }
        IsBusy = true;
        try
        {
            await using var connection = await _connectionFactory.CreateConnectionAsync(_connectionParameters, cancellationToken);
            // The spread passes a new array of the imported rows, so clearing `ImportedRows` below
            // does not empty what the service received. On failure the catch leaves the undo flag
            // and rows in place, allowing a retry.
            var deleted = await _importService.UndoAsync(connection, CurrentPlan, [.. ImportedRows], cancellationToken);
            CanUndoLastImport = false;
            CurrentFileImported = false;
            ImportedRows.Clear();
            ShowingImportedRows = false;
            StatusMessage = $"已撤销本次导入，共删除 {deleted} 条刚导入的资料。";
        }
        catch (Exception ex)
        {
            StatusMessage = "撤销失败：" + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task ScanActiveIpsAsync(CancellationToken token = default)
    {
        // Sets the flag to 1 and returns the old value; a nonzero result means another scan
        // already holds it. The finally block resets it to 0.
        if (Interlocked.Exchange(ref _ipScanRunning, 1) != 0) { StatusMessage = "局域网扫描正在进行，请稍候。"; return; }
        try
        {
            ExternalResults.Clear();
            // A null address gives an empty array, which fails the four-octet check below.
            var localIp = FindLanIpv4Address()?.Split('.') ?? Array.Empty<string>();
            if (localIp.Length != 4) { StatusMessage = "没有找到可用的局域网 IPv4 地址，请检查网线或网络连接。"; return; }
            var prefix = $"{localIp[0]}.{localIp[1]}.{localIp[2]}.";
            StatusMessage = "正在扫描 " + prefix + "1-254，并解析电脑名…";
            var active = (await Task.WhenAll(Enumerable.Range(1, 254).Select(async i =>
            {
                // Results are ordered by the numeric last octet, so .2 comes before .10, unlike
                // string ordering.
                try { token.ThrowIfCancellationRequested(); using var ping = new System.Net.NetworkInformation.Ping(); var r = await ping.SendPingAsync(prefix + i, 400); return r.Status == System.Net.NetworkInformation.IPStatus.Success ? prefix + i : null; }
                catch { return null; }
            }))).Where(x => x is not null).Select(x => x!).OrderBy(x => System.Net.IPAddress.Parse(x).GetAddressBytes()[3]).ToArray();
            // 电脑名解析带超时：最多并发 24 个，最慢 1.2 秒；没取到仍保留 IP。
            using var dnsLimit=new SemaphoreSlim(24);
            var results = await Task.WhenAll(active.Select(async ip =>
            {
                // This wait is outside the inner try, so cancellation here reaches the outer catch
                // and reports the scan as failed.
                await dnsLimit.WaitAsync(token);
                try
                {
                    // `WaitAsync` caps each lookup at 1.2 seconds; a timeout throws into the
                    // catch, which keeps the IP with a placeholder. A host name equal to the IP is
                    // also treated as unresolved.
                    var entry=await Dns.GetHostEntryAsync(ip).WaitAsync(TimeSpan.FromMilliseconds(1200),token);
                    var host=(entry.HostName??string.Empty).Trim().TrimEnd('.');
                    return host.Length>0&&!string.Equals(host,ip,StringComparison.OrdinalIgnoreCase)?ip+"    "+host:ip+"    （未取得电脑名）";
                }
                catch { return ip+"    （未取得电脑名）"; }
                finally { dnsLimit.Release(); }
            }));
            // `Task.WhenAll` returns results in input order, so the octet ordering above is
            // preserved.
            ExternalResults.ReplaceRange(results);
            StatusMessage = $"局域网扫描完成，发现 {ExternalResults.Count} 台在线设备；已显示 IP 和可解析的电脑名。";
        }
        catch (Exception ex) { StatusMessage = "局域网扫描失败：" + ex.Message; }
        finally { Interlocked.Exchange(ref _ipScanRunning, 0); }
    }
    private string? FindLanIpv4Address()
    {
        // 优先使用有默认网关的网卡上的 IPv4 地址，跳过回环和 169.254 本地链路地址。
        try
        {
            var candidates = NetworkInterface.GetAllNetworkInterfaces()
                .Where(x=>x.OperationalStatus==OperationalStatus.Up&&x.NetworkInterfaceType!=NetworkInterfaceType.Loopback)
                .SelectMany(x=>x.GetIPProperties().UnicastAddresses.Select(a=>new{Address=a.Address,HasGateway=x.GetIPProperties().GatewayAddresses.Any(g=>g.Address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork&&!g.Address.Equals(IPAddress.Any))}))
                .Where(x=>x.Address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork&&!IPAddress.IsLoopback(x.Address)&&!x.Address.ToString().StartsWith("169.254.",StringComparison.Ordinal))
                .OrderByDescending(x=>x.HasGateway)
                .ToArray();
            if(candidates.Length>0)return candidates[0].Address.ToString();
        }catch{}
        // 后备：使用当前门店服务器地址中的 IPv4。
        var stored=(SelectedStore?.LocalAddress??string.Empty).Split(new[]{'\\',','})[0].Trim();
        return System.Net.IPAddress.TryParse(stored,out var parsed)&&parsed.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?stored:null;
    }

    public async Task BackupRegistrationAsync(CancellationToken token = default)
    {
        if (_connectionParameters is null) throw new InvalidOperationException("数据库未连接。");
        await using var cn = await _connectionFactory.CreateConnectionAsync(_connectionParameters, token);
        await using var tx = await cn.BeginTransactionAsync(token);
        try
        {
            // The batch drops any earlier backup tables, including `_zcbfb`, then recreates the
            // two backups with `SELECT INTO`. It runs in one transaction, so a failure rolls back
            // and rethrows before the cloud step.
            const string sql=
                "IF OBJECT_ID(N'__jbrtabzcbak',N'U') IS NOT NULL DROP TABLE [__jbrtabzcbak]; " +
                "IF OBJECT_ID(N'__jqxtabzcbak',N'U') IS NOT NULL DROP TABLE [__jqxtabzcbak]; " +
                "IF OBJECT_ID(N'_zcbfb',N'U') IS NOT NULL DROP TABLE [_zcbfb]; " +
                "SELECT * INTO [__jbrtabzcbak] FROM [jbrtab] WHERE [bx#] IN(0,10000,20000); " +
                "SELECT * INTO [__jqxtabzcbak] FROM [jqxtab] WHERE [q#]=7;";
            await using var cmd=new SqlCommand(sql,cn,tx){CommandTimeout=60};
            await cmd.ExecuteNonQueryAsync(token);
            await tx.CommitAsync(token);
            StatusMessage="本地注册备份完成：jbrtab 注册资料（bx# 0、10000、20000）和 jqxtab 权限资料（q# 7）。";
        }
        catch { await tx.RollbackAsync(); throw; }
        try
        {
            // 平台备份失败不影响本地备份结果。
            var state=await new DatabaseRegistrationService().LoadAsync(cn,StoreName,token);
            // The cloud step reuses the same connection after the commit. The user confirms
            // overwriting through a Yes/No box; the customer name falls back to `StoreName` and
            // the store number to 1.
            var cloudMessage=await new RegistrationCloudBackupService().UploadAsync(cn,state.DatabaseId,string.IsNullOrWhiteSpace(state.CustomerName)?StoreName:state.CustomerName,SelectedStore?.StoreNumber??1,message=>System.Windows.MessageBox.Show(message,"更新注册云备份",System.Windows.MessageBoxButton.YesNo,System.Windows.MessageBoxImage.Question)==System.Windows.MessageBoxResult.Yes,token);
            StatusMessage=StatusMessage+" "+cloudMessage;
        }
        catch(Exception ex) when(!token.IsCancellationRequested){StatusMessage=StatusMessage+" 平台暂不可用，本地备份不受影响："+ex.Message;}
    }

    public async Task LoadExternalDataAsync(CancellationToken token = default)
    {
        if (_connectionParameters is null) return;
        await using var cn=await _connectionFactory.CreateConnectionAsync(_connectionParameters,token);
        // In LIKE, `[_]` matches a literal underscore, so tables whose names start with "_", such
        // as the backup tables above, are left out. Legacy servers use `sysobjects` with `xtype
        // 'U'` instead of `sys.tables`.
        var sql=cn.IsLegacy?"SELECT name FROM dbo.sysobjects WHERE xtype='U' AND name NOT LIKE '[_]%' ORDER BY name":"SELECT name FROM sys.tables WHERE name NOT LIKE '[_]%' ORDER BY name";
        var tables=new List<string>();await using(var cmd=new SqlCommand(sql,cn)){await using var rd=await cmd.ExecuteReaderAsync(token);while(await rd.ReadAsync(token)){var name=Convert.ToString(rd.GetValue(0))?.Trim();if(!string.IsNullOrEmpty(name))tables.Add(name!);}}
        DatabaseTables.ReplaceRange(tables);
        var cards=new List<PermissionCardPerson>();
        // People are read only when both tables exist. If the query fails partway, the status
        // explains and whatever rows were already read are still shown.
        if(DatabaseTables.Any(x=>x.Equals("jzmtab",StringComparison.OrdinalIgnoreCase))&&DatabaseTables.Any(x=>x.Equals("jygtab",StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                await using var cmd=new SqlCommand("SELECT CAST(z# AS varchar(20)),RTRIM(xm),RTRIM(zm) FROM jzmtab,jygtab WHERE z#=yx# ORDER BY z#",cn);
                await using var rd=await cmd.ExecuteReaderAsync(token);
                while(await rd.ReadAsync(token))cards.Add(new(Convert.ToString(rd.GetValue(0))?.Trim()??string.Empty,Convert.ToString(rd.GetValue(1))?.Trim()??string.Empty,rd.IsDBNull(2)?string.Empty:Convert.ToString(rd.GetValue(2))?.Trim()??string.Empty));
            }
            catch(Exception){StatusMessage="当前数据库版本无法读取权限卡人员。";}
        }
        PermissionCards.ReplaceRange(cards);
    }

    public async Task ReindexTableAsync(string table,CancellationToken token=default)
    {
        // Only names in the list loaded by `LoadExternalDataAsync` are accepted. The name is
        // bracket-quoted with "]" doubled, and the rebuild may take up to 300 seconds.
        if(_connectionParameters is null||!DatabaseTables.Contains(table))throw new InvalidOperationException("请选择有效数据表。");
        await using var cn=await _connectionFactory.CreateConnectionAsync(_connectionParameters,token);
        await using var cmd=new SqlCommand("DBCC DBREINDEX([" + table.Replace("]","]]") + "])",cn){CommandTimeout=300};
        await cmd.ExecuteNonQueryAsync(token);StatusMessage="数据表 "+table+" 索引整理完成。";
    }
}
