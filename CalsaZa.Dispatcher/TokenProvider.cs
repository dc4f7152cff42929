/*
 * Returns a cached access token while it has more than two minutes left. Otherwise it exchanges
 * the stored device registration for a new token through a client taken from the factory. A
 * one-slot semaphore serializes exchanges, so concurrent callers share one result. A 401 on
 * exchange erases the registration and raises DeviceRevoked; activation and credential rotation
 * write to the same store.
 */
namespace CalsaZa.Dispatcher;

/// <summary>
/// Кэш короткоживущего access-токена рабочего места. Обменивает долговечную реквизиту на токен по требованию
/// и обновляет его заранее, до истечения — чтобы запрос пользователя не ждал обмена.
///
/// Если рабочее место отозвано, сервер отвечает 401, и реквизита здесь отбрасывается: обновлять вслепую значит
/// крутить механизмом, который заведомо откажет.
/// </summary>
public sealed class TokenProvider : IDisposable
{
    /// <summary>Токен обновляют до истечения, чтобы запрос не стоял за обменом реквизиты на новый токен.</summary>
    private static readonly TimeSpan RenewMargin = TimeSpan.FromMinutes(2);

    private readonly DeviceCredentialStore _store;
    private readonly Func<DeviceApiClient> _clientFactory;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Read without the gate on the fast path and always replaced whole, never changed in place.
    /// </summary>
    private AccessToken? _token;

    public TokenProvider(DeviceCredentialStore store, Func<DeviceApiClient> clientFactory)
    {
        _store = store;
        _clientFactory = clientFactory;
    }

    public bool IsActivated => _store.Exists;

    /// <summary>
    /// Возникает, когда сервер отверг долговечную реквизиту: реквизиты больше нет на диске и помощник
    /// возвращён в состояние до обмена. Подписавшийся поднимает окно активации — иначе пользователь после
    /// отзыва получал бы не состояние неактивированного помощника, а непонятную ошибку доставки.
    /// </summary>
    public event EventHandler? DeviceRevoked;

    public async ValueTask<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        var cached = _token;
        // Fast path without waiting. A token expiring at 10:00 is served until just before 9:58;
        // from then on calls go to the exchange.
        if (cached is not null && cached.ExpiresAt - RenewMargin > DateTimeOffset.UtcNow)
            return cached.Token;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            cached = _token;
            // Checked again after the wait, since the caller that held the gate may already have
            // stored a fresh token.
            if (cached is not null && cached.ExpiresAt - RenewMargin > DateTimeOffset.UtcNow)
                return cached.Token;

            var registration = _store.TryLoad();
            if (registration is null)
                return null; // Устройство не активировано — доставка невозможна.

            try
            {
                // Errors other than unauthorized reach the caller with _token unchanged; the
                // finally block still releases the gate.
                _token = await _clientFactory().ExchangeCredentialAsync(
                    registration.DeviceId, registration.Credential, ct).ConfigureAwait(false);
                return _token.Token;
            }
            catch (DispatcherException ex) when (ex.IsUnauthorized)
            {
                // Служба поддержки отозвала рабочее место — старая реквизита больше ничего не даст.
                _token = null;
                // The store is cleared before the event, so handlers already see IsActivated as
                // false.
                _store.Clear();
                DeviceRevoked?.Invoke(this, EventArgs.Empty);
                return null;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public void AcceptActivation(ActivationResult activation, string apiBaseAddress)
    {
        _store.Save(new DeviceRegistration(activation.DeviceId, activation.DeviceCredential, apiBaseAddress));
        // Seeds the cache so the first call skips the exchange. For example, ExpiresIn 900 gives a
        // token served from the cache for about the first 13 minutes.
        _token = new AccessToken(activation.AccessToken,
            DateTimeOffset.UtcNow.AddSeconds(activation.ExpiresIn));
    }

    /// <summary>Реквизита ротирована по сроку — новая заменяет старую.</summary>
    public void AcceptRotatedCredential(string credential)
    {
        var registration = _store.TryLoad();
        // Without a registration the rotated credential is dropped; otherwise only Credential
        // changes, and the device id and address stay.
        if (registration is not null)
            _store.Save(registration with { Credential = credential });
    }

    public void Forget()
    {
        // Unlike revocation, this raises no DeviceRevoked.
        _token = null;
        _store.Clear();
    }

    public void Dispose() => _gate.Dispose();
}
