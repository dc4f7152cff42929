/*
 * Runs the tray helper's whole lifetime. At startup it takes one of these routes: an elevated
 * install or removal that exits with that call's result, a hand-over through Replacement,
 * deferring to an instance that is already running, or wiring and starting the agent monitor,
 * dispatcher service, message watcher, remote assistance and update checks. Events from these
 * components are posted onto the WPF dispatcher before they touch the window or the tray. State
 * that arrives while no window exists is kept in fields and replayed when the window is built.
 * OnExit detaches handlers and disposes each component.
 */
using System.Windows;
using System.Windows.Threading;
using CalsaZa.Agent;
using CalsaZa.Remote.Session;
using CalsaZa.Update;
using CalsaZa.Setup;
using CalsaZa.Dispatcher;
using Forms = System.Windows.Forms;

namespace CalsaZa.App;

public partial class App : System.Windows.Application, IMessageNotifier
{
    private const string AppId = "MIT-Pomoshnik";

    private AgentMonitor? _monitor;
    private AgentSnapshot _agentSnapshot = AgentSnapshot.Empty;
    private DispatcherService? _dispatcher;
    private SetupService? _setup;
    private SingleInstance? _instance;
    private Forms.NotifyIcon? _tray;
    private MainWindow? _window;
    private MessageWatcher? _watcher;
    private Remote.RemoteAssistance? _remote;
    private ClientUpdates? _updates;
    private ReleaseVersion? _newVersion;
    private ConsentRequest? _remoteSession;
    private Guid? _notificationTarget;

    /// <summary>
    /// The order matters: the elevated action, the replacement and the single-instance check each
    /// end startup before any component is created.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var options = StartupOptions.Parse(e.Args);
        if (options.RequiresElevation)
        {
            // The int returned by the elevated install or removal becomes the process exit code.
            Shutdown(options.Action == StartupAction.InstallAgent
                ? SetupService.InstallAgentElevated(options)
                : SetupService.RemoveAgentElevated());
            return;
        }

        _instance = new SingleInstance();
        // The instance is passed by ref, so the check below uses whatever Run leaves in the field;
        // a true result ends this process.
        if (Replacement.Run(ref _instance, new SelfInstaller(), Environment.ProcessPath ?? string.Empty))
        {
            Shutdown();
            return;
        }

        // A second launch signals the running instance, which shows its window through
        // ActivationRequested, and then exits.
        if (!_instance.IsFirst)
        {
            _instance.SignalExisting();
            Shutdown();
            return;
        }

        _instance.ActivationRequested += (_, _) => Dispatcher.BeginInvoke(ShowMainWindow);
        _instance.ExitRequested += (_, _) => Dispatcher.BeginInvoke(() => Shutdown());
        _instance.Listen();

        // May be null; the same value goes to both the monitor and the setup service.
        var serverHost = Environment.GetEnvironmentVariable("CALSAZA_SERVER_HOST");

        _monitor = new AgentMonitor(AppId, serverHost);
        _monitor.Changed += OnAgentChanged;
        _monitor.Start();

        _dispatcher = new DispatcherService();
        _dispatcher.DeviceRevoked += OnDeviceRevoked;
        _setup = new SetupService(serverHost);
        _tray = CreateTrayIcon();
        // The callback lets the watcher ask whether a conversation is currently shown in the
        // window.
        _watcher = MessageWatcher.Create(_dispatcher, this, IsConversationOnScreen);
        _dispatcher.Deactivated += OnDeactivated;
        // The lambda reads IsActivated at call time rather than capturing the state once.
        _remote = new Remote.RemoteAssistance(new DeviceRemoteAssistantApi(_dispatcher.Api), () => _dispatcher.IsActivated);
        _remote.SessionChanged += OnRemoteSessionChanged;
        _remote.SessionEnded += message => ShowTrayMessage("Удалённое подключение", message, target: null);

        _remote.AvailabilityChanged += () => _window?.ApplyRemoteAvailability(
            _remote.IsComponentMissing);

        _watcher.ChannelChanged += _remote.Wake;
        _updates = new ClientUpdates();
        _updates.Found += version =>
        {
            _newVersion = version;
            _window?.ApplyNewVersion(version);
        };
        // Before deactivation any remote session ends as ClientStopped; OnDeactivated later ends it
        // as DeviceDisconnected.
        _dispatcher.Deactivating += (_, _) => _remote?.End(RemoteEndReason.ClientStopped);
        // Starts come after every handler is attached, so the first events already have
        // subscribers.
        _watcher.Start();
        _remote.Start();
        _updates.Start();

        if (!options.StartInTray)
            ShowMainWindow();

        // Fire-and-forget: ActivateAsync reports failures through notices instead of throwing.
        // When the app starts in the tray there is no window, so the notices are not shown.
        if (options.InstallationToken is not null)
            _ = ActivateAsync(options.InstallationToken);
    }

    private async Task ActivateAsync(string installationToken)
    {
        // An already-used token gets its own message and any other exception gets a generic one;
        // success text includes the organization name only when one is returned.
        try
        {
            if (_dispatcher is null)
                return;

            var organization = await _dispatcher.ActivateAsync(installationToken);
            // Wakes the watcher so it can start working for the newly activated device.
            _watcher?.Wake();
            if (_window is not null)
            {
                await _window.RefreshAsync();
                _window.ShowNotice(organization is null
                    ? "Компьютер подключён к службе поддержки КВАРЦ."
                    : $"Компьютер подключён к службе поддержки КВАРЦ. Организация: {organization.DisplayName}");
            }
        }
        catch (DispatcherException error) when (error.IsAlreadyActivated)
        {
            _window?.ShowNotice("Эта ссылка подключения уже была использована. Если компьютер ещё не подключён, запросите новую ссылку в службе поддержки.");
        }
        catch (Exception)
        {
            _window?.ShowNotice("Не удалось подключить компьютер к службе поддержки. Попробуйте позже.");
        }
    }

    private void OnDeviceRevoked(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            _window?.OnDeviceRevoked();
            _window?.ShowNotice("Компьютер отключён от службы поддержки КВАРЦ. Чтобы снова обращаться в поддержку, подключите его заново.");
        });
    }

    private void OnDeactivated(object? sender, EventArgs e)
    {
        _watcher?.ResetAsync();
        // Ending the session is posted to the UI thread, while the watcher reset runs on the
        // calling thread.
        Dispatcher.BeginInvoke(() => _remote?.End(RemoteEndReason.DeviceDisconnected));
    }

    private void OnRemoteSessionChanged(ConsentRequest? request)
    {
        // Kept so that a window created later can be given the current session.
        _remoteSession = request;
        _window?.ApplyRemoteSession(request);
        UpdateTrayText();
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // A Windows logoff or shutdown ends any remote session with its own reason before the
        // session ends.
        _remote?.Shutdown(RemoteEndReason.UserLogoff);
        base.OnSessionEnding(e);
    }

    /// <summary>
    /// Blocks the calling thread for up to two seconds while the UI thread answers; with no window
    /// the answer is false.
    /// </summary>
    private bool IsConversationOnScreen(Guid conversationId) =>
        Dispatcher.Invoke(
            () => _window?.IsConversationOnScreen(conversationId) ?? false,
            DispatcherPriority.Normal,
            CancellationToken.None,
            TimeSpan.FromSeconds(2));

    void IMessageNotifier.Show(MessageNotification notification)
    {
        Dispatcher.BeginInvoke(() => ShowTrayMessage(notification.Title, notification.Text, notification.ConversationId));
    }

    private void ShowTrayMessage(string title, string text, Guid? target)
    {
        if (_tray is null)
        {
            return;
        }

        // Only the latest target is kept, so clicking opens the conversation of the most recent
        // balloon; remote-session messages set it to null.
        _notificationTarget = target;
        // The timeout is in milliseconds.
        _tray.ShowBalloonTip(10000, title, text, Forms.ToolTipIcon.None);
    }

    private void OnNotificationClicked(object? sender, EventArgs e)
    {
        // Read and cleared so a later click on another balloon does not reuse a stale target.
        var target = _notificationTarget;
        _notificationTarget = null;
        ShowMainWindow();
        _window?.OpenConversation(target);
    }

    private Forms.NotifyIcon CreateTrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Открыть", image: null, (_, _) => ShowMainWindow());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Выход", image: null, (_, _) => Shutdown());

        var tray = new Forms.NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = "КВАРЦ Помощник",
            Visible = true,
            ContextMenuStrip = menu
        };
        tray.DoubleClick += (_, _) => ShowMainWindow();
        tray.BalloonTipClicked += OnNotificationClicked;
        return tray;
    }

    private static System.Drawing.Icon LoadTrayIcon()
    {
        var location = new Uri("pack://application:,,,/Resources/mitok-smile.ico");
        using var stream = GetResourceStream(location).Stream;
        return new System.Drawing.Icon(stream);
    }

    private void ShowMainWindow()
    {
        // Does nothing until OnStartup has created all three services.
        if (_monitor is null || _dispatcher is null || _setup is null)
        {
            return;
        }

        if (_window is null)
        {
            _window = new MainWindow(_monitor, _dispatcher, _setup);
            // Closing drops the reference, so the next call builds a fresh window.
            _window.Closed += (_, _) => _window = null;
            _window.ConversationSeen += OnConversationSeen;
            // Replays remembered state so the new window matches the current remote session,
            // availability and update.
            _window.ApplyRemoteSession(_remoteSession);
            _window.ApplyRemoteAvailability(
            _remote?.IsComponentMissing ?? false);
            _window.ApplyNewVersion(_newVersion);
        }

        _window.Show();
        if (_window.WindowState == WindowState.Minimized)
        {
            _window.WindowState = WindowState.Normal;
        }

        _window.Activate();
    }

    private void OnConversationSeen(object? sender, ConversationSeenEventArgs e)
    {
        _watcher?.MarkSeen(e.ConversationId, e.SeenUntil);
    }

    private void OnAgentChanged(object? sender, AgentSnapshot snapshot)
    {
        Dispatcher.BeginInvoke(() =>
        {
            _agentSnapshot = snapshot;
            UpdateTrayText();
        });
    }

    private void UpdateTrayText()
    {
        if (_tray is null)
        {
            return;
        }

        // A remote session takes priority over connection state. Example: no consent request,
        // HasActiveSession false and Connected true give the connected text.
        _tray.Text = _remoteSession is not null
                     || _agentSnapshot is { HasActiveSession: true } ? "КВАРЦ Помощник: идёт удалённое подключение"
                : _agentSnapshot?.Connection is { Connected: true } ? "КВАРЦ Помощник: подключён к поддержке"
                : "КВАРЦ Помощник: нет соединения";
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _remote?.Dispose();
        _updates?.Dispose();
        _watcher?.Dispose();
        if (_tray is not null)
        {
            _tray.Visible = false;
            _tray.Dispose();
        }

        if (_monitor is not null)
        {
            // Detached before disposal so no late change is posted during shutdown; the async
            // dispose is waited on synchronously.
            _monitor.Changed -= OnAgentChanged;
            _monitor.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        if (_dispatcher is not null)
        {
            _dispatcher.DeviceRevoked -= OnDeviceRevoked;
            _dispatcher.Deactivated -= OnDeactivated;
            _dispatcher.Dispose();
        }

        _instance?.Dispose();
        base.OnExit(e);
    }
}
