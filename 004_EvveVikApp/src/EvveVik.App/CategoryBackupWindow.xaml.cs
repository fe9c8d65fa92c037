/*
 * A WPF window for the store's category table. It can preview the table read-only, upload that
 * snapshot to the platform as a backup, and search the platform's backups. It can also download a
 * backup as a file, view one, or restore one over the local categories. On load it reads the
 * database registration and fills the backup grid. Upload needs a prior preview, while download,
 * view and import act on the row selected in BackupGrid. Long-running handlers share the _busy
 * flag through SetBusy, which disables the action buttons during an await and re-enables them in
 * each finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using EvveVik.App.ViewModels;

namespace EvveVik.App;

public partial class CategoryBackupWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly SalesPlatformSession _session;
    private readonly AfterSalesCustomerBinding _binding;
    private readonly CategoryBackupService _service = new();
    private readonly DatabaseRegistrationService _registrationService = new();
    /// <summary>
    /// Loaded once in OnLoaded; if that fails it stays null, and Preview and Upload then return
    /// without doing anything.
    /// </summary>
    private RegistrationState _registration;
    /// <summary>
    /// Result of the last preview; Upload sends this object, and SetBusy uses its Total to decide
    /// whether the upload button is enabled.
    /// </summary>
    private CategoryBackupPreview _preview;
    /// <summary>
    /// Changed only through SetBusy; handlers check it first so a second click cannot start another
    /// operation while one is still awaiting.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Filled after a successful import so OpenBackupDirectory_Click knows which folder to open;
    /// empty until then.
    /// </summary>
    private string _lastLocalBackupPath = string.Empty;

    public CategoryBackupWindow(MainViewModel vm, SalesPlatformSession session, AfterSalesCustomerBinding binding)
    {
        InitializeComponent();
        _vm = vm;
        _session = session;
        _binding = binding;
        // Work is deferred to Loaded so the named controls exist before RefreshAsync writes to
        // them.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // The connection is disposed when the try block ends, so it stays open while
            // RefreshAsync runs.
            await using var cn = await _vm.OpenCurrentConnectionAsync();
            _registration = await _registrationService.LoadAsync(
                cn,
                _vm.StoreName);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            // On failure _registration stays null, which leaves preview and upload inert for the
            // window's lifetime.
            StatusText.Text = "初始化失败：" + ex.Message;
        }
    }

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _registration is null)
        {
            return;
        }

        SetBusy(true, "正在只读查询 jlqtab 全部分类…");
        try
        {
            await using var cn = await _vm.OpenCurrentConnectionAsync();
            _preview = await _service.ReadPreviewAsync(
                cn,
                _registration.DatabaseId,
                _binding?.CustomerId ?? 0,
                _binding?.CustomerName ?? _registration.CustomerName,
                _vm.SelectedStore?.StoreNumber ?? 1,
                _vm.StoreName,
                _session.EmployeeName,
                NoteText.Text.Trim());
            PreviewGrid.ItemsSource = _preview.Rows;
            PreviewStatisticsText.Text = _preview.Statistics;
            PreviewWarningsText.Text =
                $"空名称 {_preview.EmptyNames}　孤儿节点 {_preview.Orphans}　重复编码 {_preview.DuplicateCodes}　SHA256 {_preview.Sha256}";
            // SetBusy(false) in finally recomputes this same condition, so both agree.
            UploadButton.IsEnabled = _preview.Total > 0;
            StatusText.Text = $"预览完成，共 {_preview.Total:N0} 条，未修改本店任何数据。";
        }
        catch (Exception ex)
        {
            StatusText.Text = "读取失败：" + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _preview is null || _registration is null)
        {
            return;
        }

        if (_binding is null)
        {
            StatusText.Text = "请先在平台维护中把当前注册唯一码绑定到客户。";
            return;
        }

        if (MessageBox.Show(
                $"确定上传分类备份吗？\n\n{_preview.Statistics}\n客户：{_binding.CustomerName}\n店号：{_vm.SelectedStore?.StoreNumber ?? 1}\n\n只上传独立备份，不修改本店 jlqtab。",
                "上传备份",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        SetBusy(true, "正在上传平台备份…");
        try
        {
            var result = await _service.UploadAsync(
                _session.Token,
                _preview,
                _registration.DatabaseId,
                _binding.CustomerId,
                _binding.CustomerName,
                _vm.SelectedStore?.StoreNumber ?? 1,
                _vm.StoreName,
                _session.EmployeeName,
                NoteText.Text.Trim());
            StatusText.Text = result.Duplicate
                ? "平台已有相同校验值备份，未重复新增。"
                : $"上传成功，平台版本 {result.Item.Version}。";
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "上传失败：" + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        if (_busy)
        {
            return;
        }

        SetBusy(true, "正在查询平台分类备份…");
        try
        {
            var rows = await _service.SearchAsync(_session.Token, QueryText.Text.Trim());
            BackupGrid.ItemsSource = rows;
            // A single search result is selected automatically, so download, view and import can
            // run without clicking the grid.
            if (rows.Count == 1)
            {
                BackupGrid.SelectedIndex = 0;
            }
            StatusText.Text = $"平台共查到 {rows.Count} 份分类备份。";
        }
        catch (Exception ex)
        {
            StatusText.Text = PrivateError.Message(ex, "查询平台分类备份");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void DownloadFile_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || BackupGrid.SelectedItem is not PlatformCategoryBackup item)
        {
            StatusText.Text = "请选择一份平台备份。";
            return;
        }

        // Characters that are invalid in file names become underscores, e.g. customer "A/B", store
        // 3, version 2 gives "A_B_店3_分类_v2.json.gz".
        var safeCustomer = string.Concat(item.CustomerName.Select(x => Path.GetInvalidFileNameChars().Contains(x) ? '_' : x));
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "佳为分类备份 (*.json.gz)|*.json.gz",
            FileName = $"{safeCustomer}_店{item.StoreNumber}_分类_v{item.Version}.json.gz"
        };
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog both return
        // before anything is downloaded.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        SetBusy(true, "正在下载并校验…");
        try
        {
            var (data, hash) = await _service.DownloadAsync(_session.Token, item.BackupId);
            // The check is skipped when the platform record has no SHA256; the comparison ignores
            // case so upper- and lower-case hex match. A mismatch throws before any file is
            // written.
            if (!string.IsNullOrWhiteSpace(item.Sha256) && !string.Equals(item.Sha256, hash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("文件SHA256与平台记录不一致。");
            }
            // The raw downloaded bytes are saved unparsed, exactly as checked against the hash.
            await File.WriteAllBytesAsync(dialog.FileName, data);
            StatusText.Text = "原始备份下载完成：" + hash;
        }
        catch (Exception ex)
        {
            StatusText.Text = "下载失败：" + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void ViewContents_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || BackupGrid.SelectedItem is not PlatformCategoryBackup item)
        {
            StatusText.Text = "请选择一份平台分类备份。";
            return;
        }

        SetBusy(true, "正在下载并校验分类内容…");
        try
        {
            var (data, hash) = await _service.DownloadAsync(_session.Token, item.BackupId);
            if (!string.IsNullOrWhiteSpace(item.Sha256) &&
                !string.Equals(item.Sha256, hash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("分类备份 SHA256 校验失败。");
            }

            // Parsing happens only after the hash check has passed.
            var package = _service.ParsePackage(data, item);
            var window = new CategoryBackupPreviewWindow(package)
            {
                Owner = this
            };
            // The preview window is modal, so the status line updates only after it closes.
            window.ShowDialog();
            StatusText.Text = $"已预览 {package.Rows.Count:N0} 条平台分类，未修改本店数据。";
        }
        catch (Exception ex)
        {
            StatusText.Text = PrivateError.Message(ex, "预览平台分类");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || BackupGrid.SelectedItem is not PlatformCategoryBackup item)
        {
            StatusText.Text = "请选择要下载到本店的备份。";
            return;
        }

        SetBusy(true, "正在下载并解析分类层级…");
        try
        {
            var (data, hash) = await _service.DownloadAsync(_session.Token, item.BackupId);
            if (!string.IsNullOrWhiteSpace(item.Sha256) && !string.Equals(item.Sha256, hash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("文件SHA256校验失败。");
            }

            // The package is parsed before a connection is opened, so a malformed download fails
            // without touching the database.
            var package = _service.ParsePackage(data, item);

            await using var cn = await _vm.OpenCurrentConnectionAsync();
            // The current row count is read only to show alongside the incoming count in the
            // confirmation.
            var currentCount = await _service.GetCurrentCategoryCountAsync(cn);
            if (MessageBox.Show(
                    $"即将整套替换当前本店分类：\n\n本店现有分类：{currentCount} 条\n平台备份待导入：{package.Rows.Count} 条\n\n来源客户：{package.CustomerName}\n来源店号/店名：{package.StoreNumber} / {package.StoreName}\n上传人：{package.UploadedBy}\n生成时间：{package.GeneratedAt:yyyy-MM-dd HH:mm}\n{package.Statistics}\n\n确认后会先完整备份本店 jlqtab 的 lb=1，然后仅删除 lb=1 并按备份整套恢复。任一步失败整批回滚。\n\n这是第二次确认，是否继续？",
                    "高风险二次确认：整套替换分类",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                StatusText.Text = "已取消，本店分类未改变。";
                return;
            }

            // The result's removed and imported counts, safety backup id and local backup path are
            // shown to the user below.
            var result = await _service.ReplaceAllAsync(
                cn,
                package,
                _session.EmployeeName,
                _vm.SelectedStore?.StoreNumber ?? 1);
            // Remembered so the open-folder button, enabled on the next line, can reveal the local
            // backup.
            _lastLocalBackupPath = result.LocalBackupPath;
            OpenBackupDirectoryButton.IsEnabled = true;
            StatusText.Text = $"整套恢复完成：删除 {result.Removed}，导入 {result.Imported}。本地备份：{result.LocalBackupPath}";
            MessageBox.Show(
                $"删除原分类：{result.Removed}\n导入备份分类：{result.Imported}\n数据库安全备份：JWCategoryImportSafetyBackup #{result.SafetyBackupId}\n本地安全备份：\n{result.LocalBackupPath}",
                "分类整套恢复完成",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            StatusText.Text = "下载到本店失败，写入已整批回滚：" + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// A null status keeps the current status text. `_preview?.Total &gt; 0` is false when no
    /// preview exists, so upload stays disabled until a preview returns at least one row.
    /// </summary>
    private void SetBusy(bool busy, string status = null)
    {
        _busy = busy;
        PreviewButton.IsEnabled = RefreshButton.IsEnabled = ViewContentsButton.IsEnabled = DownloadFileButton.IsEnabled = ImportButton.IsEnabled = !busy;
        UploadButton.IsEnabled = !busy && _preview?.Total > 0;
        if (status is not null)
        {
            StatusText.Text = status;
        }
    }

    private void OpenBackupDirectory_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_lastLocalBackupPath))
        {
            return;
        }

        // Only the containing folder is opened, and nothing happens when the path has no directory
        // part or the folder no longer exists.
        var folder = Path.GetDirectoryName(_lastLocalBackupPath);
        if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
        {
            // UseShellExecute lets the shell launch explorer.exe with the folder as its argument.
            Process.Start(new ProcessStartInfo("explorer.exe", folder)
            {
                UseShellExecute = true
            });
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
