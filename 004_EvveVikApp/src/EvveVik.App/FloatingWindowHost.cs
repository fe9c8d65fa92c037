using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EvveVik.App;

/// <summary>
/// 主窗口隐藏后留在桌面上的悬浮图标：置顶、不进任务栏、可拖动；
/// 显示已启动的佳为软件进程数；单击回调 onClick，拖动结束回调 onMoved(左, 上)；右键可隐藏。
/// </summary>
internal sealed class FloatingWindowHost : IDisposable
{
    private readonly Window _window;
    private readonly TextBlock _countText;
    private readonly Border _badge;
    private readonly Action _onClick;
    private readonly Action<double, double> _onMoved;
    private bool _disposed;

    public FloatingWindowHost(Action onClick, Action<double, double> onMoved)
    {
        _onClick = onClick;
        _onMoved = onMoved;
        _countText = new TextBlock { Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.Bold };
        _badge = new Border
        {
            Background = Brushes.OrangeRed,
            CornerRadius = new CornerRadius(8),
            MinWidth = 18,
            Padding = new Thickness(4, 0, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
            Child = _countText,
        };
        var face = new Border
        {
            Width = 56,
            Height = 56,
            Margin = new Thickness(4),
            CornerRadius = new CornerRadius(28),
            Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x6F, 0xD9)),
            Child = new TextBlock
            {
                Text = "佳为",
                Foreground = Brushes.White,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var menu = new ContextMenu();
        var hide = new MenuItem { Header = "隐藏悬浮图标" };
        hide.Click += (_, _) => _window!.Hide();
        menu.Items.Add(hide);
        _window = new Window
        {
            Title = "melbelor",
            Width = 64,
            Height = 64,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            Opacity = 0.85,
            Left = SystemParameters.WorkArea.Right - 100,
            Top = SystemParameters.WorkArea.Bottom - 160,
            ContextMenu = menu,
            Content = new Grid { Children = { face, _badge } },
        };
        _window.MouseLeftButtonDown += Window_MouseLeftButtonDown;
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var left = _window.Left;
        var top = _window.Top;
        try
        {
            _window.DragMove();
        }
        catch (InvalidOperationException)
        {
        }
        if (Math.Abs(_window.Left - left) < 3 && Math.Abs(_window.Top - top) < 3)
        {
            _onClick();
        }
        else
        {
            _onMoved(_window.Left, _window.Top);
        }
    }

    public void Show()
    {
        if (!_disposed) _window.Show();
    }

    public void SetPosition(double left, double top)
    {
        if (_disposed) return;
        _window.Left = left;
        _window.Top = top;
    }

    public void SetOpacity(double opacity)
    {
        if (!_disposed) _window.Opacity = Math.Clamp(opacity, 0.35, 1.0);
    }

    public void SetProcessCount(int count)
    {
        if (_disposed) return;
        if (!_window.Dispatcher.CheckAccess())
        {
            _window.Dispatcher.BeginInvoke(() => SetProcessCount(count));
            return;
        }
        _countText.Text = count > 99 ? "99+" : count.ToString();
        _badge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _window.ToolTip = count > 0 ? $"已启动 {count} 个佳为软件进程" : "单击打开或锁定";
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_window.Dispatcher.CheckAccess()) _window.Close();
        else _window.Dispatcher.BeginInvoke(_window.Close);
    }
}
