/*
 * Lets a parent wait until a replacement child reports readiness through a named manual-reset
 * event. The parent calls Create to get the event and its name. The child calls Signal with that
 * name, and the parent calls Wait while also watching whether the child has exited.
 */
using System.Diagnostics;

namespace CalsaZa.Update;

/// <summary>
/// Подтверждение готовности дочернего процесса замены через именованное событие.
/// </summary>
public static class ApplyHandshake
{
    private const string Prefix = "CalsaZa.Update.";

    public static bool IsName(string? name)
    {
        // Accepts the prefix followed by 1 to 47 lowercase hex characters; names from Create carry
        // 32.
        return name is not null && name.Length > Prefix.Length && name.Length <= 64
               && name.StartsWith(Prefix, StringComparison.Ordinal)
               && name.AsSpan(Prefix.Length).IndexOfAnyExcept("0123456789abcdef".AsSpan()) < 0;
    }

    public static EventWaitHandle Create(out string name)
    {
        name = Prefix + Guid.NewGuid().ToString("N");
        // Manual reset keeps the event set once signalled, which Wait relies on after the child
        // has exited.
        return new EventWaitHandle(false, EventResetMode.ManualReset, name);
    }

    public static void Signal(string name)
    {
        // An invalid name or a non-Windows system makes Signal a silent no-op.
        if (!IsName(name) || !OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using var handle = EventWaitHandle.OpenExisting(name);
            handle.Set();
        }
        catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException
            or UnauthorizedAccessException or IOException)
        {
            // Без открытого события ожидающая сторона завершится по тайм-ауту.
        }
    }

    public static bool Wait(EventWaitHandle signal, Process process, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(signal);
        ArgumentNullException.ThrowIfNull(process);
        // Polling in 100 ms slices lets process exit be noticed between waits. A zero or negative
        // timeout returns false without waiting, and the total wait can overshoot the timeout by
        // up to one slice.
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < timeout)
        {
            if (signal.WaitOne(TimeSpan.FromMilliseconds(100)))
            {
                return true;
            }

            if (process.HasExited)
            {
                // Завершение между опросами не теряет уже поданный сигнал.
                return signal.WaitOne(TimeSpan.Zero);
            }
        }

        return false;
    }
}
