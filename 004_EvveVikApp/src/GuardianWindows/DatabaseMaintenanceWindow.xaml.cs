/*
 * Provides a WPF maintenance window for the logged-in staff's SQL Server database. Its features
 * are file listing, log and data-file shrinking, integrity checks, index rebuilds, backup
 * schedules, BCP import/export, and settings for a separate backup-file guardian service. Most
 * database actions go through RunAsync, which disables the window, writes start, success and
 * failure entries to the maintenance log and shows any error. Guardian work shares several fields:
 * _guardianInstallInProgress blocks overlapping saves, _guardianStatusRefreshEpoch marks stale
 * status reads and progress messages, _guardianPauseOperationId tells late pause or resume results
 * apart, and _loadingGuardianControls mutes checkbox handlers while code sets the boxes. Loaded
 * must run first: it checks the local chief, sets _validated, loads data and starts the status
 * timer, while Closed bumps the counters and stops the timer.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvveVik.Application.DatabaseGuardian;
using EvveVik.Domain;
using EvveVik.App.ViewModels;
using TextBox = System.Windows.Controls.TextBox;
using PasswordBox = System.Windows.Controls.PasswordBox;
using DataGrid = System.Windows.Controls.DataGrid;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace EvveVik.App;
/// <summary>
/// Database maintenance.
/// </summary>
public partial class DatabaseMaintenanceWindow : Window
{
    /// <summary>这里的高风险入口名单只供本窗口精确匹配。</summary>
    private static readonly System.Collections.Generic.HashSet<string> HighRiskControlProgramNames =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "cmd.exe", "powershell.exe", "powershell_ise.exe", "pwsh.exe", "wt.exe",
            "cscript.exe", "wscript.exe", "mshta.exe", "sc.exe", "net.exe", "net1.exe",
            "wmic.exe", "schtasks.exe", "taskkill.exe", "reg.exe", "psexec.exe",
            "psexec64.exe", "mmc.exe"
        };

    /// <summary>
    /// Source of connection parameters, the current database name, the employee role and the
    /// maintenance access flag used by every service call and identity check here.
    /// </summary>
    private readonly ViewModels.MainViewModel _vm;
    /// <summary>
    /// Prompts for the local chief's current password and yields false on refusal. The constructor
    /// rejects null, so permanent disable and pause can always call it.
    /// </summary>
    private readonly Func<Task<bool>> _reauthenticateLocalChief;
    /// <summary>
    /// Used only by ReauthenticateGuardianPauseAsync, to ask whether the cached platform session is
    /// still valid before a pause.
    /// </summary>
    private readonly AfterSalesCustomerBindingService _platformSessionService = new();
    /// <summary>
    /// Set only after EnsureLocalChiefAsync succeeds in LoadedAsync. LoadFilesAsync, the selection
    /// handler and the pause handler do nothing, or throw, while it is false.
    /// </summary>
    private bool _validated;
    /// <summary>
    /// True while a guardian save or permanent disable is running. It makes new saves and disables
    /// return at once, silences the enable checkbox handlers and drops non-forced status refreshes.
    /// </summary>
    private bool _guardianInstallInProgress;
    /// <summary>
    /// Set in Closed and checked after awaits, so late continuations neither restart the timer nor
    /// re-enable a window that is already gone.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Starts true so checkbox events raised before LoadGuardianConfiguration finishes are ignored.
    /// Code sets it around every programmatic checkbox change so the Checked/Unchecked handlers do
    /// not save or pause.
    /// </summary>
    private bool _loadingGuardianControls = true;
    /// <summary>
    /// Generation counter for status updates. A refresh records the value before its await and
    /// drops its result if the value moved. For example, a refresh records 4, a save raises it to
    /// 5, and the refresh's result is discarded.
    /// </summary>
    private long _guardianStatusRefreshEpoch;
    /// <summary>
    /// Raised for every pause, resume and permanent-disable step. Async continuations compare their
    /// saved id with it so an older request cannot overwrite a newer toggle.
    /// </summary>
    private long _guardianPauseOperationId;
    /// <summary>
    /// Bound lists edited through the guardian UI. BuildGuardianConfiguration copies them into the
    /// configuration when no installed baseline is given.
    /// </summary>
    private readonly ObservableCollection<string> _guardianExplicitFiles = [];
    private readonly ObservableCollection<string> _guardianExcludedDirectories = [];
    private readonly ObservableCollection<DatabaseGuardianProgramWhitelistEntry>
        _guardianControlProgramWhitelist = [];
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread. It is started only after loading, and it is
    /// stopped while a guardian install or permanent disable runs.
    /// </summary>
    private readonly DispatcherTimer _guardianStatusTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    /// <summary>使用当前登录员工的数据库配置。</summary>
    public DatabaseMaintenanceWindow(ViewModels.MainViewModel vm, Func<Task<bool>> reauthenticateLocalChief)
    {
        // Named controls exist only after InitializeComponent, so every assignment below depends
        // on this call coming first.
        InitializeComponent();
        _vm = vm;
        _reauthenticateLocalChief = reauthenticateLocalChief
            ?? throw new ArgumentNullException(nameof(reauthenticateLocalChief));
        // Both directory boxes start empty so that LoadFilesAsync later fills them with the
        // service's recommended backup directory.
        BackupDirectoryText.Text = ScheduleDirectoryText.Text = string.Empty;
        // Server and user name are prefilled from the current connection; the password box is left
        // for the user to type.
        var p = vm.GetBackupConnectionParameters();
        BackupServerText.Text = p.Server; BackupUserText.Text = p.UserName ?? "";
        GuardianExplicitFilesList.ItemsSource = _guardianExplicitFiles;
        GuardianExcludedDirectoriesList.ItemsSource = _guardianExcludedDirectories;
        GuardianControlProgramWhitelistGrid.ItemsSource = _guardianControlProgramWhitelist;
        // Each tick re-reads guardian status; RefreshGuardianStatusAsync itself skips ticks that
        // arrive while an install runs or after closing.
        _guardianStatusTimer.Tick += async (_, _) => await RefreshGuardianStatusAsync();
        // A static event holds a reference to this window until it is unsubscribed, which the
        // Closed handler does.
        DatabaseGuardianPauseClient.PauseChanged += GuardianPauseChanged;
        // 预热缓存属于本窗口的显式使用期间，不能在构造时永久钉住平台会话。
        AfterSalesSessionCache.BeginUse();
        // Ordering matters here: the flag and counter bumps come first so any pending refresh,
        // progress callback or pause wait sees itself as stale before the timer and event are
        // released.
        Closed += (_, _) =>
        {
            _isClosing = true;
            _guardianStatusRefreshEpoch++;
            _guardianPauseOperationId++;
            _guardianStatusTimer.Stop();
            DatabaseGuardianPauseClient.PauseChanged -= GuardianPauseChanged;
            AfterSalesSessionCache.EndUse();
        };
        // Heavy async loading is deferred to Loaded rather than run in the constructor.
        Loaded += LoadedAsync;
    }

    /// <summary>
    /// An async void handler, so every failure is caught here: a failed chief check, load or health
    /// check shows the message and closes the window.
    /// </summary>
    private async void LoadedAsync(object sender, RoutedEventArgs e)
    {
        try
        {
            // Throws when the current login may not maintain the database, which leaves _validated
            // false and reaches the catch.
            await DatabaseMaintenanceService.EnsureLocalChiefAsync(_vm);
            // Set before LoadAllAsync because setting DatabaseBox.SelectedItem there fires the
            // selection handler, which needs _validated to load files and tables.
            _validated = true;
            await LoadAllAsync();
            LoadGuardianConfiguration();
            // A forced refresh, so the first status is shown even if other guardian state is still
            // settling.
            await RefreshGuardianStatusAsync(force: true);
            // The window may have closed during the awaits above; starting the timer then would
            // keep polling a dead window.
            if (!_isClosing)
                _guardianStatusTimer.Start();
            // The opening health check writes its summary into ResultText and pops a dialog only
            // when problems exist, with an error icon if any item is critical.
            var health = await DatabaseMaintenanceService.InspectServerHealthAsync(_vm);
            ResultText.Text = health.Summary;
            if (health.HasProblems)
                MessageBox.Show(health.Summary, "数据库服务器健康提醒",
                    MessageBoxButton.OK,
                    health.CriticalCount > 0 ? MessageBoxImage.Error : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "不能使用数据库维护", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            Close();
        }
    }

    /// <summary>
    /// Both database boxes share one list from the current connection. The selection prefers the
    /// view model's database (case-insensitive), falls back to the first entry, and is null for an
    /// empty list.
    /// </summary>
    private async Task LoadAllAsync()
    {
        DatabaseBox.ItemsSource = ScheduleDatabaseBox.ItemsSource = await DatabaseMaintenanceService.LoadDatabasesAsync(_vm);
        // Setting SelectedItem raises DatabaseBox_SelectionChanged, which also loads the file grid
        // and the BCP table list for the chosen database.
        DatabaseBox.SelectedItem = ScheduleDatabaseBox.SelectedItem = ((System.Collections.Generic.IEnumerable<string>)DatabaseBox.ItemsSource).FirstOrDefault(x => string.Equals(x, _vm.Database, System.StringComparison.OrdinalIgnoreCase)) ?? ((System.Collections.Generic.IEnumerable<string>)DatabaseBox.ItemsSource).FirstOrDefault();
        await LoadSchedulesAsync();
        if (DatabaseBox.SelectedItem is string db) BcpTablesList.ItemsSource = await DatabaseMaintenanceService.LoadUserTablesAsync(_vm, db);
        // The schedule directory becomes the default BCP directory; it may still be empty if no
        // file list has filled it yet.
        BcpDirectoryText.Text = ScheduleDirectoryText.Text;
    }

    /// <summary>
    /// Loads the file grid for the selected database. It does nothing before the chief check or
    /// without a selection.
    /// </summary>
    private async Task LoadFilesAsync()
    {
        if (!_validated || DatabaseBox.SelectedItem is not string db) return;
        var files = await DatabaseMaintenanceService.LoadFilesAsync(_vm, db);
        FilesGrid.ItemsSource = files;
        // The recommended directory is applied only while the backup box is blank, so a directory
        // the user chose is kept across database switches.
        if (string.IsNullOrWhiteSpace(BackupDirectoryText.Text))
            BackupDirectoryText.Text = ScheduleDirectoryText.Text = DatabaseMaintenanceService.GetRecommendedBackupDirectory(files);
    }

    /// <summary>
    /// Replaces the schedule list with the stored schedules for the current connection.
    /// </summary>
    private async Task LoadSchedulesAsync() => ScheduleList.ItemsSource = await DatabaseMaintenanceService.LoadSchedulesAsync(_vm);

    /// <summary>
    /// Connects to the instance named in the backup boxes with the typed credentials and replaces
    /// only the schedule database list. DatabaseBox stays on the view model's connection.
    /// </summary>
    private async void LoadInstanceDatabases_Click(object sender, RoutedEventArgs e)
        => await RunAsync("正在连接实例并读取数据库…", async () => ScheduleDatabaseBox.ItemsSource = await DatabaseMaintenanceService.LoadDatabasesAsync(BackupServerText.Text, BackupUserText.Text, BackupPasswordText.Password), "实例连接成功，请选择一个或多个数据库。");

    /// <summary>
    /// Runs on every selection change, including the one LoadAllAsync causes. Errors go to the
    /// status bar instead of a dialog.
    /// </summary>
    private async void DatabaseBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            await LoadFilesAsync();
            if (_validated && DatabaseBox.SelectedItem is string db)
            {
                var tables = await DatabaseMaintenanceService.LoadUserTablesAsync(_vm, db);
                // The selection may have changed during the await; the check keeps a slow load for
                // an older database from overwriting the newer table list.
                if (Equals(DatabaseBox.SelectedItem, db)) BcpTablesList.ItemsSource = tables;
            }
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }

    /// <summary>
    /// LoadAllAsync reselects the database, and then the file grid is reloaded explicitly.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        try { await LoadAllAsync(); await LoadFilesAsync(); StatusText.Text = "已刷新。"; }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// The chosen folder is written to both the manual backup box and the schedule box, keeping
    /// them in step.
    /// </summary>
    private void ChooseDirectory_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new FolderBrowserDialog { SelectedPath = BackupDirectoryText.Text };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            BackupDirectoryText.Text = ScheduleDirectoryText.Text = dialog.SelectedPath;
    }

    /// <summary>
    /// Needs a selected database, a selected row of file type 日志 and a whole-number target in MB.
    /// After confirmation, the service backs up to BackupDirectoryText first, then shrinks, and the
    /// file grid is reloaded to show the real size.
    /// </summary>
    private async void ShrinkLog_Click(object sender, RoutedEventArgs e)
    {
        if (DatabaseBox.SelectedItem is not string db || FilesGrid.SelectedItem is not DatabaseFileInfo file || file.FileType != "日志")
        { MessageBox.Show("请先选择一条日志文件。", "不能执行"); return; }
        if (!int.TryParse(ShrinkTargetText.Text, out var target)) { MessageBox.Show("目标大小必须是数字。", "不能执行"); return; }
        if (MessageBox.Show($"将先完整备份 {db}，再把日志 {file.LogicalName} 尝试收缩到 {target}MB。\n执行期间请停止业务操作，是否继续？", "确认日志收缩", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await RunAsync("正在备份并收缩日志…", async () =>
        {
            await DatabaseMaintenanceService.ShrinkLogAsync(_vm, db, file.LogicalName, target, BackupDirectoryText.Text);
            await LoadFilesAsync();
        }, "日志收缩完成。实际大小以文件列表刷新结果为准。");
    }

    /// <summary>
    /// Analysis only: it fills the data-shrink target with the plan's suggested size and shows the
    /// summary. The icon is a warning when shrinking is not recommended.
    /// </summary>
    private void AnalyzeDataFile_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (FilesGrid.SelectedItem is not DatabaseFileInfo file || file.FileType != "数据")
            {
                MessageBox.Show("请先在上方选择一条‘数据’文件（MDF/NDF）。", "请选择数据文件");
                return;
            }
            var plan = DatabaseMaintenanceService.AnalyzeDataFile(file);
            DataShrinkTargetText.Text = plan.TargetMb.ToString();
            ResultText.Text = plan.Summary;
            MessageBox.Show(plan.Summary, "数据文件安全分析", MessageBoxButton.OK, plan.Recommended ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// The analysis runs again here rather than relying on an earlier click, so stale grid data
    /// cannot be used for the decision.
    /// </summary>
    private async void OptimizeDataFile_Click(object sender, RoutedEventArgs e)
    {
        if (DatabaseBox.SelectedItem is not string db
            || FilesGrid.SelectedItem is not DatabaseFileInfo file || file.FileType != "数据")
        {
            MessageBox.Show("请先选择一条数据文件（MDF/NDF）。", "不能执行");
            return;
        }
        var plan = DatabaseMaintenanceService.AnalyzeDataFile(file);
        if (!plan.Recommended)
        {
            MessageBox.Show(plan.Summary, "不建议收缩", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The target may not go below the plan's safe value. For example, with plan.TargetMb 2048,
        // an entry of 1500 is rejected and the box is reset to 2048, while 3000 is accepted.
        if (!int.TryParse(DataShrinkTargetText.Text, out var target) || target < plan.TargetMb)
        {
            MessageBox.Show($"目标不能低于安全建议值 {plan.TargetMb:N0} MB。",
                "目标过小");
            DataShrinkTargetText.Text = plan.TargetMb.ToString();
            return;
        }
        if (MessageBox.Show("将执行：完整备份 → DBCC CHECKDB → 收缩所选数据文件 → 重建全部索引 → 再次完整性检查。\n\n"
            + plan.Summary
            + "\n\n期间必须停止收银和后台录入，是否继续？", "确认数据文件安全优化",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // ResultText is cleared so that the progress lines for this run build up from empty.
        ResultText.Clear();
        // A Progress created on the UI thread posts its callbacks back to that thread, so the
        // service can report steps from anywhere while these lines touch the controls.
        var progress = new Progress<string>(x =>
        {
            StatusText.Text = x;
            ResultText.AppendText(x + Environment.NewLine);
        });
        await RunAsync("正在安全优化数据文件…", async () =>
        {
            // The service's final text replaces the progress lines collected above.
            ResultText.Text = await DatabaseMaintenanceService.OptimizeDataFileAsync(
                _vm, db, file, target, BackupDirectoryText.Text, progress);
            await LoadFilesAsync();
        }, "数据文件安全优化完成。");
    }

    /// <summary>
    /// Reads the Tag of the selected ComboBoxItem. It falls back to "Local" when nothing is
    /// selected or the Tag converts to null.
    /// </summary>
    private string TargetType => TargetTypeBox.SelectedItem is ComboBoxItem item ? Convert.ToString(item.Tag) ?? "Local" : "Local";
    /// <summary>
    /// Any tag starting with "S3" takes the cloud field routing below; every other tag does not.
    /// </summary>
    private bool IsDomesticCloud => TargetType.StartsWith("S3", StringComparison.Ordinal);

    /// <summary>
    /// Checks that at least one database is selected, a time within 0 to under 24 hours, retention
    /// of 1 to 3650 days, and a server and user name.
    /// </summary>
    private async void AddSchedule_Click(object sender, RoutedEventArgs e)
    {
        var databases = ScheduleDatabaseBox.SelectedItems.Cast<string>().ToList();
        if (databases.Count == 0 || !TimeSpan.TryParse(ScheduleTimeText.Text, out var time)
            || time >= TimeSpan.FromDays(1) || !int.TryParse(RetentionDaysText.Text, out var days)
            || days is < 1 or > 3650 || string.IsNullOrWhiteSpace(BackupServerText.Text)
            || string.IsNullOrWhiteSpace(BackupUserText.Text))
        { MessageBox.Show("请连接实例、选择至少一个数据库，并输入正确时间和保留天数。", "不能添加"); return; }
        await RunAsync("正在保存多个数据库备份计划…",
            async () =>
            {
                // The single remote path and credential boxes go to either the SMB or the cloud
                // parameters depending on TargetType; the other set gets empty strings. Schedules
                // are saved one database at a time, so a failure midway keeps the ones already
                // added.
                foreach (var database in databases)
                    await DatabaseMaintenanceService.AddScheduleAsync(_vm, database, time,
                        ScheduleDirectoryText.Text, TargetType, TargetType == "SMB" ? RemotePathText.Text : "",
                        IsDomesticCloud ? RemotePathText.Text : "", BucketText.Text,
                        IsDomesticCloud ? RemoteUserText.Text : "", IsDomesticCloud ? RemotePasswordText.Password : "",
                        TargetType == "SMB" ? RemoteUserText.Text : "", TargetType == "SMB" ? RemotePasswordText.Password : "", days,
                        SecondaryDirectoryText.Text, DeleteSecondaryAfterCopyCheck.IsChecked == true,
                        BackupServerText.Text, BackupUserText.Text, BackupPasswordText.Password);
                await LoadSchedulesAsync();
            }, $"已为 {databases.Count} 个数据库添加备份计划。");
    }

    
    /// <summary>
    /// SelectionChanged can fire before the window has loaded, when these labels are not yet meant
    /// to be updated, so early calls are ignored.
    /// </summary>
    private void TargetTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        BucketText.IsEnabled = IsDomesticCloud;
        BucketLabel.IsEnabled = IsDomesticCloud;
        var cloud = IsDomesticCloud;
        // The same two boxes serve as cloud keys or NAS credentials, so only the labels change and
        // the routing is done at use time.
        RemoteUserLabel.Text = cloud ? "Access Key（云控制台创建）" : "NAS登录账号";
        RemotePasswordLabel.Text = cloud ? "Secret Key（云控制台创建）" : "NAS登录密码";
        RemotePathLabel.Text = TargetType == "SMB" ? "共享路径（例如：\\\\192.168.1.20\\backup）" : TargetType == "S3Tencent" ? "腾讯云Endpoint（如：https://cos.ap-guangzhou.myqcloud.com）" : TargetType == "S3Huawei" ? "华为云Endpoint（如：https://obs.cn-south-1.myhuaweicloud.com）" : "阿里云Endpoint（如：https://oss-cn-shenzhen.aliyuncs.com）";
    }

    /// <summary>
    /// Local targets need no test. Other types use the same SMB-versus-cloud field routing as
    /// AddSchedule_Click.
    /// </summary>
    private async void TestRemote_Click(object sender, RoutedEventArgs e)
    {
        if (TargetType == "Local") { StatusText.Text = "当前只保存到本机，不需要测试远程连接。"; return; }
        await RunAsync("正在测试远程存储…", () => DatabaseMaintenanceService.TestRemoteAsync(TargetType, TargetType == "SMB" ? RemotePathText.Text : "", IsDomesticCloud ? RemotePathText.Text : "", BucketText.Text, IsDomesticCloud ? RemoteUserText.Text : "", IsDomesticCloud ? RemotePasswordText.Password : "", TargetType == "SMB" ? RemoteUserText.Text : "", TargetType == "SMB" ? RemotePasswordText.Password : ""), "远程存储连接正常。");
    }

    /// <summary>
    /// Not wrapped in RunAsync, so it writes its own success or failure log entry.
    /// </summary>
    private async void InstallBackgroundBackup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // 安装是同步的系统操作，错误仍进入维护日志。
            DatabaseMaintenanceService.InstallSystemBackupTask(_vm);
            StatusText.Text = "已安装系统级自动备份任务；电脑无人登录时也会启动备份代理。";
            await DatabaseMaintenanceService.WriteLogAsync(_vm, "维护操作", "安装无人登录自动备份", "成功", "已创建SYSTEM系统计划任务。");
        }
        catch (Exception ex)
        {
            // A failure while writing the failure log is swallowed so the original exception is
            // the one shown.
            try { await DatabaseMaintenanceService.WriteLogAsync(_vm, "维护操作", "安装无人登录自动备份", "失败", ex.Message); } catch { }
            ShowError(ex);
        }
    }

    /// <summary>
    /// Deletes the selected schedule by Id and reloads the list; nothing happens without a
    /// selection.
    /// </summary>
    private async void DeleteSchedule_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleList.SelectedItem is not DatabaseBackupSchedule item) return;
        await RunAsync("正在删除…", async () => { await DatabaseMaintenanceService.DeleteScheduleAsync(_vm, item.Id); await LoadSchedulesAsync(); }, "已删除。");
    }

    /// <summary>
    /// Builds a one-off schedule with Id 0 and time zero for each selected database. The password
    /// fields in the record stay empty, and the passwords are passed separately.
    /// </summary>
    private async void BackupNow_Click(object sender, RoutedEventArgs e)
    {
        var databases = ScheduleDatabaseBox.SelectedItems.Cast<string>().ToList();
        if (databases.Count == 0 || !int.TryParse(RetentionDaysText.Text, out var days) || days is < 1 or > 3650) { MessageBox.Show("请选择一个或多个数据库，并输入正确的保留天数。", "不能备份"); return; }
        await RunAsync("正在备份所选数据库…", async () => {
            var completed = 0;
            foreach (var db in databases)
            {
                // Databases are backed up in turn, and the first exception ends the loop inside
                // RunAsync, so later databases are skipped.
                await DatabaseMaintenanceService.RunManualScheduleAsync(new DatabaseBackupSchedule(0, db, TimeSpan.Zero, ScheduleDirectoryText.Text, true, TargetType, TargetType == "SMB" ? RemotePathText.Text : "", IsDomesticCloud ? RemotePathText.Text : "", BucketText.Text, IsDomesticCloud ? RemoteUserText.Text : "", "", TargetType == "SMB" ? RemoteUserText.Text : "", "", days, SecondaryDirectoryText.Text, DeleteSecondaryAfterCopyCheck.IsChecked == true, BackupServerText.Text, BackupUserText.Text, ""), BackupPasswordText.Password, RemotePasswordText.Password);
                // Progress text after each database. For example, with three selected, the status
                // reads 已完成 2/3 after the second one.
                completed++; StatusText.Text = $"已完成 {completed}/{databases.Count}：{db}";
            }
        }, $"所选 {databases.Count} 个数据库全部备份完成。");
    }

    /// <summary>
    /// The integrity check result text replaces ResultText.
    /// </summary>
    private async void CheckDatabase_Click(object sender, RoutedEventArgs e)
    {
        if (DatabaseBox.SelectedItem is not string db) return;
        await RunAsync("正在执行完整性检查…", async () => ResultText.Text = await DatabaseMaintenanceService.CheckDatabaseAsync(_vm, db), "检查完成。");
    }

    /// <summary>
    /// Runs the same health check as on load on demand, writing only the summary and skipping the
    /// dialog.
    /// </summary>
    private async void InspectServerHealth_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("正在巡检数据库服务器…", async () =>
        {
            var report = await DatabaseMaintenanceService.InspectServerHealthAsync(_vm);
            ResultText.Text = report.Summary;
        }, "服务器健康巡检完成，结果已写入维护日志。");
    }

    private async void RebuildIndexes_Click(object sender, RoutedEventArgs e)
    {
        if (DatabaseBox.SelectedItem is not string db) return;
        // Asks for confirmation first because the rebuild can block tables.
        if (MessageBox.Show("重建索引期间表可能暂时无法使用，请先停止收银和后台录入。是否继续？", "确认重建索引", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Each table name the service reports is shown in the status bar and appended to
        // ResultText.
        var progress = new Progress<string>(table => { StatusText.Text = "正在重建：" + table; ResultText.AppendText(table + Environment.NewLine); });
        await RunAsync("开始重建索引…", () => DatabaseMaintenanceService.RebuildIndexesAsync(_vm, db, progress), "全部用户表索引重建完成。");
    }

    /// <summary>
    /// Copies the stored guardian configuration into the controls under _loadingGuardianControls,
    /// so the checkbox handlers do not save or pause while boxes are set.
    /// </summary>
    private void LoadGuardianConfiguration()
    {
        _loadingGuardianControls = true;
        try
        {
            var configuration = DatabaseGuardianManager.LoadConfiguration();
            GuardianEnabledCheck.IsChecked = configuration?.Enabled == true;
            // The != false test treats a missing configuration as "include subdirectories".
            GuardianIncludeSubdirectoriesCheck.IsChecked = configuration?.IncludeSubdirectories != false;
            // With no stored watch directory, the schedule directory is used, or the backup
            // directory when the schedule box is blank.
            GuardianDirectoryText.Text = configuration?.WatchDirectories.FirstOrDefault()
                ?? (string.IsNullOrWhiteSpace(ScheduleDirectoryText.Text) ? BackupDirectoryText.Text
                    : ScheduleDirectoryText.Text);
            _guardianExplicitFiles.Clear();
            foreach (var file in configuration?.ExplicitFiles ?? [])
                _guardianExplicitFiles.Add(file);
            _guardianExcludedDirectories.Clear();
            foreach (var directory in configuration?.ExcludedDirectories ?? [])
                _guardianExcludedDirectories.Add(directory);
            _guardianControlProgramWhitelist.Clear();
            // Whitelist entries are copied into new objects, so grid edits are separate from the
            // loaded configuration.
            foreach (var program in configuration?.ControlProgramWhitelist ?? [])
                _guardianControlProgramWhitelist.Add(new DatabaseGuardianProgramWhitelistEntry
                {
                    ExecutablePath = program.ExecutablePath,
                    ExecutableSha256 = program.ExecutableSha256
                });
            // The pause box reflects the client's own paused flag, but it can be used only when
            // the stored configuration is enabled.
            GuardianPauseCheck.IsChecked = DatabaseGuardianPauseClient.IsPaused;
            GuardianPauseCheck.IsEnabled = configuration?.Enabled == true;
            GuardianPermanentDisableButton.IsEnabled = configuration?.Enabled == true;
        }
        finally
        {
            _loadingGuardianControls = false;
        }
    }

    /// <summary>
    /// Picks a new watch directory and then drops fixed files and exclusions that are no longer
    /// inside it.
    /// </summary>
    private void ChooseGuardianDirectory_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            SelectedPath = GuardianDirectoryText.Text,
            Description = "选择需要自动保护 .bak/.trn 的备份目录"
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        GuardianDirectoryText.Text = dialog.SelectedPath;
        // 换目录只保留仍位于新目录内的固定文件和排除项。
        foreach (var file in _guardianExplicitFiles
            .Where(file => !BackupFileGuardianEngine.IsPathInsideDirectory(
                file, dialog.SelectedPath))
            .ToArray())
            _guardianExplicitFiles.Remove(file);
        foreach (var directory in _guardianExcludedDirectories
            .Where(path => !BackupFileGuardianEngine.IsPathInsideDirectory(
                path, dialog.SelectedPath))
            .ToArray())
            _guardianExcludedDirectories.Remove(directory);
    }

    /// <summary>
    /// Adds fixed-protection files. Each file must be a supported backup file inside the watch
    /// directory and must not lie under an exclusion.
    /// </summary>
    private void AddGuardianFiles_Click(object sender, RoutedEventArgs e)
    {
        var directory = GuardianDirectoryText.Text.Trim();
        if (!Directory.Exists(directory))
        {
            MessageBox.Show("请先选择存在的备份目录。", "不能添加");
            return;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择需要固定保护的数据库备份文件",
            Filter = "SQL Server备份 (*.bak;*.trn)|*.bak;*.trn",
            Multiselect = true,
            InitialDirectory = directory
        };
        if (dialog.ShowDialog(this) != true) return;
        // Each rejected file gets its own message and the loop continues, so valid files picked at
        // the same time are still added.
        foreach (var file in dialog.FileNames)
        {
            if (!BackupFileGuardianEngine.IsSupportedBackupFile(file)
                || !BackupFileGuardianEngine.IsPathInsideDirectory(file, directory))
            {
                MessageBox.Show("只能添加所选备份目录内的 .bak/.trn 文件：\n" + file,
                    "文件不在守护范围", MessageBoxButton.OK, MessageBoxImage.Warning);
                continue;
            }
            // Full paths are stored so that the case-insensitive duplicate test compares like with
            // like.
            var fullFile = Path.GetFullPath(file);
            if (BackupFileGuardianEngine.IsPathExcluded(
                fullFile, _guardianExcludedDirectories))
            {
                MessageBox.Show("该文件位于排除目录中，不能再固定保护：\n" + fullFile,
                    "文件已被排除", MessageBoxButton.OK, MessageBoxImage.Warning);
                continue;
            }
            if (!_guardianExplicitFiles.Contains(fullFile, StringComparer.OrdinalIgnoreCase))
                _guardianExplicitFiles.Add(fullFile);
        }
    }

    private void RemoveGuardianFiles_Click(object sender, RoutedEventArgs e)
    {
        foreach (var file in GuardianExplicitFilesList.SelectedItems.Cast<string>().ToArray())
            _guardianExplicitFiles.Remove(file);
    }

    /// <summary>
    /// Adds an exclusion. It must lie inside the watch directory, and it is refused when it equals
    /// or falls inside an existing exclusion.
    /// </summary>
    private void AddGuardianExcludedDirectory_Click(object sender, RoutedEventArgs e)
    {
        var watchDirectory = GuardianDirectoryText.Text.Trim();
        if (!Directory.Exists(watchDirectory))
        {
            MessageBox.Show("请先选择存在的守护目录。", "不能添加排除目录");
            return;
        }
        using var dialog = new FolderBrowserDialog
        {
            SelectedPath = watchDirectory,
            Description = "选择守护目录内不需要占用的下级目录（包含其全部子目录）"
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        var selected = Path.GetFullPath(dialog.SelectedPath);
        if (!BackupFileGuardianEngine.IsPathInsideDirectory(selected, watchDirectory))
        {
            MessageBox.Show("排除目录必须是守护目录的下级目录，不能选择守护根目录或范围外目录。",
                "目录不在范围内", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (_guardianExcludedDirectories.Any(existing =>
            string.Equals(existing, selected, StringComparison.OrdinalIgnoreCase)
            || BackupFileGuardianEngine.IsPathInsideDirectory(selected, existing)))
        {
            MessageBox.Show("该目录已经被现有排除项覆盖。", "无需重复添加");
            return;
        }
        // Finds fixed files that the new exclusion would cover; the user must confirm before they
        // are dropped.
        var newlyExcluded = _guardianExplicitFiles
            .Where(file => BackupFileGuardianEngine.IsPathExcluded(
                file, [selected])).ToArray();
        if (newlyExcluded.Length > 0
            && MessageBox.Show(
                $"该目录内有 {newlyExcluded.Length} 个固定保护文件。继续后会从固定保护列表移除，"
                + "是否继续？", "排除目录与固定保护冲突",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        foreach (var file in newlyExcluded) _guardianExplicitFiles.Remove(file);
        // Existing exclusions nested in the new one are replaced by it. For example, adding
        // D:\bak\a removes a stored D:\bak\a\x.
        foreach (var existing in _guardianExcludedDirectories.Where(
            existing => BackupFileGuardianEngine.IsPathInsideDirectory(existing, selected))
            .ToArray()) _guardianExcludedDirectories.Remove(existing);
        _guardianExcludedDirectories.Add(selected);
    }

    private void RemoveGuardianExcludedDirectory_Click(object sender, RoutedEventArgs e)
    {
        foreach (var directory in GuardianExcludedDirectoriesList.SelectedItems.Cast<string>().ToArray())
            _guardianExcludedDirectories.Remove(directory);
    }

    /// <summary>
    /// Whitelists executables that the guardian would otherwise stop while locked, each tied to its
    /// full path and SHA-256.
    /// </summary>
    private void AddGuardianControlProgram_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择守护锁定时仍允许运行的程序",
            Filter = "Windows 程序 (*.exe)|*.exe",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var fileName in dialog.FileNames)
        {
            try
            {
                var fullPath = Path.GetFullPath(fileName);
                var executableName = Path.GetFileName(fullPath);
                // Names the policy does not control are skipped with a note, since whitelisting
                // them would change nothing.
                if (!DatabaseGuardianControlProcessPolicy.IsControlledExecutableName(
                    executableName))
                {
                    MessageBox.Show(executableName + " 本来不在守护控制清单中，无需加入白名单。", "无需添加",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    continue;
                }
                // Names in HighRiskControlProgramNames get a stronger warning but can still be
                // added after confirmation.
                var risk = HighRiskControlProgramNames.Contains(executableName)
                    ? executableName + " 属于通用命令或系统控制入口。加入白名单后，它可以执行停止服务、"
                      + "修改任务或数据库管理命令，会明显降低防误停强度。"
                    : "加入后，守护锁定期间将不再结束这个精确路径和 SHA-256 对应的 "
                      + executableName + "。这会缩小当前入口拦截范围。";
                if (MessageBox.Show(risk + "\n\n仍要精确放行这个 EXE 吗？", "确认程序白名单",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    continue;
                // Links and reparse files are refused, so the hash is taken of the file at this
                // path itself.
                if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("程序白名单不能选择链接或重解析文件。");
                // FileShare.Read stops other handles from opening the file for writing while it is
                // hashed.
                using var stream = new FileStream(
                    fullPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                    128 * 1024, FileOptions.SequentialScan);
                // Convert.ToHexString produces uppercase hex of the 32-byte digest.
                var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
                // Any entry with the same path is replaced, so each path appears once with its
                // latest hash.
                foreach (var duplicate in _guardianControlProgramWhitelist.Where(
                    item => string.Equals(item.ExecutablePath, fullPath,
                        StringComparison.OrdinalIgnoreCase)).ToArray())
                    _guardianControlProgramWhitelist.Remove(duplicate);
                _guardianControlProgramWhitelist.Add(new DatabaseGuardianProgramWhitelistEntry
                {
                    ExecutablePath = fullPath,
                    ExecutableSha256 = hash
                });
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException
                or UnauthorizedAccessException or ArgumentException
                or NotSupportedException)
            {
                MessageBox.Show("无法加入程序白名单：\n" + fileName + "\n\n" + ex.Message, "不能添加",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Removes the selected rows from the whitelist.
    /// </summary>
    private void RemoveGuardianControlProgram_Click(object sender, RoutedEventArgs e)
    {
        foreach (var program in GuardianControlProgramWhitelistGrid.SelectedItems
            .Cast<DatabaseGuardianProgramWhitelistEntry>().ToArray())
            _guardianControlProgramWhitelist.Remove(program);
    }

    /// <summary>
    /// Ticking the box saves at once, with a confirmation. If the user declines or the save fails,
    /// the box is unticked quietly.
    /// </summary>
    private async void GuardianEnabledCheck_Checked(object sender, RoutedEventArgs e)
    {
        if (_loadingGuardianControls || _guardianInstallInProgress) return;
        if (!await SaveGuardianConfigurationAsync())
        {
            // 保存未开始或未完成时绝不悄然长期保留“启用”的展示状态。
            _loadingGuardianControls = true;
            GuardianEnabledCheck.IsChecked = false;
            _loadingGuardianControls = false;
        }
    }

    /// <summary>
    /// Unticking never saves. If the stored configuration is enabled, the tick is restored and the
    /// two ways to turn it off are explained.
    /// </summary>
    private void GuardianEnabledCheck_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_loadingGuardianControls || _guardianInstallInProgress) return;

        // 只在明确持久化记录仍处于启用状态时拦截。
        if (DatabaseGuardianManager.LoadConfiguration()?.Enabled != true) return;

        _loadingGuardianControls = true;
        GuardianEnabledCheck.IsChecked = true;
        _loadingGuardianControls = false;
        MessageBox.Show("取消勾选不会直接永久关闭。短时间维护请使用“临时关闭守护”；"
            + "确定以后都不需要时，请使用右侧红色的“永久关闭守护…”并完成重新认证和二次确认。",
            "请选择关闭方式", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    /// <summary>
    /// The explicit save/repair button follows the same path as ticking the box.
    /// </summary>
    private async void InstallGuardian_Click(object sender, RoutedEventArgs e)
        => await SaveGuardianConfigurationAsync();

    /// <summary>
    /// Returns true only after InstallOrUpdateAsync completes and a forced refresh has run. A false
    /// result covers a save already running, a missing directory, a declined prompt or a failure.
    /// </summary>
    private async Task<bool> SaveGuardianConfigurationAsync(bool confirmInstallation = true)
    {
        if (_guardianInstallInProgress) return false;
        var directory = GuardianDirectoryText.Text.Trim();
        // A directory is needed only when enabling; saving a disabled configuration may have an
        // empty directory.
        if (GuardianEnabledCheck.IsChecked == true && !Directory.Exists(directory))
        {
            MessageBox.Show("启用守护前，请选择存在的数据库备份目录。",
                "不能安装守护", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        if (confirmInstallation && MessageBox.Show(
            "将申请 Windows 管理员权限，保存设置并安装或更新独立数据库守护服务。\n\n"
            + "排除目录及其子目录不会占用；程序白名单只在完整路径和 SHA-256 同时匹配时放行，"
            + "并会在守护启用期间锁定该 EXE 防止替换。即使退出工具箱，守护服务也会继续运行。"
            + "是否继续？", "保存数据库守护", MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes) return false;

        long refreshEpoch;
        // The flag, the timer stop and the epoch bump come before any await, so timer ticks and
        // refreshes already in flight cannot overwrite the install messages.
        _guardianInstallInProgress = true;
        _guardianStatusTimer.Stop();
        refreshEpoch = ++_guardianStatusRefreshEpoch;

        // 无论旧状态如何，保存新配置前都先撤销临时关闭。
        DatabaseGuardianPauseClient.ResumeProtection();
        // The pause box is cleared under the loading flag, so its Unchecked handler does not send
        // a second resume.
        _loadingGuardianControls = true;
        GuardianPauseCheck.IsChecked = false;
        _loadingGuardianControls = false;

        // The whole window stays disabled during the elevated install so no other action runs
        // alongside it.
        IsEnabled = false;
        GuardianStatusText.Text = "正在核对当前工具箱的正式发布授权…";
        try
        {
            var configuration = BuildGuardianConfiguration(GuardianEnabledCheck.IsChecked == true);
            // Progress messages are shown only while this save's epoch is still current.
            var progress = CreateGuardianStatusProgress(refreshEpoch);
            GuardianStatusText.Text = await DatabaseGuardianManager.InstallOrUpdateAsync(
                configuration, progress);
            // Waits 1.5 seconds before the forced status read that follows the install.
            await Task.Delay(1500);
            await RefreshGuardianStatusAsync(force: true);
            return true;
        }
        catch (Exception ex)
        {
            // On failure the real service state is re-read, because the install may have partly
            // taken effect; a failed refresh gets its own message.
            GuardianStatusText.Text = "守护设置未确认保存成功，正在刷新真实状态…";
            try { await RefreshGuardianStatusAsync(force: true); }
            catch { GuardianStatusText.Text = "守护设置是否生效暂未确认，且暂时无法刷新服务状态。"; }
            ShowError(ex);
            return false;
        }
        finally
        {
            // 使本轮保存的进度消息和心跳等待失效，避免残留进度覆盖最终状态。
            _guardianStatusRefreshEpoch++;
            if (!_isClosing)
                IsEnabled = true;
            _guardianInstallInProgress = false;
            if (!_isClosing)
                _guardianStatusTimer.Start();
        }
    }

    /// <summary>
    /// With a baseline, the scope fields, whitelist, subdirectory flag and timing values come from
    /// it, and only Enabled comes from the argument. Without one, the UI lists are used, with
    /// defaults of 15 stable seconds, a 5-second scan and 2 copies per type.
    /// </summary>
    private DatabaseGuardianConfiguration BuildGuardianConfiguration(
        bool enabled, DatabaseGuardianConfiguration? baseline = null)
    {
        // 传入基线时沿用已安装配置的全部字段，不用界面内容替换保护范围。
        var directory = baseline?.WatchDirectories.FirstOrDefault() ?? GuardianDirectoryText.Text.Trim();
        // An empty directory yields an empty WatchDirectories array instead of an array with a
        // blank entry.
        return new DatabaseGuardianConfiguration
        {
            Enabled = enabled,
            WatchDirectories = baseline?.WatchDirectories.ToArray()
                ?? (string.IsNullOrWhiteSpace(directory) ? [] : [directory]),
            ExplicitFiles = baseline?.ExplicitFiles.ToArray() ?? _guardianExplicitFiles.ToArray(),
            ExcludedDirectories = baseline?.ExcludedDirectories.ToArray()
                ?? _guardianExcludedDirectories.ToArray(),
            ControlProgramWhitelist = baseline?.ControlProgramWhitelist.Select(program =>
                new DatabaseGuardianProgramWhitelistEntry
                {
                    ExecutablePath = program.ExecutablePath,
                    ExecutableSha256 = program.ExecutableSha256
                }).ToArray()
                ?? _guardianControlProgramWhitelist.Select(program =>
                    new DatabaseGuardianProgramWhitelistEntry
                    {
                        ExecutablePath = program.ExecutablePath,
                        ExecutableSha256 = program.ExecutableSha256
                    }).ToArray(),
            IncludeSubdirectories = baseline?.IncludeSubdirectories
                ?? GuardianIncludeSubdirectoriesCheck.IsChecked == true,
            StableSeconds = baseline?.StableSeconds ?? 15,
            ScanIntervalSeconds = baseline?.ScanIntervalSeconds ?? 5,
            AutomaticCopiesPerType = baseline?.AutomaticCopiesPerType ?? 2
        };
    }

    /// <summary>
    /// The button defers to the async method, which handles its own exceptions.
    /// </summary>
    private async void PermanentlyDisableGuardian_Click(object sender, RoutedEventArgs e)
        => await PermanentlyDisableGuardianAsync();

    /// <summary>
    /// 结束守护，而不是短时间维护暂停。
    /// </summary>
    private async Task PermanentlyDisableGuardianAsync()
    {
        // Refused while another guardian operation runs, and it stops with a note when the stored
        // configuration is not enabled.
        if (_guardianInstallInProgress) return;
        var installed = DatabaseGuardianManager.LoadConfiguration();
        if (installed?.Enabled != true)
        {
            MessageBox.Show("数据库守护当前已经是永久关闭状态。以后需要时，"
                + "重新勾选“启用备份文件守护”即可恢复。", "守护已关闭",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(
            "永久关闭后，退出工具箱、锁屏、远程断开和重启电脑都不会自动恢复；"
            + "备份文件不再被占用，服务/MSSQL/命令管理入口也会恢复可用。\n\n"
            + "后台主守护与恢复服务只会安全待命，方便以后重新启用，不会继续保护或拦截。"
            + "是否进入永久关闭流程？", "确认进入永久关闭流程",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // Same start order as a save: the flag, the timer stop and the epoch bump come first. The
        // operation id is raised so any pause wait already running drops out.
        _guardianInstallInProgress = true;
        _guardianStatusTimer.Stop();
        var statusEpoch = ++_guardianStatusRefreshEpoch;
        var progress = CreateGuardianStatusProgress(statusEpoch);
        var operationId = ++_guardianPauseOperationId;
        var completed = false;
        try
        {
            // Any existing pause is dropped first; this flow opens its own pause later.
            DatabaseGuardianPauseClient.ResumeProtection();
            _loadingGuardianControls = true;
            GuardianPauseCheck.IsChecked = false;
            _loadingGuardianControls = false;

            IsEnabled = false;
            GuardianStatusText.Text = "正在核对守护服务版本和健康状态…";
            // Waits 0.8 seconds before reading status for the protocol and version check.
            await Task.Delay(800);
            DatabaseGuardianStatus first = await DatabaseGuardianManager.ReadStatusAsync();
            // A service without a fresh protocol heartbeat for this configuration token, or with a
            // different build, is first upgraded while kept enabled.
            if (!IsGuardianMaintenanceProtocolReady(first, installed.InstanceToken)
                || !IsCurrentGuardianVersion(first.Version))
            {
                // Lists up to three missing watch directories or fixed files. If any are missing
                // the flow stops, because reinstalling from the baseline would use a scope that no
                // longer exists.
                var degraded = installed.WatchDirectories
                    .Where(path => !Directory.Exists(path))
                    .Concat(installed.ExplicitFiles.Where(path => !File.Exists(path)))
                    .Take(3).ToArray();
                if (degraded.Length > 0)
                    throw new InvalidOperationException(
                        "当前仍是旧版或未完成安全锁定的守护服务，必须先保持启用完成一次"
                        + "安全升级。为避免在认证前替换保护范围，请先临时接回原备份"
                        + "磁盘/目录和固定保护文件，再重试永久关闭。\n当前不可用："
                        + string.Join("；", degraded));

                // 先以启用状态完成升级，再重新确认健康状态。
                var phaseOneStartedAt = DateTimeOffset.UtcNow;
                GuardianStatusText.Text = "正在先以启用状态安全升级守护服务，请确认管理员授权…";
                // Upgrades with the installed configuration as baseline, so the protection scope
                // cannot be changed from the UI before authentication.
                string phaseOnePersistence = await DatabaseGuardianManager.InstallOrUpdateAsync(
                    BuildGuardianConfiguration(true, installed), progress);
                GuardianStatusText.Text = phaseOnePersistence;
                // The configuration is reloaded because the upgrade may issue a new InstanceToken,
                // and the heartbeat wait must match it.
                installed = DatabaseGuardianManager.LoadConfiguration()
                    ?? throw new InvalidOperationException(
                        "守护服务升级后没有读到已封存配置。");
                // The upgraded service must send two steady enabled heartbeats within 45 seconds,
                // or the disable stops with the guardian still enabled.
                if (await WaitForGuardianSteadyStateAsync(true,
                    installed.InstanceToken, phaseOneStartedAt,
                    TimeSpan.FromSeconds(45)) is null)
                    throw new InvalidOperationException(
                        "新版守护服务没有连续回报两次健康心跳，未进入永久关闭步骤；"
                        + "原守护保持启用。");
            }
            // Re-enabled so the user can work the authentication and confirmation dialogs.
            IsEnabled = true;

            SalesPlatformSession? platformAuthorization = null;
            // Platform authentication is used when full maintenance access has a cached session,
            // or when the role is not 100. Otherwise the local chief re-enters the password.
            // Cancelling either one just returns, and finally restores the window.
            if ((_vm.MaintenanceFullAccess && AfterSalesSessionCache.Current is not null)
                || _vm.CurrentEmployeeRole != 100)
            {
                var authentication = new GuardianPermanentDisableAuthenticationWindow(_vm) { Owner = this };
                if (authentication.ShowDialog() != true || authentication.Session is null)
                    return;
                platformAuthorization = authentication.Session;
            }
            else if (!await _reauthenticateLocalChief())
                return;
            // The local chief check runs again whichever authentication path was taken.
            await DatabaseMaintenanceService.EnsureLocalChiefAsync(_vm);
            if (new GuardianPermanentDisableConfirmationWindow { Owner = this }.ShowDialog() != true)
                return;
            IsEnabled = false;

            // A new operation id for this flow's own pause, so any other pause request becomes
            // stale.
            operationId = ++_guardianPauseOperationId;
            _loadingGuardianControls = true;
            GuardianPauseCheck.IsChecked = true;
            _loadingGuardianControls = false;
            GuardianStatusText.Text = "正在建立本次专用的临时关闭连接…";
            // Opens the pause and requires the service to report it within 15 seconds before going
            // further.
            await DatabaseGuardianPauseClient.PauseProtectionAsync();
            if (await WaitForGuardianPauseStateAsync(true, operationId) is null)
                throw new InvalidOperationException("守护服务未确认临时关闭，未提交永久关闭。");
            // After the pause, the identity must be unchanged: the platform path needs the same
            // session object still cached with full access, and the local path needs role 100.
            if (!(platformAuthorization is not null
                    ? ReferenceEquals(AfterSalesSessionCache.Current, platformAuthorization) && _vm.MaintenanceFullAccess
                    : _vm.CurrentEmployeeRole == 100))
                throw new UnauthorizedAccessException("永久关闭建立期间维护身份已经变化，未提交关闭。");

            // The identity and the pause are checked again after the nonce is issued, because
            // either may change during the await.
            var permanentDisableAuthorization =
                await DatabaseGuardianPauseClient.RequestPermanentDisableAuthorizationAsync();
            if (!(platformAuthorization is not null
                    ? ReferenceEquals(AfterSalesSessionCache.Current, platformAuthorization) && _vm.MaintenanceFullAccess
                    : _vm.CurrentEmployeeRole == 100)
                || !DatabaseGuardianPauseClient.IsPaused)
                throw new UnauthorizedAccessException(
                    "永久关闭授权签发后身份或暂停连接发生变化，未提交关闭。");
            // The configuration is reloaded just before commit, and the disabled configuration is
            // built from this latest copy.
            installed = DatabaseGuardianManager.LoadConfiguration();
            if (installed?.Enabled != true)
                throw new InvalidOperationException("提交前守护配置已经变化，请刷新后重试。");
            var cfg = BuildGuardianConfiguration(false, installed);
            // The process id and nonce go with the disabled configuration for the installer to
            // use.
            cfg.PermanentDisableAuthorizationProcessId = Environment.ProcessId;
            cfg.PermanentDisableAuthorizationNonce = permanentDisableAuthorization;
            // Taken before the commit, so only heartbeats newer than this time count as proof of
            // the disabled state.
            var until = DateTimeOffset.UtcNow;
            GuardianStatusText.Text = "正在由 LocalSystem 提交永久关闭，请确认管理员授权…";
            GuardianStatusText.Text = await DatabaseGuardianManager.InstallOrUpdateAsync(
                cfg, progress);

            // The pause is no longer needed once the commit returns.
            DatabaseGuardianPauseClient.ResumeProtection();

            var cfgAfter = DatabaseGuardianManager.LoadConfiguration();
            // A committed disable must be stored as disabled with a non-empty InstanceToken;
            // otherwise the flow fails.
            if (cfgAfter is null || cfgAfter.Enabled || string.IsNullOrWhiteSpace(cfgAfter.InstanceToken))
                throw new InvalidOperationException("永久关闭事务返回后，未读到已提交的关闭配置。");
            // Two disabled heartbeats within 45 seconds are needed before success is shown.
            var disabled = await WaitForGuardianSteadyStateAsync(false,
                cfgAfter.InstanceToken, until, TimeSpan.FromSeconds(45));
            if (disabled is null)
                throw new InvalidOperationException(
                    "未能连续确认两次永久关闭心跳。请以刷新后的真实状态为准，"
                    + "不会把未确认结果显示为成功。");
            completed = true;
            LoadGuardianConfiguration();
            GuardianStatusText.Text = disabled.Summary;
            GuardianProtectedFilesGrid.ItemsSource = disabled.ProtectedFiles;
            MessageBox.Show("数据库守护已永久关闭：全部备份文件句柄已经释放，管理入口拦截已经停止；"
                + "退出工具箱或重启电脑后仍保持关闭。以后重新勾选启用即可恢复。",
                "永久关闭完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Drops the pause, reloads the controls and forces a status read before deciding what
            // to report.
            DatabaseGuardianPauseClient.ResumeProtection();
            LoadGuardianConfiguration();
            await RefreshGuardianStatusAsync(force: true);

            var actual = DatabaseGuardianManager.LoadConfiguration();
            // If a disabled configuration was stored despite the exception, heartbeats from the
            // last two minutes, waited for up to 15 seconds, can still confirm success.
            if (actual?.Enabled == false && !string.IsNullOrWhiteSpace(actual.InstanceToken))
            {
                // 提交/UAC这边的异常，不能覆盖服务随后已完成的真实关闭状态。
                var disabled = await WaitForGuardianSteadyStateAsync(false,
                    actual.InstanceToken, DateTimeOffset.UtcNow.AddMinutes(-2),
                    TimeSpan.FromSeconds(15));
                if (disabled is not null)
                {
                    completed = true;
                    LoadGuardianConfiguration();
                    GuardianStatusText.Text = disabled.Summary;
                    GuardianProtectedFilesGrid.ItemsSource = disabled.ProtectedFiles;
                    MessageBox.Show("数据库守护已永久关闭：全部备份文件句柄已经释放，管理入口拦截已经停止；"
                        + "退出工具箱或重启电脑后仍保持关闭。以后重新勾选启用即可恢复。",
                        "永久关闭完成", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            // The warning text depends on whether the stored configuration ended up disabled.
            MessageBox.Show((actual?.Enabled == false
                ? "关闭配置已经写入，但最终健康确认未完成。请查看当前状态并在需要时点击“保存设置/修复服务”。\n\n"
                : "永久关闭没有完成，守护仍保持启用或已由恢复事务回滚。\n\n")
                + ex.Message, "永久关闭未确认", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Bumping both counters stops any pause or heartbeat waits still running. Resuming
            // again covers early returns from the cancelled dialogs, and the controls are reloaded
            // unless a success path already did so.
            _guardianPauseOperationId++;
            DatabaseGuardianPauseClient.ResumeProtection();
            _guardianStatusRefreshEpoch++;
            if (!_isClosing) IsEnabled = true;
            _guardianInstallInProgress = false;
            if (!completed) LoadGuardianConfiguration();
            if (!_isClosing) _guardianStatusTimer.Start();
        }
    }

    /// <summary>
    /// Strict check for a settled state. The heartbeat must be from the current build, at most 30
    /// seconds old and not paused, and it must match the expected Enabled value and configuration
    /// token. It also needs a live worker, hardening and no LastError.
    /// </summary>
    private static bool IsGuardianStateReady(DatabaseGuardianStatus status, bool enabled,
        string expectedConfigurationToken)
    {
        var currentVersion = IsCurrentGuardianVersion(status.Version);
        var fresh = status.UpdatedAtUtc != default
            && DateTimeOffset.UtcNow - status.UpdatedAtUtc <= TimeSpan.FromSeconds(30);
        // Enabled needs a state that starts with the running text; disabled needs exactly the
        // permanently-off text.
        var ready = enabled
            ? status.State.StartsWith("守护运行中", StringComparison.Ordinal)
            : string.Equals(status.State, "守护已永久关闭", StringComparison.Ordinal);
        if (!currentVersion || !fresh || status.Enabled != enabled || status.Paused
            || status.WorkerProcessId <= 0
            || string.IsNullOrWhiteSpace(status.WorkerInstanceId)
            || !string.Equals(status.ConfigurationToken, expectedConfigurationToken,
                StringComparison.Ordinal)
            || !status.ServiceSecurityHardened || !ready
            || !string.IsNullOrWhiteSpace(status.LastError))
            return false;
        // Disabled also requires no control guard, nothing protected or pending, and an empty or
        // missing protected file list.
        if (!enabled)
            return !status.ControlProcessGuardActive && status.ProtectedCount == 0
                && status.PendingCount == 0 && (status.ProtectedFiles?.Length ?? 0) == 0;
        // Enabled also requires the control process guard to be both active and healthy.
        return status.ControlProcessGuardActive && status.ControlProcessGuardHealthy;
    }

    private static bool IsGuardianMaintenanceProtocolReady(DatabaseGuardianStatus status,
        string expectedConfigurationToken)
        // 必须是相同受保护配置实例的新鲜健康心跳。
        => SupportsGuardianPermanentDisableProtocol(status.Version)
            && status.UpdatedAtUtc != default
            && DateTimeOffset.UtcNow - status.UpdatedAtUtc <= TimeSpan.FromSeconds(30)
            && status.WorkerProcessId > 0
            && !string.IsNullOrWhiteSpace(status.WorkerInstanceId)
            && status.ServiceSecurityHardened
            && string.Equals(status.ConfigurationToken, expectedConfigurationToken,
                StringComparison.Ordinal);

    private static bool SupportsGuardianPermanentDisableProtocol(string? versionText)
    {
        // 1.0.365 起的守护服务支持永久关闭协议，且不能高于当前工具箱版本。
        var currentVersion = typeof(DatabaseMaintenanceWindow).Assembly.GetName().Version;
        if (currentVersion is null || !Version.TryParse(versionText, out var version)
            || version.Build < 0)
            return false;
        var serviceVersion = new Version(version.Major, version.Minor, version.Build);
        return serviceVersion >= new Version(1, 0, 365)
            && serviceVersion
                <= new Version(currentVersion.Major, currentVersion.Minor, currentVersion.Build);
    }

    /// <summary>守护服务必须与当前发布构建的前三段版本一致。</summary>
    private static bool IsCurrentGuardianVersion(string? versionText)
    {
        var currentVersion = typeof(DatabaseMaintenanceWindow).Assembly.GetName().Version;
        return currentVersion is not null && Version.TryParse(versionText, out var version)
            && version.Major == currentVersion.Major
            && version.Minor == currentVersion.Minor
            && version.Build == currentVersion.Build;
    }

    /// <summary>
    /// Polls every 500 ms until the timeout and returns null if it runs out. A ready reading newer
    /// than minimumHeartbeatUtc becomes previous, and a reading that is not ready clears it.
    /// </summary>
    private static async Task<DatabaseGuardianStatus?> WaitForGuardianSteadyStateAsync(
        bool enabled, string expectedConfigurationToken,
        DateTimeOffset minimumHeartbeatUtc, TimeSpan timeout)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        DatabaseGuardianStatus? previous = null;
        while (DateTimeOffset.UtcNow < deadline)
        {
            var status = await DatabaseGuardianManager.ReadStatusAsync();
            // Success needs two ready readings in a row from the same worker process, instance and
            // token, with the second strictly newer. Reading the same heartbeat twice only
            // replaces previous.
            if (status.UpdatedAtUtc > minimumHeartbeatUtc
                && IsGuardianStateReady(status, enabled, expectedConfigurationToken))
            {
                // 必须看到两次来自同一受管服务进程的推进心跳。
                if (previous is not null
                    && previous.WorkerProcessId == status.WorkerProcessId
                    && string.Equals(previous.WorkerInstanceId, status.WorkerInstanceId,
                        StringComparison.Ordinal)
                    && string.Equals(previous.ConfigurationToken, status.ConfigurationToken,
                        StringComparison.Ordinal)
                    && status.UpdatedAtUtc > previous.UpdatedAtUtc) return status;
                previous = status;
            }
            else previous = null;
            await Task.Delay(500);
        }
        return null;
    }

    /// <summary>
    /// A manual refresh is not forced, so it is ignored while an install runs.
    /// </summary>
    private async void RefreshGuardianStatus_Click(object sender, RoutedEventArgs e)
        => await RefreshGuardianStatusAsync(force: false);
    private async Task RefreshGuardianStatusAsync(bool force = false)
    {
        if (_isClosing) return;
        // The epoch recorded here detects a save or close that happens during the read.
        var refreshEpoch = _guardianStatusRefreshEpoch;
        var status = await DatabaseGuardianManager.ReadStatusAsync();
        if (_isClosing || refreshEpoch != _guardianStatusRefreshEpoch
            || (_guardianInstallInProgress && !force))
            return;
        GuardianStatusText.Text = status.Summary
            + (string.IsNullOrWhiteSpace(status.LastError)
                ? "" : "\n提醒：" + status.LastError);
        GuardianProtectedFilesGrid.ItemsSource = status.ProtectedFiles;
        var configuration = DatabaseGuardianManager.LoadConfiguration();
        // Pause is possible only when both the stored configuration and the live status are
        // enabled; the permanent button follows the configuration alone.
        GuardianPauseCheck.IsEnabled = configuration?.Enabled == true && status.Enabled;
        GuardianPermanentDisableButton.IsEnabled = configuration?.Enabled == true;
    }

    /// <summary>
    /// Each message is checked when it arrives, and it is dropped once the install flag clears or
    /// the epoch has moved past the value recorded when the Progress was created.
    /// </summary>
    private IProgress<string> CreateGuardianStatusProgress(long statusEpoch)
        => new Progress<string>(message =>
        {
            if (_isClosing || !_guardianInstallInProgress
                || statusEpoch != _guardianStatusRefreshEpoch)
                return;
            GuardianStatusText.Text = message;
        });

    /// <summary>
    /// Pausing needs the chief check, fresh authentication and a heartbeat that is enabled and at
    /// most 30 seconds old. The operation id and the checkbox state are rechecked after each await,
    /// so a quick untick wins.
    /// </summary>
    private async void GuardianPauseCheck_Checked(object sender, RoutedEventArgs e)
    {
        if (_loadingGuardianControls) return;
        var operationId = ++_guardianPauseOperationId;
        try
        {
            if (!_validated)
                throw new UnauthorizedAccessException("数据库维护窗口尚未完成本机身份校验。");

            // 临时关闭保护必须重新认证；校验失败时回退为“仍在保护”。
            var platformAuthorization = await ReauthenticateGuardianPauseAsync();
            await DatabaseMaintenanceService.EnsureLocalChiefAsync(_vm);
            DatabaseGuardianStatus status = await DatabaseGuardianManager.ReadStatusAsync();
            if (!IsGuardianPauseOperationCurrent(operationId, expectedChecked: true))
                return;
            if (!status.Enabled
                || status.UpdatedAtUtc == default
                || DateTimeOffset.UtcNow - status.UpdatedAtUtc > TimeSpan.FromSeconds(30))
                throw new InvalidOperationException(
                    "数据库守护服务尚未正常运行，请先安装/更新并启动守护。");
            await DatabaseGuardianPauseClient.PauseProtectionAsync();
            // Same identity rule as permanent disable: the same cached session with full access,
            // or role 100 on the local path.
            if (!(platformAuthorization is not null
                    ? ReferenceEquals(AfterSalesSessionCache.Current, platformAuthorization) && _vm.MaintenanceFullAccess
                    : _vm.CurrentEmployeeRole == 100))
            {
                // 授权在建立临时关闭期间失效时，先撤销临时关闭再显示失败。
                DatabaseGuardianPauseClient.ResumeProtection();
                throw new UnauthorizedAccessException("临时关闭建立期间授权会话已经变化，守护已恢复。");
            }
            // If the user unticked meanwhile, the pause just made is withdrawn silently.
            if (!IsGuardianPauseOperationCurrent(operationId, expectedChecked: true))
            {
                DatabaseGuardianPauseClient.ResumeProtection();
                return;
            }
            GuardianStatusText.Text = "守护服务已确认临时关闭，最长 30 分钟。工具箱锁定、切换账号、退出、崩溃或失联后会立即恢复。";

            // Waits up to 15 seconds for the service to report the paused state.
            var paused = await WaitForGuardianPauseStateAsync(true, operationId);
            if (!IsGuardianPauseOperationCurrent(operationId, expectedChecked: true))
            {
                DatabaseGuardianPauseClient.ResumeProtection();
                return;
            }
            if (paused is null)
            {
                // ACK丢失时同样主动撤销服务端申请，避免客户端缓存和服务端状态产生分叉。
                DatabaseGuardianPauseClient.ResumeProtection();
                throw new InvalidOperationException("服务未在限定时间内回报“已临时关闭”，已自动撤销本次申请。");
            }
            GuardianStatusText.Text = paused.Summary
                + (string.IsNullOrWhiteSpace(paused.LastError)
                    ? "" : "\n提醒：" + paused.LastError);
            GuardianProtectedFilesGrid.ItemsSource = paused.ProtectedFiles;
        }
        catch (Exception ex)
        {
            // A newer operation owns the checkbox, so this stale failure changes nothing.
            if (operationId != _guardianPauseOperationId) return; // 用户已取消或反向切换。
            // The id is raised before resuming and unticking, so this pause's own pending waits
            // end.
            _guardianPauseOperationId++;
            DatabaseGuardianPauseClient.ResumeProtection();
            _loadingGuardianControls = true;
            GuardianPauseCheck.IsChecked = false;
            _loadingGuardianControls = false;
            MessageBox.Show(ex.Message, "不能临时关闭守护", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns the cached platform session when full access has a valid one. An invalid session is
    /// cleared and the local path is tried. Role values other than 100 are refused, and null means
    /// the local chief passed re-entry.
    /// </summary>
    private async Task<SalesPlatformSession?> ReauthenticateGuardianPauseAsync()
    {
        var session = AfterSalesSessionCache.Current;
        if (_vm.MaintenanceFullAccess && session is not null)
        {
            if (await _platformSessionService.IsSessionValidAsync(session))
                return session;
            AfterSalesSessionCache.Clear();
        }
        if (_vm.CurrentEmployeeRole != 100)
            throw new UnauthorizedAccessException(
                "临时关闭守护需要仍有效的平台维护会话，或本机总管重新输入当前登录密码。");
        if (!await _reauthenticateLocalChief())
            throw new UnauthorizedAccessException(
                "未通过本机总管当前密码验证，未关闭守护。");
        return null;
    }

    /// <summary>
    /// Resume is sent every time, even if the client believes it is not paused, so a lost pause
    /// connection cannot leave the service paused.
    /// </summary>
    private async void GuardianPauseCheck_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_loadingGuardianControls) return;

        // 即使前一次暂停连接丢失，也重新通知服务恢复守护。
        var operationId = ++_guardianPauseOperationId;
        DatabaseGuardianPauseClient.ResumeProtection();
        var status = await WaitForGuardianPauseStateAsync(false, operationId);
        // A newer toggle takes over, and this wait's result is dropped.
        if (!IsGuardianPauseOperationCurrent(operationId, expectedChecked: false)) return;
        if (status is null)
        {
            GuardianStatusText.Text = "已通知服务恢复守护；状态心跳暂未更新，请稍后刷新。";
            return;
        }
        GuardianStatusText.Text = status.Summary
            + (string.IsNullOrWhiteSpace(status.LastError)
                ? "" : "\n提醒：" + status.LastError);
        GuardianProtectedFilesGrid.ItemsSource = status.ProtectedFiles;
    }

    /// <summary>
    /// Polls every 400 ms for up to 15 seconds. It checks the operation before and after each read,
    /// and it accepts a heartbeat at most 30 seconds old whose Paused flag matches.
    /// </summary>
    private async Task<DatabaseGuardianStatus?> WaitForGuardianPauseStateAsync(
        bool paused, long operationId)
    {
        var deadline = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(15);
        while (DateTimeOffset.UtcNow < deadline)
        {
            // 快速取消或反向切换后，旧请求不再继续等待。
            if (!IsGuardianPauseOperationCurrent(operationId, paused)) return null;
            var status = await DatabaseGuardianManager.ReadStatusAsync();
            if (!IsGuardianPauseOperationCurrent(operationId, paused)) return null;
            if (status.UpdatedAtUtc != default
                && DateTimeOffset.UtcNow - status.UpdatedAtUtc <= TimeSpan.FromSeconds(30)
                && status.Paused == paused)
                return status;
            await Task.Delay(400);
        }
        return null;
    }

    /// <summary>防止较晚完成的旧请求覆盖更新的切换或快速撤销结果。</summary>
    private bool IsGuardianPauseOperationCurrent(long operationId, bool expectedChecked)
    {
        // Both the id and the checkbox state must match. For example, a Checked run with id 7 is
        // abandoned once an untick raises the id to 8.
        return operationId == _guardianPauseOperationId
            && GuardianPauseCheck.IsChecked == expectedChecked;
    }

    /// <summary>
    /// The checkbox is set under the loading flag so its handlers do not send another pause or
    /// resume; the status refresh runs unawaited.
    /// </summary>
    private void GuardianPauseChanged(bool paused)
    {
        // 临时关闭状态可能在其他线程改变，不能假定当前 Dispatcher 上下文。
        Dispatcher.BeginInvoke(() =>
        {
            if (_isClosing) return;
            _loadingGuardianControls = true;
            GuardianPauseCheck.IsChecked = paused;
            _loadingGuardianControls = false;
            _ = RefreshGuardianStatusAsync();
        });
    }
    /// <summary>
    /// Picks the folder used for BCP export and import files.
    /// </summary>
    private void ChooseBcpDirectory_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new FolderBrowserDialog { SelectedPath = BcpDirectoryText.Text };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            BcpDirectoryText.Text = dialog.SelectedPath;
    }
    private void SelectAllBcpTables_Click(object sender, RoutedEventArgs e) => BcpTablesList.SelectAll();
    private async void BcpExport_Click(object sender, RoutedEventArgs e) => await RunBcpAsync(import: false);
    /// <summary>
    /// Import appends to existing tables, so it needs a confirmation that export skips.
    /// </summary>
    private async void BcpImport_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("BCP导入会向现有表追加数据，可能造成重复。请确认已备份数据库并了解导入文件内容，是否继续？", "确认BCP导入", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            await RunBcpAsync(import: true);
    }

    /// <summary>
    /// Needs a selected database; the selected tables, even if none, go to the service with one
    /// progress line per table it reports.
    /// </summary>
    private async Task RunBcpAsync(bool import)
    {
        if (DatabaseBox.SelectedItem is not string db) return;
        var tables = BcpTablesList.SelectedItems.Cast<string>().ToList();
        BcpResultText.Clear();
        var progress = new Progress<string>(x => BcpResultText.AppendText($"正在{(import ? "导入" : "导出")}：{x}\r\n"));
        await RunAsync($"正在BCP{(import ? "导入" : "导出")}…", () => DatabaseMaintenanceService.RunBcpAsync(_vm, db, tables, BcpDirectoryText.Text, import, progress), $"BCP{(import ? "导入" : "导出")}完成，共 {tables.Count} 个表。");
    }

    /// <summary>
    /// Shared wrapper: it disables the window, logs start, success or failure, and re-enables the
    /// window in finally even when the action throws.
    /// </summary>
    private async Task RunAsync(string start, Func<Task> action, string success)
    {
        IsEnabled = false;
        StatusText.Text = start;
        try
        {
            try
            {
                // The ellipsis is trimmed for the log name, so "正在删除…" is logged as "正在删除". Log
                // write failures are swallowed so they never stop or mask the action.
                await DatabaseMaintenanceService.WriteLogAsync(_vm, "维护操作", start.Trim('…'), "开始", "");
            }
            catch { }
            await action();
            if (success is not null)
                StatusText.Text = success;
            try
            {
                await DatabaseMaintenanceService.WriteLogAsync(_vm, "维护操作", start.Trim('…'), "成功", success ?? "执行完成");
            }
            catch { }
        }
        catch (Exception ex)
        {
            try
            {
                await DatabaseMaintenanceService.WriteLogAsync(_vm, "维护操作", start.Trim('…'), "失败", ex.Message);
            }
            catch { }
            ShowError(ex);
        }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// Errors show in both the status bar and a dialog.
    /// </summary>
    private void ShowError(Exception ex)
    {
        StatusText.Text = ex.Message;
        System.Windows.MessageBox.Show(ex.Message, "数据库维护失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }
}
