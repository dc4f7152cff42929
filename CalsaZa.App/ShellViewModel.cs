/*
 * The main window's state: the current section, the one-line notices, the conversation list with
 * the selected conversation and its chat, the device profile shown under Contacts, and one status
 * line each for the agent connection, the setup state, the remote session and the new version.
 * Selecting another conversation makes and starts a ChatViewModel for it and disposes the previous
 * one. Every member is used on the UI thread.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CalsaZa.Agent;
using CalsaZa.Dispatcher;
using CalsaZa.Remote.Session;
using CalsaZa.Setup;
using CalsaZa.Update;

namespace CalsaZa.App;

/// <summary>Модель главного окна.</summary>
public sealed class ShellViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly DispatcherService _service;
    private readonly System.Windows.Threading.Dispatcher _ui;

    private ShellSection _section = ShellSection.Conversations;
    private string _lastAction = string.Empty;
    private string _setupNotice = string.Empty;
    private string _revokeNotice = string.Empty;
    private string _componentNotice = string.Empty;
    private bool _componentMissing;
    private bool _isCreatingConversation;
    private Conversation? _selectedConversation;
    private ChatViewModel? _chat;
    private DeviceProfile? _profile;
    private string _agentStatus = "Агент поддержки не на связи.";
    private string _setupStatus = string.Empty;
    private string _remoteStatus = "Удалённого подключения нет.";
    private string _versionStatus = $"Версия программы: {AppVersion.Current}.";
    /// <summary>
    /// Raised while ApplyConversations refills the list, so the list box clearing its selection
    /// does not close the open chat.
    /// </summary>
    private bool _refilling;

    /// <param name="service">Dispatcher client the chats talk through.</param>
    /// <param name="ui">The window's WPF dispatcher, handed to every chat.</param>
    public ShellViewModel(DispatcherService service, System.Windows.Threading.Dispatcher ui)
    {
        _service = service;
        _ui = ui;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ShellSection Section { get => _section; set => Set(ref _section, value); }

    public string LastAction { get => _lastAction; set => Set(ref _lastAction, value); }

    public string SetupNotice { get => _setupNotice; set => Set(ref _setupNotice, value); }

    public string RevokeNotice { get => _revokeNotice; set => Set(ref _revokeNotice, value); }

    /// <summary>True while remote access waits for the WebView2 component.</summary>
    public bool ComponentMissing { get => _componentMissing; set => Set(ref _componentMissing, value); }

    public string ComponentNotice { get => _componentNotice; set => Set(ref _componentNotice, value); }

    /// <summary>The new-conversation pane covers the list and the chat while this is set.</summary>
    public bool IsCreatingConversation
    {
        get => _isCreatingConversation;
        set
        {
            if (Set(ref _isCreatingConversation, value))
                Notify(nameof(ShowChat));
        }
    }

    /// <summary>Read from the dispatcher client each time; NotifyActivationChanged refreshes bindings.</summary>
    public bool IsDeviceActivated => _service.IsActivated;

    public void NotifyActivationChanged() => Notify(nameof(IsDeviceActivated));

    public ObservableCollection<Conversation> Conversations { get; } = new();

    /// <summary>
    /// Choosing a conversation with another id opens its chat; the same id keeps the chat that is
    /// already open.
    /// </summary>
    public Conversation? SelectedConversation
    {
        get => _selectedConversation;
        set
        {
            if (_refilling)
                return;
            _selectedConversation = value;
            Notify();
            if (value?.Id != _chat?.Conversation.Id)
                OpenChat(value);
        }
    }

    /// <summary>Chat of the selected conversation, or null when none is selected.</summary>
    public ChatViewModel? Chat => _chat;

    /// <summary>The chat is on screen: there is one and the new-conversation pane does not cover it.</summary>
    public bool ShowChat => _chat is not null && !_isCreatingConversation;

    /// <summary>The device profile shown under Contacts; null until the first load.</summary>
    public DeviceProfile? Profile { get => _profile; private set => Set(ref _profile, value); }

    /// <summary>One line on the on-host agent connection.</summary>
    public string AgentStatus { get => _agentStatus; private set => Set(ref _agentStatus, value); }

    /// <summary>One line on whether the program stays on the computer and on the background agent.</summary>
    public string SetupStatus { get => _setupStatus; private set => Set(ref _setupStatus, value); }

    /// <summary>One line on the remote session.</summary>
    public string RemoteStatus { get => _remoteStatus; private set => Set(ref _remoteStatus, value); }

    /// <summary>One line on the running and the newer version.</summary>
    public string VersionStatus { get => _versionStatus; private set => Set(ref _versionStatus, value); }

    public void Apply(AgentSnapshot snapshot) => AgentStatus =
        snapshot.HasActiveSession ? "Инженер подключён к компьютеру через агент поддержки."
        : snapshot.Connection is { Connected: true } ? "Агент поддержки на связи."
        : "Агент поддержки не на связи.";

    public void ApplyProfile(DeviceProfile profile) => Profile = profile;

    /// <summary>
    /// Replaces the list and selects again the conversation with the id selected before, if it is
    /// still listed.
    /// </summary>
    public void ApplyConversations(IReadOnlyList<Conversation> conversations)
    {
        var selectedId = _selectedConversation?.Id;
        _refilling = true;
        try
        {
            Conversations.Clear();
            foreach (var conversation in conversations)
                Conversations.Add(conversation);
        }
        finally
        {
            _refilling = false;
        }

        SelectedConversation = Conversations.FirstOrDefault(c => c.Id == selectedId);
    }

    public void ApplySetup(bool survivesReboot, AgentServiceState agentState) => SetupStatus =
        (survivesReboot ? "Программа сохранена на компьютере." : "Программа не сохранена на компьютере.")
        + " " + agentState switch
        {
            AgentServiceState.Running => "Постоянная связь включена.",
            AgentServiceState.Stopped => "Постоянная связь включена, но служба остановлена.",
            _ => "Постоянная связь не включена.",
        };

    public void ApplyRemote(ConsentRequest? request) => RemoteStatus = request is null
        ? "Удалённого подключения нет."
        : $"Удалённое подключение: {request.EngineerName}, обращение {request.ConversationNumber}.";

    public void ApplyNewVersion(ReleaseVersion? version) => VersionStatus = version is null
        ? $"Версия программы: {AppVersion.Current}."
        : $"Версия программы: {AppVersion.Current}. Доступна новая версия {version}.";

    /// <summary>
    /// The new chat is announced before the previous one is disposed, so the window moves its
    /// subscriptions off the old chat first.
    /// </summary>
    private void OpenChat(Conversation? conversation)
    {
        var previous = _chat;
        _chat = conversation is null ? null : new ChatViewModel(_service, conversation, _ui);
        _chat?.Start();
        Notify(nameof(Chat));
        Notify(nameof(ShowChat));
        previous?.Dispose();
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Notify(name);
        return true;
    }

    private void Notify([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public void Dispose()
    {
        _chat?.Dispose();
        _chat = null;
    }
}
