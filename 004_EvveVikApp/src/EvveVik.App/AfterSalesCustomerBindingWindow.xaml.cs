using System.Windows;
using System.Windows.Input;
using EvveVik.App.ViewModels;

namespace EvveVik.App;

/// <summary>售后平台维护入口：登录新创销售管理（可选企业），查找或新建客户并把本店数据库绑定过去，再打开需要平台会话的维护窗口。</summary>
public partial class AfterSalesCustomerBindingWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly AfterSalesCustomerBindingService _service = new();
    private readonly DatabaseRegistrationService _registrationService = new();
    private IReadOnlyList<(string TenantCode, string CompanyName)> _tenants = [];
    private RegistrationState? _registration;
    private AfterSalesCustomerBinding? _binding;

    public AfterSalesCustomerBindingWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        // 本窗口打开期间平台会话不过期；关闭后按缓存规则延迟清除。
        AfterSalesSessionCache.BeginUse();
        Closed += (_, _) => AfterSalesSessionCache.EndUse();
        Loaded += async (_, _) => await RunAsync("读取本店注册与绑定", LoadAsync);
    }

    private async Task LoadAsync()
    {
        AccountText.Text = AfterSalesSessionCache.Current?.Account ?? string.Empty;
        ShowState();
        await using (var cn = await _vm.OpenCurrentConnectionAsync())
        {
            _registration = await _registrationService.LoadAsync(cn, _vm.StoreName);
            if (!string.IsNullOrWhiteSpace(_registration.DatabaseId))
                _binding = await _service.LoadBindingAsync(cn, _registration.DatabaseId);
        }
        NewCustomerName.Text = _binding?.CustomerName ?? _registration.CustomerName;
        CustomerQuery.Text = NewCustomerName.Text;
        if (AfterSalesSessionCache.Current is { } session && !await _service.IsSessionValidAsync(session))
        {
            AfterSalesSessionCache.Clear();
            StatusText.Text = "平台登录已失效，请重新登录。";
        }
        ShowState();
    }

    private async void Login_Click(object sender, RoutedEventArgs e) => await RunAsync("登录", async () =>
    {
        var tenant = TenantCombo.Visibility == Visibility.Visible && TenantCombo.SelectedIndex >= 0
            ? _tenants[TenantCombo.SelectedIndex].TenantCode : string.Empty;
        var (session, tenants) = await _service.LoginAsync(AccountText.Text, PasswordInput.Password, tenant);
        if (session is null)
        {
            _tenants = tenants;
            TenantCombo.ItemsSource = tenants.Select(x => $"{x.CompanyName}（{x.TenantCode}）").ToArray();
            TenantCombo.SelectedIndex = tenants.Count > 0 ? 0 : -1;
            TenantCombo.Visibility = Visibility.Visible;
            StatusText.Text = tenants.Count == 0 ? "平台没有返回可选择的企业。" : "该账号属于多个企业，请选择企业后再点“登录”。";
            return;
        }
        AfterSalesSessionCache.Set(session);
        PasswordInput.Clear();
        TenantCombo.Visibility = Visibility.Collapsed;
        ShowState();
        StatusText.Text = "登录成功。";
        if (!string.IsNullOrWhiteSpace(CustomerQuery.Text)) await SearchAsync();
    });

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        AfterSalesSessionCache.Clear();
        CustomerGrid.ItemsSource = null;
        ShowState();
        StatusText.Text = "已退出平台登录。";
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await RunAsync("查询客户", SearchAsync);

    private async void CustomerQuery_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await RunAsync("查询客户", SearchAsync);
    }

    private async Task SearchAsync()
    {
        var customers = await _service.SearchCustomersAsync(RequireSession().Token, CustomerQuery.Text);
        CustomerGrid.ItemsSource = customers;
        CustomerGrid.SelectedItem = customers.FirstOrDefault(x => x.CustomerId == _binding?.CustomerId);
        StatusText.Text = customers.Count == 0 ? "没有找到客户，可以新建。" : $"找到 {customers.Count} 个客户。";
    }

    private async void CreateCustomer_Click(object sender, RoutedEventArgs e) => await RunAsync("新建客户", async () =>
    {
        var customer = await _service.CreateCustomerAsync(RequireSession().Token, NewCustomerName.Text);
        CustomerGrid.ItemsSource = new[] { customer };
        CustomerGrid.SelectedIndex = 0;
        StatusText.Text = $"平台客户“{customer.Name}”（编号 {customer.CustomerId}）已就绪，确认无误后点“绑定所选客户”。";
    });

    private async void Bind_Click(object sender, RoutedEventArgs e) => await RunAsync("绑定客户", async () =>
    {
        var session = RequireSession();
        if (_registration is null || string.IsNullOrWhiteSpace(_registration.DatabaseId))
            throw new InvalidOperationException("没有读取到本店数据库注册信息，不能绑定。");
        if (CustomerGrid.SelectedItem is not SalesPlatformCustomer customer)
            throw new InvalidOperationException("请先在列表中选择要绑定的客户。");
        var current = _binding is null ? "当前未绑定。" : $"当前已绑定：{_binding.CustomerName}（编号 {_binding.CustomerId}），将被替换。";
        if (MessageBox.Show($"确定把本店数据库绑定到平台客户“{customer.Name}”（编号 {customer.CustomerId}）吗？\n\n{current}",
                "确认绑定", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        await using var cn = await _vm.OpenCurrentConnectionAsync();
        await _service.BindAsync(cn, _registration, session, customer);
        _binding = await _service.LoadBindingAsync(cn, _registration.DatabaseId);
        ShowState();
        StatusText.Text = "绑定成功。";
    });

    private void ProductMaintenance_Click(object sender, RoutedEventArgs e)
        => Open(() => new PlatformProductMaintenanceWindow(_vm, RequireSession()));

    private void CategoryBackup_Click(object sender, RoutedEventArgs e)
        => Open(() => new CategoryBackupWindow(_vm, RequireSession(), _binding));

    private void LabelTemplate_Click(object sender, RoutedEventArgs e)
        => Open(() => new AfterSalesLabelTemplateWindow(_vm, _service, RequireSession(),
            _binding ?? throw new InvalidOperationException("请先把本店数据库绑定到平台客户。")));

    private void RegistrationBackup_Click(object sender, RoutedEventArgs e)
        => Open(() => new RegistrationCloudBackupMaintenanceWindow(RequireSession()));

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Open(Func<Window> create)
    {
        try
        {
            var window = create();
            window.Owner = this;
            window.ShowDialog();
        }
        catch (InvalidOperationException ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private static SalesPlatformSession RequireSession()
        => AfterSalesSessionCache.Current ?? throw new InvalidOperationException("请先登录新创销售管理平台。");

    private void ShowState()
    {
        var session = AfterSalesSessionCache.Current;
        SessionText.Text = session is null
            ? "未登录新创销售管理平台。"
            : $"已登录：{session.EmployeeName}（{session.Account}）　企业：{session.CompanyName}";
        RegistrationText.Text = string.IsNullOrWhiteSpace(_registration?.DatabaseId)
            ? "本店数据库注册信息：未读取"
            : $"本店数据库：{_registration.DatabaseId}　申请码：{DatabaseRegistrationService.BuildShortRequestCode(_registration.DatabaseId)}　注册客户：{_registration.CustomerName}";
        BindingText.Text = _binding is null
            ? "当前绑定：未绑定平台客户"
            : $"当前绑定：{_binding.CustomerName}（编号 {_binding.CustomerId}，{_binding.CustomerPhone}）　绑定人 {_binding.BoundBy}　{_binding.BoundAt:yyyy-MM-dd HH:mm}";
        var loggedIn = session is not null;
        LoginButton.IsEnabled = !loggedIn;
        LogoutButton.IsEnabled = loggedIn;
        SearchButton.IsEnabled = CreateCustomerButton.IsEnabled = BindButton.IsEnabled = loggedIn;
        ProductMaintenanceButton.IsEnabled = CategoryBackupButton.IsEnabled = RegistrationBackupButton.IsEnabled = loggedIn;
        LabelTemplateButton.IsEnabled = loggedIn && _binding is not null;
    }

    private async Task RunAsync(string action, Func<Task> work)
    {
        IsEnabled = false;
        try
        {
            await work();
        }
        catch (InvalidOperationException ex)
        {
            // 平台返回的提示（如密码错误）与本窗口的提示原样显示。
            StatusText.Text = action + "失败：" + ex.Message;
        }
        catch (Exception ex)
        {
            StatusText.Text = PrivateError.Message(ex, action);
        }
        finally
        {
            IsEnabled = true;
        }
    }
}
