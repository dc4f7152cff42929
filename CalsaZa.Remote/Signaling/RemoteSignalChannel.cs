/*
 * Keeps one remote session's signalling alive over a realtime connection: RunAsync reconnects in a
 * loop, and each pass validates fresh tokens, opens the connection, subscribes with history
 * recovery, then runs the send and token-renewal loops beside the listener until one of them ends.
 * Outgoing messages pass through an unbounded queue to a single send loop, which numbers each one
 * once and keeps the unconfirmed one across reconnects. Incoming publications are checked, counted
 * and raised under the _receiving lock, which also guards the recovery offset and epoch. When the
 * loop stops, every pending send is cancelled and Closed fires with the reason.
 */
using System.Text.Json;
using System.Threading.Channels;
using CalsaZa.Dispatcher;

namespace CalsaZa.Remote.Signaling;

/// <summary>
/// Сигнальный канал удалённого сеанса: один Centrifugo-клиент и один канал <c>remote:{uuid}</c>.
/// </summary>
public sealed class RemoteSignalChannel : IAsyncDisposable
{
    /// <summary>Обновление жетонов на этот срок раньше конца.</summary>
    private static readonly TimeSpan RenewAhead = TimeSpan.FromMinutes(1);

    /// <summary>Пауза перед обновлением, если срок жетонов по нашим часам уже прошёл.</summary>
    private static readonly TimeSpan RenewWithWrongClock = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Codes 1001 and 1002 end the channel as SessionClosed. Any other code from 1001 to 1099,
    /// except those handled in the send loop, ends it as Rejected.
    /// </summary>
    private const int SessionClosedCode = 1002;
    private const int NotMemberCode = 1001;
    /// <summary>
    /// A publish that fails with this code is retried after a one-second pause.
    /// </summary>
    private const int RateLimitedCode = 1006;
    /// <summary>
    /// A publish that fails with this code counts as delivered.
    /// </summary>
    private const int DuplicateCode = 1008;

    private readonly Guid _sessionId;
    private readonly RemoteRole _role;
    private readonly Func<CancellationToken, Task<RemoteJoin>> _join;
    private readonly TimeProvider _time;
    private readonly TimeSpan _reconnectDelay;
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Unbounded, so TryWrite fails only after the writer is completed during shutdown.
    /// </summary>
    private readonly Channel<Outgoing> _queue = Channel.CreateUnbounded<Outgoing>();
    private readonly Lock _receiving = new();
    private Task? _loop;
    /// <summary>
    /// Recovery position sent with every subscribe. It starts empty with offset 0, so the first
    /// subscribe asks for no history.
    /// </summary>
    private string _epoch = string.Empty;
    /// <summary>
    /// The message being published, kept across a dropped connection so the next connection resends
    /// it with the same Seq.
    /// </summary>
    private Outgoing? _unconfirmed;
    private long _sentSeq;
    /// <summary>
    /// The last accepted incoming Seq, given to the envelope check for the next publication.
    /// </summary>
    private long _receivedSeq;
    private ulong _offset;

    /// <summary>
    /// <paramref name="join" /> получает новые жетоны перед каждой попыткой и при их обновлении.
    /// </summary>
    public RemoteSignalChannel(
        Guid sessionId,
        RemoteRole role,
        Func<CancellationToken, Task<RemoteJoin>> join,
        TimeProvider? time = null,
        TimeSpan? reconnectDelay = null)
    {
        _sessionId = sessionId;
        _role = role;
        _join = join;
        _time = time ?? TimeProvider.System;
        _reconnectDelay = reconnectDelay ?? TimeSpan.FromSeconds(2);
    }

    /// <summary>Сообщение другой стороны, прошедшее проверку конверта.</summary>
    public event Action<RemoteSignal>? Received;

    /// <summary>Жетоны сеанса получены и проверены.</summary>
    public event Action<RemoteJoin>? Joined;

    /// <summary>
    /// Последнее событие канала с причиной закрытия (<see cref="SignalCloseReason" />).
    /// </summary>
    public event Action<SignalCloseReason>? Closed;

    /// <summary>Запускает соединение фоном. Вызывать один раз, подписавшись на события.</summary>
    public void Start()
    {
        // A second call does nothing.
        if (_loop is null)
        {
            _loop = Task.Run(() => RunAsync(_stopping.Token));
        }
    }

    /// <summary>
    /// Ставит сообщение в очередь: оно уйдёт само, не раньше окончания рукопожатия;
    /// неподтверждённое сообщение после обрыва отправляется заново.
    /// </summary>
    public void Send(string type, object body) => EnqueueAsync(type, body);

    /// <summary>
    /// Ставит в очередь прощание с причиной в snake_case и ждёт его отправки не дольше <paramref name="timeout" />;
    /// <c>false</c> — не успело уйти или канал закрыт.
    /// </summary>
    public async Task<bool> SendByeAsync(RemoteEndReason reason, TimeSpan timeout)
    {
        try
        {
            // Lower snake case turns a member named, say, EngineerLeft into "engineer_left".
            var spelled = JsonNamingPolicy.SnakeCaseLower.ConvertName(reason.ToString());
            // WaitAsync throws TimeoutException on timeout; a send cancelled at shutdown throws an
            // OperationCanceledException. Both give false, and the bye stays queued after a
            // timeout.
            await EnqueueAsync("bye", new { reason = spelled }).WaitAsync(timeout).ConfigureAwait(false);
            return true;
        }
        catch (Exception error) when (error is TimeoutException or OperationCanceledException)
        {
            return false;
        }
    }

    private Task EnqueueAsync(string type, object body)
    {
        if (!RemoteEnvelope.IsAllowed(_role, type))
        {
            throw new ArgumentException($"Сообщение {type} этой стороне не разрешено.", nameof(type));
        }

        var outgoing = new Outgoing(type, body);
        if (!_queue.Writer.TryWrite(outgoing))
        {
            // Очередь уже закрыта: отменяем ожидание, чтобы не повесить вызывающего.
            outgoing.Confirmed.TrySetCanceled();
        }

        return outgoing.Confirmed.Task;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var reason = SignalCloseReason.Stopped;
        try
        {
            while (true)
            {
                try
                {
                    // Returns or throws only when the connection ends; a normal return falls
                    // through to the delay and reconnects.
                    await RunConnectionAsync(ct).ConfigureAwait(false);
                }
                catch (DispatcherException error) when (error.StatusCode is 401 or 403 or 404 or 409)
                {
                    reason = SignalCloseReason.SessionClosed;
                    return;
                }
                catch (CentrifugoException error) when (error.Code is NotMemberCode or SessionClosedCode)
                {
                    reason = SignalCloseReason.SessionClosed;
                    return;
                }
                catch (CentrifugoException error) when (error.Code is > 1000 and < 1100)
                {
                    reason = SignalCloseReason.Rejected;
                    return;
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // Оборванное соединение: повтор после паузы с новыми жетонами.
                }

                // A cancellation during the pause lands in the outer OperationCanceledException
                // catch with reason Stopped.
                await Task.Delay(_reconnectDelay, _time, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Остановку назвал сам вызывающий: канал закрывается тихо.
        }
        finally
        {
            // Ожидающие отправки отменяем, чтобы не висели никогда.
            _queue.Writer.TryComplete();
            _unconfirmed?.Confirmed.TrySetCanceled(CancellationToken.None);
            while (_queue.Reader.TryRead(out var waiting))
            {
                waiting.Confirmed.TrySetCanceled(CancellationToken.None);
            }

            // Raised once per run, after every waiter has been cancelled.
            Closed?.Invoke(reason);
        }
    }

    private async Task RunConnectionAsync(CancellationToken ct)
    {
        // Fetches new tokens for every attempt, so a reconnect never reuses stale ones.
        var join = await JoinAsync(ct).ConfigureAwait(false);
        using var scope = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var connection = new CentrifugoConnection(OnPush);
        await connection.ConnectAsync(new Uri(join.Realtime.Url), ct).ConfigureAwait(false);

        // The listener runs alongside the open calls so that their replies can arrive.
        var tasks = new List<Task> { connection.ListenAsync(scope.Token) };
        try
        {
            var opening = OpenAsync(connection, join, scope.Token);
            tasks.Add(opening);
            await Task.WhenAny(tasks).ConfigureAwait(false);
            // If the listener finishes first, the open never completed and the pass fails as a
            // closed connection; otherwise awaiting it rethrows any connect or subscribe error.
            await (opening.IsCompleted ? opening : Task.FromException(new IOException("Соединение закрыто."))).ConfigureAwait(false);
            tasks.Remove(opening);

            tasks.Add(SendLoopAsync(connection, scope.Token));
            tasks.Add(RenewLoopAsync(connection, join, scope.Token));
            // Whichever of listen, send or renew ends first decides the outcome, and awaiting its
            // task rethrows its error.
            await (await Task.WhenAny(tasks).ConfigureAwait(false)).ConfigureAwait(false);
        }
        finally
        {
            // Stops the other tasks, then waits for them, so the connection is disposed only after
            // they no longer use it.
            await scope.CancelAsync().ConfigureAwait(false);
            try
            {
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Ошибки остановленных задач не важны: первую уже вынес await выше.
            }
        }
    }

    private async Task<RemoteJoin> JoinAsync(CancellationToken ct)
    {
        var join = await _join(ct).ConfigureAwait(false);
        var asked = _role == RemoteRole.Client ? "client" : "engineer";
        // Подсунутый чужой канал означал бы записи в чужой сеанс.
        if (join.SessionId != _sessionId
            || join.Role != asked
            || join.Realtime.Channel != $"remote:{_sessionId}"
            || !Uri.TryCreate(join.Realtime.Url, UriKind.Absolute, out var realtime)
            || realtime.Scheme != "wss" && (realtime.Scheme != "ws" || !realtime.IsLoopback))
        {
            throw new InvalidDataException("Сервер вернул жетоны не этого сеанса.");
        }

        // Also raised on every renewal, because RenewLoopAsync calls this method.
        Joined?.Invoke(join);
        return join;
    }

    private async Task OpenAsync(CentrifugoConnection connection, RemoteJoin join, CancellationToken ct)
    {
        // Authenticates first; the subscription token is sent only after this succeeds.
        await connection.CallAsync("connect", new { token = join.Realtime.Token }, ct).ConfigureAwait(false);
        // OnSubscribed is handed the subscribe reply; on a reconnect this call asks for the
        // publications after the stored offset and epoch.
        await connection.CallAsync(
            "subscribe",
            new { channel = join.Realtime.Channel, token = join.Realtime.SubscriptionToken, recover = true, offset = _offset, epoch = _epoch },
            ct,
            OnSubscribed).ConfigureAwait(false);
    }

    /// <summary>
    /// Разбирает ответ на подписку с восстановлением (<c>recover</c>): эпоху, пропущенные публикации и отметку.
    /// </summary>
    private void OnSubscribed(JsonElement reply)
    {
        if (reply.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // Смена эпохи: история канала потеряна; если что-то уже принимали, соединение обрывается.
        using (_receiving.EnterScope())
        {
            if (reply.TryGetProperty("epoch", out var epoch) && epoch.GetString() is { } reborn && reborn != _epoch)
            {
                // A nonzero offset means publications were already taken under the old epoch, so
                // the gap cannot be filled. On the first subscribe the new epoch is just stored.
                var resume = _offset != 0;
                _epoch = reborn;
                _offset = 0;
                if (resume)
                {
                    throw new IOException("История канала началась заново.");
                }
            }
        }

        // Missed publications go through the same path as live ones, in array order, before the
        // reply's offset is applied.
        if (reply.TryGetProperty("publications", out var history) && history.ValueKind == JsonValueKind.Array)
        {
            foreach (var publication in history.EnumerateArray())
            {
                OnPublication(publication);
            }
        }

        using (_receiving.EnterScope())
        {
            if (reply.TryGetProperty("offset", out var position) && position.TryGetUInt64(out var latest))
            {
                // Max keeps the highest position: offset 10 with history up to 15 and a reply
                // offset of 15 ends at 15, and a lower reply value never moves it back.
                _offset = Math.Max(_offset, latest);
            }
        }
    }

    private async Task SendLoopAsync(CentrifugoConnection connection, CancellationToken ct)
    {
        while (true)
        {
            // Picks up a new message only when the last one is confirmed, so at most one message
            // is ever in flight.
            if (_unconfirmed is null)
            {
                var outgoing = await _queue.Reader.ReadAsync(ct).ConfigureAwait(false);
                // Seq is assigned once, so a resend after a reconnect carries the same number. For
                // example, seq 5 is resent as 5, and if the server already holds it, the duplicate
                // code confirms it.
                outgoing.Seq = ++_sentSeq;
                _unconfirmed = outgoing;
            }

            var current = _unconfirmed;
            try
            {
                await connection.CallAsync(
                    "publish",
                    new { channel = $"remote:{_sessionId}", data = RemoteEnvelope.Create(_sessionId, current.Seq, current.Type, _role, current.Body) },
                    ct).ConfigureAwait(false);
            }
            catch (CentrifugoException error) when (error.Code == DuplicateCode)
            {
                // Сервер уже принял это сообщение: считаем его отправленным.
            }
            catch (CentrifugoException error) when (error.Code == RateLimitedCode)
            {
                // Лимит публикаций: пауза и повтор того же сообщения.
                await Task.Delay(TimeSpan.FromSeconds(1), _time, ct).ConfigureAwait(false);
                // Keeps _unconfirmed set, so the same message with the same Seq is retried.
                continue;
            }

            // Any other publish error leaves _unconfirmed set, and the next connection resends it.
            _unconfirmed = null;
            current.Confirmed.TrySetResult();
        }
    }

    private async Task RenewLoopAsync(CentrifugoConnection connection, RemoteJoin join, CancellationToken ct)
    {
        while (true)
        {
            // Обновляем жетоны заранее, до их истечения.
            var wait = join.TokensExpireAt - RenewAhead - _time.GetUtcNow();
            // A wait of zero or less, meaning expiry is within a minute by the local clock or
            // already passed, waits five minutes instead.
            await Task.Delay(wait > TimeSpan.Zero ? wait : RenewWithWrongClock, _time, ct).ConfigureAwait(false);

            // New tokens are validated again; a failure here ends the connection and causes a
            // reconnect.
            join = await JoinAsync(ct).ConfigureAwait(false);

            // Refreshes the connection token first, then the subscription token, both taken from
            // the same join.
            await connection.CallAsync("refresh", new { token = join.Realtime.Token }, ct).ConfigureAwait(false);
            await connection.CallAsync(
                "sub_refresh",
                new { channel = join.Realtime.Channel, token = join.Realtime.SubscriptionToken },
                ct).ConfigureAwait(false);
        }
    }

    private void OnPush(JsonElement push)
    {
        // Сообщения других каналов на том же соединении пропускаем.
        if (!push.TryGetProperty("channel", out var posted) || posted.GetString() != $"remote:{_sessionId}")
        {
            return;
        }

        if (push.TryGetProperty("pub", out var publication))
        {
            OnPublication(publication);
            return;
        }

        // Сервер закрыл подписку: соединение обрывается.
        if (push.TryGetProperty("unsubscribe", out _))
        {
            // Other push kinds on this channel are ignored.
            throw new IOException("Сервер отключил от канала.");
        }
    }

    private void OnPublication(JsonElement publication)
    {
        RemoteSignal signal;
        using (_receiving.EnterScope())
        {
            // Отметку двигаем по каждой публикации, даже отвергнутой проверкой конверта.
            if (publication.TryGetProperty("offset", out var position) && position.TryGetUInt64(out var offset))
            {
                // Advancing past rejected publications keeps the next recovery from fetching them
                // again.
                _offset = Math.Max(_offset, offset);
            }

            if (!publication.TryGetProperty("data", out var data) || !RemoteEnvelope.TryRead(data, _sessionId, _role, _receivedSeq, out signal))
            {
                return;
            }

            _receivedSeq = signal.Seq;

            // Handlers run while the lock is held, so they are serialised with history replay and
            // with offset updates.
            Received?.Invoke(signal);
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await _stopping.CancelAsync().ConfigureAwait(false);
        if (_loop is not null)
        {
            // Waiting for the loop means Closed has fired and all sends are cancelled before the
            // token source is disposed.
            await _loop.ConfigureAwait(false);
        }

        _stopping.Dispose();
    }

    private sealed class Outgoing(string type, object body)
    {
        public string Type { get; } = type;

        public object Body { get; } = body;

        /// <summary>Назначается при первой попытке отправки и уходит в конверт.</summary>
        public long Seq { get; set; }

        // Завершается, когда сервер принял публикацию.
        public TaskCompletionSource Confirmed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
