/*
 * What one local clipboard copy became once it was read: the text to send, no text when it is too
 * long to send, or nothing at all when what was copied was not text.
 */
namespace CalsaZa.Remote.Exchange;

/// <summary>
/// A local copy, ready to be sent to the engineer. <paramref name="Text"/> is <c>null</c> when the
/// text is too long to send; <paramref name="IsNothing"/> is set when nothing textual was copied.
/// </summary>
public sealed record ClipboardCopy(string? Text, bool IsNothing = false)
{
    /// <summary>The longest clipboard text sent either way.</summary>
    public const int MaxText = 200000;

    /// <summary>A copy with no text in it (a picture, files): nothing to send.</summary>
    public static ClipboardCopy Nothing { get; } = new(null, true);
}
