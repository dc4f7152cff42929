/*
 * Only Failed counts as a warning and produces the fallback notice; every other
 * state yields an empty string, so callers show no status.
 */
using CalsaZa.Dispatcher;

namespace CalsaZa.App;

internal static class ChatRealtimePresentation
{
    public static bool HasWarning(RealtimeConnectionState state) =>
        state == RealtimeConnectionState.Failed;

    public static string StatusText(RealtimeConnectionState state) =>
        HasWarning(state)
            ? "Быстрые обновления недоступны. Переписка работает через резервное обновление."
            : string.Empty;
}
