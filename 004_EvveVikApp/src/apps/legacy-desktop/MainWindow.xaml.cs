/*
 * Handles the main window's user actions, and most handlers take the MainViewModel from
 * DataContext and quietly return when it is missing. The actions are importing or filling in a
 * shared platform product, checking registration, testing the connection, importing supplier data
 * from Excel/CSV, exporting the import template and maintaining software launcher entries.
 * Confirmation and error messages go through MessageBox, so each flow runs as a series of modal
 * prompts. Spreadsheet imports, whether from the file dialog or a window drop, pass
 * ValidateImportSelection before LoadAndConfirmImportAsync, which checks again before loading.
 * Launchers added by dialog or by a drop on the software tab all end in EditSoftwareLauncherAsync.
 */
using System.IO.Compression;
using System.IO;
using WinForms = System.Windows.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;
using EvveVik.App.ViewModels;

namespace EvveVik.App;

public partial class MainWindow
{
    /// <summary>
    /// Picks one of two flows for the selected platform product. With no matching local product it
    /// imports the product with zero prices. With a local product it writes only the description
    /// fields the user ticks. Both flows then reload the local product by barcode and re-render the
    /// comparison.
    /// </summary>
    private async Task HandleSharedProductActionAsync()
    {
        // Interlocked.Exchange sets the busy flag and returns its old value, so a second click
        // during a run sees 1 and leaves. It runs only after the first two checks pass, so an
        // early return never leaves the flag set. The finally clears it only for the call that set
        // it.
        if (DataContext is not MainViewModel vm || _selectedSharedProduct is not { Found: true } product ||
            Interlocked.Exchange(ref _sharedProductBusy, 1) != 0) return;
        try
        {
            // One connection serves both the write and the reload and is disposed when the try
            // block ends.
            await using var cn = await vm.OpenCurrentConnectionAsync();
            if (_selectedLocalProduct is not { Found: true } localProduct)
            {
                // The leading number of the combo text becomes the vendor code, for example "12 -
                // 某货商" gives 12, and blank or non-numeric text gives 0, which is rejected below.
                long vendorCode = SelectionCode(SupplierCombo.Text);
                if (vendorCode <= 0)
                {
                    MessageBox.Show("必须先在上方选择货商，才能导入共享商品。", "货商必选",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    SupplierCombo.Focus();
                    return;
                }
                // Math.Max clamps to zero, so category and counter fall back to 0 when they are
                // unset or unparsable.
                long categoryCode = Math.Max(0, SelectionCode(vm.CategoryCode));
                long counterCode = Math.Max(0, SelectionCode(vm.CounterCode));
                if (MessageBox.Show($"确定导入共享商品吗？\n\n条码：{product.Barcode}\n品名：{product.Name}\n货商：{vendorCode}\n分类：{categoryCode}\n柜组：{counterCode}\n\n进价、售价、会员价均按 0 导入。",
                        "确认导入", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                // A non-numeric employee number is recorded as 0 instead of failing the import.
                int employee = int.TryParse(vm.EmployeeNumber, out int e) ? e : 0;
                long code = await _sharedProductService.ImportPlatformProductAsync(
                    cn, product, vendorCode, categoryCode, counterCode, employee);
                // After the reload the product is found locally, so the next click on the same
                // barcode takes the completion branch.
                _selectedLocalProduct = await _sharedProductService.GetLocalProductAsync(cn, product.Barcode);
                RenderSharedProductComparison();
                MessageBox.Show($"导入成功，生成货号：{code}", "共享商品导入", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // An empty change list means the platform offers nothing the local record lacks,
                // and the flow stops before any dialog opens.
                var changes = ProductDataCenterService.GetSafeChanges(localProduct, product);
                if (changes.Count == 0)
                {
                    MessageBox.Show("平台资料没有比本地更多的可补全内容。", "无需补全", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var window = new SafeProductUpdateWindow(changes) { Owner = this };
                if (window.ShowDialog() != true) return;
                if (MessageBox.Show("只修改勾选的描述字段，绝不修改价格、库存、货商、分类和柜组。确定执行吗？",
                        "确认安全补全", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                int employee = int.TryParse(vm.EmployeeNumber, out int e) ? e : 0;
                // Only the keys ticked in the dialog are passed on, so unticked fields stay
                // untouched.
                await _sharedProductService.ApplySafeChangesAsync(cn, localProduct, product, window.SelectedKeys, employee);
                _selectedLocalProduct = await _sharedProductService.GetLocalProductAsync(cn, product.Barcode);
                RenderSharedProductComparison();
                MessageBox.Show("本店资料补全成功。", "资料补全", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including opening the connection, ends here as an error box, and the
            // finally still releases the busy flag.
            MessageBox.Show(ex.Message, "共享商品处理失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { Interlocked.Exchange(ref _sharedProductBusy, 0); }
    }

    /// <summary>
    /// Trims the text, splits it on spaces, ASCII hyphens and full-width hyphens, then parses the
    /// first piece as a long, returning 0 on failure. For example "  105－水果" gives 105. A leading
    /// hyphen counts as a separator, so "-5" gives 5.
    /// </summary>
    private static long SelectionCode(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        string id = text.Trim().Split([' ', '-', '－'], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault() ?? "";
        return long.TryParse(id, out long code) ? code : 0;
    }

    /// <summary>
    /// Appends a timestamped entry with the full exception text and an 80-dash separator to the
    /// connection log, creating the folder first. Every error is swallowed so that logging cannot
    /// throw into the login flow.
    /// </summary>
    private static void WriteLoginStageDiagnostic(string stage, Exception ex)
    {
        try
        {
            string path = MainViewModel.ConnectionLogPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] 阶段=登录后{stage}失败（已跳过，不退出程序）{Environment.NewLine}" +
                $"完整异常={ex}{Environment.NewLine}{new string('-', 80)}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>
    /// Returns true at once when the refreshed state allows use. Otherwise it opens the
    /// registration dialog and returns true only if that dialog is confirmed and reports a valid
    /// license. Any exception shows an error and returns false.
    /// </summary>
    private async Task<bool> EnsureRegistrationAsync(MainViewModel vm)
    {
        try
        {
            await using var cn = await vm.OpenCurrentConnectionAsync();
            var state = await new DatabaseRegistrationService().RefreshAsync(cn, vm.StoreName);
            if (state.CanUse)
            {
                // The renewal warning takes precedence over the trial notice. The next request
                // number is RequestCount + 1, so after 2 requests it asks for the 3rd.
                if (state.NeedsRenewal)
                    MessageBox.Show($"软件授权将在 {state.ExpiresAt:yyyy-MM-dd} 到期，请尽快提交第 {state.RequestCount + 1} 次续期申请。", "授权即将到期", MessageBoxButton.OK, MessageBoxImage.Warning);
                else if (state.IsTrial)
                    MessageBox.Show($"当前为免费试用期，还可使用 {state.TrialDaysLeft} 天。\n可在主界面下方点击“软件注册”提交正式注册。", "试用提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return true;
            }
            var reg = new RegistrationWindow(vm) { Owner = this };
            return reg.ShowDialog() == true && reg.HasValidLicense;
        }
        catch (Exception ex)
        {
            MessageBox.Show("注册检查失败：" + ex.Message, "无法进入程序", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private void Registration_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            var w = new RegistrationWindow(vm) { Owner = this };
            w.ShowDialog();
        }
    }


    private void AfterSalesCustomerBinding_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var window = new AfterSalesCustomerBindingWindow(vm) { Owner = this };
        window.ShowDialog();
    }

    private async void TestConnection_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // The button is disabled for the duration of the test so it cannot start overlapping
        // tests, and the finally turns it back on even after an exception.
        if (sender is Button button)
        {
            button.IsEnabled = false;
        }
        try
        {
            await vm.TestConnectionAsync(PasswordInput.SecurePassword);
            // The dialog title and icon follow vm.IsConnected as set by the test, not whether an
            // exception occurred.
            MessageBox.Show(vm.StatusMessage, vm.IsConnected ? "测试连接成功" : "测试连接失败",
                MessageBoxButton.OK, vm.IsConnected ? MessageBoxImage.Information : MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            MessageBox.Show("测试连接发生错误：" + ex.Message + "\n\n诊断日志：" + MainViewModel.ConnectionLogPath,
                "测试连接失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (sender is Button finishedButton)
            {
                finishedButton.IsEnabled = true;
            }
        }
    }

    private async void SelectFile_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // The selection is validated before the file dialog opens, so the user is not asked for a
        // file that could not be imported.
        if (!ValidateImportSelection(vm)) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "导入文件|*.xlsx;*.xls;*.csv"
        };
        if (dialog.ShowDialog() != true) return;
        await LoadAndConfirmImportAsync(vm, dialog.FileName);
    }

    private void ExportImportTemplate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // FileMode.Create overwrites any earlier template with the same name on the desktop.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "melbelor-供货商资料导入模板.xls");
            var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/佳为供货商资料导入模板.xls"))
                ?? throw new InvalidOperationException("程序内未找到导入模板资源。");
            using (resource.Stream)
            using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                resource.Stream.CopyTo(output);

            MessageBox.Show("导入模板已经生成到桌面：\n\n" + path + "\n\n现在可以直接复制或发给别人填写。",
                "生成导入模板", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("生成导入模板失败：" + ex.Message, "生成导入模板", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (DataContext is not MainViewModel vm || !e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        string[] files = (string[])e.Data.GetData(DataFormats.FileDrop)!;
        // If any dropped file is a shortcut or program, the whole drop is ignored, even when
        // spreadsheets come with it.
        if (files.Any(x => new[] { ".lnk", ".exe" }.Contains(Path.GetExtension(x), StringComparer.OrdinalIgnoreCase)))
        {
            e.Handled = true;  // 快捷方式落在软件资源管理中，不参与商品导入流程
            return;
        }
        if (!ValidateImportSelection(vm)) return;
        // Only the first spreadsheet among the dropped files is imported, and the rest are
        // ignored.
        string? path = files.FirstOrDefault(x => new[] { ".xlsx", ".xls", ".csv" }.Contains(Path.GetExtension(x), StringComparer.OrdinalIgnoreCase));
        if (path is null)
        {
            MessageBox.Show("请拖入 Excel 或 CSV 文件。", "文件格式不支持");
            return;
        }
        await LoadAndConfirmImportAsync(vm, path);
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Any file drop shows the copy cursor; extensions are checked only in Window_Drop.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async Task LoadAndConfirmImportAsync(MainViewModel vm, string path)
    {
        // The selection is checked again here so that every caller is validated right before the
        // load.
        if (!ValidateImportSelection(vm)) return;
        await vm.LoadImportFileAsync(path);
        // A missing plan or a plan that cannot run shows the view model's status text as the
        // reason.
        if (vm.CurrentPlan is null || !vm.CanExecuteImport)
        {
            MessageBox.Show(vm.StatusMessage, "文件读取结果", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The summary shows the fallbacks in effect: a blank bulk code means self-generated
        // barcodes from item numbers, and a blank category or counter is shown as 0.
        string barcodeDescription = string.IsNullOrWhiteSpace(vm.BulkBarcodeCode)
            ? "空条码按货号生成自编码"
            : "空条码使用生鲜散装码 " + vm.BulkBarcodeCode;
        string orderDescription = vm.ImportNewProductOrder ? "新品单：" + vm.SupplierNumber : vm.SupplierNumber;
        string categoryDescription = string.IsNullOrWhiteSpace(vm.CategoryCode) ? "0 - 不定类" : vm.CategoryCode;
        string counterDescription = string.IsNullOrWhiteSpace(vm.CounterCode) ? "0 - 不定柜" : vm.CounterCode;
        string message = $"文件读取成功，共 {vm.CurrentPlan.ValidCount} 条有效资料。\n\n" +
                         $"导入货商：{orderDescription}\n默认分类：{categoryDescription}\n默认柜组：{counterDescription}\n条码方式：{barcodeDescription}\n\n是否立即导入？";
        if (MessageBox.Show(message, "确认导入资料", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await vm.ExecuteImportAsync();
        // The completion message appears only when the view model marks the file as imported;
        // otherwise the method ends silently.
        if (vm.CurrentFileImported)
        {
            MessageBox.Show(vm.StatusMessage, "导入完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Three checks run in order: permission for new-product orders, a non-blank supplier or order
    /// number, then its existence. The first one that fails shows its warning and returns false.
    /// </summary>
    private static bool ValidateImportSelection(MainViewModel vm)
    {
        if (vm.ImportNewProductOrder && !vm.CanImportNewProductOrder)
        {
            MessageBox.Show("当前工号没有导新品单权限，请联系总管设置。", "权限不足", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        if (string.IsNullOrWhiteSpace(vm.SupplierNumber))
        {
            MessageBox.Show(vm.ImportNewProductOrder ? "请先选择新品单，再选择 Excel / CSV 文件。没有可选新品单时，请先到佳为后台建立新品单。" : "请先选择货商，再选择 Excel / CSV 文件。", "请先选择", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        if (!vm.HasValidSupplierOrOrderSelection())
        {
            MessageBox.Show(vm.ImportNewProductOrder ? "没有找到这个新品单，请先到佳为后台建立好新品单后再导入。" : "没有找到这个货商，请重新选择。", "选择无效", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    private async void AddSoftwareLauncher_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "程序或快捷方式|*.lnk;*.exe"
        };
        if (dialog.ShowDialog() == true) await EditSoftwareLauncherAsync(vm, null, dialog.FileName);
    }

    private void SoftwareTab_DragOver(object sender, DragEventArgs e)
    {
        // The copy cursor appears only when at least one dropped path exists and ends in .lnk or
        // .exe.
        bool ok = e.Data.GetDataPresent(DataFormats.FileDrop)
            && e.Data.GetData(DataFormats.FileDrop) is string[] files
            && files.Any(IsSoftwareLauncherFile);
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void SoftwareTab_Drop(object sender, DragEventArgs e)
    {
        // Handled is set first so the drop does not bubble on to Window_Drop and its spreadsheet
        // import.
        e.Handled = true;
        if (DataContext is not MainViewModel vm || !e.Data.GetDataPresent(DataFormats.FileDrop)
            || e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
        string? item = files.FirstOrDefault(IsSoftwareLauncherFile);
        if (item is null)
        {
            MessageBox.Show("请拖入 Windows 快捷方式（.lnk）或程序（.exe）。", "文件格式不支持", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        await EditSoftwareLauncherAsync(vm, null, item);
    }

    private static bool IsSoftwareLauncherFile(string path) =>
        File.Exists(path) && (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));

    private async void EditSoftwareLauncher_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (SoftwareLaunchersGrid.SelectedItem is SoftwareLauncher item) await EditSoftwareLauncherAsync(vm, item);
    }

    /// <summary>
    /// A null item means a new entry and a null path means editing an existing one. Shortcut files
    /// are first resolved to their target, working folder and arguments, with a 3-second limit.
    /// </summary>
    private async Task EditSoftwareLauncherAsync(MainViewModel vm, SoftwareLauncher? item, string? path = null)
    {
        // 拖入或选择的快捷方式先读出目标程序、启动目录和参数（参数常为位置店号）
        var droppedShortcut = path is not null && path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase);
        // An .exe path is its own target, with its folder as the working directory and no
        // arguments. With no path, all three values are empty.
        var (target, workingDirectory, arguments) = droppedShortcut
            ? await ResolveShortcutWithTimeoutAsync(path!, TimeSpan.FromSeconds(3))
            : (path ?? "", path is null ? "" : Path.GetDirectoryName(path) ?? "", "");
        // The store list and the current store number go to the dialog, defaulting to 1 when no
        // store is selected. The target and the default name are passed only for a newly chosen
        // file.
        var dialog = new SoftwareLauncherEditWindow(item, vm.EmployeeNumber,
            vm.Stores.Select(x => x.StoreNumber).ToArray(), vm.SelectedStore?.StoreNumber ?? 1, droppedShortcut,
            path is null ? null : target, workingDirectory,
            path is null ? null : Path.GetFileNameWithoutExtension(path), arguments) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        try
        {
            await vm.SaveSoftwareLauncherAsync(item, dialog.LauncherName, dialog.TargetPath, dialog.WorkingDirectory,
                dialog.StoreNumber, dialog.UseStoreArgument, dialog.AutoLogin, dialog.LoginEmployee, dialog.LoginPassword,
                dialog.WaitMilliseconds);
            // The label program sync is reconfigured after each save, and a failure in either step
            // is shown as a save warning.
            await _labelProgramSync.ConfigureAsync(vm);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
