/*
 * Runs the store login workflow against a SQL Server database: it finds stores, connects, checks
 * employee credentials, and loads supplier, category and counter lists into filterable
 * collections. The shared state is _connectionParameters. LoginAsync, ConnectSelectedStoreAsync or
 * a recognized TestConnectionAsync sets it, and every later method opens its own short-lived
 * connection from it, so one of those must succeed first. Imports run in two steps:
 * LoadImportFileAsync builds CurrentPlan and decides CanExecuteImport, then ExecuteImportAsync
 * writes that plan once. Employee feature permissions and UI settings are rows in
 * JWImporterSettings, and both save methods write them inside a transaction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvveVik.App.Collections;
using EvveVik.Application;
using EvveVik.Application.DTOs;
using EvveVik.Application.LegacySql;
using EvveVik.Application.Security;

namespace EvveVik.App.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Returns true only if all of these hold: a store is selected, the employee number parses as
    /// an integer, the credentials validate, and the database capability is recognized. Any
    /// exception is logged, reported through StatusMessage and returns false, and the finally block
    /// clears IsBusy on every path.
    /// </summary>
    public async Task<bool> LoginAsync(string password, CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        // Cleared up front and set only on the credential branch, so a caller can tell a wrong
        // password apart from connection or version failures.
        LastLoginWasCredentialError = false;
        try
        {
            await InitializeAsync(cancellationToken);
            // A missing store throws here, and the catch below turns it into a logged login
            // failure instead of letting it escape.
            var store = SelectedStore ?? throw new InvalidOperationException("请先选择店号。");
            // Earlier parameters are reused only when their server matches the store's server,
            // compared case-insensitively, so a password entered in TestConnectionAsync carries
            // over to login; otherwise admin-account parameters are built for the store.
            ConnectionParameters parameters;
            // 工号密码必须连接到所选店数据库，而不是固定管理账号库。
            if (_connectionParameters is not null && string.Equals(_connectionParameters.Server, store.Server, StringComparison.OrdinalIgnoreCase))
                parameters = _connectionParameters;
            else
            {
                // The store number is padded to three digits in the connection password, so store
                // 7 contributes 007.
                var secure = new System.Security.SecureString();
                // 数据库本身需要管理账号；界面输入的只是工号密码。
                // 历史佳为系统保留此密码规则，因此这里只用于数据库连接。
                var legacyPassword = $"DB_PASSWORD_PREFIX{store.StoreNumber:000}";
                foreach (var ch in legacyPassword)
                    secure.AppendChar(ch);
                // Making the SecureString read-only after the last character means no later code
                // can append to it.
                secure.MakeReadOnly();
                // Database "pos", SQL Server authentication and user "sa_" are the same defaults
                // used by ConnectSelectedStoreAsync and by the failure log.
                parameters = new ConnectionParameters(store.Server, "pos", AuthenticationMode.SqlServer, "sa_", secure);
            }
            // await using disposes the connection on every exit, including the early returns
            // below.
            await using var connection = await SolnetixDiscoveryService.CreateConnectionAsync(parameters, cancellationToken);
            // A non-numeric employee number short-circuits without a query, and both that and a
            // failed validation count as a credential error.
            if (!int.TryParse(EmployeeNumber, out var employeeNumber) || !await SolnetixLookupService.ValidateAsync(connection, employeeNumber, password, cancellationToken))
            {
                StatusMessage = "工号或密码错误";
                LastLoginWasCredentialError = true;
                return false;
            }
            var capability = await SolnetixDiscoveryService.DetectCapabilityAsync(connection, cancellationToken);
            // An unrecognized schema stops login before any view-model state changes, and
            // LastLoginWasCredentialError stays false.
            if (!capability.IsRecognized) { StatusMessage = "数据库版本未识别，禁止登录导入"; return false; }
            var name = await SolnetixLookupService.GetEmployeeNameAsync(connection, employeeNumber, cancellationToken);
            EmployeeName = name;
            var role = await SolnetixLookupService.GetEmployeeRoleAsync(connection, employeeNumber, cancellationToken);
            CurrentEmployeeRole = role;
            // Session state is assigned only after every check has passed, so a failed attempt
            // leaves the previous server and parameters in place.
            Server = store.Server;
            SelectedStore = store;
            // This must come before LoadBasicOptionsAsync, which returns at once while
            // _connectionParameters is null.
            _connectionParameters = parameters;
            IsConnected = true;
            IsLoggedIn = true;
            await EnsureGlobalSettingsTableAsync(connection, cancellationToken);
            await LoadBasicOptionsAsync(cancellationToken);
            StatusMessage = $"工号 {EmployeeNumber} 登录成功";
            IsLoginVisible = false;
            await LocalSettingsStore.SaveLastStoreAsync(store.StoreNumber, cancellationToken);
            // The with expression saves a copy of the store carrying the StoreName already on the
            // view model; the selected store record itself is left unchanged.
            await LocalSettingsStore.SaveSuccessfulStoreAsync(store with { StoreName = StoreName }, cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            // When no parameters are stored yet, the log falls back to "pos" and "sa_", matching
            // the defaults used to connect.
            WriteConnectionLog($"登录店号{SelectedStore?.StoreNumber}失败", SelectedStore?.Server, _connectionParameters?.Database ?? "pos", _connectionParameters?.UserName ?? "sa_", ex);
            StatusMessage = $"登录失败：{ex.Message}；诊断日志：{ConnectionLogPath}";
            return false;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// All four lookups run on one connection before any list is cleared, so a failed query leaves
    /// the previous lists intact. Errors only update StatusMessage and are never rethrown.
    /// </summary>
    private async Task LoadBasicOptionsAsync(CancellationToken cancellationToken = default)
    {
        if (_connectionParameters is null) return;
        try
        {
            await using var connection = await SolnetixDiscoveryService.CreateConnectionAsync(_connectionParameters, cancellationToken);
            var suppliers = await SolnetixLookupService.GetSuppliersAsync(connection, ImportNewProductOrder, cancellationToken);
            var categories = await SolnetixLookupService.GetCategoriesAsync(connection, cancellationToken);
            var counters = await SolnetixLookupService.GetCountersAsync(connection, cancellationToken);
            var mode = await SolnetixLookupService.GetProductModeAsync(connection, cancellationToken);
            // Item1 and Item2 of the mode tuple feed the two product-mode flags that
            // ExecuteImportAsync later passes into the import options.
            MultipleSuppliersPerProduct = mode.Item1; SameBarcodeSeries = mode.Item2;
            _allSuppliers.Clear(); _allSuppliers.AddRange(suppliers);
            _allCategories.Clear(); _allCategories.AddRange(categories);
            _allCounters.Clear(); _allCounters.AddRange(counters);
            // An empty query copies each full master list into its visible collection.
            FilterOptions("supplier", string.Empty);
            FilterOptions("category", string.Empty);
            FilterOptions("counter", string.Empty);
        }
        catch (Exception ex) { StatusMessage = $"读取货商、分类、柜组失败：{ex.Message}"; }
    }

    /// <summary>
    /// Returns false when there is no connection or the kind is unknown; an unknown kind returns
    /// before the visible collection is touched. The kind strings must match those FilterOptions
    /// recognizes.
    /// </summary>
    public async Task<bool> RefreshBasicOptionAsync(string kind, CancellationToken cancellationToken = default)
    {
        if (_connectionParameters is null) return false;
        try
        {
            await using var connection = await SolnetixDiscoveryService.CreateConnectionAsync(_connectionParameters, cancellationToken);
            switch (kind)
            {
                case "supplier": _allSuppliers.Clear(); _allSuppliers.AddRange(await SolnetixLookupService.GetSuppliersAsync(connection, ImportNewProductOrder, cancellationToken)); break;
                case "category": _allCategories.Clear(); _allCategories.AddRange(await SolnetixLookupService.GetCategoriesAsync(connection, cancellationToken)); break;
                case "counter": _allCounters.Clear(); _allCounters.AddRange(await SolnetixLookupService.GetCountersAsync(connection, cancellationToken)); break;
                default: return false;
            }
            FilterOptions(kind, string.Empty);
            // The default arm covers "counter", because any other kind has already returned false
            // above.
            StatusMessage = kind switch
            {
                "supplier" => "已重新读取最新货商资料",
                "category" => "已重新读取最新分类资料",
                _ => "已重新读取最新柜组资料"
            };
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = $"重新读取货商、分类或柜组失败：{ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Any kind other than "supplier" or "category" maps to counters. A null or blank query shows
    /// everything; otherwise the trimmed keyword is matched case-insensitively against either side
    /// of "number - name". For example, "012 - Fresh" matches both "fresh" and "01".
    /// </summary>
    public void FilterOptions(string kind, string query)
    {
        var (all, target) = kind == "supplier" ? (_allSuppliers, Suppliers) : kind == "category" ? (_allCategories, Categories) : (_allCounters, Counters);
        var keyword = query?.Trim() ?? string.Empty;
        var filtered = string.IsNullOrEmpty(keyword)
            ? all
            : all.Where(text =>
                {
                    var separator = text.IndexOf(" - ", StringComparison.Ordinal);
                    // Text without the separator is treated entirely as the number, with an empty
                    // name.
                    var number = separator < 0 ? text : text[..separator];
                    // Adding 3 skips the three-character " - " separator.
                    var name = separator < 0 ? string.Empty : text[(separator + 3)..];
                    return number.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                        || name.Contains(keyword, StringComparison.OrdinalIgnoreCase);
                });
        // Only the visible collection is replaced; the master list stays whole for the next
        // filter.
        target.ReplaceRange(filtered);
    }

    /// <summary>
    /// Does nothing without a selected store. On success it records the parameters and the store
    /// name; on failure it clears IsConnected and StoreName but leaves _connectionParameters as it
    /// was.
    /// </summary>
    private async Task ConnectSelectedStoreAsync(CancellationToken cancellationToken = default)
    {
        if (SelectedStore is not { } store) return;
        try
        {
            var secure = new System.Security.SecureString();
            // 数据库本身需要管理账号；界面输入的只是工号密码。
            // 历史佳为系统保留此密码规则，因此这里只用于数据库连接。
            var legacyPassword = $"DB_PASSWORD_PREFIX{store.StoreNumber:000}";
            foreach (var ch in legacyPassword)
                secure.AppendChar(ch);
            secure.MakeReadOnly();
            var parameters = new ConnectionParameters(store.Server, "pos", AuthenticationMode.SqlServer, "sa_", secure);
            await using var connection = await SolnetixDiscoveryService.CreateConnectionAsync(parameters, cancellationToken);
            var name = await SolnetixLookupService.GetStoreNameAsync(connection, cancellationToken);
            StoreName = name;
            _connectionParameters = parameters;
            IsConnected = true;
            StatusMessage = string.IsNullOrWhiteSpace(StoreName)
                ? $"{store.StoreNumber} 号店数据库连接正常"
                : $"{StoreName}（{store.StoreNumber} 号店）数据库连接正常";
        }
        catch (Exception ex)
        {
            WriteConnectionLog($"连接店号{store.StoreNumber}失败", store.Server, "pos", "sa_", ex);
            IsConnected = false;
            StoreName = string.Empty;
            StatusMessage = $"{store.StoreNumber} 号店连接失败：{ex.Message}";
        }
    }

    /// <summary>
    /// Selects the first discovered store, or null when none are found, and reports the count or
    /// the missing jwinip.ini configuration.
    /// </summary>
    private async Task DiscoverAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        try
        {
            var stores = await SolnetixDiscoveryService.AutoDiscoverStoresAsync(null, cancellationToken);
            Stores.ReplaceRange(stores);
            SelectedStore = Stores.FirstOrDefault();
            StatusMessage = stores.Count == 0 ? "未找到 jwinip.ini 店号配置" : $"已发现 {stores.Count} 个店号";
        }
        catch (Exception ex) { StatusMessage = $"发现失败：{ex.Message}"; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Uses the manually entered Server, Database and UserName with the given password. Parameters
    /// are kept only when the capability is recognized, and LoginAsync then reuses them for a store
    /// on the same server.
    /// </summary>
    public async Task TestConnectionAsync(System.Security.SecureString password, CancellationToken cancellationToken = default)
    {
        IsBusy = true; StatusMessage = "正在连接…";
        try
        {
            WriteConnectionLog("手动测试开始", Server, Database, UserName, additional: $"店号={SelectedStore?.StoreNumber}; 超时=10秒");
            var parameters = new ConnectionParameters(Server, Database, AuthenticationMode.SqlServer, UserName, password);
            await using var connection = await SolnetixDiscoveryService.CreateConnectionAsync(parameters, cancellationToken);
            var cap = await SolnetixDiscoveryService.DetectCapabilityAsync(connection, cancellationToken);
            // An opened connection with an unrecognized schema still leaves IsConnected false.
            IsConnected = cap.IsRecognized;
            if (cap.IsRecognized)
            {
                _connectionParameters = parameters;
                if (SelectedStore is not null)
                {
                    // The with copy marks the store reachable on the tested server and clears its
                    // status text before it replaces the list entry.
                    var updated = SelectedStore with { Server = Server, IsReachable = true, ConnectionStatus = "" };
                    ReplaceStore(updated);
                    // The flag is raised only around the SelectedStore assignment and cleared in
                    // finally, so a throw in the setter cannot leave it set.
                    _isProbingStores = true;
                    try
                    {
                        SelectedStore = updated;
                    }
                    finally
                    {
                        _isProbingStores = false;
                    }
                }
                IsConnectionSettingsVisible = false;
            }
            // The success message reports how many fields were detected for the jsptab table.
            StatusMessage = cap.IsRecognized
                ? $"连接成功：{cap.DatabaseName}，商品表 {cap.Tables["jsptab"].Count} 字段；登录将使用此账号密码"
                : "连接成功，但缺少佳为商品关键表或字段，已禁止写入";
            WriteConnectionLog("手动测试完成", Server, Database, UserName, additional: StatusMessage);
        }
        catch (Exception ex)
        {
            WriteConnectionLog("手动测试失败", Server, Database, UserName, ex);
            StatusMessage = $"连接失败：{ex.Message}；诊断日志：{ConnectionLogPath}";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Passes the current SelectedImportKind to the reader, then adopts the plan's own kind. It
    /// resets all import state so a newly loaded file starts not-imported and not-undoable.
    /// </summary>
    public async Task LoadImportFileAsync(string path, CancellationToken cancellationToken = default)
    {
        IsBusy = true;
        try
        {
            CurrentPlan = await ExcelImportReader.ReadAsync(path, SelectedImportKind, cancellationToken);
            SelectedImportKind = CurrentPlan.Kind;
            CurrentFileImported = false;
            CanUndoLastImport = false;
            ShowingImportedRows = false;
            ImportedRows.Clear();
            // The preview holds at most 100 rows. A 250-row file with 3 errors shows 100 rows and
            // still cannot be imported.
            PreviewRows.ReplaceRange(CurrentPlan.Rows.Take(100));
            // 只允许完全有效的文件导入；错误行必须先在 Excel/TXT 文件中更正。
            CanExecuteImport = CurrentPlan.ValidCount > 0 && CurrentPlan.ErrorCount == 0;
            StatusMessage = $"已自动识别为{CurrentPlan.Kind}，读取 {CurrentPlan.Rows.Count} 行，有效 {CurrentPlan.ValidCount} 行，错误 {CurrentPlan.ErrorCount} 行";
        }
        catch (Exception ex)
        {
            // A failed read drops the plan, which ExecuteImportAsync needs, so nothing stale can
            // be imported.
            CurrentPlan = null;
            CanExecuteImport = false;
            PreviewRows.Clear();
            StatusMessage = $"文件读取失败：{ex.Message}";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The guard rejects a file that was already imported, because CanExecuteImport is cleared
    /// before writing and restored only when the import throws.
    /// </summary>
    public async Task ExecuteImportAsync(CancellationToken cancellationToken = default)
    {
        if (!CanExecuteImport || !IsConnected || _connectionParameters is null || CurrentPlan is null)

        {
            StatusMessage = "请重新选择要导入的文件，已导入的数据不能重复执行。";
            return;
        }
        IsBusy = true; CanExecuteImport = false;
        try
        {
            var options = new ImportExecutionOptions(
                 ParseLeadingNumber(SupplierNumber),
                 ParseLeadingNumber(CategoryCode),
                 ParseLeadingNumber(CounterCode),
                 BulkBarcodeCode.Trim(),
                ImportNewProductOrder,
                ImportPricePermissionCode,

                MultipleSuppliersPerProduct,
                SameBarcodeSeries);
            await using var connection = await SolnetixDiscoveryService.CreateConnectionAsync(_connectionParameters, cancellationToken);
            var result = await SolnetixImportService.ExecuteAsync(connection, CurrentPlan, options, cancellationToken);
            // A null Rows result is treated as empty, so the imported-rows view is simply hidden.
            var rows = (result.Rows ?? Array.Empty<ImportedDataRow>()).ToList();
            ImportedRows.ReplaceRange(rows);
            ShowingImportedRows = ImportedRows.Count > 0;
            CurrentFileImported = true;
            CanUndoLastImport = true;
            StatusMessage = result.Message + "；下方显示本次已写入的数据";
        }
        catch (Exception ex) { CanExecuteImport = true; StatusMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Caches the stored auto-start flag on the view model and returns it.
    /// </summary>
    public async Task<bool> LoadAutoStartLoginAsync(CancellationToken token = default)
    { AutoStartLogin = await LocalSettingsStore.LoadAutoStartLoginAsync(token); return AutoStartLogin; }
    /// <summary>
    /// Enabling requires a logged-in employee number and a non-empty password, which are saved with
    /// the remember flag on. Disabling only stores the flag and leaves any saved login as it is.
    /// </summary>
    public async Task SetAutoStartLoginAsync(bool enabled, string currentPassword, CancellationToken token = default)
    {
        if (enabled)
        {
            if (string.IsNullOrWhiteSpace(EmployeeNumber) || string.IsNullOrEmpty(currentPassword))
                throw new InvalidOperationException("启用自动登录前必须先使用工号密码成功登录。");
            RememberLogin = true;
            await LocalSettingsStore.SaveLoginAsync(SelectedStore, EmployeeNumber, currentPassword, true, token);
        }
        await LocalSettingsStore.SaveAutoStartLoginAsync(enabled, token);
        AutoStartLogin = enabled;
    }

    /// <summary>
    /// A missing employee entry becomes null and a missing global entry becomes false, and the
    /// policy combines these with role and chief-manager status.
    /// </summary>
    private bool IsFeatureAllowed(string feature)
    {
        var employeeValue = _employeePermissions.TryGetValue(feature, out var parsed) ? parsed : (bool?)null;
        _globalPermissions.TryGetValue(feature, out var globalDisabled);
        return EmployeeFeaturePermissionPolicy.IsAllowed(IsChiefManager, CurrentEmployeeRole, feature, employeeValue, globalDisabled);
    }

    /// <summary>
    /// Raises change notifications for the six permission properties, then switches
    /// ImportNewProductOrder off if it is no longer permitted.
    /// </summary>
    private void RefreshPermissionProperties()
    {
        OnPropertyChanged(nameof(CanImportNewProductOrder));
        OnPropertyChanged(nameof(CanProcessPrices));
        OnPropertyChanged(nameof(CanManagePackaging));
        OnPropertyChanged(nameof(CanUndoImport));
        OnPropertyChanged(nameof(CanUseExternalTools));
        OnPropertyChanged(nameof(CanUseReceiptManagement));
        if (!CanImportNewProductOrder && ImportNewProductOrder) ImportNewProductOrder = false;
    }

    /// <summary>
    /// Only a chief manager with stored parameters may call this. It lists employees numbered above
    /// zero in number order. Role codes 100 and 102 both become 100, 200 stays 200, and null or any
    /// other code becomes 0.
    /// </summary>
    public async Task<IReadOnlyList<EmployeePermissionPerson>> LoadEmployeePermissionPeopleAsync(
        CancellationToken token = default)
    {
        if (!IsChiefManager || _connectionParameters is null)
            throw new InvalidOperationException("只有总管可以设置员工功能权限。");
        var people = new List<EmployeePermissionPerson>();
        await using var cn = await SolnetixDiscoveryService.CreateConnectionAsync(_connectionParameters, token);
        await using var cmd = new SqlCommand(
            "SELECT yx#,RTRIM(xm),ybm FROM jygtab WITH(NOLOCK) WHERE yx#>0 ORDER BY yx#",
            cn);
        await using var reader = await cmd.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
        {
            var roleCode = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2));
            var role = roleCode is 100 or 102 ? 100 : roleCode == 200 ? 200 : 0;
            people.Add(new EmployeePermissionPerson(
                Convert.ToInt32(reader.GetValue(0)),
                Convert.ToString(reader.GetValue(1))?.Trim() ?? string.Empty,
                role));
        }
        return people;
    }

    /// <summary>
    /// Every key starts false. Role 100 or 102 returns all true without reading settings. Role 200
    /// opens every key except ReceiptManagement, and then stored values override. A missing
    /// employee reads as role 0.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, bool>> LoadEmployeeFeaturePermissionsAsync(
        int employeeNumber,
        CancellationToken token = default)
    {
        if (!IsChiefManager || _connectionParameters is null)
            throw new InvalidOperationException("只有总管可以设置员工功能权限。");
        var result = EmployeeFeatureKeys.ToDictionary(x => x, _ => false, StringComparer.OrdinalIgnoreCase);
        await using var cn = await SolnetixDiscoveryService.CreateConnectionAsync(_connectionParameters, token);
        await using var roleCommand = new SqlCommand(
            "SELECT TOP 1 ybm FROM jygtab WITH(NOLOCK) WHERE yx#=@employee AND yx#>0",
            cn);
        roleCommand.Parameters.AddWithValue("@employee", employeeNumber);
        var employeeRole = await roleCommand.ExecuteScalarAsync(token) is { } roleValue and not DBNull ? Convert.ToInt32(roleValue) : 0;
        if (employeeRole is 100 or 102)
        {
            foreach (var key in EmployeeFeatureKeys) result[key] = true;
            return result;
        }
        if (employeeRole == 200)
        {
            // 这里先把导购的基础授权设为开放，
            // 随后系统级关闭配置仍然会在统一权限策略中生效。
            foreach (var key in EmployeeFeatureKeys.Where(x => x != "ReceiptManagement"))
                result[key] = true;
        }
        foreach (var key in EmployeeFeatureKeys)
        {
            await using var command = new SqlCommand(
                "SELECT TOP 1 CONVERT(varchar(20),SettingValue) FROM JWImporterSettings WITH(NOLOCK) WHERE SettingKey=@key",
                cn);
            command.Parameters.AddWithValue("@key", GetEmployeePermissionSettingKey(employeeNumber, key));
            var value = Convert.ToString(await command.ExecuteScalarAsync(token))?.Trim();
            // Only a stored "0" or "1" overrides the default; any other text or a missing row
            // leaves it unchanged.
            if (value is "0" or "1") result[key] = value == "1";
        }
        return result;
    }

    /// <summary>保存单个员工的关键功能权限。</summary>
    public async Task SaveEmployeeFeaturePermissionsAsync(
        int employeeNumber,
        IReadOnlyDictionary<string, bool> permissions,
        CancellationToken token = default)
    {
        // Inside one transaction it checks that the employee still exists, then upserts one
        // setting row per feature key.
        if (!IsChiefManager || _connectionParameters is null)
            throw new InvalidOperationException("只有总管可以设置员工功能权限。");
        await using var cn = await SolnetixDiscoveryService.CreateConnectionAsync(_connectionParameters, token);
        await using var tx = await cn.BeginTransactionAsync(token);
        try
        {
            // UPDLOCK with HOLDLOCK keeps the employee row locked until commit, so it cannot
            // vanish between this check and the writes.
            await using var exists = new SqlCommand(
                "SELECT COUNT(1) FROM jygtab WITH(UPDLOCK,HOLDLOCK) WHERE yx#=@employee AND yx#>0",
                cn,
                tx);
            exists.Parameters.AddWithValue("@employee", employeeNumber);
            if (Convert.ToInt32(await exists.ExecuteScalarAsync(token)) != 1)
                throw new InvalidOperationException("所选员工已不存在，请刷新后重试。");
            foreach (var key in EmployeeFeatureKeys)
            {
                // A key absent from the dictionary is saved as "0".
                var value = permissions.TryGetValue(key, out var allowed) && allowed;
                // Updates the row if it exists; when @@ROWCOUNT is zero, inserts it instead.
                await using var cmd = new SqlCommand(
                    "UPDATE JWImporterSettings SET SettingValue=@value,Note=N'员工功能权限',UpdatedAt=GETDATE(),UpdatedBy=@updatedBy WHERE SettingKey=@key " +
                    "IF @@ROWCOUNT=0 INSERT JWImporterSettings(SettingKey,SettingValue,Note,UpdatedAt,UpdatedBy) VALUES(@key,@value,N'员工功能权限',GETDATE(),@updatedBy)",
                    cn,
                    tx);
                cmd.Parameters.AddWithValue("@key", GetEmployeePermissionSettingKey(employeeNumber, key));
                cmd.Parameters.AddWithValue("@value", value ? "1" : "0");
                cmd.Parameters.AddWithValue("@updatedBy", int.Parse(EmployeeNumber));
                await cmd.ExecuteNonQueryAsync(token);
            }
            await tx.CommitAsync(token);
            // When managers edit their own permissions, the in-memory cache and bound properties
            // are refreshed straight after commit.
            if (employeeNumber == int.Parse(EmployeeNumber))
            {
                foreach (var key in EmployeeFeatureKeys)
                    _employeePermissions[key] = permissions.TryGetValue(key, out var allowed) && allowed;
                RefreshPermissionProperties();
            }
            StatusMessage = $"工号 {employeeNumber} 的功能权限已保存，重新登录后生效。";
        }
        catch
        {
            // Any failure, including the missing-employee check, rolls back all rows written so
            // far before rethrowing.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Employee 15 and feature ReceiptManagement give the key
    /// EmployeePermission.15.ReceiptManagement.
    /// </summary>
    private static string GetEmployeePermissionSettingKey(int employeeNumber, string featureKey)
        => $"EmployeePermission.{employeeNumber}.{featureKey}";

    /// <summary>
    /// Opacity is clamped to 35–100, so 20 becomes 35 and 120 becomes 100, and negative idle
    /// minutes become 0. Updates change existing rows only and never insert, and the properties are
    /// set only after commit.
    /// </summary>
    public async Task SaveConvenienceSettingsAsync(int opacity, int appIdleMinutes, int computerIdleMinutes, CancellationToken token = default)
    {
        if (_connectionParameters is null) throw new InvalidOperationException("数据库未连接。");
        opacity = Math.Clamp(opacity, 35, 100);
        appIdleMinutes = Math.Max(0, appIdleMinutes);
        computerIdleMinutes = Math.Max(0, computerIdleMinutes);
        await using var cn = await SolnetixDiscoveryService.CreateConnectionAsync(_connectionParameters, token);
        await using var tx = await cn.BeginTransactionAsync(token);
        try
        {
            foreach (var (key, value) in new[] { ("UI.FloatingOpacity", opacity), ("UI.AppIdleMinutes", appIdleMinutes), ("UI.ComputerIdleMinutes", computerIdleMinutes) })
            {
                await using var command = new SqlCommand(
                    "UPDATE JWImporterSettings SET SettingValue=@v,UpdatedAt=GETDATE(),UpdatedBy=@u WHERE SettingKey=@k",
                    cn,
                    tx);
                command.Parameters.AddWithValue("@v", value.ToString());
                // A non-numeric employee number is recorded as 0 in UpdatedBy.
                command.Parameters.AddWithValue("@u", int.TryParse(EmployeeNumber, out var termNo) ? termNo : 0);
                command.Parameters.AddWithValue("@k", key);
                await command.ExecuteNonQueryAsync(token);
            }
            await tx.CommitAsync(token);
            FloatingOpacity = opacity;
            AppIdleMinutes = appIdleMinutes;
            ComputerIdleMinutes = computerIdleMinutes;
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }
}
