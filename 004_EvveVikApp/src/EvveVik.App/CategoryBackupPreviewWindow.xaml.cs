/*
 * Shows a downloaded category package without changing it. The header lines show where the package
 * came from and its quality counts. The grid lists each row sorted by code, with the code split
 * into fixed-width level columns.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace EvveVik.App;

public sealed record CategoryPreviewRow(string Top,string Special,string Large,string Middle,string Small,string Child,string Code,string Name,string Description);

public partial class CategoryBackupPreviewWindow : Window
{
    public CategoryBackupPreviewWindow(DownloadedCategoryPackage package)
    {
        InitializeComponent();
        SourceText.Text = $"来源：{package.CustomerName}　店号 {package.StoreNumber}　{package.StoreName}　上传人 {package.UploadedBy}　上传时间 {package.GeneratedAt:yyyy-MM-dd HH:mm}";
        StatisticsText.Text = $"{package.Statistics}　空名称 {package.EmptyNames}　孤儿节点 {package.Orphans}　重复编码 {package.DuplicateCodes}";
        CategoryGrid.ItemsSource = BuildRows(package.Rows);
    }

    /// <summary>
    /// Rows are sorted by code string in ordinal order, then by name. Each code is split into
    /// widths 1,1,1,2,2,2, so "123456789" gives 1, 2, 3, 45, 67, 89.
    /// </summary>
    private static IReadOnlyList<CategoryPreviewRow> BuildRows(IReadOnlyList<SolnetixCategoryRow> rows) => rows.OrderBy(row => Code(row), StringComparer.Ordinal).ThenBy(row => row.Name)
        .Select(row => { var code = Code(row); return new CategoryPreviewRow(Part(code,0,1),Part(code,1,1),Part(code,2,1),Part(code,3,2),Part(code,5,2),Part(code,7,2),code,row.Name,row.Description); }).ToArray();
    /// <summary>
    /// Short codes give truncated or empty parts rather than throwing: for "1234", Middle is "4"
    /// and Small and Child are empty.
    /// </summary>
    private static string Part(string code,int start,int length) => code.Length>start?code.Substring(start,Math.Min(length,code.Length-start)):string.Empty;
    /// <summary>
    /// A zero CategoryCode falls back to TopCode. Casting to long before Math.Abs keeps
    /// int.MinValue from overflowing.
    /// </summary>
    private static string Code(SolnetixCategoryRow row) => row.CategoryCode!=0?Math.Abs((long)row.CategoryCode).ToString(CultureInfo.InvariantCulture):Math.Abs((long)row.TopCode).ToString(CultureInfo.InvariantCulture);
    private void Close_Click(object sender,RoutedEventArgs e)=>Close();
}
