/*
 * RealtimeClient gives up for good on a subscription it cannot use: unusable parameters or a
 * refusal by the service end as Failed with a reason and no retry, while a timed-out request is
 * retried. Its pushes are checked against the stand-in in SupportServiceFlowTests.
 */
using CalsaZa.Dispatcher;

namespace CalsaZa.Tests.Dispatcher;

public class RealtimeClientTests
{
    [Theory]
    [InlineData("not a url", "token")]
    [InlineData("https://127.0.0.1/connection", "token")]
    [InlineData("ws://127.0.0.1/connection", "")]
    [InlineData(null, "token")] // the service answers 401
    public async Task An_unusable_subscription_ends_as_Failed_without_retrying(string? url, string token)
    {
        var asked = 0;
        var failed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var client = new RealtimeClient(_ =>
        {
            asked++;
            return url is null
                ? throw new DispatcherException(401, "Требуется вход.")
                : Task.FromResult(new RealtimeSubscription(url, token, "conversation:1", "subscription"));
        }, TimeSpan.FromMilliseconds(10));
        client.StateChanged += (_, _) =>
        {
            if (client.State == RealtimeConnectionState.Failed)
                failed.TrySetResult();
        };

        client.Start();
        await failed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        await Task.Delay(100); // a retry would come after 10 ms

        Assert.Equal((RealtimeConnectionState.Failed, 1), (client.State, asked));
        Assert.NotNull(client.Failure);
    }

    [Fact]
    public async Task A_timed_out_subscription_request_is_retried()
    {
        var asked = 0;
        var retried = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var client = new RealtimeClient(_ =>
        {
            // HttpClient reports its own timeout as a TaskCanceledException.
            if (++asked == 2)
                retried.TrySetResult();
            throw new TaskCanceledException("The request was canceled due to the configured HttpClient.Timeout.");
        }, TimeSpan.FromMilliseconds(10));

        client.Start();
        await retried.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(RealtimeConnectionState.Failed, client.State);
    }
}
