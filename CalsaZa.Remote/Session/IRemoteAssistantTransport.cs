/*
 * Declares the ports through which the session core reaches the server, the client's page and the
 * live screen, so each can be stubbed in-process and the consent logic driven without either. A
 * pending request comes from the API, its ownership can be checked, and a prompt goes up through
 * the view only when the view allows one. The person's answer goes back through
 * SubmitConsentAsync, and a granted session is joined and opened as an IRemoteScreen. The screen
 * raises events for outgoing signals, state changes, raw input, clipboard results and failures,
 * while the core pushes incoming signals, ICE servers and clipboard copies in through its methods.
 * Signal bodies and input stay raw JSON at these ports, so none of these interfaces interprets
 * them.
 */
using CalsaZa.Dispatcher;

namespace CalsaZa.Remote.Session;

// --- API port ------------------------------------------------------------------

/// <summary>
/// The remote-assistance endpoints, as the core sees them. Stubbing this in-process is what
/// lets the consent logic be driven without a server.
/// </summary>
public interface IRemoteAssistantApi
{
    /// <summary>The session request currently waiting for this client, if any.</summary>
    Task<RemoteSessionRequest?> GetPendingAsync(CancellationToken ct);

    /// <summary>Whether the given conversation and number belong to this client.</summary>
    Task<bool> IsOwnConversationAsync(Guid conversationId, string number, CancellationToken ct);

    /// <summary>Sends the person's answer to a request; a denial may carry its reason.</summary>
    Task SubmitConsentAsync(Guid sessionId, bool granted, ConsentDenialReason? reason, CancellationToken ct);

    /// <summary>Joins a granted session.</summary>
    Task<RemoteJoin> JoinAsync(Guid sessionId, CancellationToken ct);

    /// <summary>Reports a session event observed at the given time, with an end reason where
    /// one applies.</summary>
    Task ReportEventAsync(Guid sessionId, RemoteSessionEvent kind, DateTimeOffset observedAt, RemoteEndReason? reason, CancellationToken ct);
}

// --- View ports ----------------------------------------------------------------

/// <summary>
/// The client's page, as the core sees it. The core decides WHICH request is on screen and
/// WHEN to show one; the page decides HOW to show it and is entitled to refuse
/// (<see cref="CanShowConsent"/>). Stubbing this in-process is what lets the consent logic
/// be driven without a UI.
/// </summary>
public interface IRemoteAssistantView
{
    /// <summary>Whether a consent prompt can be put in front of the person right now.</summary>
    bool CanShowConsent { get; }

    /// <summary>Puts the consent prompt up.</summary>
    void ShowConsent(ConsentRequest request);

    /// <summary>Takes the prompt down (acted on, or answered elsewhere).</summary>
    void CloseConsent();

    /// <summary>The session is GRANTED: build the page <i>on demand</i> and return it so the
    /// core can drive the transfer between them.</summary>
    IRemoteScreen OpenSession(ConsentRequest request);

    /// <summary>The connection changed (connecting / connected / lost).</summary>
    void UpdateSession(RemoteConnection connection);

    /// <summary>Ends the card. The message carries the reason.</summary>
    void CloseSession(string message);
}

/// <summary>
/// The values UpdateSession carries: Connecting and Connected track setting the link up, and Lost
/// reports one that dropped.
/// </summary>
public enum RemoteConnection { Connecting, Connected, Lost }

/// <summary>The page's live surface. Stubbing it is what lets the core be driven
/// without a UI, with the signals replayed synchronously.</summary>
public interface IRemoteScreen
{
    /// <summary>A signal arrived for the peer -- relay it verbatim. The body is raw
    /// JSON because the transport never interprets it.</summary>
    event Action<string, System.Text.Json.JsonElement> SignalReady;

    /// <summary>The page reported a new screen state.</summary>
    event Action<RemoteScreenState> ScreenChanged;

    /// <summary>One remote input JSON object. Raw JSON so validation lives in ONE place,
    /// not in whichever page happens to be stubbing.</summary>
    event Action<System.Text.Json.JsonElement> InputReceived;

    /// <summary>A clipboard copy came back.</summary>
    event Action<string> ClipboardReceived;

    /// <summary>Whether the page shared the clipboard.</summary>
    event Action<bool> ClipboardShared;

    /// <summary>The page failed; the message says why.</summary>
    event Action<string> Failed;

    /// <summary>
    /// Starts the page's side of the session with the ICE servers to use; RestartIce takes the same
    /// list for a peer that is already live, so Start comes before any restart.
    /// </summary>
    void Start(System.Collections.Generic.IReadOnlyList<RemoteIceServer> iceServers);

    /// <summary>Restarts ICE for the live peer with the given ice servers.</summary>
    void RestartIce(System.Collections.Generic.IReadOnlyList<RemoteIceServer> iceServers);

    /// <summary>A signal arrived from the peer for this session -- forward it in.</summary>
    void Signal(string type, System.Text.Json.JsonElement body);

    /// <summary>Sends one clipboard copy to the page; the answer comes back through
    /// <see cref="ClipboardReceived"/> or <see cref="Failed"/>.</summary>
    void SendClipboard(Exchange.ClipboardCopy copy);
}
