using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace EvveVik.App;

/// <summary>局域网内部聊天窗口：左边在线同事，右边对话；可发文字和文件，双击文件消息保存。</summary>
public partial class LanChatWindow : Window
{
    private readonly LanChatService _service;

    public LanChatWindow(LanChatService service)
    {
        InitializeComponent();
        _service = service;
        _service.PeersChanged += OnPeersChanged;
        _service.MessageAdded += OnMessageAdded;
        Activated += (_, _) => _service.MarkRead();
        Closed += (_, _) =>
        {
            _service.PeersChanged -= OnPeersChanged;
            _service.MessageAdded -= OnMessageAdded;
        };
        OnPeersChanged();
        foreach (var message in _service.Messages) MessageList.Items.Add(new MessageItem(message));
        StatusText.Text = "双击文件消息可保存文件。";
    }

    private void OnPeersChanged() => Dispatcher.BeginInvoke(() =>
    {
        var selected = (PeerList.SelectedItem as LanChatPeer)?.Id;
        var peers = _service.Peers;
        PeerList.ItemsSource = peers;
        PeerList.SelectedItem = peers.FirstOrDefault(x => x.Id == selected) ?? peers.FirstOrDefault();
        if (peers.Count == 0) StatusText.Text = "局域网内暂时没有其他在线的同事。";
    });

    private void OnMessageAdded(LanChatMessage message) => Dispatcher.BeginInvoke(() =>
    {
        var item = new MessageItem(message);
        MessageList.Items.Add(item);
        MessageList.ScrollIntoView(item);
        if (IsActive) _service.MarkRead();
    });

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var text = InputText.Text.Trim();
        if (text.Length == 0 || PeerList.SelectedItem is not LanChatPeer peer) return;
        try
        {
            await _service.SendTextAsync(peer.Id, text);
            InputText.Clear();
        }
        catch (Exception ex)
        {
            StatusText.Text = "发送失败：" + ex.Message;
        }
    }

    private void InputText_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Send_Click(sender, e);
    }

    private async void SendFile_Click(object sender, RoutedEventArgs e)
    {
        if (PeerList.SelectedItem is not LanChatPeer peer)
        {
            StatusText.Text = "请先在左边选择对方。";
            return;
        }
        var dialog = new OpenFileDialog { Title = "选择要发送的文件" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            await _service.SendFileAsync(peer.Id, dialog.FileName);
        }
        catch (Exception ex)
        {
            StatusText.Text = "发送文件失败：" + ex.Message;
        }
    }

    private void MessageList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (MessageList.SelectedItem is not MessageItem { Message: { Kind: "file" } message }) return;
        var dialog = new SaveFileDialog { FileName = message.FileName, Title = "保存收到的文件" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllBytes(dialog.FileName, Convert.FromBase64String(message.FileData));
            StatusText.Text = "已保存：" + dialog.FileName;
        }
        catch (Exception ex)
        {
            StatusText.Text = "保存失败：" + ex.Message;
        }
    }

    private sealed record MessageItem(LanChatMessage Message)
    {
        public override string ToString() =>
            $"[{Message.SentAt:HH:mm:ss}] {(Message.Incoming ? Message.SenderName : "我")}："
            + (Message.Kind == "file" ? "〔文件〕" + Message.FileName : Message.Text);
    }
}
