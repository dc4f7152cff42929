/*
 * Holds one chat message for display and builds its caption from sender, local time, a pending
 * marker and the attachment count.
 */
namespace CalsaZa.App;

public sealed class ChatMessageItem
{
    public required string Text { get; init; }
    public required bool IsOwn { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public string? SenderName { get; init; }
    public int AttachmentCount { get; init; }
    public bool IsPending { get; init; }

    public string Caption
    {
        get
        {
            // Converted to local 24-hour time. Example: an own pending message at 14:05 with 2
            // attachments gives "Вы, 14:05 · отправляется · вложений: 2".
            var time = CreatedAt.ToLocalTime().ToString("HH:mm");
            // An incoming message with no SenderName falls back to the support-service label.
            var sender = IsOwn ? "Вы" : SenderName ?? "Служба поддержки";
            var pending = IsPending ? " · отправляется" : string.Empty;
            var attachments = AttachmentCount > 0 ? $" · вложений: {AttachmentCount}" : string.Empty;
            return $"{sender}, {time}{pending}{attachments}";
        }
    }
}
