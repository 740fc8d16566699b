using FenraRio.App.Services;
using FenraRio.Core.Enums;
using FenraRio.Core.Models;

namespace FenraRio.Tests;

public class FileTransferTests
{
    /// <summary>
    /// A controller in an approved session with a host whose user granted files or not.
    /// </summary>
    private static async Task<(RemoteClientService Controller, Inbox<FileListResponsePayload> Lists)> StartSessionAsync(TestRelay relay, bool allowFiles)
    {
        var host = await relay.ConnectAsync();
        var controller = await relay.ConnectAsync();
        // The arguments are accept, keyboard and mouse, then files. Keyboard and mouse are
        // refused, and only the file permission varies.
        host.OnIncomingConnectionRequest += (request, respond) => respond(true, false, allowFiles);
        var responses = new Inbox<ConnectResponsePayload>();
        // Handlers are attached before the request so an early answer is not lost.
        controller.OnConnectionResponse += responses.Add;
        var lists = new Inbox<FileListResponsePayload>();
        controller.OnFileListReceived += lists.Add;

        await controller.RequestConnectionAsync(host.DeviceId);
        Assert.Equal(ConnectDecision.Aprovado, (await responses.NextAsync()).Decision);
        return (controller, lists);
    }

    private static byte[] RandomBytes(int length)
    {
        var bytes = new byte[length];
        Random.Shared.NextBytes(bytes);
        return bytes;
    }

    [Fact]
    public async Task Listing_GivesFoldersThenFiles_TheDrives_OrAnError()
    {
        await using var relay = await TestRelay.StartAsync();
        var (controller, lists) = await StartSessionAsync(relay, allowFiles: true);
        string folder = relay.NewFolder();
        File.WriteAllBytes(Path.Combine(folder, "a.txt"), new byte[5]);
        // The folder name sorts after the file name, so a folder-first result cannot come from
        // alphabetical order alone.
        Directory.CreateDirectory(Path.Combine(folder, "z-pasta"));

        await controller.RequestFileListAsync(folder);
        var listing = await lists.NextAsync();
        Assert.Null(listing.ErrorMessage);
        Assert.Equal(folder, listing.CurrentPath);
        Assert.Collection(listing.Items,
            dir => Assert.True(dir.IsDirectory && dir.Name == "z-pasta"),
            file => Assert.True(!file.IsDirectory && file.Name == "a.txt" && file.SizeBytes == 5 && file.FullPath == Path.Combine(folder, "a.txt")));

        // An empty path asks for the drive list. The reply has an empty CurrentPath and only
        // directory entries.
        await controller.RequestFileListAsync(string.Empty);
        var drives = await lists.NextAsync();
        Assert.Equal(string.Empty, drives.CurrentPath);
        Assert.NotEmpty(drives.Items);
        Assert.All(drives.Items, drive => Assert.True(drive.IsDirectory));

        // A missing folder comes back as a listing with ErrorMessage set, not as an exception.
        await controller.RequestFileListAsync(Path.Combine(folder, "nao-existe"));
        Assert.NotNull((await lists.NextAsync()).ErrorMessage);
    }

    [Fact]
    public async Task Upload_ArrivesByteForByte_InChunks()
    {
        await using var relay = await TestRelay.StartAsync();
        var (controller, lists) = await StartSessionAsync(relay, allowFiles: true);
        string localFile = Path.Combine(relay.NewFolder(), "envio.bin");
        // 600 KB must span more than one chunk; the Total > 1 check below depends on it.
        byte[] content = RandomBytes(600 * 1024);
        File.WriteAllBytes(localFile, content);
        string remoteFolder = relay.NewFolder();
        var progress = new List<(int Current, int Total)>();

        await controller.SendFileInChunksAsync(localFile, remoteFolder, (current, total) => progress.Add((current, total)));
        // The host handles one packet at a time, so this answer comes after the last chunk.
        await controller.RequestFileListAsync(remoteFolder);
        await lists.NextAsync();

        Assert.Equal(content, File.ReadAllBytes(Path.Combine(remoteFolder, "envio.bin")));
        Assert.True(progress[^1].Total > 1);
        // The last progress call reports that every chunk is done.
        Assert.Equal(progress[^1].Total, progress[^1].Current);
    }

    [Fact]
    public async Task Download_ArrivesByteForByte_WithProgress_OrReportsAnError()
    {
        await using var relay = await TestRelay.StartAsync();
        var (controller, lists) = await StartSessionAsync(relay, allowFiles: true);
        string remoteFile = Path.Combine(relay.NewFolder(), "baixar.bin");
        byte[] content = RandomBytes(600 * 1024);
        File.WriteAllBytes(remoteFile, content);
        string localFolder = relay.NewFolder();
        var progress = new List<(int Current, int Total)>();
        controller.OnFileTransferProgress += (name, current, total) => progress.Add((current, total));
        var received = new Inbox<string>();
        controller.OnFileReceived += received.Add;

        await controller.RequestFileDownloadAsync(remoteFile, localFolder);

        Assert.Equal("baixar.bin", await received.NextAsync());
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(localFolder, "baixar.bin")));
        Assert.True(progress[^1].Total > 1);
        Assert.Equal(progress[^1].Total, progress[^1].Current);

        await controller.RequestFileDownloadAsync(remoteFile + ".nao-existe", localFolder);
        // A failed download is reported through the file-list event, with ErrorMessage set.
        Assert.NotNull((await lists.NextAsync()).ErrorMessage);
    }

    [Fact]
    public async Task WithoutFileAccess_ListingIsRefused_AndUploadsWriteNothing()
    {
        await using var relay = await TestRelay.StartAsync();
        var (controller, lists) = await StartSessionAsync(relay, allowFiles: false);
        string localFile = Path.Combine(relay.NewFolder(), "envio.bin");
        File.WriteAllBytes(localFile, RandomBytes(10));
        string remoteFolder = relay.NewFolder();

        // Without file access the send still returns normally on the controller side, but the host
        // writes nothing.
        await controller.SendFileInChunksAsync(localFile, remoteFolder, (current, total) => { });
        // The refused listing is also handled only after every upload chunk, so the file check
        // below comes late enough.
        await controller.RequestFileListAsync(remoteFolder);

        Assert.NotNull((await lists.NextAsync()).ErrorMessage);
        Assert.False(File.Exists(Path.Combine(remoteFolder, "envio.bin")));
    }
}
