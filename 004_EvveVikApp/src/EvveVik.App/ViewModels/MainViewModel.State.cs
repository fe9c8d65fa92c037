/*
 * Holds the connection, login, permission and import-screen state of the main view model, along
 * with the six services passed to its constructor. The constructor creates each bindable
 * collection once, and the get-only properties keep those same instances for the object's
 * lifetime. Database access goes through OpenCurrentConnectionAsync, which needs both stored
 * connection parameters and a logged-in state. The role and maintenance-override setters raise
 * notifications for the properties derived from them and then call RefreshPermissionProperties, so
 * the feature flags are re-read after either changes. Connection diagnostics are appended to a
 * per-user log file under a lock, and any failure while logging is swallowed.
 */
using System.IO;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvveVik.App.Collections;
using EvveVik.Application.DTOs;
using EvveVik.Application.Interfaces;
using EvveVik.Application.LegacySql;
using EvveVik.Domain.Enums;
using EvveVik.Infrastructure.Configuration;
using Microsoft.Win32;

namespace EvveVik.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private ISolnetixConnectionFactory _connectionFactory;
    private IImportFileReader _fileReader;
    private IBasicDataImportService _importService;
    private IEmployeeLoginService _loginService;
    private UserSettingsStore _settingsStore;
    private IUpdateService _updateService;
    /// <summary>
    /// These aliases expose the same service fields under second names and add no behaviour; each
    /// read returns the current backing field.
    /// </summary>
    private ISolnetixConnectionFactory SolnetixDiscoveryService => _connectionFactory;
    private IEmployeeLoginService SolnetixLookupService => _loginService;
    private IBasicDataImportService SolnetixImportService => _importService;
    private IImportFileReader ExcelImportReader => _fileReader;
    private UserSettingsStore LocalSettingsStore => _settingsStore;
    private int _ipScanRunning;
    /// <summary>
    /// The supplier list kept here is separate from the bound Suppliers collection, and
    /// HasValidSupplierOrOrderSelection validates against this list rather than the bound one.
    /// </summary>
    private readonly List<string> _allSuppliers = new();
    private readonly List<string> _allCategories = new();
    private readonly List<string> _allCounters = new();

    [ObservableProperty] private SolnetixConnectionInfo? selectedStore;
    [ObservableProperty] private string server = string.Empty;
    [ObservableProperty] private string database = "pos";
    [ObservableProperty] private string userName = "sa_";
    [ObservableProperty] private string statusMessage = "尚未连接";
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool isConnected;
    [ObservableProperty] private bool isLoggedIn;
    [ObservableProperty] private bool isLoginVisible = true;
    [ObservableProperty] private bool isConnectionSettingsVisible;
    [ObservableProperty] private string employeeNumber = string.Empty;
    [ObservableProperty] private string employeeName = string.Empty;
    [ObservableProperty] private bool rememberLogin;
    /// <summary>
    /// This is a plain field wrapped by AutoStartLogin instead of a generated observable property,
    /// so only this class can change it through the private setter.
    /// </summary>
    private bool autoStartLogin;
    [ObservableProperty] private string storeName = string.Empty;
    [ObservableProperty] private string supplierNumber = string.Empty;
    [ObservableProperty] private string categoryCode = string.Empty;
    [ObservableProperty] private string counterCode = string.Empty;
    [ObservableProperty] private string bulkBarcodeCode = string.Empty;
    [ObservableProperty] private bool importNewProductOrder;
    [ObservableProperty] private bool sameBarcodeSeries;
    [ObservableProperty] private bool multipleSuppliersPerProduct;
    [ObservableProperty] private bool processRetailPrice = true;
    [ObservableProperty] private bool processMemberPrice;
    [ObservableProperty] private bool truncatePrices;
    [ObservableProperty] private int updateProgress;
    [ObservableProperty] private string updateButtonText = "检查更新";
    [ObservableProperty] private UpdateManifest? availableUpdate;
    [ObservableProperty] private bool lastLoginWasCredentialError;
    [ObservableProperty] private ImportKind selectedImportKind;
    [ObservableProperty] private ImportPlan? currentPlan;
    /// <summary>
    /// This stays null until parameters are assigned, and both OpenCurrentConnectionAsync and
    /// GetBackupConnectionParameters throw while it is null.
    /// </summary>
    private ConnectionParameters? _connectionParameters;
    private bool _isProbingStores;
    [ObservableProperty] private bool showingImportedRows;
    [ObservableProperty] private bool canExecuteImport;
    [ObservableProperty] private bool currentFileImported;
    private bool canUndoLastImport;
    /// <summary>
    /// The keys are case-insensitive, so "UndoImport" and "undoimport" address the same entry.
    /// </summary>
    private readonly Dictionary<string, string> _globalPermissions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _employeePermissions = new(StringComparer.OrdinalIgnoreCase);
    private int currentEmployeeRole;
    private bool maintenanceFullAccess;
    private int importPricePermissionCode = 10;
    public int FloatingOpacity { get; private set; } = 85;
    public int AppIdleMinutes { get; private set; } = 5;
    public int ComputerIdleMinutes { get; private set; } = 5;
    public string DeepSeekApiKey { get; private set; } = string.Empty;

    public MainViewModel(
        ISolnetixConnectionFactory connectionFactory,
        IImportFileReader fileReader,
        IBasicDataImportService importService,
        IEmployeeLoginService loginService,
        UserSettingsStore settingsStore,
        IUpdateService updateService)
    {
        _connectionFactory = connectionFactory;
        _fileReader = fileReader;
        _importService = importService;
        _loginService = loginService;
        _settingsStore = settingsStore;
        _updateService = updateService;
        Stores = new();
        Suppliers = new();
        Categories = new();
        Counters = new();
        // Enum.GetValues returns one entry per member name, so two names sharing a numeric value
        // would otherwise appear twice in ImportKinds; Distinct keeps one of them.
        ImportKinds = Enum.GetValues<ImportKind>().Distinct().ToArray();
        PreviewRows = new();
        ImportedRows = new();
        SoftwareLaunchers = new();
        ExternalResults = new();
        DatabaseTables = new();
        PermissionCards = new();
    }

    /// <summary>
    /// The path is rebuilt on each access under the user's local application data folder, in an
    /// EvveVik subfolder.
    /// </summary>
    public static string ConnectionLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EvveVik",
        "连接诊断日志.txt");
    public Task<SqlConnection> OpenCurrentConnectionAsync(CancellationToken token = default)
    {
        // Stored parameters alone are not enough, because the call also refuses while IsLoggedIn
        // is false; the factory's task is returned without awaiting, so connection errors surface
        // to the caller.
        if (_connectionParameters is null || !IsLoggedIn)
            throw new InvalidOperationException("请先登录数据库。");
        return _connectionFactory.CreateConnectionAsync(_connectionParameters, token);
    }

    /// <summary>
    /// Unlike OpenCurrentConnectionAsync, this does not check IsLoggedIn and returns the parameters
    /// whenever they are set.
    /// </summary>
    internal ConnectionParameters GetBackupConnectionParameters()
        => _connectionParameters ?? throw new InvalidOperationException("当前数据库连接参数不可用，请重新登录后设置自动备份。");

    private static void WriteConnectionLog(string stage, string? server, string? database, string? user, Exception? exception = null, string? additional = null)
    {
        try
        {
            // Each entry starts with a millisecond timestamp and the stage, with null server,
            // database or user written as empty values, followed by the OS version and the
            // assembly version.
            var text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] 阶段={stage}\r\n" +
                       $"服务器={server ?? ""}\r\n数据库={database ?? ""}\r\n账号={user ?? ""}\r\n" +
                       $"系统={Environment.OSVersion}; 程序={typeof(MainViewModel).Assembly.GetName().Version}\r\n";
            if (!string.IsNullOrWhiteSpace(additional)) text += $"说明={additional}\r\n";
            // An OLE DB exception adds its error code and error count before the full exception
            // text, which includes the message and stack trace.
            if (exception is System.Data.OleDb.OleDbException oleDbException)
                text += $"OLEDB错误码={oleDbException.ErrorCode}; 错误数={oleDbException.Errors.Count}\r\n";
            if (exception is not null) text += $"完整异常={exception}\r\n";
            // An 80-dash line separates the entries in the shared file.
            text += new string('-', 80) + "\r\n";
            // The lock serializes appends from concurrent callers so that entries do not
            // interleave, and the directory is recreated before each write in case it was removed.
            lock (ConnectionLogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConnectionLogPath)!);
                File.AppendAllText(ConnectionLogPath, text, System.Text.Encoding.UTF8);
            }
        }
        catch
        {
            // A diagnostic log must never replace or hide the original connection/import failure.
        }
    }

    public RangeObservableCollection<SolnetixConnectionInfo> Stores { get; }
    public RangeObservableCollection<string> Suppliers { get; }
    public RangeObservableCollection<string> Categories { get; }
    public RangeObservableCollection<string> Counters { get; }
    public IReadOnlyList<ImportKind> ImportKinds { get; }
    public RangeObservableCollection<ImportRow> PreviewRows { get; }
    public RangeObservableCollection<ImportedDataRow> ImportedRows { get; }
    public RangeObservableCollection<SoftwareLauncher> SoftwareLaunchers { get; }
    public RangeObservableCollection<string> ExternalResults { get; }
    public RangeObservableCollection<string> DatabaseTables { get; }
    public RangeObservableCollection<PermissionCardPerson> PermissionCards { get; }

    /// <summary>
    /// Actual employee role in the current login session, kept separate from the
    /// temporary maintenance override.
    /// </summary>
    public int CurrentEmployeeRole
    {
        get => currentEmployeeRole;
        private set
        {
            // Assigning the same role again skips every notification and the permission refresh.
            if (currentEmployeeRole == value) return;
            currentEmployeeRole = value;
            OnPropertyChanged(nameof(CurrentEmployeeRole));
            // The role name and IsChiefManager are computed from the role, so their change events
            // must be raised by hand here or bound views would keep stale values.
            OnPropertyChanged(nameof(CurrentEmployeeRoleName));
            OnPropertyChanged(nameof(IsChiefManager));
            RefreshPermissionProperties();
        }
    }

    public string CurrentEmployeeRoleName
    {
        // The maintenance override takes precedence over the real role. For example, role 200 with
        // the override on shows the maintenance label. Role 100 maps to 总管, 200 to 副管, and
        // anything else, including the default 0, to 普通操作员.
        get => MaintenanceFullAccess ? "维护人员（临时全权限）" : CurrentEmployeeRole switch
        {
            100 => "总管",
            200 => "副管",
            _ => "普通操作员"
        };
        // The empty setter discards assigned values, so a two-way binding can write to it without
        // error while the displayed name stays computed.
        set { }
    }

    /// <summary>
    /// Only role 100 or the maintenance override counts as chief; role 200 does not.
    /// </summary>
    public bool IsChiefManager => CurrentEmployeeRole == 100 || MaintenanceFullAccess;

    /// <summary>
    /// Temporary full-control mode. It does not alter the logged-in employee's
    /// stored role.
    /// </summary>
    public bool MaintenanceFullAccess
    {
        get => maintenanceFullAccess;
        private set
        {
            if (maintenanceFullAccess == value) return;
            maintenanceFullAccess = value;
            OnPropertyChanged(nameof(MaintenanceFullAccess));
            OnPropertyChanged(nameof(IsChiefManager));
            OnPropertyChanged(nameof(CurrentEmployeeRoleName));
            RefreshPermissionProperties();
        }
    }

    public void SetMaintenanceFullAccess(bool enabled)
    {
        MaintenanceFullAccess = enabled;
    }

    public bool AutoStartLogin
    {
        get => autoStartLogin;
        private set
        {
            if (autoStartLogin == value) return;
            autoStartLogin = value;
            OnPropertyChanged(nameof(AutoStartLogin));
        }
    }

    /// <summary>
    /// Each flag calls IsFeatureAllowed with a fixed key on every read, and views see new values
    /// only when a change notification for that flag is raised.
    /// </summary>
    public bool CanImportNewProductOrder => IsFeatureAllowed("ImportNewProductOrder");
    public bool CanProcessPrices => IsFeatureAllowed("ProcessPrices");
    public bool CanManagePackaging => IsFeatureAllowed("ManagePackaging");
    public bool CanUndoImport => IsFeatureAllowed("UndoImport");
    public bool CanUseExternalTools => IsFeatureAllowed("ExternalTools");
    public bool CanUseReceiptManagement => IsFeatureAllowed("ReceiptManagement");
    public int ImportPricePermissionCode
    {
        get => importPricePermissionCode;
        set
        {
            if (importPricePermissionCode == value) return;
            importPricePermissionCode = value;
            OnPropertyChanged(nameof(ImportPricePermissionCode));
        }
    }

    /// <summary>
    /// The label switches between new-product order and supplier depending on
    /// ImportNewProductOrder.
    /// </summary>
    public string SupplierFieldTitle => ImportNewProductOrder ? "新品单（必选）" : "货商（必选）";

    public bool HasValidSupplierOrOrderSelection()
    {
        if (string.IsNullOrWhiteSpace(SupplierNumber)) return false;
        // Only the text before the first " - " is compared, trimmed and case-insensitive. For
        // example, "S01 - Foo" matches a stored "s01 - Bar". A value without the separator is
        // compared whole, and a blank SupplierNumber returns false before any lookup.
        var code = SupplierNumber.Split(" - ", StringSplitOptions.None)[0].Trim();
        return _allSuppliers.Any(x => string.Equals(
            x.Split(" - ", StringSplitOptions.None)[0].Trim(), code, StringComparison.OrdinalIgnoreCase));
    }

    public bool CanUndoLastImport
    {
        get => canUndoLastImport;
        private set
        {
            // The same equal-value guard applies here, so repeated assignments raise no change
            // event.
            if (canUndoLastImport == value) return;
            canUndoLastImport = value;
            OnPropertyChanged(nameof(CanUndoLastImport));
        }
    }
}
