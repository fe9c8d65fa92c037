/*
 * Opens the platform product panel in maintenance mode for a logged-in maintainer and shows the
 * session's employee and company names. On load it closes itself with a warning if
 * AfterSalesSessionCache.Current is null, and it also closes if the panel fails to initialize.
 */
namespace EvveVik.App;

using EvveVik.App.ViewModels;
using System.Windows;

public partial class PlatformProductMaintenanceWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly SalesPlatformSession _session;

    public PlatformProductMaintenanceWindow(MainViewModel vm, SalesPlatformSession session)
    {
        InitializeComponent();
        _vm = vm;
        _session = session;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (AfterSalesSessionCache.Current is null)
        {
            MessageBox.Show("维护人员登录已失效，请重新登录。", "平台维护", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
            return;
        }

        SessionText.Text = $"维护人员：{_session.EmployeeName}　企业：{_session.CompanyName}";
        try
        {
            // Runs only after the session check has passed and the header text is set.
            await ProductPanel.InitializeAsync(_vm, maintenanceMode: true);
        }
        catch (Exception error)
        {
            MessageBox.Show("平台商品维护初始化失败：" + error.Message, "平台维护", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }
}
