/*
 * Validates a remote session request and builds a consent record from it. TryCreate trims the
 * engineer name and conversation number, then rejects missing or empty ids, empty, over-long or
 * non-printable text, and unknown access kinds, before normalizing the reason through CleanReason.
 * The two IsPlain overloads decide what counts as printable.
 */
using System.Globalization;
using System.Text;
using CalsaZa.Dispatcher;

namespace CalsaZa.Remote.Session;

public sealed record ConsentRequest(
    Guid SessionId,
    Guid ConversationId,
    string EngineerName,
    string ConversationNumber,
    string Reason)
{
    private const int MaxNameLength = 120;
    private const int MaxNumberLength = 32;
    private const int MaxReasonLength = 200;

    public static bool TryCreate(RemoteSessionRequest source, out ConsentRequest request)
    {
        request = null!;
        string engineerName = source.EngineerName?.Trim() ?? string.Empty;
        string conversationNumber = source.ConversationNumber?.Trim()
            ?? string.Empty;

        // A null RequestedAccess passes, because the null-conditional gives null and null == true
        // is false; any entry other than "desktop" or "input" rejects the request.
        if (source.SessionId == Guid.Empty
            || source.ConversationId is not { } conversationId
            || conversationId == Guid.Empty
            || engineerName.Length is 0 or > MaxNameLength
            || !IsPlain(engineerName)
            || conversationNumber.Length is 0 or > MaxNumberLength
            || !IsPlain(conversationNumber)
            || source.RequestedAccess?.Any(access =>
                access is not ("desktop" or "input")) == true)
        {
            return false;
        }

        request = new(
            source.SessionId,
            conversationId,
            engineerName,
            conversationNumber,
            CleanReason(source.Reason)!);

        return true;
    }

    static bool IsPlain(string text)
        => text.EnumerateRunes().All(IsPlain);

    /// <summary>
    /// EnumerateRunes yields the replacement character for lone surrogates, so rejecting it also
    /// rejects ill-formed UTF-16.
    /// </summary>
    static bool IsPlain(Rune rune)
        => rune != Rune.ReplacementChar && Rune.GetUnicodeCategory(rune) switch
        {
            UnicodeCategory.Control
            or UnicodeCategory.Format
            or UnicodeCategory.Surrogate
            or UnicodeCategory.PrivateUse
            or UnicodeCategory.LineSeparator
            or UnicodeCategory.ParagraphSeparator
            or UnicodeCategory.OtherNotAssigned => false,
            _ => true
        };

    static string? CleanReason(string? reason)
    {
        StringBuilder builder = new();
        foreach (Rune rune in (reason ?? string.Empty).EnumerateRunes())
        {
            // Disallowed runes such as newlines become spaces, so the words on either side stay
            // apart.
            builder.Append(IsPlain(rune) ? rune.ToString() : " ");
        }

        // Splitting with RemoveEmptyEntries collapses runs of spaces and trims both ends, so
        // "a\n\n b " becomes "a b".
        string clean = string.Join(
            ' ',
            builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));

        // Empty text yields null; longer text keeps its first 200 chars plus an ellipsis, so 250
        // chars become 201.
        return clean.Length <= MaxReasonLength
            ? clean.Length == 0 ? null : clean
            : string.Concat(clean.AsSpan(0, MaxReasonLength), "…");
    }
}
