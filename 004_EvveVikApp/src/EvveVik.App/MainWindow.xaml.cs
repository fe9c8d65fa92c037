/*
 * Starts external programs from launcher items and, when asked, logs into them by typing the
 * employee number and password into the new program's window. A launch snapshots the process ids
 * already running under the target's executable name, starts the target, waits for an id outside
 * that snapshot, and records it in the shared launched-process sets under a lock. A later
 * background pass adds any further new ids. Auto-login waits for a stable main window that
 * actually holds the foreground, then types through SendInput. The same window handles import,
 * price, packaging, update, backup, restore, account-switch and auto-start clicks.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using EvveVik.App.ViewModels;
using EvveVik.Application.DTOs;
using Microsoft.Win32;

namespace EvveVik.App;

public partial class MainWindow : Window
{
    private async Task LaunchSoftwareAsync(MainViewModel vm, SoftwareLauncher item)
    {
        // Adding the item id fails while the same item is still launching, so a repeated click is
        // ignored. The finally block frees the id again on success, timeout or error.
        if (!_launchingSoftwareIds.Add(item.Id)) return;
        try
        {
            var processName = Path.GetFileNameWithoutExtension(item.TargetPath);
            // The snapshot taken before starting is what lets later scans tell new processes from
            // copies already running. Each Process object is disposed as soon as its id is read.
            var previousProcessIds = await Task.Run(() => Process.GetProcessesByName(processName).Select(x => { var id = x.Id; x.Dispose(); return id; }).ToHashSet());
            // The store argument is passed only when the item enables it. An empty working
            // directory falls back to the folder that holds the target file.
            var startInfo = new ProcessStartInfo(item.TargetPath, item.UseStoreArgument ? item.StoreArgument : "")
            {
                UseShellExecute = true,
                WorkingDirectory = string.IsNullOrWhiteSpace(item.WorkingDirectory)
                    ? Path.GetDirectoryName(item.TargetPath) ?? ""
                    : item.WorkingDirectory
            };
            // The start runs off the UI thread and is limited to 8 seconds. Exceeding that raises
            // TimeoutException, which the first catch shows as a launch timeout.
            var process = await Task.Run(() => Process.Start(startInfo)).WaitAsync(TimeSpan.FromSeconds(8));
            // With shell execute, Start can return null instead of a process object, and that case
            // is reported as a failure here.
            if (process is null) throw new InvalidOperationException("无法启动该程序。");
            // The process the shell returns may be a short-lived stub, so the target is taken from
            // a fresh scan for a new id with the same name.
            var targetProcess = await FindNewTargetProcessAsync(processName, previousProcessIds, process, TimeSpan.FromSeconds(12));
            // The sets are locked because TrackNewProcessesAsync adds ids from a pool thread. Both
            // the configured path and the real executable path are stored, since the two can
            // differ.
            lock (_launchedProcessIds)
            {
                _launchedProcessIds.Add(targetProcess.Id);
                _launchedProcessPaths.Add(item.TargetPath);
                var actualPath = TryGetProcessPath(targetProcess.Id);
                if (!string.IsNullOrWhiteSpace(actualPath)) _launchedProcessPaths.Add(actualPath);
            }
            // These three tasks are not awaited, so auto-login can begin while the ids are saved
            // and tracking keeps running.
            _ = PersistProcessStateAsync();
            _ = UpdateFloatingProcessCountAsync();
            _ = TrackNewProcessesAsync(processName, previousProcessIds);
            if (item.AutoLogin) await CompleteSoftwareLoginAsync(vm, item, targetProcess);
        }
        catch (TimeoutException)
        {
            MessageBox.Show("启动程序超时，但新创佳为工具箱没有卡死。\n请检查目标程序路径或该程序自身是否无响应。", "启动超时", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"自动登录失败：{ex.Message}\n请检查本机程序路径和启动等待时间。", "启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _launchingSoftwareIds.Remove(item.Id);
        }
    }

    /// <summary>
    /// Polls every 200 ms until the timeout for a process with the given name whose id is not in
    /// the snapshot. It returns the first one found and otherwise falls back to the started process
    /// if that is new and still running. If neither exists it throws TimeoutException.
    /// </summary>
    private static async Task<Process> FindNewTargetProcessAsync(string processName, HashSet<int> previousProcessIds, Process startedProcess, TimeSpan timeout)
    {
        return await Task.Run(() =>
        {
            var deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                // Processes are checked newest first. A process whose StartTime cannot be read
                // sorts last as MinValue instead of stopping the scan.
                foreach (var process in Process.GetProcessesByName(processName).OrderByDescending(x => { try { return x.StartTime; } catch { return DateTime.MinValue; } }))
                {
                    if (!previousProcessIds.Contains(process.Id))
                    {
                        // When a different process is chosen, the shell-returned object is
                        // disposed, because the caller keeps only the returned one.
                        if (process.Id != startedProcess.Id) startedProcess.Dispose();
                        return process;
                    }
                    process.Dispose();
                }
                Thread.Sleep(200);
            }
            if (!previousProcessIds.Contains(startedProcess.Id) && !startedProcess.HasExited) return startedProcess;
            startedProcess.Dispose();
            throw new TimeoutException("程序已经执行启动命令，但没有检测到新的进程ID。");
        }).WaitAsync(timeout + TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Keeps scanning for about 15 seconds (60 passes, 250 ms apart) and records every new id with
    /// the given name. This catches extra processes that a program starts after its first one. The
    /// state is saved and the count refreshed once, at the end.
    /// </summary>
    private async Task TrackNewProcessesAsync(string processName, HashSet<int> previousProcessIds)
    {
        await Task.Run(() =>
        {
            for (var i = 0; i < 60; i++)
            {
                foreach (var process in Process.GetProcessesByName(processName))
                {
                    if (!previousProcessIds.Contains(process.Id))
                    {
                        lock (_launchedProcessIds)
                        {
                            _launchedProcessIds.Add(process.Id);
                        }
                    }
                    process.Dispose();
                }
                Thread.Sleep(250);
            }
        });
        await PersistProcessStateAsync();
        await UpdateFloatingProcessCountAsync();
    }

    /// <summary>
    /// Gives up typing unless the target's own window is focused, so that credentials never land in
    /// another program. Any failure is shown as a warning through the dispatcher instead of being
    /// thrown to the caller.
    /// </summary>
    private async Task CompleteSoftwareLoginAsync(MainViewModel vm, SoftwareLauncher item, Process process)
    {
        try
        {
            // The 90-second window for finding focus starts only after this configured delay.
            await Task.Delay(item.WaitMilliseconds);
            var focused = false;
            var deadline = DateTime.UtcNow.AddSeconds(90);
            var candidateHandle = IntPtr.Zero;
            var stableSince = DateTime.UtcNow;
            while (DateTime.UtcNow < deadline && !focused)
            {
                process.Refresh();
                var handle = process.MainWindowHandle;
                if (handle != IntPtr.Zero && process.Responding)
                {
                    // A new or changed handle restarts the stability clock. This covers splash
                    // screens that get replaced by the real login window.
                    if (handle != candidateHandle)
                    {
                        candidateHandle = handle;
                        stableSince = DateTime.UtcNow;
                        await Task.Delay(250);
                        continue;
                    }
                    // The handle must stay the same for at least max(1500, WaitMilliseconds) ms.
                    // For example, WaitMilliseconds 3000 means 3 seconds unchanged, and 500 still
                    // requires 1.5 seconds.
                    if (DateTime.UtcNow - stableSince < TimeSpan.FromMilliseconds(Math.Max(1500, item.WaitMilliseconds)))
                    {
                        await Task.Delay(250);
                        continue;
                    }
                    ShowWindow(handle, SwRestore);
                    SetForegroundWindow(handle);
                    await Task.Delay(250);
                    // Focus counts as gained only when the foreground window's owning process id
                    // equals the target id. Otherwise the restore and activate steps are retried
                    // on the next pass.
                    var foreground = GetForegroundWindow();
                    if (foreground != IntPtr.Zero)
                    {
                        GetWindowThreadProcessId(foreground, out var foregroundProcessId);
                        focused = foregroundProcessId == (uint)process.Id;
                    }
                }
                if (!focused) await Task.Delay(250);
            }
            if (!focused) throw new TimeoutException($"新进程ID {process.Id} 在90秒内没有取得输入焦点，已取消自动输入，避免把工号密码输到其他窗口。");
            // The item's own employee number and saved password take priority. The view model's
            // employee number and this session's password are the fallbacks.
            var employee = string.IsNullOrWhiteSpace(item.EmployeeNumber) ? vm.EmployeeNumber : item.EmployeeNumber;
            var savedPassword = vm.GetSoftwarePassword(item);
            var password = string.IsNullOrEmpty(savedPassword) ? _sessionPassword : savedPassword;
            if (string.IsNullOrWhiteSpace(employee)) throw new InvalidOperationException("没有可用于自动登录的工号，请在快捷登录中设置工号。");
            if (string.IsNullOrEmpty(password)) throw new InvalidOperationException("没有可用于自动登录的密码，请在快捷登录中设置密码。");
            // candidateHandle is the window that has just been verified as focused.
            var (employeePoint, passwordPoint) = FindLoginInputPoints(candidateHandle);
            ClickScreenPoint(employeePoint);
            await Task.Delay(180);
            // Ctrl+A after each click selects any text already in the field, so the typed value
            // replaces it instead of adding to it.
            PressModifiedKey(VkControl, VkA);
            SendUnicodeText(employee);
            ClickScreenPoint(passwordPoint);
            await Task.Delay(180);
            PressModifiedKey(VkControl, VkA);
            SendUnicodeText(password);
            // Enter submits the form after both fields are filled.
            PressKey(VkReturn);
        }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() => MessageBox.Show($"程序已经启动，但自动输入失败：{ex.Message}", "自动登录提示", MessageBoxButton.OK, MessageBoxImage.Warning));
        }
    }

    /// <summary>
    /// Each UTF-16 unit is sent as a Unicode key down and key up with virtual key 0. This makes the
    /// typed text independent of the keyboard layout, and a surrogate pair goes out as two separate
    /// units.
    /// </summary>
    private static void SendUnicodeText(string text)
    {
        foreach (var character in text)
        {
            Input[] inputs =
            [
                KeyboardInput(0, character, KeyEventUnicode),
                KeyboardInput(0, character, KeyEventUnicode | KeyEventKeyUp)
            ];
            SendInput((uint)inputs.Length, inputs, System.Runtime.InteropServices.Marshal.SizeOf<Input>());
        }
    }

    private static void PressKey(ushort virtualKey)
    {
        Input[] inputs =
        [
            KeyboardInput(virtualKey, '\0', KeyEventKeyDown),
            KeyboardInput(virtualKey, '\0', KeyEventKeyUp)
        ];
        SendInput((uint)inputs.Length, inputs, System.Runtime.InteropServices.Marshal.SizeOf<Input>());
    }

    /// <summary>
    /// The modifier goes down first and comes up last, so the key is pressed while the modifier is
    /// held, giving a chord such as Ctrl+A.
    /// </summary>
    private static void PressModifiedKey(ushort modifier, ushort virtualKey)
    {
        Input[] inputs =
        [
            KeyboardInput(modifier, '\0', KeyEventKeyDown),
            KeyboardInput(virtualKey, '\0', KeyEventKeyDown),
            KeyboardInput(virtualKey, '\0', KeyEventKeyUp),
            KeyboardInput(modifier, '\0', KeyEventKeyUp)
        ];
        SendInput((uint)inputs.Length, inputs, System.Runtime.InteropServices.Marshal.SizeOf<Input>());
    }

    /// <summary>
    /// Finds click points for the employee and password fields. It looks for visible "Edit" child
    /// controls at least 80 px wide and 15 px tall, which skips tiny or hidden controls. If fewer
    /// than two are found, it falls back to fixed fractions of the window rectangle.
    /// </summary>
    private static (ScreenPoint EmployeeNumber, ScreenPoint Password) FindLoginInputPoints(nint loginWindow)
    {
        var edits = new List<ScreenRect>();
        EnumChildWindows(loginWindow, (child, _) =>
        {
            if (!IsWindowVisible(child)) return true;
            var className = new System.Text.StringBuilder(64);
            if (GetClassName(child, className, className.Capacity) <= 0 || !string.Equals(className.ToString(), "Edit", StringComparison.OrdinalIgnoreCase)) return true;
            if (!GetWindowRect(child, out var rect) || rect.Right - rect.Left < 80 || rect.Bottom - rect.Top < 15) return true;
            edits.Add(rect);
            return true;
        }, IntPtr.Zero);
        // Sorting runs top to bottom, then left to right. The last two entries are the two lowest
        // fields, and they are taken as employee number and then password.
        var ordered = edits.OrderBy(rect => rect.Top).ThenBy(rect => rect.Left).ToArray();
        if (ordered.Length >= 2)
        {
            return (Center(ordered[^2]), Center(ordered[^1]));
        }
        if (!GetWindowRect(loginWindow, out var bounds) || bounds.Right <= bounds.Left || bounds.Bottom <= bounds.Top)
        {
            throw new InvalidOperationException("无法定位佳为登录窗口中的工号和密码输入框。");
        }
        // Example fallback: a window at (100,100)-(900,700) is 800 by 600. That gives an employee
        // point of (716,508) and a password point of (716,550), from 77% of the width and 68% or
        // 75% of the height.
        var width = bounds.Right - bounds.Left;
        var height = bounds.Bottom - bounds.Top;
        return (new ScreenPoint(bounds.Left + (int)(width * 0.77), bounds.Top + (int)(height * 0.68)),
            new ScreenPoint(bounds.Left + (int)(width * 0.77), bounds.Top + (int)(height * 0.75)));
    }

    /// <summary>
    /// The midpoint uses integer division, so odd sums round toward zero.
    /// </summary>
    private static ScreenPoint Center(ScreenRect rect) => new((rect.Left + rect.Right) / 2, (rect.Top + rect.Bottom) / 2);

    /// <summary>
    /// The mouse events carry no coordinates, so the click lands wherever SetCursorPos placed the
    /// cursor. SendInput returns the number of events it inserted, and anything short of both
    /// counts as a failure.
    /// </summary>
    private static void ClickScreenPoint(ScreenPoint point)
    {
        if (!SetCursorPos(point.X, point.Y)) throw new InvalidOperationException("无法点击佳为登录输入框。");
        Input[] inputs =
        [
            new() { Type = InputMouse, Union = new InputUnion { Mouse = new MouseInputData { Flags = MouseEventLeftDown } } },
            new() { Type = InputMouse, Union = new InputUnion { Mouse = new MouseInputData { Flags = MouseEventLeftUp } } }
        ];
        if (SendInput((uint)inputs.Length, inputs, System.Runtime.InteropServices.Marshal.SizeOf<Input>()) != inputs.Length) throw new InvalidOperationException("无法点击佳为登录输入框。");
    }

    /// <summary>
    /// The char parameter fills the scan-code field. With the Unicode flag that field holds the
    /// character itself, and for ordinary keys it is '\0'.
    /// </summary>
    private static Input KeyboardInput(ushort virtualKey, char scanCode, uint flags) => new()
    {
        Type = InputKeyboard,
        Union = new InputUnion
        {
            Keyboard = new KeyboardInputData
            {
                VirtualKey = virtualKey,
                ScanCode = scanCode,
                Flags = flags
            }
        }
    };

    private async void ExecuteImport_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || vm.CurrentPlan is null)
        {
            return;
        }

        // An imported file is blocked before the general readiness check, so the user gets an
        // explicit reason instead of a silent return.
        if (vm.CurrentFileImported)
        {
            MessageBox.Show("该文件已经成功导入，不能重复导入。\n请先重新选择需要导入的文件。", "禁止重复导入", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!vm.CanExecuteImport)
        {
            return;
        }

        // The confirmation shows the plan's valid row count, and the import runs only if the user
        // answers Yes.
        var confirmation = MessageBox.Show($"确认将 {vm.CurrentPlan.ValidCount} 条资料写入当前数据库？\n导入成功后必须重新选择文件才能再次执行。",
            "确认导入", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirmation == MessageBoxResult.Yes)
        {
            await vm.ExecuteImportAsync();
        }
    }


    private async void ProcessPrices_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        if (!vm.CanProcessPrices)
        {
            MessageBox.Show("当前操作员没有价格处理权限，请联系总管设置全局权限参数。", "无权限", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = new PriceProcessingWindow { Owner = this };
        if (dialog.ShowDialog() != true) return;

        // The dialog's choices are copied to the view model before the confirmation prompt, and
        // they stay set even if the user then declines.
        vm.ProcessRetailPrice = dialog.ProcessRetailPrice;
        vm.ProcessMemberPrice = dialog.ProcessMemberPrice;
        vm.TruncatePrices = dialog.TruncatePrices;

        var confirmation = MessageBox.Show("将批量修改所选价格，程序会先自动备份商品表。是否确认执行？",
            "确认价格处理", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirmation == MessageBoxResult.Yes)
        {
            await vm.ProcessPricesAsync();
        }
    }

    private void Packaging_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (!vm.CanManagePackaging)
        {
            MessageBox.Show("当前操作员没有商品打包与拆分权限，请联系总管设置全局权限参数。", "无权限", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var window = new PackagingWindow { Owner = this, DataContext = vm };
        window.ShowDialog();
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        try
        {
            // An update already found earlier is reused without checking again. Otherwise a fresh
            // check decides whether anything is offered.
            var result = vm.AvailableUpdate is null ? await vm.CheckUpdateAsync() : new UpdateCheckResult(true, vm.AvailableUpdate, "发现新版本 " + vm.AvailableUpdate.Version);
            if (!result.HasUpdate || result.Manifest is null) { MessageBox.Show(result.Message, "检查更新"); return; }
            if (MessageBox.Show($"{result.Message}\n{result.Manifest.ReleaseNotes}\n\n是否立即更新？", "更新到最新", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
            vm.UpdateButtonText = "正在下载…";
            await vm.InstallUpdateAsync(result.Manifest);
            // The application exits only after the install call returns without throwing. A
            // failure is shown and the app keeps running.
            ExitApplication();
        }
        catch (Exception x) { MessageBox.Show("更新失败：" + x.Message, "自动更新", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Help_Click(object sender, RoutedEventArgs e) => new HelpWindow { Owner = this }.ShowDialog();

    private void ChangeLog_Click(object sender, RoutedEventArgs e) => new ChangeLogWindow { Owner = this }.ShowDialog();

    private void OpenBackend_Click(object sender, RoutedEventArgs e)
    {
        // A click without authorization also hides the tab, in addition to doing nothing else.
        if (DataContext is not MainViewModel vm || !EvveVik.Application.Security.PlatformPromotionAccessPolicy.IsAuthorized(AfterSalesSessionCache.Current?.Account))
        {
            BackendTab.Visibility = Visibility.Collapsed;
            return;
        }
        new BackendWindow(vm) { Owner = this }.ShowDialog();
    }

    private void RefreshPlatformPromotionVisibility() =>
        BackendTab.Visibility = EvveVik.Application.Security.PlatformPromotionAccessPolicy.IsAuthorized(AfterSalesSessionCache.Current?.Account)
            ? Visibility.Visible : Visibility.Collapsed;

    private void PermissionSettings_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || !vm.IsChiefManager)
        {
            MessageBox.Show("只有总管可以设置员工功能权限。", "权限不足", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        new PermissionSettingsWindow { Owner = this, DataContext = vm }.ShowDialog();
    }

    private async Task EnsureDailyBackupAsync(MainViewModel vm)
    {
        // The exchange lets only the first call proceed, even when calls overlap, and later calls
        // return at once for the life of this window.
        if (Interlocked.Exchange(ref _dailyBackupStarted, 1) != 0) return;
        try
        {
            // A missing selected store falls back to store number 1, here and in the other backup
            // handlers.
            var storeNumber = vm.SelectedStore?.StoreNumber ?? 1;
            var path = ProgramDataBackupService.GetDailyPath(storeNumber);
            // An existing file at the daily path means the backup is already done, so no
            // connection is opened.
            if (File.Exists(path)) return;
            var connection = await vm.OpenCurrentConnectionAsync();
            try { await ProgramDataBackupService.BackupAsync(connection, storeNumber, path); }
            finally { if (connection is not null) await connection.DisposeAsync(); }
        }
        catch (Exception ex)
        {
            // Errors are appended to a log file under local application data instead of being
            // shown, because this backup runs without user action.
            var log = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "EvveVik", "自动备份日志.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(log)!);
            await File.AppendAllTextAsync(log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ex}\r\n");
        }
    }

    private void OpenBackupFolder_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var folder = Path.GetDirectoryName(ProgramDataBackupService.GetDailyPath(vm.SelectedStore?.StoreNumber ?? 1))!;
        Process.Start(new ProcessStartInfo("explorer.exe", folder) { UseShellExecute = true });
    }

    private async void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm || !vm.IsChiefManager) { MessageBox.Show("只有总管或已登录的维护人员可以恢复备份。", "权限不足", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        var storeNumber = vm.SelectedStore?.StoreNumber ?? 1;
        var dialog = new OpenFileDialog
        {
            Title = "选择佳为软件数据备份",
            Filter = "佳为软件备份|*.json",
            InitialDirectory = Path.GetDirectoryName(ProgramDataBackupService.GetDailyPath(storeNumber))
        };
        if (dialog.ShowDialog() != true) return;
        if (MessageBox.Show("恢复会覆盖当前佳为软件关联表内容。程序会先自动制作恢复前备份，是否继续？", "确认恢复", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            var connection = await vm.OpenCurrentConnectionAsync();
            try
            {
                var directory = Path.GetDirectoryName(ProgramDataBackupService.GetDailyPath(storeNumber))!;
                // A timestamped backup of the current data is written before restoring, and the
                // success message reports its path. If that backup throws, the restore does not
                // run.
                var safetyPath = Path.Combine(directory, $"恢复前-{DateTime.Now:yyyyMMdd-HHmmss}.json");
                await ProgramDataBackupService.BackupAsync(connection, storeNumber, safetyPath);
                await ProgramDataBackupService.RestoreAsync(connection, dialog.FileName);
                MessageBox.Show($"恢复完成。\n恢复前安全备份：{safetyPath}\n请重新启动程序使全部参数生效。", "恢复成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally { if (connection is not null) await connection.DisposeAsync(); }
        }
        catch (Exception ex) { MessageBox.Show("恢复失败，数据库已回滚：" + ex.Message, "恢复失败", MessageBoxButton.OK, MessageBoxImage.Error); }
    }


    private async void SwitchAccount_Click(object sender, RoutedEventArgs e)
    {
        // The session is cleared first, so the login fields and store list are rebuilt for the new
        // account. A refresh error goes to the status line instead of a dialog.
        SwitchAccount();
        if (DataContext is not MainViewModel vm) return;
        await RestoreCurrentStoreLoginFieldsAsync();
        try
        {
            await vm.RefreshSavedStoresAsync();
        }
        catch (Exception ex)
        {
            vm.StatusMessage = PrivateError.Message(ex, "重新检测门店");
        }
    }

    private void SwitchAccount()
    {
        if (DataContext is not MainViewModel vm) return;
        // Any running overflow scan is cancelled and guardian protection is resumed before the
        // cached password and failure count are cleared. All feature tabs are then hidden, leaving
        // only the login tab.
        _overflowScanCancellation?.Cancel();
        DatabaseGuardianPauseClient.ResumeProtection();
        _accountSwitchMode = true;
        _sessionPassword = string.Empty;
        _passwordFailureCount = 0;
        _chatWindow?.Close();
        _chatWindow = null;
        _chatService.Stop();
        DeepSeekQueryButton.Visibility = Visibility.Collapsed;
        ChatButton.Visibility = Visibility.Collapsed;
        SoftwareTab.Visibility = ImportTab.Visibility = ChainTransferTab.Visibility = ReportTab.Visibility = BackendTab.Visibility = ExternalToolsTab.Visibility = DatabaseMaintenanceTab.Visibility = ParameterTab.Visibility = ReceiptTab.Visibility = Visibility.Collapsed;
        LoginTab.Visibility = Visibility.Visible;
        MainTabs.SelectedItem = LoginTab;
        vm.EmployeeNumber = string.Empty;
        vm.EmployeeName = string.Empty;
        EmployeeInput.Clear();
        LoginPassword.Clear();
        EmployeeInput.Focus();
    }

    private void OpenChat_Click(object sender, RoutedEventArgs e)
    {
        // A loaded chat window is reused. The Closed handler clears the field, so the next click
        // creates a new window.
        if (_chatWindow is { IsLoaded: true })
        {
            _chatWindow.Show();
            _chatWindow.Activate();
            return;
        }
        _chatWindow = new LanChatWindow(_chatService) { Owner = this };
        _chatWindow.Closed += (_, _) => _chatWindow = null;
        _chatWindow.Show();
    }

    private void OpenDeepSeekQuery_Click(object sender, RoutedEventArgs e) => new DeepSeekQueryWindow { Owner = this }.ShowDialog();

    private async void AutoStartLogin_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var enabled = AutoStartLoginCheckBox.IsChecked == true;
        try
        {
            // The setting is stored first, together with the session password, and then written to
            // the registry. If either step fails, the checkbox goes back to the view model's
            // value.
            await vm.SetAutoStartLoginAsync(enabled, _sessionPassword);
            SetAutoStartRegistration(enabled);
            MessageBox.Show(enabled ? "已启用开机启动并自动登录。" : "已关闭开机启动和自动登录。", "启动设置", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AutoStartLoginCheckBox.IsChecked = vm.AutoStartLogin;
            MessageBox.Show(ex.Message, "设置失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Writes under the current user's Run key. The old value name is always removed first, and the
    /// current name is set or removed. The path is quoted so that a path with spaces starts
    /// correctly.
    /// </summary>
    private static void SetAutoStartRegistration(bool enabled)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
        key.DeleteValue("佳为货商资料导入", throwOnMissingValue: false);
        if (enabled) key.SetValue("新创佳为工具箱", $"\"{Environment.ProcessPath}\"");
        else key.DeleteValue("新创佳为工具箱", throwOnMissingValue: false);
    }
}
