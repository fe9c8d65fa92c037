/*
 * Lets a store scan its local product database, exchange product data with a shared platform, look
 * up one barcode to import it or complete its local record, and keep the store's region used for
 * price comparison. InitializeAsync must run first: it sets the view model and database id that
 * every handler checks or passes on, settles the region from the store database, a local cache
 * and, in maintenance mode, the platform customer record, then picks which controls are shown.
 * Database and platform work in the click handlers runs through BusyAsync, which runs one task at
 * a time and disables the control meanwhile. The four region boxes cascade through
 * LoadChildrenAsync, while a town search fills all four at once; _loadingRegions stops those
 * programmatic changes from re-entering the selection handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvveVik.Application.LegacySql;
using EvveVik.App.ViewModels;

namespace EvveVik.App;

public partial class ProductDataCenterControl : UserControl
{
    private readonly ProductDataCenterService _service = new();
    private readonly AfterSalesCustomerBindingService _customerService = new();
    private readonly ObservableCollection<ProductUploadRow> _rows = new();
    /// <summary>
    /// Stays null until InitializeAsync runs, so every handler returns early before then.
    /// </summary>
    private MainViewModel? _vm;
    /// <summary>
    /// Region, platform and sync calls are keyed by this id, which stays empty until
    /// InitializeAsync loads the store registration.
    /// </summary>
    private string _databaseId = string.Empty;
    private bool _maintenanceMode;
    /// <summary>
    /// While true, the selection and key handlers ignore changes, so code that fills the boxes does
    /// not start cascade loads or searches.
    /// </summary>
    private bool _loadingRegions;
    /// <summary>
    /// Replaced on every town search so a newer keystroke or Enter cancels the older search.
    /// </summary>
    private CancellationTokenSource? _regionSearchCts;
    /// <summary>
    /// A town picked from search results, carrying its own province, city and district;
    /// SaveRegion_Click prefers it over the box texts. It is cleared on typing and whenever the
    /// town box is reloaded.
    /// </summary>
    private RegionOption? _selectedTownRegion;
    /// <summary>
    /// Results of the last barcode lookup; RenderProductLookup and the import and completion
    /// handlers read them.
    /// </summary>
    private PlatformProductDetail? _platformProduct;
    private LocalProductInfo? _localProduct;
    /// <summary>
    /// Set to 1 by BusyAsync with an interlocked compare, so two clicks cannot run operations at
    /// the same time.
    /// </summary>
    private int _operationBusy;

    public ProductDataCenterControl()
    {
        InitializeComponent();
        // The grid is bound to the same collection that Scan_Click clears and refills, so results
        // show without rebinding.
        ProductsGrid.ItemsSource = _rows;
    }

    public async Task InitializeAsync(MainViewModel vm, bool maintenanceMode = false)
    {
        _vm = vm;
        _maintenanceMode = maintenanceMode;
        (ProductSupplierBox.ItemsSource, ProductCategoryBox.ItemsSource, ProductCounterBox.ItemsSource) = (vm.Suppliers, vm.Categories, vm.Counters);
        // The connection is disposed when the method ends, so every step below shares it.
        await using var cn = await vm.OpenCurrentConnectionAsync();
        var registration = await new DatabaseRegistrationService().LoadAsync(cn, vm.StoreName);
        _databaseId = registration.DatabaseId;
        var region = await _service.LoadRegionAsync(cn);
        // When the store database has no usable region, a region cached on this machine is used
        // and written back to the database.
        if (!region.CanCompare)
        {
            var cached = await ProductRegionLocalCache.LoadAsync(_databaseId);
            if (cached.CanCompare) { region = cached; await _service.SaveRegionAsync(cn, region); }
        }
        // In maintenance mode with a logged-in session, the platform customer record may replace
        // the local region.
        if (maintenanceMode && AfterSalesSessionCache.Current is { } maintenanceSession)
            region = await SynchronizeCustomerRegionAsync(cn, maintenanceSession, region);
        // Only a region that can be compared refreshes the cache, so an incomplete result never
        // overwrites a good cached one.
        if (region.CanCompare)
            await ProductRegionLocalCache.SaveAsync(_databaseId, region);
        await InitializeRegionSelectorsAsync(region);
        StatusText.Text = $"客户：{vm.StoreName}\n店号：{vm.SelectedStore?.StoreNumber ?? 1}\n本机尚未扫描。本机数据库将在凌晨低负载时段尝试增量同步。";
        // LoadPlatformStatsAsync repeats this same maintenance, chief manager or role 200 rule on
        // its own.
        PlatformStatsGroup.Visibility = maintenanceMode || vm.IsChiefManager || vm.CurrentEmployeeRole == 200 ? Visibility.Visible : Visibility.Collapsed;
        // Maintenance mode swaps controls: platform browsing and manual upload are shown, while
        // download and import to local are hidden.
        BrowsePlatformProductsButton.Visibility = maintenanceMode ? Visibility.Visible : Visibility.Collapsed;
        ManualUploadButton.Visibility = maintenanceMode ? Visibility.Visible : Visibility.Collapsed;
        DownloadButton.Visibility = maintenanceMode ? Visibility.Collapsed : Visibility.Visible;
        ImportToLocalGroup.Visibility = maintenanceMode ? Visibility.Collapsed : Visibility.Visible;
        if (PlatformStatsGroup.Visibility == Visibility.Visible) await LoadPlatformStatsAsync();
        // The returned task is not awaited, so InitializeAsync finishes without waiting for the
        // night sync.
        _service.TryNightSyncAsync(vm, registration.DatabaseId);
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        await BusyAsync(async () =>
        {
            await using var cn = await _vm.OpenCurrentConnectionAsync();
            var result = await _service.ScanProductsAsync(cn);
            _rows.Clear();
            // The grid shows only the preview list, while the counts in the status line come from
            // the whole scan result.
            foreach (var item in result.Preview) _rows.Add(item);
            StatusText.Text = $"扫描完成：有效条码 {result.ValidCount} 个；待上传变化 {result.ChangedCount} 个；资料完整度达到 95 分以上 {result.HighQualityCount} 个。\n完整资料只报存在状态，不重复上传；平台不可用时不影响本地。";
        });
    }

    private async void DownloadShared_Click(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        await BusyAsync(async () => StatusText.Text = await _service.DownloadSharedSnapshotAsync(_vm, _databaseId));
    }

    private async void ManualUpload_Click(object sender, RoutedEventArgs e)
    {
        // Manual sync needs maintenance mode and a logged-in session, whose token goes to the
        // platform.
        if (_vm is null || !_maintenanceMode || AfterSalesSessionCache.Current is not { } session) return;
        // Any answer but Yes, closing the box included, cancels.
        if (MessageBox.Show("确定把当前店的正常商品资料手工同步到平台吗？\n\n平台没有的条码会新增；已有条码按品名、规格等字段逐项择优完善，不会修改本店进价、售价、分类、柜组和库存。", "手工同步平台", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await BusyAsync(async () =>
        {
            StatusText.Text = "正在扫描并分批同步，请稍候……";
            var result = await _service.ManualSyncNowAsync(_vm, _databaseId, session.Token);
            StatusText.Text = result;
            // Refreshes the counters so rows added by the sync show up.
            await LoadPlatformStatsAsync();
            MessageBox.Show(result, "手工同步平台", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    private async void SaveRegion_Click(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // A typed town that was never picked is resolved first; a match sets _selectedTownRegion
        // through TownBox_SelectionChanged.
        if (_selectedTownRegion is null && !string.IsNullOrWhiteSpace(TownBox.Text))
            await ResolveTownInputAsync(TownBox.Text, true);
        var selected = TownBox.SelectedItem as RegionOption ?? _selectedTownRegion;
        // A searched town with a province supplies all four parts. Otherwise the boxes are used,
        // and the town is the last part of its text, so "A / B / C / D" gives "D"; an empty Town
        // falls back to the option's Name.
        var region = selected is null || string.IsNullOrWhiteSpace(selected.Province) ? new CustomerRegion(SelectedName(ProvinceBox), SelectedName(CityBox), SelectedName(DistrictBox), LastRegionName(TownBox.Text)) : new CustomerRegion(selected.Province.Trim(), selected.City.Trim(), selected.District.Trim(), (string.IsNullOrWhiteSpace(selected.Town) ? selected.Name : selected.Town).Trim());
        // Province and city are the minimum; nothing is saved without them.
        if (string.IsNullOrWhiteSpace(region.Province) || string.IsNullOrWhiteSpace(region.City))
        { MessageBox.Show("至少要填写省和市；没有有效区域时不会开启比价。", "区域未完整"); return; }
        await BusyAsync(async () =>
        {
            await using var cn = await _vm.OpenCurrentConnectionAsync();
            await _service.SaveRegionAsync(cn, region);
            // The cache is written before the read-back check, so the region is kept on this
            // machine even if the check throws.
            await ProductRegionLocalCache.SaveAsync(_databaseId, region);
            var localState = await _service.LoadRegionStateAsync(cn);
            // Reads the region back from the database; the exception is shown as a message by
            // BusyAsync and ends the save.
            if (!localState.Region.CanCompare)
                throw new InvalidOperationException("地址写入本店数据库后回读失败，已保存在本机缓存，请检查数据库写入权限。");
            await _service.PushRegionAsync(_databaseId, _vm.StoreName, _vm.SelectedStore?.StoreNumber ?? 1, region);
            var finalRegion = region;
            var message = string.Empty;
            // In maintenance mode the platform customer record is filled from this region, then
            // the newer of the two wins.
            if (_maintenanceMode && AfterSalesSessionCache.Current is { } session)
            {
                var supplemented = await _customerService.SupplementCustomerRegionAsync(session.Token, _databaseId, region);
                if (supplemented.Region.CanCompare)
                {
                    // A default platform time counts as not newer, so the local region is kept.
                    var platformIsNewer = supplemented.UpdatedAt != default && supplemented.UpdatedAt > localState.UpdatedAt;
                    finalRegion = platformIsNewer ? supplemented.Region : region;
                    // Saves the winning timestamp along with the region, so the next comparison in
                    // SynchronizeCustomerRegionAsync uses it.
                    await _service.SaveRegionAsync(cn, finalRegion, platformIsNewer ? supplemented.UpdatedAt : localState.UpdatedAt);
                    await InitializeRegionSelectorsAsync(finalRegion);
                }
                // The message depends only on whether finalRegion compares equal to the region
                // saved above.
                message = finalRegion == region ? "\n客户端地址时间较新，已同步到统一客户地址。" : "\n平台地址时间较新，已回写本地。";
            }
            StatusText.Text = $"区域已保存：{finalRegion.DisplayName}\n只保存到镇/街道，不采集详细地址。{message}";
        });
    }

    /// <summary>
    /// Settles which region wins between the store database and the platform customer record, and
    /// writes the winner to the database and the cache. On any exception the status line shows the
    /// error and the local region is returned unchanged.
    /// </summary>
    private async Task<CustomerRegion> SynchronizeCustomerRegionAsync(SqlConnection cn, SalesPlatformSession session, CustomerRegion local)
    {
        try
        {
            var localState = await _service.LoadRegionStateAsync(cn);
            var platform = await _customerService.GetCustomerRegionAsync(session.Token, _databaseId);
            // The platform wins when its region is usable and its time is missing or not older;
            // equal times go to the platform.
            if (platform.Region.CanCompare && (platform.UpdatedAt == default || platform.UpdatedAt >= localState.UpdatedAt))
            {
                // A missing platform time is stored as the current local time.
                await _service.SaveRegionAsync(cn, platform.Region, platform.UpdatedAt == default ? DateTime.Now : platform.UpdatedAt);
                await ProductRegionLocalCache.SaveAsync(_databaseId, platform.Region);
                StatusText.Text = "已从新创销售管理客户资料下载区域：" + platform.Region.DisplayName;
                return platform.Region;
            }
            // An unusable local region cannot fill the platform record, so it is returned without
            // further calls.
            if (!local.CanCompare) return local;
            var supplemented = await _customerService.SupplementCustomerRegionAsync(session.Token, _databaseId, local);
            // The filled-in platform region wins only with a real timestamp later than the local
            // one.
            var useSupplement = supplemented.Region.CanCompare && supplemented.UpdatedAt != default && supplemented.UpdatedAt > localState.UpdatedAt;
            var finalRegion = useSupplement ? supplemented.Region : local;
            await _service.SaveRegionAsync(cn, finalRegion, useSupplement ? supplemented.UpdatedAt : localState.UpdatedAt);
            await ProductRegionLocalCache.SaveAsync(_databaseId, finalRegion);
            StatusText.Text = supplemented.Updated ? "平台客户地址原为空，已用本地区域补全。" : "客户区域已同步。";
            return finalRegion;
        }
        catch (Exception ex)
        {
            StatusText.Text = "客户区域同步暂时失败，本地地址仍保留：" + ex.Message;
            return local;
        }
    }

    /// <summary>
    /// Rebuilds the four cascading lists to show a saved region. Each level is loaded only when its
    /// parent name matched a list entry; otherwise that level and those below keep the saved text
    /// with an empty list.
    /// </summary>
    private async Task InitializeRegionSelectorsAsync(CustomerRegion saved)
    {
        // Raised for the whole rebuild, so setting SelectedItem here starts no cascade in the
        // selection handlers.
        _loadingRegions = true;
        // Applied first so the saved text is shown even if a list load throws.
        ApplySavedRegionText(saved);
        try
        {
            // The top level is requested with an empty parent code.
            var provinces = await _service.GetRegionsAsync(_databaseId, "", 1);
            ProvinceBox.ItemsSource = provinces;
            var province = FindRegion(provinces, saved.Province);
            ProvinceBox.SelectedItem = province;
            ProvinceBox.Text = province?.Name ?? saved.Province;

            var cities = province is null ? [] : (await _service.GetRegionsAsync(_databaseId, province.Code)).ToArray();
            CityBox.ItemsSource = cities;
            var city = FindRegion(cities, saved.City);
            CityBox.SelectedItem = city;
            CityBox.Text = city?.Name ?? saved.City;

            var districts = city is null ? [] : (await _service.GetRegionsAsync(_databaseId, city.Code)).ToArray();
            DistrictBox.ItemsSource = districts;
            var district = FindRegion(districts, saved.District);
            DistrictBox.SelectedItem = district;
            DistrictBox.Text = district?.Name ?? saved.District;

            var towns = district is null ? [] : (await _service.GetRegionsAsync(_databaseId, district.Code)).ToArray();
            TownBox.ItemsSource = towns;
            var town = FindRegion(towns, saved.Town);
            TownBox.SelectedItem = town;
            TownBox.Text = town?.Name ?? saved.Town;
        }
        catch (Exception ex)
        {
            ApplySavedRegionText(saved);
            StatusText.Text = "行政区划暂时无法加载，已显示本地保存地址，仍可手工输入：" + ex.Message;
        }
        finally { _loadingRegions = false; }
    }

    /// <summary>
    /// Shows the saved names as plain text, turning null parts into empty strings.
    /// </summary>
    private void ApplySavedRegionText(CustomerRegion saved)
    {
        ProvinceBox.Text = saved.Province ?? string.Empty;
        CityBox.Text = saved.City ?? string.Empty;
        DistrictBox.Text = saved.District ?? string.Empty;
        TownBox.Text = saved.Town ?? string.Empty;
    }

    private async void ProvinceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking a province loads its cities and clears district and town, so no stale child
        // choice is left.
        if (!_loadingRegions && ProvinceBox.SelectedItem is RegionOption province)
            await LoadChildrenAsync(CityBox, province.Code, DistrictBox, TownBox);
    }

    private async void CityBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loadingRegions && CityBox.SelectedItem is RegionOption city)
            await LoadChildrenAsync(DistrictBox, city.Code, TownBox);
    }

    private async void DistrictBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loadingRegions && DistrictBox.SelectedItem is RegionOption district)
            await LoadChildrenAsync(TownBox, district.Code);
    }

    private void RegionBox_DropDownOpened(object sender, EventArgs e)
    {
        // Opens the list only when it has entries, so an empty box shows no blank drop-down.
        if (sender is ComboBox box && box.Items.Count > 0) box.IsDropDownOpen = true;
    }

    private async void TownBox_KeyUp(object sender, KeyEventArgs e)
    {
        // Arrow, Enter and Tab keys are ignored so moving through the list does not start a new
        // search; Enter is handled by TownBox_KeyDown.
        if (_loadingRegions || e.Key is Key.Up or Key.Down or Key.Enter or Key.Tab) return;
        // Any typed key drops an earlier picked town, since the text no longer matches it.
        _selectedTownRegion = null;
        var query = TownBox.Text.Trim();
        // Queries shorter than two characters are not sent.
        if (query.Length < 2) return;
        _regionSearchCts?.Cancel();
        _regionSearchCts = new CancellationTokenSource();
        var token = _regionSearchCts.Token;
        try
        {
            // A 300 ms pause; a newer keystroke cancels it, and the resulting
            // OperationCanceledException is swallowed below.
            await Task.Delay(300, token);
            var results = await _service.SearchRegionsAsync(_databaseId, query, token);
            if (token.IsCancellationRequested) return;
            TownBox.ItemsSource = results;
            // A single match is picked at once; several matches open the list for the user.
            if (results.Count == 1)
            {
                TownBox.SelectedItem = results[0];
                TownBox.IsDropDownOpen = false;
            }
            else TownBox.IsDropDownOpen = results.Count > 0;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { StatusText.Text = "镇街查询失败：" + ex.Message; }
    }

    private async void TownBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so Enter does no other work in the box after this handler.
        e.Handled = true;
        await ResolveTownInputAsync(TownBox.Text, true);
    }

    /// <summary>
    /// Searches towns for the last part of the input and, with selectBest, picks the best match and
    /// fills all region boxes. Returns true only when a match was selected; errors other than
    /// cancellation reach the caller.
    /// </summary>
    private async Task<bool> ResolveTownInputAsync(string input, bool selectBest)
    {
        var query = LastRegionName(input).Trim();
        if (query.Length < 2) return false;
        _regionSearchCts?.Cancel();
        _regionSearchCts = new CancellationTokenSource();
        var token = _regionSearchCts.Token;
        IReadOnlyList<RegionOption> results;
        try { results = await _service.SearchRegionsAsync(_databaseId, query, token); }
        catch (OperationCanceledException) { return false; }
        if (token.IsCancellationRequested) return false;
        TownBox.ItemsSource = results;
        // Strips the subdistrict, town, township and park suffixes before comparing, so "X镇"
        // matches a result named "X街道" because both become "X".
        var bare = query.Replace("街道", "").Replace("镇", "").Replace("乡", "").Replace("园区", "");
        // The match order is a bare name equal to the query, then a display name containing the
        // query, then the first result.
        var exact = results.FirstOrDefault(x => x.Name.Replace("街道", "").Replace("镇", "").Replace("乡", "").Replace("园区", "").Equals(bare, StringComparison.OrdinalIgnoreCase)) ?? results.FirstOrDefault(x => x.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)) ?? results.FirstOrDefault();
        // Without a match, or when picking is off, the list is opened if there are results.
        if (!selectBest || exact is null) { TownBox.IsDropDownOpen = results.Count > 0; return false; }
        TownBox.SelectedItem = exact;
        // Runs the same fill-in as a user pick, so the boxes and _selectedTownRegion are set
        // before the method returns.
        TownBox_SelectionChanged(TownBox, new SelectionChangedEventArgs(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, Array.Empty<object>(), new object[] { exact }));
        TownBox.IsDropDownOpen = false;
        return true;
    }

    private void TownBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only options carrying a province, as search results do, fill the other boxes.
        if (_loadingRegions || TownBox.SelectedItem is not RegionOption town || string.IsNullOrWhiteSpace(town.Province)) return;
        _selectedTownRegion = town;
        // Raised while the texts are written so the key and selection handlers do not react to
        // them.
        _loadingRegions = true;
        try
        {
            ProvinceBox.Text = town.Province;
            CityBox.Text = town.City;
            DistrictBox.Text = town.District;
            // An empty Town part falls back to the option's Name.
            TownBox.Text = town.Town.Length > 0 ? town.Town : town.Name;
            StatusText.Text = "已按镇街自动填写区域：" + town.DisplayName;
        }
        finally { _loadingRegions = false; }
    }

    /// <summary>
    /// Loads the children of parentCode into target, empties target and every box in clearAfter,
    /// then opens the target list. Errors are shown as a warning and the flag is always reset.
    /// </summary>
    private async Task LoadChildrenAsync(ComboBox target, string parentCode, params ComboBox[] clearAfter)
    {
        _loadingRegions = true;
        try
        {
            // Reloading or clearing the town box clears the picked town, so SaveRegion_Click
            // cannot use a pick that no longer matches the boxes.
            if (target == TownBox || clearAfter.Contains(TownBox)) _selectedTownRegion = null;
            target.ItemsSource = await _service.GetRegionsAsync(_databaseId, parentCode);
            target.SelectedItem = null; target.Text = string.Empty;
            foreach (var box in clearAfter) { box.ItemsSource = null; box.SelectedItem = null; box.Text = string.Empty; }
            target.IsDropDownOpen = true;
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "行政区划", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { _loadingRegions = false; }
    }

    /// <summary>
    /// Matches names exactly and ignoring case after trimming the input; a null name matches
    /// nothing.
    /// </summary>
    private static RegionOption? FindRegion(IEnumerable<RegionOption> values, string name)
        => values.FirstOrDefault(x => x.Name.Equals(name?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Prefers the name of the selected option and falls back to the typed text.
    /// </summary>
    private static string SelectedName(ComboBox box) => box.SelectedItem is RegionOption item ? item.Name.Trim() : box.Text.Trim();

    /// <summary>
    /// Splits on space, tab, slash, '&gt;' and '-' and keeps the last part, so "A &gt; B &gt; C"
    /// gives "C"; empty input gives an empty string.
    /// </summary>
    private static string LastRegionName(string text)
        => text.Split([' ', '\t', '/', '>', '-'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? string.Empty;

    private async void Compare_Click(object sender, RoutedEventArgs e) => await CompareAsync();

    private async void BarcodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await CompareAsync();
    }

    private async Task CompareAsync()
    {
        if (_vm is null || string.IsNullOrWhiteSpace(BarcodeBox.Text)) return;
        await BusyAsync(async () =>
        {
            var barcode = BarcodeBox.Text.Trim();
            // The platform record is fetched before the store connection opens, so the lookup does
            // not wait on the database.
            _platformProduct = await _service.GetPlatformProductAsync(_databaseId, barcode);
            await using var cn = await _vm.OpenCurrentConnectionAsync();
            _localProduct = await _service.GetLocalProductAsync(cn, barcode);
            RenderProductLookup();
            // Price comparison comes last and only changes its own text block.
            CompareText.Text = await _service.ComparePriceAsync(_databaseId, barcode);
        });
    }

    /// <summary>
    /// Shows the lookup in one of three states: not on the platform, on the platform but not local
    /// (import offered), or both (completion offered when safe changes exist).
    /// </summary>
    private void RenderProductLookup()
    {
        // Both buttons are hidden first, so only the state below can show one.
        ImportPlatformButton.Visibility = Visibility.Collapsed;
        CompleteLocalButton.Visibility = Visibility.Collapsed;
        if (_platformProduct is not { Found: true })
        {
            ProductLookupText.Text = "平台公共商品库没有找到该条码，本地资料不会改变。";
            return;
        }
        var platform = _platformProduct;
        var source = $"平台：{platform.Name}  {platform.Specification}  {platform.Unit}\n品牌/产地：{platform.Brand} / {platform.Origin}　完整度：{platform.Score} 分";
        if (_localProduct is not { Found: true })
        {
            ProductLookupText.Text = source + "\n本地没有该条码。选择货商后可直接导入；分类、柜组不选时均为 0。";
            // Both prices start at 0 for a new import; the user may change them.
            ProductPurchasePriceBox.Text = "0";
            ProductRetailPriceBox.Text = "0";
            ImportPlatformButton.Visibility = Visibility.Visible;
            return;
        }
        var changes = ProductDataCenterService.GetSafeChanges(_localProduct, platform);
        ProductLookupText.Text = source + $"\n本地已有：货号 {_localProduct.ProductCode}，可安全补全 {changes.Count} 个描述字段。";
        if (changes.Count > 0) CompleteLocalButton.Visibility = Visibility.Visible;
    }

    private async void ImportPlatform_Click(object sender, RoutedEventArgs e)
    {
        if (_vm is null || _platformProduct is not { Found: true } product) return;
        // The supplier code is the leading number of the box text; anything not parsed gives 0 and
        // blocks the import.
        var supplier = SelectionCode(ProductSupplierBox.Text);
        if (supplier <= 0)
        {
            MessageBox.Show("必须先选择货商。可输入货商编号或名称后从下拉项选择。", "货商必选", MessageBoxButton.OK, MessageBoxImage.Warning);
            ProductSupplierBox.Focus();
            return;
        }
        // Category and counter may be left empty; a missing or negative code becomes 0.
        var category = Math.Max(0L, SelectionCode(ProductCategoryBox.Text));
        var counter = Math.Max(0L, SelectionCode(ProductCounterBox.Text));
        if (!TryPrice(ProductPurchasePriceBox.Text, out var purchasePrice))
        {
            MessageBox.Show("进价格式不正确，请输入0或有效数字。", "进价错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            ProductPurchasePriceBox.Focus();
            return;
        }
        if (!TryPrice(ProductRetailPriceBox.Text, out var retailPrice))
        {
            MessageBox.Show("售价格式不正确，请输入0或有效数字。", "售价错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            ProductRetailPriceBox.Focus();
            return;
        }
        if (MessageBox.Show($"确定把平台商品导入本店吗？\n\n条码：{product.Barcode}\n品名：{product.Name}\n货商：{supplier}\n分类：{category}（0为不定类）\n柜组：{counter}（0为不定柜）\n进价：{purchasePrice:0.####}\n售价：{retailPrice:0.####}\n\n以上价格只用于本次新建商品。", "确认导入", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await BusyAsync(async () =>
        {
            await using var cn = await _vm.OpenCurrentConnectionAsync();
            var code = await _service.ImportPlatformProductAsync(cn, product, supplier, category, counter, purchasePrice, retailPrice, EmployeeNumber());
            // Reloads the local record so the lookup switches to its local-exists state.
            _localProduct = await _service.GetLocalProductAsync(cn, product.Barcode);
            RenderProductLookup();
            MessageBox.Show($"导入成功，生成货号：{code}", "平台商品导入", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    private async void CompleteLocal_Click(object sender, RoutedEventArgs e)
    {
        if (_vm is null || _platformProduct is not { Found: true } product || _localProduct is not { Found: true } local) return;
        // Changes are computed again from the current records, so the dialog lists what would
        // change now.
        var changes = ProductDataCenterService.GetSafeChanges(local, product);
        var dialog = new SafeProductUpdateWindow(changes) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        if (MessageBox.Show("只会修改刚才勾选的描述字段，价格、货商、分类、柜组、库存等经营数据绝不修改。\n\n确定执行吗？", "确认补全", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await BusyAsync(async () =>
        {
            await using var cn = await _vm.OpenCurrentConnectionAsync();
            // Only the keys checked in the dialog are applied; the count returned decides the
            // message.
            var affected = await _service.ApplySafeChangesAsync(cn, local, product, dialog.SelectedKeys, EmployeeNumber());
            _localProduct = await _service.GetLocalProductAsync(cn, product.Barcode);
            RenderProductLookup();
            MessageBox.Show(affected > 0 ? "本地资料补全成功。" : "没有可修改的字段。", "资料补全", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    /// <summary>
    /// Takes the text before the first space, hyphen or full-width hyphen as a number, so "12 -
    /// Fresh Foods" gives 12; blank or non-numeric text gives 0.
    /// </summary>
    private static long SelectionCode(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0L;
        var first = text.Trim().Split([' ', '-', '－'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return long.TryParse(first, out var code) ? code : 0L;
    }

    /// <summary>
    /// Blank text means 0. The current culture is tried first, then invariant, so "3.5" still
    /// parses where the culture uses a decimal comma; negative values fail.
    /// </summary>
    private static bool TryPrice(string text, out decimal value)
        => (decimal.TryParse(string.IsNullOrWhiteSpace(text) ? "0" : text.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out value)
            || decimal.TryParse(string.IsNullOrWhiteSpace(text) ? "0" : text.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value)) && value >= 0m;

    /// <summary>
    /// A missing or non-numeric employee number gives 0.
    /// </summary>
    private int EmployeeNumber() => _vm is not null && int.TryParse(_vm.EmployeeNumber, out var number) ? number : 0;

    private async void RefreshStats_Click(object sender, RoutedEventArgs e) => await LoadPlatformStatsAsync(showError: true);

    private void BrowsePlatformProducts_Click(object sender, RoutedEventArgs e)
    {
        // Platform browsing needs a logged-in maintenance session.
        if (_vm is null || AfterSalesSessionCache.Current is null)
        {
            MessageBox.Show("请先登录维护人员账号。", "平台全部商品", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        new PlatformProductCatalogWindow(_vm, _databaseId) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>
    /// Fills the platform counters; on failure only the refresh button passes showError, so a
    /// failure while opening stays quiet apart from the status label.
    /// </summary>
    private async Task LoadPlatformStatsAsync(bool showError = false)
    {
        if (_vm is null || (!_maintenanceMode && !_vm.IsChiefManager && _vm.CurrentEmployeeRole != 200)) return;
        // Disabled during the read so refresh clicks do not overlap; the finally block enables it
        // again.
        RefreshStatsButton.IsEnabled = false;
        StatsUpdatedText.Text = "正在读取平台统计...";
        try
        {
            var stats = await _service.GetPlatformStatsAsync(_databaseId);
            TotalProductsText.Text = stats.TotalProducts.ToString("N0");
            CompleteProductsText.Text = stats.CompleteProducts.ToString("N0");
            IncompleteProductsText.Text = stats.IncompleteProducts.ToString("N0");
            PriceSamplesText.Text = stats.TotalPriceSamples.ToString("N0");
            StatsUpdatedText.Text = "统计时间：" + stats.UpdatedAt;
        }
        catch (Exception ex)
        {
            StatsUpdatedText.Text = "平台统计暂时无法读取";
            if (showError) MessageBox.Show(ex.Message, "公共商品统计", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { RefreshStatsButton.IsEnabled = true; }
    }

    /// <summary>
    /// Runs action as the only task at a time. A call made while another is running only sets a
    /// status message and returns; an exception from the action shows a warning box and still
    /// enables the control again.
    /// </summary>
    private async Task BusyAsync(Func<Task> action)
    {
        // The flag goes from 0 to 1 in one step; any other value means a task is already running.
        if (Interlocked.CompareExchange(ref _operationBusy, 1, 0) != 0)
        {
            StatusText.Text = "已有任务正在处理，请等待完成后再操作。";
            return;
        }
        // Disabling the whole control blocks input until the task ends.
        IsEnabled = false;
        try { await action(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "商品数据中心", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally
        {
            IsEnabled = true;
            Interlocked.Exchange(ref _operationBusy, 0);
        }
    }
}
