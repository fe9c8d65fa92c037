/*
 * Code-behind for the main window: the constructor builds a tray icon, a floating window, three
 * dispatcher timers and view-model hooks, and the Loaded handler then initializes the view model
 * and may log in automatically. The handle-dependent setup waits for SourceInitialized, where the
 * message hook and a global hotkey are registered, and the Closed handler undoes all of it.
 * Several int fields act as re-entry flags through Interlocked.Exchange, so an async handler that
 * is still running causes later triggers to return at once. The login flow ties together the
 * employee input, the password box and the remembered credentials loaded from the view model.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using EvveVik.Application.DTOs;
using EvveVik.Application.Interfaces;
using EvveVik.App.ViewModels;

namespace EvveVik.App;

public partial class MainWindow : Window
{
    private int _passwordFailureCount;
    private bool _reallyClose;
    private readonly Forms.NotifyIcon _trayIcon;
    private readonly FloatingWindowHost _floatingWindow;
    private string _sessionPassword = string.Empty;
    private System.Windows.Point _softwareDragStart;
    private SoftwareLauncher? _draggedSoftware;
    private bool _softwareDragCompleted;
    private bool _softwareOrderChanged;
    private SoftwareLauncher? _softwareDropTarget;
    private bool _softwareInsertAfter;
    private bool _accountSwitchMode;
    /// <summary>
    /// Re-entry flag for RestoreSelectedStoreLoginAsync: 1 while a restore is in progress, 0
    /// otherwise, set and cleared with Interlocked.Exchange.
    /// </summary>
    private int _restoringStoreLogin;
    /// <summary>
    /// Re-entry flag for the backup timer tick, because an awaited maintenance run can outlast the
    /// 30-second interval and the next tick must not start a second run.
    /// </summary>
    private int _databaseBackupRunning;
    private bool _updatingOptionFilter;
    /// <summary>
    /// Keys are compared ignoring case, so keys that differ only in letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _optionFilterDelays = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _productLookupDelay;
    private bool _updatingProductLookup;
    private PlatformProductDetail? _selectedSharedProduct;
    private LocalProductInfo? _selectedLocalProduct;
    private int _sharedProductBusy;
    private BitmapSource? _permissionCardQrSource;
    private PermissionCardPerson? _selectedPermissionCardPerson;
    private CancellationTokenSource? _sharedProductStatusClearDelay;
    private CancellationTokenSource? _softwareOrderSaveDelay;
    private CancellationTokenSource? _overflowScanCancellation;
    private bool _idleLocked;
    private readonly HashSet<int> _launchingSoftwareIds = [];
    private readonly HashSet<int> _launchedProcessIds = [];
    /// <summary>
    /// Paths are compared ignoring case, so the same executable written with different casing is
    /// counted once.
    /// </summary>
    private readonly HashSet<string> _launchedProcessPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<nint> _idleHiddenWindows = [];
    /// <summary>
    /// Drives IdleTimer_Tick every 30 seconds; it is started in the constructor and stopped on
    /// Closed.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _idleTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// While _idleLocked is set, each 500 ms tick hides the launched windows again; the first tick
    /// after unlocking stops the timer.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _lockWindowGuardTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly System.Windows.Threading.DispatcherTimer _databaseBackupTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Starts at MinValue so the first backup tick after login also runs the disk log scan.
    /// </summary>
    private DateTime _nextDiskLogScan = DateTime.MinValue;
    /// <summary>
    /// Updated by the window's preview mouse and key events.
    /// </summary>
    private DateTime _lastAppActivity = DateTime.Now;
    private DateTime _nextProcessScanUtc = DateTime.MinValue;
    private DateTime _ignoreFloatingClicksUntil = DateTime.MinValue;
    private int _updatingFloatingProcessCount;
    private int _memoryTrimPending;
    private int _dailyBackupStarted;
    /// <summary>
    /// Each semaphore has a count of one, so only one writer at a time can touch its file.
    /// </summary>
    private readonly SemaphoreSlim _processStateFileGate = new(1, 1);
    private readonly SemaphoreSlim _floatingPositionFileGate = new(1, 1);
    private readonly ObservableCollection<ImportProductSuggestion> _productLookupSuggestions = [];
    private readonly ProductDataCenterService _sharedProductService = new();
    private string _sharedDatabaseId = string.Empty;
    private readonly LanChatService _chatService = new();
    private LanChatWindow? _chatWindow;
    private readonly EmbeddedReportHost _embeddedReportHost = new();
    private readonly LabelProgramSyncService _labelProgramSync = new();
    private bool _loadingParameterPage;
    private bool _parameterDirty;
    private bool _suppressTabSelection;
    private object? _previousMainTab;
    private bool _floatingActionInProgress;
    private bool _remoteToolLaunching;
    private const string RemoteToolDownloadUrl = "http://remote-tools.example:18888/jxc/remote/update/agent-exe";
    /// <summary>
    /// Id passed to both RegisterHotKey and UnregisterHotKey so that the same registration is
    /// removed on close; WmHotKey is the Win32 hotkey message number.
    /// </summary>
    private const int HotKeyId = 7319;
    private const int WmHotKey = 786;
    private const uint InputMouse = 0u;
    private const uint InputKeyboard = 1u;
    private const uint MouseEventLeftDown = 2u;
    private const uint MouseEventLeftUp = 4u;
    private const uint KeyEventKeyUp = 2u;
    private const uint KeyEventUnicode = 4u;

    /// <summary>
    /// Win32 imports used for the hotkey, input simulation, window enumeration and hiding, idle
    /// detection and process inspection.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("psapi.dll")]
    private static extern bool EmptyWorkingSet(nint process);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint handle, StringBuilder className, int maximumCount);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint handle, out ScreenRect rect);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint handle, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint handle);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint handle, int command);

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32First(nint snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32Next(nint snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint process, uint flags, StringBuilder path, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    public MainWindow()
    {
        InitializeComponent();
        AfterSalesSessionCache.SessionChanged += OnMaintenanceSessionChanged;
        Closed += (_, _) => AfterSalesSessionCache.SessionChanged -= OnMaintenanceSessionChanged;
        ImportProductLookupList.ItemsSource = _productLookupSuggestions;
        DataContextChanged += MainWindow_DataContextChanged;
        UpdateWindowTitle();
        ArrangeMainTabs();
        _previousMainTab = MainTabs.SelectedItem;
        HookParameterChangeTracking();
        using Icon? appIcon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        _trayIcon = new Forms.NotifyIcon
        {
            Icon = appIcon is null ? null : (Icon)appIcon.Clone(),
            Text = "valvimex",
            Visible = true,
            ContextMenuStrip = new Forms.ContextMenuStrip()
        };
        // Tray menu: restore with the unlock check, close every launched program, or exit; a left
        // click on the icon also restores with the unlock check.
        _trayIcon.ContextMenuStrip.Items.Add("打开佳为", null, (_, _) => RestoreWithUnlock());
        _trayIcon.ContextMenuStrip.Items.Add("关闭全部已配置软件", null, async (_, _) => await CloseAllLaunchedProcessesAsync());
        _trayIcon.ContextMenuStrip.Items.Add("退出程序", null, (_, _) => ExitApplication());
        _trayIcon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) RestoreWithUnlock(); };
        // Both floating-window callbacks are queued on this window's dispatcher; the position-save
        // task is discarded, not awaited.
        _floatingWindow = new FloatingWindowHost(() => Dispatcher.BeginInvoke(new Action(FloatingIcon_Click)),
            (left, top) => _ = Dispatcher.BeginInvoke(new Func<Task>(() => SaveFloatingPositionAsync(left, top))));
        _floatingWindow.Show();
        // Called without awaiting, because a constructor cannot await.
        LoadPersistedProcessStateAsync();
        FloatingOpacitySlider.Value = 85;
        AppIdleMinutesInput.Text = "5";
        ComputerIdleMinutesInput.Text = "5";
        PreviewMouseDown += (_, _) => _lastAppActivity = DateTime.Now;
        PreviewKeyDown += (_, _) => _lastAppActivity = DateTime.Now;
        _idleTimer.Tick += IdleTimer_Tick;
        _idleTimer.Start();
        _lockWindowGuardTimer.Tick += (_, _) => { if (_idleLocked) HideLaunchedWindows(); else _lockWindowGuardTimer.Stop(); };
        SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
        _databaseBackupTimer.Tick += async (_, _) =>
        {
            // Skips the tick when no logged-in view model is present, or when Exchange returns 1,
            // meaning an earlier tick is still inside the try block.
            if (DataContext is not MainViewModel vm || !vm.IsLoggedIn ||
                Interlocked.Exchange(ref _databaseBackupRunning, 1) != 0)
            {
                return;
            }
            try
            {
                await DatabaseMaintenanceService.RunDueSchedulesAsync(vm);
                // The next scan time is moved six hours ahead before awaiting, so a scan that
                // fails is not retried until that window passes.
                if (DateTime.Now >= _nextDiskLogScan)
                {
                    _nextDiskLogScan = DateTime.Now.AddHours(6);
                    await DatabaseMaintenanceService.ScanSystemDiskLogsAsync(vm);
                }
            }
            catch { }
            finally { Interlocked.Exchange(ref _databaseBackupRunning, 0); }
        };
        _databaseBackupTimer.Start();
        // The HWND exists only from SourceInitialized on, so the message hook and the hotkey
        // registration have to wait for it.
        SourceInitialized += (_, _) =>
        {
            var source = (HwndSource)PresentationSource.FromVisual(this)!;
            source.AddHook(WindowMessageHook);
            RegisterHotKey(source.Handle, HotKeyId, 3u, 74u);
        };
        Closing += MainWindow_Closing;
        StateChanged += MainWindow_StateChanged;
        // Teardown on close: unsubscribes the static SessionSwitch event, stops all three timers,
        // removes the hotkey if a handle was created, and disposes the services, the floating
        // window and the tray resources.
        Closed += (_, _) =>
        {
            SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
            _idleTimer.Stop();
            _lockWindowGuardTimer.Stop();
            _databaseBackupTimer.Stop();
            var windowHandle = new WindowInteropHelper(this).Handle;
            if (windowHandle != IntPtr.Zero) UnregisterHotKey(windowHandle, HotKeyId);
            _labelProgramSync.Dispose();
            _embeddedReportHost.Dispose();
            _chatService.Dispose();
            _floatingWindow.Dispose();
            _trayIcon.Icon?.Dispose();
            _trayIcon.ContextMenuStrip?.Dispose();
            _trayIcon.Dispose();
        };
        // The badge text is capped at "99+" for counts above 99, and the badge is collapsed when
        // the count is 0.
        _chatService.UnreadChanged += count => Dispatcher.BeginInvoke(() =>
        {
            ChatUnreadText.Text = count > 99 ? "99+" : count.ToString();
            ChatUnreadBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        });
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from the old view model to the new one, so a replaced
    /// view model no longer updates this window.
    /// </summary>
    private void MainWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is MainViewModel oldVm) oldVm.PropertyChanged -= MainViewModel_PropertyChanged;
        if (e.NewValue is MainViewModel vm) vm.PropertyChanged += MainViewModel_PropertyChanged;
        UpdateWindowTitle();
    }

    private void MainViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.StoreName) or nameof(MainViewModel.SelectedStore))
        {
            UpdateWindowTitle();
        }
        // In account-switch mode, choosing another store loads that store's remembered password
        // and tries to log in.
        if (e.PropertyName == nameof(MainViewModel.SelectedStore) && _accountSwitchMode)
        {
            _ = RestoreSelectedStoreLoginAsync();
        }
    }

    /// <summary>
    /// Fills in the remembered password and then polls every 100 ms, up to 100 times (about 10
    /// seconds), for the connection. It gives up if the selected store changes or no connection
    /// arrives, and logs in only when the same store is still selected and connected.
    /// </summary>
    private async Task RestoreSelectedStoreLoginAsync()
    {
        if (DataContext is not MainViewModel vm || vm.SelectedStore is not { } selected ||
            Interlocked.Exchange(ref _restoringStoreLogin, 1) != 0)
        {
            return;
        }
        try
        {
            var saved = await vm.LoadRememberedLoginAsync();
            if (saved is null)
            {
                LoginPassword.Clear();
                EmployeeInput.Focus();
                return;
            }
            LoginPassword.Password = saved;
            for (var attempt = 0; attempt < 100 &&
                 ReferenceEquals(vm.SelectedStore, selected) && !vm.IsConnected; attempt++)
            {
                await Task.Delay(100);
            }
            if (!ReferenceEquals(vm.SelectedStore, selected) || !vm.IsConnected) return;
            await TryLoginAsync(false);
        }
        finally
        {
            Interlocked.Exchange(ref _restoringStoreLogin, 0);
        }
    }

    /// <summary>
    /// Like RestoreSelectedStoreLoginAsync, but it only fills the password and focuses it, without
    /// waiting for a connection or logging in.
    /// </summary>
    private async Task RestoreCurrentStoreLoginFieldsAsync()
    {
        if (DataContext is not MainViewModel vm || vm.SelectedStore is null)
        {
            return;
        }

        var saved = await vm.LoadRememberedLoginAsync();
        if (saved is null)
        {
            LoginPassword.Clear();
            EmployeeInput.Focus();
            return;
        }
        LoginPassword.Password = saved;
        LoginPassword.Focus();
    }

    /// <summary>
    /// Builds the title from the three-part assembly version, or "1.0.0" when the version is
    /// missing. For example, with store number 12 and a blank StoreName it falls back to the
    /// selected store's name, or "未命名门店" if that is blank too, and appends "12号店". A store number
    /// of 0 or less leaves only the base title.
    /// </summary>
    private void UpdateWindowTitle()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        var baseTitle = $"melbelor v{version} 作者：李明";
        if (DataContext is not MainViewModel vm)
        {
            Title = baseTitle;
            return;
        }
        var storeNumber = vm.SelectedStore?.StoreNumber ?? 0;
        var storeName = string.IsNullOrWhiteSpace(vm.StoreName)
            ? vm.SelectedStore?.StoreName?.Trim()
            : vm.StoreName.Trim();
        Title = storeNumber <= 0
            ? baseTitle
            : $"{baseTitle} ｜ {(string.IsNullOrWhiteSpace(storeName) ? "未命名门店" : storeName)} ｜ {storeNumber}号店";
    }

    /// <summary>
    /// Protection is resumed right away on the calling thread when the session ends; the view-model
    /// and tab updates are queued on the dispatcher, and they run only for a logged-in user.
    /// </summary>
    private void OnMaintenanceSessionChanged(bool enabled)
    {
        if (!enabled) DatabaseGuardianPauseClient.ResumeProtection();
        Dispatcher.BeginInvoke(() =>
        {
            if (DataContext is not MainViewModel vm) return;
            vm.SetMaintenanceFullAccess(enabled);
            if (!vm.IsLoggedIn) return;
            RefreshPlatformPromotionVisibility();
            ExternalToolsTab.Visibility = vm.CanUseExternalTools
                ? Visibility.Visible : Visibility.Collapsed;
            LoadParameterPage(vm);
        });
    }

    /// <summary>
    /// Each tab is removed before it is reinserted, because an item cannot sit in the collection
    /// twice. The resulting order after Import is ChainTransfer, ProductDataCenter, Report and
    /// Backend, with Parameter moved to the end.
    /// </summary>
    private void ArrangeMainTabs()
    {
        MainTabs.Items.Remove(ChainTransferTab);
        MainTabs.Items.Insert(MainTabs.Items.IndexOf(ImportTab) + 1, ChainTransferTab);
        MainTabs.Items.Remove(ReportTab);
        MainTabs.Items.Remove(ProductDataCenterTab);
        MainTabs.Items.Insert(MainTabs.Items.IndexOf(ChainTransferTab) + 1, ProductDataCenterTab);
        MainTabs.Items.Insert(MainTabs.Items.IndexOf(ProductDataCenterTab) + 1, ReportTab);
        MainTabs.Items.Remove(BackendTab);
        MainTabs.Items.Insert(MainTabs.Items.IndexOf(ReportTab) + 1, BackendTab);
        MainTabs.Items.Remove(ParameterTab);
        MainTabs.Items.Add(ParameterTab);
    }

    /// <summary>
    /// Starts the update check without awaiting it and applies the auto-start registration before
    /// initializing. A failed initialization opens the Settings tab; otherwise the Login tab opens,
    /// and the window logs in automatically only when auto-start is on and a password was
    /// remembered.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        _ = CheckUpdateOnStartupAsync(vm);
        var autoStart = await vm.LoadAutoStartLoginAsync();
        SetAutoStartRegistration(autoStart);
        if (!await vm.InitializeAsync())
        {
            MainTabs.SelectedItem = SettingsTab;
            return;
        }
        MainTabs.SelectedItem = LoginTab;
        var remember = await vm.LoadRememberedLoginAsync();
        if (remember is not null) LoginPassword.Password = remember;
        if (autoStart && remember is not null) await TryLoginAsync(true);
        else EmployeeInput.Focus();
    }

    /// <summary>
    /// If the update check fails, the button text is reset to the default label.
    /// </summary>
    private static async Task CheckUpdateOnStartupAsync(MainViewModel vm)
    {
        try { await vm.CheckUpdateAsync(); }
        catch { vm.UpdateButtonText = "检查更新"; }
    }

    /// <summary>
    /// Enter validates the employee number. A blank or unknown number shows a warning, clears the
    /// number and name, and keeps focus on the employee box; a valid one moves focus to the
    /// password.
    /// </summary>
    private async void EmployeeInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        if (DataContext is not MainViewModel vm) return;
        if (string.IsNullOrWhiteSpace(vm.EmployeeNumber) || !await vm.ValidateEmployeeExistsAsync())
        {
            System.Windows.MessageBox.Show("没有这个工号，请重新输入。", "工号不存在",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            vm.EmployeeNumber = string.Empty;
            vm.EmployeeName = string.Empty;
            EmployeeInput.Clear();
            EmployeeInput.Focus();
            return;
        }
        LoginPassword.Focus();
    }

    private async void LoginPassword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await TryLoginAsync(false);
    }

    private async void Login_Click(object sender, RoutedEventArgs e) => await TryLoginAsync(false);
}
