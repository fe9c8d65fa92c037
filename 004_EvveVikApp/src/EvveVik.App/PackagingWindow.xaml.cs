/*
 * Code-behind for a window that links a large-package product to a single-item product, in two
 * ways: packing one barcode pair by hand or from a spreadsheet, and maintaining split relations
 * between products. All database work goes through the MainViewModel taken from DataContext, so
 * the window needs a DataContext of that type before any handler runs. The two barcode boxes share
 * one flow: typing starts a debounced search that fills a suggestion popup, picking a suggestion
 * writes the barcode back and moves focus on, and Enter in the quantity box runs the same packing
 * path as the button. Batch import reads rows from a file, sends each row through the same
 * CreatePackageAsync call, and writes a log.
 */
using EvveVik.App.ViewModels;
using ExcelDataReader;
using Microsoft.Win32;
using System.Data;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EvveVik.App;

public partial class PackagingWindow : Window
{
    /// <summary>
    /// The cast throws if DataContext is missing or of another type, so every handler that touches
    /// ViewModel relies on the window being given a MainViewModel.
    /// </summary>
    private MainViewModel ViewModel => (MainViewModel)DataContext;
    /// <summary>
    /// Bumped on every parent text change; a pending search whose captured number no longer matches
    /// was overtaken by later typing and drops its result.
    /// </summary>
    private int _parentSearchVersion;
    private int _childSearchVersion;
    /// <summary>
    /// Set only while SelectParent or SelectChild writes a barcode, so the TextChanged event that
    /// write raises does not start a new search and reopen the popup.
    /// </summary>
    private bool _selectingSuggestion;

    public PackagingWindow()
    {
        InitializeComponent();
        // The split-parent list loads once the window is shown, then focus goes to the parent
        // barcode box so a scanner can be used at once.
        Loaded += async (_, _) =>
        {
            await LoadParentsAsync();
            PackParentBarcode.Focus();
        };
    }
    private async void CreatePackage_Click(object sender, RoutedEventArgs e) => await ExecutePackageAsync();
    /// <summary>
    /// Enter either confirms the highlighted suggestion or, when no popup is open, accepts the
    /// typed parent barcode and moves to the child box; a blank box keeps focus here.
    /// </summary>
    private void PackParentBarcode_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;

        if (PackParentPopup.IsOpen && PackParentSuggestions.SelectedItem is PackagingProduct selectedProduct)
        {
            SelectParent(selectedProduct);
            return;
        }

        if (string.IsNullOrWhiteSpace(PackParentBarcode.Text))
        {
            MessageBox.Show("请输入母条码（大包装商品）。");
            PackParentBarcode.Focus();
            return;
        }

        PackChildBarcode.Focus();
        PackChildBarcode.SelectAll();
    }

    /// <summary>
    /// Works like the parent handler, but also refuses a child barcode equal to the parent one
    /// after trimming both, so a product cannot be packed into itself.
    /// </summary>
    private void PackChildBarcode_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;

        if (PackChildPopup.IsOpen && PackChildSuggestions.SelectedItem is PackagingProduct selectedProduct)
        {
            SelectChild(selectedProduct);
            return;
        }

        if (string.IsNullOrWhiteSpace(PackChildBarcode.Text))
        {
            MessageBox.Show("请输入子条码（单件商品）。");
            PackChildBarcode.Focus();
            return;
        }

        if (PackChildBarcode.Text.Trim() == PackParentBarcode.Text.Trim())
        {
            MessageBox.Show("母条码和子条码不能相同。");
            PackChildBarcode.SelectAll();
            return;
        }

        PackQuantity.Focus();
        PackQuantity.SelectAll();
    }

    /// <summary>
    /// Debounced lookup: fewer than two trimmed characters closes the popup, and otherwise the
    /// search waits 250 ms. For example, typing "AB" then "ABC" within that time gives versions 1
    /// and 2, so the first call sees the mismatch after its delay and returns without searching.
    /// </summary>
    private async void PackParentBarcode_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_selectingSuggestion)
            return;

        var text = PackParentBarcode.Text.Trim();
        var version = ++_parentSearchVersion;

        if (text.Length < 2)
        {
            PackParentPopup.IsOpen = false;
            return;
        }

        await Task.Delay(250);

        if (version != _parentSearchVersion)
            return;

        try
        {
            var rows = await ViewModel.SearchPackagingProductsAsync(text, splitParentsOnly: false, splitCandidatesOnly: false);

            // Checked a second time because more typing can happen while the query is running;
            // without this an older, slower result could replace a newer one.
            if (version != _parentSearchVersion)
                return;

            PackParentSuggestions.ItemsSource = rows;
            PackParentSuggestions.SelectedIndex = rows.Count > 0 ? 0 : -1;

            // A single match is taken straight away only when the text is specific enough, so a
            // short code that happens to match one product does not jump focus away while the user
            // is still typing.
            if (rows.Count == 1 && ShouldAutoSelect(text))
            {
                SelectParent(rows[0]);
                return;
            }

            PackParentPopup.IsOpen = rows.Count > 0;
        }
        catch
        {
            PackParentPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// Same debounce and version check as the parent search, using the child box, popup and
    /// counter.
    /// </summary>
    private async void PackChildBarcode_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_selectingSuggestion)
            return;

        var text = PackChildBarcode.Text.Trim();
        var version = ++_childSearchVersion;

        if (text.Length < 2)
        {
            PackChildPopup.IsOpen = false;
            return;
        }

        await Task.Delay(250);

        if (version != _childSearchVersion)
            return;

        try
        {
            var rows = await ViewModel.SearchPackagingProductsAsync(text, splitParentsOnly: false, splitCandidatesOnly: false);

            if (version != _childSearchVersion)
                return;

            PackChildSuggestions.ItemsSource = rows;
            PackChildSuggestions.SelectedIndex = rows.Count > 0 ? 0 : -1;

            if (rows.Count == 1 && ShouldAutoSelect(text))
            {
                SelectChild(rows[0]);
                return;
            }

            PackChildPopup.IsOpen = rows.Count > 0;
        }
        catch
        {
            PackChildPopup.IsOpen = false;
        }
    }

    private void PackParentSuggestions_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (PackParentSuggestions.SelectedItem is PackagingProduct selectedProduct)
        {
            SelectParent(selectedProduct);
        }
    }

    private void PackChildSuggestions_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (PackChildSuggestions.SelectedItem is PackagingProduct selectedProduct)
        {
            SelectChild(selectedProduct);
        }
    }

    /// <summary>
    /// Fills the parent box with the chosen barcode, replaces the result text with the parent's
    /// name, specification and prices, and moves focus to the child box.
    /// </summary>
    private void SelectParent(PackagingProduct item)
    {
        _selectingSuggestion = true;
        PackParentBarcode.Text = item.Barcode.Trim();
        _selectingSuggestion = false;

        PackParentPopup.IsOpen = false;
        PackResult.Text =
            $"母商品：{item.Name.Trim()}　" +
            $"规格：{item.Specification.Trim()}　" +
            $"进价：{item.PurchasePrice}　" +
            $"售价：{item.RetailPrice}";

        PackChildBarcode.Focus();
        PackChildBarcode.SelectAll();
    }

    /// <summary>
    /// Appends the child's details on a new line under the parent line written by SelectParent
    /// instead of replacing them, then moves focus to the quantity box.
    /// </summary>
    private void SelectChild(PackagingProduct item)
    {
        _selectingSuggestion = true;
        PackChildBarcode.Text = item.Barcode.Trim();
        _selectingSuggestion = false;

        PackChildPopup.IsOpen = false;
        PackResult.Text +=
            $"\n子商品：{item.Name.Trim()}　" +
            $"规格：{item.Specification.Trim()}　" +
            $"进价：{item.PurchasePrice}　" +
            $"售价：{item.RetailPrice}";

        PackQuantity.Focus();
        PackQuantity.SelectAll();
    }

    /// <summary>
    /// Text containing a character in the CJK ideograph range U+3400 to U+9FFF counts as a name and
    /// needs two characters; otherwise four are needed. "牛奶" qualifies, while "690" does not
    /// because it has only three characters.
    /// </summary>
    private static bool ShouldAutoSelect(string text)
    {
        var containsChinese = text.Any(c => c >= '\u3400' && c <= '\u9fff');
        return containsChinese ? text.Length >= 2 : text.Length >= 4;
    }
    private async void PackQuantity_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await ExecutePackageAsync();
    }
    /// <summary>
    /// The quantity must parse as a decimal in the range above 0 up to 100. "12.5" and "100" pass,
    /// while "0", "-1", "150" or "abc" show the range message. After a success all three boxes are
    /// cleared for the next pair; after a failure they are kept so the user can correct them.
    /// </summary>
    private async Task ExecutePackageAsync()
    {
        if (string.IsNullOrWhiteSpace(PackQuantity.Text))
        {
            MessageBox.Show("请先手动输入包内量，不能留空直接执行。", "包内量未填写", MessageBoxButton.OK, MessageBoxImage.Warning);
            PackQuantity.Focus();
            return;
        }
        if (!decimal.TryParse(PackQuantity.Text, out var packageQuantity) || packageQuantity <= 0 || packageQuantity > 100)
        {
            MessageBox.Show("包内量必须大于0且不能超过100。");
            PackQuantity.SelectAll();
            PackQuantity.Focus();
            return;
        }

        var confirm = MessageBox.Show($"确认建立打包关系？\n\n母条码：{PackParentBarcode.Text}\n子条码：{PackChildBarcode.Text}\n包内量：{packageQuantity}\n\n此操作会修改商品表和打包关系表。", "确认商品打包", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            PackResult.Text = await ViewModel.CreatePackageAsync(PackParentBarcode.Text, PackChildBarcode.Text, packageQuantity);
            MessageBox.Show(PackResult.Text, "打包成功", MessageBoxButton.OK, MessageBoxImage.Information);
            PackParentBarcode.Clear();
            PackChildBarcode.Clear();
            PackQuantity.Clear();
            PackParentBarcode.Focus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "打包失败，数据库未作修改", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Rows are sent one at a time, in file order, to the same CreatePackageAsync used for manual
    /// packing. A failing row is logged and the loop goes on, so the rows before and after it are
    /// still processed.
    /// </summary>
    private async void ImportPackages_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "打包表格|*.xlsx;*.xls;*.csv" };
        if (dialog.ShowDialog() != true) return;

        var rows = ReadPackageRows(dialog.FileName);
        if (rows.Count == 0) { MessageBox.Show("表格中没有可导入的打包资料。", "读取失败"); return; }

        var confirm = MessageBox.Show($"读取到 {rows.Count} 条打包资料。\n\n将按母条码、子条码、包装量逐条校验，是否开始？", "确认批量打包", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        var messages = new List<string>();
        var success = 0;
        foreach (var row in rows)
        {
            try
            {
                await ViewModel.CreatePackageAsync(row.Parent, row.Child, row.Quantity);
                success++;
                messages.Add($"第{row.Line}行 成功：{row.Parent} → {row.Child}，数量 {row.Quantity}");
            }
            catch (Exception ex)
            {
                messages.Add($"第{row.Line}行 失败：母条码={row.Parent}，子条码={row.Child}，数量={row.Quantity}；原因：{ex.GetBaseException().Message}");
            }
        }

        // The log goes to a folder under the user's local application data, which CreateDirectory
        // makes if it is missing, and the timestamp in the file name keeps each run's log
        // separate.
        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "佳为货商资料导入", "日志");
        Directory.CreateDirectory(logDir);
        var log = Path.Combine(logDir, $"打包导入-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        await File.WriteAllLinesAsync(log, messages, Encoding.UTF8);
        PackResult.Text = string.Join(Environment.NewLine, messages);
        MessageBox.Show($"处理完成：成功 {success} 条，失败 {rows.Count - success} 条。\n详细日志：{log}", "批量打包结果", MessageBoxButton.OK, rows.Count == success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private static List<(int Line, string Parent, string Child, decimal Quantity)> ReadPackageRows(string path)
    {
        DataTable table;
        if (Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase))
        {
            table = new DataTable(); table.Columns.Add("A"); table.Columns.Add("B"); table.Columns.Add("C");
            foreach (var line in EvveVik.Infrastructure.Data.Excel.ImportFileReader.ReadTextLines(File.ReadAllBytes(path)))
            {
                // Each line is split on every comma, and only the first three fields are kept,
                // with quotes and spaces trimmed from both ends.
                var parts = line.Split(','); var row = table.NewRow();
                for (int i = 0; i < Math.Min(3, parts.Length); i++) row[i] = parts[i].Trim('"', ' ');
                table.Rows.Add(row);
            }
        }
        else
        {
            // ExcelDataReader needs the code-page encodings registered to read older .xls files on
            // .NET; FileShare.ReadWrite lets the file be read while another program still has it
            // open.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream);
            table = reader.AsDataSet().Tables.Cast<DataTable>().FirstOrDefault() ?? new DataTable();
        }

        var result = new List<(int, string, string, decimal)>();
        if (table.Columns.Count < 3 || table.Rows.Count == 0) return result;

        // NFKC turns full-width digits and letters into their plain forms, and line breaks inside
        // a cell are removed; an empty cell becomes "".
        static string Clean(DataRow r, int i) => Convert.ToString(r[i])?.Normalize(System.Text.NormalizationForm.FormKC).Replace("\r", "").Replace("\n", "").Trim() ?? "";
        var headers = Enumerable.Range(0, Math.Min(3, table.Columns.Count)).Select(i => Clean(table.Rows[0], i).Replace(" ", "")).ToArray();
        string[] parentNames = ["大条码", "母条码"], childNames = ["小条码", "子条码"], qtyNames = ["包装量", "打包量", "包量", "数量"];
        var parentIndex = Array.FindIndex(headers, x => parentNames.Contains(x));
        var childIndex = Array.FindIndex(headers, x => childNames.Contains(x));
        var qtyIndex = Array.FindIndex(headers, x => qtyNames.Contains(x));
        // The first row counts as a header only if all three columns are found by name. Otherwise
        // the columns are read in the order parent, child, quantity, and the first row is treated
        // as data.
        var hasHeader = parentIndex >= 0 && childIndex >= 0 && qtyIndex >= 0;
        if (!hasHeader) { parentIndex = 0; childIndex = 1; qtyIndex = 2; }

        for (int i = hasHeader ? 1 : 0; i < table.Rows.Count; i++)
        {
            var parent = Clean(table.Rows[i], parentIndex);
            var child = Clean(table.Rows[i], childIndex);
            var qtyText = Clean(table.Rows[i], qtyIndex);
            // Rows with all three fields blank are skipped, while a quantity that does not parse
            // becomes 0.
            if (string.IsNullOrWhiteSpace(parent) && string.IsNullOrWhiteSpace(child) && string.IsNullOrWhiteSpace(qtyText)) continue;
            result.Add((i + 1, parent, child, decimal.TryParse(qtyText, out var qty) ? qty : 0));
        }
        return result;
    }

    private async void SearchSplitParents_Click(object sender, RoutedEventArgs e) => await LoadParentsAsync();

    /// <summary>
    /// The first flag limits results to split parents, so it is used both at load time and after a
    /// split is created.
    /// </summary>
    private async Task LoadParentsAsync()
    {
        try { SplitParents.ItemsSource = await ViewModel.SearchPackagingProductsAsync(SplitParentQuery.Text, true, false); }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }

    private async void SearchSplitCandidates_Click(object sender, RoutedEventArgs e)
    {
        try { SplitCandidates.ItemsSource = await ViewModel.SearchPackagingProductsAsync(SplitChildQuery.Text, false, true); }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }

    /// <summary>
    /// Shows the existing split children of the newly selected parent; clearing the selection
    /// leaves the previous list on screen.
    /// </summary>
    private async void SplitParents_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SplitParents.SelectedItem is PackagingProduct parent)
            ExistingSplitChildren.ItemsSource = await ViewModel.LoadSplitChildrenAsync(parent.ProductCode);
    }

    /// <summary>
    /// Requires a parent from SplitParents and a child from SplitCandidates, passes the
    /// PreserveOriginal checkbox through, then reloads both the parent's children and the parent
    /// list.
    /// </summary>
    private async void CreateSplit_Click(object sender, RoutedEventArgs e)
    {
        if (SplitParents.SelectedItem is not PackagingProduct parent || SplitCandidates.SelectedItem is not PackagingProduct child)
        {
            MessageBox.Show("请先分别选择拆分母商品和子商品。");
            return;
        }
        if (MessageBox.Show($"确认把“{child.Name.Trim()}”设为“{parent.Name.Trim()}”的拆分子商品？", "确认商品拆分", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        try
        {
            MessageBox.Show(await ViewModel.CreateSplitAsync(parent, child, PreserveOriginal.IsChecked == true), "拆分成功");
            ExistingSplitChildren.ItemsSource = await ViewModel.LoadSplitChildrenAsync(parent.ProductCode);
            await LoadParentsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "拆分失败，数据库未作修改", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// After removal only the selected parent's children are reloaded; the parent list is not
    /// refreshed here.
    /// </summary>
    private async void RemoveSplit_Click(object sender, RoutedEventArgs e)
    {
        if (SplitParents.SelectedItem is not PackagingProduct parent || ExistingSplitChildren.SelectedItem is not PackagingProduct child)
        {
            MessageBox.Show("请选择要删除的拆分子商品。");
            return;
        }
        if (MessageBox.Show("确认删除“" + child.Name.Trim() + "”的拆分关系？", "删除拆分关系", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        try
        {
            MessageBox.Show(await ViewModel.RemoveSplitAsync(parent.ProductCode, child.ProductCode));
            ExistingSplitChildren.ItemsSource = await ViewModel.LoadSplitChildrenAsync(parent.ProductCode);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "删除失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
