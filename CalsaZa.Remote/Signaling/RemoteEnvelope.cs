/*
 * The envelope every signalling message rides in on the channel remote:{session}: the session id,
 * a per-sender sequence number, the type, the sending role and the body. IsAllowed says which
 * types each role may send; TryRead accepts only an envelope of this session, from the other
 * side, of a type that side may send, and newer than the last one taken.
 */
using System.Text.Json;
using CalsaZa.Dispatcher;

namespace CalsaZa.Remote.Signaling;

/// <summary>Конверт сигнального сообщения в канале <c>remote:{uuid}</c>.</summary>
public static class RemoteEnvelope
{
    /// <summary>The client offers; the engineer answers; both send candidates and bye.</summary>
    public static bool IsAllowed(RemoteRole role, string type) => role switch
    {
        RemoteRole.Client => type is "offer" or "candidate" or "bye",
        RemoteRole.Engineer => type is "answer" or "candidate" or "bye",
        _ => false,
    };

    /// <summary>The envelope as the JSON published into the channel.</summary>
    public static JsonElement Create(Guid sessionId, long seq, string type, RemoteRole role, object body) =>
        JsonSerializer.SerializeToElement(
            new { sessionId, seq, type, from = Name(role), body },
            DispatcherJson.Options);

    /// <summary>
    /// Reads a published envelope; <c>false</c> for another session, our own side, a type the
    /// sender may not send, a missing body, or a seq not above <paramref name="lastSeq"/>.
    /// </summary>
    public static bool TryRead(JsonElement data, Guid sessionId, RemoteRole role, long lastSeq, out RemoteSignal signal)
    {
        signal = null!;
        var other = role == RemoteRole.Client ? RemoteRole.Engineer : RemoteRole.Client;
        if (data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("session_id", out var session) || session.ValueKind != JsonValueKind.String
            || !Guid.TryParse(session.GetString(), out var id) || id != sessionId
            || !data.TryGetProperty("from", out var from) || from.ValueKind != JsonValueKind.String
            || from.GetString() != Name(other)
            || !data.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String
            || !IsAllowed(other, type.GetString()!)
            || !data.TryGetProperty("seq", out var seq) || seq.ValueKind != JsonValueKind.Number
            || !seq.TryGetInt64(out var number) || number <= lastSeq
            || !data.TryGetProperty("body", out var body) || body.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        signal = new RemoteSignal(number, type.GetString()!, body.Clone());
        return true;
    }

    private static string Name(RemoteRole role) => role == RemoteRole.Client ? "client" : "engineer";
}
