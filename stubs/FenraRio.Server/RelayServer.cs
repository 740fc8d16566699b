// Stand-in for the relay server, which is not part of this code: just enough for the client to run.
// It registers 9-digit codes, forwards packets by TargetId and serves the update check.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using FenraRio.Core.Enums;
using FenraRio.Core.Models;

namespace FenraRio.Server;

public static class RelayServer
{
    /// <summary>
    /// Builds the app without starting it; the program runs it, the tests start it on a loopback port.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var relay = new Relay();
        var update = app.Configuration.GetSection("Update");

        app.UseWebSockets();
        app.Map("/ws", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await relay.RunAsync(socket, app.Lifetime.ApplicationStopping);
        });

        app.MapGet("/api/update", () => new
        {
            LatestVersion = update["LatestVersion"],
            ReleaseNotes = update["ReleaseNotes"],
            DownloadUrl = "/api/update/download"
        });
        app.MapGet("/api/update/download", () =>
        {
            string? path = update["FilePath"];
            return string.IsNullOrEmpty(path) || !File.Exists(path)
                ? Results.NotFound()
                : Results.File(Path.GetFullPath(path), "application/octet-stream", Path.GetFileName(path));
        });
        return app;
    }
}

internal sealed class Relay
{
    private sealed class Connection(WebSocket socket)
    {
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
        public string Code { get; set; } = string.Empty;
    }

    private readonly ConcurrentDictionary<string, Connection> _online = new();
    // Host and controller of every approval forwarded, so each hears when the other leaves.
    private readonly HashSet<(string Host, string Controller)> _pairs = new();

    public async Task RunAsync(WebSocket socket, CancellationToken stopping)
    {
        var connection = new Connection(socket);
        try
        {
            NetworkPacket? packet;
            while ((packet = await NetworkPacket.ReceiveAsync(socket, stopping)) != null)
            {
                if (packet.Type == MessageType.Register)
                {
                    if (connection.Code.Length == 0) await RegisterAsync(connection, packet.SenderId);
                }
                else if (connection.Code.Length > 0)
                {
                    await ForwardAsync(connection, packet);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally
        {
            // The code is freed before the close is answered, so a client that reconnects after its
            // close completes can register the same code again.
            await DisconnectAsync(connection);
        }
    }

    private async Task RegisterAsync(Connection connection, string requestedId)
    {
        string code = requestedId;
        if (code.Length != 9 || !code.All(char.IsAsciiDigit) || !_online.TryAdd(code, connection))
        {
            do code = Random.Shared.Next(100_000_000, 1_000_000_000).ToString();
            while (!_online.TryAdd(code, connection));
        }
        connection.Code = code;
        await SendAsync(connection, NetworkPacket.Create(MessageType.Registered, string.Empty, code));
    }

    private async Task ForwardAsync(Connection sender, NetworkPacket packet)
    {
        packet.SenderId = sender.Code;
        if (_online.TryGetValue(packet.TargetId, out var target))
        {
            if (packet.Type == MessageType.ConnectResponse && packet.GetPayload<ConnectResponsePayload>().Decision == ConnectDecision.Aprovado)
            {
                lock (_pairs) _pairs.Add((sender.Code, packet.TargetId));
            }
            await SendAsync(target, packet);
        }
        else if (packet.Type is MessageType.ConnectRequest or MessageType.FileListRequest)
        {
            await SendAsync(sender, NetworkPacket.Create(MessageType.ConnectResponse, packet.TargetId, sender.Code,
                new ConnectResponsePayload { Decision = ConnectDecision.NaoEncontrado }));
        }
    }

    private async Task DisconnectAsync(Connection connection)
    {
        string code = connection.Code;
        if (code.Length > 0)
        {
            _online.TryRemove(new KeyValuePair<string, Connection>(code, connection));
            List<string> partners;
            lock (_pairs)
            {
                partners = _pairs.Where(p => p.Host == code || p.Controller == code)
                    .Select(p => p.Host == code ? p.Controller : p.Host).Distinct().ToList();
                _pairs.RemoveWhere(p => p.Host == code || p.Controller == code);
            }
            foreach (var partner in partners)
            {
                if (_online.TryGetValue(partner, out var target))
                    await SendAsync(target, NetworkPacket.Create(MessageType.SessionClosed, code, partner));
            }
        }

        if (connection.Socket.State == WebSocketState.CloseReceived)
        {
            try { await connection.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None); }
            catch (WebSocketException) { }
        }
    }

    /// <summary>
    /// One send at a time per connection; a target that is going away just misses the packet.
    /// </summary>
    private static async Task SendAsync(Connection connection, NetworkPacket packet)
    {
        await connection.SendLock.WaitAsync();
        try
        {
            await packet.SendAsync(connection.Socket);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
        finally
        {
            connection.SendLock.Release();
        }
    }
}
