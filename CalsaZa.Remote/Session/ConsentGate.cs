/*
 * Gates remote-access requests through a three-state machine: Offer moves Idle to Pending, and
 * Decide either moves Pending to Active or records a decline and returns to Idle through End.
 * Offer rejects a request for being busy, a seen session, or a recent decline, checked in that
 * order. Times come from the given TimeProvider's monotonic timestamps. A pending request that
 * expires stays Pending, and new offers are refused as busy, until End is called.
 */
namespace CalsaZa.Remote.Session;

/// <summary>
/// Состояние согласия на подключение. Сетевое общение не трогает; запрос ждёт до двух минут.
/// </summary>
public sealed class ConsentGate(TimeProvider time)
{
    /// <summary>
    /// Срок запроса: дальше он считается просроченным.
    /// </summary>
    public static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Тишина после отказа: новые запросы в это время отбрасываются.
    /// </summary>
    public static readonly TimeSpan DeclineCooldown = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Only ever added to, so each session can be shown at most once per gate.
    /// </summary>
    private readonly HashSet<Guid> _seen = [];
    /// <summary>
    /// A monotonic timestamp, compared with GetElapsedTime, not wall-clock time.
    /// </summary>
    private long _pendingSince;
    /// <summary>
    /// Null until the first decline; a later accept does not clear it.
    /// </summary>
    private long? _declinedAt;

    /// <summary>Текущее состояние; меняется только через <see cref="Offer" />, <see cref="Decide" /> и <see cref="End" />.</summary>
    public ConsentState State { get; private set; }

    /// <summary>Запрос, по которому идёт показ или уже идёт соединение; иначе — <c>null</c>.</summary>
    public ConsentRequest? Current { get; private set; }

    /// <summary>Показанный запрос ждёт решения дольше <see cref="PendingLifetime" />.</summary>
    public bool IsExpired => State == ConsentState.Pending && time.GetElapsedTime(_pendingSince) >= PendingLifetime;

    /// <summary>Встречался ли уже этот сеанс.</summary>
    public bool WasSeen(Guid sessionId) => _seen.Contains(sessionId);

    /// <summary>Помечает сеанс встреченным: дальнейшие запросы по нему отбрасываются как повтор.</summary>
    public void MarkSeen(Guid sessionId) => _seen.Add(sessionId);

    /// <summary>Разбирает поданный запрос; показывает его только в простое.</summary>
    public OfferOutcome Offer(ConsentRequest request)
    {
        if (State != ConsentState.Idle)
        {
            return OfferOutcome.IgnoredBusy;
        }

        // Сеанс уже встречался: повтор.
        if (_seen.Contains(request.SessionId))
        {
            return OfferOutcome.IgnoredReplay;
        }

        // A decline 20 seconds ago refuses the request; one 31 seconds ago lets it through.
        if (_declinedAt is { } declined && time.GetElapsedTime(declined) < DeclineCooldown)
        {
            return OfferOutcome.IgnoredCooldown;
        }

        // Recorded before showing, so a repeat of this session is treated as a replay even after
        // End.
        _seen.Add(request.SessionId);
        Current = request;
        _pendingSince = time.GetTimestamp();
        State = ConsentState.Pending;
        return OfferOutcome.Shown;
    }

    /// <summary>Решение по показанному запросу; для чужого, просроченного или не ожидающего решения — <c>null</c>.</summary>
    public ConsentRequest? Decide(Guid sessionId, bool allow)
    {
        // Current is non-null whenever the state is Pending, because Offer sets both. An expired
        // request returns null here and leaves the state unchanged.
        if (State != ConsentState.Pending || IsExpired || Current!.SessionId != sessionId)
        {
            return null;
        }

        var request = Current;
        if (allow)
        {
            State = ConsentState.Active;
        }
        else
        {
            // The decline time is stored before End, which leaves it untouched, so the cooldown
            // starts now.
            _declinedAt = time.GetTimestamp();
            End();
        }

        return request;
    }

    /// <summary>Сеанс закончен: класс готов к следующему запросу.</summary>
    public void End()
    {
        // Leaves the seen sessions and the decline time in place, so the replay and cooldown
        // checks still apply to the next offer.
        Current = null;
        State = ConsentState.Idle;
    }
}
