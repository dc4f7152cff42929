/*
 * Runs one background loop that asks the caller's factory for channel parameters, checks them,
 * opens a WebSocket, authenticates and subscribes. It then raises ChannelChanged for every frame
 * with a push field until the socket closes or fails. After an ordinary failure it waits the
 * reconnect delay and starts over, while invalid parameters or a 401/403/404 DispatcherException
 * end the loop for good. State lives in an int and a string swapped atomically, so readers on any
 * thread see current values and StateChanged fires only on a real change.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace CalsaZa.Dispatcher;

/// <summary>
/// Ускоритель ответов инженера, не обязательство: канал лишь говорит «здесь что-то новое». Чат — источник
/// истины, его забирает периодический опрос, которым владеет вызывающий код. Упавший канал этот опрос
/// ничем не задевает, поэтому любая ошибка здесь гасится и переподключается.
/// </summary>
public sealed class RealtimeClient : IAsyncDisposable
{
    private static readonly TimeSpan DefaultReconnectDelay = TimeSpan.FromSeconds(10);

    private readonly Func<CancellationToken, Task<RealtimeSubscription>> _subscribe;
    private readonly TimeSpan _reconnectDelay;
    /// <summary>
    /// One cancellation source for the loop, the delay and every socket call; only DisposeAsync
    /// cancels it.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    private Task? _loop;
    /// <summary>
    /// Stored as an int so Interlocked and Volatile can swap and read it; starts at NotStarted,
    /// which is 0.
    /// </summary>
    private int _state = (int)RealtimeConnectionState.NotStarted;
    private string? _failure;

    public RealtimeClient(Func<CancellationToken, Task<RealtimeSubscription>> subscriptionFactory,
        TimeSpan? reconnectDelay = null)
    {
        _subscribe = subscriptionFactory;
        _reconnectDelay = reconnectDelay ?? DefaultReconnectDelay;
    }

    /// <summary>Пришло событие канала: появились новые сообщения. Полезную нагрузку канал не несёт.</summary>
    public event EventHandler? ChannelChanged;

    /// <summary>Сменилось состояние канала. Вызывается из фонового потока — подписка синхронизирует сама.</summary>
    public event EventHandler? StateChanged;

    public bool IsConnected => State == RealtimeConnectionState.Connected;
    public RealtimeConnectionState State => (RealtimeConnectionState)Volatile.Read(ref _state);

    /// <summary>Причина, по которой канал не поднялся; только для диагностики, вместо молчаливой деградации.</summary>
    public string? Failure => Volatile.Read(ref _failure);

    public void Start()
    {
        // A second call does nothing, so one client never runs two loops.
        if (_loop is not null)
            return;

        // Цикл не должен захватывать контекст вызывающего потока: он живёт дольше любого обработчика,
        // из которого его запустили.
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            _loop = RunAsync(_stopping.Token);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Connecting is reported only on the first pass; on later retries the state stays
            // Failed until a subscribe ack sets Connected.
            if (State == RealtimeConnectionState.NotStarted)
                SetState(RealtimeConnectionState.Connecting);

            try
            {
                var subscription = await _subscribe(ct).ConfigureAwait(false);
                var invalid = Validate(subscription);
                if (invalid is not null)
                {
                    // Bad parameters end the loop without a retry, leaving the state Failed with
                    // the reason.
                    Fail(invalid);
                    break;
                }

                await ConnectAndListenAsync(subscription, ct).ConfigureAwait(false);
                // A normal return while not cancelled means the server sent Close, which is
                // reported as a failure and followed by the delay and a new subscription.
                if (!ct.IsCancellationRequested)
                    Fail("Канал быстрых обновлений закрыл соединение.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the client's own cancellation ends the loop as Stopped, not Failed; a timeout
                // in the factory or the socket calls is an ordinary failure and is retried below.
                SetState(RealtimeConnectionState.Stopped);
                break;
            }
            catch (DispatcherException ex) when (ex.StatusCode is 401 or 403 or 404)
            {
                // Отказ службы поддержки не изменится от повтора — цикл лишь повторял бы тот же запрос
                // на сервер без пользы.
                Fail("Служба поддержки отклонила подписку на быстрые обновления.");
                break;
            }
            catch (Exception ex)
            {
                // Any other error, such as a network failure, is reported by its type name only
                // and retried after the delay.
                Fail($"Не удалось подключить канал быстрых обновлений ({ex.GetType().Name}).");
            }

            try
            {
                // If DisposeAsync cancels during the wait, the delay throws and the loop stops at
                // once instead of waiting out the interval.
                await Task.Delay(_reconnectDelay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                SetState(RealtimeConnectionState.Stopped);
                break;
            }
        }
    }

    /// <summary>Возвращает причину, если ответ службы поддержки не годится для подписки.</summary>
    private static string? Validate(RealtimeSubscription subscription)
    {
        if (!Uri.TryCreate(subscription.Url, UriKind.Absolute, out var uri))
            return "Служба поддержки вернула пустой или неразбираемый адрес канала.";

        if (uri.Scheme is not ("ws" or "wss") || string.IsNullOrEmpty(uri.Host))
            return "Служба поддержки вернула адрес канала с неподдерживаемой схемой.";

        if (string.IsNullOrEmpty(subscription.Channel)
         || string.IsNullOrEmpty(subscription.Token)
         || string.IsNullOrEmpty(subscription.SubscriptionToken))
            return "Служба поддержки вернула неполные параметры канала.";

        return null;
    }

    private async Task ConnectAndListenAsync(RealtimeSubscription subscription, CancellationToken ct)
    {
        var uri = new Uri(subscription.Url);
        using var socket = new ClientWebSocket();
        if (uri.IsLoopback)
            // Локальный адрес не нужно уводить в системный прокси: к себе канал подключается напрямую.
            socket.Options.Proxy = null;

        await socket.ConnectAsync(uri, ct).ConfigureAwait(false);
        // Первый фрейм — аутентификация, второй — подписка.
        await SendAsync(socket, new { id = 1, connect = new { token = subscription.Token } }, ct).ConfigureAwait(false);
        await SendAsync(socket, new
        {
            id = 2,
            subscribe = new { channel = subscription.Channel, token = subscription.SubscriptionToken },
        }, ct).ConfigureAwait(false);

        var buffer = new byte[16 * 1024];
        // A message may arrive in several parts; they are gathered until its end before parsing.
        using var message = new MemoryStream();
        while (!ct.IsCancellationRequested)
        {
            var result = await socket.ReceiveAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
                return;

            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;

            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length).Trim();
            message.SetLength(0);
            if (text.Length == 0)
                continue;

            // An empty JSON object from the server is answered with an empty object and not parsed
            // further.
            if (text == "{}")
            {
                await SendAsync(socket, new { }, ct).ConfigureAwait(false);
                continue;
            }

            foreach (var frame in Parse(text))
            {
                // A push frame carries no data, so subscribers learn only that something changed
                // and must fetch it through their own poll.
                if (frame.TryGetProperty("push", out _))
                    ChannelChanged?.Invoke(this, EventArgs.Empty);
                else if (IsSubscribeAck(frame))
                    SetState(RealtimeConnectionState.Connected);
            }
        }
    }

    /// <summary>Ответ на подписку: фрейм с полем subscribe и без поля error.</summary>
    private static bool IsSubscribeAck(JsonElement frame) =>
        frame.TryGetProperty("subscribe", out _) && !frame.TryGetProperty("error", out _);

    private void Fail(string failure)
    {
        // Only this path passes a reason, so every other transition, such as Connected after a
        // retry, clears Failure.
        SetState(RealtimeConnectionState.Failed, failure);
        Trace.TraceWarning("Realtime недоступен: {0}", failure);
    }

    private void SetState(RealtimeConnectionState state, string? failure = null)
    {
        // Both fields are swapped first and compared afterwards. Repeating the same Fail text or a
        // second subscribe ack therefore raises no event.
        var previousState = Interlocked.Exchange(ref _state, (int)state);
        var previousFailure = Interlocked.Exchange(ref _failure, failure);
        if (previousState == (int)state && previousFailure == failure)
            return;

        try
        {
            // A throwing handler is logged and swallowed, so it cannot end the background loop.
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("Обработчик состояния realtime завершился ошибкой ({0}).", ex.GetType().Name);
        }
    }

    private static IEnumerable<JsonElement> Parse(string text)
    {
        // Несколько ответов могут прийти одним фреймом через перевод строки.
        foreach (var chunk in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // The element is assigned inside the try and yielded outside it, because C# forbids
            // yield return in a try block that has a catch clause.
            JsonElement element;
            try
            {
                using var document = JsonDocument.Parse(chunk);
                // Clone copies the element out of the document, which is disposed at the end of
                // this block.
                element = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                // A line that is not valid JSON is skipped; the other lines of the frame are still
                // processed.
                continue;
            }

            yield return element;
        }
    }

    private static async Task SendAsync(ClientWebSocket socket, object payload, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, DispatcherJson.Options);
        await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes the loop leave its receive or delay, and RunAsync turns that into
        // Stopped. The catch below covers a cancellation that still escapes.
        await _stopping.CancelAsync().ConfigureAwait(false);
        if (_loop is not null)
        {
            try
            {
                await _loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Остановка — штатный исход.
            }
        }

        // Also covers a client that was never started, whose state moves from NotStarted straight
        // to Stopped.
        SetState(RealtimeConnectionState.Stopped);
        _stopping.Dispose();
    }
}
