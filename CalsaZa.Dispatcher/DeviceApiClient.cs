/*
 * The device side of the support service's REST API under /v1. Activation, self-registration and
 * the credential exchange go out without a token; every other call asks the token callback for a
 * bearer token first. A non-success answer becomes DispatcherException with the status and the
 * title and detail of its problem+json body; no answer at all (network failure, timeout) becomes
 * DispatcherUnavailableException. Bodies are written and read with DispatcherJson.Options.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace CalsaZa.Dispatcher;

/// <summary>
/// Клиент API рабочего места в службе поддержки: активация, обращения, сообщения, вложения,
/// быстрые обновления и запросы удалённой помощи.
/// </summary>
public sealed class DeviceApiClient
{
    private readonly HttpClient _http;
    private readonly Func<CancellationToken, ValueTask<string?>>? _accessToken;

    public DeviceApiClient(HttpClient http, Func<CancellationToken, ValueTask<string?>>? accessToken = null)
    {
        _http = http;
        _accessToken = accessToken;
    }

    /// <summary>Активация по одноразовому коду установки.</summary>
    public Task<ActivationResult> ActivateAsync(string token, string machineName, string osVersion,
        string? appVersion, string? model, CancellationToken ct = default) =>
        SendAsync<ActivationResult>(HttpMethod.Post, "/v1/devices/activate",
            new { token, machineName, osVersion, appVersion, model }, anonymous: true, ct);

    /// <summary>Самостоятельная регистрация по ИНН организации.</summary>
    public Task<ActivationResult> RegisterAsync(SelfRegistration registration, string machineName, string osVersion,
        string? appVersion, string? model, CancellationToken ct = default) =>
        SendAsync<ActivationResult>(HttpMethod.Post, "/v1/devices/me/self-register", new
        {
            registration.Inn,
            registration.FullName,
            registration.Consent,
            registration.Email,
            registration.Phone,
            machineName,
            osVersion,
            appVersion,
            model,
        }, anonymous: true, ct);

    /// <summary>Обмен долговечной реквизиты на короткоживущий access-токен.</summary>
    public async Task<AccessToken> ExchangeCredentialAsync(Guid deviceId, string credential, CancellationToken ct = default)
    {
        var answer = await SendAsync<TokenAnswer>(HttpMethod.Post, "/v1/devices/token",
            new { deviceId, credential }, anonymous: true, ct).ConfigureAwait(false);
        // The lifetime is counted from our own clock, as AcceptActivation does.
        return new AccessToken(answer.AccessToken, DateTimeOffset.UtcNow.AddSeconds(answer.ExpiresIn));
    }

    /// <summary>Отключение рабочего места от службы поддержки.</summary>
    public Task RevokeAsync(CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, "/v1/devices/me/revoke", null, ct);

    public Task<DeviceProfile> GetProfileAsync(CancellationToken ct = default) =>
        SendAsync<DeviceProfile>(HttpMethod.Get, "/v1/devices/me", null, anonymous: false, ct);

    /// <summary>Обращения рабочего места, новые первыми; <paramref name="limit"/> ограничивает их число.</summary>
    public Task<IReadOnlyList<Conversation>> GetConversationsAsync(int? limit = null, CancellationToken ct = default) =>
        SendAsync<IReadOnlyList<Conversation>>(HttpMethod.Get,
            "/v1/devices/me/conversations" + (limit is null ? "" : $"?limit={limit}"), null, anonymous: false, ct);

    public Task<Conversation> GetConversationAsync(Guid conversationId, CancellationToken ct = default) =>
        SendAsync<Conversation>(HttpMethod.Get, $"/v1/devices/me/conversations/{conversationId}", null, anonymous: false, ct);

    public Task<Conversation> CreateConversationAsync(NewConversation conversation, CancellationToken ct = default) =>
        SendAsync<Conversation>(HttpMethod.Post, "/v1/devices/me/conversations", conversation, anonymous: false, ct);

    public Task<IReadOnlyList<SupportDirection>> GetDirectionsAsync(CancellationToken ct = default) =>
        SendAsync<IReadOnlyList<SupportDirection>>(HttpMethod.Get, "/v1/devices/me/directions", null, anonymous: false, ct);

    /// <summary>Сообщения обращения по порядку; с <paramref name="after"/> — только идущие после него.</summary>
    public Task<IReadOnlyList<Message>> GetMessagesAsync(Guid conversationId, Guid? after = null,
        CancellationToken cancellationToken = default) =>
        SendAsync<IReadOnlyList<Message>>(HttpMethod.Get,
            $"/v1/devices/me/conversations/{conversationId}/messages" + (after is null ? "" : $"?after={after}"),
            null, anonymous: false, cancellationToken);

    /// <summary>
    /// Отправляет сообщение; повтор с тем же <paramref name="clientMessageId"/> сервер не дублирует.
    /// </summary>
    public Task<Message> SendMessageAsync(Guid conversationId, Guid clientMessageId, string? text,
        IReadOnlyList<string>? attachments, CancellationToken ct = default) =>
        SendAsync<Message>(HttpMethod.Post, $"/v1/devices/me/conversations/{conversationId}/messages",
            new { clientMessageId, text, attachments }, anonymous: false, ct);

    /// <summary>Загружает файл; полученный талон прикладывается к сообщению.</summary>
    public Task<AttachmentTicket> UploadAttachmentAsync(Guid conversationId, string fileName, string contentType,
        byte[] content, CancellationToken ct = default)
    {
        var file = new ByteArrayContent(content);
        file.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        var form = new MultipartFormDataContent { { file, "file", fileName } };
        return SendAsync<AttachmentTicket>(HttpMethod.Post,
            $"/v1/devices/me/conversations/{conversationId}/attachments", form, anonymous: false, ct);
    }

    /// <summary>Параметры канала быстрых обновлений обращения.</summary>
    public Task<RealtimeSubscription> GetRealtimeSubscriptionAsync(Guid conversationId, CancellationToken ct = default) =>
        SendAsync<RealtimeSubscription>(HttpMethod.Get,
            $"/v1/devices/me/conversations/{conversationId}/realtime", null, anonymous: false, ct);

    /// <summary>Ожидающий согласия запрос удалённой помощи; <c>null</c>, если его нет.</summary>
    public Task<RemoteSessionRequest?> GetPendingSessionAsync(CancellationToken ct = default) =>
        SendAsync<RemoteSessionRequest?>(HttpMethod.Get, "/v1/devices/me/remote-sessions/pending", null, anonymous: false, ct);

    public Task SubmitConsentAsync(Guid sessionId, bool granted, ConsentDenialReason? reason, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"/v1/devices/me/remote-sessions/{sessionId}/consent", new { granted, reason }, ct);

    public Task<RemoteJoin> JoinSessionAsync(Guid sessionId, CancellationToken ct = default) =>
        SendAsync<RemoteJoin>(HttpMethod.Post, $"/v1/devices/me/remote-sessions/{sessionId}/join", null, anonymous: false, ct);

    public Task ReportSessionEventAsync(Guid sessionId, RemoteSessionEvent kind, DateTimeOffset observedAt,
        RemoteEndReason? reason, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"/v1/devices/me/remote-sessions/{sessionId}/events",
            new { @event = kind, observedAt, reason }, ct);

    private async Task SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var response = await SendCoreAsync(method, path, body, anonymous: false, ct).ConfigureAwait(false);
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, bool anonymous, CancellationToken ct)
    {
        using var response = await SendCoreAsync(method, path, body, anonymous, ct).ConfigureAwait(false);
        // 204 is "nothing there", which only the nullable answers (the pending session) expect.
        if (response.StatusCode == HttpStatusCode.NoContent)
            return default!;
        return (await response.Content.ReadFromJsonAsync<T>(DispatcherJson.Options, ct).ConfigureAwait(false))!;
    }

    /// <summary>Отправляет запрос и возвращает успешный ответ; иначе бросает одно из двух исключений клиента.</summary>
    private async Task<HttpResponseMessage> SendCoreAsync(HttpMethod method, string path, object? body, bool anonymous,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path)
        {
            Content = body as HttpContent ?? (body is null ? null : JsonContent.Create(body, options: DispatcherJson.Options)),
        };
        if (!anonymous && _accessToken is not null && await _accessToken(ct).ConfigureAwait(false) is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        HttpResponseMessage response;
        try
        {
            // The default completion option buffers the whole body, so a connection dropped mid-answer
            // also lands here.
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new DispatcherUnavailableException("Служба поддержки недоступна.", ex);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // The HttpClient timeout cancels without the caller asking for it.
            throw new DispatcherUnavailableException("Служба поддержки не ответила вовремя.", ex);
        }

        if (response.IsSuccessStatusCode)
            return response;

        using (response)
        {
            var problem = await ReadProblemAsync(response, ct).ConfigureAwait(false);
            throw new DispatcherException((int)response.StatusCode,
                problem?.Title ?? response.ReasonPhrase ?? $"HTTP {(int)response.StatusCode}", problem?.Detail);
        }
    }

    /// <summary>Тело problem+json ошибки; <c>null</c>, если тело другое или не разбирается.</summary>
    private static async Task<ProblemDetails?> ReadProblemAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.Content.Headers.ContentType?.MediaType is not ("application/problem+json" or "application/json"))
            return null;
        try
        {
            return await response.Content.ReadFromJsonAsync<ProblemDetails>(DispatcherJson.Options, ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record TokenAnswer(string AccessToken, int ExpiresIn);
}
