/*
 * Shows up to 5000 platform products from a local shared cache, filtered by a trimmed keyword, and
 * refreshes that cache from the platform on request. Each load opens its own connection through
 * the view model and disposes it afterwards. A sync downloads a snapshot for the given database
 * id, then reloads with the current keyword.
 */
namespace EvveVik.App;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

public partial class PlatformProductCatalogWindow : Window
{
    private readonly ProductDataCenterService _service = new();
    private readonly EvveVik.App.ViewModels.MainViewModel _vm;
    private readonly string _databaseId;
    /// <summary>
    /// 0 when idle and 1 while a download runs; switched with Interlocked so a second click cannot
    /// start another download.
    /// </summary>
    private int _syncing;

    public PlatformProductCatalogWindow(EvveVik.App.ViewModels.MainViewModel vm, string databaseId)
    {
        InitializeComponent();
        _vm = vm;
        _databaseId = databaseId;
        Loaded += async (_, _) => await LoadAsync(string.Empty);
    }

    private async Task LoadAsync(string keyword)
    {
        try
        {
            await using var cn = await _vm.OpenCurrentConnectionAsync();
            var rows = await _service.LoadSharedCacheCatalogAsync(cn, keyword, 5000);
            ProductsGrid.ItemsSource = rows;
            StatusText.Text = rows.Count == 0 ? "本地缓存暂无商品；联网时点击“从平台更新后显示”。" : $"已显示 {rows.Count:N0} 条本地平台商品缓存。";
        }
        catch (Exception error) { StatusText.Text = "读取失败：" + error.Message; }
    }

    private async void Sync_Click(object sender, RoutedEventArgs e)
    {
        if (Interlocked.CompareExchange(ref _syncing, 1, 0) != 0)
        {
            StatusText.Text = "共享资料正在下载，请等待完成。";
            return;
        }

        // Disables the whole window so no query or second sync can start mid-download.
        IsEnabled = false;
        StatusText.Text = "正在从平台分批下载最新共享资料…";
        try
        {
            StatusText.Text = await _service.DownloadSharedSnapshotAsync(_vm, _databaseId);
            // This reload sets StatusText again, replacing the download summary with the row count
            // or a read error.
            await LoadAsync(KeywordText.Text.Trim());
        }
        catch (Exception error)
        {
            StatusText.Text = "平台更新失败，仍可查询原本地缓存：" + error.Message;
        }
        finally
        {
            IsEnabled = true;
            Interlocked.Exchange(ref _syncing, 0);
        }
    }
    private async void Query_Click(object sender, RoutedEventArgs e) => await LoadAsync(KeywordText.Text.Trim());
    private async void All_Click(object sender, RoutedEventArgs e) { KeywordText.Clear(); await LoadAsync(string.Empty); }
    private async void Keyword_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { e.Handled = true; await LoadAsync(KeywordText.Text.Trim()); } }
}
