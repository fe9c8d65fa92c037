/*
 * Shows a database's registration state and lets the user apply for or refresh a license. On load
 * it reads the stored state without going online, then starts a timer that queries the service
 * online every few seconds. Every state the service returns goes through ShowState, which fills
 * the fields, sets HasValidLicense and rebuilds the request code and QR image. When a refresh or
 * poll finds a valid license, the window closes with DialogResult true.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using EvveVik.App.ViewModels;
using QRCoder;

namespace EvveVik.App;

public partial class RegistrationWindow : Window
{
    public bool HasValidLicense { get; private set; }

    private readonly EvveVik.App.ViewModels.MainViewModel _vm;
    private readonly DatabaseRegistrationService _service = new();
    /// <summary>
    /// Started only after the first offline load finishes in Loaded. It stops when the window
    /// closes or when a poll finds a valid license.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _registrationPollTimer = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };
    /// <summary>
    /// Tick handlers are async, so a new tick can arrive while a slow query is still running; this
    /// flag makes that tick return at once.
    /// </summary>
    private bool _polling;

    public RegistrationWindow(EvveVik.App.ViewModels.MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        _registrationPollTimer.Tick += async (_, _) => await PollRegistrationAsync();
        Loaded += async (_, _) =>
        {
            await RefreshLocalAsync(online: false);
            _registrationPollTimer.Start();
        };
        Closed += (_, _) => _registrationPollTimer.Stop();
    }

    /// <summary>
    /// With online true the service is asked to refresh; otherwise the stored state is only loaded.
    /// On failure the status line shows the error and HasValidLicense keeps its previous value.
    /// </summary>
    private async Task RefreshLocalAsync(bool online)
    {
        try
        {
            await using var cn = await _vm.OpenCurrentConnectionAsync();
            var state = online
                ? await _service.RefreshAsync(cn, _vm.StoreName)
                : await _service.LoadAsync(cn, _vm.StoreName);
            ShowState(state);
        }
        catch (Exception ex)
        {
            StatusText.Text = $"注册检查失败：{ex.Message}";
        }
    }

    private void ShowState(RegistrationState s)
    {
        DatabaseIdText.Text = s.DatabaseId;
        CustomerText.Text = string.IsNullOrWhiteSpace(s.CustomerName) ? _vm.StoreName : s.CustomerName;
        ContactText.Text = s.ContactName;
        PhoneText.Text = s.Phone;
        RequestCountText.Text = s.RequestCount == 0 ? "尚未申请" : $"第 {s.RequestCount} 次申请";
        // During a trial this shows the days left; otherwise it shows the expiry date, or the
        // trial-ended text when ExpiresAt is null.
        ExpiresText.Text = s.IsTrial ? $"试用剩余 {s.TrialDaysLeft} 天" : s.ExpiresAt?.ToString("yyyy-MM-dd") ?? "试用已结束";
        HasValidLicense = s.IsValid;
        // TimeSpan.Days truncates, so adding 1 rounds up. For example, 2.5 days left shows 3. The
        // renewal branch assumes ExpiresAt is set.
        StatusText.Text = !s.IsValid
            ? s.IsTrial ? $"首次使用可试用10天，当前还可使用 {s.TrialDaysLeft} 天。" : "试用已结束，请申请正式注册。"
            : s.NeedsRenewal ? $"授权将在 {(s.ExpiresAt!.Value - DateTime.Now).Days + 1} 天后到期，请重新申请续期。" : "授权正常。";

        UpdateRequestCode(s);
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(CustomerText.Text))
        {
            MessageBox.Show("客户名称不能为空。", "资料不完整");
            return;
        }

        try
        {
            await using var cn = await _vm.OpenCurrentConnectionAsync();
            var state = await _service.ApplyAsync(cn, CustomerText.Text, ContactText.Text, PhoneText.Text,
                _vm.StoreName, _vm.SelectedStore?.StoreNumber ?? 1);
            ShowState(state);
            MessageBox.Show("申请已提交，请联系李华审核。审核后点击“刷新审核结果”。", "申请成功");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "申请失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshLocalAsync(online: true);
        // The window closes only if this online refresh reports a valid license. A failed refresh
        // leaves the earlier flag in place.
        if (HasValidLicense)
        {
            DialogResult = true;
            Close();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void CopyRequestCode_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Clipboard.SetText(RequestCodeText.Text);
        MessageBox.Show("注册申请码已复制，可以直接发给李华。", "复制成功");
    }

    private void UpdateRequestCode(RegistrationState s)
    {
        var code = DatabaseRegistrationService.BuildShortRequestCode(s.DatabaseId);
        RequestCodeText.Text = code;
        // The QR code uses medium error correction, 7 pixels per module and quiet zones. OnLoad
        // makes the PNG bytes decode during EndInit, and Freeze makes the bitmap read-only.
        using var data = QRCodeGenerator.GenerateQrCode(code,
            QRCodeGenerator.ECCLevel.M);
        using var qr = new PngByteQRCode(data);
        var bytes = qr.GetGraphic(7, drawQuietZones: true);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        RequestQrImage.Source = image;
    }

    private async Task PollRegistrationAsync()
    {
        // Skips the tick while another poll is still running or once a license is already valid.
        if (_polling || HasValidLicense) return;
        _polling = true;
        try
        {
            await using var cn = await _vm.OpenCurrentConnectionAsync();
            var state = await _service.RefreshAsync(cn, _vm.StoreName);
            ShowState(state);
            if (state.IsValid)
            {
                _registrationPollTimer.Stop();
                MessageBox.Show("注册审核已经通过，软件已正式授权。", "注册成功",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = $"正在等待审核，最近一次查询失败：{ex.Message}";
        }
        finally
        {
            // Reset in finally so that a failed query does not block later ticks.
            _polling = false;
        }
    }
}
