/*
 * Watches whether this Windows session is locked. Poll asks Windows for the session's lock flag
 * (WTSQuerySessionInformation, WTSSessionInfoEx), needs no window of its own and is cheap enough
 * to run on every second's tick; Locked is raised on the poll that first sees the lock. A lock
 * screen is not the secure desktop of an elevation prompt, which leaves the flag alone. Off
 * Windows, or when Windows does not say, the session counts as unlocked.
 */
using System.Runtime.InteropServices;

namespace CalsaZa.Remote.Interactive;

/// <summary>The lock state of the interactive session this process runs in.</summary>
public sealed class WorkstationLock
{
    private const int SessionInfoEx = 25;
    private const int SessionStateLock = 0;
    /// <summary>WTSINFOEXW: Level, then the level-1 union aligned to 8, whose third field is
    /// SessionFlags.</summary>
    private const int SessionFlagsOffset = 16;

    /// <summary>Whether the last <see cref="Poll"/> found the session locked.</summary>
    public bool IsLocked { get; private set; }

    /// <summary>Raised by the <see cref="Poll"/> that sees the session newly locked.</summary>
    public event Action? Locked;

    /// <summary>Reads the lock state again; raises <see cref="Locked"/> when it has just been locked.</summary>
    public void Poll()
    {
        var wasLocked = IsLocked;
        IsLocked = QueryLocked();
        if (IsLocked && !wasLocked) Locked?.Invoke();
    }

    /// <summary>Whether Windows reports this session as locked now.</summary>
    public static bool QueryLocked()
    {
        if (!OperatingSystem.IsWindows()) return false;
        if (!WTSQuerySessionInformation(IntPtr.Zero, -1, SessionInfoEx, out var buffer, out var bytes)
            || buffer == IntPtr.Zero)
            return false;
        try
        {
            return bytes >= SessionFlagsOffset + 4
                && Marshal.ReadInt32(buffer, SessionFlagsOffset) == SessionStateLock;
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}
