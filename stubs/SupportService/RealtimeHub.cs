/*
 * The stand-in's realtime server: one WebSocket per client speaking the Centrifugo-style JSON
 * frames that RealtimeClient and CentrifugoConnection use. A command is {"id":N,"METHOD":{...}} and
 * its reply {"id":N,"METHOD":{...}} or {"id":N,"error":{"code","message"}}. connect takes a
 * connection token, subscribe a channel's subscription token (with recover/offset/epoch it returns
 * the publications after offset), publish works only on remote:{session} channels the connection
 * is subscribed to (1001 otherwise, 1008 for a seq already taken from that sender), refresh and
 * sub_refresh check fresh tokens. The server pings with {} and ignores the {} answers.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using CalsaZa.Dispatcher;

namespace CalsaZa.Stubs.SupportService;

/// <summary>Одно соединение: очередь исходящих фреймов и рабочее место после connect.</summary>
internal sealed class RealtimeConnection(WebSocket socket)
{
    private readonly Channel<byte[]> _outgoing = Channel.CreateUnbounded<byte[]>();

    public Device? Device;
    /// <summary>Задан, когда соединение надо закрыть после ответа.</summary>
    public WebSocketCloseStatus? Closing;

    /// <summary>Ставит фрейм в очередь, не дожидаясь сокета.</summary>
    public void Send(object frame) =>
        _outgoing.Writer.TryWrite(JsonSerializer.SerializeToUtf8Bytes(frame, DispatcherJson.Options));

    /// <summary>Пишет очередь в сокет, пока её не закроют.</summary>
    public async Task WriteAsync()
    {
        await foreach (var bytes in _outgoing.Reader.ReadAllAsync())
            await socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
    }

    public void Complete() => _outgoing.Writer.TryComplete();
}

/// <summary>Сервер быстрых обновлений заглушки.</summary>
internal static class RealtimeHub
{
    public static async Task ServeAsync(HttpContext context, StubState state, TimeSpan pingInterval)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var connection = new RealtimeConnection(socket);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        var writing = connection.WriteAsync();
        using var timer = new PeriodicTimer(pingInterval);
        _ = Task.Run(async () =>
        {
            while (await timer.WaitForNextTickAsync(stop.Token))
                connection.Send(new { });
        }, stop.Token);
        try
        {
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            while (connection.Closing is null)
            {
                var result = await socket.ReceiveAsync(buffer, stop.Token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    connection.Closing = WebSocketCloseStatus.NormalClosure;
                    break;
                }

                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;

                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    using var frame = JsonDocument.Parse(line);
                    await state.Gate.WaitAsync();
                    try
                    {
                        Handle(state, connection, frame.RootElement);
                    }
                    finally
                    {
                        state.Gate.Release();
                    }
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or JsonException)
        {
            // Оборванное соединение или мусор вместо JSON: соединение просто закрывается.
            connection.Closing ??= WebSocketCloseStatus.ProtocolError;
        }
        finally
        {
            await state.Gate.WaitAsync();
            foreach (var topic in state.Topics.Values)
                topic.Members.Remove(connection);
            state.Gate.Release();

            await stop.CancelAsync();
            connection.Complete();
            try
            {
                await writing;
                if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(connection.Closing ?? WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception)
            {
                // Клиент ушёл раньше: закрывать нечего.
            }
        }
    }

    /// <summary>Ошибка в ответе на команду.</summary>
    private sealed record Error(int Code, string Message);

    private static void Handle(StubState state, RealtimeConnection connection, JsonElement frame)
    {
        // The empty object is the answer to our ping.
        if (frame.ValueKind != JsonValueKind.Object || !frame.EnumerateObject().Any())
            return;

        var id = frame.TryGetProperty("id", out var number) && number.TryGetInt32(out var parsed) ? parsed : 0;
        var (method, args) = frame.EnumerateObject().Where(p => p.Name != "id").Select(p => (p.Name, p.Value)).FirstOrDefault();
        string? Text(string name) => args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var channel = Text("channel");
        // Tokens here are random hex strings looked up in the in-memory grant table, whereas
        // Centrifugo verifies connection and subscription tokens as signed JWTs.
        var subscriber = channel is not null && state.Check("subscribe", Text("token"), channel) == connection.Device;
        var fresh = new { expires = true, ttl = (int)state.TokenLifetime.TotalSeconds };

        object reply = method != "connect" && connection.Device is null ? new Error(101, "unauthorized") : method switch
        {
            "connect" when (connection.Device = state.Check("connect", Text("token"))) is not null =>
                new { client = Guid.NewGuid(), version = "stub" },
            "connect" => Refuse(connection),
            "subscribe" when subscriber => Subscribe(state.Topic(channel!)),
            "publish" => Publish(state, connection, channel, args) ?? (object)new { },
            "refresh" when state.Check("connect", Text("token")) == connection.Device => fresh,
            "sub_refresh" when subscriber => fresh,
            "subscribe" or "sub_refresh" => new Error(103, "permission denied"),
            "refresh" => new Error(109, "token expired"),
            _ => new Error(104, "method not found"),
        };
        connection.Send(new Dictionary<string, object?> { ["id"] = id, [reply is Error ? "error" : method!] = reply });

        object Subscribe(Topic topic)
        {
            topic.Members.Add(connection);
            var recover = args.TryGetProperty("recover", out var asked) && asked.ValueKind == JsonValueKind.True;
            var after = args.TryGetProperty("offset", out var offset) && offset.TryGetInt64(out var from) ? from : 0;
            // On recover this stub returns every stored publication after the given offset and
            // reports recovered as true without comparing the client's epoch, whereas Centrifugo
            // reports recovered as false when the client's epoch differs from the stream's.
            return new
            {
                recoverable = true,
                epoch = state.Epoch,
                offset = topic.History.Count,
                recovered = recover,
                publications = recover ? topic.History.Where(p => p.Offset > after).Select(p => new { data = p.Data, offset = p.Offset }).ToArray() : [],
            };
        }
    }

    /// <summary>Неверный жетон подключения: ответ с ошибкой, затем соединение закрывается.</summary>
    private static Error Refuse(RealtimeConnection connection)
    {
        connection.Closing = WebSocketCloseStatus.PolicyViolation;
        return new Error(109, "token expired");
    }

    /// <summary>Публикация конверта в канал удалённого сеанса; ошибка или null.</summary>
    private static Error? Publish(StubState state, RealtimeConnection connection, string? channel, JsonElement args)
    {
        if (channel is null || !channel.StartsWith("remote:", StringComparison.Ordinal)
            || !state.Topics.TryGetValue(channel, out var topic) || !topic.Members.Contains(connection))
            return new Error(1001, "not a member");

        if (!args.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("from", out var from) || from.ValueKind != JsonValueKind.String
            || !data.TryGetProperty("seq", out var number) || !number.TryGetInt64(out var seq))
            return new Error(107, "bad request");

        var sender = from.GetString()!;
        if (seq <= topic.LastSeq.GetValueOrDefault(sender))
            return new Error(1008, "duplicate");

        topic.LastSeq[sender] = seq;
        state.Publish(channel, data.Clone());
        return null;
    }
}
