/*
 * Keeps a connection to a local agent found by pipe name and publishes its state and session list.
 * Start launches one background loop that picks a pipe, connects, registers the app id and then
 * polls sessions every two seconds, publishing each result. When polling ends or fails, the loop
 * waits five seconds and retries. It publishes an empty snapshot when no pipe is chosen or an
 * exception occurs. A single-slot semaphore serializes use of the shared client between that loop
 * and RequestHelpAsync. DisposeAsync cancels the loop and waits for it before disposing the
 * client.
 */
using CalsaZa.Agent;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CalsaZa.App;

// Maintains a session with a running on-host agent and publishes change notifications.
public sealed class AgentMonitor : IAsyncDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly string _appId;
    private readonly string? _expectedServerHost;
    /// <summary>
    /// Guards _client: connecting, each loop request and RequestHelpAsync all take it, so only one
    /// call runs on the client at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stopping = new();
    private DaipcClient? _client;
    private Task? _loop;

    // Most recently published snapshot; callers treat it as read-only.
    public AgentSnapshot Current { get; private set; } = AgentSnapshot.Empty;

    // Fires each time a snapshot is published.
    public event EventHandler<AgentSnapshot>? Changed;

    // When a server host is given, only an agent whose server URL contains it is used.
    public AgentMonitor(string appId, string? expectedServerHost = null)
    {
        _appId = appId;
        _expectedServerHost = expectedServerHost;
    }

    // Starts the resilient polling loop once.
    public void Start()
    {
        // The ??= turns later calls into no-ops once the loop task exists. Because the loop runs
        // on the thread pool, Changed handlers run there and not on the caller's thread.
        _loop ??= Task.Run(() => RunAsync(_stopping.Token));
    }

    // Asks the connected agent for help; returns false when no agent is reachable.
    public async Task<bool> RequestHelpAsync(string? details, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Covers both cases: no client yet, or a client whose connection has dropped.
            if (_client is not { IsConnected: true }) return false;
            await _client.RequestHelpAsync(details, ct).ConfigureAwait(false);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // ConnectAndPollAsync runs until the agent stops answering.
                await ConnectAndPollAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch
            {
                // Any failure degrades gracefully to the agent-unavailable state.
                Publish(AgentSnapshot.Empty);
            }
            // Reached after polling ends normally or fails. If stopping was requested, the delay
            // returns at once and the while condition ends the loop.
            await SafeDelayAsync(RetryDelay, ct).ConfigureAwait(false);
        }
    }

    private async Task ConnectAndPollAsync(CancellationToken ct)
    {
        var pipe = await ChooseAgentPipeAsync(ct).ConfigureAwait(false);
        if (pipe is null)
        {
            Publish(AgentSnapshot.Empty);
            return;
        }
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The previous connection, dropped or failed, is released before a new one replaces it.
            if (_client is not null)
                await _client.DisposeAsync().ConfigureAwait(false);
            _client = await DaipcClient.ConnectAsync(pipe, ConnectTimeout, ct)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        // The state returned by registration is reused in every snapshot for this connection; only
        // the sessions are refreshed.
        var state = await WithClientAsync(c => c.RegisterAsync(_appId, ct), ct)
            .ConfigureAwait(false);
        // Polling stops once the client reports it is disconnected, and control returns to
        // RunAsync for the retry delay.
        while (!ct.IsCancellationRequested && _client is { IsConnected: true })
        {
            var sessions = await WithClientAsync(c => c.GetSessionsAsync(ct), ct).ConfigureAwait(false);
            Publish(new AgentSnapshot(state, sessions));
            await SafeDelayAsync(PollInterval, ct).ConfigureAwait(false);
        }
    }

    private async Task<string?> ChooseAgentPipeAsync(CancellationToken ct)
    {
        var pipes = DaipcClient.FindPipeNames();
        if (pipes.Count == 0) return null;
        // With no expected host, the first pipe found is used without probing.
        if (_expectedServerHost is null) return pipes[0];
        foreach (var candidate in pipes)
        {
            try
            {
                // Each candidate gets a throwaway connection, disposed when the iteration ends,
                // that registers and asks for the server URL. A match is a case-insensitive
                // substring, so host Desk matches a URL containing desk.
                await using var probe = await DaipcClient.ConnectAsync(
                    candidate, ConnectTimeout, ct).ConfigureAwait(false);
                await probe.RegisterAsync(_appId, ct).ConfigureAwait(false);
                var server = await probe.QueryServerUrlAsync(ct).ConfigureAwait(false);
                if (server?.Contains(_expectedServerHost, StringComparison.OrdinalIgnoreCase) == true)
                    return candidate;
            }
            catch (OperationCanceledException) { throw; }
            catch { /* unusable candidate; try the next pipe */ }
        }
        return null;
    }

    // Runs one request against the current client while holding the gate.
    private async Task<T> WithClientAsync<T>(Func<DaipcClient, Task<T>> action, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var client = _client ?? throw new InvalidOperationException("Нет связи с агентом.");
            return await action(client).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Publish(AgentSnapshot snapshot)
    {
        // Current is set before handlers run, so a handler that reads Current sees the same
        // snapshot it was given.
        Current = snapshot;
        Changed?.Invoke(this, snapshot);
    }

    private static async Task SafeDelayAsync(TimeSpan delay, CancellationToken ct)
    {
        // Cancellation is swallowed so that stopping is detected by the token check in RunAsync
        // instead of surfacing as an exception.
        try { await Task.Delay(delay, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Stop the polling loop before releasing the client.
        await _stopping.CancelAsync().ConfigureAwait(false);
        // Waiting for the loop first means the loop is no longer touching the client or the gate
        // when they are disposed.
        if (_loop is not null)
        {
            try { await _loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        if (_client is not null)
            await _client.DisposeAsync().ConfigureAwait(false);
        _stopping.Dispose();
        _gate.Dispose();
    }
}
