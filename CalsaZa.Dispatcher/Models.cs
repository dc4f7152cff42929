using System;

namespace CalsaZa.Dispatcher;

/// <summary>
/// Обращение — соответствует строке списка <c>GET /v1/devices/me/conversations</c>.
/// </summary>
public sealed record Conversation(
    Guid Id,
    string Number,
    ConversationStatus Status,
    string? Direction,
    string? DirectionTitle,
    Impact? Impact,
    string? Subject,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string? AssignedEngineer)
{
    /// <summary>
    /// Понятный человеку текст статуса для списка обращений. Русские формулировки
    /// уже применены бэкендом; базовые статусы с понятным смыслом остаются
    /// запасным вариантом на случай шаблона без своей формулировки.
    /// </summary>
    public string StatusText => Status switch
    {
        ConversationStatus.New => "Принято, ожидает инженера",
        ConversationStatus.InProgress => "Инженер работает",
        ConversationStatus.Waiting => "Ожидает вашего ответа",
        ConversationStatus.SolutionProposed => "Предложено решение",
        ConversationStatus.Closed => "Закрыто",
        _ => "Обрабатывается",
    };
};

/// <summary>
/// Данные нового обращения для отправки в Диспетчер.
/// </summary>
public sealed record NewConversation(string Direction, Impact Impact, string Text);

/// <summary>
/// Профиль устройства — ответ <c>GET /v1/devices/me</c>.
/// </summary>
public sealed record DeviceProfile(
    Guid DeviceId,
    string MachineName,
    DateTimeOffset RegisteredAt,
    Organization Organization,
    Contact? Contact,
    long MaxUploadBytes);

/// <summary>
/// Данные самостоятельной регистрации текущего (автоматически созданного) устройства.
/// Для обратной совместимости конструктора положения Inn/FullName/Consent сделаны
/// первыми (как до дополнения), а новые Email/Phone — именованными опциональными.
/// </summary>
public sealed record SelfRegistration(
    string Inn,
    string FullName,
    bool Consent,
    string? Email = null,
    string? Phone = null);

/// <summary>
/// Результат успешной самостоятельной регистрации — ответ
/// <c>POST /v1/devices/me/self-register</c>.
/// </summary>
public sealed record ActivationResult(
    Guid DeviceId,
    string DeviceCredential,
    string AccessToken,
    int ExpiresIn,
    Organization Organization);
