/*
 * Picks the chat polling interval: 15 seconds while realtime is Connected and 5 seconds in any
 * other state, so polling speeds up without push updates.
 */
using CalsaZa.Dispatcher;

namespace CalsaZa.App;

internal static class ChatPollingPolicy
{
    private static readonly TimeSpan PollWithoutRealtime = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PollWithRealtime = TimeSpan.FromSeconds(15);

    public static TimeSpan IntervalFor(RealtimeConnectionState state) =>
        state == RealtimeConnectionState.Connected ? PollWithRealtime : PollWithoutRealtime;
}
