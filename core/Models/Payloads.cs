using System;
using System.Collections.Generic;
using FenraRio.Core.Enums;

namespace FenraRio.Core.Models;

public class ConnectRequestPayload
{
    public string RequesterId { get; set; } = string.Empty;
    public string RequesterName { get; set; } = string.Empty;
}

public class ConnectResponsePayload
{
    public ConnectDecision Decision { get; set; }
    public bool AllowKeyboardMouse { get; set; }
    public bool AllowFileTransfer { get; set; }
}

public class PasswordAuthPayload
{
    public string Password { get; set; } = string.Empty;
}

public class MonitorInfo
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
}

public class MonitorListPayload
{
    public List<MonitorInfo> Monitors { get; set; } = new();
    /// <summary>
    /// -1 selects the combined view of all screens.
    /// </summary>
    public int SelectedMonitorIndex { get; set; }
}

public class SelectMonitorPayload
{
    public int SelectedMonitorIndex { get; set; }
}

public class ScreenFramePayload
{
    /// <summary>
    /// The frame as a JPEG image.
    /// </summary>
    public byte[] ImageBytes { get; set; } = Array.Empty<byte>();
    public int Width { get; set; }
    public int Height { get; set; }
}

public class MouseInputPayload
{
    public MouseAction Action { get; set; }
    /// <summary>
    /// Position as a fraction (0 to 1) of the selected monitor's width and height.
    /// </summary>
    public double NormalizedX { get; set; }
    public double NormalizedY { get; set; }
    public int WheelDelta { get; set; }
}

public class KeyboardInputPayload
{
    public KeyAction Action { get; set; }
    public int VirtualKey { get; set; }
}

public class FileListRequestPayload
{
    /// <summary>
    /// Empty or null asks for the drive list.
    /// </summary>
    public string? Path { get; set; }
}

public class RemoteFileItem
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public long SizeBytes { get; set; }
    public DateTime LastModified { get; set; }
}

public class FileListResponsePayload
{
    /// <summary>
    /// Empty when Items is the drive list.
    /// </summary>
    public string CurrentPath { get; set; } = string.Empty;
    public List<RemoteFileItem> Items { get; set; } = new();
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// One numbered piece of a file, for an upload (FileUploadChunk, into DestinationFolder) and for a
/// download (FileDownloadChunk, into the folder the requester remembered).
/// </summary>
public class FileChunkPayload
{
    public string FileName { get; set; } = string.Empty;
    public string DestinationFolder { get; set; } = string.Empty;
    public int ChunkIndex { get; set; }
    public int TotalChunks { get; set; }
    public byte[] Data { get; set; } = Array.Empty<byte>();
}

public class FileDownloadRequestPayload
{
    public string RemotePath { get; set; } = string.Empty;
}
