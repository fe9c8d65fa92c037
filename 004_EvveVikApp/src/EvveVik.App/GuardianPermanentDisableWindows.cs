using System.Windows;
using System.Windows.Controls;
using EvveVik.App.ViewModels;

namespace EvveVik.App;

/// <summary>永久关闭守护前的平台维护身份认证：用新创销售管理账号重新登录（多企业时先选企业）。</summary>
internal sealed class GuardianPermanentDisableAuthenticationWindow : Window
{
    private readonly AfterSalesCustomerBindingService _service = new();
    private readonly TextBox _account = new() { Margin = new Thickness(0, 4, 0, 8) };
    private readonly PasswordBox _password = new() { Margin = new Thickness(0, 4, 0, 8) };
    private readonly ComboBox _tenants = new() { Margin = new Thickness(0, 4, 0, 8), Visibility = Visibility.Collapsed };
    private IReadOnlyList<(string TenantCode, string CompanyName)> _tenantList = [];
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.Firebrick };

    public GuardianPermanentDisableAuthenticationWindow(MainViewModel vm)
    {
        Title = "维护人员身份认证";
        Width = 380;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        _account.Text = AfterSalesSessionCache.Current?.Account ?? "";
        var login = new Button { Content = "登录并认证", IsDefault = true, Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 8, 8, 0) };
        var cancel = new Button { Content = "取消", IsCancel = true, Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 8, 0, 0) };
        login.Click += async (_, _) => await LoginAsync(login);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { login, cancel } };
        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                new TextBlock { Text = "永久关闭数据库守护需要维护人员重新登录平台账号。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) },
                new TextBlock { Text = "账号（手机号）" }, _account,
                new TextBlock { Text = "密码" }, _password,
                _tenants, _message, buttons,
            },
        };
    }

    public SalesPlatformSession? Session { get; private set; }

    private async Task LoginAsync(Button login)
    {
        if (string.IsNullOrWhiteSpace(_account.Text) || _password.Password.Length == 0)
        {
            _message.Text = "请输入账号和密码。";
            return;
        }

        login.IsEnabled = false;
        _message.Text = "";
        try
        {
            var tenant = _tenants.SelectedIndex >= 0 ? _tenantList[_tenants.SelectedIndex].TenantCode : "";
            var (session, tenants) = await _service.LoginAsync(_account.Text, _password.Password, tenant);
            if (session is null)
            {
                _tenantList = tenants;
                _tenants.ItemsSource = tenants.Select(x => $"{x.CompanyName}（{x.TenantCode}）").ToArray();
                _tenants.SelectedIndex = tenants.Count > 0 ? 0 : -1;
                _tenants.Visibility = Visibility.Visible;
                _message.Text = "该账号属于多个企业，请选择企业后再次登录。";
                return;
            }

            AfterSalesSessionCache.Set(session);
            Session = session;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            _message.Text = ex.Message;
        }
        finally
        {
            login.IsEnabled = true;
        }
    }
}

/// <summary>永久关闭守护的最后确认：须手工输入确认文字。</summary>
internal sealed class GuardianPermanentDisableConfirmationWindow : Window
{
    private const string ConfirmationText = "永久关闭";

    public GuardianPermanentDisableConfirmationWindow()
    {
        Title = "确认永久关闭数据库守护";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        var input = new TextBox { Margin = new Thickness(0, 8, 0, 8) };
        var ok = new Button { Content = "确认关闭", IsEnabled = false, Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "取消", IsCancel = true, IsDefault = true, Padding = new Thickness(16, 4, 16, 4) };
        input.TextChanged += (_, _) => ok.IsEnabled = input.Text.Trim() == ConfirmationText;
        ok.Click += (_, _) => DialogResult = true;
        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = "永久关闭后，守护服务将释放全部备份文件句柄并停止拦截管理入口，退出工具箱或重启电脑后仍保持关闭，"
                        + "备份文件可以被删除或覆盖。\n\n如确认，请在下面输入“" + ConfirmationText + "”：",
                },
                input,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } },
            },
        };
    }
}
