using System.Threading.Channels;
using FenraRio.App.Services;
using FenraRio.Server;
using Microsoft.AspNetCore.Builder;

namespace FenraRio.Tests;

/// <summary>
/// The relay-server stand-in started in-process on a free loopback port, and clients of it that
/// each keep their files in a folder of their own.
/// </summary>
internal sealed class TestRelay : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly List<string> _folders = new();

    public string Url { get; }

    private TestRelay(WebApplication app)
    {
        _app = app;
        Url = app.Urls.First();
    }

    public static async Task<TestRelay> StartAsync(params string[] settings)
    {
        var app = RelayServer.Build(new[] { "--urls", "http://127.0.0.1:0" }.Concat(settings).ToArray());
        await app.StartAsync();
        return new TestRelay(app);
    }

    public string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "fenrario-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        _folders.Add(folder);
        return folder;
    }

    /// <summary>
    /// A client connected and registered, with its own identity folder unless one is given.
    /// </summary>
    public async Task<RemoteClientService> ConnectAsync(string? identityFolder = null)
    {
        var client = new RemoteClientService(new IdentityService(identityFolder ?? NewFolder())) { ServerUrl = Url };
        var registered = new Inbox<string>();
        client.OnRegistered += registered.Add;
        await client.ConnectToServerAsync();
        await registered.NextAsync();
        return client;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        foreach (var folder in _folders)
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}

/// <summary>
/// Collects what an event raises, in order, for the test to wait on.
/// </summary>
internal sealed class Inbox<T>
{
    private readonly Channel<T> _items = Channel.CreateUnbounded<T>();

    public void Add(T item) => _items.Writer.TryWrite(item);

    public Task<T> NextAsync() => _items.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(15));

    public bool IsEmpty => !_items.Reader.TryPeek(out _);
}
