/*
 * Code-behind for the main window that turns button clicks into view-model calls, confirmation
 * boxes and child dialogs. Most handlers first require the DataContext to be a MainViewModel and
 * do nothing otherwise. After an awaited operation they show vm.StatusMessage or the exception
 * text in a message box. The remote-tool handler is the main exception: it downloads, checks and
 * caches an executable, then starts it. PromptText is a small shared input dialog used by the
 * legacy-maintenance flow.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using EvveVik.App.ViewModels;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace EvveVik.App;

public partial class MainWindow : Window
{
    private async void RegistrationBackup_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // The backup runs only on an explicit Yes; any other result, including closing the box,
        // cancels.
        if (System.Windows.MessageBox.Show("将重新备份本机注册资料和 q#=7 权限资料；如果平台已有该注册唯一码的备份，会再询问是否替换。是否继续？", "注册备份", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        // StatusMessage is read after the await, so the box shows the message the backup itself
        // set.
        try { await vm.BackupRegistrationAsync(); System.Windows.MessageBox.Show(vm.StatusMessage, "注册备份结果", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "备份失败"); }
    }
    private void BusinessDashboard_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
            new BusinessDashboardWindow(viewModel) { Owner = this }.ShowDialog();
    }
    private void DatabaseMaintenance_Click(object sender, RoutedEventArgs e)
    {
        // Only a chief manager can open maintenance at all; others are silently ignored.
        if (DataContext is not MainViewModel vm || !vm.IsChiefManager) return;
        // Without MaintenanceFullAccess the operator must pass the password prompt first, which
        // must return true to continue.
        if (!vm.MaintenanceFullAccess && !PromptForCurrentPassword("请输入登录密码", "已锁定，请输入当前操作员登录密码：")) return;
        // The delegate is not run here; the maintenance window can call it later to ask for the
        // password again before sensitive actions.
        new DatabaseMaintenanceWindow(vm, () => PromptForCurrentDatabasePasswordAsync(vm, "重新认证数据库守护操作", "请重新输入当前本机总管的登录密码（用于临时关闭或永久关闭）：")) { Owner = this }.ShowDialog();
    }
    private async void RefreshMaintenanceLogs_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Replaces the grid's whole item source rather than adding to it, so each refresh shows a
        // fresh list.
        try { MaintenanceLogsGrid.ItemsSource = await DatabaseMaintenanceService.LoadLogsAsync(vm, 500); }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "读取维护日志失败"); }
    }
    private async void ScanDiskLogs_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        try
        {
            await DatabaseMaintenanceService.ScanSystemDiskLogsAsync(vm);
            // Reloads with the same 500 argument as the refresh button, so the scan's new entries
            // appear in the same grid view.
            MaintenanceLogsGrid.ItemsSource = await DatabaseMaintenanceService.LoadLogsAsync(vm, 500);
            System.Windows.MessageBox.Show("系统硬盘及文件系统日志扫描完成。", "扫描完成");
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "扫描失败"); }
    }
    private async void Reindex_Click(object sender, RoutedEventArgs e)
    {
        // A table must be selected as a string item; with no selection the click does nothing.
        if (DataContext is not MainViewModel vm || ExternalTable.SelectedItem is not string table) return;
        if (System.Windows.MessageBox.Show($"确认整理数据表 {table} 的索引？", "数据库维护", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;
        try { await vm.ReindexTableAsync(table); System.Windows.MessageBox.Show(vm.StatusMessage); }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "处理失败"); }
    }

    private void LegacyMaintenanceOperation_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Guards against the handler running before the panel field is assigned, which can happen
        // while the window is still loading.
        if (LargeAmountDatePanel is null) return;
        var queryMode = LegacyMaintenanceOperation.SelectedIndex == 2;
        LargeAmountDatePanel.Visibility = queryMode
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        // Selecting index 2 shows the date picker and fills in today only if no date was chosen,
        // so an earlier choice is kept.
        if (queryMode)
            LargeAmountQueryDate.SelectedDate ??= DateTime.Today;
    }

    private async void RunLegacyMaintenance_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || LegacyMaintenanceOperation.SelectedItem is not System.Windows.Controls.ComboBoxItem item) return;
        var operation = LegacyMaintenanceOperation.SelectedIndex;
        long? saleNumber = null, returnNumber = null;
        // Only index 7 needs two document numbers. Cancelling either prompt, or entering text that
        // is not a whole number, aborts before the confirmation.
        if (operation == 7)
        {
            var sale = PromptText("删除对冲的快速销售", "请输入销售单号：");
            if (!sale.Ok || !long.TryParse(sale.Value, out var saleValue)) return;
            var refund = PromptText("删除对冲的快速销售", "请输入对应的退货单号：");
            if (!refund.Ok || !long.TryParse(refund.Value, out var refundValue)) return;
            (saleNumber, returnNumber) = (saleValue, refundValue);
        }
        if (System.Windows.MessageBox.Show($"确认执行“{item.Content}”？", "数据库维护", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;
        // The date is passed for every operation, even when its panel is hidden; the two numbers
        // are null except for index 7.
        try { await vm.RunDatabaseMaintenanceAsync(operation, LargeAmountQueryDate.SelectedDate, saleNumber, returnNumber); }
        catch (Exception ex) { System.Windows.MessageBox.Show(ex.Message, "处理失败"); }
    }

    /// <summary>
    /// Builds a modal text prompt in code. The result is Ok only when the OK button (or Enter,
    /// through IsDefault) sets DialogResult to true. Cancel (or Esc, through IsCancel) or closing
    /// the window gives false. The text is trimmed in both cases.
    /// </summary>
    private (bool Ok, string Value) PromptText(string title, string message, string defaultValue = "")
    {
        var input = new System.Windows.Controls.TextBox { Height = 40, Text = defaultValue, Margin = new System.Windows.Thickness(0, 10, 0, 16), TextAlignment = System.Windows.TextAlignment.Center };
        var dialog = new Window { Owner = this, Title = title, Icon = Icon, Width = 460, Height = 220, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
        var ok = new System.Windows.Controls.Button { Content = "确定", Width = 110, Height = 38, IsDefault = true };
        var cancel = new System.Windows.Controls.Button { Content = "取消", Width = 110, Height = 38, Margin = new System.Windows.Thickness(10, 0, 0, 0), IsCancel = true };
        ok.Click += (_, _) => { dialog.DialogResult = true; };
        var buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        buttons.Children.Add(ok); buttons.Children.Add(cancel);
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(28) };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(input); panel.Children.Add(buttons); dialog.Content = panel;
        // Focusing and selecting on Loaded lets the user type over defaultValue at once.
        dialog.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        return (dialog.ShowDialog() == true, input.Text.Trim());
    }

    private async void Remote_Click(object sender, RoutedEventArgs e)
    {
        // The flag stops a second click from starting a parallel download or launch while one is
        // in progress.
        if (_remoteToolLaunching) return;
        _remoteToolLaunching = true;
        var button = sender as System.Windows.Controls.Button;
        var originalContent = button?.Content;
        if (button is not null) button.IsEnabled = false;
        try
        {
            // A copy already at RemoteToolPath is reused; the download only happens when that file
            // is missing.
            var path = RemoteToolPath;
            if (!System.IO.File.Exists(path))
            {
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Downloading to a side file means a failed or partial transfer never leaves a
                // broken file at the real path.
                var temporaryPath = path + ".download";
                if (button is not null) button.Content = "正在下载远程...";
                // ResponseHeadersRead lets the body be streamed to disk instead of first being
                // buffered in memory.
                using (var response = await RemoteDownloadClient.GetAsync(RemoteToolDownloadUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    await using (var source = await response.Content.ReadAsStreamAsync())
                    await using (var destination = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write,
                        FileShare.None, 81920, useAsync: true))
                    {
                        await source.CopyToAsync(destination);
                    }
                    await using (var verification = new FileStream(temporaryPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // A file under 1024 bytes, or one not starting with the two-byte MZ header
                        // that Windows executables begin with, is rejected before it is moved into
                        // place.
                        if (verification.Length < 1024 || verification.ReadByte() != 0x4D || verification.ReadByte() != 0x5A)
                            throw new InvalidDataException("下载到的远程程序文件不完整，请稍后重试。");
                    }
                }
                // The move runs only after verification passes, replacing any leftover file.
                System.IO.File.Move(temporaryPath, path, overwrite: true);
            }
            var startInfo = new ProcessStartInfo(path) { UseShellExecute = true };
            // Starts the tool from its own folder so files it opens by relative path resolve next
            // to it.
            startInfo.WorkingDirectory = Path.GetDirectoryName(path);
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            // Removes any partial download; a failed delete is ignored so the error box still
            // appears.
            try { System.IO.File.Delete(RemoteToolPath + ".download"); } catch { }
            System.Windows.MessageBox.Show("远程程序启动失败：" + ex.Message, "valmetec", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The finally block restores the button and clears the flag on success and failure
            // alike.
            if (button is not null)
            {
                button.Content = originalContent;
                button.IsEnabled = true;
            }
            _remoteToolLaunching = false;
        }
    }

    private void OldRemote_Click(object sender, RoutedEventArgs e)
    {
        // Candidate locations are checked in array order, and the first existing file wins.
        var path = new[]
        {
            @"D:\佳为远程.exe",
            @"D:\JwForAll\佳为远程.exe",
            Path.Combine(AppContext.BaseDirectory, "佳为远程.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "佳为远程.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "佳为远程1.exe")
        }.FirstOrDefault(File.Exists);

        // When no candidate exists, the user picks the executable; cancelling the picker ends the
        // handler.
        if (string.IsNullOrWhiteSpace(path))
        {
            var dialog = new OpenFileDialog
            {
                Title = "请选择佳为远程原版程序",
                Filter = "佳为远程程序 (*.exe)|*.exe",
                FileName = "佳为远程.exe",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) != true) return;
            path = dialog.FileName;
        }

        try
        {
            var startInfo = new ProcessStartInfo(path) { UseShellExecute = true };
            startInfo.WorkingDirectory = Path.GetDirectoryName(path);
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("原版远程启动失败：" + ex.Message, "佳为远程（原版）", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void UndoImport_Click(object sender, RoutedEventArgs e)
    {
        // CanUndoLastImport gates whether there is anything to undo; CanUndoImport, checked next,
        // is the operator's permission.
        if (DataContext is not MainViewModel vm || !vm.CanUndoLastImport) return;
        if (!vm.CanUndoImport)
        {
            System.Windows.MessageBox.Show("当前操作员没有撤销导入权限，请联系总管设置全局权限参数。",
                "无权限", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var confirm = System.Windows.MessageBox.Show(
            "将直接从数据库商品表 jsptab 删除刚才导入生成的 sx#。\n此操作不可恢复。\n\n确定撤销吗？",
            "确认撤销本次导入", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;
        await vm.UndoLastImportAsync();
        // If the view model still reports an undoable import after the call, the result is shown
        // with an error icon.
        System.Windows.MessageBox.Show(vm.StatusMessage, "撤销结果", MessageBoxButton.OK,
            vm.CanUndoLastImport ? MessageBoxImage.Error : MessageBoxImage.Information);
    }
}
