/*
 * The client library against the support service stand-in, started in process on a free loopback
 * port: activation by a one-time code, self-registration by INN, conversations and messages with
 * an attachment, a realtime push when the engineer writes, and revocation ending in 401.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CalsaZa.Dispatcher;
using CalsaZa.Stubs.SupportService;
using Microsoft.AspNetCore.Builder;

namespace CalsaZa.Tests.Dispatcher;

public sealed class SupportServiceFlowTests : IAsyncLifetime
{
    /// <summary>
    /// This caps every wait for a connection or a push, so a missing event fails the test instead
    /// of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
    private WebApplication _stub = null!;
    private HttpClient _http = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port, and once StartAsync returns, Urls holds the
        // address actually bound. The Warning log level keeps the test output quiet.
        _stub = SupportServiceStub.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _stub.StartAsync();
        _http = new HttpClient { BaseAddress = new Uri(_stub.Urls.Single()) };
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _stub.StopAsync();
        await _stub.DisposeAsync();
    }

    /// <summary>A /stub/ call, made as the support side.</summary>
    private async Task<JsonElement> Support(string path, object? body = null)
    {
        // With no body given, an empty JSON object is posted, and EnsureSuccessStatusCode turns
        // any non-2xx answer into a test failure.
        using var response = await _http.PostAsJsonAsync(path, body ?? new { });
        response.EnsureSuccessStatusCode();
        // A 204 answer, such as the one from revoke, has no content to parse, so default is
        // returned.
        return response.Content.Headers.ContentLength == 0 ? default : await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task A_device_registers_chats_hears_the_engineer_and_is_revoked()
    {
        var anonymous = new DeviceApiClient(_http);
        var code = (await Support("/stub/activation-codes")).GetProperty("code").GetString()!;
        // The code comes from the support side and belongs to the stub's known organization, which
        // is why the organization is Verified. Using the same code again must fail as already
        // activated.
        Assert.Equal(OrgStatus.Verified, (await anonymous.ActivateAsync(code, "PC-1", "Linux", "1.0", null)).Organization.State);
        var reused = await Assert.ThrowsAsync<DispatcherException>(() => anonymous.ActivateAsync(code, "PC-2", "Linux", null, null));
        Assert.True(reused.IsAlreadyActivated);

        // This INN passes the check digits but is not the known organization's, so the device
        // registers under an unverified one.
        var device = await anonymous.RegisterAsync(new SelfRegistration("500100732259", "Иванов Иван", true), "PC-2", "Linux", null, null);
        Assert.Equal(OrgStatus.Unverified, device.Organization.State);
        var token = (await anonymous.ExchangeCredentialAsync(device.DeviceId, device.DeviceCredential)).Token;
        // The device credential is exchanged for an access token, and this second client hands
        // that token to every call through the delegate.
        var api = new DeviceApiClient(_http, _ => ValueTask.FromResult<string?>(token));
        Assert.Equal("Иванов Иван", (await api.GetProfileAsync()).Contact?.Name);

        var direction = (await api.GetDirectionsAsync())[0].Code;
        var chat = await api.CreateConversationAsync(new NewConversation(direction, Impact.Consultation, "Не печатает принтер"));
        var newer = await api.CreateConversationAsync(new NewConversation(direction, Impact.WorkStopped, "Нет сети"));
        // With limit 1, only the most recently created conversation comes back.
        Assert.Equal([newer.Id], (await api.GetConversationsAsync(limit: 1)).Select(c => c.Id));

        var ticket = await api.UploadAttachmentAsync(chat.Id, "log.txt", "text/plain", "журнал"u8.ToArray());
        var clientId = Guid.NewGuid();
        var sent = await api.SendMessageAsync(chat.Id, clientId, "Вот журнал", [ticket.Ticket]);
        // Sending again with the same client message id returns the message already stored, with
        // the same id, instead of adding a second one.
        Assert.Equal(sent.Id, (await api.SendMessageAsync(chat.Id, clientId, "Вот журнал", [ticket.Ticket])).Id);
        Assert.Equal("log.txt", Assert.Single(sent.Attachments).FileName);
        var opening = (await api.GetMessagesAsync(chat.Id))[0];
        // The first message of a conversation is its opening text, so asking for messages after it
        // returns only the one just sent.
        Assert.Equal([sent.Id], (await api.GetMessagesAsync(chat.Id, after: opening.Id)).Select(m => m.Id));

        // RunContinuationsAsynchronously keeps the test's own continuations off the thread that
        // raises RealtimeClient's events.
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var pushed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var realtime = new RealtimeClient(ct => api.GetRealtimeSubscriptionAsync(chat.Id, ct));
        realtime.StateChanged += (_, _) =>
        {
            if (realtime.IsConnected)
                connected.TrySetResult();
        };
        realtime.ChannelChanged += (_, _) => pushed.TrySetResult();
        realtime.Start();
        // The engineer writes only after the connection is up, so the push cannot be sent before
        // the client listens.
        await connected.Task.WaitAsync(Wait);
        await Support($"/stub/conversations/{chat.Id}/messages", new { text = "Смотрю" });
        await pushed.Task.WaitAsync(Wait);
        var reply = Assert.Single(await api.GetMessagesAsync(chat.Id, after: sent.Id));
        Assert.Equal((SenderKind.Engineer, "Смотрю"), (reply.Sender, reply.Text));

        // After revocation, both the saved token and a fresh exchange of the device credential
        // must be refused as unauthorized.
        await Support($"/stub/devices/{device.DeviceId}/revoke");
        var refused = await Assert.ThrowsAsync<DispatcherException>(() => api.GetProfileAsync());
        Assert.True(refused.IsUnauthorized);
        Assert.NotNull(refused.Detail);
        var exchange = await Assert.ThrowsAsync<DispatcherException>(
            () => anonymous.ExchangeCredentialAsync(device.DeviceId, device.DeviceCredential));
        Assert.True(exchange.IsUnauthorized);
    }
}
