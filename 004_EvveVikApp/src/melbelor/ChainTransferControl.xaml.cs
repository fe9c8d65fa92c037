/*
 * A WPF control that keeps a store's chain-transfer setup in SQL tables and shows it. The first
 * call to InitializeAsync creates any missing tables and seeds the default transfer items. Each
 * load then reads the current store's configuration row, the item list split by direction, and the
 * newest queue, difference and log rows into collections bound to the grids. The buttons save the
 * configuration, test the connection, mark failed queue rows for retry or reload. Most of them
 * write a log row and refresh the grids. Every action opens its own connection through the view
 * model, and all of them need InitializeAsync to have set _vm first.
 */
using EvveVik.App.ViewModels;
using EvveVik.Application.LegacySql;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvveVik.App;

public partial class ChainTransferControl : UserControl
{
    /// <summary>
    /// Down items use SortNo 10–90 and Up items use 110–190. The item list is ordered by Direction,
    /// then SortNo, so each list keeps this order. A row is inserted only when its ItemCode is
    /// missing, so changes already made to existing rows in the database are kept.
    /// </summary>
    private static readonly ChainSeed[] DefaultItems =
    {
        new("SUPPLIER", "货商/供应商", "Down", 10),
        new("CATEGORY", "分类", "Down", 20),
        new("COUNTER", "柜组", "Down", 30),
        new("DEPARTMENT", "部门", "Down", 40),
        new("PRODUCT", "商品资料", "Down", 50),
        new("BARCODE", "辅助条码", "Down", 60),
        new("PACKAGE", "打包关系", "Down", 70),
        new("PROMOTION", "促销资料", "Down", 80),
        new("SPECIAL_PRICE", "特价资料", "Down", 90),
        new("SALE", "销售数据", "Up", 110),
        new("CASHIER_ORDER", "收银单及明细", "Up", 120),
        new("PURCHASE", "入库单及明细", "Up", 130),
        new("RETURN", "退货数据", "Up", 140),
        new("STOCK_CHANGE", "库存变动", "Up", 150),
        new("INVENTORY", "盘点数据", "Up", 160),
        new("MEMBER_FLOW", "会员消费", "Up", 170),
        new("CARD_FLOW", "储值卡流水", "Up", 180),
        new("SHIFT", "交班及收款", "Up", 190)
    };

    /// <summary>
    /// These five collections are cleared and refilled in place, never replaced, so the ItemsSource
    /// bindings set in the constructor stay valid.
    /// </summary>
    private readonly ObservableCollection<ChainItemRow> _downItems = new();
    private readonly ObservableCollection<ChainItemRow> _upItems = new();
    private readonly ObservableCollection<ChainQueueRow> _queues = new();
    private readonly ObservableCollection<ChainDifferenceRow> _differences = new();
    private readonly ObservableCollection<ChainLogRow> _logs = new();
    /// <summary>
    /// _vm is null until InitializeAsync runs. Most handlers return early while it is null.
    /// TestConnection_Click dereferences it inside its try block, so a null there shows up as a
    /// failed connection.
    /// </summary>
    private MainViewModel? _vm;
    /// <summary>
    /// Set only after EnsureSchemaAsync finishes without throwing. If schema creation fails, the
    /// next InitializeAsync call tries it again.
    /// </summary>
    private bool _initialized;

    public ChainTransferControl()
    {
        InitializeComponent();
        DownItemsList.ItemsSource = _downItems;
        UpItemsList.ItemsSource = _upItems;
        QueueGrid.ItemsSource = _queues;
        DifferenceGrid.ItemsSource = _differences;
        LogGrid.ItemsSource = _logs;
    }

    /// <summary>
    /// The header uses store number 0 when no store is selected. The same fallback gives the
    /// StoreCode used in every query, so an unselected store reads and writes the row "0".
    /// </summary>
    public async Task InitializeAsync(MainViewModel vm)
    {
        _vm = vm;
        CurrentStoreText.Text = $"{vm.SelectedStore?.StoreNumber ?? 0} - {vm.StoreName}";
        if (!_initialized) { await EnsureSchemaAsync(); _initialized = true; }
        await LoadAsync();
    }

    /// <summary>
    /// Only called from InitializeAsync after _vm is assigned, which is why the null-forgiving
    /// operator is used here.
    /// </summary>
    private async Task EnsureSchemaAsync()
    {
        await using var cn = await _vm!.OpenCurrentConnectionAsync();
        // Each CREATE TABLE runs through EXEC and only when OBJECT_ID returns NULL, so running the
        // batch again leaves existing tables and their data untouched. The timeout is 60 seconds.
        await using (var cmd = new SqlCommand(@"
IF OBJECT_ID(N'JWChainStore',N'U') IS NULL EXEC('CREATE TABLE JWChainStore(StoreCode varchar(20) NOT NULL PRIMARY KEY,StoreName nvarchar(100) NULL,StoreRole varchar(10) NOT NULL,HeadStoreCode varchar(20) NULL,HeadServer nvarchar(200) NULL,IsEnabled bit NOT NULL DEFAULT 1,Note nvarchar(500) NULL,UpdatedAt datetime NOT NULL DEFAULT GETDATE(),UpdatedBy varchar(30) NULL)');
IF OBJECT_ID(N'JWChainTransferItem',N'U') IS NULL EXEC('CREATE TABLE JWChainTransferItem(ItemCode varchar(50) NOT NULL PRIMARY KEY,ItemName nvarchar(100) NOT NULL,Direction varchar(10) NOT NULL,SortNo int NOT NULL DEFAULT 0,IsEnabled bit NOT NULL DEFAULT 1,SourceTable nvarchar(128) NULL,KeyFields nvarchar(500) NULL,UpdatedAt datetime NOT NULL DEFAULT GETDATE())');
IF OBJECT_ID(N'JWChainTransferQueue',N'U') IS NULL EXEC('CREATE TABLE JWChainTransferQueue(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,BatchNo varchar(50) NOT NULL,ItemCode varchar(50) NOT NULL,Direction varchar(10) NOT NULL,SourceStore varchar(20) NOT NULL,TargetStore varchar(20) NOT NULL,RecordCount int NOT NULL DEFAULT 0,PayloadHash varchar(64) NULL,Status varchar(20) NOT NULL,RetryCount int NOT NULL DEFAULT 0,NextRetryAt datetime NULL,ErrorMessage nvarchar(1000) NULL,CreatedAt datetime NOT NULL DEFAULT GETDATE(),UpdatedAt datetime NOT NULL DEFAULT GETDATE())');
IF OBJECT_ID(N'JWChainTransferReceipt',N'U') IS NULL EXEC('CREATE TABLE JWChainTransferReceipt(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,BatchNo varchar(50) NOT NULL,TargetStore varchar(20) NOT NULL,AcceptedCount int NOT NULL DEFAULT 0,PayloadHash varchar(64) NULL,ReceiptStatus varchar(20) NOT NULL,ReceivedAt datetime NOT NULL DEFAULT GETDATE(),Message nvarchar(1000) NULL)');
IF OBJECT_ID(N'JWChainTransferDifference',N'U') IS NULL EXEC('CREATE TABLE JWChainTransferDifference(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,ItemCode varchar(50) NOT NULL,SourceStore varchar(20) NOT NULL,TargetStore varchar(20) NOT NULL,DifferenceType nvarchar(50) NOT NULL,BusinessKey nvarchar(500) NULL,SourceHash varchar(64) NULL,TargetHash varchar(64) NULL,Status varchar(20) NOT NULL DEFAULT ''Pending'',CheckedAt datetime NOT NULL DEFAULT GETDATE())');
IF OBJECT_ID(N'JWChainTransferLog',N'U') IS NULL EXEC('CREATE TABLE JWChainTransferLog(Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,LogLevel varchar(20) NOT NULL,Operation nvarchar(100) NOT NULL,Message nvarchar(2000) NULL,StoreCode varchar(20) NULL,Employee varchar(30) NULL,CreatedAt datetime NOT NULL DEFAULT GETDATE())');
IF OBJECT_ID(N'JWChainTransferCheckpoint',N'U') IS NULL EXEC('CREATE TABLE JWChainTransferCheckpoint(ItemCode varchar(50) NOT NULL,StoreCode varchar(20) NOT NULL,LastBusinessKey nvarchar(500) NULL,LastBusinessTime datetime NULL,LastSuccessAt datetime NULL,LastBatchNo varchar(50) NULL,CONSTRAINT PK_JWChainCheckpoint PRIMARY KEY(ItemCode,StoreCode))');", cn) { CommandTimeout = 60 })
            await cmd.ExecuteNonQueryAsync();
        // One parameterised command is run per seed item on the same open connection.
        foreach (var d in DefaultItems)
        {
            await using var seed = new SqlCommand("IF NOT EXISTS(SELECT 1 FROM JWChainTransferItem WHERE ItemCode=@c) INSERT JWChainTransferItem(ItemCode,ItemName,Direction,SortNo) VALUES(@c,@n,@d,@s)", cn);
            seed.Parameters.AddWithValue("@c", d.Code); seed.Parameters.AddWithValue("@n", d.Name); seed.Parameters.AddWithValue("@d", d.Direction); seed.Parameters.AddWithValue("@s", d.SortNo);
            await seed.ExecuteNonQueryAsync();
        }
    }

    private async Task LoadAsync()
    {
        if (_vm == null) return;
        await using var cn = await _vm.OpenCurrentConnectionAsync();
        var store = (_vm.SelectedStore?.StoreNumber ?? 0).ToString();
        // StoreCode is the table's primary key, so at most one row matches.
        await using (var cmd = new SqlCommand("SELECT TOP 1 CONVERT(varchar(20),StoreRole),CONVERT(varchar(20),HeadStoreCode),CONVERT(varchar(200),HeadServer),CONVERT(varchar(500),Note),IsEnabled FROM JWChainStore WITH(NOLOCK) WHERE StoreCode=@s", cn))
        {
            cmd.Parameters.AddWithValue("@s", store);
            await using var rd = await cmd.ExecuteReaderAsync();
            if (await rd.ReadAsync())
            {
                var role = Convert.ToString(rd.GetValue(0)) ?? "Branch";
                // Only the exact text "Head" selects index 0. Any other stored value, including an
                // empty one, selects index 1.
                RoleCombo.SelectedIndex = role == "Head" ? 0 : 1;
                HeadStoreInput.Text = Convert.ToString(rd.GetValue(1)) ?? "";
                HeadServerInput.Text = Convert.ToString(rd.GetValue(2)) ?? "";
                NoteInput.Text = Convert.ToString(rd.GetValue(3)) ?? "";
                EnabledCheck.IsChecked = Convert.ToBoolean(rd.GetValue(4));
            }
            else
            {
                // Index -1 leaves both roles unselected. UpdateHeader and SaveConfig_Click treat
                // any index other than 0 as a branch.
                RoleCombo.SelectedIndex = -1;
                HeadStoreInput.Text = ""; HeadServerInput.Text = ""; NoteInput.Text = "";
                EnabledCheck.IsChecked = false;
            }
        }
        // Both lists are emptied before the reader fills them, so a reload never leaves duplicate
        // rows.
        _downItems.Clear(); _upItems.Clear();
        await using (var cmd = new SqlCommand("SELECT CONVERT(varchar(50),ItemCode),CONVERT(varchar(100),ItemName),CONVERT(varchar(10),Direction),IsEnabled FROM JWChainTransferItem WITH(NOLOCK) ORDER BY Direction,SortNo,ItemCode", cn))
        {
            await using var rd = await cmd.ExecuteReaderAsync();
            while (await rd.ReadAsync())
            {
                var row = new ChainItemRow(Convert.ToString(rd.GetValue(0)) ?? "", Convert.ToString(rd.GetValue(1)) ?? "", Convert.ToString(rd.GetValue(2)) ?? "", Convert.ToBoolean(rd.GetValue(3)));
                (row.Direction == "Down" ? _downItems : _upItems).Add(row);
            }
        }
        // The grids are refreshed on the connection that is already open instead of opening a new
        // one.
        await RefreshDataAsync(cn);
        UpdateHeader();
        StatusText.Text = "连锁传输框架已就绪；具体佳为业务表将在后续逐项绑定。";
    }

    /// <summary>
    /// Runs three queries in turn, each returning the 200 newest rows by descending Id. Each reader
    /// is disposed at the end of its using statement before the next command runs on the shared
    /// connection. Queue and difference rows show the item name from a LEFT JOIN and fall back to
    /// the raw ItemCode when no matching item exists.
    /// </summary>
    private async Task RefreshDataAsync(SqlConnection cn)
    {
        _queues.Clear(); _differences.Clear(); _logs.Clear();
        await using (var cmd = new SqlCommand("SELECT TOP 200 CONVERT(varchar(50),q.BatchNo),CONVERT(varchar(10),q.Direction),ISNULL(CONVERT(varchar(100),i.ItemName),CONVERT(varchar(50),q.ItemCode)),CONVERT(varchar(20),q.SourceStore),CONVERT(varchar(20),q.TargetStore),q.RecordCount,CONVERT(varchar(20),q.Status),q.RetryCount,ISNULL(CONVERT(varchar(1000),q.ErrorMessage),'') FROM JWChainTransferQueue q LEFT JOIN JWChainTransferItem i ON i.ItemCode=q.ItemCode ORDER BY q.Id DESC", cn))
        await using (var rd = await cmd.ExecuteReaderAsync())
            while (await rd.ReadAsync())
                _queues.Add(new ChainQueueRow(Convert.ToString(rd[0])!, Convert.ToString(rd[1])!, Convert.ToString(rd[2])!, Convert.ToString(rd[3])!, Convert.ToString(rd[4])!, Convert.ToInt32(rd[5]), Convert.ToString(rd[6])!, Convert.ToInt32(rd[7]), Convert.ToString(rd[8])!));
        await using (var cmd = new SqlCommand("SELECT TOP 200 d.CheckedAt,ISNULL(CONVERT(varchar(100),i.ItemName),CONVERT(varchar(50),d.ItemCode)),CONVERT(varchar(20),d.SourceStore),CONVERT(varchar(20),d.TargetStore),CONVERT(varchar(50),d.DifferenceType),ISNULL(CONVERT(varchar(500),d.BusinessKey),''),CONVERT(varchar(20),d.Status) FROM JWChainTransferDifference d LEFT JOIN JWChainTransferItem i ON i.ItemCode=d.ItemCode ORDER BY d.Id DESC", cn))
        await using (var rd = await cmd.ExecuteReaderAsync())
            while (await rd.ReadAsync())
                _differences.Add(new ChainDifferenceRow(Convert.ToDateTime(rd[0]).ToString("yyyy-MM-dd HH:mm:ss"), Convert.ToString(rd[1])!, Convert.ToString(rd[2])!, Convert.ToString(rd[3])!, Convert.ToString(rd[4])!, Convert.ToString(rd[5])!, Convert.ToString(rd[6])!));
        await using (var cmd = new SqlCommand("SELECT TOP 200 CreatedAt,CONVERT(varchar(20),LogLevel),CONVERT(varchar(100),Operation),ISNULL(CONVERT(varchar(2000),Message),''),ISNULL(CONVERT(varchar(30),Employee),'') FROM JWChainTransferLog ORDER BY Id DESC", cn))
        await using (var rd = await cmd.ExecuteReaderAsync())
            while (await rd.ReadAsync())
                _logs.Add(new ChainLogRow(Convert.ToDateTime(rd[0]).ToString("yyyy-MM-dd HH:mm:ss"), Convert.ToString(rd[1])!, Convert.ToString(rd[2])!, Convert.ToString(rd[3])!, Convert.ToString(rd[4])!));
        // The counts come only from the up to 200 rows just loaded, not the whole table. For
        // example, 3 Pending, 1 Retry and 2 Failed rows give "4 / 2".
        QueueSummaryText.Text = $"{_queues.Count(x => x.Status is "Pending" or "Retry")} / {_queues.Count(x => x.Status == "Failed")}";
    }

    /// <summary>
    /// Reads the input controls and not the database, so it shows unsaved edits. A blank or
    /// whitespace-only head store shows the placeholder text.
    /// </summary>
    private void UpdateHeader()
    {
        var head = HeadStoreInput.Text.Trim();
        RoleText.Text = RoleCombo.SelectedIndex == 0 ? "总部" : "分店";
        HeadStoreText.Text = string.IsNullOrEmpty(head) ? "未指定" : head;
    }

    /// <summary>
    /// Requires a non-blank head store code before saving. The write is a single IF EXISTS UPDATE
    /// ELSE INSERT keyed on StoreCode, so there is one row per store. UpdatedAt is set by GETDATE()
    /// on update and by the column default on insert.
    /// </summary>
    private async void SaveConfig_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        var head = HeadStoreInput.Text.Trim();
        if (string.IsNullOrEmpty(head)) { MessageBox.Show("请填写总部店号。", "连锁传输", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        await using var cn = await _vm.OpenCurrentConnectionAsync();
        var store = (_vm.SelectedStore?.StoreNumber ?? 0).ToString();
        await using (var cmd = new SqlCommand("IF EXISTS(SELECT 1 FROM JWChainStore WHERE StoreCode=@s) UPDATE JWChainStore SET StoreName=@n,StoreRole=@r,HeadStoreCode=@h,HeadServer=@v,IsEnabled=@e,Note=@o,UpdatedAt=GETDATE(),UpdatedBy=@u WHERE StoreCode=@s ELSE INSERT JWChainStore(StoreCode,StoreName,StoreRole,HeadStoreCode,HeadServer,IsEnabled,Note,UpdatedBy) VALUES(@s,@n,@r,@h,@v,@e,@o,@u)", cn))
        {
            // Combo index 0 is stored as "Head". Every other index, including -1, is stored as
            // "Branch".
            cmd.Parameters.AddWithValue("@s", store); cmd.Parameters.AddWithValue("@n", _vm.StoreName); cmd.Parameters.AddWithValue("@r", RoleCombo.SelectedIndex == 0 ? "Head" : "Branch");
            cmd.Parameters.AddWithValue("@h", head); cmd.Parameters.AddWithValue("@v", HeadServerInput.Text.Trim()); cmd.Parameters.AddWithValue("@e", EnabledCheck.IsChecked == true);
            cmd.Parameters.AddWithValue("@o", NoteInput.Text.Trim()); cmd.Parameters.AddWithValue("@u", _vm.EmployeeNumber);
            await cmd.ExecuteNonQueryAsync();
        }
        // The log row goes through the same connection after the save. Its text repeats the role
        // and head store that were just written.
        await WriteLogAsync(cn, "Info", "保存门店配置", $"本店={store}，角色={(RoleCombo.SelectedIndex == 0 ? "总部" : "分店")}，总部={head}");
        UpdateHeader();
        StatusText.Text = "门店配置已保存。";
    }

    /// <summary>
    /// Checks only that the current store database answers a trivial query. On failure it shows the
    /// exception message and writes no log row.
    /// </summary>
    private async void TestConnection_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await using var cn = await _vm!.OpenCurrentConnectionAsync();
            await using (var cmd = new SqlCommand("SELECT 1", cn)) await cmd.ExecuteScalarAsync();
            ConnectionText.Text = "当前库正常"; ConnectionText.Foreground = Brushes.Green;
            await WriteLogAsync(cn, "Info", "连接检测", "当前门店数据库连接正常；总部远程连接将在接入业务传输时启用。");
            StatusText.Text = "连接检测成功。";
        }
        catch (Exception ex) { ConnectionText.Text = "连接失败"; ConnectionText.Foreground = Brushes.Red; StatusText.Text = ex.Message; }
    }

    /// <summary>
    /// Sync and Compare both go through FrameworkActionAsync with a fixed operation name and
    /// message.
    /// </summary>
    private async void SyncNow_Click(object sender, RoutedEventArgs e) => await FrameworkActionAsync("立即同步", "已扫描启用的传输项目。当前尚未绑定业务表，没有生成重复或空传输任务。");
    private async void Compare_Click(object sender, RoutedEventArgs e) => await FrameworkActionAsync("对比校验", "已执行框架校验；业务表绑定后将按记录数、业务键、金额与摘要逐级校验。");
    /// <summary>
    /// Moves every Failed queue row to Retry with NextRetryAt set to now. RetryCount is not
    /// changed, and rows in any other status are left alone.
    /// </summary>
    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        await using var cn = await _vm.OpenCurrentConnectionAsync();
        await using (var cmd = new SqlCommand("UPDATE JWChainTransferQueue SET Status='Retry',NextRetryAt=GETDATE(),UpdatedAt=GETDATE() WHERE Status='Failed'", cn)) await cmd.ExecuteNonQueryAsync();
        await WriteLogAsync(cn, "Info", "重传失败", "失败任务已转入等待重试。");
        await RefreshDataAsync(cn);
        StatusText.Text = "失败任务已进入重试队列。";
    }
    /// <summary>
    /// Reloads configuration, items and grids. The schema is not checked again, because
    /// _initialized is already set.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) { if (_vm != null) await LoadAsync(); }

    /// <summary>
    /// Writes one Info log row, reloads the three grids so the new entry appears, and shows the
    /// same message in the status bar.
    /// </summary>
    private async Task FrameworkActionAsync(string operation,string message)
    {
        if (_vm == null) return;
        await using var cn = await _vm.OpenCurrentConnectionAsync();
        await WriteLogAsync(cn, "Info", operation, message);
        await RefreshDataAsync(cn); StatusText.Text = message;
    }

    /// <summary>
    /// The caller owns the open connection. StoreCode uses the same number-or-0 rule as the other
    /// queries, and a missing employee number is stored as an empty string.
    /// </summary>
    private async Task WriteLogAsync(SqlConnection cn,string level,string operation,string message)
    {
        await using var cmd=new SqlCommand("INSERT JWChainTransferLog(LogLevel,Operation,Message,StoreCode,Employee) VALUES(@l,@o,@m,@s,@e)",cn);
        cmd.Parameters.AddWithValue("@l",level);cmd.Parameters.AddWithValue("@o",operation);cmd.Parameters.AddWithValue("@m",message);cmd.Parameters.AddWithValue("@s",(_vm?.SelectedStore?.StoreNumber ?? 0).ToString());cmd.Parameters.AddWithValue("@e",_vm?.EmployeeNumber??"");
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Holds one seed item's values for EnsureSchemaAsync. IsEnabled is not set here, so new rows
    /// take the column default.
    /// </summary>
    private sealed record ChainSeed(string Code,string Name,string Direction,int SortNo);
}
