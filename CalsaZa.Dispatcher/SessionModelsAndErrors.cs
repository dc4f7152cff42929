/*
 * Immutable records carry tokens, realtime subscriptions, session requests and join details, and
 * two exception types report service failures. DispatcherException keeps an HTTP-style status
 * code, while ProblemDetails binds the lowercase type, title, status and detail keys of a JSON
 * error body.
 */
using System.Text.Json.Serialization;

namespace CalsaZa.Dispatcher;

public sealed record AccessToken(string Token, DateTimeOffset ExpiresAt);

public sealed record RealtimeSubscription(
    string Url,
    string Token,
    string Channel,
    string SubscriptionToken);

public sealed record RemoteSessionRequest(
    Guid SessionId,
    string EngineerName,
    string ConversationNumber,
    string Reason,
    IReadOnlyList<string> RequestedAccess,
    DateTimeOffset ExpiresAt,
    Guid? ConversationId = null);

public sealed record RemoteJoin(
    Guid SessionId,
    string Role,
    RealtimeSubscription Realtime,
    IReadOnlyList<RemoteIceServer> IceServers,
    string PeerName,
    DateTimeOffset TokensExpireAt)
{
    /// <summary>
    /// Only the id and role are printed, because the default record text would also list Realtime
    /// with both of its tokens.
    /// </summary>
    public override string ToString() => $"RemoteJoin {SessionId} {Role}";
}

public sealed record RemoteIceServer(
    IReadOnlyList<string> Urls,
    string? Username,
    string? Credential)
{
    /// <summary>
    /// The text is fixed, so Urls, Username and Credential never appear in it.
    /// </summary>
    public override string ToString() => "RemoteIceServer";
}

public sealed class DispatcherException : Exception
{
    /// <summary>
    /// The title becomes Message, and detail stays separate and may be null.
    /// </summary>
    public DispatcherException(int statusCode, string title, string? detail = null) : base(title)
    {
        StatusCode = statusCode;
        Detail = detail;
    }

    public int StatusCode { get; }
    public string? Detail { get; }

    /// <summary>
    /// These flags test only StatusCode: 409 sets IsAlreadyActivated, and a code such as 500 leaves
    /// all three false.
    /// </summary>
    public bool IsUnauthorized => StatusCode == 401;
    public bool IsAlreadyActivated => StatusCode == 409;
    public bool IsTooManyRequests => StatusCode == 429;
}

public sealed class DispatcherUnavailableException : Exception
{
    public DispatcherUnavailableException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

internal sealed record ProblemDetails(
    [property: JsonPropertyName("type")] string? Type,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("status")] int? Status,
    [property: JsonPropertyName("detail")] string? Detail);
