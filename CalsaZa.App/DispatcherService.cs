/*
 * Creates the single HTTP client, credential store and token provider that the rest of the app
 * shares, and exposes the authenticated API and the message outbox. Activation and
 * self-registration both send this computer's name, OS version and assembly version. Both then
 * hand the result and the base address to the token provider. Revocation raises Deactivating
 * first, then forgets the tokens and raises Deactivated even when the server call fails. A
 * revocation reported by the token provider raises DeviceRevoked and then Deactivated.
 */
using System.Net.Http;
using System.Windows;
using CalsaZa.Dispatcher;

namespace CalsaZa.App;

/// <summary>
/// Связь программы с сервисом диспетчеризации.
/// </summary>
/// <remarks>
/// Владеет <see cref="HttpClient"/> и единственным <see cref="TokenProvider"/> на процесс —
/// окна диалога с разными обращениями не заводят по своему экземпляру и не затирают
/// друг другу файл ключа устройства.
/// </remarks>
public sealed class DispatcherService : IDisposable
{
    /// <summary>Адрес сервиса диспетчеризации, если другой не задан в окружении.</summary>
    private const string DefaultBaseAddress = "https://chat.helpdesk.example";

    private readonly HttpClient _http;
    private readonly TokenProvider _tokens;
    private readonly DeviceCredentialStore _store;

    public DispatcherService()
    {
        // CALSAZA_API overrides the default address; a malformed value makes the Uri constructor
        // below throw.
        BaseAddress = Environment.GetEnvironmentVariable("CALSAZA_API") ?? DefaultBaseAddress;

        // Локальный адрес — в обход системного прокси.
        // На остальных адресах прокси нужен, иначе компьютеру за ним тихо не достучаться до сервиса.
        var baseUri = new Uri(BaseAddress);
        var handler = new HttpClientHandler { UseProxy = !baseUri.IsLoopback };

        _http = new HttpClient(handler)
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(30),
        };
        _store = new DeviceCredentialStore();
        // The token provider builds its own API client without a token callback, while Api below
        // takes GetAccessTokenAsync, so its authenticated calls get their tokens through the
        // provider.
        _tokens = new TokenProvider(
            _store,
            () => new DeviceApiClient(_http));
        // A revoked device is also reported as Deactivated, so a listener to the general event
        // alone still hears about it.
        _tokens.DeviceRevoked += (_, _) =>
        {
            DeviceRevoked?.Invoke(this, EventArgs.Empty);
            Deactivated?.Invoke(this, EventArgs.Empty);
        };

        Api = new DeviceApiClient(_http, _tokens.GetAccessTokenAsync);
        Outbox = new MessageOutbox();
    }

    /// <summary>Устройство исключили со стороны организации.</summary>
    public event EventHandler? DeviceRevoked;

    /// <summary>Компьютер отключён от службы поддержки.</summary>
    public event EventHandler? Deactivated;

    /// <summary>Отключение вот-вот начнётся: любая уже идущая отправка чата должна остановиться.</summary>
    public event EventHandler? Deactivating;

    public string BaseAddress { get; }

    public DeviceApiClient Api { get; }

    public MessageOutbox Outbox { get; }

    public bool IsActivated => _tokens.IsActivated;

    /// <summary>
    /// Активирует установку по одноразовому токену.
    /// </summary>
    public async Task<Organization> ActivateAsync(string installationToken, CancellationToken ct = default)
    {
        var result = await Api.ActivateAsync(
            installationToken,
            System.Environment.MachineName,
            System.Environment.OSVersion.VersionString,
            typeof(DispatcherService).Assembly.GetName().Version?.ToString(),
            model: null,
            ct).ConfigureAwait(false);

        // The activation result is stored together with the base address it was obtained from.
        _tokens.AcceptActivation(result, BaseAddress);
        return result.Organization;
    }

    /// <summary>
    /// Самостоятельная регистрация компьютера.
    /// Ответ тот же, что и при активации токеном, поэтому вызывающая сторона не отличает их.
    /// </summary>
    public async Task<Organization> RegisterAsync(SelfRegistration registration, CancellationToken ct = default)
    {
        var result = await Api.RegisterAsync(
            registration,
            System.Environment.MachineName,
            System.Environment.OSVersion.VersionString,
            typeof(DispatcherService).Assembly.GetName().Version?.ToString(),
            model: null,
            ct).ConfigureAwait(false);

        _tokens.AcceptActivation(result, BaseAddress);
        return result.Organization;
    }

    /// <summary>Отключение от службы поддержки; ключи устройства забываются в любом случае.</summary>
    public async Task RevokeAsync(CancellationToken ct = default)
    {
        // Raised before the request, while the device tokens still exist.
        Deactivating?.Invoke(this, EventArgs.Empty);

        try
        {
            await Api.RevokeAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Inside finally, so the local keys are forgotten and Deactivated fires even when the
            // request throws or is cancelled; the exception still propagates to the caller.
            _tokens.Forget();
            Deactivated?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        _tokens.Dispose();
        _http.Dispose();
    }
}
