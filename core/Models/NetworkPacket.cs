using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FenraRio.Core.Enums;

namespace FenraRio.Core.Models;

/// <summary>
/// One WebSocket text message: the server reads only Type, SenderId and TargetId, and forwards the
/// Payload (the payload object as JSON) untouched.
/// </summary>
public class NetworkPacket
{
    public MessageType Type { get; set; }
    public string SenderId { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    public string Payload { get; set; } = string.Empty;

    public static NetworkPacket Create(MessageType type, string senderId, string targetId, object? payload = null)
    {
        return new NetworkPacket
        {
            Type = type,
            SenderId = senderId ?? string.Empty,
            TargetId = targetId ?? string.Empty,
            Payload = payload == null ? string.Empty : JsonSerializer.Serialize(payload, payload.GetType())
        };
    }

    /// <summary>
    /// Reads the payload back as the type that Create was given; an empty payload gives a new T.
    /// </summary>
    public T GetPayload<T>() where T : new()
    {
        return string.IsNullOrEmpty(Payload) ? new T() : JsonSerializer.Deserialize<T>(Payload) ?? new T();
    }

    public string Serialize() => JsonSerializer.Serialize(this);

    public static NetworkPacket? Deserialize(string json) => JsonSerializer.Deserialize<NetworkPacket>(json);

    /// <summary>
    /// Sends the packet as one text message. Frames, input and chunks share one socket, so callers
    /// send one packet at a time.
    /// </summary>
    public Task SendAsync(WebSocket socket, CancellationToken token = default)
    {
        return socket.SendAsync(Encoding.UTF8.GetBytes(Serialize()), WebSocketMessageType.Text, true, token);
    }

    /// <summary>
    /// Reads one whole message (frames and chunks span many reads, up to EndOfMessage); null once
    /// the other side closes.
    /// </summary>
    public static async Task<NetworkPacket?> ReceiveAsync(WebSocket socket, CancellationToken token = default)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
                return Deserialize(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
        }
    }
}
