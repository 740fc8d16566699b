/*
 * Checks update discovery and download against the test relay, which fakes a published release
 * through Update settings passed as command-line arguments.
 */
using FenraRio.App.Services;

namespace FenraRio.Tests;

public class UpdateServiceTests
{
    [Fact]
    public async Task CheckForUpdate_OffersOnlyAHigherVersion_WithAnAbsoluteDownloadUrl()
    {
        await using (var relay = await TestRelay.StartAsync("--Update:LatestVersion=9.1.0", "--Update:ReleaseNotes=Correções"))
        {
            // The test treats 9.1.0 as above the running version, so an update is offered with the
            // configured notes and a download link under the relay's base URL.
            var info = await new UpdateService().CheckForUpdateAsync(relay.Url);
            Assert.NotNull(info);
            Assert.True(info.UpdateAvailable);
            Assert.Equal("9.1.0", info.LatestVersion);
            Assert.Equal("Correções", info.ReleaseNotes);
            Assert.StartsWith(relay.Url + "/", info.DownloadUrl);
        }

        // A release equal to CurrentVersion must not be offered.
        await using (var relay = await TestRelay.StartAsync($"--Update:LatestVersion={UpdateService.CurrentVersion}"))
        {
            var info = await new UpdateService().CheckForUpdateAsync(relay.Url);
            Assert.False(info!.UpdateAvailable);
        }
    }

    [Fact]
    public async Task Download_ReportsProgressUpTo100_AndAFailedDownloadReturnsFalse()
    {
        string file = Path.Combine(Path.GetTempPath(), $"fenrario-update-{Guid.NewGuid():N}.exe");
        // A 300 KiB file of zeros is served as the installer, which gives the download a size to
        // report progress over.
        File.WriteAllBytes(file, new byte[300 * 1024]);
        try
        {
            await using var relay = await TestRelay.StartAsync("--Update:LatestVersion=9.1.0", $"--Update:FilePath={file}");
            var service = new UpdateService();
            var info = await service.CheckForUpdateAsync(relay.Url);
            var progress = new List<int>();

            // The elevated start of the downloaded installer needs Windows, so the result is not
            // checked here.
            await service.DownloadAndApplyUpdateAsync(info!.DownloadUrl, progress.Add);

            Assert.Equal(100, progress[^1]);
            // Sorting must leave the list unchanged, which means progress never goes down.
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.False(await service.DownloadAndApplyUpdateAsync(relay.Url + "/nao-existe", progress.Add));
        }
        finally
        {
            // The relay is disposed at the end of the try block, so it has already stopped serving
            // the file before the file is deleted.
            File.Delete(file);
        }
    }
}
