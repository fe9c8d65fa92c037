/*
 * Lists proposed product field changes as rows with checkboxes. Fields whose local value is blank,
 * "0" or the local-empty marker start out checked. The caller reads SelectedKeys after Confirm
 * returns DialogResult true, and Confirm accepts only when at least one row is checked.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvveVik.App;

public sealed class SelectableProductChange
{
    public SelectableProductChange(SafeProductChange change)
    {
        Key = change.Key;
        Caption = change.Caption;
        LocalValue = change.LocalValue;
        PlatformValue = change.PlatformValue;
        IsSelected = string.IsNullOrWhiteSpace(change.LocalValue) || change.LocalValue is "0" or "本地为空";
    }

    public string Key { get; }
    public string Caption { get; }
    public string LocalValue { get; }
    public string PlatformValue { get; }
    public bool IsSelected { get; set; }
}

public partial class SafeProductUpdateWindow : Window
{
    private readonly System.Collections.ObjectModel.ObservableCollection<SelectableProductChange> _changes;

    public SafeProductUpdateWindow(IEnumerable<SafeProductChange> changes)
    {
        InitializeComponent();
        _changes = new System.Collections.ObjectModel.ObservableCollection<SelectableProductChange>(
            changes.Select(x => new SelectableProductChange(x)));
        ChangesGrid.ItemsSource = _changes;
    }

    /// <summary>
    /// Recomputed from the rows on each read.
    /// </summary>
    public IReadOnlyList<string> SelectedKeys => _changes.Where(x => x.IsSelected).Select(x => x.Key).ToArray();

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Commits a checkbox edit still pending in the grid, so the selection count includes it.
        ChangesGrid.CommitEdit();
        if (SelectedKeys.Count == 0)
        {
            System.Windows.MessageBox.Show("请至少勾选一个需要补全的字段。", "没有选择");
            return;
        }

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
