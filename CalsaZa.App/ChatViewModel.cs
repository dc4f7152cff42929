/*
 * Drives one support conversation window: sending, receiving and attachments that wait for
 * confirmation, with every change to bound properties and to the message list marshalled onto the
 * UI dispatcher. Start launches one background loop. The loop loads history and starts the
 * realtime client, then repeats three steps: flush the outbox, poll for messages newer than the
 * last seen id, and wait on a semaphore that realtime events can release early; until history has
 * loaded, it loads again after each wait. Outgoing text is enqueued in the shared outbox first and
 * shown as a pending bubble; FlushAsync then tries delivery (at once when history has loaded), and a
 * delivered bubble replaces the pending one. A screenshot or log stays in a field
 * until confirmed; it is then uploaded for a ticket and sent as a message carrying that ticket.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using CalsaZa.Dispatcher;

namespace CalsaZa.App;

/// <summary>
/// Диалог со службой поддержки по одному обращению.
///
/// Отправка не блокирует UI и не теряет сообщение: пока сервиса диспетчеризации нет,
/// сообщение ждёт в <see cref="MessageOutbox"/>. Поэтому нажатие «Отправить»
/// всегда завершается мгновенно — сообщение сразу появляется в истории пузырём
/// «Отправляем…», а доставка идёт фоном.
/// </summary>
public sealed class ChatViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// One token for the whole view model: the loop, uploads and flushes all observe it, so
    /// cancelling it in Dispose signals every background operation at once.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();

    private readonly DispatcherService _service;
    private readonly System.Windows.Threading.Dispatcher _ui;

    private readonly ObservableCollection<ChatMessageItem> _messages = new();
    /// <summary>
    /// Starts with zero permits, so the loop waits the full polling interval unless WakePolling
    /// releases it early.
    /// </summary>
    private readonly SemaphoreSlim _wakeUp = new(0);
    /// <summary>
    /// Id of the newest message seen from the server. It stays null until history or a poll returns
    /// something, and PollAsync passes it as the cursor.
    /// </summary>
    private Guid? _lastMessageId;
    /// <summary>
    /// Set once history and the queued bubbles are shown. Until then the loop loads history again on
    /// every pass, and only the loop delivers the outbox, so a rebuild never clears a delivered bubble.
    /// </summary>
    private volatile bool _historyLoaded;
    private bool _offline;
    private string _status = string.Empty;
    private RealtimeConnectionState _realtimeState;
    /// <summary>
    /// Assigned only through ??= in Start, so calling Start again does not launch a second loop.
    /// </summary>
    private Task? _loop;
    private RealtimeClient? _realtime;

    public ObservableCollection<ChatMessageItem> Messages => _messages;

    public ChatViewModel(DispatcherService service, Conversation conversation, System.Windows.Threading.Dispatcher ui)
    {
        _service = service;
        _ui = ui;
        Conversation = conversation;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Conversation Conversation { get; }

    /// <summary>
    /// A null direction falls back to a generic word, e.g. number 42 with no direction gives
    /// "Обращение 42 — поддержка".
    /// </summary>
    public string Title => "Обращение " + Conversation.Number + " — " + (Conversation.DirectionTitle ?? "поддержка");
    public string ConversationStatus => Conversation.StatusText;

    public bool IsOffline
    {
        get => _offline;
        private set => Set(ref _offline, value);
    }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    /// <summary>
    /// Состояние live-канала оператора. Работа не прерывается: до восстановления WebSocket общий опрос
    /// достаточно быстро, чтобы не было заметной задержки.
    /// </summary>
    public RealtimeConnectionState RealtimeState
    {
        get => _realtimeState;
        private set
        {
            // An unchanged state raises nothing. A change also notifies the two derived
            // properties, because their getters read RealtimeState.
            if (_realtimeState == value) return;

            _realtimeState = value;
            Notify(nameof(RealtimeState));
            Notify(nameof(HasRealtimeWarning));
            Notify(nameof(RealtimeStatus));
        }
    }

    public bool HasRealtimeWarning => ChatRealtimePresentation.HasWarning(RealtimeState);
    public string? RealtimeStatus => ChatRealtimePresentation.StatusText(RealtimeState);

    // =====  Снимок экрана (двухшаговое подтверждение в одну минуту)  =====

    private byte[]? _pendingScreenshot;
    private BitmapSource? _screenshotPreview;

    public bool HasPendingScreenshot => _pendingScreenshot is not null;

    /// <summary>Снимок, который техподдержка получит на обозрение.</summary>
    public BitmapSource? ScreenshotPreview { get => _screenshotPreview; private set => Set(ref _screenshotPreview, value); }

    /// <summary>Размер и вес того, что уйдёт следом за сообщением.</summary>
    private string _screenshotInfo = string.Empty;
    public string ScreenshotInfo { get => _screenshotInfo; private set => Set(ref _screenshotInfo, value); }

    /// <summary>Снимок удержан до нажатия «Отправить» — не раньше.</summary>
    public void OfferScreenshot(byte[] png)
    {
        // Decodes the PNG once, so the preview can be shown and its pixel size reported before
        // anything is sent.
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad; // источника после этого не нужно
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        // A frozen bitmap can be read from threads other than the one that created it.
        image.Freeze();

        _pendingScreenshot = png;
        ScreenshotPreview = image;
        // Integer division: a 1,536,000-byte capture at 1920×1080 reads "1920×1080, 1500 КБ", and
        // anything under 1024 bytes shows 0 КБ.
        ScreenshotInfo = $"{image.PixelWidth}×{image.PixelHeight}, {png.Length / 1024} КБ";
        // HasPendingScreenshot is computed from the field, so it needs an explicit notification.
        Notify(nameof(HasPendingScreenshot));
    }

    public void CancelScreenshot()
    {
        _pendingScreenshot = null;
        ScreenshotPreview = null;
        ScreenshotInfo = string.Empty;
        Notify(nameof(HasPendingScreenshot));
    }

    /// <summary>
    /// Снимок уходит во вложение к сообщению. Загрузка и отправка — фоновые: нажатие «Отправить»
    /// уже вернуло управление, поэтому окно не зависает.
    /// </summary>
    public async Task ConfirmScreenshotAsync(string text)
    {
        // The held bytes are read before CancelScreenshot clears them; with nothing offered the
        // call does nothing.
        var png = _pendingScreenshot;
        if (png is null) return;

        // The offer is cleared before the upload starts, so after a failed upload nothing is
        // offered and a new capture is needed.
        CancelScreenshot();
        await SendFileAsync(
            $"screenshot-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.png",
            "image/png",
            png,
            string.IsNullOrWhiteSpace(text) ? "Снимок экрана" : text,
            "снимок экрана").ConfigureAwait(false);
    }

    // =====  Журнал работы программы (двухшаговое подтверждение)  =====

    private string? _pendingReport;

    public bool HasPendingReport => _pendingReport is not null;

    /// <summary>Текст журнала — тот самый, что уйдёт, ни буквы больше и ни буквы меньше.</summary>
    public string? ReportText => _pendingReport;

    /// <summary>Журнал удержан до нажатия «Отправить журнал» — не раньше.</summary>
    public void OfferReport(string report) => SetReport(report);

    public void CancelReport() => SetReport(null);

    /// <summary>Журнал уходит во вложение к обращению, как снимок экрана.</summary>
    public async Task ConfirmReportAsync()
    {
        // Same take-then-clear pattern as the screenshot: the text is captured and the offer
        // cleared, then SupportReport.ToFile turns the text into the bytes that are uploaded.
        var report = _pendingReport;
        if (report is null) return;

        CancelReport();
        await SendFileAsync(
            $"pomoshnik-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.txt",
            "text/plain",
            SupportReport.ToFile(report),
            "Журнал программы",
            "журнал").ConfigureAwait(false);
    }

    /// <summary>
    /// Both properties derive from this one field, so both are notified on every change, including
    /// clearing to null.
    /// </summary>
    private void SetReport(string? report)
    {
        _pendingReport = report;
        Notify(nameof(ReportText));
        Notify(nameof(HasPendingReport));
    }

    /// <summary>Загрузка фоновая, до связи вложение подождёт в памяти.</summary>
    private async Task SendFileAsync(string fileName, string contentType, byte[] content, string text, string what)
    {
        // The what argument is the noun spliced into every status line, e.g. "журнал" gives
        // "Отправляем журнал…".
        SetStatus("Отправляем " + what + "…");

        try
        {
            // The returned ticket string becomes the only attachment of an ordinary SendAsync
            // call, so the message goes through the same outbox and pending bubble as plain text.
            var ticket = await _service.Api
                .UploadAttachmentAsync(Conversation.Id, fileName, contentType, content, _stopping.Token)
                .ConfigureAwait(false);
            await SendAsync(text, new[] { ticket.Ticket }).ConfigureAwait(false);
        }
        catch (DispatcherUnavailableException)
        {
            // Only a completed upload produces a queued message. When the service is unreachable,
            // the user is told to try later and the offline flag is raised.
            SetOffline(true);
            SetStatus("Нет связи со службой поддержки. Отправить " + what + " не удалось, попробуйте позже.");
        }
        catch (DispatcherException)
        {
            SetStatus("Не удалось приложить " + what + ".");
        }
    }

    /// <summary>Запускает фоновый цикл: загрузка истории, опрос новых сообщений, доотправка очереди.</summary>
    public void Start() => _loop ??= Task.Run(() => RunAsync(_stopping.Token));

    /// <summary>Отправляет сообщение. Если сервис недоступен — ставит в очередь и не блокирует окно.</summary>
    public async Task SendAsync(string text, IReadOnlyList<string>? attachments = null)
    {
        text = text.Trim();
        // Whitespace-only text with no attachments is ignored. With attachments, empty text is
        // allowed and is queued as null.
        if (text.Length == 0 && (attachments is null || attachments.Count == 0)) return;

        // Enqueued before the bubble is added, so the bubble can take the outbox's QueuedAt;
        // MarkDelivered later finds the bubble by that time.
        var queued = _service.Outbox.Enqueue(
            Conversation.Id,
            text.Length > 0 ? text : null,
            attachments);

        Add(new ChatMessageItem
        {
            Text = text,
            IsOwn = true,
            CreatedAt = queued.QueuedAt,
            AttachmentCount = attachments?.Count ?? 0,
            IsPending = true,
        });

        // Не ждём цикла: пытаемся доставить сразу же. Пока история не загружена, доставку ведёт цикл,
        // и его будят сейчас.
        if (_historyLoaded) await FlushAsync(_stopping.Token).ConfigureAwait(false);
        else WakePolling();
    }

    // =====  Фоновый цикл  =====

    private async Task RunAsync(CancellationToken ct)
    {
        // History loads before realtime starts and before the first poll, so the poll cursor is
        // set. If loading fails, the cursor stays null for the first poll, and history loads again
        // after each wait until it succeeds.
        await LoadHistoryAsync(ct).ConfigureAwait(false);
        // A window disposed during the history load gets no realtime client that nothing would dispose.
        if (ct.IsCancellationRequested) return;
        StartRealtime();

        while (!ct.IsCancellationRequested)
        {
            // Each pass flushes queued messages before polling, so messages written here are sent
            // before newer ones are fetched.
            await FlushAsync(ct).ConfigureAwait(false);
            await PollAsync(ct).ConfigureAwait(false);

            try
            {
                // Before the realtime client exists, the Connecting interval is used.
                // ChatPollingPolicy maps the state to the wait, and a release from WakePolling
                // ends the wait early.
                var state = _realtime?.State ?? RealtimeConnectionState.Connecting;
                await _wakeUp.WaitAsync(ChatPollingPolicy.IntervalFor(state), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Dispose ends the loop quietly instead of faulting the task.
                break;
            }

            if (!_historyLoaded) await LoadHistoryAsync(ct).ConfigureAwait(false);
        }
    }

    private void StartRealtime()
    {
        _realtime = new RealtimeClient(
            token => _service.Api.GetRealtimeSubscriptionAsync(Conversation.Id, token));
        // A channel change only wakes polling; new messages are still fetched by PollAsync.
        _realtime.ChannelChanged += (_, _) => WakePolling();
        _realtime.StateChanged += OnRealtimeStateChanged;
        _realtime.Start();
    }

    private void OnRealtimeStateChanged(object? sender, EventArgs e)
    {
        if (sender is not RealtimeClient client) return;

        // The state is read and captured on the event's thread, so the UI applies the value seen
        // when the event fired.
        var state = client.State;
        // BeginInvoke does not wait for the UI thread, unlike the Invoke calls used elsewhere in
        // the class.
        _ = _ui.BeginInvoke(() => RealtimeState = state);
        WakePolling();
    }

    private void WakePolling()
    {
        // Одно отложенное пробуждение достаточно: повторные flag-сигналы не должны копиться в семафоре.
        if (_wakeUp.CurrentCount == 0) _wakeUp.Release();
    }

    private async Task LoadHistoryAsync(CancellationToken ct)
    {
        try
        {
            // Полезную нагрузку читаем вне UI-потока; окно обновляется одним invoke.
            var history = await _service.Api
                .GetMessagesAsync(Conversation.Id, cancellationToken: ct).ConfigureAwait(false);

            // Invoke blocks this background thread until the list is rebuilt, so the pending
            // bubbles added below land after the history.
            _ui.Invoke(() =>
            {
                _messages.Clear();
                foreach (var message in history) _messages.Add(ToItem(message));
            });

            // The last element becomes the cursor for later polls.
            if (history.Count > 0) _lastMessageId = history[^1].Id;

            // Сообщения, не доставленные раньше, показываем как ожидающие.
            foreach (var pending in _service.Outbox.PendingFor(Conversation.Id))
            {
                Add(new ChatMessageItem
                {
                    Text = pending.Text ?? string.Empty,
                    IsOwn = true,
                    CreatedAt = pending.QueuedAt,
                    AttachmentCount = pending.Attachments?.Count ?? 0,
                    IsPending = true,
                });
            }

            _historyLoaded = true;
            // Success clears the offline flag and recomputes Status, which shows "Отправляем…"
            // while the outbox still holds messages for this conversation.
            SetOffline(false);
        }
        catch (DispatcherUnavailableException)
        {
            SetOffline(true);
        }
        catch (DispatcherException ex)
        {
            SetStatus(ErrorText.For(ex, "Не удалось загрузить переписку."));
        }
    }

    private async Task PollAsync(CancellationToken ct)
    {
        try
        {
            var news = await _service.Api.GetMessagesAsync(Conversation.Id, _lastMessageId, ct).ConfigureAwait(false);
            if (news.Count > 0)
            {
                // The cursor advances even when every new message is one's own, so those messages
                // are not fetched again.
                _lastMessageId = news[^1].Id;
                foreach (var message in news)
                {
                    // Свои уже показаны как отправленные.
                    if (!message.IsOwn) Add(ToItem(message));
                }
            }

            SetOffline(false);
        }
        catch (DispatcherUnavailableException)
        {
            SetOffline(true);
        }
        catch (DispatcherException ex)
        {
            // Other polling errors are ignored and retried on the next pass. Only throttling shows
            // a message, and ErrorText supplies a fixed text for it, so the fallback is empty.
            if (ex.IsTooManyRequests) SetStatus(ErrorText.For(ex, string.Empty));
        }
    }

    /// <summary>Доотправляет очередь в порядке постановки. Останавливается на первой ошибке.</summary>
    private async Task FlushAsync(CancellationToken ct)
    {
        foreach (var pending in _service.Outbox.PendingFor(Conversation.Id))
        {
            try
            {
                // The same ClientMessageId goes with every attempt at a given queued message.
                await _service.Api.SendMessageAsync(
                    pending.ConversationId,
                    pending.ClientMessageId,
                    pending.Text,
                    pending.Attachments,
                    ct).ConfigureAwait(false);

                // The message is removed from the outbox before the bubble is updated, so the
                // pending count in SetOffline no longer includes it.
                _service.Outbox.MarkSent(pending.ClientMessageId);
                MarkDelivered(pending);
                SetOffline(false);
            }
            catch (DispatcherUnavailableException)
            {
                // The attempt is recorded and the pass stops, so no later message is sent ahead of
                // this one.
                _service.Outbox.MarkAttempted(pending.ClientMessageId);
                SetOffline(true);
                return;
            }
            catch (DispatcherException ex)
            {
                // Отказ не повторяем бесконечно, чтобы не упереться в лимит попыток.
                _service.Outbox.MarkAttempted(pending.ClientMessageId);
                // Returning here leaves later messages queued until the next pass, in their
                // original order.
                SetStatus(ErrorText.For(ex, "Сообщение не принято службой поддержки."));
                return;
            }
        }
    }

    private void MarkDelivered(PendingMessage pending) =>
        _ui.Invoke(() =>
        {
            // The bubble is found by IsPending and matching QueuedAt, and the first match is
            // replaced. ToList copies the items so FindIndex can be used.
            var index = _messages.ToList().FindIndex(
                m => m.IsPending && m.CreatedAt == pending.QueuedAt);

            if (index >= 0)
            {
                // Пузырь неизменяемый — заменяем целиком, индикация на нём обновляется сама.
                var old = _messages[index];
                _messages[index] = new ChatMessageItem
                {
                    Text = old.Text,
                    IsOwn = true,
                    CreatedAt = old.CreatedAt,
                    AttachmentCount = old.AttachmentCount,
                    IsPending = false,
                };
            }
        });

    // =====  Служебное  =====

    private static ChatMessageItem ToItem(Message message) => new()
    {
        Text = message.Text ?? string.Empty,
        IsOwn = message.IsOwn,
        CreatedAt = message.CreatedAt,
        SenderName = message.SenderName,
        AttachmentCount = message.Attachments?.Count ?? 0,
    };

    /// <summary>
    /// Every list change goes through Invoke, because an ObservableCollection bound to the view
    /// must be changed on its UI thread.
    /// </summary>
    private void Add(ChatMessageItem item) => _ui.Invoke(() => _messages.Add(item));

    private void SetOffline(bool offline) =>
        _ui.Invoke(() =>
        {
            IsOffline = offline;

            // Going online replaces any earlier status: Status becomes "Отправляем…" while this
            // conversation has queued messages, or empty otherwise.
            Status = offline
                ? "Нет связи со службой поддержки. Сообщения отправятся, когда связь восстановится."
                : _service.Outbox.PendingFor(Conversation.Id).Count > 0 ? "Отправляем…" : string.Empty;
        });

    private void SetStatus(string status) => _ui.Invoke(() => Status = status);

    /// <summary>
    /// CallerMemberName supplies the calling property's name; equal values raise nothing.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Notify(name);
    }

    private void Notify(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose()
    {
        // Cancelling first signals the loop and any uploads. The realtime client is then
        // unsubscribed and disposed synchronously, which blocks the caller until that finishes.
        _stopping.Cancel();
        if (_realtime is not null)
        {
            _realtime.StateChanged -= OnRealtimeStateChanged;
            _realtime.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        _stopping.Dispose();
        _wakeUp.Dispose();
    }
}
