using System.Windows;

namespace EvveVik.App;

/// <summary>主窗口“帮助”按钮打开的使用说明：显示程序内置的说明书（Assets/佳为软件说明书.txt）。</summary>
public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
        var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/佳为软件说明书.txt"));
        if (resource is null) return;
        using var reader = new StreamReader(resource.Stream);
        HelpText.Text = reader.ReadToEnd();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
