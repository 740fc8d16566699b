/*
 * Holds the single WebSocket to the relay and plays both roles over it. ConnectToServerAsync opens
 * the socket, registers, and starts ReceiveLoopAsync, which hands each packet to
 * HandlePacketAsync. That switch checks the sender against ActivePeerId on the controller side or
 * _sessionPeerId on the host side before it raises an event, injects input or touches files. On
 * the host, an approved request fills the session fields, and StartCapture runs CaptureLoopAsync,
 * which sends the monitor list and then a frame about every 100 ms until cancelled. Every send
 * goes through SendPacketAsync and its one-slot lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using FenraRio.Core.Enums;
using FenraRio.Core.Models;
using FenraRio.Core.Security;

namespace FenraRio.App.Services;

/// <summary>
/// The one connection to the relay server, for both sides: as controller it asks a partner for
/// access and drives the approved session (the active peer); as host it answers requests, streams
/// its screen and serves its files to the one peer it approved.
/// </summary>
public class RemoteClientService
{
    /// <summary>
    /// Each chunk is 256 KiB, so a 600 KiB file becomes three chunks of 256, 256 and 88 KiB.
    /// </summary>
    private const int FileChunkSize = 256 * 1024;
    /// <summary>
    /// The pause comes after each capture and send, so there are at most about ten frames a second,
    /// and fewer when either is slow.
    /// </summary>
    private const int FrameIntervalMs = 100;

    /// <summary>
    /// Replaced on every ConnectToServerAsync; the read loop compares its own socket against this
    /// field to tell whether it is still the current one.
    /// </summary>
    private ClientWebSocket? _socket;
    // Frames, input and file chunks share the socket, which takes one send at a time.
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    // Controlador: pasta onde o download em andamento e gravado
    private string? _downloadFolder;

    // Anfitriao: a sessao aprovada
    private string? _sessionPeerId;
    private bool _sessionAllowInput;
    private bool _sessionAllowFiles;
    /// <summary>
    /// Read by the capture loop and by mouse injection; reset to 0 at the start of each new
    /// session.
    /// </summary>
    private int _selectedMonitor;
    /// <summary>
    /// Cancelling this stops the running capture loop; each StartCapture makes a new source.
    /// </summary>
    private CancellationTokenSource? _captureCts;

    public event Action<string>? OnRegistered;
    public event Action<string>? OnServerStatusChanged;
    /// <summary>
    /// Raised off the read loop; the callback takes (accepted, allowInput, allowFiles) and must be
    /// called once.
    /// </summary>
    public event Action<ConnectRequestPayload, Action<bool, bool, bool>>? OnIncomingConnectionRequest;
    public event Action<ConnectResponsePayload>? OnConnectionResponse;
    public event Action<ScreenFramePayload>? OnScreenFrameReceived;
    public event Action<MonitorListPayload>? OnMonitorListReceived;
    public event Action<string>? OnSessionClosed;
    public event Action<FileListResponsePayload>? OnFileListReceived;
    /// <summary>
    /// Receives the file name, the number of chunks written so far and the total chunk count for
    /// downloads written into _downloadFolder.
    /// </summary>
    public event Action<string, int, int>? OnFileTransferProgress;
    /// <summary>
    /// Raised with the file name once the last download chunk has been written.
    /// </summary>
    public event Action<string>? OnFileReceived;

    public IdentityService IdentityService { get; }
    public string ServerUrl { get; set; }
    public string DeviceId { get; private set; } = string.Empty;
    public bool IsConnectedToServer => _socket?.State == WebSocketState.Open;

    /// <summary>
    /// The partner that the controller calls go to; set by RequestConnectionAsync and by the file
    /// window.
    /// </summary>
    public string? ActivePeerId { get; set; }

    /// <summary>
    /// Kept in the identity file, so the password stays set after a restart; null turns it off.
    /// </summary>
    public string? UnattendedPasswordHash
    {
        get => IdentityService.CurrentConfig.UnattendedPasswordHash;
        set
        {
            IdentityService.CurrentConfig.UnattendedPasswordHash = value;
            // Each assignment writes the whole config to disk at once.
            IdentityService.Save();
        }
    }

    public RemoteClientService(IdentityService? identityService = null)
    {
        IdentityService = identityService ?? new IdentityService();
        // Read from config once; assigning ServerUrl later does not write config.
        ServerUrl = IdentityService.CurrentConfig.ServerUrl;
    }

    // === CONEXAO COM O SERVIDOR ===

    /// <summary>
    /// Closes any earlier connection, connects to ServerUrl and registers with the saved code;
    /// packets are then read in the background until the socket ends.
    /// </summary>
    public async Task ConnectToServerAsync()
    {
        var previous = _socket;
        // The field is cleared before the await, so the old read loop sees that its socket is no
        // longer current and ends without reporting a disconnect.
        _socket = null;
        if (previous != null)
        {
            await CloseSocketAsync(previous);
            // Any host session on the old connection is dropped, which also stops its capture.
            EndHostSession();
        }

        var uri = new UriBuilder(ServerUrl) { Path = "/ws" };
        uri.Scheme = uri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";

        var socket = new ClientWebSocket();
        // A failed connect throws to the caller and leaves _socket null.
        await socket.ConnectAsync(uri.Uri, CancellationToken.None);
        _socket = socket;
        LoggerService.LogInfo("Client", $"Conectado ao servidor {uri.Uri}");

        // Registers with the code saved in config, which is empty on a first run; the server's
        // Registered reply then sets DeviceId.
        await SendPacketAsync(NetworkPacket.Create(MessageType.Register, IdentityService.CurrentConfig.DeviceId, string.Empty));
        // The loop gets this socket instance rather than the field, so it can tell later whether a
        // reconnect has replaced it.
        _ = Task.Run(() => ReceiveLoopAsync(socket));
    }

    private static async Task CloseSocketAsync(ClientWebSocket socket)
    {
        try
        {
            // Bounds the close handshake to five seconds; a peer that never answers causes a
            // cancellation, which is logged below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, timeout.Token);
        }
        catch (Exception ex)
        {
            LoggerService.LogWarning("Client", $"Conexão anterior encerrada sem fechamento normal: {ex.Message}");
        }
        finally
        {
            // Disposed whether or not the close succeeded.
            socket.Dispose();
        }
    }

    public async Task SendPacketAsync(NetworkPacket packet)
    {
        // Read once into a local, so a concurrent reconnect can't swap the socket between the
        // check and the send.
        var socket = _socket;
        if (socket == null || socket.State != WebSocketState.Open)
            throw new InvalidOperationException("Sem conexão com o servidor.");

        // A WebSocket allows only one send in progress at a time, so concurrent senders queue
        // here.
        await _sendLock.WaitAsync();
        try
        {
            await packet.SendAsync(socket);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket)
    {
        try
        {
            NetworkPacket? packet;
            // ReceiveAsync returns null on a Close message, which ends the loop normally.
            while ((packet = await NetworkPacket.ReceiveAsync(socket)) != null)
            {
                try
                {
                    // Each packet is awaited before the next read, so a slow handler delays every
                    // packet after it.
                    await HandlePacketAsync(packet);
                }
                catch (Exception ex)
                {
                    // A packet that fails is logged, and the loop keeps reading.
                    LoggerService.LogError("Client", $"Falha ao tratar o pacote {packet.Type} de {packet.SenderId}", ex);
                }
            }
        }
        catch (Exception ex)
        {
            // Socket errors and unreadable JSON from the server end the loop here.
            LoggerService.LogWarning("Client", $"Leitura do servidor interrompida: {ex.Message}");
        }
        finally
        {
            // A socket replaced by a new ConnectToServerAsync ends quietly.
            if (_socket == socket)
            {
                EndHostSession();
                LoggerService.LogWarning("Client", "Conexão com o servidor encerrada.");
                OnServerStatusChanged?.Invoke("Desconectado do servidor");
            }
        }
    }

    private async Task HandlePacketAsync(NetworkPacket packet)
    {
        string sender = packet.SenderId;
        // These flags gate the when clauses below; a packet of a gated type from any other sender
        // matches no case and is dropped.
        bool fromSessionPeer = sender == _sessionPeerId;
        bool fromActivePeer = sender == ActivePeerId;

        switch (packet.Type)
        {
            case MessageType.Registered:
                // The server puts the assigned code in TargetId; it is saved so the next Register
                // sends it back.
                DeviceId = packet.TargetId;
                IdentityService.CurrentConfig.DeviceId = DeviceId;
                IdentityService.Save();
                LoggerService.LogInfo("Client", $"Registrado no servidor com o código {DeviceId}");
                OnRegistered?.Invoke(DeviceId);
                break;

            // Controlador
            case MessageType.ConnectResponse:
                // Accepted from any sender, unlike the gated cases below.
                OnConnectionResponse?.Invoke(packet.GetPayload<ConnectResponsePayload>());
                break;
            case MessageType.MonitorList when fromActivePeer:
                OnMonitorListReceived?.Invoke(packet.GetPayload<MonitorListPayload>());
                break;
            case MessageType.ScreenFrame when fromActivePeer:
                OnScreenFrameReceived?.Invoke(packet.GetPayload<ScreenFramePayload>());
                break;
            case MessageType.FileListResponse when fromActivePeer:
                OnFileListReceived?.Invoke(packet.GetPayload<FileListResponsePayload>());
                break;
            // Handled only once RequestFileDownloadAsync has chosen a folder.
            case MessageType.FileDownloadChunk when fromActivePeer && _downloadFolder != null:
                var chunk = packet.GetPayload<FileChunkPayload>();
                WriteChunk(_downloadFolder, chunk);
                OnFileTransferProgress?.Invoke(chunk.FileName, chunk.ChunkIndex + 1, chunk.TotalChunks);
                // For example, ChunkIndex 2 with TotalChunks 3 reports progress 3 of 3 and raises
                // OnFileReceived.
                if (chunk.ChunkIndex + 1 >= chunk.TotalChunks) OnFileReceived?.Invoke(chunk.FileName);
                break;

            // Ambos: o parceiro encerrou
            case MessageType.SessionClosed:
                // A device can be host and controller at once, so one close message may end both
                // roles.
                if (fromSessionPeer) EndHostSession();
                if (fromActivePeer) OnSessionClosed?.Invoke(sender);
                break;

            // Anfitriao
            case MessageType.ConnectRequest:
                // Taken from any sender; HandleConnectRequestAsync decides between reconnect,
                // busy, password and dialog.
                await HandleConnectRequestAsync(sender, packet.GetPayload<ConnectRequestPayload>());
                break;
            case MessageType.PasswordAuth:
                // Any sender may try a password; a correct one starts a session with input and
                // files both allowed.
                await HandlePasswordAsync(sender, packet.GetPayload<PasswordAuthPayload>().Password);
                break;
            case MessageType.SelectMonitor when fromSessionPeer:
                // The index is stored before the restart, so the new capture loop and mouse
                // injection use it.
                _selectedMonitor = packet.GetPayload<SelectMonitorPayload>().SelectedMonitorIndex;
                StartCapture();
                break;
            case MessageType.MouseInput when fromSessionPeer && _sessionAllowInput:
                // The mouse position is mapped against the currently selected monitor.
                ScreenService.InjectMouse(packet.GetPayload<MouseInputPayload>(), _selectedMonitor);
                break;
            case MessageType.KeyboardInput when fromSessionPeer && _sessionAllowInput:
                ScreenService.InjectKeyboard(packet.GetPayload<KeyboardInputPayload>());
                break;
            case MessageType.FileListRequest:
                // Not gated here; SendFileListAsync itself answers anyone other than the permitted
                // session peer with an error.
                await SendFileListAsync(sender, packet.GetPayload<FileListRequestPayload>().Path);
                break;
            case MessageType.FileUploadChunk when fromSessionPeer && _sessionAllowFiles:
                var upload = packet.GetPayload<FileChunkPayload>();
                // DestinationFolder comes from the peer; WriteChunk keeps only the name part of
                // FileName.
                WriteChunk(upload.DestinationFolder, upload);
                break;
            case MessageType.FileDownloadRequest when fromSessionPeer && _sessionAllowFiles:
                string remotePath = packet.GetPayload<FileDownloadRequestPayload>().RemotePath;
                // Runs off the read loop, so a large download doesn't hold up the input and
                // control packets that arrive meanwhile.
                RunInBackground(async () =>
                {
                    try
                    {
                        await SendFileChunksAsync(MessageType.FileDownloadChunk, sender, remotePath, string.Empty, null);
                    }
                    catch (Exception ex)
                    {
                        // The controller waits for an answer: the failure goes back as a listing error.
                        await SendPacketAsync(NetworkPacket.Create(MessageType.FileListResponse, DeviceId, sender,
                            new FileListResponsePayload { ErrorMessage = $"Não foi possível baixar '{remotePath}': {ex.Message}" }));
                        // Rethrown so that RunInBackground also logs the failure.
                        throw;
                    }
                }, $"Falha ao enviar {remotePath} para {sender}");
                break;
        }
    }

    private static void RunInBackground(Func<Task> work, string failureMessage)
    {
        // Fire and forget: no caller awaits this, so an exception ends up only in the log.
        _ = Task.Run(async () =>
        {
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                LoggerService.LogError("Client", failureMessage, ex);
            }
        });
    }

    // === CONTROLADOR ===

    public Task RequestConnectionAsync(string targetId)
    {
        // Set before sending, so the monitor list and frames that follow an approval pass the
        // fromActivePeer checks.
        ActivePeerId = targetId;
        return SendPacketAsync(NetworkPacket.Create(MessageType.ConnectRequest, DeviceId, targetId, new ConnectRequestPayload
        {
            RequesterId = DeviceId,
            RequesterName = Environment.MachineName
        }));
    }

    public Task SendPasswordAsync(string targetId, string password)
    {
        return SendPacketAsync(NetworkPacket.Create(MessageType.PasswordAuth, DeviceId, targetId, new PasswordAuthPayload { Password = password }));
    }

    private Task SendToActivePeerAsync(MessageType type, object payload)
    {
        // With no active peer, the packet goes out with an empty target.
        return SendPacketAsync(NetworkPacket.Create(type, DeviceId, ActivePeerId ?? string.Empty, payload));
    }

    public Task SendMouseInputAsync(MouseInputPayload input) => SendToActivePeerAsync(MessageType.MouseInput, input);

    public Task SendKeyboardInputAsync(KeyboardInputPayload input) => SendToActivePeerAsync(MessageType.KeyboardInput, input);

    public Task SelectMonitorAsync(int monitorIndex) =>
        SendToActivePeerAsync(MessageType.SelectMonitor, new SelectMonitorPayload { SelectedMonitorIndex = monitorIndex });

    public async Task CloseActiveSessionAsync()
    {
        string? peer = ActivePeerId;
        // Cleared before the send, so frames still arriving from the old peer are dropped at once.
        ActivePeerId = null;
        if (!string.IsNullOrEmpty(peer))
        {
            await SendPacketAsync(NetworkPacket.Create(MessageType.SessionClosed, DeviceId, peer));
        }
    }

    /// <summary>
    /// An empty or null path asks for the drive list.
    /// </summary>
    public Task RequestFileListAsync(string? path) =>
        SendToActivePeerAsync(MessageType.FileListRequest, new FileListRequestPayload { Path = path });

    public Task SendFileInChunksAsync(string localPath, string remoteFolder, Action<int, int> progress) =>
        SendFileChunksAsync(MessageType.FileUploadChunk, ActivePeerId ?? string.Empty, localPath, remoteFolder, progress);

    /// <summary>
    /// The chunks come back as FileDownloadChunk packets and are written into localFolder.
    /// </summary>
    public Task RequestFileDownloadAsync(string remotePath, string localFolder)
    {
        // Not cleared after a download, so later download chunks from the active peer also land in
        // this folder.
        _downloadFolder = localFolder;
        return SendToActivePeerAsync(MessageType.FileDownloadRequest, new FileDownloadRequestPayload { RemotePath = remotePath });
    }

    // === ARQUIVOS (ambos os lados) ===

    /// <summary>
    /// Numbered chunks of at most FileChunkSize bytes; an empty file is one empty chunk.
    /// </summary>
    private async Task SendFileChunksAsync(MessageType type, string targetId, string localPath, string destinationFolder, Action<int, int>? progress)
    {
        string fileName = Path.GetFileName(localPath);
        await using var stream = File.OpenRead(localPath);
        // Ceiling division with a minimum of one chunk: 0 bytes gives 1 chunk, 262144 bytes gives
        // 1, and 262145 bytes gives 2.
        int total = Math.Max(1, (int)((stream.Length + FileChunkSize - 1) / FileChunkSize));
        var buffer = new byte[FileChunkSize];

        for (int index = 0; index < total; index++)
        {
            // Fills the buffer unless the file ends first, so every chunk except the last holds
            // exactly FileChunkSize bytes.
            int read = await stream.ReadAtLeastAsync(buffer, FileChunkSize, throwOnEndOfStream: false);
            // Each chunk's send completes before the next read, and other packets can take the
            // send lock between chunks.
            await SendPacketAsync(NetworkPacket.Create(type, DeviceId, targetId, new FileChunkPayload
            {
                FileName = fileName,
                DestinationFolder = destinationFolder,
                ChunkIndex = index,
                TotalChunks = total,
                Data = buffer[..read]
            }));
            // Reports chunks sent so far against the total, e.g. 1 of 3 after the first.
            progress?.Invoke(index + 1, total);
        }
    }

    /// <summary>
    /// The first chunk starts the file anew; the others are appended.
    /// </summary>
    private static void WriteChunk(string folder, FileChunkPayload chunk)
    {
        // GetFileName drops any directory part of the sent name, so the file is always written
        // directly inside folder.
        string path = Path.Combine(folder, Path.GetFileName(chunk.FileName));
        // Create truncates any existing file of that name, so a repeated transfer replaces the old
        // file instead of growing it.
        using var file = new FileStream(path, chunk.ChunkIndex == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write);
        file.Write(chunk.Data);
    }

    // === ANFITRIAO ===

    private Task SendResponseAsync(string peerId, ConnectResponsePayload response)
    {
        return SendPacketAsync(NetworkPacket.Create(MessageType.ConnectResponse, DeviceId, peerId, response));
    }

    private async Task HandleConnectRequestAsync(string peerId, ConnectRequestPayload request)
    {
        // The peer already in session asks again (the viewer's "reconnect now"): the stream
        // restarts, with no new answer, so no second viewer opens.
        if (peerId == _sessionPeerId)
        {
            LoggerService.LogInfo("Host", $"Pedido de reconexão de {peerId}: reiniciando a transmissão.");
            StartCapture();
            return;
        }

        if (_sessionPeerId != null)
        {
            // While a session lasts, any other requester is turned away.
            await SendResponseAsync(peerId, new ConnectResponsePayload { Decision = ConnectDecision.Ocupado });
            return;
        }

        // With a password set, a new request opens no dialog; approval can then come only through
        // HandlePasswordAsync.
        if (!string.IsNullOrEmpty(UnattendedPasswordHash))
        {
            await SendResponseAsync(peerId, new ConnectResponsePayload { Decision = ConnectDecision.SenhaRequerida });
            return;
        }

        var handler = OnIncomingConnectionRequest;
        // With no subscriber, the request gets no answer at all.
        if (handler == null) return;

        // The handler shows a modal dialog, so it runs off the read loop.
        LoggerService.LogInfo("Host", $"Pedido de acesso de {peerId} ({request.RequesterName})");
        RunInBackground(() =>
        {
            // The callback passes its work to another background task, so whichever thread calls
            // it does not wait for the send.
            handler(request, (accepted, allowInput, allowFiles) => RunInBackground(
                () => accepted
                    ? StartSessionAsync(peerId, allowInput, allowFiles)
                    : SendResponseAsync(peerId, new ConnectResponsePayload { Decision = ConnectDecision.Rejeitado }),
                $"Falha ao responder o pedido de {peerId}"));
            return Task.CompletedTask;
        }, $"Falha ao tratar o pedido de acesso de {peerId}");
    }

    private async Task HandlePasswordAsync(string peerId, string password)
    {
        string? hash = UnattendedPasswordHash;
        // With no password set, every attempt fails.
        if (!string.IsNullOrEmpty(hash) && CryptoHelper.VerifyPassword(password, hash))
        {
            await StartSessionAsync(peerId, true, true);
            return;
        }

        LoggerService.LogWarning("Host", $"Senha incorreta recebida de {peerId}");
        // A wrong password gets SenhaRequerida again rather than Rejeitado.
        await SendResponseAsync(peerId, new ConnectResponsePayload { Decision = ConnectDecision.SenhaRequerida });
    }

    private async Task StartSessionAsync(string peerId, bool allowInput, bool allowFiles)
    {
        // Session fields are set before the approval goes out, so input that arrives right after
        // the approval is accepted.
        _sessionPeerId = peerId;
        _sessionAllowInput = allowInput;
        _sessionAllowFiles = allowFiles;
        _selectedMonitor = 0;
        LoggerService.LogInfo("Host", $"Sessão iniciada com {peerId} (controle: {allowInput}, arquivos: {allowFiles})");

        await SendResponseAsync(peerId, new ConnectResponsePayload
        {
            Decision = ConnectDecision.Aprovado,
            AllowKeyboardMouse = allowInput,
            AllowFileTransfer = allowFiles
        });
        // Capture starts only after the approval send has finished.
        StartCapture();
    }

    private void EndHostSession()
    {
        // Does nothing when no session is open, so every disconnect path can call it.
        if (_sessionPeerId == null) return;
        LoggerService.LogInfo("Host", $"Sessão com {_sessionPeerId} encerrada.");
        // The loop stops at its next check or delay; a frame already being sent still goes out.
        _captureCts?.Cancel();
        _captureCts = null;
        _sessionPeerId = null;
        _sessionAllowInput = false;
        _sessionAllowFiles = false;
    }

    /// <summary>
    /// Stops any running capture and starts a new one, which first sends the monitor list.
    /// </summary>
    private void StartCapture()
    {
        // The peer is passed into the loop, so the loop keeps its target even if the field changes
        // later.
        string? peerId = _sessionPeerId;
        if (peerId == null) return;

        // The previous loop is cancelled but not awaited.
        _captureCts?.Cancel();
        var cts = new CancellationTokenSource();
        _captureCts = cts;
        _ = Task.Run(() => CaptureLoopAsync(peerId, cts.Token));
    }

    /// <summary>
    /// A failure to capture (no desktop) or to send ends this loop only; the peer's next
    /// SelectMonitor or reconnect request starts another.
    /// </summary>
    private async Task CaptureLoopAsync(string peerId, CancellationToken token)
    {
        try
        {
            // Built before listing, so a failed listing still sends the selected index with an
            // empty monitor list.
            var monitors = new MonitorListPayload { SelectedMonitorIndex = _selectedMonitor };
            try
            {
                monitors.Monitors = ScreenService.GetMonitors();
            }
            catch (Exception ex)
            {
                LoggerService.LogError("Captura", "Falha ao listar os monitores", ex);
            }
            // The monitor list always goes out ahead of the first frame.
            await SendPacketAsync(NetworkPacket.Create(MessageType.MonitorList, DeviceId, peerId, monitors));

            while (!token.IsCancellationRequested)
            {
                // _selectedMonitor is read on each pass, so a new index applies from the next
                // frame.
                var frame = ScreenService.CaptureFrame(_selectedMonitor);
                await SendPacketAsync(NetworkPacket.Create(MessageType.ScreenFrame, DeviceId, peerId, frame));
                // Cancellation during the delay throws OperationCanceledException, which is caught
                // below as a normal stop.
                await Task.Delay(FrameIntervalMs, token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            LoggerService.LogError("Captura", $"Transmissão da tela para {peerId} interrompida", ex);
        }
    }

    /// <summary>
    /// Only the session peer that was granted files gets a listing; anyone else gets an error.
    /// </summary>
    private async Task SendFileListAsync(string peerId, string? path)
    {
        var response = new FileListResponsePayload();
        // The check is made here rather than in the switch, so other senders get an error message
        // instead of silence.
        if (peerId != _sessionPeerId || !_sessionAllowFiles)
        {
            response.ErrorMessage = "O acesso aos arquivos deste computador não foi concedido.";
        }
        else
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    // Drives that aren't ready are left out, and drive entries carry no size or
                    // date.
                    response.Items = DriveInfo.GetDrives().Where(d => d.IsReady)
                        .Select(d => new RemoteFileItem { Name = d.Name, FullPath = d.RootDirectory.FullName, IsDirectory = true })
                        .ToList();
                }
                else
                {
                    var dir = new DirectoryInfo(path);
                    response.CurrentPath = dir.FullName;
                    // Folders are listed before files.
                    response.Items = dir.GetDirectories()
                        .Select(d => new RemoteFileItem { Name = d.Name, FullPath = d.FullName, IsDirectory = true, LastModified = d.LastWriteTime })
                        .Concat(dir.GetFiles()
                            .Select(f => new RemoteFileItem { Name = f.Name, FullPath = f.FullName, SizeBytes = f.Length, LastModified = f.LastWriteTime }))
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                // The fresh payload replaces the partly filled one, so CurrentPath is empty again.
                response = new FileListResponsePayload { ErrorMessage = $"Não foi possível abrir '{path}': {ex.Message}" };
            }
        }
        await SendPacketAsync(NetworkPacket.Create(MessageType.FileListResponse, DeviceId, peerId, response));
    }
}
