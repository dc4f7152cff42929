/*
 * RemoteAssistant driven through its own ports against the support service stand-in: a session
 * asked for by the engineer is found by CheckAsync, shown, allowed, joined; the screen's offer
 * reaches the engineer, the engineer's answer reaches the screen, and an answer from another DTLS
 * certificate ends the session as Failed.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CalsaZa.Dispatcher;
using CalsaZa.Remote.Exchange;
using CalsaZa.Remote.Input;
using CalsaZa.Remote.Session;
using CalsaZa.Stubs.SupportService;

namespace CalsaZa.Tests.Remote;

/// <summary>
/// Starts the support service stub on a free loopback port and takes a device through activation,
/// token exchange and a conversation using the stub's control endpoints. RemoteAssistant then runs
/// against a fake view, screen and input sink. Each of their callbacks completes a
/// TaskCompletionSource that the test awaits for at most ten seconds. The assistant's dispatch
/// delegate and the test's own calls take the same lock, so callbacks and test actions never
/// interleave.
/// </summary>
public class RemoteAssistantFlowTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task A_session_is_asked_for_allowed_joined_signalled_and_ended_on_another_answerer()
    {
        // Port 0 lets the stub choose a free port, so the real address is read back from Urls
        // after start.
        await using var stub = SupportServiceStub.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await stub.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(stub.Urls.Single()) };
        // Posts to the stub's control endpoints and fails the test on any non-success status
        // before parsing the reply.
        async Task<JsonElement> Support(string path, object body)
        {
            using var response = await http.PostAsJsonAsync(path, body);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        var code = (await Support("/stub/activation-codes", new { })).GetProperty("code").GetString()!;
        var device = await new DeviceApiClient(http).ActivateAsync(code, "PC-1", "Linux", "1.0", null);
        var token = (await new DeviceApiClient(http).ExchangeCredentialAsync(device.DeviceId, device.DeviceCredential)).Token;
        // Only this client is given the exchanged token, through its delegate; the two calls
        // before it are made without one.
        var api = new DeviceApiClient(http, _ => ValueTask.FromResult<string?>(token));
        var chat = await api.CreateConversationAsync(new NewConversation((await api.GetDirectionsAsync())[0].Code, Impact.Consultation, "Не печатает"));
        var sessionId = (await Support("/stub/remote-sessions", new { conversation_id = chat.Id, engineer_name = "Пётр", reason = "Посмотреть принтер" }))
            .GetProperty("session_id").GetGuid();

        var view = new View();
        var gate = new Lock();
        // Every action the assistant dispatches runs under gate, the same lock the test takes
        // around Decide and Connect.
        var assistant = new RemoteAssistant(new DeviceRemoteAssistantApi(api), view, new Sink(),
            action => { lock (gate) action(); });

        await assistant.CheckAsync();
        var request = await view.Shown.Task.WaitAsync(Wait);
        Assert.Equal((sessionId, "Пётр", chat.Number), (request.SessionId, request.EngineerName, request.ConversationNumber));
        lock (gate) assistant.Decide(sessionId, allow: true);

        await view.Screen.Started.Task.WaitAsync(Wait);
        view.Screen.Raise("offer", """{"type":"offer","sdp":"v=0"}""");
        // The engineer's side of the channel is read by polling the stub's signal list until an
        // offer appears.
        var offer = await Poll(async () => (await http.GetFromJsonAsync<JsonElement[]>($"/stub/remote-sessions/{sessionId}/signals"))!
            .FirstOrDefault(s => s.GetProperty("type").GetString() == "offer"));
        Assert.Equal("v=0", offer.GetProperty("body").GetProperty("sdp").GetString());

        // The first answer carries one DTLS fingerprint. The screen receives it as an answer
        // signal, and raising Connected afterwards is reported to the view.
        await Support($"/stub/remote-sessions/{sessionId}/publish", new { type = "answer", body = new { type = "answer", sdp = "a=fingerprint:sha-256 AB:CD\r\n" } });
        Assert.Equal("answer", await view.Screen.Signalled.Task.WaitAsync(Wait));
        lock (gate) view.Screen.Connect();
        Assert.Equal(RemoteConnection.Connected, view.Connection);

        // A second answer with a different fingerprint closes the session through CloseSession,
        // whose message the test checks.
        await Support($"/stub/remote-sessions/{sessionId}/publish", new { type = "answer", body = new { type = "answer", sdp = "a=fingerprint:sha-256 EF:01\r\n" } });
        Assert.Contains("сменилась вторая сторона", await view.Closed.Task.WaitAsync(Wait));
        assistant.Shutdown(RemoteEndReason.AppExit, TimeSpan.FromSeconds(2));
        await stub.StopAsync();
    }

    /// <summary>
    /// FirstOrDefault over JsonElement yields a default element whose ValueKind is Undefined, so
    /// that kind means not found yet. read is retried every 50 ms until Wait runs out.
    /// </summary>
    private static async Task<JsonElement> Poll(Func<Task<JsonElement>> read)
    {
        for (var deadline = DateTime.UtcNow + Wait; DateTime.UtcNow < deadline; await Task.Delay(50))
        {
            var found = await read();
            if (found.ValueKind != JsonValueKind.Undefined) return found;
        }
        throw new TimeoutException();
    }

    private sealed class View : IRemoteAssistantView
    {
        /// <summary>
        /// Continuations run asynchronously, so the awaiting test does not resume inside the
        /// assistant's callback while that callback holds the lock. TrySetResult keeps a repeated
        /// callback from throwing.
        /// </summary>
        public TaskCompletionSource<ConsentRequest> Shown { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<string> Closed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Screen Screen { get; } = new();
        public RemoteConnection? Connection { get; private set; }
        public bool CanShowConsent => true;
        public void ShowConsent(ConsentRequest request) => Shown.TrySetResult(request);
        public void CloseConsent() { }
        public IRemoteScreen OpenSession(ConsentRequest request) => Screen;
        public void UpdateSession(RemoteConnection connection) => Connection = connection;
        public void CloseSession(string message) => Closed.TrySetResult(message);
    }

    private sealed class Screen : IRemoteScreen
    {
        public TaskCompletionSource Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource<string> Signalled { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public event Action<string, JsonElement>? SignalReady;
        public event Action<RemoteScreenState>? ScreenChanged;
        /// <summary>
        /// The flow never produces input, clipboard or failure events, so subscriptions to them are
        /// accepted and dropped.
        /// </summary>
        public event Action<JsonElement>? InputReceived { add { } remove { } }
        public event Action<string>? ClipboardReceived { add { } remove { } }
        public event Action<bool>? ClipboardShared { add { } remove { } }
        public event Action<string>? Failed { add { } remove { } }
        /// <summary>
        /// Clone detaches the element from the parsed document, so it stays usable after the call.
        /// </summary>
        public void Raise(string type, string body) => SignalReady?.Invoke(type, JsonDocument.Parse(body).RootElement.Clone());
        public void Connect() => ScreenChanged?.Invoke(new RemoteScreenState(RemoteConnection.Connected, "DISPLAY1", true));
        public void Start(IReadOnlyList<RemoteIceServer> iceServers) => Started.TrySetResult();
        public void RestartIce(IReadOnlyList<RemoteIceServer> iceServers) { }
        public void Signal(string type, JsonElement body) => Signalled.TrySetResult(type);
        public void SendClipboard(ClipboardCopy copy) { }
    }

    /// <summary>
    /// Accepts any display, discards input and reports zero releases.
    /// </summary>
    private sealed class Sink : IInputSink
    {
        public bool SelectDisplay(string device) => true;
        public void Apply(InputEvent input) { }
        public int ReleaseAll() => 0;
        public void RetryReleases() { }
    }
}
