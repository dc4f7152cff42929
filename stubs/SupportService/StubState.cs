/*
 * The stand-in's whole memory, kept in process and used by one request at a time: activation
 * codes, devices with their credentials, the tokens handed out (API access, realtime connection,
 * channel subscription), conversations with their messages, uploaded files, remote-session
 * requests and the realtime channels with their history. Publishing into a channel numbers the
 * publication and queues a push to every connection subscribed to it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CalsaZa.Dispatcher;

namespace CalsaZa.Stubs.SupportService;

/// <summary>Рабочее место, зарегистрированное в заглушке.</summary>
internal sealed class Device
{
    public required Guid Id;
    public required string Credential;
    public required string MachineName;
    public required Organization Organization;
    public Contact? Contact;
    public DateTimeOffset RegisteredAt = DateTimeOffset.UtcNow;
    public bool Revoked;
}

/// <summary>Обращение рабочего места и его сообщения по порядку.</summary>
internal sealed class Chat(Guid deviceId, Conversation info)
{
    public Guid DeviceId { get; } = deviceId;
    public Conversation Info = info;
    public List<Message> Messages { get; } = [];
}

/// <summary>Просьба инженера об удалённом сеансе: pending, затем granted или denied, в конце ended.</summary>
internal sealed class RemoteSession
{
    public required Guid Id;
    public required Chat Chat;
    public required string EngineerName;
    public required string Reason;
    public required IReadOnlyList<string> Access;
    public required DateTimeOffset ExpiresAt;
    public string State = "pending";
    public long EngineerSeq;
}

/// <summary>Выданный жетон: Kind — access, connect или subscribe; Channel — только у подписки.</summary>
internal sealed record Grant(string Kind, Guid DeviceId, string? Channel, DateTimeOffset ExpiresAt);

/// <summary>Загруженный файл; ChatId — обращение, к сообщению которого его можно приложить.</summary>
internal sealed record Upload(Guid ChatId, string FileName, string MimeType, byte[] Content);

/// <summary>Публикация канала с её номером (offset, с единицы).</summary>
internal sealed record Publication(long Offset, JsonElement Data);

/// <summary>Канал быстрых обновлений: история, подписчики и последний seq каждого отправителя.</summary>
internal sealed class Topic
{
    public List<Publication> History { get; } = [];
    public HashSet<RealtimeConnection> Members { get; } = [];
    public Dictionary<string, long> LastSeq { get; } = [];
}

/// <summary>Всё состояние заглушки; с ним работают только внутри <see cref="Gate"/>.</summary>
internal sealed class StubState(TimeSpan tokenLifetime)
{
    public const long MaxUploadBytes = 10 * 1024 * 1024;

    /// <summary>Организация, к которой подключают одноразовые коды.</summary>
    public static readonly Organization KnownOrganization =
        new(Guid.Parse("5b1d0c1e-0000-4000-8000-000000000001"), "ООО «Ромашка»", "7707083893", "verified");

    public static readonly SupportDirection[] Directions =
    [
        new("accounting", "1С и учёт"),
        new("hardware", "Компьютеры и оборудование"),
        new("network", "Сеть и интернет"),
        new("other", "Другое"),
    ];

    public readonly SemaphoreSlim Gate = new(1, 1);
    public readonly TimeSpan TokenLifetime = tokenLifetime;
    /// <summary>Эпоха истории каналов: одна на запуск, ведь история живёт столько же.</summary>
    public readonly string Epoch = NewSecret()[..8];
    /// <summary>Код активации → использован ли он.</summary>
    public readonly Dictionary<string, bool> Codes = [];
    public readonly Dictionary<Guid, Device> Devices = [];
    public readonly Dictionary<Guid, Chat> Chats = [];
    public readonly Dictionary<string, Upload> Uploads = [];
    public readonly Dictionary<Guid, Upload> Files = [];
    public readonly Dictionary<Guid, RemoteSession> Sessions = [];
    public readonly Dictionary<string, Topic> Topics = [];
    private readonly Dictionary<string, Grant> _grants = [];

    public static string NewSecret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    /// <summary>Выдаёт жетон на <see cref="TokenLifetime"/>.</summary>
    public string Issue(string kind, Guid deviceId, string? channel = null)
    {
        var token = NewSecret();
        _grants[token] = new Grant(kind, deviceId, channel, DateTimeOffset.UtcNow + TokenLifetime);
        return token;
    }

    /// <summary>Рабочее место, которому выдан действующий жетон этого вида и канала; иначе null.</summary>
    public Device? Check(string kind, string? token, string? channel = null) =>
        token is not null && _grants.TryGetValue(token, out var grant) && grant.Kind == kind
        && grant.Channel == channel && grant.ExpiresAt > DateTimeOffset.UtcNow
        && Devices.TryGetValue(grant.DeviceId, out var device) && !device.Revoked
            ? device
            : null;

    public Device AddDevice(string machineName, Organization organization, Contact? contact)
    {
        var device = new Device
        {
            Id = Guid.NewGuid(), Credential = NewSecret(), MachineName = machineName,
            Organization = organization, Contact = contact,
        };
        Devices[device.Id] = device;
        return device;
    }

    public ActivationResult Activation(Device device) => new(device.Id, device.Credential,
        Issue("access", device.Id), (int)TokenLifetime.TotalSeconds, device.Organization);

    /// <summary>Добавляет сообщение и сообщает о нём в канал обращения.</summary>
    public void AddMessage(Chat chat, Message message)
    {
        chat.Messages.Add(message);
        chat.Info = chat.Info with { UpdatedAt = message.CreatedAt };
        Publish($"conversation:{chat.Info.Id}",
            JsonSerializer.SerializeToElement(new { type = "message", message_id = message.Id }));
    }

    public Topic Topic(string channel) =>
        Topics.TryGetValue(channel, out var topic) ? topic : Topics[channel] = new Topic();

    /// <summary>Кладёт данные в историю канала и рассылает их подписчикам.</summary>
    public Publication Publish(string channel, JsonElement data)
    {
        var topic = Topic(channel);
        var publication = new Publication(topic.History.Count + 1, data);
        topic.History.Add(publication);
        foreach (var member in topic.Members)
            member.Send(new { push = new { channel, pub = new { data, offset = publication.Offset } } });
        return publication;
    }
}
