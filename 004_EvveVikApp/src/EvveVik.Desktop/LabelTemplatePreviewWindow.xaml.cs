/*
 * Shows a sales label template as a drawn preview in a WPF window. The constructor fills the
 * header line from the template and page size, then draws each preview item onto one canvas. The
 * canvas size comes from the page millimeters, while item positions and sizes are scaled by a
 * separate fixed factor. Text items show sample values from FriendlyText rather than their raw
 * template text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EvveVik.App;

public partial class LabelTemplatePreviewWindow : Window
{
    /// <summary>
    /// Used only for the canvas size: a 60 mm wide page gives 198 units.
    /// </summary>
    private const double PixelsPerMillimeter = 3.3;

    public LabelTemplatePreviewWindow(SalesLabelTemplate template, Fr3LabelPreview preview)
    {
        InitializeComponent();
        // Page sizes print with at most two decimals, so 50.000 shows as 50.
        InfoText.Text = $"所属客户：{template.CustomerName}    标签：{template.TemplateName}    版本：{template.Version}    " +
                        $"宽度：{preview.PageWidthMillimeters:0.##} mm    高度：{preview.PageHeightMillimeters:0.##} mm    " +
                        $"上传时间：{template.UploadedAt:yyyy-MM-dd HH:mm}";
        RenderPreview(preview);
    }

    private void RenderPreview(Fr3LabelPreview preview)
    {
        // Every item coordinate and size is multiplied by this factor, so an item at Left 100
        // lands at about 87.3.
        var ratio = 0.8731249999896316;
        // Floors keep small pages usable: a 40 x 20 mm page gives 132 x 66, raised to 180 x 100.
        PreviewCanvas.Width = Math.Max(180, preview.PageWidthMillimeters * PixelsPerMillimeter);
        PreviewCanvas.Height = Math.Max(100, preview.PageHeightMillimeters * PixelsPerMillimeter);
        // With no items, a gray notice is drawn and nothing else is added.
        if (preview.Items.Count == 0)
        {
            PreviewCanvas.Children.Add(new TextBlock { Text = "该标签页面暂无可见控件", Foreground = Brushes.Gray, Margin = new Thickness(18), FontSize = 14 });
            return;
        }
        foreach (var item in preview.Items)
        {
            var left = item.Left * ratio;
            var top = item.Top * ratio;
            // The 2-unit floor keeps zero-width or zero-height items visible.
            var width = Math.Max(2, item.Width * ratio);
            var height = Math.Max(2, item.Height * ratio);
            // Lines run from the top-left to the bottom-right corner of the item box.
            if (item.Kind == Fr3PreviewKind.Line)
            {
                PreviewCanvas.Children.Add(new Line
                {
                    X1 = left,
                    Y1 = top,
                    X2 = left + width,
                    Y2 = top + height,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1
                });
                continue;
            }
            if (item.Kind == Fr3PreviewKind.BarCode)
            {
                var barcode = new Canvas { Width = width, Height = height, ClipToBounds = true };
                // Fake bars start every 5 units and alternate widths (bar 1 is 2 wide, bar 6 is 3,
                // bar 11 is 2); clipping hides any bar past the right edge.
                for (double bar = 1; bar < width - 1; bar += 5)
                    barcode.Children.Add(new Rectangle { Width = bar % 10 < 5 ? 2 : 3, Height = Math.Max(4, height - 14), Fill = Brushes.Black, Margin = new Thickness(bar, 1, 0, 0) });
                // The fixed caption sits in the bottom 13 units, or at the top for shorter items.
                barcode.Children.Add(new TextBlock { Text = "1234567890123", FontSize = 8, Width = width, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, Math.Max(0, height - 13), 0, 0) });
                Canvas.SetLeft(barcode, left);
                Canvas.SetTop(barcode, top);
                PreviewCanvas.Children.Add(barcode);
                continue;
            }
            // Pictures get a gray outline and a fixed caption; text items get an invisible border.
            var border = new Border
            {
                Width = width,
                Height = height,
                BorderBrush = item.Kind == Fr3PreviewKind.Picture ? Brushes.Gray : Brushes.Transparent,
                BorderThickness = item.Kind == Fr3PreviewKind.Picture ? new Thickness(1) : new Thickness(0),
                Child = new TextBlock
                {
                    Text = item.Kind == Fr3PreviewKind.Picture ? "图片" : FriendlyText(item.Text),
                    FontFamily = new FontFamily(string.IsNullOrWhiteSpace(item.FontName) ? "Microsoft YaHei" : item.FontName),
                    FontSize = Math.Clamp(item.FontSize * 0.72, 7, 24),
                    FontWeight = item.Bold ? FontWeights.Bold : FontWeights.Normal,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = item.Centered ? TextAlignment.Center : TextAlignment.Left
                }
            };
            Canvas.SetLeft(border, left);
            Canvas.SetTop(border, top);
            PreviewCanvas.Children.Add(border);
        }
    }

    /// <summary>
    /// The first matching keyword wins, so text containing both 品名 and 条码 shows the product-name
    /// sample.
    /// </summary>
    private static string FriendlyText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Escaped CR LF entities become real line breaks before matching.
        var normalized = value.Replace("&#13;&#10;", "\n", StringComparison.OrdinalIgnoreCase);
        if (normalized.Contains("品名", StringComparison.OrdinalIgnoreCase))
        {
            return "商品名称";
        }

        if (normalized.Contains("条码", StringComparison.OrdinalIgnoreCase))
        {
            return "6900000000000";
        }

        if (normalized.Contains("售价", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("生鲜价", StringComparison.OrdinalIgnoreCase))
        {
            // For example, [售价] loses its brackets, still contains 价, and shows 9.90.
            return normalized.TrimStart('[').TrimEnd(']').Contains('价') ? "9.90" : normalized;
        }

        // Any other bracketed field shows a generic sample; plain text passes through.
        return normalized.StartsWith('[') && normalized.EndsWith(']') ? "样例数据" : normalized;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
