/*
 * One WebSocket connection speaking the realtime server's JSON protocol. CallAsync sends a
 * numbered command and completes when the reply with the same id arrives, or fails with a
 * CentrifugoException on an error reply. ListenAsync reads frames, several replies to a frame one
 * per line, hands pushes to the callback, answers the server's empty ping with an empty object,
 * and ends when the server closes the socket. A throwing push callback ends the listener.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using CalsaZa.Dispatcher;

namespace CalsaZa.Remote.Signaling;

/// <summary>Соединение с сервером быстрых обновлений: вызовы с ответами по номеру и поток уведомлений.</summary>
public sealed class CentrifugoConnection(Action<JsonElement> onPush) : IDisposable
{
    private readonly ClientWebSocket _socket = new();
    /// <summary>One send at a time: the socket allows no more.</summary>
    private readonly SemaphoreSlim _sending = new(1, 1);
    private readonly ConcurrentDictionary<int, Call> _calls = new();
    private int _lastId;

    /// <summary>Opens the socket; a loopback address bypasses the system proxy.</summary>
    public Task ConnectAsync(Uri uri, CancellationToken ct)
    {
        if (uri.IsLoopback) _socket.Options.Proxy = null;
        return _socket.ConnectAsync(uri, ct);
    }

    /// <summary>
    /// Sends <paramref name="method"/> with its parameters and waits for its reply.
    /// <paramref name="onReply"/> gets the reply's result on the listener, before any later frame
    /// is read; if it throws, the call fails with that error.
    /// </summary>
    public async Task CallAsync(string method, object parameters, CancellationToken ct, Action<JsonElement>? onReply = null)
    {
        var id = Interlocked.Increment(ref _lastId);
        var call = new Call(method, onReply);
        _calls[id] = call;
        try
        {
            var command = new Dictionary<string, object> { ["id"] = id, [method] = parameters };
            await SendAsync(command, ct).ConfigureAwait(false);
            await call.Reply.Task.WaitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _calls.TryRemove(id, out _);
        }
    }

    /// <summary>Reads frames until the server closes the socket; pending calls then fail.</summary>
    public async Task ListenAsync(CancellationToken ct)
    {
        try
        {
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            while (true)
            {
                var result = await _socket.ReceiveAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;

                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    using var document = JsonDocument.Parse(line);
                    await OnFrameAsync(document.RootElement, ct).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            foreach (var call in _calls.Values)
            {
                call.Reply.TrySetException(new IOException("Соединение закрыто."));
            }
        }
    }

    private async Task OnFrameAsync(JsonElement frame, CancellationToken ct)
    {
        // The server's ping is an empty object, answered the same way.
        if (frame.ValueKind == JsonValueKind.Object && !frame.EnumerateObject().Any())
        {
            await SendAsync(new { }, ct).ConfigureAwait(false);
            return;
        }

        if (frame.TryGetProperty("push", out var push))
        {
            onPush(push);
            return;
        }

        if (!frame.TryGetProperty("id", out var id) || !id.TryGetInt32(out var number)
            || !_calls.TryGetValue(number, out var call))
        {
            return;
        }

        if (frame.TryGetProperty("error", out var error))
        {
            var code = error.TryGetProperty("code", out var value) && value.TryGetInt32(out var parsed) ? parsed : 0;
            var text = error.TryGetProperty("message", out var said) ? said.GetString() : null;
            call.Reply.TrySetException(new CentrifugoException(code, text ?? "Ошибка сервера быстрых обновлений."));
            return;
        }

        try
        {
            call.OnReply?.Invoke(frame.TryGetProperty(call.Method, out var reply) ? reply : default);
            call.Reply.TrySetResult();
        }
        catch (Exception e)
        {
            call.Reply.TrySetException(e);
        }
    }

    private async Task SendAsync(object payload, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, DispatcherJson.Options);
        await _sending.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sending.Release();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _socket.Dispose();
        _sending.Dispose();
    }

    private sealed class Call(string method, Action<JsonElement>? onReply)
    {
        public string Method { get; } = method;
        public Action<JsonElement>? OnReply { get; } = onReply;
        public TaskCompletionSource Reply { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
