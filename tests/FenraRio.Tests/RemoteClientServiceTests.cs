/*
 * Drives real clients against an in-process relay to check the connection protocol end to end:
 * registration codes, the host's answer and permissions, busy and unknown hosts, unattended
 * passwords, and how sessions end. Each test starts its own relay and connects clients that have
 * already registered. It attaches Inbox collectors to client events before sending anything, then
 * awaits those events in the order they should arrive, each wait failing after 15 seconds.
 */
using FenraRio.App.Services;
using FenraRio.Core.Enums;
using FenraRio.Core.Models;
using FenraRio.Core.Security;

namespace FenraRio.Tests;

public class RemoteClientServiceTests
{
    /// <summary>
    /// Call this before sending a request: the inbox only sees events raised after Add is attached,
    /// so an earlier response would be lost and NextAsync would time out.
    /// </summary>
    private static Inbox<ConnectResponsePayload> Responses(RemoteClientService client)
    {
        var inbox = new Inbox<ConnectResponsePayload>();
        client.OnConnectionResponse += inbox.Add;
        return inbox;
    }

    /// <summary>
    /// The host's user answers every authorization dialog the same way.
    /// </summary>
    private static Inbox<ConnectRequestPayload> AnswerRequests(RemoteClientService host, bool accept, bool allowInput = true, bool allowFiles = true)
    {
        var requests = new Inbox<ConnectRequestPayload>();
        host.OnIncomingConnectionRequest += (request, respond) =>
        {
            // The request is recorded before the answer so a test can count how many authorization
            // dialogs the host actually raised.
            requests.Add(request);
            respond(accept, allowInput, allowFiles);
        };
        return requests;
    }

    [Fact]
    public async Task Registration_GivesDistinctCodes_AndARestartKeepsTheSavedCode()
    {
        await using var relay = await TestRelay.StartAsync();
        string folder = relay.NewFolder();
        // first uses a named folder so a later client can load the same saved identity, while
        // other gets a fresh folder and therefore a new code.
        var first = await relay.ConnectAsync(folder);
        var other = await relay.ConnectAsync();

        Assert.Matches("^[0-9]{9}$", first.DeviceId);
        Assert.Matches("^[0-9]{9}$", other.DeviceId);
        Assert.NotEqual(first.DeviceId, other.DeviceId);

        // A server that is down: the old connection is closed first, then the connect fails.
        first.ServerUrl = "http://127.0.0.1:1";
        await Assert.ThrowsAnyAsync<Exception>(first.ConnectToServerAsync);
        Assert.False(first.IsConnectedToServer);

        // The code survives both the failed connect and a brand-new client instance, because the
        // client reads it back from the shared folder.
        var restarted = await relay.ConnectAsync(folder);
        Assert.Equal(first.DeviceId, restarted.DeviceId);
    }

    [Fact]
    public async Task ConnectRequest_GetsTheHostsChoice_WithItsPermissions()
    {
        await using var relay = await TestRelay.StartAsync();
        var host = await relay.ConnectAsync();
        var controller = await relay.ConnectAsync();
        var responses = Responses(controller);
        // The handler reads this when each request arrives, so setting it to true before the
        // second request changes only that answer.
        bool accept = false;
        var requests = new Inbox<ConnectRequestPayload>();
        host.OnIncomingConnectionRequest += (request, respond) =>
        {
            requests.Add(request);
            // Input is allowed and files are refused, so the approval must carry exactly these two
            // flags.
            respond(accept, true, false);
        };

        await controller.RequestConnectionAsync(host.DeviceId);
        Assert.Equal(ConnectDecision.Rejeitado, (await responses.NextAsync()).Decision);
        Assert.Equal(controller.DeviceId, (await requests.NextAsync()).RequesterId);

        accept = true;
        await controller.RequestConnectionAsync(host.DeviceId);
        var approved = await responses.NextAsync();
        Assert.Equal(ConnectDecision.Aprovado, approved.Decision);
        Assert.True(approved.AllowKeyboardMouse);
        Assert.False(approved.AllowFileTransfer);
    }

    [Fact]
    public async Task ConnectRequest_ToACodeThatIsNotOnline_GivesNaoEncontrado()
    {
        await using var relay = await TestRelay.StartAsync();
        var controller = await relay.ConnectAsync();
        var responses = Responses(controller);

        // This is a well-formed nine-digit code that the test expects no connected client to hold,
        // so there is no host to ask.
        await controller.RequestConnectionAsync("000000000");

        Assert.Equal(ConnectDecision.NaoEncontrado, (await responses.NextAsync()).Decision);
    }

    [Fact]
    public async Task SessionPeer_ReconnectsAndSelectsMonitors_WithNoNewAnswer_WhileOthersGetOcupado()
    {
        await using var relay = await TestRelay.StartAsync();
        var host = await relay.ConnectAsync();
        var controller = await relay.ConnectAsync();
        var third = await relay.ConnectAsync();
        var requests = AnswerRequests(host, accept: true);
        var responses = Responses(controller);
        var monitorLists = new Inbox<MonitorListPayload>();
        controller.OnMonitorListReceived += monitorLists.Add;

        await controller.RequestConnectionAsync(host.DeviceId);
        Assert.Equal(ConnectDecision.Aprovado, (await responses.NextAsync()).Decision);
        // Approval is followed by a monitor list with the first monitor selected.
        Assert.Equal(0, (await monitorLists.NextAsync()).SelectedMonitorIndex);

        // "Reconectar agora": the stream restarts with the list, and no second answer comes.
        await controller.RequestConnectionAsync(host.DeviceId);
        await monitorLists.NextAsync();
        // The index goes to the host, which reports it back in the next list's
        // SelectedMonitorIndex.
        await controller.SelectMonitorAsync(-1);
        Assert.Equal(-1, (await monitorLists.NextAsync()).SelectedMonitorIndex);
        Assert.True(responses.IsEmpty);

        var thirdResponses = Responses(third);
        await third.RequestConnectionAsync(host.DeviceId);
        Assert.Equal(ConnectDecision.Ocupado, (await thirdResponses.NextAsync()).Decision);

        // Only the controller's first request reached the host's dialog. The reconnect and the
        // third client's Ocupado were both settled without asking the host.
        await requests.NextAsync();
        Assert.True(requests.IsEmpty);
    }

    [Fact]
    public async Task UnattendedPassword_IsRequired_AndOnlyTheRightOneGrantsBothPermissions()
    {
        await using var relay = await TestRelay.StartAsync();
        string hostFolder = relay.NewFolder();
        var host = await relay.ConnectAsync(hostFolder);
        var requests = AnswerRequests(host, accept: false);
        // Once a hash is set, a request is answered SenhaRequerida, even though the dialog handler
        // would reject it.
        host.UnattendedPasswordHash = CryptoHelper.HashPassword("segredo");
        var controller = await relay.ConnectAsync();
        var responses = Responses(controller);

        await controller.RequestConnectionAsync(host.DeviceId);
        Assert.Equal(ConnectDecision.SenhaRequerida, (await responses.NextAsync()).Decision);

        // A wrong password gets SenhaRequerida again rather than a rejection, so the controller
        // can retry.
        await controller.SendPasswordAsync(host.DeviceId, "errada");
        Assert.Equal(ConnectDecision.SenhaRequerida, (await responses.NextAsync()).Decision);

        await controller.SendPasswordAsync(host.DeviceId, "segredo");
        var approved = await responses.NextAsync();
        Assert.Equal(ConnectDecision.Aprovado, approved.Decision);
        Assert.True(approved.AllowKeyboardMouse);
        Assert.True(approved.AllowFileTransfer);
        Assert.True(requests.IsEmpty);

        // A fresh service on the host's folder, never connected, already has the hash, which shows
        // that assigning the property saved it.
        var afterRestart = new RemoteClientService(new IdentityService(hostFolder));
        Assert.Equal(host.UnattendedPasswordHash, afterRestart.UnattendedPasswordHash);
    }

    [Fact]
    public async Task CloseActiveSession_FreesTheHostForTheNextRequest()
    {
        await using var relay = await TestRelay.StartAsync();
        var host = await relay.ConnectAsync();
        var controller = await relay.ConnectAsync();
        AnswerRequests(host, accept: true);
        var responses = Responses(controller);

        await controller.RequestConnectionAsync(host.DeviceId);
        Assert.Equal(ConnectDecision.Aprovado, (await responses.NextAsync()).Decision);

        // Without this, a repeat request from the same controller only restarts the stream and
        // gets no new answer. After closing, the host answers Aprovado again.
        await controller.CloseActiveSessionAsync();
        await controller.RequestConnectionAsync(host.DeviceId);
        Assert.Equal(ConnectDecision.Aprovado, (await responses.NextAsync()).Decision);
    }

    [Fact]
    public async Task HostConnectionEnding_ClosesTheSessionAtTheRequester()
    {
        await using var relay = await TestRelay.StartAsync();
        var host = await relay.ConnectAsync();
        var controller = await relay.ConnectAsync();
        AnswerRequests(host, accept: true);
        var responses = Responses(controller);
        var closed = new Inbox<string>();
        controller.OnSessionClosed += closed.Add;

        await controller.RequestConnectionAsync(host.DeviceId);
        Assert.Equal(ConnectDecision.Aprovado, (await responses.NextAsync()).Decision);

        string hostId = host.DeviceId;
        // Reconnecting first closes the host's current relay connection. That ends its session,
        // and the controller receives OnSessionClosed carrying the host's code.
        await host.ConnectToServerAsync();

        Assert.Equal(hostId, await closed.NextAsync());
    }
}
