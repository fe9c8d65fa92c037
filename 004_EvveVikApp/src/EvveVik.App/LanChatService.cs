using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace EvveVik.App;

/// <summary>
/// 局域网内部聊天：UDP 广播宣告自己（收到宣告的一方单播回一次，双方立即互相发现），
/// 消息和文件用 TCP 点对点发送（一次连接一条 JSON 消息）。
/// </summary>
public sealed class LanChatService : IDisposable
{
    public const int DefaultDiscoveryPort = 45871;
    private static readonly TimeSpan AnnounceInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PeerTimeout = TimeSpan.FromSeconds(30);

    private readonly int _discoveryPort;
    private readonly IPEndPoint[] _announceTargets;
    private readonly ConcurrentDictionary<string, LanChatPeer> _peers = new();
    private readonly List<LanChatMessage> _messages = [];
    private readonly object _gate = new();
    private CancellationTokenSource? _cancellation;
    private UdpClient? _udp;
    private TcpListener? _listener;
    private int _unread;
    private string _displayName = string.Empty;

    public LanChatService() : this(DefaultDiscoveryPort, [new IPEndPoint(IPAddress.Broadcast, DefaultDiscoveryPort)])
    {
    }

    internal LanChatService(int discoveryPort, IPEndPoint[] announceTargets)
    {
        _discoveryPort = discoveryPort;
        _announceTargets = announceTargets;
    }

    /// <summary>未读消息数变化（后台线程触发）。</summary>
    public event Action<int>? UnreadChanged;

    /// <summary>发现或失去对话端（后台线程触发）。</summary>
    public event Action? PeersChanged;

    /// <summary>收到或发出一条消息（后台线程触发）。</summary>
    public event Action<LanChatMessage>? MessageAdded;

    public string SelfId { get; private set; } = string.Empty;

    public bool IsRunning => _cancellation is not null;

    public IReadOnlyList<LanChatPeer> Peers => _peers.Values.OrderBy(x => x.DisplayName, StringComparer.CurrentCulture).ToArray();

    public IReadOnlyList<LanChatMessage> Messages
    {
        get { lock (_gate) return _messages.ToArray(); }
    }

    public int UnreadCount => Volatile.Read(ref _unread);

    public void Start(int storeNumber, string employeeNumber, string employeeName, string storeName)
    {
        Stop();
        SelfId = Guid.NewGuid().ToString("N");
        var store = string.IsNullOrWhiteSpace(storeName) ? $"{storeNumber}号店" : storeName.Trim();
        var name = string.IsNullOrWhiteSpace(employeeName) ? employeeNumber.Trim() : $"{employeeName.Trim()}（{employeeNumber.Trim()}）";
        _displayName = $"{store} {name}";
        var cancellation = _cancellation = new CancellationTokenSource();

        _listener = new TcpListener(IPAddress.Any, 0);
        _listener.Start();
        _ = AcceptLoopAsync(_listener, cancellation.Token);

        try
        {
            var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, _discoveryPort));
            _udp = udp;
            _ = ReceiveAnnouncementsAsync(udp, cancellation.Token);
            _ = AnnounceLoopAsync(udp, cancellation.Token);
        }
        catch (SocketException)
        {
            // 端口被占用时只能被动接收消息，不影响程序其他功能
            _udp?.Dispose();
            _udp = null;
        }
    }

    public void Stop()
    {
        var cancellation = Interlocked.Exchange(ref _cancellation, null);
        if (cancellation is null) return;
        cancellation.Cancel();
        if (_udp is { } udp)
        {
            try { Send(udp, new Announcement(SelfId, _displayName, 0, true), _announceTargets); }
            catch (Exception) { }
            udp.Dispose();
        }
        _udp = null;
        _listener?.Stop();
        _listener = null;
        _peers.Clear();
        lock (_gate) _messages.Clear();
        Interlocked.Exchange(ref _unread, 0);
        cancellation.Dispose();
        PeersChanged?.Invoke();
        UnreadChanged?.Invoke(0);
    }

    public void MarkRead()
    {
        if (Interlocked.Exchange(ref _unread, 0) != 0) UnreadChanged?.Invoke(0);
    }

    public Task SendTextAsync(string peerId, string text, CancellationToken cancellationToken = default) =>
        SendAsync(peerId, "text", text, string.Empty, string.Empty, cancellationToken);

    public async Task SendFileAsync(string peerId, string path, CancellationToken cancellationToken = default)
    {
        var data = Convert.ToBase64String(await File.ReadAllBytesAsync(path, cancellationToken));
        await SendAsync(peerId, "file", Path.GetFileName(path), Path.GetFileName(path), data, cancellationToken);
    }

    private async Task SendAsync(string peerId, string kind, string text, string fileName, string fileData, CancellationToken cancellationToken)
    {
        if (!_peers.TryGetValue(peerId, out var peer))
        {
            throw new InvalidOperationException("对方已离线。");
        }
        var message = new LanChatMessage(Guid.NewGuid().ToString("N"), SelfId, _displayName, peerId, kind, text,
            fileName, fileData, DateTime.Now, false);
        var separator = peer.Address.LastIndexOf(':');
        using var client = new TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        await client.ConnectAsync(IPAddress.Parse(peer.Address[..separator]), int.Parse(peer.Address[(separator + 1)..]), timeout.Token);
        await using var stream = client.GetStream();
        await stream.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message) + "\n"), timeout.Token);
        lock (_gate) _messages.Add(message);
        MessageAdded?.Invoke(message);
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(token);
            }
            catch (Exception)
            {
                return;
            }
            _ = ReceiveMessageAsync(client, token);
        }
    }

    private async Task ReceiveMessageAsync(TcpClient client, CancellationToken token)
    {
        using (client)
        {
            try
            {
                using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                var line = await reader.ReadLineAsync(token);
                var message = line is null ? null : JsonSerializer.Deserialize<LanChatMessage>(line);
                if (message is null || message.TargetId != SelfId) return;
                message = message with { Incoming = true, SentAt = DateTime.Now };
                lock (_gate) _messages.Add(message);
                MessageAdded?.Invoke(message);
                UnreadChanged?.Invoke(Interlocked.Increment(ref _unread));
            }
            catch (Exception)
            {
                // 单条消息出错不影响其他消息
            }
        }
    }

    private async Task AnnounceLoopAsync(UdpClient udp, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                Send(udp, CurrentAnnouncement(), _announceTargets);
                var expired = _peers.Values.Where(x => DateTime.Now - x.LastSeen > PeerTimeout).ToArray();
                foreach (var peer in expired) _peers.TryRemove(peer.Id, out _);
                if (expired.Length > 0) PeersChanged?.Invoke();
                await Task.Delay(AnnounceInterval, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                await Task.Delay(AnnounceInterval, CancellationToken.None);
            }
        }
    }

    private async Task ReceiveAnnouncementsAsync(UdpClient udp, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try
            {
                received = await udp.ReceiveAsync(token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }

            try
            {
                var announcement = JsonSerializer.Deserialize<Announcement>(received.Buffer);
                if (announcement is null || string.IsNullOrWhiteSpace(announcement.Id) || announcement.Id == SelfId) continue;
                if (announcement.Leaving)
                {
                    if (_peers.TryRemove(announcement.Id, out _)) PeersChanged?.Invoke();
                    continue;
                }
                var peer = new LanChatPeer(announcement.Id, announcement.DisplayName,
                    $"{received.RemoteEndPoint.Address}:{announcement.MessagePort}", DateTime.Now);
                var isNew = !_peers.ContainsKey(peer.Id);
                _peers[peer.Id] = peer;
                if (isNew)
                {
                    // 新发现的对话端单播回一次，让对方不必等下一轮广播
                    Send(udp, CurrentAnnouncement(), [received.RemoteEndPoint]);
                    PeersChanged?.Invoke();
                }
            }
            catch (Exception)
            {
                // 不是本程序的数据包
            }
        }
    }

    private Announcement CurrentAnnouncement() =>
        new(SelfId, _displayName, ((IPEndPoint?)_listener?.LocalEndpoint)?.Port ?? 0, false);

    private static void Send(UdpClient udp, Announcement announcement, IEnumerable<IPEndPoint> targets)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(announcement);
        foreach (var target in targets) udp.Send(bytes, bytes.Length, target);
    }

    public void Dispose() => Stop();

    private sealed record Announcement(string Id, string DisplayName, int MessagePort, bool Leaving);
}
