/*
 * Lets the user push label files (.fr3) from the shop database to the bound platform customer,
 * search platform label templates, copy one to that customer and save it beside Print.exe, and
 * preview a platform or local label. On load and on Refresh, RefreshAllAsync first re-resolves the
 * customer id for the current login, then fills the local grid and the template grid. Upload, copy
 * and preview all read the shared _currentTenantCustomerId. TryBeginOperation and EndOperation
 * bracket those three actions so only one runs at a time, while typing in the search box only
 * debounces the template search.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
using EvveVik.Domain;
using EvveVik.App.ViewModels;

namespace EvveVik.App;

public partial class AfterSalesLabelTemplateWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly AfterSalesCustomerBindingService _service;
    private readonly SalesPlatformSession _session;
    private readonly AfterSalesCustomerBinding _binding;
    /// <summary>
    /// Replaced on every search-box change; cancelling the old source abandons the pending delay
    /// and search.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// 0 means idle and 1 means an upload, copy or preview is running; changed only through
    /// Interlocked.
    /// </summary>
    private int _operationBusy;
    /// <summary>
    /// Starts as the binding's id and is overwritten by ResolveCurrentTenantCustomerAsync, so the
    /// platform-side id can differ from the binding's.
    /// </summary>
    private long _currentTenantCustomerId;

    public AfterSalesLabelTemplateWindow(MainViewModel vm, AfterSalesCustomerBindingService service,
        SalesPlatformSession session, AfterSalesCustomerBinding binding)
    {
        InitializeComponent();
        _vm = vm;
        _service = service;
        _session = session;
        _binding = binding;
        _currentTenantCustomerId = binding.CustomerId;
        CurrentCustomerText.Text = $"当前客户：{binding.CustomerName} · {binding.RequestCode}";
        // RefreshAllAsync catches its own exceptions, so this async lambda never throws into the
        // dispatcher.
        Loaded += async (_, _) => await RefreshAllAsync();
    }

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        // The guard sits outside try/finally, so a rejected click never runs EndOperation and
        // cannot clear the flag of the operation already running.
        if (!TryBeginOperation("已有上传或下载任务正在处理，请等待完成。")) return;
        try
        {
        if (LocalTemplateGrid.SelectedItem is not LabelFormatFileRecord selected)
        {
            StatusText.Text = "请先在“店内数据库标签”列表选择要上传的标签。";
            return;
        }
        // A database row can exist before its file reaches this machine, so the path is checked
        // before uploading.
        if (string.IsNullOrWhiteSpace(selected.LocalPath) || !System.IO.File.Exists(selected.LocalPath))
        {
            StatusText.Text = "数据库已有记录，但本机文件尚未同步完成：" + selected.RelativePath + "。请稍后刷新再试。";
            return;
        }
        StatusText.Text = "正在上传标签格式…";
        try
        {
            // Uses the resolved tenant id rather than the binding's id.
            var saved = await _service.UploadLabelTemplateAsync(_session.Token,
                _currentTenantCustomerId, selected.LocalPath);
            StatusText.Text = $"已保存到客户“{saved.CustomerName}”：{saved.TemplateName}，版本 {saved.Version}。";
            await RefreshAllAsync();
        }
        catch (Exception ex) { StatusText.Text = "上传失败：" + ex.Message; }
        }
        finally { EndOperation(); }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAllAsync();

    private async Task RefreshAllAsync()
    {
        try
        {
            // If resolution throws, neither grid is refreshed and the catch below reports the
            // failure.
            await ResolveCurrentTenantCustomerAsync();
            var local = await _vm.GetSharedLabelFormatFilesAsync();
            LocalTemplateGrid.ItemsSource = local;
            await LoadTemplatesAsync(QueryText.Text);
            // Written after LoadTemplatesAsync, so this count replaces the template-count message.
            StatusText.Text = local.Count == 0
                ? "店内数据库暂无 .fr3 标签记录；请先等待标签程序同步完成。"
                : $"店内数据库共有 {local.Count} 个可上传标签。";
        }
        catch (Exception ex) { StatusText.Text = "读取店内数据库标签失败：" + ex.Message; }
    }

    /// <summary>
    /// Debounce: each change cancels the previous wait, so typing several characters within 300 ms
    /// triggers only one search, for the final text.
    /// </summary>
    private async void Query_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        _searchCancellation = new CancellationTokenSource();
        try
        {
            await Task.Delay(300, _searchCancellation.Token);
            // The same token goes to the search, so a later keystroke also cancels a search
            // already under way.
            await LoadTemplatesAsync(QueryText.Text, _searchCancellation.Token);
        }
        catch (OperationCanceledException) { }
    }

    private async Task LoadTemplatesAsync(string query,
        CancellationToken token = default)
    {
        try
        {
            var templates = await _service.SearchLabelTemplatesAsync(_session.Token, query, token);
            TemplateGrid.ItemsSource = templates;
            StatusText.Text = templates.Count == 0 ? "没有找到标签格式。" : $"共找到 {templates.Count} 个标签格式。";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { StatusText.Text = "查询失败：" + ex.Message; }
    }

    private async void CopyDownload_Click(object sender, RoutedEventArgs e)
    {
        if (!TryBeginOperation("已有上传或下载任务正在处理，请等待完成。")) return;
        try
        {
        if (TemplateGrid.SelectedItem is not SalesLabelTemplate selected)
        {
            StatusText.Text = "请先选择一个标签格式。";
            return;
        }
        // Re-resolves just before copying so the copy targets the customer id under the current
        // login.
        await ResolveCurrentTenantCustomerAsync();
        var directory = await FindPrintDirectoryAsync();
        if (directory is null)
        {
            StatusText.Text = "没有找到 Print.exe 目录，请先在“佳为软件”中添加标签打印程序。";
            return;
        }
        // Answering No returns early; the outer finally still releases the busy flag.
        if (MessageBox.Show(
            $"确定把“{selected.CustomerName}”的标签格式“{selected.TemplateName}”复制给当前客户“{_binding.CustomerName}”，并下载到：\n{directory}",
            "确认复制标签格式", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        StatusText.Text = "正在复制并下载标签格式…";
        try
        {
            var copied = await _service.CopyLabelTemplateAsync(_session.Token, selected.Id,
                _currentTenantCustomerId);
            // Downloads the new copy by its own id, not the selected source template.
            var bytes = await _service.DownloadLabelTemplateAsync(_session.Token, copied.Id);
            // A blank FileName falls back to TemplateName plus ".fr3", and invalid characters
            // become '_'. For example, "A/B" becomes "A_B.fr3".
            var fileName = SafeFileName(string.IsNullOrWhiteSpace(copied.FileName)
                ? copied.TemplateName + ".fr3" : copied.FileName);
            if (!fileName.EndsWith(".fr3", StringComparison.OrdinalIgnoreCase)) fileName += ".fr3";
            var target = Path.Combine(directory, fileName);
            // Declining the overwrite skips only the local write; the copy already made on the
            // platform stays.
            if (File.Exists(target) && MessageBox.Show("本地已存在 " + fileName + "，是否覆盖？",
                "覆盖确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            await File.WriteAllBytesAsync(target, bytes);
            StatusText.Text = "已复制到当前客户并保存：" + target;
        }
        catch (Exception ex) { StatusText.Text = "复制下载失败：" + ex.Message; }
        }
        finally { EndOperation(); }
    }

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (!TryBeginOperation("已有任务正在处理，请等待完成。")) return;
        // Declared outside try so the modal dialog opens after finally has re-enabled the window
        // and cleared the busy flag.
        LabelTemplatePreviewWindow? previewWindow = null;
        try
        {
            SalesLabelTemplate selected;
            byte[] content;
            // A platform selection takes precedence when both grids have a selected row.
            if (TemplateGrid.SelectedItem is SalesLabelTemplate remote)
            {
                selected = remote;
                StatusText.Text = "正在读取标签样版…";
                content = await _service.DownloadLabelTemplateAsync(_session.Token, selected.Id);
                // Checked only when the template carries a hash. Convert.ToHexString gives
                // uppercase hex, so the comparison ignores case and trims the stored value.
                if (!string.IsNullOrWhiteSpace(selected.Sha256) &&
                    !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content))
                        .Equals(selected.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("标签文件校验未通过。");
            }
            else if (LocalTemplateGrid.SelectedItem is LabelFormatFileRecord localSelected
                && File.Exists(localSelected.LocalPath))
            {
                StatusText.Text = "正在读取本地标签样版…";
                content = await File.ReadAllBytesAsync(localSelected.LocalPath);
                // Wraps the local file in a SalesLabelTemplate with Id 0 so the preview window
                // receives the same type for both sources.
                selected = new SalesLabelTemplate(0, _currentTenantCustomerId,
                    _binding.CustomerName, Path.GetFileNameWithoutExtension(localSelected.FileName),
                    localSelected.FileName, localSelected.Revision, localSelected.FileSize,
                    string.Empty, localSelected.UpdatedBy, localSelected.ModifiedUtc);
            }
            else
            {
                StatusText.Text = "请先选择一个平台标签或本地标签。";
                return;
            }
            // Parse failures fall into the catch below, and no window is created.
            var preview = Fr3LabelPreviewParser.Parse(content);
            previewWindow = new LabelTemplatePreviewWindow(selected, preview) { Owner = this };
            StatusText.Text = $"已预览：{selected.TemplateName}。";
        }
        catch (Exception ex)
        {
            StatusText.Text = PrivateError.Message(ex, "预览标签样版");
        }
        finally { EndOperation(); }
        previewWindow?.ShowDialog();
    }

    private bool TryBeginOperation(string busyMessage)
    {
        // CompareExchange returns the old value, so 0 means this call switched the flag from idle
        // to busy. Disabling the window also blocks further input.
        if (Interlocked.CompareExchange(ref _operationBusy, 1, 0) == 0)
        {
            IsEnabled = false;
            return true;
        }
        StatusText.Text = busyMessage;
        return false;
    }

    private void EndOperation()
    {
        // The window is re-enabled before the flag is cleared.
        IsEnabled = true;
        Interlocked.Exchange(ref _operationBusy, 0);
    }

    private async Task<string?> FindPrintDirectoryAsync()
    {
        // Configured launchers come first: surrounding whitespace and quotes are stripped, and the
        // file name must be Print.exe (ignoring case) in a folder that exists.
        var programPath = _vm.SoftwareLaunchers
            .Select(x => x.TargetPath.Trim().Trim('"'))
            .FirstOrDefault(x => string.Equals(Path.GetFileName(x), "Print.exe", StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(Path.GetDirectoryName(x)));
        if (!string.IsNullOrWhiteSpace(programPath)) return Path.GetDirectoryName(programPath);
        // The fallback takes the folder of any shared label-program path whose directory exists,
        // without checking the file name.
        var sharedPrograms = await _vm.GetSharedLabelProgramPathsAsync();
        return sharedPrograms
            .Select(x => Path.GetDirectoryName(x.Trim().Trim('"')))
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && Directory.Exists(x));
    }


    /// <summary>
    /// Searches by name and keeps only exact matches, trimmed and ignoring case. A match with the
    /// bound id wins; otherwise a single match is adopted even if its id differs. No match, or
    /// several matches without the bound id, throws.
    /// </summary>
    private async Task ResolveCurrentTenantCustomerAsync()
    {
        var matches = (await _service.SearchCustomersAsync(_session.Token, _binding.CustomerName))
            .Where(x => string.Equals(x.Name.Trim(), _binding.CustomerName.Trim(),
                StringComparison.OrdinalIgnoreCase)).ToArray();
        var selected = matches.FirstOrDefault(x => x.CustomerId == _binding.CustomerId)
            ?? (matches.Length == 1 ? matches[0] : null);
        if (selected == null)
            throw new InvalidOperationException("当前登录的平台企业中没有找到已绑定客户，请返回客户绑定界面重新选择。");
        _currentTenantCustomerId = selected.CustomerId;
        // Adds the session's company name, which the constructor's text leaves out.
        CurrentCustomerText.Text = $"当前客户：{selected.Name} · {_binding.RequestCode} · {_session.CompanyName}";
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_'; the other characters are kept as they
    /// are.
    /// </summary>
    private static string SafeFileName(string value)
        => string.Concat(value.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
