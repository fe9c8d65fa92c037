using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using EvveVik.App.ViewModels;

namespace EvveVik.App;

/// <summary>主窗口“收据管理”页（ReceiptPanel）：收据列表与搜索、新建收据、查看、收款、作废、收款参数、付款码，并定时确认线上付款。</summary>
public partial class ReceiptControl : UserControl
{
    private readonly DispatcherTimer searchTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private readonly DispatcherTimer syncTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly ObservableCollection<ReceiptLineInput> lines = [];
    private MainViewModel? vm;
    private ReceiptService? service;
    private bool syncing;
    private long? payCodeReceiptId;

    public IReadOnlyList<ReceiptItemHistory> ItemHistory { get; private set; } = [];

    public ReceiptControl()
    {
        InitializeComponent();
        LinesGrid.ItemsSource = lines;
        searchTimer.Tick += async (_, _) =>
        {
            searchTimer.Stop();
            if (ReceiptSearch.Ready(QueryText.Text)) await Run("查询收据", RefreshAsync);
        };
        syncTimer.Tick += async (_, _) => await SyncOnlinePaymentsAsync();
        ResetForm();
    }

    public void Attach(MainViewModel vm)
    {
        this.vm = vm;
        service = new ReceiptService(vm);
        TitleCombo.ItemsSource = null;
        syncTimer.Start();
    }

    public async Task RefreshAsync()
    {
        if (service is null) return;
        var query = QueryText.Text.Trim();
        var rows = (await service.ListAsync(query)).ToList();
        if (query.Length > 0)
            rows.AddRange((await service.ListAsync()).Where(r => rows.All(x => x.Id != r.Id) &&
                ReceiptSearch.Match(query, r.No, r.Title, r.Total.ToString("0.00"), r.Remark, r.Operator)));
        ReceiptGrid.ItemsSource = rows;
        StatusText.Text = $"共 {rows.Count} 张收据";
        if (TitleCombo.ItemsSource is null)
        {
            TitleCombo.ItemsSource = await service.SuppliersAsync();
            ItemHistory = await service.ItemHistoryAsync();
        }
    }

    private async Task SyncOnlinePaymentsAsync()
    {
        if (service is null || syncing || vm is not { IsLoggedIn: true }) return;
        syncing = true;
        try
        {
            await service.SyncOnlinePaymentsAsync();
            if (IsVisible) await RefreshAsync();
        }
        catch (Exception ex) { StatusText.Text = "线上付款确认暂未完成：" + ex.Message; }
        finally { syncing = false; }
    }

    private void QueryText_TextChanged(object sender, TextChangedEventArgs e)
    {
        searchTimer.Stop();
        searchTimer.Start();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await Run("刷新收据", RefreshAsync);

    private async void TitleCombo_DropDownOpened(object sender, EventArgs e)
    {
        if (service is null) return;
        var text = TitleCombo.Text;
        await Run("读取收据抬头", async () => TitleCombo.ItemsSource = await service.SuppliersAsync(TitleCombo.SelectedItem is null ? text : ""));
        TitleCombo.Text = text;
    }

    private void ItemCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox { SelectedItem: ReceiptItemHistory item, DataContext: ReceiptLineInput line }) return;
        line.Name = item.Name;
        line.Specification = item.Specification;
        line.Unit = item.Unit;
        line.Price = item.Price;
    }

    private void LinesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e) =>
        Dispatcher.InvokeAsync(() => { TotalText.Text = lines.Sum(x => Math.Round(x.Quantity * x.Price, 2)).ToString("N2"); }, DispatcherPriority.Background);

    private void New_Click(object sender, RoutedEventArgs e) => ResetForm();

    private void ResetForm()
    {
        TitleCombo.SelectedItem = null;
        TitleCombo.Text = "";
        ReceiptDate.SelectedDate = DateTime.Today;
        RemarkText.Text = "";
        lines.Clear();
        lines.Add(new ReceiptLineInput());
        TotalText.Text = "0.00";
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (service is null) return;
        LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var text = TitleCombo.Text.Trim();
        var (source, code, name) = TitleCombo.SelectedItem is ReceiptSupplier s && s.Display == text
            ? (s.Source, s.Code, s.Name)
            : ("MANUAL", "", text);
        var rows = lines.Where(x => !string.IsNullOrWhiteSpace(x.Name) || x.Price != 0)
            .Select((x, i) => new ReceiptLineRow(i + 1, x.Name, x.Specification, x.Unit, x.Quantity, x.Price, 0)).ToList();
        await Run("保存收据", async () =>
        {
            var id = await service.SaveAsync(source, code, name, ReceiptDate.SelectedDate ?? DateTime.Today, rows, RemarkText.Text);
            ResetForm();
            TitleCombo.ItemsSource = null;
            await RefreshAsync();
            ReceiptGrid.SelectedItem = ((IEnumerable<ReceiptRow>)ReceiptGrid.ItemsSource).FirstOrDefault(x => x.Id == id);
            StatusText.Text = "收据已保存。";
        });
    }

    private async void Detail_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } row || service is null) return;
        await Run("查看收据", async () => Show(new ReceiptDetailWindow(await service.GetAsync(row.Id))));
    }

    private async void Pay_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } row || service is null) return;
        if (row.Status is "PAID" or "VOID") { MessageBox.Show("这张收据已经结清或作废，不能再收款。", "收据管理"); return; }
        var dialog = new PaymentDialog(row.Total - row.Paid);
        if (Show(dialog) != true) return;
        await Run("登记收款", async () =>
        {
            await service.AddPaymentAsync(row.Id, dialog.Amount, dialog.Method, dialog.Reference, dialog.Remark, dialog.CloseShort);
            ClearPayCode();
            await RefreshAsync();
        });
    }

    private async void Void_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } row || service is null) return;
        var dialog = new TextInputDialog("作废收据 " + row.No, "请输入作废原因（至少2个字）：");
        if (Show(dialog) != true) return;
        await Run("作废收据", async () =>
        {
            await service.VoidAsync(row.Id, dialog.Value);
            await RefreshAsync();
        });
    }

    private void PayConfig_Click(object sender, RoutedEventArgs e)
    {
        if (service is not null) Show(new ReceiptPayConfigWindow(service));
    }

    private async void OnlinePay_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } row || service is null) return;
        await Run("生成付款码", async () =>
        {
            var code = (await service.OnlinePaymentCodesAsync(row.Id)).FirstOrDefault();
            QrImage.Source = code?.QrImage is { } png ? Png(png) : null;
            QrText.Text = code is null ? "这张收据已结清或作废，无需付款码。" : $"{row.No} {code.DisplayName}（{code.PayeeName}）{code.AccountText}";
            payCodeReceiptId = row.Id;
        });
    }

    /// <summary>选中的不再是付款码所属的收据时，清掉付款码。</summary>
    private void ReceiptGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if ((ReceiptGrid.SelectedItem as ReceiptRow)?.Id != payCodeReceiptId) ClearPayCode();
    }

    private void ClearPayCode()
    {
        payCodeReceiptId = null;
        QrImage.Source = null;
        QrText.Text = "";
    }

    private ReceiptRow? Selected()
    {
        if (ReceiptGrid.SelectedItem is ReceiptRow row) return row;
        MessageBox.Show("请先在列表中选择一张收据。", "收据管理");
        return null;
    }

    private bool? Show(Window window)
    {
        window.Owner = Window.GetWindow(this);
        return window.ShowDialog();
    }

    private async Task Run(string action, Func<Task> job)
    {
        try { await job(); }
        catch (Exception ex)
        {
            var message = ex is InvalidOperationException ? ex.Message : PrivateError.Message(ex, action);
            StatusText.Text = message;
            MessageBox.Show(message, action, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static BitmapImage Png(byte[] bytes)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }
}

/// <summary>新建收据时可编辑的一行明细。</summary>
public sealed partial class ReceiptLineInput : ObservableObject
{
    [ObservableProperty] private string name = "";
    [ObservableProperty] private string specification = "";
    [ObservableProperty] private string unit = "";
    [ObservableProperty] private decimal quantity = 1;
    [ObservableProperty] private decimal price;
}
