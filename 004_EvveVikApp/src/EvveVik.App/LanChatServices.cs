using System.Net.Sockets;
using System.Text.Json;

namespace EvveVik.App;

/// <summary>局域网内发现到的对话端。</summary>
public sealed record LanChatPeer(string Id, string DisplayName, string Address, DateTime LastSeen);

/// <summary>局域网点对点对话消息。</summary>
public sealed record LanChatMessage(string Id, string SenderId, string SenderName, string TargetId, string Kind, string Text,
    string FileName, string FileData, DateTime SentAt, bool Incoming);
