/*
 * Lets the user browse local folders and a remote peer's folders side by side, and move single
 * files between them through a shared RemoteClientService. Local listings are read straight from
 * disk. Remote listings, download completion and transfer progress arrive as service events, which
 * the window subscribes to on construction and unhooks in OnClosed. Each of these handlers queues
 * its work on the window's Dispatcher before it touches any control. Two path fields hold the
 * folder shown in each pane, and they are also the destinations for uploads and downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FenraRio.App.Services;
using FenraRio.Core.Models;

namespace FenraRio.App.Views;

/// <summary>
/// Row model shared by both panes; remote entries and local FileInfo/DirectoryInfo entries are
/// copied into this same shape.
/// </summary>
public class FileItemViewModel
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public long SizeBytes { get; set; }
    public string LastModifiedFormatted { get; set; } = string.Empty;

    public string FormattedSize => IsDirectory ? "<PASTA>" : FormatBytes(SizeBytes);

    /// <summary>
    /// Divides by 1024 while the rounded quotient is at least 1, moving one suffix up each time.
    /// Example: for 1536, 1536/1024 = 1.5 rounds to 2, so size becomes 1.5 and the suffix KB;
    /// 1.5/1024 rounds to 0, which gives "1.5 KB". Because of this rounding, 600 bytes already
    /// shows as "0.6 KB", while 512 stays "512.0 B" because 0.5 rounds to the even 0.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        decimal size = bytes;
        while (Math.Round(size / 1024) >= 1)
        {
            size /= 1024;
            i++;
        }
        return string.Format("{0:n1} {1}", size, suffixes[i]);
    }
}

public partial class FileTransferWindow : Window
{
    private readonly RemoteClientService _clientService;
    private readonly string _targetId;
    
    /// <summary>
    /// Starts at the user's profile folder; only LoadLocalFiles changes it, after a successful
    /// listing.
    /// </summary>
    private string _currentLocalPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>
    /// Empty means the top-level remote listing, which is what the window requests on load; each
    /// successful remote listing replaces it with its CurrentPath.
    /// </summary>
    private string _currentRemotePath = string.Empty;

    public FileTransferWindow(RemoteClientService clientService, string targetId)
    {
        InitializeComponent();
        _clientService = clientService;
        _targetId = targetId;
        // The peer id is set on the service before this window makes any request through it.
        _clientService.ActivePeerId = _targetId;

        _clientService.OnFileListReceived += HandleRemoteFileList;
        _clientService.OnFileTransferProgress += HandleFileTransferProgress;
        _clientService.OnFileReceived += HandleFileReceived;

        // Both listings wait until the window has loaded; the remote request is not awaited, and
        // its result comes back through HandleRemoteFileList.
        Loaded += (s, e) =>
        {
            LoadLocalFiles(_currentLocalPath);
            _ = _clientService.RequestFileListAsync(string.Empty);
        };
    }

    private void HandleFileTransferProgress(string fileName, int current, int total)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            // A total of 0 gives 0% rather than dividing by zero; otherwise, for example, 3 of 4
            // packets gives 75.
            double percent = (total > 0) ? ((double)current / total) * 100.0 : 0.0;
            PrgTransfer.Value = percent;
            TxtStatus.Text = $"Transferindo {fileName}: {percent:0}% ({current}/{total} pacotes)";
        });
    }

    private void HandleFileReceived(string fileName)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            PrgTransfer.Value = 100;
            TxtStatus.Text = $"Arquivo '{fileName}' baixado com sucesso na pasta local!";
            // Re-enables both buttons; a remote error or a failed request also turns the download
            // button back on.
            BtnDownloadFromRemote.IsEnabled = true;
            BtnSendToRemote.IsEnabled = true;
            
            // Refresh local view
            LoadLocalFiles(_currentLocalPath);
        });
    }

    /// <summary>
    /// Lists folders first, then files. A missing path returns with nothing changed. An entry that
    /// throws while being read is dropped on its own, while a failure to enumerate the folder
    /// itself is shown in a message box.
    /// </summary>
    private void LoadLocalFiles(string path)
    {
        try
        {
            var dirInfo = new DirectoryInfo(path);
            if (!dirInfo.Exists) return;

            var items = new List<FileItemViewModel>();

            // Folders
            foreach (var dir in dirInfo.GetDirectories())
            {
                try
                {
                    items.Add(new FileItemViewModel
                    {
                        Name = $"📁 {dir.Name}",
                        FullPath = dir.FullName,
                        IsDirectory = true,
                        SizeBytes = 0,
                        LastModifiedFormatted = dir.LastWriteTime.ToString("g")
                    });
                }
                catch { /* Skip protected directories */ }
            }

            // Files
            foreach (var file in dirInfo.GetFiles())
            {
                try
                {
                    items.Add(new FileItemViewModel
                    {
                        Name = file.Name,
                        FullPath = file.FullName,
                        IsDirectory = false,
                        SizeBytes = file.Length,
                        LastModifiedFormatted = file.LastWriteTime.ToString("g")
                    });
                }
                catch { /* Skip protected files */ }
            }

            // The path is only updated once the folder has been listed, so an unreadable folder
            // leaves the path, the list and the download target on the folder shown.
            _currentLocalPath = dirInfo.FullName;
            TxtLocalPath.Text = _currentLocalPath;
            ListLocalFiles.ItemsSource = items;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Erro ao listar pasta local: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void HandleRemoteFileList(FileListResponsePayload response)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            // On a remote error the previous listing and remote path are kept; a failed download is
            // reported this way too, so the download button is turned back on.
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                MessageBox.Show(response.ErrorMessage, "Erro Remoto", MessageBoxButton.OK, MessageBoxImage.Warning);
                BtnDownloadFromRemote.IsEnabled = true;
                return;
            }

            _currentRemotePath = response.CurrentPath;
            // An empty CurrentPath is shown with a fixed label instead of a blank path box.
            TxtRemotePath.Text = string.IsNullOrEmpty(_currentRemotePath) ? "Drives do Sistema" : _currentRemotePath;

            var items = new List<FileItemViewModel>();
            foreach (var item in response.Items)
            {
                items.Add(new FileItemViewModel
                {
                    Name = item.IsDirectory ? $"📁 {item.Name}" : item.Name,
                    FullPath = item.FullPath,
                    IsDirectory = item.IsDirectory,
                    SizeBytes = item.SizeBytes,
                    LastModifiedFormatted = item.LastModified.ToString("g")
                });
            }

            ListRemoteFiles.ItemsSource = items;
        });
    }

    private void ListLocalFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ListLocalFiles.SelectedItem is FileItemViewModel item && item.IsDirectory)
        {
            LoadLocalFiles(item.FullPath);
        }
    }

    private void BtnLocalUp_Click(object sender, RoutedEventArgs e)
    {
        // GetParent returns null at a drive root, so the button does nothing there.
        var parent = Directory.GetParent(_currentLocalPath);
        if (parent != null)
        {
            LoadLocalFiles(parent.FullName);
        }
    }

    private void ListRemoteFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ListRemoteFiles.SelectedItem is FileItemViewModel item && item.IsDirectory)
        {
            // This only sends a request; _currentRemotePath and the list change when the response
            // arrives.
            _ = _clientService.RequestFileListAsync(item.FullPath);
        }
    }

    private void BtnRemoteUp_Click(object sender, RoutedEventArgs e)
    {
        // At the top-level listing there is no parent to go to; otherwise the parent is taken from
        // the path string, e.g. C:\Data\Reports becomes C:\Data.
        if (string.IsNullOrEmpty(_currentRemotePath)) return;
        
        var parentPath = Path.GetDirectoryName(_currentRemotePath);
        _ = _clientService.RequestFileListAsync(parentPath);
    }

    private async void BtnSendToRemote_Click(object sender, RoutedEventArgs e)
    {
        // Only a single selected local file can be sent; folders are rejected.
        if (ListLocalFiles.SelectedItem is not FileItemViewModel localItem || localItem.IsDirectory)
        {
            MessageBox.Show("Selecione um arquivo local para enviar.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Uploads go into the folder shown in the remote pane, so the top-level listing cannot be
        // a target.
        if (string.IsNullOrEmpty(_currentRemotePath))
        {
            MessageBox.Show("Navegue até uma pasta no computador remoto antes de enviar o arquivo.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Stays disabled for the whole send, so a second click cannot start an overlapping upload.
        BtnSendToRemote.IsEnabled = false;
        TxtStatus.Text = $"Enviando {localItem.Name}...";

        try
        {
            // The callback receives packet counts, and each update is queued on the Dispatcher
            // before the progress bar is touched; for example, 1 of 8 gives 12.5%.
            await _clientService.SendFileInChunksAsync(localItem.FullPath, _currentRemotePath, (current, total) =>
            {
                _ = Dispatcher.InvokeAsync(() =>
                {
                    double percent = ((double)current / total) * 100.0;
                    PrgTransfer.Value = percent;
                    TxtStatus.Text = $"Enviando {localItem.Name}: {percent:0}% ({current}/{total} pacotes)";
                });
            });
        }
        catch
        {
            // A failed send (no server, unreadable file) still goes to the app's log.
            BtnSendToRemote.IsEnabled = true;
            throw;
        }

        // Reached only when the awaited send finishes without throwing; the remote list is then
        // requested again so the new file shows up.
        TxtStatus.Text = $"Arquivo '{localItem.Name}' enviado com sucesso!";
        BtnSendToRemote.IsEnabled = true;
        _ = _clientService.RequestFileListAsync(_currentRemotePath); // Refresh remote view
    }

    private async void BtnDownloadFromRemote_Click(object sender, RoutedEventArgs e)
    {
        if (ListRemoteFiles.SelectedItem is not FileItemViewModel remoteItem || remoteItem.IsDirectory)
        {
            MessageBox.Show("Selecione um arquivo no computador remoto para baixar.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (string.IsNullOrEmpty(_currentLocalPath))
        {
            MessageBox.Show("Selecione uma pasta local de destino antes de baixar o arquivo.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        BtnDownloadFromRemote.IsEnabled = false;
        TxtStatus.Text = $"Solicitando download de {remoteItem.Name}...";
        // The bar is reset so the progress events for this download start from zero.
        PrgTransfer.Value = 0;

        // Only the request is awaited; completion and re-enabling the button come later through
        // HandleFileReceived, or HandleRemoteFileList on a remote error.
        try
        {
            await _clientService.RequestFileDownloadAsync(remoteItem.FullPath, _currentLocalPath);
        }
        catch
        {
            // A request that was never sent gets no answer; the failure still goes to the app's log.
            BtnDownloadFromRemote.IsEnabled = true;
            throw;
        }
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        // Reloads the local folder from disk and requests the current remote folder again; an
        // empty remote path requests the top-level listing again.
        LoadLocalFiles(_currentLocalPath);
        _ = _clientService.RequestFileListAsync(_currentRemotePath);
    }

    protected override void OnClosed(EventArgs e)
    {
        // While subscribed, the service's events hold references to these handlers; unhooking them
        // on close stops the service from updating a closed window and lets the window be
        // collected.
        _clientService.OnFileListReceived -= HandleRemoteFileList;
        _clientService.OnFileTransferProgress -= HandleFileTransferProgress;
        _clientService.OnFileReceived -= HandleFileReceived;
        base.OnClosed(e);
    }
}
