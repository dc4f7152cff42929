/*
 * Code-behind for the main window: it mirrors the background agent's state into a ShellViewModel,
 * loads the device profile and conversation list from the dispatcher client, and reports when the
 * engineer's latest message in the open chat is actually on screen. Agent snapshots may come from
 * another thread and are posted to the UI thread. Everything else runs on the UI thread, including
 * the busy and confirmation flags. On Loaded, and again after registration, RefreshAsync runs
 * before the profile timer starts, so the first timed profile reload comes one interval later.
 * OpenConversation hands an unknown id to the next RefreshAsync through _pendingConversation. The
 * chat subscription in _observedChat always follows ShellViewModel.Chat.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using CalsaZa.Agent;
using CalsaZa.Dispatcher;
using CalsaZa.Remote.Session;
using CalsaZa.Setup;
using CalsaZa.Update;

namespace CalsaZa.App;

/// <summary>
/// Main window of the visible program. Interface independent from agent:
/// it observes it and may ask for help, but does not drive it.
/// <para>
/// The appearance lives in MainWindow.xaml; code behind wires the observed
/// services, reacts to agent updates on the UI thread and talks to the Dispatcher
/// through it. When the computer is not yet connected to the service the window
/// keeps working in a reduced mode.
/// </para>
/// </summary>
public partial class MainWindow : Window
{
    // WebView2 runtime download from Microsoft. The program only opens the link
    // in the browser; the user runs the downloaded installer.
    private const string ComponentDownload =
        "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    // The device profile is refreshed about once in 10 minutes while the window
    // is open (and once when it is loaded).
    private static readonly TimeSpan ProfileRefreshInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Subscribed to in the constructor and unsubscribed in OnClosed. The event keeps a reference
    /// to this window through the handler for as long as the subscription lasts.
    /// </summary>
    private readonly AgentMonitor _monitor;
    private readonly DispatcherService _dispatcher;
    private readonly SetupService _setup;
    private readonly ShellViewModel _model;
    /// <summary>
    /// Started after the first RefreshAsync (on Loaded and after registration) and stopped in
    /// OnClosed.
    /// </summary>
    private readonly DispatcherTimer _profileTimer;
    /// <summary>
    /// Shared by enable and disable admin help, so a second click during a pending elevation
    /// request is ignored.
    /// </summary>
    private bool _setupBusy;
    /// <summary>
    /// Set and cleared only on the UI thread, because DispatcherTimer ticks run there, so the
    /// check-and-set in RefreshProfileAsync cannot race.
    /// </summary>
    private bool _profileRefreshBusy;

    /// <param name="monitor">Background agent provider.</param>
    /// <param name="dispatcher">Dispatcher client; may be not activated.</param>
    /// <param name="setup">Two modes and agent's postponed setup.</param>
    public MainWindow(AgentMonitor monitor, DispatcherService dispatcher, SetupService setup)
    {
        // Must run first, because NewConversation, Registration and the buttons are XAML-named
        // fields that stay null until it has run.
        InitializeComponent();
        _monitor = monitor;
        _dispatcher = dispatcher;
        _setup = setup;
        // The second argument is the window's WPF Dispatcher property, not the dispatcher service
        // parameter; the two names only look alike.
        _model = new ShellViewModel(dispatcher, Dispatcher);

        DataContext = _model;
        RefreshSetupState();
        // Subscribing before applying Current means a change that lands in between is queued and
        // applied after the initial snapshot. In the opposite order, that change could be lost.
        _monitor.Changed += OnAgentChanged;
        _model.Apply(_monitor.Current);
        NewConversation.Attach(dispatcher);
        NewConversation.Created += OnConversationCreated;
        // Cancelling only hides the pane; no conversation list reload happens.
        NewConversation.Cancelled += (_, _) => _model.IsCreatingConversation = false;
        Registration.Attach(dispatcher);
        Registration.Registered += OnRegistered;
        _profileTimer = new DispatcherTimer { Interval = ProfileRefreshInterval };
        // A tick that fires while the previous profile request is still awaiting returns at once
        // through _profileRefreshBusy.
        _profileTimer.Tick += async (_, _) => await RefreshProfileAsync();
        // A message from the engineer may arrive while the chat is already open. That's why
        // we watch the chat: every change of the open chat, activation of the window and
        // each new message is a reason to report what is now on screen.
        _model.PropertyChanged += OnModelPropertyChanged;
        // Activation can bring an already open chat into view, so it counts as "seen".
        Activated += (_, _) => ReportSeen();
        Loaded += async (_, _) =>
        {
            // The first profile load happens here, so the timer is started only afterwards.
            await RefreshAsync();
            _profileTimer.Start();
        };
    }

    /// <summary>
    /// Fits the window into the work area. The minimum sizes are lowered before Width and Height,
    /// because WPF would otherwise push the size back up to the minimum. For example, with a work
    /// area 1366 wide and Left = 1000, Width stays 900 and Left becomes min(1000, 1366 − 900) =
    /// 466.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var area = SystemParameters.WorkArea;
        MinWidth = Math.Min(MinWidth, area.Width);
        MinHeight = Math.Min(MinHeight, area.Height);
        Width = Math.Min(Width, area.Width);
        Height = Math.Min(Height, area.Height);
        Left = Math.Max(area.Left, Math.Min(Left, area.Right - Width));
        Top = Math.Max(area.Top, Math.Min(Top, area.Bottom - Height));
    }

    /// <summary>
    /// The event may fire off the UI thread, so the snapshot is applied through BeginInvoke. Posts
    /// at the same priority are applied in the order they were made.
    /// </summary>
    private void OnAgentChanged(object? sender, AgentSnapshot snapshot)
        => Dispatcher.BeginInvoke(() => _model.Apply(snapshot));

    /// <summary>
    /// Remote access reported session request. On UI thread.
    /// </summary>
    public void ApplyRemoteSession(ConsentRequest? request) => _model.ApplyRemote(request);

    /// <summary>
    /// Is remote access unavailable because the WebView2 component is missing.
    /// On UI thread.
    /// </summary>
    public void ApplyRemoteAvailability(bool componentMissing) => _model.ComponentMissing = componentMissing;

    /// <summary>
    /// Update check found a new version (or none). On UI thread.
    /// </summary>
    public void ApplyNewVersion(ReleaseVersion? version) => _model.ApplyNewVersion(version);

    /// <summary>
    /// The notice tells the user what to do next whether or not the shell managed to open the link.
    /// </summary>
    private void OnGetComponent(object sender, RoutedEventArgs e)
        => _model.ComponentNotice = TryOpen(ComponentDownload)
            ? "Браузер скачивает файл MicrosoftEdgeWebview2Setup.exe. Откройте его и дождитесь окончания установки — это сообщение исчезнет само."
            : "Не удалось открыть браузер. Сообщите об этом в переписке.";

    private void OnGetNewVersion(object sender, RoutedEventArgs e)
    {
        TryOpen(ClientUpdates.DownloadPage);
    }

    /// <summary>
    /// Opens the address through the shell. Returns <see langword="false"/> when it
    /// could not be started (<see cref="ProcessStartInfo.UseShellExecute"/>).
    /// </summary>
    private static bool TryOpen(string address)
    {
        // Only Win32Exception and InvalidOperationException become false; any other exception from
        // Process.Start propagates to the caller.
        try
        {
            Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Shows user a brief message. Marshals to UI thread.
    /// </summary>
    public void ShowNotice(string text)
        => Dispatcher.BeginInvoke(() =>
        {
            // The LastAction text block sits inside the Conversations panel, which is visible only
            // in that section, so the section is switched first to make the notice readable.
            _model.Section = ShellSection.Conversations;
            _model.LastAction = text;
        });

    /// <summary>
    /// Fires when the latest message from the engineer in the open conversation is on
    /// screen - either at once or when the chat or the window comes into view.
    /// <para>
    /// Window does not publish messages; it only reports what user has just read.
    /// </para>
    /// </summary>
    public event EventHandler<ConversationSeenEventArgs>? ConversationSeen;

    /// <summary>
    /// Is window currently showing conversation <paramref name="conversationId"/> - window is
    /// active, on screen and chat of this very conversation is open.
    /// </summary>
    public bool IsConversationOnScreen(Guid conversationId)
        => IsVisible && IsActive && WindowState != WindowState.Minimized
            && _model.ShowChat && _model.Chat is { } chat && chat.Conversation.Id == conversationId;

    /// <summary>
    /// Opens <see cref="ShellSection.Conversations"/> and exact conversation window directly if it
    /// received. Unknown identifier means that conversation was just created and will
    /// appear in next list refresh.
    /// </summary>
    public void OpenConversation(Guid? conversationId)
    {
        _model.Section = ShellSection.Conversations;
        // Hides the creation pane, which would otherwise cover the conversation list.
        _model.IsCreatingConversation = false;
        if (conversationId is null)
            return;
        // Looks only in the list already loaded; nothing is fetched here.
        var known = _model.Conversations.FirstOrDefault(c => c.Id == conversationId);
        if (known is not null)
        {
            _model.SelectedConversation = known;
            // Reports right away in case the selected chat is already open and the window is
            // active.
            ReportSeen();
            return;
        }

        // Left for RefreshAsync to pick up. Before the window is loaded, the Loaded handler's
        // RefreshAsync consumes it instead.
        _pendingConversation = conversationId;
        if (IsLoaded)
            _ = RefreshAsync();
    }

    /// <summary>
    /// Set only by OpenConversation and cleared by RefreshAsync once the list is loaded; a newer
    /// OpenConversation call overwrites an unconsumed id.
    /// </summary>
    private Guid? _pendingConversation;

    /// <summary>
    /// Chat whose message collection we are subscribed to. <see cref="ShellViewModel.Chat"/> raises no
    /// events for its collection, so we subscribe to the collection of this particular chat.
    /// </summary>
    private ChatViewModel? _observedChat;

    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a switch of the chat object or of its visibility can change what is on screen;
        // other properties are ignored.
        if (e.PropertyName != nameof(ShellViewModel.Chat) && e.PropertyName != nameof(ShellViewModel.ShowChat))
            return;

        // Moves the CollectionChanged subscription to the new chat and drops the old one, so
        // messages arriving in a chat no longer shown trigger nothing.
        if (!ReferenceEquals(_observedChat, _model.Chat))
        {
            if (_observedChat is not null)
                _observedChat.Messages.CollectionChanged -= OnChatMessagesChanged;

            _observedChat = _model.Chat;
            if (_observedChat is not null)
                _observedChat.Messages.CollectionChanged += OnChatMessagesChanged;
        }

        // Runs even when the chat object is unchanged, for instance when only ShowChat turned on.
        ReportSeen();
    }

    /// <summary>
    /// Any change of the collection, including removals and resets, rechecks what is on screen.
    /// </summary>
    private void OnChatMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e) => ReportSeen();

    private void ReportSeen()
    {
        // Nothing is reported unless IsConversationOnScreen holds: visible, active, not minimized
        // and showing this very chat.
        if (_model.Chat is not { } chat || !IsConversationOnScreen(chat.Conversation.Id))
            return;

        // Takes the newest message not written by the user. With messages [engineer at t1, own at
        // t2] it reports t1; a chat holding only the user's own messages raises nothing.
        var theirs = chat.Messages.LastOrDefault(m => !m.IsOwn);
        if (theirs is not null)
            ConversationSeen?.Invoke(this, new ConversationSeenEventArgs(chat.Conversation.Id, theirs.CreatedAt));
    }

    /// <summary>
    /// Loads conversation list from service. If we haven't activated yet, we say so -
    /// an engineer shouldn't stare at empty list and not know there's no connection.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Runs before the activation check, so bindings that depend on activation, such as the
        // registration pane, update even on the early return.
        _model.NotifyActivationChanged();

        if (!_dispatcher.IsActivated)
        {
            _model.LastAction = "Компьютер ещё не подключён к службе поддержки.";
            return;
        }

        // Clears a message left by a previous failed refresh.
        _model.LastAction = string.Empty;
        try
        {
            // Device profile first, then the conversation list.
            _model.ApplyProfile(await _dispatcher.Api.GetProfileAsync());
            // The pending id is looked up only after this new list is applied; it is consumed even
            // when no match is found.
            _model.ApplyConversations(await _dispatcher.Api.GetConversationsAsync());
            if (_pendingConversation is { } pending)
            {
                _pendingConversation = null;
                var match = _model.Conversations.FirstOrDefault(c => c.Id == pending);
                if (match is not null)
                    _model.SelectedConversation = match;
            }
            // When nothing is selected, including after a pending id that was not found, the first
            // conversation is opened.
            if (_model.SelectedConversation is null && _model.Conversations.Count > 0)
                _model.SelectedConversation = _model.Conversations[0];
        }
        catch (DispatcherUnavailableException)
        {
            // Connection loss gets its own text. Other DispatcherException cases get a text from
            // ErrorText.For with the fallback given here; exceptions of other types are not
            // caught.
            _model.LastAction = "Нет связи со службой поддержки.";
        }
        catch (DispatcherException ex)
        {
            _model.LastAction = ErrorText.For(ex, "Не удалось загрузить обращения.");
        }
    }

    /// <summary>
    /// Quiet periodic refresh of the device profile only. Doesn't touch the conversation list.
    /// Lost connection is another matter: <see cref="RefreshAsync"/> will cope with it by itself.
    /// </summary>
    private async Task RefreshProfileAsync()
    {
        // Skip while the previous refresh is still running.
        if (_profileRefreshBusy || !_dispatcher.IsActivated)
            return;

        // Raised before the await, so ticks that arrive while the request is pending skip.
        _profileRefreshBusy = true;
        try
        {
            // On failure the last applied profile stays in the model.
            _model.ApplyProfile(await _dispatcher.Api.GetProfileAsync());
        }
        catch (Exception ex) when (ex is DispatcherException or DispatcherUnavailableException)
        {
            // Window can be open for a long time; next tick will try again.
        }
        finally
        {
            // Cleared in finally, so one failed request does not block every later tick.
            _profileRefreshBusy = false;
        }
    }

    /// <summary>
    /// Computer is just registered - reloads the data, starts the profile refresh and
    /// tells which organization it is connected to.
    /// </summary>
    private async void OnRegistered(object? sender, Organization? organization)
    {
        // The message is set after the refresh because RefreshAsync clears LastAction. Set
        // earlier, it would vanish at once.
        await RefreshAsync();
        _profileTimer.Start();
        // A null organization gets fixed text without an organization name.
        _model.LastAction = organization is null
            ? "Компьютер подключён к службе поддержки Альфасервис."
            : $"Компьютер подключён. Организация: {organization.DisplayName}";
    }

    /// <summary>
    /// Dispatcher reported that the credential of this machine was rejected. Shows the
    /// connection card instead of conversations, so the user won't see outdated
    /// conversations from an organization we are no longer bound to.
    /// </summary>
    public void OnDeviceRevoked() => _model.NotifyActivationChanged();

    /// <summary>
    /// First click asks for confirmation, second actually disconnects.
    ///
    /// <para>
    /// <see cref="DispatcherService.RevokeAsync"/> can throw: if dispatcher didn't respond, the service
    /// learns about the disconnection later. Window state is refreshed in any case.
    /// </para>
    /// </summary>
    private bool _revokeConfirming;

    private async void OnRevoke(object sender, RoutedEventArgs e)
    {
        // The first click only arms the confirmation and changes the button label; nothing is
        // sent.
        if (!_revokeConfirming)
        {
            _revokeConfirming = true;
            RevokeButton.Content = "Да, отключить";
            _model.RevokeNotice = "После отключения обращаться в поддержку из программы будет нельзя, пока вы не подключите компьютер заново.";
            return;
        }

        // Disabled during the await so a third click cannot start a second revoke.
        RevokeButton.IsEnabled = false;
        _model.RevokeNotice = "Отключаем…";
        try
        {
            await _dispatcher.RevokeAsync();
            _model.RevokeNotice = string.Empty;
        }
        catch (Exception)
        {
            _model.RevokeNotice = "Компьютер отключён. Служба поддержки узнает об этом позже.";
        }
        finally
        {
            // Both outcomes restore the initial two-click state. NotifyActivationChanged then lets
            // bindings that depend on activation, such as the registration pane, show the new
            // state.
            _revokeConfirming = false;
            RevokeButton.Content = "Отключить компьютер";
            RevokeButton.IsEnabled = true;
            _model.NotifyActivationChanged();
        }
    }

    /// <summary>
    /// Whether the program stays after a reboot and the state of the background agent.
    /// Reads regular files - without elevation-related requests.
    /// </summary>
    private void RefreshSetupState() => _model.ApplySetup(_setup.SurvivesReboot, _setup.AgentState);

    /// <summary>
    /// Saves a copy of the program on the computer; when running as the installer,
    /// restarts itself from that copy.
    /// </summary>
    private void OnKeepOnComputer(object sender, RoutedEventArgs e)
    {
        // A null result means the copy could not be saved; the non-null result is what Relaunch is
        // given.
        var saved = _setup.KeepOnComputer();
        if (saved is null)
        {
            _model.SetupNotice = "Не удалось сохранить программу на компьютере.";
            return;
        }

        // Refreshed before branching, so the setup state is current even when the window stays
        // open.
        RefreshSetupState();
        if (_setup.Mode == RunMode.Portable)
        {
            _model.SetupNotice = "Программа сохранена. Перезапускаем…";
            // The saved copy is started before this process shuts down.
            SetupService.Relaunch(saved);
            System.Windows.Application.Current.Shutdown();
        }
        else
            _model.SetupNotice = "Программа останется на компьютере.";
    }

    /// <summary>
    /// First click asks for confirmation, second removes the program files and shortcut.
    /// </summary>
    private bool _removeConfirming;

    private void OnRemoveFromComputer(object sender, RoutedEventArgs e)
    {
        // Checked at each click, before RemoveFromComputer runs, so the warning text and the
        // shutdown decision use the same mode.
        var closingWindow = _setup.Mode == RunMode.Installed;
        if (!_removeConfirming)
        {
            _removeConfirming = true;
            RemoveButton.Content = "Да, убрать";
            _model.SetupNotice = closingWindow
                ? "Программа закроется, её файлы и ярлык будут удалены."
                : "Файлы программы и ярлык будут удалены.";
            return;
        }

        // Disarmed before removal, so the next click asks for confirmation again.
        _removeConfirming = false;
        RemoveButton.Content = "Убрать с компьютера";
        _setup.RemoveFromComputer();

        // In Installed mode the running copy was just removed, so the application shuts down
        // instead of refreshing state.
        if (closingWindow)
        {
            // Removing running copy user sees as "closed".
            System.Windows.Application.Current.Shutdown();
            return;
        }
        // In the other modes the window stays, and the shown setup state is reread from the files.
        RefreshSetupState();
        _model.SetupNotice = "Программа убрана с компьютера.";
    }

    /// <summary>
    /// Asks Windows for permission and sets up the background agent so the engineer can
    /// help also when administrator rights are requested.
    /// </summary>
    private async void OnEnableAdminHelp(object sender, RoutedEventArgs e)
    {
        // XAML wires two buttons, the enable button and the re-enable button, to this handler, and
        // the same flag guards OnDisableAdminHelp.
        if (_setupBusy)
            return;

        _setupBusy = true;
        _model.SetupNotice = "Запрашиваем разрешение Windows. Это может занять минуту…";

        // The resolved provisioning is passed in; a computer without it yields
        // SetupOutcome.NotProvisioned.
        var provisioning = ProvisioningSource.Resolve();
        var result = await _setup.EnableAdminHelpAsync(provisioning);

        // Cleared once an outcome is returned, then the setup state is reread because the request
        // may have changed it.
        _setupBusy = false;
        RefreshSetupState();
        // Any outcome not listed falls to the generic failure text.
        _model.SetupNotice = result switch
        {
            SetupOutcome.Done => "Готово. Инженер сможет помочь и при запросах прав администратора.",
            SetupOutcome.Declined => "Вы отказали в разрешении. Ничего не изменилось.",
            SetupOutcome.AgentMissing => "Эта сборка программы не умеет включать постоянную связь.",
            SetupOutcome.NotProvisioned => "Компьютер ещё не получил настройки службы поддержки.",
            _ => "Не удалось включить постоянную связь. Сообщите об этом в поддержку.",
        };
    }

    private async void OnDisableAdminHelp(object sender, RoutedEventArgs e)
    {
        if (_setupBusy)
            return;

        _setupBusy = true;
        _model.SetupNotice = "Запрашиваем разрешение Windows. Это может занять минуту…";
        var result = await _setup.DisableAdminHelpAsync();

        _setupBusy = false;
        RefreshSetupState();
        // Declined and Done get their own texts; any other outcome is reported as a failure.
        _model.SetupNotice = result == SetupOutcome.Declined
            ? "Вы отказали в разрешении. Ничего не изменилось."
            : result == SetupOutcome.Done
            ? "Постоянная связь отключена."
            : "Не удалось отключить постоянную связь.";
    }

    // Standard RoutedEventArgs matches delegate RoutedEventHandler — wired in XAML.
    private void OnSectionConversations(object sender, RoutedEventArgs e) => _model.Section = ShellSection.Conversations;
    /// <summary>
    /// Each section handler only sets Section; the XAML triggers collapse every other panel.
    /// </summary>
    private void OnSectionRemoteAccess(object sender, RoutedEventArgs e) => _model.Section = ShellSection.RemoteAccess;
    private void OnSectionContacts(object sender, RoutedEventArgs e) => _model.Section = ShellSection.Contacts;
    private void OnSectionAbout(object sender, RoutedEventArgs e) => _model.Section = ShellSection.About;

    private async void OnRequestHelp(object sender, RoutedEventArgs e)
    {
        // Disabled until the request finishes, so one click sends one request.
        HelpButton.IsEnabled = false;
        _model.LastAction = "Отправляем запрос…";
        try
        {
            var text = $"Запрос помощи с компьютера {Environment.MachineName}";
            // False means the agent could not deliver, which is reported as no connection. An
            // exception gets a separate retry-later text.
            var delivered = await _monitor.RequestHelpAsync(text);
            _model.LastAction = delivered
                ? "Запрос отправлен. Инженер свяжется с вами."
                : "Не удалось отправить: нет связи со службой поддержки.";
        }
        catch (Exception)
        {
            _model.LastAction = "Не удалось отправить запрос. Попробуйте позже.";
        }
        finally
        {
            HelpButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Inactive program doesn't create a conversation - there is no device and there is no organization to query, dispatcher would just refuse.
    /// We say so and stay on the page so the user can act
    /// from link in mail.
    /// </summary>
    private void OnNewConversation(object sender, RoutedEventArgs e)
    {
        // Without activation the section is left unchanged and the creation pane stays hidden.
        if (!_dispatcher.IsActivated)
        {
            _model.LastAction = "Компьютер ещё не подключён к службе поддержки. Откройте персональную ссылку из письма.";
            return;
        }

        _model.Section = ShellSection.Conversations;
        // Shows the creation pane over the list inside the Conversations panel.
        _model.IsCreatingConversation = true;
    }

    /// <summary>
    /// Updates conversation list and immediately opens the conversation the user
    /// just created.
    /// </summary>
    private async void OnConversationCreated(object? sender, Conversation conversation)
    {
        // The pane is hidden before the reload so the list it covers becomes visible.
        _model.IsCreatingConversation = false;
        await RefreshAsync();

        // Overrides any selection RefreshAsync made. If the new conversation is not yet in the
        // reloaded list, the object received from the pane is selected instead.
        _model.SelectedConversation = _model.Conversations.FirstOrDefault(c => c.Id == conversation.Id)
            ?? conversation;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops ticks that would otherwise keep calling the dispatcher after the window has
        // closed.
        _profileTimer.Stop();
        // The monitor is passed in from outside, so this unsubscription drops its reference to the
        // closed window.
        _monitor.Changed -= OnAgentChanged;
        _model.PropertyChanged -= OnModelPropertyChanged;
        if (_observedChat is not null)
        {
            _observedChat.Messages.CollectionChanged -= OnChatMessagesChanged;
            _observedChat = null;
        }
        // Disposed only after every subscription to the model and its chat has been removed.
        _model.Dispose();
        base.OnClosed(e);
    }
}

/// <summary>
/// Toast message headline for one conversation. <paramref name="ConversationId"/> lets
/// reveal exact conversation when clicking notification, not list as a whole.
/// </summary>
public sealed record MessageNotification(string Title, string Text, Guid? ConversationId = null);

/// <summary>
/// New messages for user in one conversation.
/// </summary>
public sealed record ConversationNews(Conversation Conversation, IReadOnlyList<Message> Messages);
