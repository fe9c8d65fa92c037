/*
 * Handles the product-page editable option combo boxes, the login sequence, the product barcode
 * and name lookup, and the comparison of platform and store records for one product. The supplier,
 * category and counter combos share one debounce scheme. Each kind, taken from the combo's Tag,
 * keeps its own CancellationTokenSource in _optionFilterDelays, and the _updatingOptionFilter flag
 * stops text written by code from starting another filter. The lookup box uses the same pattern
 * with _productLookupDelay and _updatingProductLookup. QuerySharedProductAsync and
 * DownloadSharedProducts_Click share the _sharedProductBusy flag, so at most one of them runs at a
 * time. The query stores its results in fields that RenderSharedProductComparison then displays.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Net.Http;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using EvveVik.App.ViewModels;
using EvveVik.Application.DTOs;
using EvveVik.Application.LegacySql;

namespace EvveVik.App;

public partial class MainWindow
{
    /// <summary>
    /// Enter on a blank combo reloads the whole option list for its kind through
    /// RefreshBasicOptionAsync, and Enter with text runs the same debounced filter as typing.
    /// Handled is set before any await so the key is not passed on.
    /// </summary>
    private async void BasicOption_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not ComboBox combo) return;
        e.Handled = true;
        if (DataContext is not MainViewModel vm) return;
        if (string.IsNullOrWhiteSpace(combo.Text))
        {
            var kind = combo.Tag?.ToString() ?? string.Empty;
            // Any pending filter for this kind is cancelled first, so a 300 ms wait that is still
            // running cannot overwrite the refreshed list afterwards.
            if (_optionFilterDelays.Remove(kind, out var pending))
            {
                pending.Cancel();
                pending.Dispose();
            }
            // While the flag is set, the TextChanged and SelectionChanged handlers ignore the Text
            // and SelectedItem writes made below.
            _updatingOptionFilter = true;
            try
            {
                if (await vm.RefreshBasicOptionAsync(kind))
                {
                    combo.Text = string.Empty;
                    combo.SelectedItem = null;
                    // The drop-down opens only when the refresh returned at least one item.
                    combo.IsDropDownOpen = combo.Items.Count > 0;
                }
            }
            finally { _updatingOptionFilter = false; }
            return;
        }
        await ScheduleOptionFilterAsync(combo);
    }

    private async void BasicOption_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skipping events while the flag is set stops the filter's own write-back of the text from
        // scheduling another filter.
        if (_updatingOptionFilter || sender is not ComboBox combo) return;
        await ScheduleOptionFilterAsync(combo);
    }

    private void BasicOption_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only string items are taken. Tags other than supplier, category and counter still copy
        // the text into the box but update no view-model field.
        if (_updatingOptionFilter || sender is not ComboBox combo || combo.SelectedItem is not string text || DataContext is not MainViewModel vm) return;
        var kind = combo.Tag?.ToString() ?? string.Empty;
        if (_optionFilterDelays.Remove(kind, out var pending))
        {
            pending.Cancel();
            pending.Dispose();
        }
        _updatingOptionFilter = true;
        try
        {
            combo.Text = text;
            // Example: a combo tagged "supplier" that selects "1001" sets vm.SupplierNumber to
            // "1001".
            if (kind == "supplier") vm.SupplierNumber = text;
            else if (kind == "category") vm.CategoryCode = text;
            else if (kind == "counter") vm.CounterCode = text;
            combo.IsDropDownOpen = false;
        }
        finally { _updatingOptionFilter = false; }
    }

    /// <summary>
    /// Every call replaces this kind's token source, so only the last keystroke within 300 ms
    /// reaches vm.FilterOptions. Example: typing "a" and then "b" 100 ms later cancels the first
    /// wait, and the filter runs once with "ab" about 300 ms after the "b".
    /// </summary>
    private async Task ScheduleOptionFilterAsync(ComboBox combo)
    {
        if (DataContext is not MainViewModel vm) return;
        // After selecting a row from a SQL drop-down WPF can emit one more
        // DisplayMemberPath TextChanged.  Yield first, then only wait 300 ms
        // after the operator's last committed keystroke.

        await Dispatcher.Yield(DispatcherPriority.Background);
        var kind = combo.Tag?.ToString() ?? string.Empty;
        // The keyword is read after the yield, so it includes any extra TextChanged that was
        // handled first.
        var keyword = combo.Text;
        if (_optionFilterDelays.Remove(kind, out var previous))
        {
            previous.Cancel();
            previous.Dispose();
        }
        var delay = new System.Threading.CancellationTokenSource();
        _optionFilterDelays[kind] = delay;
        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(300), delay.Token);
            // A cancellation that arrives just as the delay finishes still stops the filter here.
            if (delay.IsCancellationRequested) return;
            _updatingOptionFilter = true;
            vm.FilterOptions(kind, keyword);
            // The keyword is written back to the combo and to its inner editable TextBox, with the
            // caret at the end, so the operator keeps typing where they left off.
            combo.Text = keyword;
            if (combo.Template.FindName("PART_EditableTextBox", combo) is TextBox textBox)
            {
                textBox.Text = keyword;
                textBox.CaretIndex = keyword.Length;
            }
            // The list opens only while the combo still has keyboard focus and has matches.
            combo.IsDropDownOpen = combo.IsKeyboardFocusWithin && combo.Items.Count > 0;
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The entry is removed only if it still holds this call's source. A newer call may
            // already have stored its own source, and removing that one would leave it impossible
            // to cancel.
            if (_optionFilterDelays.TryGetValue(kind, out var current) && current == delay) _optionFilterDelays.Remove(kind);
            _updatingOptionFilter = false;
            delay.Dispose();
        }
    }

    /// <summary>
    /// When the chosen store is not reachable, or connection settings are showing, the settings tab
    /// is made visible and selected and the password box gets focus.
    /// </summary>
    private void StoreSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is MainViewModel vm && (vm.SelectedStore?.IsReachable != true || vm.IsConnectionSettingsVisible))
        {
            SettingsTab.Visibility = Visibility.Visible;
            MainTabs.SelectedItem = SettingsTab;
            PasswordInput.Focus();
        }
    }

    /// <summary>
    /// A successful login runs in order: registration check, saving the session password,
    /// remembering the login, loading the floating position, showing the tabs, and starting the
    /// panels and services. Most optional stages catch their own errors, log them through
    /// WriteLoginStageDiagnostic and let login go on. When requireStartupPassword is true and the
    /// operator cancels the re-entry prompt, the account is switched.
    /// </summary>
    private async Task TryLoginAsync(bool requireStartupPassword = false)
    {
        if (DataContext is not MainViewModel vm) return;
        if (await vm.LoginAsync(LoginPassword.Password))
        {
            _accountSwitchMode = false;
            // When registration fails, the password is cleared and the login tab stays as it is.
            // _accountSwitchMode has already been reset.
            if (!await EnsureRegistrationAsync(vm))
            {
                LoginPassword.Clear();
                LoginPassword.Focus();
                return;
            }
            // The password is copied here, before LoginPassword.Clear() runs further down.
            _sessionPassword = LoginPassword.Password;
            await vm.SaveRememberedLoginAsync(LoginPassword.Password);
            await LoadFloatingPositionAsync(vm.EmployeeNumber);
            LoginTab.Visibility = Visibility.Collapsed;
            SoftwareTab.Visibility = Visibility.Visible;
            DeepSeekQueryButton.Visibility = Visibility.Visible;
            ChatButton.Visibility = Visibility.Visible;
            ImportTab.Visibility = Visibility.Visible;
            ChainTransferTab.Visibility = Visibility.Visible;
            try { await ChainTransferPanel.InitializeAsync(vm); }
            catch (Exception ex) { WriteLoginStageDiagnostic("初始化连锁传输", ex); }
            ProductDataCenterTab.Visibility = Visibility.Collapsed;
            ReportTab.Visibility = Visibility.Collapsed;
            ParameterTab.Visibility = Visibility.Visible;
            DatabaseMaintenanceTab.Visibility = Visibility.Visible;
            // The receipt tab depends on permission, and it is hidden again if attaching the panel
            // throws.
            ReceiptTab.Visibility = vm.CanUseReceiptManagement ? Visibility.Visible : Visibility.Collapsed;
            if (vm.CanUseReceiptManagement)
            {
                try { ReceiptPanel.Attach(vm); }
                catch (Exception ex)
                {
                    WriteLoginStageDiagnostic("初始化收据管理", ex);
                    ReceiptTab.Visibility = Visibility.Collapsed;
                }
            }
            RefreshPlatformPromotionVisibility();
            LoadParameterPage(vm);
            ExternalToolsTab.Visibility = vm.CanUseExternalTools ? Visibility.Visible : Visibility.Collapsed;
            if (vm.CanUseExternalTools)
            {
                try { await vm.LoadExternalDataAsync(); }
                catch (Exception ex) { WriteLoginStageDiagnostic("加载外部工具资料", ex); }
            }
            try { await vm.LoadSoftwareLaunchersAsync(); }
            catch (Exception ex) { WriteLoginStageDiagnostic("加载佳为软件快捷图标", ex); }
            // This stage has no catch, so an exception from it leaves TryLoginAsync before the tab
            // switch below.
            await _labelProgramSync.ConfigureAsync(vm);
            // Store number 1 is used when no store is selected.
            try { _chatService.Start(vm.SelectedStore?.StoreNumber ?? 1, vm.EmployeeNumber, vm.EmployeeName, vm.StoreName); }
            catch (Exception ex) { WriteLoginStageDiagnostic("启动内部聊天", ex); }
            // The process-count update and the daily backup are started without being awaited, so
            // login does not wait for them.
            _ = UpdateFloatingProcessCountAsync();
            EnsureDailyBackupAsync(vm);
            MainTabs.SelectedItem = SoftwareTab;
            LoginPassword.Clear();
            // The tabs are already shown at this point. Only a refused prompt switches the
            // account.
            if (requireStartupPassword && !PromptForCurrentPassword("请输入登录密码", "已锁定，请输入当前操作员登录密码："))
                SwitchAccount();
            return;
        }
        // Only genuine password mismatches should increment this counter.  SQL
        // login, instance or permission problems must not be reported as bad
        // employee passwords.
        if (!vm.LastLoginWasCredentialError)
        {
            MessageBox.Show(vm.StatusMessage, "登录失败", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Example: the third wrong password in a row shows the closing message and calls
        // ExitApplication. The first and second ones only clear the box and refocus it.
        _passwordFailureCount++;
        MessageBox.Show(_passwordFailureCount >= 3 ? "密码连续错误 3 次，程序将关闭。" : "密码错误，请重新输入。", "密码错误", MessageBoxButton.OK, MessageBoxImage.Warning);
        LoginPassword.Clear();
        if (_passwordFailureCount >= 3) ExitApplication();
        else LoginPassword.Focus();
    }

    private void ShowProductDataCenter_Click(object sender, RoutedEventArgs e)
    {
        AfterSalesCustomerBinding_Click(sender, e);
    }

    /// <summary>
    /// Debounced lookup against the shared product cache. Text containing any character in the CJK
    /// ideograph range U+3400–U+9FFF searches at any length. Other text needs at least four
    /// characters: "6901" searches, "690" clears the list and shows a hint, and an empty box clears
    /// the hint.
    /// </summary>
    private async void ImportProductLookup_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingProductLookup || DataContext is not MainViewModel vm || !vm.IsLoggedIn || sender is not TextBox lookupText) return;
        var keyword = lookupText.Text.Trim();
        var containsChinese = keyword.Any(c => c >= 0x3400 && c <= 0x9FFF);
        _productLookupDelay?.Cancel();
        _productLookupDelay?.Dispose();
        // Replacing the shared source cancels the previous keystroke's wait, so only the latest
        // text runs a query.
        var delay = _productLookupDelay = new System.Threading.CancellationTokenSource();
        // Chinese input may be a single ideograph; numeric barcode input still
        // waits for four digits.
        if (!containsChinese && keyword.Length < 4)
        {
            _productLookupSuggestions.Clear();
            ImportProductLookupPopup.IsOpen = false;
            ImportProductLookupDetail.Text = keyword.Length == 0 ? string.Empty : "数字请输入至少 4 位；汉字输入 1 个即可查品名";
            SharedProductComparePanel.Visibility = Visibility.Collapsed;
            return;
        }
        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(300), delay.Token);
            // The result defaults to empty, so a cache failure ends in the "not found" message
            // rather than an error.
            IReadOnlyList<PlatformProductDetail> sharedRows = Array.Empty<PlatformProductDetail>();

            // The exception filter swallows errors only while this lookup is still current. Once
            // it has been cancelled, the exception reaches the outer OperationCanceledException
            // catch instead.
            try
            {
                await using var cn = await vm.OpenCurrentConnectionAsync(delay.Token);
                sharedRows = await _sharedProductService.SearchSharedCacheAsync(
                    cn, keyword, containsChinese, 50, delay.Token);
            }
            catch when (!delay.IsCancellationRequested)
            {
                // A shared-cache hiccup should never block the lookup.
            }
            if (delay.IsCancellationRequested) return;

            // Each row's label joins barcode, name, specification, unit, pack quantity and lowest
            // purchase price with " - ", and blanks zero quantities and prices. Local stays null
            // because these rows come only from the shared cache.
            var suggestions = sharedRows
                .Select(x => new ImportProductSuggestion(
                    string.Join(" - ", new[] {
                        x.Barcode.Trim(),
                        x.Name?.Trim() ?? string.Empty,
                        x.Specification?.Trim() ?? string.Empty,
                        x.Unit?.Trim() ?? string.Empty,
                        DisplayQuantity(x.PackQuantity),
                        DisplayPrice(x.PurchaseMin)}),
                    x.Barcode.Trim(), null, x))
                .Take(50)
                .ToArray();

            // The flag, reset in the finally, keeps TextChanged from starting a new lookup while
            // the list is rebuilt.
            _updatingProductLookup = true;
            _productLookupSuggestions.Clear();
            foreach (var suggestion in suggestions) _productLookupSuggestions.Add(suggestion);
            // A single match is selected and shown at once with no drop-down. Several matches open
            // the list, and no match shows the not-found text.
            if (suggestions.Length == 1)
            {
                ImportProductLookupList.SelectedItem = suggestions[0];
                ShowImportProductDetail(suggestions[0]);
                ImportProductLookupPopup.IsOpen = false;
            }
            else
            {
                ImportProductLookupPopup.IsOpen = suggestions.Length != 0;
                ImportProductLookupDetail.Text = suggestions.Length == 0
                    ? "平台公共商品资料未找到"
                    : $"找到 {suggestions.Length} 条，请从下拉列表选择";
            }
            // Opening is queued again at ContextIdle priority, so it is applied after dispatcher
            // work of higher priority has run.
            if (suggestions.Length > 1)
                await Dispatcher.InvokeAsync(() => ImportProductLookupPopup.IsOpen = true, DispatcherPriority.ContextIdle);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ImportProductLookupDetail.Text = "查询失败：" + ex.Message; }
        finally { _updatingProductLookup = false; }
    }

    /// <summary>
    /// The barcode is copied into the box under the flag so TextChanged does not start another
    /// lookup. The platform and store comparison is then queried for that barcode.
    /// </summary>
    private async void ImportProductLookup_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ImportProductLookupList.SelectedItem is not ImportProductSuggestion row) return;
        _updatingProductLookup = true;
        ImportProductLookupText.Text = row.Barcode;
        ImportProductLookupText.CaretIndex = ImportProductLookupText.Text.Length;
        _updatingProductLookup = false;
        ImportProductLookupPopup.IsOpen = false;
        ShowImportProductDetail(row);
        if (!string.IsNullOrWhiteSpace(row.Barcode)) await QuerySharedProductAsync(row.Barcode);
    }

    private void ImportProductLookupList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The suggestion has already been copied back to the查询 box by
        // SelectionChanged.  Double-click closes the drop-down and shows the detail.
        if (ImportProductLookupList.SelectedItem is not ImportProductSuggestion row) return;
        ImportProductLookupPopup.IsOpen = false;
        ShowImportProductDetail(row);
    }

    /// <summary>
    /// Store rows show product code and prices. Rows from the shared cache only show the joined
    /// fields, with zero values blank.
    /// </summary>
    private void ShowImportProductDetail(ImportProductSuggestion row)
    {
        ImportProductLookupDetail.Text = row.Local is { } d
            ? $"货号 {d.ProductCode}　条码 {d.Barcode.Trim()}　品名 {d.Name.Trim()}　规格 {d.Specification.Trim()}　进价 {d.PurchasePrice:0.####}　售价 {d.RetailPrice:0.####}"
            : string.Join(" - ", new[] { row.Barcode, row.Shared?.Name?.Trim() ?? string.Empty, row.Shared?.Specification?.Trim() ?? string.Empty, row.Shared?.Unit?.Trim() ?? string.Empty, DisplayQuantity(row.Shared?.PackQuantity ?? 0m), DisplayPrice(row.Shared?.PurchaseMin ?? 0m) });
    }

    /// <summary>
    /// Down opens the list and moves the selection one step, stopping at the last item: index -1
    /// with three items becomes 0, and index 2 stays 2. Escape closes the list. Enter queries the
    /// selected suggestion's barcode, or the trimmed typed text if nothing is selected.
    /// </summary>
    private async void ImportProductLookup_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down && _productLookupSuggestions.Count > 0)
        {
            ImportProductLookupPopup.IsOpen = true;
            ImportProductLookupList.SelectedIndex = Math.Min(ImportProductLookupList.SelectedIndex + 1, _productLookupSuggestions.Count - 1);
            ImportProductLookupList.ScrollIntoView(ImportProductLookupList.SelectedItem);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            ImportProductLookupPopup.IsOpen = false;
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var barcode = ImportProductLookupList.SelectedItem is ImportProductSuggestion row ? row.Barcode : ImportProductLookupText.Text.Trim();
        if (barcode.Length == 0) return;
        await QuerySharedProductAsync(barcode);
    }

    /// <summary>
    /// The database id is loaded once and kept in _sharedDatabaseId. It is read again on each call
    /// for as long as it stays empty.
    /// </summary>
    private async Task<string> GetSharedDatabaseIdAsync(MainViewModel vm)
    {
        if (_sharedDatabaseId.Length > 0) return _sharedDatabaseId;
        await using var cn = await vm.OpenCurrentConnectionAsync();
        var state = await new DatabaseRegistrationService().LoadAsync(cn, vm.StoreName);
        _sharedDatabaseId = state.DatabaseId;
        return _sharedDatabaseId;
    }

    private async Task QuerySharedProductAsync(string barcode)
    {
        if (DataContext is not MainViewModel vm) return;
        // Interlocked.Exchange returns the old value, so a call made while a query or download
        // holds the flag returns at once without changing anything.
        if (Interlocked.Exchange(ref _sharedProductBusy, 1) != 0) return;
        SharedProductComparePanel.Visibility = Visibility.Visible;
        SharedProductSourceText.Text = "正在查询平台，失败时自动查本地缓存…";
        try
        {
            await using var cn = await vm.OpenCurrentConnectionAsync();
            var databaseId = await GetSharedDatabaseIdAsync(vm);
            // The platform record, with cache fallback, and the store's own record are loaded one
            // after the other on the same connection and kept in fields for
            // RenderSharedProductComparison.
            var platform = await _sharedProductService.GetPlatformProductWithCacheFallbackAsync(cn, databaseId, barcode);
            _selectedSharedProduct = platform;
            var local = await _sharedProductService.GetLocalProductAsync(cn, barcode);
            _selectedLocalProduct = local;
            RenderSharedProductComparison();
        }
        catch (Exception ex)
        {
            // Both fields are cleared on failure so the earlier product is not shown or acted on.
            _selectedSharedProduct = null;
            _selectedLocalProduct = null;
            SharedProductSourceText.Text = "查询失败";
            SharedPlatformProductText.Text = ex.Message;
            SharedLocalProductText.Text = "本店资料未改变。";
        }
        finally { Interlocked.Exchange(ref _sharedProductBusy, 0); }
    }

    private void RenderSharedProductComparison()
    {
        var platform = _selectedSharedProduct;
        SharedProductSourceText.Text = "平台优先 · 断网使用本店缓存";
        // The action button appears only when a platform record was found. Its label says update
        // when the store already has the barcode, and add when it does not.
        SharedProductActionButton.Visibility = platform is { Found: true } ? Visibility.Visible : Visibility.Collapsed;
        SharedProductActionButton.Content = _selectedLocalProduct is { Found: true } ? "更新本店商品资料" : "添加到本店商品库";
        SharedPlatformProductText.Text = platform?.Found == true
            ? $"平台资料：条码 {platform.Barcode}　品名 {platform.Name}　规格 {platform.Specification}　单位 {platform.Unit}　最低进价 {DisplayPrice(platform.PurchaseMin)}\n品牌 {platform.Brand}　产地 {platform.Origin}　材质/成分 {platform.MaterialDescription}　完整度 {platform.Score} 分"
            : "平台及本地共享缓存均未找到该条码。";
        var local = _selectedLocalProduct;
        SharedLocalProductText.Text = local?.Found == true
            ? $"本店资料：货号 {local.ProductCode}　条码 {local.Barcode}　品名 {local.Name}　规格 {local.Specification}　单位 {local.Unit}\n点击下方按钮可选择安全补全字段；绝不修改价格、库存、货商、分类和柜组。"
            : "本店资料：没有该条码。先在上方选择货商（必选）、分类和柜组，再点击下方按钮添加。";
    }

    /// <summary>
    /// Values of zero or below render as empty text. "0.####" keeps up to four decimals with no
    /// trailing zeros, so 12.5000 becomes "12.5".
    /// </summary>
    private static string DisplayPrice(decimal value) => value > 0 ? value.ToString("0.####") : string.Empty;
    private static string DisplayQuantity(decimal value) => value > 0 ? value.ToString("0.####") : string.Empty;

    /// <summary>Manual refresh of the shared product cache.</summary>
    private async void DownloadSharedProducts_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // This shares the busy flag with QuerySharedProductAsync, so a download and a query never
        // overlap.
        if (Interlocked.Exchange(ref _sharedProductBusy, 1) != 0) return;
        var button = sender as Button;
        if (button != null) button.IsEnabled = false;
        try
        {
            vm.StatusMessage = "正在下载共享资料到本店缓存…";
            // Progress<T> created on the UI thread sends each message back to that thread, where
            // it updates StatusMessage.
            var progress = new Progress<string>(message => vm.StatusMessage = message);
            // default passes no cancellation token, so the download cannot be cancelled from here.
            vm.StatusMessage = await _sharedProductService.DownloadSharedSnapshotAsync(
                vm, await GetSharedDatabaseIdAsync(vm), default, progress);
            ScheduleSharedProductStatusClear(vm, vm.StatusMessage);
        }
        catch (Exception ex)
        {
            vm.StatusMessage = "下载失败：" + ex.Message;
            ScheduleSharedProductStatusClear(vm, vm.StatusMessage);
        }
        finally
        {
            if (button != null) button.IsEnabled = true;
            Interlocked.Exchange(ref _sharedProductBusy, 0);
        }
    }

    /// <summary>
    /// Each call restarts a 10-second timer after cancelling the pending one, so only the latest
    /// message is cleared on schedule.
    /// </summary>
    private void ScheduleSharedProductStatusClear(MainViewModel vm, string message)
    {
        _sharedProductStatusClearDelay?.Cancel();
        _sharedProductStatusClearDelay?.Dispose();
        var delay = new System.Threading.CancellationTokenSource();
        _sharedProductStatusClearDelay = delay;
        _ = ClearSharedProductStatusAsync(vm, message, delay);
    }

    /// <summary>
    /// The status is cleared only if this timer is still the current one and the status text is
    /// still the message it was given. Example: if a different message appears 5 s after "done", it
    /// is left alone at 10 s.
    /// </summary>
    private async Task ClearSharedProductStatusAsync(MainViewModel vm, string message, System.Threading.CancellationTokenSource delay)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(10), delay.Token);
            if (ReferenceEquals(_sharedProductStatusClearDelay, delay) &&
                string.Equals(vm.StatusMessage, message, StringComparison.Ordinal))
            {
                vm.StatusMessage = string.Empty;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The field is reset only when it still refers to this timer, because a newer timer
            // may have replaced it.
            if (ReferenceEquals(_sharedProductStatusClearDelay, delay)) _sharedProductStatusClearDelay = null;
            delay.Dispose();
        }
    }

    /// <summary>
    /// A double-click on the comparison panel runs the same action as the button.
    /// </summary>
    private async void SharedProductComparePanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2) return;
        await HandleSharedProductActionAsync();
    }

    private async void SharedProductActionButton_Click(object sender, RoutedEventArgs e)
    {
        await HandleSharedProductActionAsync();
    }
}
