using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace EvveVik.App;

public partial class RegistrationCloudBackupMaintenanceWindow : Window
{
    private const string BaseUrl = "https://platform.example:18888/jxc";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly SalesPlatformSession _session;
    private bool _busy;

    public RegistrationCloudBackupMaintenanceWindow(SalesPlatformSession session)
    {
        InitializeComponent();
        _session = session;
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void QueryText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        if (_busy) return;
        SetBusy(true, "正在读取平台备份…");
        try
        {
            var url = BaseUrl + "/solnetix/registration-backups?query=" + Uri.EscapeDataString(QueryText.Text.Trim());
            using var request = Authorized(HttpMethod.Get, url);
            using var response = await Http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ReadError(text, response.ReasonPhrase));
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            var array = root.ValueKind == JsonValueKind.Array ? root : FindArray(root);
            var items = array.ValueKind == JsonValueKind.Array
                ? array.EnumerateArray().Select(ReadItem).Where(x => x.BackupId > 0).ToArray()
                : Array.Empty<RegistrationCloudBackupItem>();
            BackupGrid.ItemsSource = items;
            if (items.Length == 1) BackupGrid.SelectedIndex = 0;
            StatusText.Text = $"共 {items.Length} 份备份。";
        }
        catch (Exception ex) { StatusText.Text = "查询失败：" + ex.Message; }
        finally { SetBusy(false); }
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (BackupGrid.SelectedItem is not RegistrationCloudBackupItem item) { StatusText.Text = "请先选择一份备份。"; return; }
        var safeCustomer = string.Concat(item.CustomerName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var dialog = new SaveFileDialog { Filter = "佳为注册备份 (*.json.gz)|*.json.gz", FileName = $"{safeCustomer}_店{item.StoreNumber}_{item.BackupCreatedAt:yyyyMMddHHmmss}.json.gz" };
        if (dialog.ShowDialog(this) != true) return;
        SetBusy(true, "正在下载并校验备份…");
        try
        {
            var url = BaseUrl + "/solnetix/registration-backups/download?backupId=" + item.BackupId;
            using var request = Authorized(HttpMethod.Get, url);
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ReadError(await response.Content.ReadAsStringAsync(), response.ReasonPhrase));
            var bytes = await response.Content.ReadAsByteArrayAsync();
            var actual = Convert.ToHexString(SHA256.HashData(bytes));
            var expected = response.Headers.TryGetValues("X-Content-SHA256", out var values) ? values.FirstOrDefault() : item.Size > 0 ? null : null;
            if (!string.IsNullOrWhiteSpace(expected) && !string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("平台文件校验失败，已停止保存。");
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            StatusText.Text = "下载完成，SHA256：" + actual;
        }
        catch (Exception ex) { StatusText.Text = "下载失败：" + ex.Message; }
        finally { SetBusy(false); }
    }

    private HttpRequestMessage Authorized(HttpMethod method, string url) => new(method, url)
    {
        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _session.Token) }
    };

    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        RefreshButton.IsEnabled = DownloadButton.IsEnabled = !busy;
        if (status != null) StatusText.Text = status;
    }

    private static JsonElement FindArray(JsonElement root)
    {
        foreach (var name in new[] { "items", "backups", "data", "rows", "list" })
            if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array) return value;
        return default;
    }

    private static RegistrationCloudBackupItem ReadItem(JsonElement x) => new(
        Number(x, "backupId", "id"), Text(x, "customerName"), Text(x, "databaseId"), (int)Number(x, "storeNumber"),
        Text(x, "locationDisplay"), Text(x, "clientVersion"), Date(x, "backupCreatedAt", "uploadedAt"), Number(x, "size", "compressedSize"), Bool(x, "bound"));

    private static string Text(JsonElement x, params string[] names)
    {
        foreach (var name in names) if (x.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null) return value.ToString();
        return "";
    }

    private static long Number(JsonElement x, params string[] names)
    {
        foreach (var name in names) if (x.TryGetProperty(name, out var value) && (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) || long.TryParse(value.ToString(), out number))) return number;
        return 0;
    }

    private static bool Bool(JsonElement x, string name) => x.TryGetProperty(name, out var value) && (value.ValueKind == JsonValueKind.True || bool.TryParse(value.ToString(), out var parsed) && parsed);
    private static DateTime Date(JsonElement x, params string[] names) { foreach (var name in names) if (x.TryGetProperty(name, out var value) && DateTime.TryParse(value.ToString(), out var date)) return date; return DateTime.MinValue; }

    private static string ReadError(string text, string? fallback)
    {
        try { using var doc = JsonDocument.Parse(text); foreach (var name in new[] { "message", "error", "detail" }) if (doc.RootElement.TryGetProperty(name, out var value)) return value.ToString(); } catch { }
        return string.IsNullOrWhiteSpace(text) ? fallback ?? "平台请求失败" : text;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
