using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace FenraRio.App.Services;

public class UpdateInfo
{
    public string LatestVersion { get; set; } = string.Empty;
    public string ReleaseNotes { get; set; } = string.Empty;
    /// <summary>
    /// Always absolute once CheckForUpdateAsync has filled it.
    /// </summary>
    public string DownloadUrl { get; set; } = string.Empty;
    public bool UpdateAvailable { get; set; }
}

/// <summary>
/// Asks the server at {serverUrl}/api/update for the latest version and installs it.
/// </summary>
public class UpdateService
{
    private static readonly HttpClient _http = new();

    /// <summary>
    /// The app assembly's version, e.g. "1.0.0".
    /// </summary>
    public static string CurrentVersion => typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public async Task<UpdateInfo?> CheckForUpdateAsync(string serverUrl)
    {
        var baseUri = new Uri(serverUrl.TrimEnd('/') + "/");
        var info = await _http.GetFromJsonAsync<UpdateInfo>(new Uri(baseUri, "api/update"));
        if (info == null) return null;

        info.DownloadUrl = new Uri(baseUri, info.DownloadUrl).ToString();
        info.UpdateAvailable = Version.TryParse(info.LatestVersion, out var latest) && latest > Version.Parse(CurrentVersion);
        return info;
    }

    /// <summary>
    /// Reports whole percents while downloading; true once the downloaded installer has been started
    /// and this copy is shutting down, false on any failure.
    /// </summary>
    public async Task<bool> DownloadAndApplyUpdateAsync(string downloadUrl, Action<int> progress)
    {
        try
        {
            // Same file name as this exe, since the installer copies itself under its own name.
            string tempFile = Path.Combine(Path.GetTempPath(), "FenraRio_update", Path.GetFileName(Environment.ProcessPath ?? "FenraRio.App.exe"));
            Directory.CreateDirectory(Path.GetDirectoryName(tempFile)!);
            using (var response = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength;
                await using var input = await response.Content.ReadAsStreamAsync();
                await using var output = File.Create(tempFile);

                var buffer = new byte[81920];
                long received = 0;
                int lastPercent = -1;
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    int percent = total > 0 ? (int)(received * 100 / total.Value) : 0;
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        progress(percent);
                    }
                }
                if (total > 0 && received != total)
                    throw new IOException($"Download incompleto: {received} de {total} bytes.");
                // Without a known length nothing was reported until the end.
                if (lastPercent != 100) progress(100);
            }

            LoggerService.LogInfo("Update", $"Atualização baixada em {tempFile}; iniciando a instalação.");
            StartInstallerAndExit(tempFile);
            return true;
        }
        catch (Exception ex)
        {
            LoggerService.LogError("Update", $"Falha ao baixar ou aplicar a atualização de {downloadUrl}", ex);
            return false;
        }
    }

    /// <summary>
    /// Windows only: runs the new copy elevated with --install, which waits for this one to exit.
    /// </summary>
    private static void StartInstallerAndExit(string installerPath)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installerPath, "--install")
        {
            UseShellExecute = true,
            Verb = "runas"
        });
        ((MainWindow)System.Windows.Application.Current.MainWindow).ExitApplication();
    }
}
