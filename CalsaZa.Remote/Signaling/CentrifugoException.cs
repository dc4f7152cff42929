/*
 * An error reply of the realtime server to one call, with the server's numeric code.
 */
namespace CalsaZa.Remote.Signaling;

/// <summary>The realtime server answered a call with an error.</summary>
public sealed class CentrifugoException(int code, string message) : Exception(message)
{
    /// <summary>The server's error code, e.g. 1001 (not a member) or 1008 (duplicate).</summary>
    public int Code { get; } = code;
}
