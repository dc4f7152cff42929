/*
 * Runs a background loop that calls CheckAsync every thirty seconds, sooner after Wake, and less
 * often after rate limits. Each check reads the conversation list and fetches messages only for
 * conversations whose update time changed or whose periodic read is due. Unseen staff messages in
 * conversations that are not on screen become one reminder. Progress for each conversation (update
 * time, message cursor, SeenUntil) lives in the shared MessageWatchState, which MarkSeen also
 * advances. After a successful pass the realtime channels are synchronised, and their events call
 * Wake.
 */
using System.Runtime.ExceptionServices;
using CalsaZa.Dispatcher;

namespace CalsaZa.App;

/// <summary>Raised when the conversation on screen has had its messages actually shown to the user.</summary>
public sealed class ConversationSeenEventArgs(Guid conversationId, DateTimeOffset seenUntil) : EventArgs
{
    public Guid ConversationId { get; } = conversationId;

    public DateTimeOffset SeenUntil { get; } = seenUntil;
}

/// <summary>
/// Notices new support messages even when the conversation window is hidden. It reads the conversation
/// list on a slow period, fetches messages only for conversations that changed, and keeps realtime
/// channels to the most recently updated open conversations so that their news brings a check forward.
/// New messages are consumed through the same shared watermark the conversation window uses.
/// </summary>
public sealed class MessageWatcher : IDisposable
{
    /// <summary>
    /// Only this many open conversations hold a channel, and the rest rely on polling alone.
    /// </summary>
    internal const int MaximumSubscriptions = 10;

    // A check is also triggered right after window activation / return from the tray, so thirty seconds is
    // the upper lag of a conversation that is listed but is not on screen.
    internal static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    // A rate limit (429) doubles the period up to this maximum instead of retrying every thirty seconds.
    // The first success afterwards returns to the base period, so a support message is never lost -- it is
    // only noticed more slowly during the limit.
    internal static readonly TimeSpan MaximumInterval = TimeSpan.FromMinutes(5);

    // An unchanged open conversation is still read at least this often.
    internal static readonly TimeSpan FullCheckInterval = TimeSpan.FromMinutes(5);

    private readonly IMessageSource _source;
    private readonly Func<Guid, RealtimeClient>? _realtimeFactory;
    private readonly IMessageNotifier _notifier;
    private readonly MessageWatchState _state;
    /// <summary>
    /// Tells whether a conversation is shown now. Fresh messages there are absorbed into SeenUntil
    /// instead of raising a reminder.
    /// </summary>
    private readonly Func<Guid, bool> _isOnScreen;
    private readonly TimeProvider _time;

    /// <summary>
    /// Changed only by SubscribeAsync and UnsubscribeAsync, which run while _checking is held.
    /// </summary>
    private readonly Dictionary<Guid, RealtimeClient> _realtime = [];
    /// <summary>
    /// Serialises CheckAsync and ResetAsync.
    /// </summary>
    private readonly SemaphoreSlim _checking = new(1, 1);
    /// <summary>
    /// Holds pending Wake requests, and RunAsync waits on it with the current period as timeout.
    /// </summary>
    private readonly SemaphoreSlim _wakeUp = new(0);
    private readonly CancellationTokenSource _stopping = new();

    // When each conversation's messages were last read.
    private readonly Dictionary<Guid, DateTimeOffset> _lastFullCheck = [];

    private Task? _loop;
    /// <summary>
    /// Interval normally, doubled on each rate limit up to MaximumInterval.
    /// </summary>
    private TimeSpan _delay = Interval;

    /// <summary>
    /// A null time falls back to the system clock. A null realtime factory turns subscriptions off
    /// and leaves polling only.
    /// </summary>
    internal MessageWatcher(IMessageSource source, IMessageNotifier notifier, MessageWatchState state, Func<Guid, bool> isOnScreen, TimeProvider? time = null, Func<Guid, RealtimeClient>? realtimeFactory = null)
    {
        _realtimeFactory = realtimeFactory;
        _source = source;
        _notifier = notifier;
        _state = state;
        _isOnScreen = isOnScreen;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Its clients fetch each conversation's realtime subscription through the same API the message
    /// source uses.
    /// </summary>
    public static MessageWatcher Create(DispatcherService service, IMessageNotifier notifier, Func<Guid, bool> isOnScreen)
        => new(
            new DeviceMessageSource(service.Api, () => service.IsActivated),
            notifier,
            new MessageWatchState(MessageWatchState.DefaultPath()),
            isOnScreen,
            realtimeFactory: id => new RealtimeClient(ct => service.Api.GetRealtimeSubscriptionAsync(id, ct)));

    /// <summary>Raised when a subscribed conversation's realtime channel reports a change.</summary>
    public event Action? ChannelChanged;

    public void Start()
    {
        // The null-coalescing assignment makes a repeated Start keep the existing loop instead of
        // starting a second one.
        _loop ??= Task.Run(() => RunAsync(_stopping.Token));
    }

    /// <summary>Ask for an immediate check; returns at once, coalescing with a check already running.</summary>
    public void Wake()
    {
        // Releasing only when the count is zero keeps wakeups from piling up, so a burst of
        // channel events leads to one extra check rather than many.
        if (_wakeUp.CurrentCount == 0)
        {
            _wakeUp.Release();
        }
    }

    /// <summary>Records that the conversation window has shown the conversation's messages up to <paramref name="seenUntil"/>.</summary>
    public void MarkSeen(Guid conversationId, DateTimeOffset seenUntil)
        => _state.MarkSeen(conversationId, seenUntil);

    /// <summary>
    /// Wait for any in-progress check to finish, then forget everything it remembers, so the next check
    /// starts from a fresh baseline.
    /// </summary>
    public async Task ResetAsync()
    {
        // Holding _checking means the state is not cleared in the middle of a pass that would then
        // write its entries back.
        await _checking.WaitAsync().ConfigureAwait(false);
        try
        {
            _state.Reset();
            _lastFullCheck.Clear();

            // Drop every subscription; the next check subscribes afresh.
            await UnsubscribeAsync([.. _realtime.Keys]).ConfigureAwait(false);
        }
        finally
        {
            _checking.Release();
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A woken check waits until at least MinimumGap has passed since the start of the previous one,
            // so repeated wakeups cannot start checks back to back.
            var checkedAt = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                await CheckAsync(ct).ConfigureAwait(false);
                _delay = Interval;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (DispatcherException ex) when (ex.IsTooManyRequests)
            {
                // Each 429 doubles the wait: 30 s, 60 s, 120 s, 240 s, then 300 s is held until a
                // success sets it back to Interval. The known-failure branch below leaves _delay
                // unchanged, so it neither extends nor ends a backoff in progress.
                _delay = TimeSpan.FromTicks(Math.Min(_delay.Ticks * 2, MaximumInterval.Ticks));
            }
            catch (Exception ex) when (ex is DispatcherException or DispatcherUnavailableException or HttpRequestException)
            {
                // A known failure (no network, no key, refused) is expected; the next period retries.
            }
            catch (Exception)
            {
                // An unexpected error must not end the loop.
            }

            try
            {
                // While rate limited, wakeups are not honoured: the longer wait runs out in full.
                if (_delay > Interval)
                {
                    // Task.Delay ignores _wakeUp. Wakeups queued meanwhile stay counted and cut
                    // short the first normal wait afterwards.
                    await Task.Delay(_delay, ct).ConfigureAwait(false);
                    continue;
                }

                // True means Wake came before the period ran out. Example: a wake 0.3 s after the
                // previous check started waits a further 0.7 s.
                if (await _wakeUp.WaitAsync(_delay, ct).ConfigureAwait(false))
                {
                    var gap = System.Diagnostics.Stopwatch.GetElapsedTime(checkedAt);
                    if (gap < MinimumGap)
                    {
                        await Task.Delay(MinimumGap - gap, ct).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>One check: read the list, read what changed, notify, synchronise subscriptions. Caught by the caller.</summary>
    internal async Task CheckAsync(CancellationToken ct = default)
    {
        // Nothing is read or written before activation, so the baseline rules below still apply to
        // the first real check.
        if (!_source.IsActivated)
        {
            return;
        }

        // One check at a time: overlapping checks could notice the same message twice.
        await _checking.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var conversations = await _source.GetConversationsAsync(ct).ConfigureAwait(false);

            // The very first check after the helper starts only fixes a baseline: opening the helper
            // must not announce everything that happened while it was away as new. From the second
            // check on, whatever the support staff wrote since then is a genuine notice.
            var firstCheck = !_state.Initialized;
            // The newest update time recorded by the previous completed check. A conversation
            // first met later starts from it, so only its messages newer than this mark can be
            // news.
            var previousHighWater = _state.HighWater;
            var now = _time.GetUtcNow();
            var news = new List<ConversationNews>();
            // Holds an error from the read loop, a request timeout included, so it can be rethrown
            // after the reminder. Only the watcher's own cancellation leaves at once without one.
            ExceptionDispatchInfo? failure = null;
            try
            {
                foreach (var conversation in conversations)
                {
                    var known = _state.Get(conversation.Id);
                    // The second test also treats as unknown an entry that has a SeenUntil but no
                    // cursor or update time.
                    if (known is null || (known.Cursor is null && known.UpdatedAt == DateTimeOffset.MinValue))
                    {
                        // Nothing is known about this conversation yet. A SeenUntil remembered on its own
                        // is kept as the starting point.
                        var seenBeforeCatchUp = known?.SeenUntil ?? DateTimeOffset.MinValue;
                        if (firstCheck)
                        {
                            await BaselineAsync(conversation, seenBeforeCatchUp, now, ct).ConfigureAwait(false);
                            continue;
                        }

                        // The default update time makes NeedsReading read it at once from the
                        // start. Example: with high water 10:00, a staff message at 10:05 in the
                        // new conversation is fresh.
                        known = new WatchedConversation(default, null, Max(previousHighWater, seenBeforeCatchUp));
                        _state.Set(conversation.Id, known);
                    }

                    if (NeedsReading(conversation, known, now))
                    {
                        // A cursor asks only for messages after the last one read, and a null
                        // cursor reads from the start.
                        var messages = await _source.GetMessagesAsync(conversation.Id, known.Cursor, ct).ConfigureAwait(false);
                        _lastFullCheck[conversation.Id] = now;

                        // SeenUntil is the conversation window's high-water mark. MarkSeen can advance it while
                        // this fetch is in flight, so the notice must be tested after refreshing it.
                        var seen = _state.Get(conversation.Id)?.SeenUntil ?? known.SeenUntil;
                        // Only staff messages newer than the mark count, so the user's own
                        // messages and anything already seen or announced are ignored.
                        var fresh = messages.Where(m => m.Sender == SenderKind.Engineer && m.CreatedAt > seen).ToList();
                        var latest = messages.Count > 0 ? messages.Max(m => m.CreatedAt) : seen;
                        // _isOnScreen is asked only when there is something to announce.
                        var onScreen = fresh.Count > 0 && _isOnScreen(conversation.Id);
                        // The cursor moves to the last listed message, or stays when nothing came
                        // back. SeenUntil jumps to the newest message only when the conversation
                        // is on screen; otherwise the reminder step below advances it.
                        _state.Set(
                            conversation.Id,
                            new WatchedConversation(
                                conversation.UpdatedAt,
                                messages.Count > 0 ? messages[^1].Id : known.Cursor,
                                onScreen && latest > seen ? latest : seen));

                        if (fresh.Count > 0 && !onScreen)
                        {
                            news.Add(new ConversationNews(conversation, fresh));
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Hold the original exception while writing the already-collected checkpoints.
                failure = ExceptionDispatchInfo.Capture(ex);
            }

            // Notify about everything gathered even when the pass ended with an error: news read earlier
            // in a pass that breaks must not be silently forgotten.
            if (MessageNotificationText.For(news) is { } notification)
            {
                _notifier.Show(notification);

                // Record as read only after the notice appeared. Messages that arrive in the meantime
                // sort after this mark.
                foreach (var entry in news)
                {
                    // The mark moves to the newest announced message, so the next check does not
                    // repeat the reminder.
                    _state.MarkSeen(entry.Conversation.Id, entry.Messages.Max(m => m.CreatedAt));
                }
            }

            // Rethrowing here skips CompleteCheck and SubscribeAsync, so the high-water mark and
            // channels stay as they were, while entries already written for single conversations
            // remain.
            failure?.Throw();

            // Passes the newest update time in the list, or the previous mark when the list is
            // empty.
            _state.CompleteCheck(conversations.Count > 0 ? conversations.Max(c => c.UpdatedAt) : previousHighWater);
            await SubscribeAsync(conversations, ct).ConfigureAwait(false);
        }
        finally
        {
            _checking.Release();
        }
    }

    /// <summary>
    /// Announces nothing about whatever is already there: the existing conversation and its messages are
    /// the starting line, and only what arrives after this point is news.
    /// </summary>
    private async Task BaselineAsync(Conversation conversation, DateTimeOffset seenUntil, DateTimeOffset now, CancellationToken ct)
    {
        // Anything at or before the update time is already part of the baseline; a newer local
        // high-water mark is kept.
        seenUntil = Max(seenUntil, conversation.UpdatedAt);

        if (conversation.Status == ConversationStatus.Closed)
        {
            // A closed conversation is not read: its update time is the baseline.
            _state.Set(conversation.Id, new WatchedConversation(conversation.UpdatedAt, null, seenUntil));
            return;
        }

        // An open conversation is read in full, and its cursor and mark are set to the newest
        // message, so none of its existing messages is announced later.
        var messages = await _source.GetMessagesAsync(conversation.Id, null, ct).ConfigureAwait(false);
        _lastFullCheck[conversation.Id] = now;
        if (messages.Count > 0)
        {
            seenUntil = Max(seenUntil, messages.Max(m => m.CreatedAt));
        }

        _state.Set(
            conversation.Id,
            new WatchedConversation(conversation.UpdatedAt, messages.Count > 0 ? messages[^1].Id : null, seenUntil));
    }

    /// <summary>
    /// Keeps realtime channels to the most recently updated open conversations, up to
    /// <see cref="MaximumSubscriptions"/>, and drops the channels no longer wanted.
    /// </summary>
    private async Task SubscribeAsync(IReadOnlyList<Conversation> conversations, CancellationToken ct)
    {
        if (_realtimeFactory is null)
        {
            return;
        }

        // Example: with twelve open conversations, the two updated longest ago get no channel.
        var wanted = conversations.Where(c => c.Status != ConversationStatus.Closed).
            OrderByDescending(c => c.UpdatedAt).
            Take(MaximumSubscriptions).
            Select(c => c.Id).
            ToHashSet();
        // Unwanted channels close before new ones open, so the dictionary never holds more than
        // MaximumSubscriptions after this method.
        await UnsubscribeAsync([.. _realtime.Keys.Where(id => !wanted.Contains(id))]).ConfigureAwait(false);

        foreach (var id in wanted.Where(id => !_realtime.ContainsKey(id)))
        {
            // Stopping mid-loop throws out of CheckAsync, and channels already started stay in
            // _realtime.
            ct.ThrowIfCancellationRequested();
            var client = _realtimeFactory(id);

            // A change on the channel brings the next check forward.
            client.ChannelChanged += (_, _) =>
            {
                ChannelChanged?.Invoke();
                Wake();
            };

            // A channel that has (re)connected may have missed messages: check at once.
            client.StateChanged += (_, _) =>
            {
                // The handler captured its own client, so it reads that channel's state.
                if (client.IsConnected)
                {
                    Wake();
                }
            };

            _realtime[id] = client;
            client.Start();
        }
    }

    /// <summary>Dispose the realtime clients of the given conversations and forget them.</summary>
    private async Task UnsubscribeAsync(IReadOnlyList<Guid> conversationIds)
    {
        foreach (var conversationId in conversationIds)
        {
            // Ids without a channel are skipped.
            if (_realtime.Remove(conversationId, out var client))
            {
                await client.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b)
        => a > b ? a : b;

    /// <summary>
    /// Example: an unchanged open conversation last read at 10:00 is skipped at 10:04 and read at
    /// 10:05. _lastFullCheck is memory only, so an open conversation not yet read in this run, or
    /// since ResetAsync, is read on its next pass.
    /// </summary>
    private bool NeedsReading(Conversation conversation, WatchedConversation known, DateTimeOffset now)
    {
        // A changed update time means something happened in the conversation.
        if (conversation.UpdatedAt != known.UpdatedAt)
        {
            return true;
        }

        // An unchanged closed conversation is not read again.
        if (conversation.Status == ConversationStatus.Closed)
        {
            return false;
        }

        // Read at least every FullCheckInterval in any case: the update time alone may miss a change.
        return !_lastFullCheck.TryGetValue(conversation.Id, out var last) || now - last >= FullCheckInterval;
    }

    public void Dispose()
    {
        // Stop the loop and give it a short moment to finish.
        _stopping.Cancel();
        try
        {
            // Waits at most two seconds, and an AggregateException from the loop is ignored so
            // disposal continues.
            _loop?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
        }

        // Realtime clients are disposed without waiting, so shutdown does not hang on them.
        foreach (var client in _realtime.Values.ToList())
        {
            _ = client.DisposeAsync().AsTask();
        }

        _stopping.Dispose();
    }

    // The shortest time between the start of one check and the start of a check brought forward by Wake.
    internal static readonly TimeSpan MinimumGap = TimeSpan.FromSeconds(1);
}

/// <summary>What was already known about one conversation: changes are detected by its <c>UpdatedAt</c>.</summary>
internal sealed record WatchedConversation(DateTimeOffset UpdatedAt, Guid? Cursor, DateTimeOffset SeenUntil);
