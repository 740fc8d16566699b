using System;
using System.IO;

namespace FenraRio.App.Services;

public class ClientConfig
{
    public string DeviceId { get; set; } = string.Empty;
    public string ServerUrl { get; set; } = "http://localhost:5000";
    public string? UnattendedPasswordHash { get; set; }
}

/// <summary>
/// Keeps this computer's code, server address and unattended password hash in config.json, by
/// default beside the log in ProgramData\FenraRio, so they survive a restart.
/// </summary>
public class IdentityService
{
    private readonly string _configFile;

    public ClientConfig CurrentConfig { get; }

    public IdentityService(string? folder = null)
    {
        folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FenraRio");
        _configFile = Path.Combine(folder, "config.json");
        CurrentConfig = JsonFileStore.Load<ClientConfig>(_configFile, "Identity");
    }

    public void SaveServerUrl(string serverUrl)
    {
        CurrentConfig.ServerUrl = serverUrl;
        Save();
    }

    /// <summary>
    /// A failed write is logged and the values stay in memory for this run.
    /// </summary>
    public void Save() => JsonFileStore.Save(_configFile, CurrentConfig, "Identity");
}
