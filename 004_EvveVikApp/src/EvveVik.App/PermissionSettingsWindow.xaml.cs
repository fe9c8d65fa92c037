/*
 * Edits two sets of feature permissions: the deputy defaults, read synchronously from the view
 * model on load and saved as one dictionary, and per-employee flags, loaded each time the employee
 * combo selection changes and saved for the selected person. The employee half relies on
 * FeatureKeys and EmployeeChecks having the same order, so index i of one names the box at index i
 * of the other. The view model is taken from DataContext, so DataContext must be set before the
 * window loads.
 */
namespace EvveVik.App;

using EvveVik.App.ViewModels;
using System.Windows;
using System.Windows.Controls;

public partial class PermissionSettingsWindow : Window
{
    /// <summary>
    /// Feature keys in the same order as EmployeeChecks; reordering either list would show and save
    /// flags under the wrong feature.
    /// </summary>
    private static readonly string[] FeatureKeys =
    {
        "ReceiptManagement",
        "ImportNewProductOrder",
        "ProcessPrices",
        "ManagePackaging",
        "UndoImport",
        "ExternalTools"
    };

    public PermissionSettingsWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            // The indexer needs every deputy key to be present. ReceiptManagement has no deputy
            // box and is not read here.
            var settings = ViewModel.GetDeputyPermissionSettings();
            DeputyNewProduct.IsChecked = settings["ImportNewProductOrder"];
            DeputyPrices.IsChecked = settings["ProcessPrices"];
            DeputyPackaging.IsChecked = settings["ManagePackaging"];
            DeputyUndo.IsChecked = settings["UndoImport"];
            DeputyExternal.IsChecked = settings["ExternalTools"];
            try
            {
                EmployeeCombo.ItemsSource = await ViewModel.LoadEmployeePermissionPeopleAsync();
                // Selecting the first person raises SelectionChanged, which loads that person's
                // checkboxes; an empty list selects nothing.
                if (EmployeeCombo.Items.Count > 0) EmployeeCombo.SelectedIndex = 0;
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, "读取员工失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
    }

    private MainViewModel ViewModel => (MainViewModel)DataContext;
    /// <summary>
    /// Built anew on each access, in the same order as FeatureKeys.
    /// </summary>
    private CheckBox[] EmployeeChecks => new[] { EmployeeReceipt, EmployeeNewProduct, EmployeePrices, EmployeePackaging, EmployeeUndo, EmployeeExternal };

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private async void Employee_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection or a non-person item disables saving, so stale checkboxes cannot be
        // written.
        if (EmployeeCombo.SelectedItem is not EmployeePermissionPerson employee) { SaveEmployeeButton.IsEnabled = false; return; }
        try
        {
            var permissions = await ViewModel.LoadEmployeeFeaturePermissionsAsync(employee.Number);
            for (var index = 0; index < FeatureKeys.Length; index++) EmployeeChecks[index].IsChecked = permissions[FeatureKeys[index]];
            // Role 100 is treated as manager: the boxes and the save button are locked, though
            // they still show the loaded flags.
            var manager = employee.Role == 100;
            foreach (var check in EmployeeChecks) check.IsEnabled = !manager;
            SaveEmployeeButton.IsEnabled = !manager;
            EmployeePermissionHint.Text = manager ? "总管始终拥有全部功能，不允许取消。" : "保存后，该员工下次登录时按这里的勾选显示和使用功能。";
        }
        catch (Exception error) { SaveEmployeeButton.IsEnabled = false; MessageBox.Show(error.Message, "读取权限失败", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void SaveEmployee_Click(object sender, RoutedEventArgs e)
    {
        if (EmployeeCombo.SelectedItem is not EmployeePermissionPerson employee) return;
        try
        {
            SaveEmployeeButton.IsEnabled = false;
            var values = new Dictionary<string, bool>();
            // An unchecked or indeterminate (null) box is saved as false.
            for (var index = 0; index < FeatureKeys.Length; index++) values[FeatureKeys[index]] = EmployeeChecks[index].IsChecked == true;
            await ViewModel.SaveEmployeeFeaturePermissionsAsync(employee.Number, values);
            MessageBox.Show(ViewModel.StatusMessage, "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception error) { MessageBox.Show(error.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { SaveEmployeeButton.IsEnabled = EmployeeCombo.SelectedItem is EmployeePermissionPerson selected && selected.Role != 100; }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await ViewModel.SaveDeputyPermissionSettingsAsync(new Dictionary<string, bool>
            {
                ["ImportNewProductOrder"] = DeputyNewProduct.IsChecked == true,
                ["ProcessPrices"] = DeputyPrices.IsChecked == true,
                ["ManagePackaging"] = DeputyPackaging.IsChecked == true,
                ["UndoImport"] = DeputyUndo.IsChecked == true,
                ["ExternalTools"] = DeputyExternal.IsChecked == true
            });
            MessageBox.Show(ViewModel.StatusMessage, "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception error) { MessageBox.Show(error.Message, "保存失败", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
