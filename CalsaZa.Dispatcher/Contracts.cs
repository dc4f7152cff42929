/*
 * Enumerations shared by the dispatcher's contracts and its realtime client. The imported
 * namespace supplies the attribute that fixes snake_case wire strings for conversation status,
 * impact and sender.
 */
using System.Text.Json.Serialization;

namespace CalsaZa.Dispatcher;

/// <summary>Статус службы поддержки, подтверждённый сервером.</summary>
public enum OrgStatus
{
    /// <summary>Каталог проверен оператором.</summary>
    Verified,

    /// <summary>Существует только самозаявка клиента.</summary>
    Unverified,

    /// <summary>Каталог проверен, но служба отклонена.</summary>
    Rejected,
}

/// <summary>Состояния обращения.</summary>
public enum ConversationStatus
{
    /// <summary>
    /// Each attribute sets the exact string used when the value is serialized as a string; for
    /// example, InProgress is written as "in_progress".
    /// </summary>
    [JsonStringEnumMemberName("new")] New,
    [JsonStringEnumMemberName("in_progress")] InProgress,
    [JsonStringEnumMemberName("waiting")] Waiting,
    [JsonStringEnumMemberName("solution_proposed")] SolutionProposed,
    [JsonStringEnumMemberName("closed")] Closed,
}

/// <summary>Насколько проблема мешает работе клиента.</summary>
public enum Impact
{
    /// <summary>
    /// Wire strings follow the same scheme; for example, WorkStopped is written as "work_stopped".
    /// </summary>
    [JsonStringEnumMemberName("work_stopped")] WorkStopped,
    [JsonStringEnumMemberName("partially_working")] PartiallyWorking,
    [JsonStringEnumMemberName("consultation")] Consultation,
}

/// <summary>Состояние канала быстрых обновлений.</summary>
public enum RealtimeConnectionState
{
    /// <summary>
    /// The first member is 0, the value RealtimeClient's int state starts from. The loop then moves
    /// the state through Connecting, Connected or Failed, and finally to Stopped.
    /// </summary>
    NotStarted,
    Connecting,
    Connected,
    Failed,
    Stopped,
}

/// <summary>Отправитель события в ленте обращения.</summary>
public enum SenderKind
{
    /// <summary>
    /// Sender strings are plain lowercase names, so "engineer" reads as Engineer.
    /// </summary>
    [JsonStringEnumMemberName("client")] Client,
    [JsonStringEnumMemberName("engineer")] Engineer,
    [JsonStringEnumMemberName("system")] System,
}

/// <summary>
/// Почему сервер прервал подтверждение согласия. <see cref="Declined"/> — пользователь нажал «Отклонить»; в
/// остальных случаях подтверждение закрыто, так и не получив ответа.
/// </summary>
public enum ConsentDenialReason
{
    Declined,
    Timeout,
    NotDisplayed,
}

/// <summary>События, которыми сервер помечает строки журнала удалённого сеанса.</summary>
public enum RemoteSessionEvent
{
    Started,
    ConnectionLost,
    ConnectionRestored,
    ElevationStarted,
    ElevationEnded,
    Ended,
}

/// <summary>Причина окончания удалённого сеанса.</summary>
public enum RemoteEndReason
{
    ClientStopped,
    EngineerStopped,
    WorkstationLocked,
    UserLogoff,
    AppExit,
    ConnectionTimeout,
    ServerEnded,
    Failed,
    ScreenPublishingFailed,
    DeviceDisconnected,
}
