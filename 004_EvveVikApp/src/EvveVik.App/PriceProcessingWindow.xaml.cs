/*
 * Dialog that collects price-processing choices; the caller reads the three properties after it
 * returns.
 */
namespace EvveVik.App;

using System.Windows;

public partial class PriceProcessingWindow : Window
{
    public bool ProcessRetailPrice => RetailPriceCheck.IsChecked == true;
    public bool ProcessMemberPrice => MemberPriceCheck.IsChecked == true;
    public bool TruncatePrices => TruncateRadio.IsChecked == true;

    public PriceProcessingWindow() => InitializeComponent();

    private void Execute_Click(object sender, RoutedEventArgs e)
    {
        if (!ProcessRetailPrice && !ProcessMemberPrice)
        {
            MessageBox.Show("请至少选择零售价或会员价。", "价钱整理", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Setting DialogResult closes a window shown with ShowDialog; the check above keeps it
        // open until at least one price type is chosen.
        DialogResult = true;
    }
}
