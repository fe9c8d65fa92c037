/*
 * WPF dialogs for receipts, built entirely in code with no XAML. ReceiptPayConfigWindow hides its
 * payment settings until the title is clicked four times. It then loads the Leshua settings and
 * the per-method pay configs from ReceiptService and builds one editor card for each non-LESHUA
 * method. On save it validates the cards and writes both sets of settings back.
 * ReceiptDetailWindow shows a receipt's header and lines in one tab and its payments in another,
 * while PaymentDialog and TextInputDialog expose typed properties to read once they close with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace EvveVik.App;

public sealed class ReceiptPayConfigWindow : Window
{
    private readonly ReceiptService service;
    /// <summary>
    /// Both protectedContent and footer start collapsed, so only the title shows at first; because
    /// the save button lives in footer, saving is impossible before the settings have been loaded.
    /// </summary>
    private readonly StackPanel body = new(), protectedContent = new() { Visibility = Visibility.Collapsed }, footer = new()
        { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
    /// <summary>
    /// Holds one entry per loaded config in load order; Save builds its list only from here, so a
    /// window that was never unlocked has nothing to save.
    /// </summary>
    private readonly List<PayEditor> editors = [];
    private readonly CheckBox leshuaEnabled = new() { Content = "启用乐刷按收据金额生成付款码", FontSize = 17, FontWeight = FontWeights.Bold };
    private readonly TextBox merchantId = new() { Height = 34 };
    private readonly TextBlock paymentConfigState = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Counts clicks on the title until ShouldUnlock accepts them; loaded then makes the unlock and
    /// the load happen once.
    /// </summary>
    private int unlockClicks;
    private bool loaded;
    public ReceiptPayConfigWindow(ReceiptService service)
    {
        this.service = service;
        Title = "收据收款参数";
        Width = 820;
        Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        // The footer is docked and added before the scroll viewer, so the scroll viewer, as the
        // last child, fills the space that remains.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var cancel = new Button { Content = "取消", Width = 100, Height = 40 };
        cancel.Click += (_, _) => Close();
        var save = new Button { Content = "保存参数", Width = 120, Height = 40, Margin = new Thickness(8, 0, 0, 0) };
        save.Click += Save;
        footer.Children.Add(cancel);
        footer.Children.Add(save);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };
        root.Children.Add(scroll);
        var title = new TextBlock { Text = "收款信息与扫码付款", FontSize = 24, FontWeight = FontWeights.Bold, Foreground = Brushes.SteelBlue, Cursor = Cursors.Hand, Padding = new Thickness(0, 4, 0, 12) };
        title.MouseLeftButtonDown += UnlockPaymentSettings;
        body.Children.Add(title);
        body.Children.Add(protectedContent);
        protectedContent.Children.Add(new TextBlock { Text = "乐刷付款码按当前收据剩余金额实时生成，付款订单和状态只存本店数据库；工具箱向乐刷查单并核对商户、订单和金额后才自动登记到账。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 14) });
        var leshua = new Border
        {
            BorderBrush = Brushes.Orange, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7),
            Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 14)
        };
        var lp = new StackPanel();
        leshua.Child = lp;
        lp.Children.Add(leshuaEnabled);
        lp.Children.Add(new TextBlock { Text = "乐刷商户号", Margin = new Thickness(0, 10, 0, 3) });
        lp.Children.Add(merchantId);
        lp.Children.Add(new TextBlock { Text = "支付安全参数自动使用本机已有的新创销售管理配置，无需重复填写。", Foreground = Brushes.DarkOrange, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        lp.Children.Add(paymentConfigState);
        protectedContent.Children.Add(leshua);
    }
    /// <summary>
    /// The fourth click and every later one unlock: counts 1 to 3 return false, and 4 returns true.
    /// </summary>
    public static bool ShouldUnlock(int clicks) => clicks >= 4;
    private async void UnlockPaymentSettings(object sender, MouseButtonEventArgs e)
    {
        // After unlocking, further clicks are ignored, so LoadSettings cannot run again and add a
        // duplicate set of editor cards.
        if (loaded) return;
        unlockClicks++;
        if (!ShouldUnlock(unlockClicks)) return;
        // loaded is set before the await, so clicks that arrive while loading is still in progress
        // return early instead of starting a second load.
        loaded = true;
        protectedContent.Visibility = Visibility.Visible;
        footer.Visibility = Visibility.Visible;
        await LoadSettings();
    }

    private sealed class PayEditor
    {
        /// <summary>
        /// Code and Display are copied from the loaded config and written back unchanged. Bytes is
        /// the current QR image, where null means none.
        /// </summary>
        public required string Code, Display;
        public required CheckBox Enabled;
        public required TextBox Payee, Account;
        public required Image Preview;
        public byte[]? Bytes;
    }

    private async System.Threading.Tasks.Task LoadSettings()
    {
        try
        {
            var leshua = await service.LeshuaSettingsAsync();
            leshuaEnabled.IsChecked = leshua.Enabled;
            merchantId.Text = leshua.MerchantId;
            paymentConfigState.Text = leshua.PaymentConfigReady
                ? "已读取本机新创销售管理支付配置"
                : "未找到本机新创销售管理支付配置，暂时不能生成付款二维码";
            paymentConfigState.Foreground = leshua.PaymentConfigReady ? Brushes.SeaGreen : Brushes.Firebrick;
            // The LESHUA row is skipped because its settings are edited through the checkbox and
            // merchant box. As a result it never appears in the list that Save passes to
            // SavePayConfigsAsync.
            foreach (var item in (await service.PayConfigsAsync()).Where(x => x.MethodCode != "LESHUA")) AddEditor(item);
        }
        catch (Exception exception)
        {
            // Any load failure shows the message and closes the window.
            MessageBox.Show(exception.Message, "读取收款参数失败");
            Close();
        }
    }

    private void AddEditor(ReceiptPayConfig x)
    {
        // BANK gets a single-column card with no image picker. Every other method gets a second,
        // 210-wide column for the QR preview and choose/clear buttons.
        bool isBank = x.MethodCode == "BANK";
        var card = new Border
        {
            BorderBrush = Brushes.LightSteelBlue, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7),
            Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 12)
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        if (!isBank)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        card.Child = grid;
        var left = new StackPanel();
        grid.Children.Add(left);
        var enabled = new CheckBox { Content = "启用 " + x.DisplayName, IsChecked = x.Enabled, FontSize = 17, FontWeight = FontWeights.Bold };
        left.Children.Add(enabled);
        left.Children.Add(new TextBlock { Text = isBank ? "收款人姓名或公司名称" : "收款人 / 商户名称", Margin = new Thickness(0, 10, 0, 3) });
        var payee = new TextBox { Text = x.PayeeName, Height = 34 };
        left.Children.Add(payee);
        left.Children.Add(new TextBlock { Text = isBank ? "开户行和银行账号 / 银行卡号" : "账号、门店或付款说明", Margin = new Thickness(0, 8, 0, 3) });
        var account = new TextBox { Text = x.AccountText, Height = 34 };
        left.Children.Add(account);
        var preview = new Image { Width = 190, Height = 190, Stretch = Stretch.Uniform, Margin = new Thickness(10) };
        var editor = new PayEditor
        {
            Code = x.MethodCode, Display = x.DisplayName, Enabled = enabled, Payee = payee,
            Account = account, Preview = preview, Bytes = x.QrImage
        };
        if (!isBank)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            var choose = new Button { Content = "选择二维码图片", Padding = new Thickness(12, 5, 12, 5) };
            var clear = new Button { Content = "清除图片", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(8, 0, 0, 0) };
            actions.Children.Add(choose);
            actions.Children.Add(clear);
            left.Children.Add(actions);
            Grid.SetColumn(preview, 1);
            grid.Children.Add(preview);
            // Shows the stored image, if any, when the card is first built.
            SetPreview(editor);
            choose.Click += (_, _) => ChooseImage(editor);
            // Clearing leaves Bytes null, so Save will refuse to continue while this method is
            // still enabled.
            clear.Click += (_, _) => { editor.Bytes = null; SetPreview(editor); };
        }
        editors.Add(editor);
        protectedContent.Children.Add(card);
    }

    private static void SetPreview(PayEditor e)
    {
        // Null or empty bytes clear the preview instead of attempting to decode nothing.
        if (e.Bytes is null || e.Bytes.Length == 0) { e.Preview.Source = null; return; }
        using var input = new MemoryStream(e.Bytes);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the using block can dispose the
        // stream afterwards. Freeze then makes the bitmap read-only.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = input;
        image.EndInit();
        image.Freeze();
        e.Preview.Source = image;
    }

    private void ChooseImage(PayEditor e)
    {
        var dialog = new OpenFileDialog { Filter = "二维码图片|*.png;*.jpg;*.jpeg;*.bmp|所有文件|*.*" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var info = new FileInfo(dialog.FileName);
            // 5 * 1024 * 1024 = 5,242,880 bytes; a larger file is rejected before it is read.
            if (info.Length > 5 * 1024 * 1024) throw new InvalidOperationException("二维码图片不能超过5MB。");
            e.Bytes = File.ReadAllBytes(dialog.FileName);
            SetPreview(e);
        }
        catch (Exception exception)
        {
            // Any failure, including a decode error thrown by SetPreview, drops both the bytes and
            // the preview. This means a failed pick also discards the image that was there before.
            e.Bytes = null;
            e.Preview.Source = null;
            MessageBox.Show(exception.Message, "图片无效");
        }
    }

    private async void Save(object sender, RoutedEventArgs e)
    {
        try
        {
            // Snapshots every editor. IsChecked == true treats an indeterminate or null checkbox
            // as disabled.
            var configs = editors.Select(x => new ReceiptPayConfig(x.Code, x.Display, x.Enabled.IsChecked == true, x.Payee.Text, x.Account.Text, x.Bytes)).ToList();
            // Every enabled non-bank method needs a non-empty image; the first one without an
            // image stops the save, and its name appears in the message.
            foreach (var enabled in configs.Where(x => x.Enabled && x.MethodCode != "BANK"))
                if (enabled.QrImage is not { Length: > 0 }) throw new InvalidOperationException(enabled.DisplayName + "已启用，请先选择二维码图片。");
            // Only the first BANK entry is checked: when it is enabled, both the payee and the
            // account text must be non-blank.
            var bank = configs.FirstOrDefault(x => x.MethodCode == "BANK");
            if (bank?.Enabled == true && (string.IsNullOrWhiteSpace(bank.PayeeName) || string.IsNullOrWhiteSpace(bank.AccountText)))
                throw new InvalidOperationException("银行转账已启用，请填写收款人或公司名称，以及开户行和银行账号/银行卡号。");
            // Pay configs are saved before the Leshua settings. If the second call throws, the
            // first has already been written, and the window stays open showing the error.
            await service.SavePayConfigsAsync(configs);
            await service.SaveLeshuaSettingsAsync(leshuaEnabled.IsChecked == true, merchantId.Text);
            MessageBox.Show("收款参数已保存。银行转账信息会显示在收据下方。", "保存成功");
            // Setting DialogResult closes the window and tells the ShowDialog caller that the save
            // succeeded.
            DialogResult = true;
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

public sealed class ReceiptDetailWindow : Window
{
    /// <summary>
    /// A read-only view whose two grids generate their columns from the properties of the line and
    /// payment items.
    /// </summary>
    public ReceiptDetailWindow(ReceiptDocument d)
    {
        Title = "收据详情 " + d.Header.No;
        Width = 850;
        Height = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var tabs = new TabControl();
        Content = tabs;
        var p = new StackPanel { Margin = new Thickness(18) };
        p.Children.Add(new TextBlock
        {
            Text = $"{d.Header.Title}　¥{d.Header.Total:N2}　{d.Header.Date:yyyy-MM-dd HH:mm}",
            FontSize = 22,
            FontWeight = FontWeights.Bold
        });
        p.Children.Add(new DataGrid
        {
            ItemsSource = d.Lines,
            AutoGenerateColumns = true,
            IsReadOnly = true,
            Height = 360,
            Margin = new Thickness(0, 15, 0, 0)
        });
        p.Children.Add(new TextBlock { Text = "备注：" + d.Header.Remark, Margin = new Thickness(0, 12, 0, 0) });
        tabs.Items.Add(new TabItem { Header = "收据明细", Content = p });
        tabs.Items.Add(new TabItem
        {
            Header = "分次收款记录",
            Content = new DataGrid
            {
                ItemsSource = d.Payments,
                AutoGenerateColumns = true,
                IsReadOnly = true,
                Margin = new Thickness(12)
            }
        });
    }
}

public sealed class PaymentDialog : Window
{
    private readonly TextBox amount = new(), reference = new(), remark = new();
    private readonly ComboBox method = new() { ItemsSource = new[] { "现金", "微信", "支付宝", "银行转账" }, SelectedIndex = 0 };
    private readonly CheckBox close = new() { Content = "少收差额并直接结清" };
    /// <summary>
    /// Text that fails to parse yields 0, e.g. "12.5" gives 12.5 and "abc" gives 0, so blank input
    /// and zero look the same. Parsing uses the current culture.
    /// </summary>
    public decimal Amount => decimal.TryParse(amount.Text, out var v) ? v : 0;
    public string Method => Convert.ToString(method.SelectedItem) ?? "现金";
    public string Reference => reference.Text;
    public string Remark => remark.Text;
    public bool CloseShort => close.IsChecked == true;
    public PaymentDialog(decimal remaining)
    {
        Title = "登记本次收款";
        Width = 430;
        Height = 430;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The amount is prefilled with the remaining balance to two decimals, e.g. 88 becomes
        // "88.00".
        amount.Text = remaining.ToString("0.00");
        var p = new StackPanel { Margin = new Thickness(24) };
        Content = p;
        (string L, Control C)[] rows = [
            ("本次实际收到金额", amount), ("收款方式", method), ("支付流水号（可不填）", reference), ("备注", remark)
        ];
        // Each label is placed directly above its control, in the order of rows.
        foreach (var row in rows) { p.Children.Add(new TextBlock { Text = row.L, Margin = new Thickness(0, 8, 0, 4) }); p.Children.Add(row.C); }
        p.Children.Add(close);
        var ok = new Button { Content = "确定登记", Height = 42, Margin = new Thickness(0, 18, 0, 0) };
        // No validation happens here; the dialog closes as soon as OK is clicked, so Amount may be
        // 0.
        ok.Click += (_, _) => { DialogResult = true; };
        p.Children.Add(ok);
    }
}

public sealed class TextInputDialog : Window
{
    /// <summary>
    /// Because AcceptsReturn is set, Enter inserts a newline instead of confirming, so multi-line
    /// text can be entered.
    /// </summary>
    private readonly TextBox input = new() { AcceptsReturn = true, Height = 100, TextWrapping = TextWrapping.Wrap };
    public string Value => input.Text;
    public TextInputDialog(string title, string prompt)
    {
        Title = title;
        Width = 430;
        Height = 280;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var p = new StackPanel { Margin = new Thickness(22) };
        Content = p;
        p.Children.Add(new TextBlock { Text = prompt });
        p.Children.Add(input);
        var ok = new Button { Content = "确定", Height = 40, Margin = new Thickness(0, 15, 0, 0) };
        // Value is returned exactly as typed, without trimming.
        ok.Click += (_, _) => DialogResult = true;
        p.Children.Add(ok);
    }
}
