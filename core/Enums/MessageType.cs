namespace FenraRio.Core.Enums;

/// <summary>
/// The kind of a NetworkPacket; it tells which payload type its Payload holds.
/// </summary>
public enum MessageType
{
    // Servidor
    Register,
    Registered,

    // Pedido de acesso
    ConnectRequest,
    ConnectResponse,
    PasswordAuth,
    SessionClosed,

    // Sessao (tela e entrada)
    MonitorList,
    SelectMonitor,
    ScreenFrame,
    MouseInput,
    KeyboardInput,

    // Arquivos
    FileListRequest,
    FileListResponse,
    FileUploadChunk,
    FileDownloadRequest,
    FileDownloadChunk
}
