/*
 * The session's link to the local clipboard: it hands each local copy to the callback it was
 * opened with and writes the engineer's text; disposing it stops watching the clipboard.
 */
namespace CalsaZa.Remote.Exchange;

/// <summary>
/// The local clipboard for one session. Local copies go to the callback given when it was opened;
/// <see cref="IDisposable.Dispose"/> stops watching.
/// </summary>
public interface IClipboardLink : IDisposable
{
    /// <summary>Puts the engineer's text on the local clipboard.</summary>
    void Write(string text);
}
