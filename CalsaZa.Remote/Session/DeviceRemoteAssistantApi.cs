/*
 * Adapts DeviceApiClient to the interface the assistant uses. Every call passes straight through,
 * except the ownership check, which fetches the conversation and compares its number with the one
 * in the request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalsaZa.Dispatcher;

namespace CalsaZa.Remote.Session;

/// <summary>
/// What the device needs, on top of <see cref="DeviceApiClient"/>.
/// </summary>
public sealed class DeviceRemoteAssistantApi(DeviceApiClient api) : IRemoteAssistantApi
{
    private readonly DeviceApiClient _api = api;

    /// <inheritdoc />
    public Task<RemoteSessionRequest?> GetPendingAsync(CancellationToken ct) =>
        _api.GetPendingSessionAsync(ct);

    /// <inheritdoc />
    public async Task<bool> IsOwnConversationAsync(
        Guid conversationId, string number, CancellationToken ct)
    {
        // 403 and 404 mean the conversation is not this device's, so the result is false; other
        // errors propagate to the caller.
        try
        {
            var conversation = await _api.GetConversationAsync(conversationId, ct).ConfigureAwait(false);
            // Plain string equality, so the number must match exactly, including case.
            return conversation.Number == number;
        }
        catch (DispatcherException e) when (e.StatusCode is 403 or 404)
        {
            return false;
        }
    }

    /// <inheritdoc />
    public Task SubmitConsentAsync(
        Guid sessionId, bool granted, ConsentDenialReason? reason, CancellationToken ct) =>
        _api.SubmitConsentAsync(sessionId, granted, reason, ct);

    /// <inheritdoc />
    public Task<RemoteJoin> JoinAsync(Guid sessionId, CancellationToken ct) =>
        _api.JoinSessionAsync(sessionId, ct);

    /// <inheritdoc />
    public Task ReportEventAsync(
        Guid sessionId, RemoteSessionEvent kind, DateTimeOffset observedAt,
        RemoteEndReason? reason, CancellationToken ct) =>
        _api.ReportSessionEventAsync(sessionId, kind, observedAt, reason, ct);
}
