/*
 * Implements the main window's idle lock and the tracking of launched programs. A timer tick
 * measures system and in-app idle time. When a limit passes, it hides this window and the windows
 * of tracked programs, shows the floating window and sets _idleLocked. Clicks on the floating
 * window go through RestoreWithUnlock or FloatingIcon_Click, which ask for the session password
 * before restoring hidden windows. Tracked process IDs and paths live in _launchedProcessIds and
 * _launchedProcessPaths, guarded by locking _launchedProcessIds. They are rebuilt by rescans,
 * reloaded from a saved JSON state file and persisted when the set changes.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using EvveVik.App.ViewModels;
using Microsoft.Win32;

namespace EvveVik.App;

public partial class MainWindow
{
    /// <summary>
    /// The slider works on a 0–100 scale, so the value is divided by 100 and clamped. A value of 20
    /// gives 0.2, which is raised to 0.35, so the floating window never fades below 35% opacity.
    /// </summary>
    private void FloatingOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        MarkParametersDirty();
        if (_floatingWindow is not null)
        {
            _floatingWindow.SetOpacity(Math.Clamp(e.NewValue / 100.0, 0.35, 1.0));
        }
    }

    /// <summary>
    /// Attaches dirty tracking to the idle inputs, the listed checkboxes and the mode combo box.
    /// Each call adds another set of handlers, so this should run once per window.
    /// </summary>
    private void HookParameterChangeTracking()
    {
        AppIdleMinutesInput.TextChanged += (_, _) => MarkParametersDirty();
        ComputerIdleMinutesInput.TextChanged += (_, _) => MarkParametersDirty();
        foreach (var checkbox in new[] { ParamImportMode, ParamSameBarcode, ParamMultipleSuppliers, ParamDeputyNewProduct, ParamDeputyPrices, ParamDeputyPackaging, ParamDeputyUndo, ParamDeputyExternal })
        {
            checkbox.Checked += (_, _) => MarkParametersDirty();
            checkbox.Unchecked += (_, _) => MarkParametersDirty();
        }
        ParamGdjMode.SelectionChanged += (_, _) => MarkParametersDirty();
    }

    /// <summary>
    /// The _loadingParameterPage guard keeps programmatic filling of the page from counting as a
    /// user edit. Changes made while logged out never set the flag.
    /// </summary>
    private void MarkParametersDirty()
    {
        if (!_loadingParameterPage && DataContext is MainViewModel vm && vm.IsLoggedIn)
        {
            _parameterDirty = true;
        }
    }

    /// <summary>
    /// Empty or non-numeric text gives 0, which the tick handler treats as disabled. Numbers clamp
    /// to 0..1440, so "2000" becomes 1440 and "-5" becomes 0.
    /// </summary>
    private static int ParseMinutes(string value)
        => int.TryParse(value, out var minutes) ? Math.Clamp(minutes, 0, 1440) : 0;

    /// <summary>
    /// The process rescan is throttled to once every two minutes through _nextProcessScanUtc and is
    /// not awaited. It runs before the lock check, so the floating count stays current even while
    /// locked.
    /// </summary>
    private async void IdleTimer_Tick(object? sender, EventArgs e)
    {
        if (DateTime.UtcNow >= _nextProcessScanUtc)
        {
            _nextProcessScanUtc = DateTime.UtcNow.AddMinutes(2);
            _ = UpdateFloatingProcessCountAsync();
        }

        // While locked, no idle checks run until an unlock clears the flag.
        if (_idleLocked)
        {
            return;
        }

        // Activity counts only when this process owns the foreground window and the last input
        // falls within one timer interval plus 5 seconds. With a 1-second interval, input in the
        // last 6 seconds refreshes _lastAppActivity.
        if (IsCurrentProcessForeground() && GetSystemIdleTime() <= _idleTimer.Interval + TimeSpan.FromSeconds(5))
        {
            _lastAppActivity = DateTime.Now;
        }

        // Computer idle is checked before app idle and leads to the full password lock. App idle
        // only hides the window.
        var computerMinutes = ParseMinutes(ComputerIdleMinutesInput.Text);
        if (computerMinutes > 0 && GetSystemIdleTime() >= TimeSpan.FromMinutes(computerMinutes))
        {
            // 只有一个工号管理员在本机已经登录成功时，自动锁屏才被允许授权。
            // 当前主窗口尚未可见或没有会话密码时，只等待下一次空闲事件，不创建另一个登录界面。
            if (!CanEnterPasswordLock(false))
            {
                return;
            }

            // The refresh is awaited before hiding so that newly started configured programs are
            // in the tracked set. The flag is set before hiding so later ticks return early.
            await UpdateFloatingProcessCountAsync();
            DatabaseGuardianPauseClient.ResumeProtection();
            _idleLocked = true;
            HideLaunchedWindows();
            _lockWindowGuardTimer.Start();
            Hide();
            ShowFloatingWindow();
            ScheduleMemoryTrim();
            return;
        }

        // App idle hides to the floating window without locking, so restoring it needs no password
        // and launched windows stay visible. The IsVisible check stops repeated hides while
        // already hidden.
        var appMinutes = ParseMinutes(AppIdleMinutesInput.Text);
        if (appMinutes > 0 && IsVisible && DateTime.Now - _lastAppActivity >= TimeSpan.FromMinutes(appMinutes))
        {
            Hide();
            ShowFloatingWindow();
            ScheduleMemoryTrim();
        }
    }

    /// <summary>
    /// GetLastInputInfo reports the tick count of the last input, and the difference from
    /// Environment.TickCount is the idle span. For example, 100000 minus 40000 gives 60 seconds. If
    /// the call fails, the result is zero, which reads as active.
    /// </summary>
    private static TimeSpan GetSystemIdleTime()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        return GetLastInputInfo(ref info)
            ? TimeSpan.FromMilliseconds(Environment.TickCount - (int)info.Time)
            : TimeSpan.Zero;
    }

    /// <summary>
    /// Compares the process ID that owns the foreground window with this process. If there is no
    /// foreground window, the result is false.
    /// </summary>
    private static bool IsCurrentProcessForeground()
    {
        var foreground = GetForegroundWindow();
        if (foreground == IntPtr.Zero)
        {
            return false;
        }
        GetWindowThreadProcessId(foreground, out var processId);
        return (int)processId == Environment.ProcessId;
    }

    /// <summary>
    /// IDs and paths are copied under the lock, so the window enumeration runs without holding it.
    /// IDs are widened with descendants from DiscoverTrackedProcessTree. Launcher paths are
    /// normalized to full paths, and the raw string is kept if normalization throws. Returns how
    /// many windows were hidden.
    /// </summary>
    private int HideLaunchedWindows()
    {
        HashSet<int> ids;
        HashSet<string> paths;
        lock (_launchedProcessIds)
        {
            ids = [.. _launchedProcessIds];
            paths = new HashSet<string>(_launchedProcessPaths, StringComparer.OrdinalIgnoreCase);
        }
        ids.UnionWith(DiscoverTrackedProcessTree(ids));

        if (DataContext is MainViewModel vm)
        {
            foreach (var path in vm.SoftwareLaunchers.Select(x => x.TargetPath).Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                try { paths.Add(Path.GetFullPath(path)); } catch { paths.Add(path); }
            }
        }

        var hiddenCount = 0;
        var pathCache = new Dictionary<int, string>();
        // The callback returns true so enumeration continues over every top-level window. Each
        // visible window of a matching process is hidden with SW_HIDE (0), and its handle is
        // recorded for RestoreHiddenWindows.
        EnumWindows((handle, _) =>
        {
            GetWindowThreadProcessId(handle, out var processId);
            var processIdentity = (int)processId;
            var belongsToLaunchedProcess = ids.Contains(processIdentity);
            if (!belongsToLaunchedProcess && paths.Count > 0)
            {
                // 不按进程名批量隐藏，避免误伤同程序的其他人已经打开的实例。
                // 首次发现某个 PID 时再读取并缓存路径，避免几分钟一次全量枚举造成卡顿。
                if (!pathCache.TryGetValue(processIdentity, out var processPath))
                {
                    processPath = TryGetProcessPath(processIdentity);
                    pathCache[processIdentity] = processPath;
                }
                // Matches the exact executable path case-insensitively. Another instance started
                // from a different location is not hidden.
                belongsToLaunchedProcess = !string.IsNullOrWhiteSpace(processPath) && paths.Contains(processPath);
            }
            if (belongsToLaunchedProcess && IsWindowVisible(handle))
            {
                _idleHiddenWindows.Add(handle);
                ShowWindow(handle, 0);
                hiddenCount++;
            }
            return true;
        }, IntPtr.Zero);
        return hiddenCount;
    }

    /// <summary>
    /// The guard timer is stopped first so it cannot act while windows come back. Each recorded
    /// handle is shown with SW_RESTORE (9), and the list is cleared so the next lock starts empty.
    /// </summary>
    private void RestoreHiddenWindows()
    {
        _lockWindowGuardTimer.Stop();
        foreach (var handle in _idleHiddenWindows)
        {
            ShowWindow(handle, 9);
        }
        _idleHiddenWindows.Clear();
    }

    /// <summary>
    /// Handles a click on the floating window's content and moves to the UI thread when called from
    /// elsewhere. The in-progress flag and the 800 ms ignore window reject re-entrant and repeated
    /// clicks.
    /// </summary>
    private void RestoreWithUnlock()
    {
        // 悬浮窗图标和文字呈三层交叠；外层用右键调整和隐藏，不在这里切换窗口状态，
        // 单击内容层就是唯一的恢复/锁定入口，避免点同一位置触发两次。
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(RestoreWithUnlock);
            return;
        }

        if (_floatingActionInProgress || DateTime.UtcNow < _ignoreFloatingClicksUntil)
        {
            return;
        }

        _floatingActionInProgress = true;
        try
        {
            if (_idleLocked)
            {
                if (!PromptForCurrentPassword("请输入登录密码", "已锁定，请输入当前操作员登录密码："))
                {
                    return;
                }
                // This is captured before the unlock restores windows. The main window is
                // activated after restore only when no launched programs were tracked.
                var hadTrackedProcesses = HasTrackedProcesses();
                _idleLocked = false;
                RestoreHiddenWindows();
                _lastAppActivity = DateTime.Now;
                RestoreFromTray(activateAfterRestore: !hadTrackedProcesses);
                return;
            }

            // When not locked, the click just restores the hidden main window without a password.
            _lastAppActivity = DateTime.Now;
            RestoreFromTray();
        }
        finally
        {
            // 一次点击后忽略短窗口内的重复输入/命中，防止恢复动画或隐藏焦点回流把同一点击变成两次。
            _ignoreFloatingClicksUntil = DateTime.UtcNow.AddMilliseconds(800);
            _floatingActionInProgress = false;
        }
    }

    /// <summary>
    /// Acts as a toggle: when locked it asks for the password and unlocks, when hidden it restores,
    /// and when visible it locks by hand. The process count is refreshed first so the state it acts
    /// on is current.
    /// </summary>
    private async void FloatingIcon_Click()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(FloatingIcon_Click);
            return;
        }
        if (_floatingActionInProgress || DateTime.UtcNow < _ignoreFloatingClicksUntil)
        {
            return;
        }

        _floatingActionInProgress = true;
        try
        {
            await UpdateFloatingProcessCountAsync();

            if (_idleLocked)
            {
                if (!PromptForCurrentPassword("请输入登录密码", "已锁定，请输入当前操作员登录密码："))
                {
                    return;
                }

                var hadTrackedProcesses = HasTrackedProcesses();
                _idleLocked = false;
                RestoreHiddenWindows();
                _lastAppActivity = DateTime.Now;
                RestoreFromTray(activateAfterRestore: !hadTrackedProcesses);
                return;
            }

            if (!IsVisible)
            {
                _lastAppActivity = DateTime.Now;
                RestoreFromTray();
                return;
            }

            // A manual lock needs a logged-in session with a stored password. Otherwise a warning
            // is shown and nothing is hidden.
            if (!CanEnterPasswordLock(showWarning: true))
            {
                return;
            }
            DatabaseGuardianPauseClient.ResumeProtection();
            HideLaunchedWindows();
            _idleLocked = true;
            _lockWindowGuardTimer.Start();
            Hide();
            ShowFloatingWindow();
            ScheduleMemoryTrim();
            // The balloon tip stays up for 2500 ms.
            _trayIcon.ShowBalloonTip(2500, "已锁定", "本程序及已启动的软件已隐藏。再次点击悬浮图标，输入当前工号密码后恢复。", System.Windows.Forms.ToolTipIcon.Info);
        }
        finally
        {
            _ignoreFloatingClicksUntil = DateTime.UtcNow.AddMilliseconds(800);
            _floatingActionInProgress = false;
        }
    }

    /// <summary>
    /// Builds a modal dialog in code and checks the input against the in-memory _sessionPassword,
    /// with no database call. An empty session password never accepts. It accepts on OK, or as soon
    /// as the typed text reaches the stored length and matches. Cancel or close returns false.
    /// </summary>
    private bool PromptForCurrentPassword(string dialogTitle = "请输入登录密码", string prompt = "已锁定，请输入当前操作员登录密码：")
    {
        var password = new PasswordBox { Height = 42, Margin = new Thickness(0, 8, 0, 16), Padding = new Thickness(12, 8, 12, 8), FontSize = 18, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        var dialog = new Window { Title = dialogTitle, Width = 380, Height = 270, MinHeight = 270, SizeToContent = SizeToContent.Manual, Topmost = true, ShowInTaskbar = true, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Icon = Icon };
        var ok = new Button { Content = "确定", Height = 40, Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
        var cancel = new Button { Content = "取消", Height = 40, Margin = new Thickness(6, 0, 0, 0), IsCancel = true };
        var error = new TextBlock { Foreground = Brushes.Red, Height = 24, Visibility = Visibility.Collapsed, Text = "密码错误，请重新输入。" };

        ok.Click += (_, _) =>
        {
            if (!string.IsNullOrEmpty(_sessionPassword) && password.Password == _sessionPassword)
            {
                dialog.DialogResult = true;
            }
            else
            {
                error.Visibility = Visibility.Visible;
                password.Clear();
                password.Focus();
            }
        };

        password.PasswordChanged += (_, _) =>
        {
            // Checks only once the length matches. With a 6-character password, the check runs on
            // the 6th character, and a wrong 6-character entry clears the box.
            if (string.IsNullOrEmpty(_sessionPassword) || password.Password.Length != _sessionPassword.Length)
            {
                return;
            }

            if (password.Password == _sessionPassword)
            {
                // 用户要求最后一位匹配后马上跳进界面。仅在本机已登录后使用，防止在授权发生前离开锁定态。
                dialog.DialogResult = true;
            }
            else
            {
                error.Text = "密码不对，请重新输入。";
                error.Visibility = Visibility.Visible;
                password.Clear();
                password.Focus();
            }
        };

        var buttons = new UniformGrid { Rows = 1, Columns = 2, HorizontalAlignment = HorizontalAlignment.Stretch };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        dialog.Content = new StackPanel { Margin = new Thickness(28), Children = { new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap }, password, error, buttons } };
        dialog.Loaded += (_, _) =>
        {
            dialog.Activate();
            password.Focus();
        };
        var accepted = dialog.ShowDialog() == true;
        return accepted;
    }

    /// <summary>
    /// Locking is refused unless the view model is logged in and a session password exists, since
    /// otherwise no entry could ever unlock.
    /// </summary>
    private bool CanEnterPasswordLock(bool showWarning)
    {
        if (DataContext is MainViewModel vm && vm.IsLoggedIn && !string.IsNullOrEmpty(_sessionPassword))
        {
            return true;
        }

        if (showWarning)
        {
            System.Windows.MessageBox.Show(
                "当前没有可用于解锁的有效登录密码，已拒绝锁定。请先使用本机工号和密码正常登录，再执行锁定。",
                "无法锁定", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        return false;
    }

    /// <summary>
    /// Verifies through ReauthenticateCurrentChiefAsync against the database, not against the
    /// cached password. ShowDialog blocks, so the result is already known when it is wrapped with
    /// Task.FromResult.
    /// </summary>
    private Task<bool> PromptForCurrentDatabasePasswordAsync(MainViewModel vm, string dialogTitle, string prompt)
    {
        var password = new PasswordBox { Height = 42, Margin = new Thickness(0, 8, 0, 16), Padding = new Thickness(12, 8, 12, 8), FontSize = 18, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        var dialog = new Window { Title = dialogTitle, Width = 430, Height = 290, MinHeight = 290, SizeToContent = SizeToContent.Manual, Topmost = true, ShowInTaskbar = true, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Icon = Icon };
        var ok = new Button { Content = "向本机数据库重新验证", Height = 40, Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
        var cancel = new Button { Content = "取消", Height = 40, Margin = new Thickness(6, 0, 0, 0), IsCancel = true };
        var error = new TextBlock { Foreground = Brushes.Red, MinHeight = 36, Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
        ok.Click += async (_, _) =>
        {
            // Both buttons are disabled during verification, so this check drops a repeated Enter
            // press while a check is pending.
            if (!ok.IsEnabled)
            {
                return;
            }

            ok.IsEnabled = cancel.IsEnabled = false;
            error.Visibility = Visibility.Visible;
            error.Text = "正在向本机数据库核对当前密码和总管角色…";
            try
            {
                if (await vm.ReauthenticateCurrentChiefAsync(password.Password))
                {
                    password.Clear();
                    dialog.DialogResult = true;
                }
                else
                {
                    error.Text = "密码错误，或当前工号已经不是总管。";
                    password.Clear();
                    password.Focus();
                }
            }
            catch (Exception ex)
            {
                // An exception shows a message built by PrivateError.Message. The dialog stays
                // open for another try.
                error.Text = PrivateError.Message(ex, "本机总管重新认证");
                password.Focus();
            }
            finally
            {
                ok.IsEnabled = cancel.IsEnabled = true;
            }
        };
        var buttons = new UniformGrid { Rows = 1, Columns = 2, HorizontalAlignment = HorizontalAlignment.Stretch };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        dialog.Content = new StackPanel { Margin = new Thickness(28), Children = { new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap }, password, error, buttons } };
        dialog.Loaded += (_, _) =>
        {
            dialog.Activate();
            password.Focus();
        };

        var accepted = dialog.ShowDialog() == true;
        // 窗口关闭后再次清空输入控件。
        password.Clear();
        return Task.FromResult(accepted);
    }

    private async void CloseAllLaunched_Click(object sender, RoutedEventArgs e)
    {
        if (System.Windows.MessageBox.Show("确定关闭所有已配置到“佳为软件”中的运行程序吗？",
            "关闭全部", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            // Runs only after the user confirms with Yes.
            await CloseAllLaunchedProcessesAsync();
        }
    }

    /// <summary>
    /// Closes each tracked process on a background thread. It asks the main window to close, waits
    /// 1.5 s, and if the process has not exited, kills its whole process tree. Errors for single
    /// processes are swallowed. Afterwards both tracked sets are cleared, including IDs that failed
    /// to close, and the empty state is persisted.
    /// </summary>
    private async Task CloseAllLaunchedProcessesAsync()
    {
        int[] ids;
        lock (_launchedProcessIds)
        {
            ids = [.. _launchedProcessIds];
        }

        await Task.Run(() =>
        {
            foreach (var id in ids)
            {
                try
                {
                    using var process = Process.GetProcessById(id);
                    if (!process.HasExited)
                    {
                        process.CloseMainWindow();
                        if (!process.WaitForExit(1500))
                        {
                            process.Kill(entireProcessTree: true);
                        }
                    }
                }
                catch
                {
                }
            }
        });

        lock (_launchedProcessIds)
        {
            _launchedProcessIds.Clear();
            _launchedProcessPaths.Clear();
        }
        _idleHiddenWindows.Clear();
        _floatingWindow.SetProcessCount(0);
        await PersistProcessStateAsync();
    }

    /// <summary>
    /// The Interlocked flag lets only one refresh run at a time. A concurrent caller returns at
    /// once without waiting for the running refresh. The ID set is replaced with live IDs, while
    /// configured paths are only added, never removed here.
    /// </summary>
    private async Task UpdateFloatingProcessCountAsync()
    {
        if (Interlocked.Exchange(ref _updatingFloatingProcessCount, 1) != 0)
        {
            return;
        }

        try
        {
            int[] ids;
            lock (_launchedProcessIds)
            {
                ids = [.. _launchedProcessIds];
            }
            var configuredPaths = DataContext is MainViewModel vm
                ? vm.SoftwareLaunchers.Select(x => x.TargetPath).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                : [];
            var validIds = await Task.Run(() => DiscoverConfiguredProcesses(ids, configuredPaths));
            lock (_launchedProcessIds)
            {
                _launchedProcessIds.Clear();
                foreach (var id in validIds)
                {
                    _launchedProcessIds.Add(id);
                }
                foreach (var path in configuredPaths)
                {
                    _launchedProcessPaths.Add(path);
                }
            }
            _floatingWindow.SetProcessCount(validIds.Length);
            // State is saved only when the count changes. For example, 3 tracked with one exited
            // gives 2 and a save. Swapping one ID for another keeps the count and skips the save.
            if (validIds.Length != ids.Length)
            {
                await PersistProcessStateAsync();
            }
        }
        finally
        {
            Interlocked.Exchange(ref _updatingFloatingProcessCount, 0);
        }
    }

    /// <summary>
    /// Known IDs are kept while they are still running. Configured paths are grouped by file name
    /// without extension to query by process name. Each candidate counts only if its full path is
    /// in the normalized set, so a configured C:\A\pos.exe does not match pos.exe running from
    /// D:\B.
    /// </summary>
    private static int[] DiscoverConfiguredProcesses(IEnumerable<int> knownIds, IEnumerable<string> configuredPaths)
    {
        var found = new HashSet<int>();
        foreach (var id in knownIds)
        {
            try
            {
                using var process = Process.GetProcessById(id);
                if (!process.HasExited)
                {
                    found.Add(id);
                }
            }
            catch
            {
            }
        }

        // 不误报：只信任配置路径绝对一致的进程。先按文件名粗筛，再用完整路径精判。
        var normalized = configuredPaths.Select(path =>
        {
            try { return Path.GetFullPath(path); } catch { return path; }
        }).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var group in normalized.GroupBy(Path.GetFileNameWithoutExtension, StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(group.Key))
            {
                continue;
            }
            foreach (var process in Process.GetProcessesByName(group.Key))
            {
                try
                {
                    var path = TryGetProcessPath(process.Id);
                    if (!string.IsNullOrWhiteSpace(path) && normalized.Contains(Path.GetFullPath(path)))
                    {
                        found.Add(process.Id);
                    }
                }
                catch
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
        }
        return found.ToArray();
    }

    /// <summary>
    /// If the state file is missing, the count is set to zero. Any failure, including malformed
    /// JSON, also sets the count to zero and leaves the tracked sets untouched.
    /// </summary>
    private async Task LoadPersistedProcessStateAsync()
    {
        if (!File.Exists(ProcessStatePath))
        {
            _floatingWindow.SetProcessCount(0);
            return;
        }

        try
        {
            var json = await File.ReadAllTextAsync(ProcessStatePath);
            var saved = JsonSerializer.Deserialize<List<SavedProcessInfo>>(json) ?? [];
            var surviving = await Task.Run(() => saved.Where(item =>
            {
                try
                {
                    using var process = Process.GetProcessById(item.Id);
                    // A saved entry survives only if its process still runs and its start time is
                    // within 2 seconds of StartedUtc. This keeps a reused process ID from being
                    // adopted.
                    if (process.HasExited || Math.Abs((process.StartTime.ToUniversalTime() - item.StartedUtc).TotalSeconds) > 2)
                    {
                        return false;
                    }
                    if (string.IsNullOrWhiteSpace(item.Path))
                    {
                        return true;
                    }
                    try
                    {
                        return string.Equals(process.MainModule?.FileName, item.Path, StringComparison.OrdinalIgnoreCase);
                    }
                    catch
                    {
                        // 系统拒绝读取模块时，退回到 ID + 启动时间验证。
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
            }).Select(item => item.Id).ToArray());
            // Surviving entries are added to the existing sets rather than replacing them. Their
            // saved paths join the path set.
            lock (_launchedProcessIds)
            {
                foreach (var item in saved)
                {
                    if (surviving.Contains(item.Id))
                    {
                        _launchedProcessIds.Add(item.Id);
                        if (!string.IsNullOrWhiteSpace(item.Path))
                        {
                            _launchedProcessPaths.Add(item.Path);
                        }
                    }
                }
            }
            _floatingWindow.SetProcessCount(surviving.Length);
            // Rewrites the file so stale entries are dropped.
            await PersistProcessStateAsync();
        }
        catch
        {
            _floatingWindow.SetProcessCount(0);
        }
    }
}
