/*
 * Keeps a JSON dictionary of floating-window positions keyed by employee number and records which
 * launched processes are still alive in a separate state file. It also walks the OS process
 * snapshot to widen tracked roots into process trees. Closing or minimizing is turned into hiding
 * behind the floating window, followed by a delayed memory trim, and a registered hot key either
 * locks the window or restores it. The parameter page is loaded and saved here, and leaving that
 * tab with unsaved edits prompts the user first. The file also renders and prints a QR permission
 * card and runs a cancellable overflow-risk scan. Two semaphores serialize access to the two JSON
 * files, and a lock on the launched-process set guards every read of that set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvveVik.App.ViewModels;
using EvveVik.Application.ProcessTracking;
using EvveVik.Infrastructure.Data;
using Microsoft.Win32;
using QRCoder;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using IOPath = System.IO.Path;
using MediaColor = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using PrintDialog = System.Windows.Controls.PrintDialog;
using Size = System.Windows.Size;
using TextAlignment = System.Windows.TextAlignment;

namespace EvveVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Looks up the trimmed employee number, the same key SaveFloatingPositionAsync writes, and
    /// moves the floating window there. A blank number, a missing file, a missing key or any read
    /// or parse failure leaves the window where it is, because the catch swallows everything.
    /// </summary>
    private async Task LoadFloatingPositionAsync(string employeeNumber)
    {
        if (string.IsNullOrWhiteSpace(employeeNumber))
        {
            return;
        }

        // Shares the gate with SaveFloatingPositionAsync so a read never overlaps a write of the
        // same file.
        await _floatingPositionFileGate.WaitAsync();
        try
        {
            if (!File.Exists(FloatingPositionsPath))
            {
                return;
            }

            string json = await File.ReadAllTextAsync(FloatingPositionsPath);
            // A JSON literal null deserializes to null, so it falls back to an empty dictionary
            // and the lookup simply misses.
            Dictionary<string, FloatingPosition> positions = JsonSerializer.Deserialize<Dictionary<string, FloatingPosition>>(json)
                ?? new Dictionary<string, FloatingPosition>();

            if (positions.TryGetValue(employeeNumber.Trim(), out FloatingPosition? position))
            {
                _floatingWindow.SetPosition(position.Left, position.Top);
            }
        }
        catch
        {
        }
        finally
        {
            _floatingPositionFileGate.Release();
        }
    }

    /// <summary>
    /// Does a read-modify-write of the whole dictionary, so entries for other employees survive a
    /// save. Nothing is written unless someone is logged in with a non-blank number, and all
    /// failures are swallowed.
    /// </summary>
    private async Task SaveFloatingPositionAsync(double left, double top)
    {
        if (DataContext is not MainViewModel vm || !vm.IsLoggedIn || string.IsNullOrWhiteSpace(vm.EmployeeNumber))
        {
            return;
        }

        string employeeNumber = vm.EmployeeNumber.Trim();
        await _floatingPositionFileGate.WaitAsync();
        try
        {
            Dictionary<string, FloatingPosition> positions = new();
            if (File.Exists(FloatingPositionsPath))
            {
                // A corrupt file is replaced by a fresh dictionary instead of aborting the save,
                // which drops every other employee's stored position.
                try
                {
                    string json = await File.ReadAllTextAsync(FloatingPositionsPath);
                    positions = JsonSerializer.Deserialize<Dictionary<string, FloatingPosition>>(json)
                        ?? new Dictionary<string, FloatingPosition>();
                }
                catch
                {
                    positions = new Dictionary<string, FloatingPosition>();
                }
            }

            positions[employeeNumber] = new FloatingPosition(left, top);
            // Creates the folder on the first save; the call does nothing when the folder already
            // exists.
            Directory.CreateDirectory(IOPath.GetDirectoryName(FloatingPositionsPath)!);
            await File.WriteAllTextAsync(FloatingPositionsPath, JsonSerializer.Serialize(positions));
        }
        catch
        {
        }
        finally
        {
            _floatingPositionFileGate.Release();
        }
    }

    /// <summary>
    /// Rewrites the state file with one SavedProcessInfo per launched id whose process is still
    /// running, holding the id, the UTC start time and the executable path. Unlike the
    /// floating-position methods, exceptions from the directory creation or the write reach the
    /// caller, but the gate is still released.
    /// </summary>
    private async Task PersistProcessStateAsync()
    {
        await _processStateFileGate.WaitAsync();
        try
        {
            int[] ids;
            // The ids are copied under the lock so the thread-pool query below never enumerates
            // the set while another thread changes it.
            lock (_launchedProcessIds)
            {
                ids = _launchedProcessIds.ToArray();
            }

            // Process queries run on the thread pool. An id whose process has exited or cannot be
            // opened yields null, and that null is filtered out before the array is built.
            SavedProcessInfo[] processes = await Task.Run(() => ids
                .Select(id =>
                {
                    try
                    {
                        using Process process = Process.GetProcessById(id);
                        if (process.HasExited)
                        {
                            return null;
                        }

                        string path;
                        // MainModule can throw for processes the app is not allowed to inspect.
                        // The record is still kept with an empty path, so the id and start time
                        // are saved anyway.
                        try
                        {
                            path = process.MainModule?.FileName ?? string.Empty;
                        }
                        catch
                        {
                            path = string.Empty;
                        }

                        // The start time is converted to UTC so the stored value does not depend
                        // on the local time zone.
                        return new SavedProcessInfo(id, process.StartTime.ToUniversalTime(), path);
                    }
                    catch
                    {
                        return null;
                    }
                })
                .Where(item => item is not null)
                .Cast<SavedProcessInfo>()
                .ToArray());

            Directory.CreateDirectory(IOPath.GetDirectoryName(ProcessStatePath)!);
            await File.WriteAllTextAsync(ProcessStatePath, JsonSerializer.Serialize(processes));
        }
        finally
        {
            _processStateFileGate.Release();
        }
    }

    /// <summary>
    /// Opens the process with only the limited-query right and asks for its full image path. It
    /// returns null when the process cannot be opened or the query fails, and the handle is closed
    /// in finally in either case.
    /// </summary>
    private static string? TryGetProcessPath(int processId)
    {
        IntPtr handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // Capacity is counted in characters and passed by ref, so the API can write back the
            // actual length. 32768 leaves room for the longest extended-length Windows paths.
            int capacity = 32768;
            StringBuilder buffer = new(capacity);
            return QueryFullProcessImageName(handle, 0, buffer, ref capacity)
                ? buffer.ToString()
                : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Collects every (process id, parent id) pair from a Toolhelp snapshot and passes the pairs to
    /// LaunchedProcessTreePolicy.ExpandDescendants together with the roots. If the snapshot cannot
    /// be taken, the result is just the roots as a set.
    /// </summary>
    private static HashSet<int> DiscoverTrackedProcessTree(IEnumerable<int> roots)
    {
        IntPtr snapshot = CreateToolhelp32Snapshot(SnapshotProcess, 0);
        // CreateToolhelp32Snapshot reports failure as INVALID_HANDLE_VALUE (-1), so that value is
        // checked along with zero.
        if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1))
        {
            return roots.ToHashSet();
        }

        try
        {
            List<(int ProcessId, int ParentProcessId)> entries = new();
            // The Win32 process-walk functions require the structure's size field to be filled in
            // before the first call.
            ProcessEntry32 entry = new()
            {
                Size = (uint)Marshal.SizeOf<ProcessEntry32>()
            };

            if (Process32First(snapshot, ref entry))
            {
                do
                {
                    entries.Add(((int)entry.ProcessId, (int)entry.ParentProcessId));
                    // The size is set again before each Process32Next call, so every call receives
                    // a structure marked with its own length.
                    entry.Size = (uint)Marshal.SizeOf<ProcessEntry32>();
                }
                while (Process32Next(snapshot, ref entry));
            }

            return LaunchedProcessTreePolicy.ExpandDescendants(roots, entries);
        }
        finally
        {
            CloseHandle(snapshot);
        }
    }

    /// <summary>
    /// Unless ExitApplication has set _reallyClose, the close is cancelled. The window hides behind
    /// the floating window instead, and the process keeps running.
    /// </summary>
    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_reallyClose)
        {
            return;
        }

        e.Cancel = true;
        Hide();
        ShowFloatingWindow();
        ScheduleMemoryTrim();
    }

    private bool HasTrackedProcesses()
    {
        lock (_launchedProcessIds)
        {
            return _launchedProcessIds.Count > 0;
        }
    }

    /// <summary>
    /// The activating path restores a minimized window and activates it. Setting Topmost to true
    /// and back to false raises the window above others without leaving it pinned. The other path
    /// clears ShowActivated around Show so the window reappears without taking focus, then puts
    /// back whatever setting it had before.
    /// </summary>
    private void RestoreFromTray(bool activateAfterRestore = true)
    {
        if (activateAfterRestore)
        {
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
            Topmost = true;
            Topmost = false;
            return;
        }

        bool originalShowActivated = ShowActivated;
        ShowActivated = false;
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        ShowActivated = originalShowActivated;
    }

    /// <summary>
    /// Entry point for a second launch of the app; it goes through the same unlock path as the hot
    /// key.
    /// </summary>
    public void RestoreFromExternalLaunch()
    {
        RestoreWithUnlock();
    }

    /// <summary>
    /// Minimizing is handled like closing: the window hides, the floating window appears and a
    /// memory trim is scheduled.
    /// </summary>
    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState != WindowState.Minimized)
        {
            return;
        }

        Hide();
        ShowFloatingWindow();
        ScheduleMemoryTrim();
    }

    private void ShowFloatingWindow()
    {
        _floatingWindow.Show();
    }

    /// <summary>
    /// Interlocked.Exchange lets only the first caller start a trim. Calls made during the 8-second
    /// wait return at once. The flag is reset in finally, so a later hide can schedule another trim
    /// even if this one threw.
    /// </summary>
    private void ScheduleMemoryTrim()
    {
        if (Interlocked.Exchange(ref _memoryTrimPending, 1) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(8));
                // A blocking, compacting full collection and a finalizer drain run first, so
                // EmptyWorkingSet then asks the OS to page out as little live data as possible.
                GC.Collect(2, GCCollectionMode.Optimized, blocking: true, compacting: true);
                GC.WaitForPendingFinalizers();
                using Process process = Process.GetCurrentProcess();
                EmptyWorkingSet(process.Handle);
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref _memoryTrimPending, 0);
            }
        });
    }

    /// <summary>
    /// _reallyClose is set before anything is torn down so a Closing event does not cancel the
    /// exit. Pending delayed saves and filter delays are cancelled and the idle timer is stopped so
    /// none fire during shutdown. The tray icon is hidden before Environment.Exit ends the process
    /// outright.
    /// </summary>
    private void ExitApplication()
    {
        DatabaseGuardianPauseClient.ResumeProtection();
        _reallyClose = true;
        _softwareOrderSaveDelay?.Cancel();
        foreach (CancellationTokenSource delay in _optionFilterDelays.Values)
        {
            delay.Cancel();
        }
        _idleTimer.Stop();
        _trayIcon.Visible = false;
        _floatingWindow.Dispose();
        Environment.Exit(0);
    }

    /// <summary>
    /// Only the app's own hot key id is handled. If the window is visible it is locked; if it is
    /// hidden it is restored with unlock. Every message returns zero, and other messages are left
    /// unhandled for normal processing.
    /// </summary>
    private IntPtr WindowMessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotKey && wParam.ToInt32() == HotKeyId)
        {
            if (IsVisible)
            {
                // The hook has to return synchronously, so the async lock is fired and not
                // awaited.
                _ = LockFromHotKeyAsync();
            }
            else
            {
                RestoreWithUnlock();
            }

            handled = true;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Does nothing when CanEnterPasswordLock(true) refuses. Otherwise the floating count is
    /// refreshed before anything is hidden. Then protection resumes, the launched windows are
    /// hidden, the idle-lock flag and guard timer are set, and the window collapses to the floating
    /// window.
    /// </summary>
    private async Task LockFromHotKeyAsync()
    {
        if (!CanEnterPasswordLock(true))
        {
            return;
        }

        await UpdateFloatingProcessCountAsync();
        DatabaseGuardianPauseClient.ResumeProtection();
        HideLaunchedWindows();
        _idleLocked = true;
        _lockWindowGuardTimer.Start();
        Hide();
        ShowFloatingWindow();
        ScheduleMemoryTrim();
    }

    private static void SystemEvents_SessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        // The pattern lists all nine SessionSwitchReason values, so every session switch resumes
        // protection.
        if (e.Reason is SessionSwitchReason.ConsoleConnect
            or SessionSwitchReason.ConsoleDisconnect
            or SessionSwitchReason.RemoteConnect
            or SessionSwitchReason.RemoteDisconnect
            or SessionSwitchReason.SessionLogon
            or SessionSwitchReason.SessionLogoff
            or SessionSwitchReason.SessionLock
            or SessionSwitchReason.SessionUnlock
            or SessionSwitchReason.SessionRemoteControl)
        {
            DatabaseGuardianPauseClient.ResumeProtection();
        }
    }

    /// <summary>
    /// Copies saved settings into the controls while _loadingParameterPage is set. That flag is
    /// cleared in finally even if a lookup throws.
    /// </summary>
    private void LoadParameterPage(MainViewModel vm)
    {
        _loadingParameterPage = true;
        try
        {
            FloatingOpacitySlider.Value = vm.FloatingOpacity;
            AppIdleMinutesInput.Text = vm.AppIdleMinutes.ToString();
            ComputerIdleMinutesInput.Text = vm.ComputerIdleMinutes.ToString();
            IReadOnlyDictionary<string, bool> deputyPermissions = vm.GetDeputyPermissionSettings();

            ParamImportMode.IsChecked = vm.ImportNewProductOrder;
            ParamSameBarcode.IsChecked = vm.SameBarcodeSeries;
            ParamMultipleSuppliers.IsChecked = vm.MultipleSuppliersPerProduct;
            // The dictionary indexer throws if the view model omits any of these five keys.
            ParamDeputyNewProduct.IsChecked = deputyPermissions["ImportNewProductOrder"];
            ParamDeputyPrices.IsChecked = deputyPermissions["ProcessPrices"];
            ParamDeputyPackaging.IsChecked = deputyPermissions["ManagePackaging"];
            ParamDeputyUndo.IsChecked = deputyPermissions["UndoImport"];
            ParamDeputyExternal.IsChecked = deputyPermissions["ExternalTools"];
            // Picks the item whose Tag text equals the saved price-permission code. If none
            // matches, it falls back to the item tagged "10"; for example, a saved code with no
            // matching item shows the "10" entry. First throws if no item carries that tag.
            ParamGdjMode.SelectedItem = ParamGdjMode.Items.Cast<ComboBoxItem>().FirstOrDefault(item =>
                Convert.ToString(item.Tag) == vm.ImportPricePermissionCode.ToString())
                ?? ParamGdjMode.Items.Cast<ComboBoxItem>().First(item => Convert.ToString(item.Tag) == "10");

            // 首个参数仅总管可编辑
            bool canManageDeputyPermissions = vm.IsChiefManager || vm.CurrentEmployeeRole == 200;
            ParamImportMode.IsEnabled = vm.IsChiefManager;
            // 副管功能权限由 SaveDeputyPermissionSettingsAsync 保存，该方法只允许总管
            ParamDeputyUndo.IsEnabled = ParamDeputyExternal.IsEnabled = ParamDeputyPackaging.IsEnabled =
            ParamDeputyPrices.IsEnabled = ParamDeputyNewProduct.IsEnabled = vm.IsChiefManager;
            // Chief managers and role 200 may edit these three controls, which matches the
            // condition SaveAllParametersAsync uses before saving them.
            ParamGdjMode.IsEnabled = ParamMultipleSuppliers.IsEnabled = ParamSameBarcode.IsEnabled = canManageDeputyPermissions;

            // 进入参数页后显示整页保存按钮
            SaveParametersButton.Visibility = Visibility.Visible;
            // A freshly loaded page counts as unchanged, so the tab-switch prompt does not fire
            // right after a load or a discard.
            _parameterDirty = false;
        }
        finally
        {
            _loadingParameterPage = false;
        }
    }

    private async void SaveParameters_Click(object sender, RoutedEventArgs e)
    {
        await SaveAllParametersAsync(showSuccess: true);
    }

    /// <summary>
    /// Returns false when nobody is logged in or when any save throws; the error is shown in a
    /// message box. Convenience settings are saved for every user. Import mode and deputy
    /// permissions are saved only for the chief manager, and price and product modes for the chief
    /// manager or role 200. The saves run in order, so a failure partway leaves earlier ones stored
    /// and the dirty flag still set.
    /// </summary>
    private async Task<bool> SaveAllParametersAsync(bool showSuccess)
    {
        if (DataContext is not MainViewModel vm || !vm.IsLoggedIn)
        {
            return false;
        }

        try
        {
            int opacity = (int)FloatingOpacitySlider.Value;
            int appMinutes = ParseMinutes(AppIdleMinutesInput.Text);
            int computerMinutes = ParseMinutes(ComputerIdleMinutesInput.Text);

            await vm.SaveConvenienceSettingsAsync(opacity, appMinutes, computerMinutes);
            if (vm.IsChiefManager || vm.CurrentEmployeeRole == 200)
            {
                if (vm.IsChiefManager)
                {
                    await vm.SaveImportNewProductModeAsync(ParamImportMode.IsChecked == true);
                }

                // A missing selection or a non-numeric tag falls back to 10, the same default
                // LoadParameterPage shows.
                int selectedPriceMode = ParamGdjMode.SelectedItem is ComboBoxItem selectedPriceItem && int.TryParse(Convert.ToString(selectedPriceItem.Tag), out int priceModeValue)
                    ? priceModeValue
                    : 10;
                await vm.SaveImportPricePermissionAsync(selectedPriceMode);
                await vm.SaveProductModeAsync(ParamSameBarcode.IsChecked == true, ParamMultipleSuppliers.IsChecked == true);
                if (vm.IsChiefManager) await vm.SaveDeputyPermissionSettingsAsync(new Dictionary<string, bool>
                {
                    ["ImportNewProductOrder"] = ParamDeputyNewProduct.IsChecked == true,
                    ["ProcessPrices"] = ParamDeputyPrices.IsChecked == true,
                    ["ManagePackaging"] = ParamDeputyPackaging.IsChecked == true,
                    ["UndoImport"] = ParamDeputyUndo.IsChecked == true,
                    ["ExternalTools"] = ParamDeputyExternal.IsChecked == true
                });
            }
            _parameterDirty = false;
            if (showSuccess)
            {
                MessageBox.Show("参数已保存。", "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "保存参数失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// SelectionChanged bubbles up from nested selectors such as combo boxes and grids, so only
    /// events raised by MainTabs itself are handled. _suppressTabSelection stops the handler from
    /// reacting to its own programmatic selection changes.
    /// </summary>
    private async void MainTabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, MainTabs) || _suppressTabSelection)
        {
            return;
        }

        object target = MainTabs.SelectedItem;
        // 参数页已有未保存修改时，切到其他页先提示保存
        if (ReferenceEquals(_previousMainTab, ParameterTab) && !ReferenceEquals(target, ParameterTab) && _parameterDirty)
        {
            // The selection has already moved, so the parameter tab is reselected while the prompt
            // is open. Suppression keeps that reselection from running this handler again.
            _suppressTabSelection = true;
            MainTabs.SelectedItem = ParameterTab;
            _suppressTabSelection = false;

            MessageBoxResult choice = MessageBox.Show("参数已有修改，是否保存？", "未保存的修改",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Cancel, or a save that fails, leaves the user on the parameter tab with the edits
            // intact.
            if (choice == MessageBoxResult.Cancel)
            {
                return;
            }
            if (choice == MessageBoxResult.Yes && !await SaveAllParametersAsync(showSuccess: false))
            {
                return;
            }
            if (choice == MessageBoxResult.No && DataContext is MainViewModel staleVm)
            {
                // 放弃修改时按已保存数据回填页面
                LoadParameterPage(staleVm);
            }

            _suppressTabSelection = true;
            MainTabs.SelectedItem = target;
            _suppressTabSelection = false;
        }
        // Remembered for the next switch; after a cancel it remains the parameter tab.
        _previousMainTab = MainTabs.SelectedItem;

        // The report host is added and started only on the first visit, because the container is
        // no longer empty after that.
        if (ReferenceEquals(MainTabs.SelectedItem, ReportTab) && EmbeddedReportContainer.Children.Count == 0)
        {
            EmbeddedReportContainer.Children.Add(_embeddedReportHost);
            if (DataContext is MainViewModel vm)
            {
                _embeddedReportHost.Start(vm);
            }
        }
        if (ReferenceEquals(MainTabs.SelectedItem, DatabaseMaintenanceTab) && DataContext is MainViewModel maintenanceVm && maintenanceVm.IsLoggedIn)
        {
            // 切到记录页时拉取最近操作记录
            try
            {
                // The logs are reloaded every time this tab is selected.
                MaintenanceLogsGrid.ItemsSource = await DatabaseMaintenanceService.LoadLogsAsync(maintenanceVm, 500);
            }
            catch { /* 记录加载失败不影响主流程 */ }
        }
        if (ReferenceEquals(MainTabs.SelectedItem, ReceiptTab) && DataContext is MainViewModel receiptVm && receiptVm.IsLoggedIn)
        {
            // Without permission the tab is hidden and the selection moves to the software tab.
            // That assignment is not suppressed, so it runs this handler again for the software
            // tab.
            if (!receiptVm.CanUseReceiptManagement)
            {
                ReceiptTab.Visibility = Visibility.Collapsed;
                MainTabs.SelectedItem = SoftwareTab;
                MessageBox.Show("当前工号没有收据管理权限，请联系总管在参数设置中授权。",
                    "权限不足", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                await ReceiptPanel.RefreshAsync();
            }
            catch (Exception receiptException)
            {
                WriteLoginStageDiagnostic("打开收据管理", receiptException);
                MessageBox.Show($"收据管理暂时无法打开：{receiptException.Message}",
                    "收据管理", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    // 扫描活跃 IP
    private async void ScanIp_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || sender is not Button button)
        {
            return;
        }

        // The button stays disabled until the scan ends, so clicking again cannot start a second
        // scan; finally re-enables it even if the scan throws.
        button.IsEnabled = false;
        try
        {
            await vm.ScanActiveIpsAsync();
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    // 根据选中人生成工号+密码二维码
    private void PermissionCardPerson_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection or a person with a blank number leaves the previous card and print
        // button as they were.
        if (PermissionCardPersonCombo.SelectedItem is not PermissionCardPerson person || string.IsNullOrWhiteSpace(person.Number))
        {
            return;
        }

        _selectedPermissionCardPerson = person;

        // 二维码内容为“工号+密码”连续文本
        using QRCodeData qrData = QRCodeGenerator.GenerateQrCode(
            person.Number.Trim() + person.Password.Trim(),
            QRCodeGenerator.ECCLevel.M);
        using var qrCode = new PngByteQRCode(qrData);
        // 白底黑码
        byte[] pngBytes = qrCode.GetGraphic(12, new byte[] { 0, 0, 0, 255 }, new byte[] { 255, 255, 255, 255 }, drawQuietZones: true);
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the image at EndInit, so the stream is not read afterwards. Freeze makes
        // the bitmap immutable so it can be shared by the preview and the printout.
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(pngBytes);
        bitmap.EndInit();
        bitmap.Freeze();
        // The bare QR image is kept for printing, while the preview shown on screen gets a caption
        // added.
        _permissionCardQrSource = bitmap;
        PermissionCardQrImage.Source = CreatePermissionCardPreview(bitmap, $"{person.Number} - {person.Name}");
        PermissionCardQrText.Text = $"工号：{person.Number}　姓名：{person.Name}\n二维码：工号+密码（密码已隐藏）";
        PrintPermissionCardQrButton.IsEnabled = true;
    }

    /// <summary>
    /// Draws a 440x440 image on a white background. The QR is scaled into a 340x340 square centred
    /// horizontally (50 + 340 + 50 = 440), and a pale band starts at y = 345. The caption is
    /// centred in that band and cut with an ellipsis beyond 420 units. Rendering at 96 DPI makes
    /// one unit equal to one pixel.
    /// </summary>
    private static BitmapSource CreatePermissionCardPreview(BitmapSource qrSource, string caption)
    {
        const double width = 440;
        const double height = 440;
        DrawingVisual visual = new();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            context.DrawImage(qrSource, new Rect(50, 0, 340, 340));
            context.DrawRectangle(new SolidColorBrush(MediaColor.FromRgb(243, 247, 250)), null, new Rect(0, 345, width, 95));
            FormattedText text = new(
                caption,
                System.Globalization.CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface("Microsoft YaHei UI"), 30, Brushes.Black, 1.0)
            {
                TextAlignment = System.Windows.TextAlignment.Center,
                MaxTextWidth = width - 20,
                Trimming = System.Windows.TextTrimming.CharacterEllipsis
            };
            context.DrawText(text, new System.Windows.Point(10, 374));
        }

        RenderTargetBitmap result = new((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
        result.Render(visual);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// Needs both a generated QR and a selected person. It builds a title, a 300x300 QR image and a
    /// number-and-name caption, and prints them once the user confirms the dialog.
    /// </summary>
    private void PrintPermissionCardQr_Click(object sender, RoutedEventArgs e)
    {
        if (_permissionCardQrSource is null || _selectedPermissionCardPerson is null)
        {
            return;
        }

        // 由 Windows 所选打印机输出
        PrintDialog dialog = new();
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        StackPanel panel = new()
        {
            Background = Brushes.White,
            Margin = new Thickness(24),
            Width = 360
        };
        panel.Children.Add(new TextBlock
        {
            Text = "佳为权限卡",
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12)
        });
        panel.Children.Add(new Image
        {
            Source = _permissionCardQrSource,
            Width = 300,
            Height = 300,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"{_selectedPermissionCardPerson.Number} - {_selectedPermissionCardPerson.Name}",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 12, 0, 0)
        });
        // The panel is never placed in a window, so it has to be measured and arranged by hand
        // before PrintVisual.
        panel.Measure(new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight));
        panel.Arrange(new Rect(
            new Point(Math.Max(0, (dialog.PrintableAreaWidth - panel.DesiredSize.Width) / 2), 0),
            panel.DesiredSize));
        dialog.PrintVisual(panel, $"权限卡-{_selectedPermissionCardPerson.Number}");
    }

    /// <summary>
    /// Skips the scan while the view model is busy. Starting a scan cancels any earlier one. The
    /// result box is shown only if this scan was not cancelled, and a cancellation exception is
    /// ignored without a message.
    /// </summary>
    private async void ScanOverflowRisks_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.IsBusy)
        {
            return;
        }

        _overflowScanCancellation?.Cancel();
        CancellationTokenSource cancellation = _overflowScanCancellation = new();
        try
        {
            await vm.ScanOverflowRisksAsync(cancellation.Token);
            if (!cancellation.IsCancellationRequested)
            {
                MessageBox.Show(vm.StatusMessage, "检查完成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            MessageBox.Show($"检查失败：{ex.Message}", "全库溢出风险检查", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Only the scan whose source is still current clears and disposes it. A superseded
            // scan leaves the newer scan's source alone.
            if (ReferenceEquals(_overflowScanCancellation, cancellation))
            {
                _overflowScanCancellation = null;
                cancellation.Dispose();
            }
        }
    }
}
