/*
 * Keeps, for each support conversation, how far its messages have been read, along with a global
 * high-water time and a flag that is set once the first full check has finished, and mirrors all
 * of it to a JSON file. Every public member takes the same lock, so polling threads and the UI can
 * call it concurrently. The constructor loads the file once. MarkSeen and CompleteCheck write the
 * whole snapshot back, while Set changes memory only and reaches disk with the next of those
 * calls. Reset empties memory and deletes the file, so the next check starts uninitialised.
 */
using System.IO;
using System.Text.Json;
using CalsaZa.Dispatcher;

namespace CalsaZa.App;

internal sealed class MessageWatchState
{
    private readonly string? path_;
    /// <summary>
    /// Reset replaces this object wholesale, so every read goes through sync_ rather than keeping a
    /// reference.
    /// </summary>
    private Snapshot data_;
    private readonly object sync_ = new();

    public MessageWatchState(string path)
    {
        path_ = path;
        data_ = Load(path);
    }

    public static string DefaultPath()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "PELBENIA", "CalsaZa", "notifications.json");
    }

    public bool Initialized { get { lock (sync_) { return data_.Initialized; } } }
    public DateTimeOffset HighWater { get { lock (sync_) { return data_.HighWater; } } }

    public WatchedConversation? Get(Guid conversationId)
    {
        lock (sync_)
        {
            return data_.Conversations.TryGetValue(conversationId, out var item) ? item : null;
        }
    }

    public void Set(Guid conversationId, WatchedConversation item)
    {
        lock (sync_)
        {
            // Оценки обновляются из разных потоков: поздно доставленный снимок более раннего
            // обхода не должен перезаписать большую позицию.
            if (data_.Conversations.TryGetValue(conversationId, out var current) && current.SeenUntil > item.SeenUntil)
                item = item with { SeenUntil = current.SeenUntil };
            data_.Conversations[conversationId] = item;
            // Only Set trims, so entries added by MarkSeen can push the count above
            // MaximumConversations until the next Set.
            Trim();
        }
    }

    // Позиция прочитанного только растёт. Нет записи — создаётся сразу прочитанной,
    // чтобы и прежний диалог считался уже виденным.
    public void MarkSeen(Guid conversationId, DateTimeOffset seenUntil)
    {
        lock (sync_)
        {
            if (data_.Conversations.TryGetValue(conversationId, out var current))
            {
                // An equal or older position is ignored and nothing is written, so repeating the
                // same time causes no disk access.
                if (current.SeenUntil >= seenUntil) return;
                data_.Conversations[conversationId] = current with { SeenUntil = seenUntil };
            }
            else
                data_.Conversations[conversationId] = new WatchedConversation(DateTimeOffset.MinValue, null, seenUntil);
            Persist();
        }
    }

    public void CompleteCheck(DateTimeOffset highWater)
    {
        lock (sync_)
        {
            data_.Initialized = true;
            // HighWater only moves forward, but an older value still sets Initialized and rewrites
            // the file.
            if (highWater > data_.HighWater) data_.HighWater = highWater;
            Persist();
        }
    }

    public void Reset()
    {
        lock (sync_)
        {
            data_ = new Snapshot();
            if (path_ is null) return;
            try { File.Delete(path_); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private void Trim()
    {
        // Example: 203 entries give an excess of 3, so the 3 with the earliest UpdatedAt are
        // dropped; the keys are collected into a list before the removal loop runs.
        var excess = data_.Conversations.Count - MaximumConversations;
        if (excess <= 0) return;
        foreach (var id in data_.Conversations.OrderBy(pair => pair.Value.UpdatedAt).Take(excess).Select(pair => pair.Key).ToList())
            data_.Conversations.Remove(id);
    }

    private void Persist()
    {
        if (path_ is null) return;
        try
        {
            var directory = Path.GetDirectoryName(path_);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // Writing a side file and then moving it over the target means an interrupted write
            // leaves the previous file whole.
            var temporary = path_ + ".tmp";
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(data_, DispatcherJson.Options));
            File.Move(temporary, path_, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Состояние можно восстановить повторным опросом; ошибка записи не должна мешать
            // опросу и показу входящих сообщений.
        }
    }

    private static Snapshot Load(string? path)
    {
        if (path is null) return new Snapshot();
        try
        {
            if (!File.Exists(path)) return new Snapshot();
            // A file holding JSON null, unreadable content or a locked file all yield an empty,
            // uninitialised snapshot instead of an error.
            return JsonSerializer.Deserialize<Snapshot>(File.ReadAllBytes(path), DispatcherJson.Options) ?? new Snapshot();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Snapshot();
        }
    }

    internal const int MaximumConversations = 200;

    internal sealed class Snapshot
    {
        public bool Initialized { get; set; }

        public DateTimeOffset HighWater { get; set; } = DateTimeOffset.MinValue;

        public Dictionary<Guid, WatchedConversation> Conversations { get; set; } = new();
    }
}
