using System.Security;
using EvveVik.Application.DTOs;
using EvveVik.Infrastructure.Configuration;

namespace EvveVik.App.ViewModels;

/// <summary>门店发现与选择、记住的登录、重新认证和自动更新。</summary>
public partial class MainViewModel
{
    private Task? _initializeTask;

    /// <summary>
    /// 启动时执行一次：发现 jwinip.ini 中的店号和以前登录成功保存的门店，逐个检测连接，选中上次使用的门店。
    /// 返回选中的门店能否连接。
    /// </summary>
    public async Task<bool> InitializeAsync(CancellationToken cancellationToken = default)
    {
        await (_initializeTask ??= LoadStoresAsync(keepSelection: false, cancellationToken));
        return SelectedStore?.IsReachable == true;
    }

    /// <summary>切换账号后重新读取并检测门店，保留当前选中的门店。</summary>
    public Task RefreshSavedStoresAsync(CancellationToken cancellationToken = default)
        => LoadStoresAsync(keepSelection: true, cancellationToken);

    /// <summary>按店号替换门店列表中的一项（手工测试连接成功后）。</summary>
    public void ReplaceStore(SolnetixConnectionInfo store)
    {
        var index = Stores.ToList().FindIndex(x => x.StoreNumber == store.StoreNumber);
        if (index >= 0) Stores[index] = store;
        else Stores.Add(store);
    }

    private async Task LoadStoresAsync(bool keepSelection, CancellationToken cancellationToken)
    {
        var current = keepSelection ? SelectedStore : null;
        var stores = new List<SolnetixConnectionInfo>();
        try
        {
            stores.AddRange(await _connectionFactory.AutoDiscoverStoresAsync(null, cancellationToken));
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            StatusMessage = $"读取 jwinip.ini 失败：{ex.Message}";
        }
        foreach (var saved in await _settingsStore.LoadSavedStoresAsync(cancellationToken))
            if (!stores.Any(x => UserSettingsStore.StoreKey(x) == UserSettingsStore.StoreKey(saved)))
                stores.Add(saved);

        StatusMessage = stores.Count == 0 ? "未找到 jwinip.ini 店号配置，请手工设置数据库连接" : $"正在检测 {stores.Count} 个店号的数据库连接…";
        // 当前选中的门店刚刚连接过，保留原对象，列表刷新时界面选择不变。
        var probed = await Task.WhenAll(stores.Select(x => current is not null && UserSettingsStore.StoreKey(x) == UserSettingsStore.StoreKey(current)
            ? Task.FromResult(current)
            : ProbeStoreAsync(x, cancellationToken)));
        _isProbingStores = true;
        try
        {
            Stores.ReplaceRange(probed);
        }
        finally
        {
            _isProbingStores = false;
        }

        var preferredKey = current is not null ? UserSettingsStore.StoreKey(current) : await _settingsStore.LoadLastStoreKeyAsync(cancellationToken);
        var choice = ChooseStore(Stores, preferredKey, await _settingsStore.LoadLastStoreAsync(cancellationToken));
        if (!ReferenceEquals(SelectedStore, choice)) SelectedStore = choice;
        var reachable = Stores.Count(x => x.IsReachable == true);
        if (Stores.Count > 0)
            StatusMessage = $"已发现 {Stores.Count} 个店号，{reachable} 个可以连接";
    }

    /// <summary>上次使用的门店（先按服务器+店号，再按店号）能连接就选它；否则选第一个能连接的；都连不上时仍选上次的门店。</summary>
    internal static SolnetixConnectionInfo? ChooseStore(IReadOnlyList<SolnetixConnectionInfo> stores, string? lastStoreKey, int? lastStoreNumber)
    {
        var preferred = stores.FirstOrDefault(x => string.Equals(UserSettingsStore.StoreKey(x), lastStoreKey, StringComparison.OrdinalIgnoreCase))
            ?? stores.FirstOrDefault(x => x.StoreNumber == lastStoreNumber);
        return preferred is { IsReachable: true }
            ? preferred
            : stores.FirstOrDefault(x => x.IsReachable == true) ?? preferred ?? stores.FirstOrDefault();
    }

    private async Task<SolnetixConnectionInfo> ProbeStoreAsync(SolnetixConnectionInfo store, CancellationToken cancellationToken)
    {
        var parameters = GetStoreConnectionParameters(store);
        try
        {
            await using var connection = await _connectionFactory.CreateConnectionAsync(parameters, cancellationToken);
            var capability = await _connectionFactory.DetectCapabilityAsync(connection, cancellationToken);
            if (!capability.IsRecognized) return store with { IsReachable = false, ConnectionStatus = "无数据库" };
            var name = await _loginService.GetStoreNameAsync(connection, cancellationToken);
            return store with { IsReachable = true, ConnectionStatus = "", StoreName = string.IsNullOrWhiteSpace(name) ? store.StoreName : name.Trim() };
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            WriteConnectionLog($"检测店号{store.StoreNumber}失败", store.Server, parameters.Database, parameters.UserName, ex);
            return store with { IsReachable = false, ConnectionStatus = "" };
        }
    }

    /// <summary>门店的连接参数：已为该服务器连接成功的参数优先，否则用佳为系统的管理账号规则。</summary>
    private ConnectionParameters GetStoreConnectionParameters(SolnetixConnectionInfo store)
    {
        if (_connectionParameters is not null && string.Equals(_connectionParameters.Server, store.Server, StringComparison.OrdinalIgnoreCase))
            return _connectionParameters;
        var secure = new SecureString();
        foreach (var ch in $"DB_PASSWORD_PREFIX{store.StoreNumber:000}")
            secure.AppendChar(ch);
        secure.MakeReadOnly();
        return new ConnectionParameters(store.Server, "pos", AuthenticationMode.SqlServer, "sa_", secure);
    }

    /// <summary>输入工号后回车：到所选门店数据库核对工号是否存在，存在时显示姓名。连接失败时不拦截，留给登录报告原因。</summary>
    public async Task<bool> ValidateEmployeeExistsAsync(CancellationToken cancellationToken = default)
    {
        if (!int.TryParse(EmployeeNumber?.Trim(), out var employeeNumber)) return false;
        if (SelectedStore is not { } store) return true;
        var parameters = GetStoreConnectionParameters(store);
        try
        {
            await using var connection = await _connectionFactory.CreateConnectionAsync(parameters, cancellationToken);
            if (!await _loginService.ExistsAsync(connection, employeeNumber, cancellationToken)) return false;
            EmployeeName = await _loginService.GetEmployeeNameAsync(connection, employeeNumber, cancellationToken);
            return true;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            WriteConnectionLog($"核对工号{employeeNumber}失败", store.Server, parameters.Database, parameters.UserName, ex);
            StatusMessage = $"暂时无法核对工号：{ex.Message}";
            return true;
        }
    }

    /// <summary>读取当前门店记住的工号和密码：填入工号，返回密码；没有记住时返回 null。</summary>
    public async Task<string?> LoadRememberedLoginAsync(CancellationToken cancellationToken = default)
    {
        var saved = await _settingsStore.LoadLoginAsync(SelectedStore, cancellationToken);
        if (saved is not { } login) return null;
        EmployeeNumber = login.EmployeeNumber;
        return login.Password;
    }

    /// <summary>登录成功后为当前门店记住工号和密码（Windows 数据保护加密）。</summary>
    public Task SaveRememberedLoginAsync(string password, CancellationToken cancellationToken = default)
        => _settingsStore.SaveLoginAsync(SelectedStore, EmployeeNumber, password, true, cancellationToken);

    /// <summary>锁定状态下进入数据库维护前：向本机数据库重新核对当前工号的密码，并要求仍是总管。</summary>
    public async Task<bool> ReauthenticateCurrentChiefAsync(string password, CancellationToken cancellationToken = default)
    {
        if (!int.TryParse(EmployeeNumber?.Trim(), out var employeeNumber) || string.IsNullOrEmpty(password)) return false;
        await using var connection = await OpenCurrentConnectionAsync(cancellationToken);
        return await _loginService.ValidateAsync(connection, employeeNumber, password, cancellationToken)
            && await _loginService.GetEmployeeRoleAsync(connection, employeeNumber, cancellationToken) == 100;
    }

    /// <summary>检查更新：有新版本时记下清单并改按钮文字。</summary>
    public async Task<UpdateCheckResult> CheckUpdateAsync(CancellationToken cancellationToken = default)
    {
        var result = await _updateService.CheckAsync(cancellationToken);
        AvailableUpdate = result.HasUpdate ? result.Manifest : null;
        UpdateButtonText = AvailableUpdate is null ? "检查更新" : $"发现新版本 {AvailableUpdate.Version}";
        return result;
    }

    /// <summary>下载并安装更新，进度显示在更新按钮上。</summary>
    public Task InstallUpdateAsync(UpdateManifest manifest, CancellationToken cancellationToken = default)
        => _updateService.DownloadAndInstallAsync(manifest, new Progress<int>(p => UpdateProgress = p), cancellationToken);
}
