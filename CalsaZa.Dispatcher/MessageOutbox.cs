/*
 * Keeps a durable list of messages the server has not yet confirmed. Each change happens under one
 * lock and immediately rewrites the whole list to disk, and the constructor reloads that file, so
 * a restart resumes the queue. Callers enqueue before sending, read pending entries oldest first
 * and count attempts. They remove an entry by its client id once the server accepts or rejects it.
 */
using System.Text.Json;

namespace CalsaZa.Dispatcher;

/// <summary>
/// Сообщения, которые пользователь написал, но помощник так и не смог доставить: нет сети или таймаут.
///
/// Политика «не потерять обращение»: сообщение попадает в очередь до отправки и покидает её только после
/// подтверждения. Процесс может закрыться посреди отправки — очередь на диске переживает это, и при
/// следующем запуске сообщение уходит повторно. Повторная отправка дедуплицируется по
/// <see cref="PendingMessage.ClientMessageId"/> на сервере.
/// </summary>
public sealed class MessageOutbox
{
    private readonly string _path;
    /// <summary>
    /// In-memory copy the process works from, guarded by _lock. Readers get new lists, so they can
    /// iterate while other threads change the queue.
    /// </summary>
    private readonly List<PendingMessage> _items;
    private readonly System.Threading.Lock _lock = new();

    public MessageOutbox(string? path = null)
    {
        _path = path ?? DefaultPath();
        _items = Load(_path);
    }

    public bool HasPending
    {
        get { using (_lock.EnterScope()) return _items.Count > 0; }
    }

    public PendingMessage Enqueue(Guid conversationId, string text, IReadOnlyList<string>? attachments = null)
    {
        // Every call gets a new client id, so enqueuing the same text twice makes two entries.
        var message = new PendingMessage(Guid.NewGuid(), conversationId, text, attachments, DateTimeOffset.UtcNow);
        using (_lock.EnterScope())
        {
            _items.Add(message);
            Persist();
        }

        return message;
    }

    public IReadOnlyList<PendingMessage> PendingFor(Guid conversationId)
    {
        using (_lock.EnterScope())
        {
            // Sorted by QueuedAt so messages replay in the order the user wrote them.
            return _items
             .Where(m => m.ConversationId == conversationId)
             .OrderBy(m => m.QueuedAt)
             .ToList();
        }
    }

    public IReadOnlyList<PendingMessage> All()
    {
        using (_lock.EnterScope())
        {
            return _items.OrderBy(m => m.QueuedAt).ToList();
        }
    }

    /// <summary>Сервер подтвердил приём — сообщение больше не нужно хранить локально.</summary>
    public void MarkSent(Guid clientMessageId)
    {
        using (_lock.EnterScope())
        {
            // An unknown id, such as a second confirmation of the same message, changes nothing
            // and skips the write.
            if (_items.RemoveAll(m => m.ClientMessageId == clientMessageId) > 0)
                Persist();
        }
    }

    public void MarkAttempted(Guid clientMessageId)
    {
        using (_lock.EnterScope())
        {
            var index = _items.FindIndex(m => m.ClientMessageId == clientMessageId);
            if (index < 0)
                return;

            // Records are immutable, so the entry is replaced by a copy with Attempts one higher.
            _items[index] = _items[index] with { Attempts = _items[index].Attempts + 1 };
            Persist();
        }
    }

    /// <summary>Сообщение отвергнуто сервером на разборе, смысла повторять нет.</summary>
    public void Discard(Guid clientMessageId) => MarkSent(clientMessageId);

    private void Persist()
    {
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            var temp = _path + ".tmp";
            // Writing a temporary file and then moving it over the target means an interrupted
            // write leaves the previous file whole. If either step throws IOException, only the
            // disk copy lags and the in-memory list keeps the change.
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(_items, DispatcherJson.Options));
            File.Move(temp, _path, overwrite: true);
        }
        catch (IOException)
        {
            // Очередь — защита от потери, она должна сработать даже на полном диске.
        }
    }

    private static List<PendingMessage> Load(string path)
    {
        try
        {
            if (!File.Exists(path))
                return [];
            // A file holding JSON null, an unreadable file and invalid JSON all yield an empty
            // queue, which the next save overwrites.
            return JsonSerializer.Deserialize<List<PendingMessage>>(File.ReadAllBytes(path), DispatcherJson.Options)
                ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return [];
        }
    }

    private static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PELBENIA", "CalsaZa", "outbox.json");
}
