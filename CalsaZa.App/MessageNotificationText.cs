/*
 * Turns the messages gathered by one check into at most one desktop reminder. A single
 * conversation gets its number in the title, and the text shows the sender and a preview of its
 * last listed message. Several conversations are summed into one reminder that lists their numbers
 * and total count and carries no conversation id. Every title and text passes through Fit to stay
 * within the length limits.
 */
using CalsaZa.Dispatcher;

namespace CalsaZa.App;

/// <summary>Builds one reminder for the support messages found in one check.</summary>
internal static class MessageNotificationText
{
    internal const int MaximumTitleLength = 63;
    internal const int MaximumTextLength = 255;

    private const int PreviewLength = 160;

    public static MessageNotification? For(IReadOnlyList<ConversationNews> news)
    {
        // Entries with no messages are dropped, and if none remain there is no reminder.
        var withMessages = news.Where(n => n.Messages.Count > 0).ToList();
        if (withMessages.Count == 0)
        {
            return null;
        }

        if (withMessages.Count > 1)
        {
            var total = withMessages.Sum(n => n.Messages.Count);
            // Example: conversations 12 and 15 with 2 and 1 messages give "Обращения: 12, 15.
            // Всего новых сообщений: 3."
            var numbers = string.Join(", ", withMessages.Select(n => n.Conversation.Number));
            return new MessageNotification(
                Fit("Новые сообщения от службы поддержки", MaximumTitleLength),
                Fit($"Обращения: {numbers}. Всего новых сообщений: {total}.", MaximumTextLength));
        }

        var single = withMessages[0];
        var latest = single.Messages[^1];
        var count = single.Messages.Count;
        var title = count == 1 ? $"Обращение {single.Conversation.Number}" : $"Обращение {single.Conversation.Number}: новых сообщений {count}";
        var latestText = $"{Sender(latest)}: {Preview(latest)}";
        var text = count == 1 ? latestText : $"Последнее — {latestText}";
        return new MessageNotification(Fit(title, MaximumTitleLength), Fit(text, MaximumTextLength), single.Conversation.Id);
    }

    private static string Sender(Message message)
        => string.IsNullOrWhiteSpace(message.SenderName)
            ? "Служба поддержки"
            : Collapse(message.SenderName);

    private static string Preview(Message message)
    {
        var text = Collapse(message.Text);
        if (text.Length > 0)
        {
            return Fit(text, PreviewLength);
        }

        // Text that is empty after collapsing falls back to the attachment count, and a null list
        // counts as zero.
        var attachments = message.Attachments?.Count ?? 0;
        return attachments switch
        {
            0 => "новое сообщение",
            1 => "прислан файл",
            _ => $"прислано файлов: {attachments}",
        };
    }

    private static string Collapse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Each run of whitespace or control characters becomes one space, so "a\n\t b" gives "a
        // b".
        var builder = new System.Text.StringBuilder(text.Length);
        var pending = false;
        var value = text.Trim();
        for (var i = 0; i < value.Length; i++)
        {
            var character = value[i];
            if (char.IsWhiteSpace(character) || char.IsControl(character))
            {
                pending = true;
                continue;
            }

            if (pending)
            {
                builder.Append(' ');
                pending = false;
            }

            builder.Append(character);
        }

        return builder.ToString();
    }

    private static string Fit(string text, int length)
    {
        if (text.Length <= length)
        {
            return text;
        }

        // One place is left for the ellipsis. Example: length 63 keeps 62 characters, or 61 when
        // the 62nd is a high surrogate, so no surrogate pair is split.
        var cut = length - 1;
        if (char.IsHighSurrogate(text[cut - 1]))
        {
            cut--;
        }

        return text[..cut].TrimEnd() + "…";
    }
}
