/*
 * Runs at most one remote-support session at a time, from the consent dialog to the final report.
 * CheckAsync polls the dispatcher and offers a request through the consent gate. Decide either
 * refuses the request in the background, or creates a Session, submits the consent and then opens
 * a signalling channel whose events are posted back to the owning thread. Every handler checks
 * that its session is still the current one, so callbacks from a finished session do nothing. Tick
 * must be called regularly: it drives the consent expiry, the connect and lost timeouts, and ICE
 * restarts. Finish chains the end report onto the farewell task, which Shutdown waits for, with a
 * timeout, before flushing queued events.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CalsaZa.Dispatcher;
using CalsaZa.Remote.Exchange;
using CalsaZa.Remote.Input;
using CalsaZa.Remote.Signaling;

namespace CalsaZa.Remote.Session;

/// <summary>
/// Remote-assistance workflow: consent, WebRTC screen, screen input, clipboard and
/// the session log.
/// </summary>
public sealed partial class RemoteAssistant
{
    private const int ConsentAttempts = 4;

    /// <summary>How long the engineer has to connect after the consent.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromMinutes(2);

    /// <summary>How long a started session may stay lost before it is ended.</summary>
    public static readonly TimeSpan LostTimeout = TimeSpan.FromSeconds(60);

    /// <summary>How long a connection stays lost before ICE is restarted.</summary>
    public static readonly TimeSpan IceRestartAfter = TimeSpan.FromSeconds(10);

    /// <summary>The least time between two ICE restarts.</summary>
    public static readonly TimeSpan IceRestartInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Bounds how long SayGoodbyeAsync waits for the bye before it records the end and closes the
    /// channel.
    /// </summary>
    private static readonly TimeSpan ByeTimeout = TimeSpan.FromSeconds(2);

    private readonly IRemoteAssistantApi _api;
    private readonly IRemoteAssistantView _view;
    private readonly IInputSink _input;
    private readonly Action<Action> _post;
    private readonly TimeProvider _time;
    /// <summary>
    /// Defaults to two seconds, and is also the retry delay of the event queue.
    /// </summary>
    private readonly TimeSpan _retryDelay;
    private readonly Action<string> _log;
    private readonly Func<Action<ClipboardCopy>, IClipboardLink>? _openClipboard;
    /// <summary>
    /// Holds the consent dialog's state, the request currently shown and the session ids already
    /// marked as seen.
    /// </summary>
    private readonly ConsentGate _gate;
    /// <summary>
    /// Queues session events for the dispatcher and retries them; Shutdown flushes it.
    /// </summary>
    private readonly SessionEventQueue _events;

    /// <summary>
    /// The one live session, or null. Handlers compare it by reference, so late callbacks from an
    /// earlier session are dropped.
    /// </summary>
    private Session? _session;
    /// <summary>
    /// Set for a whole pass, so a call made while a pass awaits the dispatcher returns at once.
    /// </summary>
    private bool _checking;

    /// <summary>Reporting the end from a winding-down session; awaited only at <see cref="Shutdown"/>, so finishing never waits for the network.</summary>
    private Task _farewell = Task.CompletedTask;

    /// <param name="api">The device endpoints the sequence uses.</param>
    /// <param name="view">What the sequence draws.</param>
    /// <param name="input">The OS input, for applying the engineer's <see cref="InputEvent"/>s and releasing buttons and modifiers.</param>
    /// <param name="post">Posts work to the thread that owns <paramref name="view"/> and
    /// <paramref name="input"/>; completions and timer ticks may arrive on others.</param>
    /// <param name="log">A line for the log panel and the local diagnostics.</param>
    /// <param name="openClipboard">Opens this session's clipboard link, handing finished copies to the posting action, or is <c>null</c> when there is no clipboard to share. Opened once per session.</param>
    public RemoteAssistant(
        IRemoteAssistantApi api,
        IRemoteAssistantView view,
        IInputSink input,
        Action<Action> post,
        TimeProvider? time = null,
        TimeSpan? retryDelay = null,
        Action<string>? log = null,
        Func<Action<ClipboardCopy>, IClipboardLink>? openClipboard = null)
    {
        _api = api;
        _view = view;
        _input = input;
        _post = post;
        _time = time ?? TimeProvider.System;
        _retryDelay = retryDelay ?? TimeSpan.FromSeconds(2);
        _log = log ?? (_ => { });
        _openClipboard = openClipboard;
        _gate = new ConsentGate(_time);
        _events = new SessionEventQueue(api, _time, _retryDelay);
    }

    /// <summary>The consent dialog's state.</summary>
    public ConsentState State => _gate.State;

    /// <summary>
    /// One pass of asking the dispatcher for a pending request: offers a new one,
    /// or closes the shown one when it was withdrawn. Does nothing while a session
    /// is active or another pass is still running.
    /// </summary>
    public async Task CheckAsync(CancellationToken ct = default)
    {
        if (_checking || _gate.State == ConsentState.Active) return;
        _checking = true;
        try
        {
            // Snapshot of the shown request, taken before the await, so it can be compared
            // afterwards to see whether the gate moved on.
            var asked = _gate.Current;
            var pending = await _api.GetPendingAsync(ct);

            // A request that stopped being asked for while the dispatcher was
            // asking is no longer being asked now: takes the same exit as one
            // withdrawn later, tearing down and asking for nothing. The state
            // is checked before the identity this time, so that a verdict
            // which in the meantime ended the request and showed the next one
            // does not  take this request's exit over withdrawn: the one which
            // gets shown now is still being asked for, and may decide.
            if (_gate.State == ConsentState.Pending)
            {
                if (asked == _gate.Current && pending?.SessionId != asked.SessionId)
                {
                    _log("просьба отозвана или просрочена");
                    _gate.End();
                    _view.CloseConsent();
                }
                // While a request is shown, nothing new is offered, even when the dispatcher has
                // another one.
                return;
            }

            // Ids marked seen, as RefuseUnseen does, are skipped on later passes instead of being
            // refused again.
            if (_gate.State == ConsentState.Idle && pending is not null
                && !_gate.WasSeen(pending.SessionId))
            {
                await OfferAsync(pending, ct);
            }
        }
        finally
        {
            _checking = false;
        }
    }

    private async Task OfferAsync(RemoteSessionRequest pending, CancellationToken ct)
    {
        // The request must be well formed and name one of this device's own conversations.
        if (!ConsentRequest.TryCreate(pending, out var request)
            || !await _api.IsOwnConversationAsync(request.ConversationId, request.ConversationNumber, ct))
        {
            _log("просьба отброшена: неверный формат или чужое обращение");
            RefuseUnseen(pending.SessionId);
            return;
        }

        // A request that cannot be shown now is refused, rather than left pending to be retried.
        if (!_view.CanShowConsent)
        {
            _log("компьютер заблокирован, просьба не показана");
            RefuseUnseen(pending.SessionId);
            return;
        }

        // The gate decides whether the request is displayed; only the Shown outcome opens the
        // dialog, and any other outcome is only logged.
        var offer = _gate.Offer(request);
        _log($"просьба по обращению {request.ConversationNumber}: {offer}");
        if (offer == OfferOutcome.Shown) _view.ShowConsent(request);
    }

    /// <summary>Answers a request nobody is being shown now, so it stops coming
    /// round to be asked about and to block the dispatcher's other requests.</summary>
    private void RefuseUnseen(Guid sessionId)
    {
        // Marked before the refusal is sent, so the next pass skips this id even while the refusal
        // is still in flight.
        _gate.MarkSeen(sessionId);
        Deny(sessionId, ConsentDenialReason.NotDisplayed);
    }

    /// <summary>The user's answer to the open request; ignored for any other.</summary>
    public void Decide(Guid sessionId, bool allow)
    {
        // Null when sessionId is not the open request or the request has lapsed.
        var request = _gate.Decide(sessionId, allow);
        if (request is null)
        {
            // The request lapsed while showing its verdict: the answer
            // belongs to a request which no longer exists, like one withdrawn.
            _log("ответ не принят: просьба уже не действует");
            return;
        }
        _view.CloseConsent();
        if (!allow)
        {
            _log("клиент отказал");
            Deny(sessionId, ConsentDenialReason.Declined);
            return;
        }
        _log("клиент разрешил подключение по обращению " + request.ConversationNumber);

        // The timestamp taken here is AllowedAt, from which Tick measures ConnectTimeout.
        var session = new Session(request.SessionId, _view.OpenSession(request), _time.GetTimestamp());
        // Made current before Attach and before the consent goes out, so every handler wired below
        // already sees this session as current.
        _session = session;
        Attach(session);

        // Consent first, ahead of the signalling join, which waits for it.
        session.Consent = SubmitAsync(session.Id, true, null);
        // Not awaited; AllowAsync catches its own failures and ends the session on them.
        AllowAsync(session);
    }

    /// <summary>Submits a refusal in the background, chained onto the farewell work.</summary>
    private void Deny(Guid sessionId, ConsentDenialReason reason) =>
        _farewell = Task.WhenAll([_farewell, DenyAsync(sessionId, reason)]);

    private async Task DenyAsync(Guid sessionId, ConsentDenialReason reason)
    {
        try
        {
            await SubmitAsync(sessionId, false, reason).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // The engineer's own request stays pending and lapses on its own:
            // nothing more arrives here either way.
            _log("отказ не передан: " + e.GetType().Name);
        }
    }

    /// <summary>Sends the answer, up to <see cref="ConsentAttempts"/> times, <see cref="_retryDelay"/>
    /// apart; a refusal by the dispatcher (an error below 500 other than too-many-requests) is not
    /// retried, and the last failure is thrown.</summary>
    private async Task SubmitAsync(Guid sessionId, bool granted, ConsentDenialReason? reason)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await _api.SubmitConsentAsync(sessionId, granted, reason, CancellationToken.None).ConfigureAwait(false);
                return;
            }
            catch (Exception e) when (attempt < ConsentAttempts
                && e is not DispatcherException { StatusCode: < 500, IsTooManyRequests: false })
            {
                await Task.Delay(_retryDelay, _time).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Opens the signalling channel only after the dispatcher has accepted the consent. A
    /// DispatcherException means the dispatcher answered with an error; any other exception is
    /// reported to the user as lost contact.
    /// </summary>
    private async Task AllowAsync(Session session)
    {
        try { await session.Consent; }
        catch (Exception e)
        {
            _log("согласие не передано: " + e.GetType().Name);
            Finish(session, RemoteEndReason.Failed,
                e is DispatcherException
                    ? "Просьба инженера уже не действует."
                    : "Нет связи со службой поддержки, подключение не состоялось.");

            return;
        }
        // The session may have been finished while the consent was in flight, for example by Tick
        // or End; in that case no channel is opened.
        if (!IsCurrent(session)) return;

        var channel = new RemoteSignalChannel(session.Id, RemoteRole.Client,
            ct => _api.JoinAsync(session.Id, ct));
        // Channel events arrive off the owning thread, so each is posted there, and the handlers
        // check the session again.
        channel.Joined += join => _post(() => OnJoined(session, join));
        channel.Received += signal => _post(() => OnSignal(session, signal));
        channel.Closed += closed => _post(() => OnChannelClosed(session, closed));
        session.Channel = channel;
        channel.Start();
    }

    private bool IsCurrent(Session session) => ReferenceEquals(_session, session);

    /// <summary>
    /// Wires the session's screen events: outgoing signals, state changes, the
    /// engineer's input, the clipboard and failures.
    /// </summary>
    private void Attach(Session session)
    {
        session.Screen.SignalReady += (type, body) =>
        {
            // Only offers and candidates go to the engineer. Channel stays null until AllowAsync
            // opens it, so signals raised before then are not sent.
            var pushable = IsCurrent(session) && type is "offer" or "candidate";
            if (pushable) session.Channel?.Send(type, body);
        };
        session.Screen.ScreenChanged += state => OnScreenState(session, state);
        session.Screen.InputReceived += raw => OnInput(session, raw);
        // Records the screen's latest sharing flag, which OnCopied reads before it sends a copy.
        session.Screen.ClipboardShared += shared => session.ClipboardShared = shared;
        session.Screen.ClipboardReceived += text => OnClipboardReceived(session, text);
        session.Screen.Failed += reason =>
        {
            _log("показ экрана прерван: " + reason);
            Finish(session, RemoteEndReason.ScreenPublishingFailed,
                "Показать экран не удалось, подключение завершено.");
        };
    }

    private void OnJoined(Session session, RemoteJoin join)
    {
        // Starts the screen once per session, even if Joined fires again; later ICE servers reach
        // the screen through RestartIce.
        if (!IsCurrent(session) || session.ScreenStarted) return;
        session.ScreenStarted = true;
        session.Screen.Start(join.IceServers);
    }

    private void OnSignal(Session session, RemoteSignal signal)
    {
        if (!IsCurrent(session)) return;

        if (signal.Type == "bye")
        {
            // Ends with EngineerStopped, so SayGoodbyeAsync sends no bye back to the engineer.
            Finish(session, RemoteEndReason.EngineerStopped, "Инженер завершил подключение.");
            return;
        }

        if (signal.Type == "answer")
        {
            if (!IsSameEngineer(session, signal.Body))
            {
                _log("ответ без отпечатка DTLS или с другим отпечатком");
                Finish(session, RemoteEndReason.Failed,
                    "Подключение завершено: сменилась вторая сторона.");
                return;
            }
        }
        else if (signal.Type != "candidate")
        {
            // Signal types other than answer and candidate are ignored.
            return;
        }

        session.Screen.Signal(signal.Type, signal.Body);
    }

    /// <summary>Whether the answer's DTLS certificate is the one whose offer was taken:
    /// the first one seen while this session ran is the right one, and a different one after
    /// that is somebody else answering for the same session.</summary>
    private static bool IsSameEngineer(Session session, System.Text.Json.JsonElement body)
    {
        // An answer without a string sdp fails the check and so ends the session.
        if (!body.TryGetProperty("sdp", out var sdp) || sdp.ValueKind != System.Text.Json.JsonValueKind.String)
            return false;

        // Every fingerprint in the answer, distinct and sorted, so the order of the
        // lines does not change the result.
        var fingerprint = string.Join('\n', Fingerprint().Matches(sdp.GetString()!)
            .Select(match => match.Groups[1].Value.Trim().ToUpperInvariant())
            .Distinct()
            .Order(StringComparer.Ordinal));
        // The first answer fixes the reference value. An answer with no fingerprint lines gives an
        // empty string, which fails the length check below on its own.
        session.Fingerprint ??= fingerprint;

        return fingerprint.Length > 0 && session.Fingerprint == fingerprint;
    }

    /// <summary>
    /// Multiline makes ^ and $ match per line. With SDP's CRLF endings the capture keeps a trailing
    /// carriage return, which Trim removes, so "a=fingerprint:sha-256 AB:CD" yields "SHA-256
    /// AB:CD".
    /// </summary>
    [GeneratedRegex("^a=fingerprint:(.+)$", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex Fingerprint();

    /// <summary>
    /// Any close of the signalling channel ends the session as Failed, so no bye is tried on it.
    /// </summary>
    private void OnChannelClosed(Session session, SignalCloseReason reason)
    {
        if (!IsCurrent(session)) return;
        _log($"канал сигнализации закрыт: {reason}");
        Finish(session, RemoteEndReason.Failed, "Подключение завершено.");
    }

    private void OnScreenState(Session session, RemoteScreenState state)
    {
        if (!IsCurrent(session)) return;
        // Read before the state is replaced, to detect a connection change below.
        var before = session.State.Connection;

        // On a display change, held buttons and keys are released first. Input stays off unless
        // the sink can select the new display.
        if (state.Display != session.State.Display)
        {
            _input.ReleaseAll();
            session.DisplayKnown = state.Display is not null && _input.SelectDisplay(state.Display);
            if (state.Display is not null)
                _log(session.DisplayKnown
                    ? "показан дисплей " + state.Display
                    : "показанный дисплей отключён, ввод инженера не исполняется");
        }
        session.State = state;

        // Whatever is held is released as soon as input stops being allowed.
        if (!session.InputAllowed) _input.ReleaseAll();

        // Everything below runs only when the connection value itself changed.
        if (state.Connection == before) return;

        _log($"соединение: {state.Connection}");
        // The first Connected reports Started and opens the clipboard link, once per session;
        // later ones report ConnectionRestored. Both clear the lost and restart clocks.
        if (state.Connection == RemoteConnection.Connected)
        {
            _events.Add(session.Id, session.Started
                ? RemoteSessionEvent.ConnectionRestored
                : RemoteSessionEvent.Started);

            if (!session.Started)
            {
                session.Clipboard = _openClipboard?.Invoke(
                    copy => _post(() => OnCopied(session, copy)));
            }

            session.Started = true;
            session.LostAt = null;
            session.RestartedAt = null;
        }
        else if (session.LostAt is null && (session.Started || state.Connection == RemoteConnection.Lost))
        {
            session.LostAt = _time.GetTimestamp();
            if (session.Started) _events.Add(session.Id, RemoteSessionEvent.ConnectionLost);
        }
        // The view keeps showing Lost while the lost clock runs, even if the screen reports
        // Connecting during recovery.
        _view.UpdateSession(session.LostAt is null ? state.Connection : RemoteConnection.Lost);
    }

    private void OnInput(Session session, System.Text.Json.JsonElement raw)
    {
        // Input is applied only to the current session, with a known display, connected and
        // channel open, and only if it parses.
        if (!IsCurrent(session) || !session.InputAllowed
            || !InputEventParser.TryParse(raw, out var inputEvent)) return;
        _input.Apply(inputEvent);
    }

    private void OnClipboardReceived(Session session, string text)
    {
        // Engineer text is written only while connected and once the clipboard link was opened, at
        // the first connection.
        if (!IsCurrent(session) || session.State.Connection != RemoteConnection.Connected
            || session.Clipboard is not { } clipboard) return;

        // Empty or oversized text is not written.
        if (text.Length == 0 || text.Length > ClipboardCopy.MaxText) return;

        _log($"буфер обмена: от инженера, знаков {text.Length}");
        clipboard.Write(text);
    }

    private void OnCopied(Session session, ClipboardCopy copy)
    {
        // Copies are sent only while sharing is on; IsNothing copies are skipped.
        if (!IsCurrent(session) || !session.ClipboardShared || copy.IsNothing) return;

        // Text too big to send is announced empty rather than dropped,
        // so the engineer's own copy of an older text is cleared on time.
        _log(copy.Text is { } text
            ? $"буфер обмена: инженеру, знаков {text.Length}"
            : "буфер обмена: текст слишком длинный, не передан");
        session.Screen.SendClipboard(copy);
    }

    /// <summary>One step of the clock: retries releasing stuck input, times out the consent
    /// and the session, and restarts ICE while the connection is lost.</summary>
    public void Tick()
    {
        // Runs on every tick, whether or not a session or consent exists.
        _input.RetryReleases();

        if (_gate.IsExpired)
        {
            _log("клиент не ответил");
            CancelConsent(ConsentDenialReason.Timeout);
            return;
        }

        var session = _session;
        if (session is null) return;

        // Before the first connection, only this two-minute limit from the consent applies; the
        // lost timeout below needs a started session.
        if (!session.Started && _time.GetElapsedTime(session.AllowedAt) >= ConnectTimeout)
        {
            Finish(session, RemoteEndReason.ConnectionTimeout, "Инженер не подключился.");
            return;
        }

        if (session.LostAt is not { } lostAt) return;
        var lost = _time.GetElapsedTime(lostAt);
        if (session.Started && lost >= LostTimeout)
        {
            Finish(session, RemoteEndReason.ConnectionTimeout,
                "Связь с инженером потеряна, подключение завершено.");
            return;
        }

        // Lost at 0 s and ticked every second: ICE restarts at 10 s, then at 25, 40 and 55 s, at
        // most one in flight, and a started session ends at 60 s.
        if (lost >= IceRestartAfter && !session.Restarting
            && (session.RestartedAt is not { } restartedAt
                || _time.GetElapsedTime(restartedAt) >= IceRestartInterval))
        {
            // Not awaited; RestartIceAsync catches its own failures.
            _ = RestartIceAsync(session);
        }
    }

    /// <summary>Joins again for fresh ICE servers and restarts ICE, at most once per
    /// <see cref="IceRestartInterval"/>.</summary>
    private async Task RestartIceAsync(Session session)
    {
        // Both are set before the first await, so ticks during the join neither start another
        // restart nor ignore the interval.
        session.Restarting = true;
        session.RestartedAt = _time.GetTimestamp();
        try
        {
            // Finishing the session cancels Ended, which aborts this join; the cancellation is
            // caught by the general handler below.
            var join = await _api.JoinAsync(session.Id, session.Ended.Token);
            // After the await, the restart is applied only if the session is still current, still
            // lost, and the join is for the same session.
            if (IsCurrent(session)
                && session.LostAt is not null
                && join.SessionId == session.Id)
            {
                _log("перезапуск ICE");
                session.Screen.RestartIce(join.IceServers);
            }
        }
        catch (DispatcherException e) when (e.StatusCode is 401 or 403 or 404 or 409)
        {
            // The dispatcher no longer has this session: there is nothing to reconnect to.
            if (IsCurrent(session))
                Finish(session, RemoteEndReason.Failed, "Подключение завершено.");
        }
        catch (Exception e)
        {
            // The restart can be retried after another whole interval.
            _log("перезапуск ICE отложен: " + e.GetType().Name);
        }
        finally { session.Restarting = false; }
    }

    /// <summary>Ends the session, or withdraws the consent request being shown.</summary>
    public void End(RemoteEndReason reason)
    {
        // A shown request is withdrawn as NotDisplayed, and reason is not used in that case.
        if (_gate.State == ConsentState.Pending)
        {
            CancelConsent(ConsentDenialReason.NotDisplayed);
            return;
        }
        if (_session is { } session) Finish(session, reason, "Подключение завершено.");
    }

    private void CancelConsent(ConsentDenialReason reason)
    {
        var sessionId = _gate.Current.SessionId;
        _gate.End();
        _view.CloseConsent();
        Deny(sessionId, reason);
    }

    private void Finish(Session session, RemoteEndReason reason, string message)
    {
        // Makes repeated calls harmless: only the first Finish for the current session does
        // anything.
        if (!IsCurrent(session)) return;
        _log($"сеанс завершён: {reason}");
        // Cleared first, so handlers triggered by the teardown below see the session as no longer
        // current.
        _session = null;
        _gate.End();
        // Cancels an in-flight ICE restart join.
        session.Ended.Cancel();
        session.Clipboard?.Dispose();
        _input.ReleaseAll();
        _view.CloseSession(message);

        // The dispatcher is told about the end in the background: with a channel the
        // far side is said bye first, without one the consent is awaited first.
        var endedAt = _time.GetUtcNow();
        // Task.Run keeps the synchronous start of the goodbye or consent wait off the owning
        // thread.
        _farewell = Task.WhenAll(_farewell, Task.Run(() =>
        {
            // Channel is still null when the consent has not yet gone through or failed, so no
            // channel exists to say bye on.
            return session.Channel is { } channel
                ? SayGoodbyeAsync(session.Id, channel, reason, endedAt)
                : CloseUnopenedAsync(session.Id, session.Consent, reason, endedAt);
        }));
    }

    /// <summary>Records the end once the consent has been submitted; no bye, when there is still
    /// no link to send it on.</summary>
    private async Task CloseUnopenedAsync(Guid sessionId, Task consent, RemoteEndReason reason, DateTimeOffset endedAt)
    {
        // A dispatcher error below 500, other than too-many-requests, means the consent was
        // refused. A server error, a throttle or a network failure may still have let the consent
        // through, so the end is reported anyway.
        try { await consent.ConfigureAwait(false); }
        catch (DispatcherException e) when (e.StatusCode < 500 && !e.IsTooManyRequests)
        {
            // The dispatcher refused the consent: there is no session to report the end of.
            return;
        }
        catch (Exception) { }

        _events.Add(sessionId, RemoteSessionEvent.Ended, reason, endedAt);
    }

    /// <summary>
    /// Says bye to the far side unless it ended the session itself or the session failed,
    /// records the end and closes the channel.
    /// </summary>
    private async Task SayGoodbyeAsync(Guid sessionId, RemoteSignalChannel channel, RemoteEndReason reason, DateTimeOffset endedAt)
    {
        // No bye when the engineer ended the session (EngineerStopped) or when it failed.
        if (reason is not (RemoteEndReason.EngineerStopped or RemoteEndReason.Failed))
            await channel.SendByeAsync(reason, ByeTimeout).ConfigureAwait(false);

        _events.Add(sessionId, RemoteSessionEvent.Ended, reason, endedAt);

        await channel.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Ends whatever is open and waits, up to <paramref name="timeout"/>, for the
    /// farewell work and the queued events to go out.
    /// </summary>
    public void Shutdown(RemoteEndReason reason, TimeSpan timeout)
    {
        // End runs first, so the latest Finish has already chained its work onto the farewell task
        // before it is read below.
        End(reason);

        var farewell = _farewell;
        // Queued events are flushed after the farewell work, so the Ended events it adds go out
        // too. Faults surface as AggregateException and are dropped; on timeout Wait simply
        // returns.
        try { Task.Run(async () => { await farewell.ConfigureAwait(false); await _events.FlushAsync().ConfigureAwait(false); }).Wait(timeout); }
        catch (AggregateException) { }
    }

    /// <summary>Everything there is about one session which still takes time after it has ended.</summary>
    private sealed class Session(Guid id, IRemoteScreen screen, long allowedAt)
    {
        public Guid Id { get; } = id;
        public IRemoteScreen Screen { get; } = screen;
        public long AllowedAt { get; } = allowedAt;
        /// <summary>
        /// Cancelled by Finish.
        /// </summary>
        public CancellationTokenSource Ended { get; } = new();

        // null until the consent has gone out and the signalling channel was opened.
        public RemoteSignalChannel? Channel { get; set; }
        /// <summary>
        /// A session starts out connecting, with no display and its channel closed.
        /// </summary>
        public RemoteScreenState State { get; set; } = new(RemoteConnection.Connecting, null, false);

        /// <summary>Whether the input sink knows the display being shown, so the
        /// engineer's input can be applied to it.</summary>
        public bool DisplayKnown { get; set; }

        public IClipboardLink? Clipboard { get; set; }
        public bool ClipboardShared { get; set; }

        /// <summary>The far end's DTLS fingerprints as its first answer named them;
        /// later answers are checked against them.</summary>
        public string? Fingerprint { get; set; }

        /// <summary>
        /// A completed task until Decide assigns the consent submission to it.
        /// </summary>
        public Task Consent { get; set; } = Task.CompletedTask;
        public bool ScreenStarted { get; set; }
        /// <summary>
        /// Set at the first Connected state and never cleared.
        /// </summary>
        public bool Started { get; set; }
        /// <summary>
        /// Timestamp of the start of the current outage; null while connected.
        /// </summary>
        public long? LostAt { get; set; }
        public long? RestartedAt { get; set; }
        public bool Restarting { get; set; }

        /// <summary>
        /// Requires a known display, a Connected state and an open channel; OnScreenState releases
        /// all input whenever this is false.
        /// </summary>
        public bool InputAllowed =>
            DisplayKnown
            && State is { Connection: RemoteConnection.Connected, ChannelOpen: true };
    }
}
