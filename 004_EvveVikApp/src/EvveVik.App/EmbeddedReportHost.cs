using System.Windows;
using System.Windows.Controls;
using EvveVik.App.ViewModels;

namespace EvveVik.App;

/// <summary>主窗口“报表”页里的内嵌报表区：首次进入该页时放进 EmbeddedReportContainer 并 Start；报表内容由经营看板提供。</summary>
internal sealed class EmbeddedReportHost : ContentControl, IDisposable
{
    public void Start(MainViewModel vm)
    {
        var open = new Button { Content = "打开经营看板（日报、周报、月报）", Padding = new Thickness(16, 6, 16, 6), HorizontalAlignment = HorizontalAlignment.Left };
        open.Click += (_, _) => new BusinessDashboardWindow(vm) { Owner = Window.GetWindow(this) }.ShowDialog();
        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                new TextBlock { Text = $"{vm.StoreName} 经营报表", FontSize = 18, Margin = new Thickness(0, 0, 0, 12) },
                open,
            },
        };
    }

    public void Dispose() => Content = null;
}
