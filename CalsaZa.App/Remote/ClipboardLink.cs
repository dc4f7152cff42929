/*
 * The session's link to the Windows clipboard. A hidden message window listens for clipboard
 * updates (AddClipboardFormatListener); each local copy is handed on as a ClipboardCopy: its text,
 * no text when it is longer than can be sent, or nothing when what was copied is not text. The
 * engineer's text is written with the WPF clipboard, and the update that write causes is not
 * handed back. Disposing removes the listener. Created and used on the UI thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using CalsaZa.Remote.Exchange;

namespace CalsaZa.App.Remote;

/// <summary>
/// Watches and writes the Windows clipboard for one session.
/// </summary>
sealed class ClipboardLink : IClipboardLink
{
    const int WmClipboardUpdate = 0x031D;

    readonly Action<ClipboardCopy> _copied;
    readonly HwndSource _window;
    string? _written;

    /// <param name="copied">Takes every local copy.</param>
    public ClipboardLink(Action<ClipboardCopy> copied)
    {
        _copied = copied;
        _window = new HwndSource(new HwndSourceParameters("CalsaZaClipboard") { ParentWindow = new IntPtr(-3) });
        _window.AddHook(OnMessage);
        AddClipboardFormatListener(_window.Handle);
    }

    /// <inheritdoc />
    public void Write(string text)
    {
        _written = text;
        try { Clipboard.SetText(text); }
        catch (COMException) { _written = null; }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        RemoveClipboardFormatListener(_window.Handle);
        _window.Dispose();
    }

    IntPtr OnMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message != WmClipboardUpdate) return IntPtr.Zero;
        handled = true;
        string? text;
        try { text = Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch (COMException) { return IntPtr.Zero; }

        // The engineer's own text coming back is not a local copy.
        if (text is not null && text == _written)
        {
            _written = null;
            return IntPtr.Zero;
        }
        _written = null;
        _copied(text is null ? ClipboardCopy.Nothing : new ClipboardCopy(text.Length > ClipboardCopy.MaxText ? null : text));
        return IntPtr.Zero;
    }

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool AddClipboardFormatListener(IntPtr window);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RemoveClipboardFormatListener(IntPtr window);
}
