/*
 * Joins the remote-assistance core to the person and the screen. It builds the RemoteAssistant
 * with itself as the view, the Windows input sink, posting through the WPF dispatcher, a trace log
 * and the Windows clipboard link. While the device is activated it asks the dispatcher for
 * requests every few seconds (Wake brings the next pass forward), and every second it polls the
 * workstation lock and ticks the core. A shown request opens ConsentWindow, an allowed one the
 * session window, whose request and end message go out through SessionChanged and SessionEnded.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CalsaZa.Dispatcher;
using CalsaZa.Remote.Input;
using CalsaZa.Remote.Interactive;
using CalsaZa.Remote.Session;
using Microsoft.Web.WebView2.Core;

namespace CalsaZa.App.Remote;

/// <summary>
/// Remote assistance as the App runs it: the request polling, the clock, the consent and session
/// windows. Created and used on the UI thread; <see cref="Wake"/> may come from any thread.
/// </summary>
public sealed class RemoteAssistance : IRemoteAssistantView, IDisposable
{
    /// <summary>How often the dispatcher is asked for a request when nothing wakes the loop.</summary>
    static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);

    /// <summary>How long Shutdown waits for the end to be reported.</summary>
    static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(3);

    readonly RemoteAssistant _assistant;
    readonly Func<bool> _isActivated;
    readonly System.Windows.Threading.Dispatcher _dispatcher;
    readonly DispatcherTimer _tick;
    readonly WorkstationLock _lock = new();
    /// <summary>Released by Wake; at most one wake is kept.</summary>
    readonly SemaphoreSlim _wake = new(0, 1);
    readonly CancellationTokenSource _stop = new();
    ConsentWindow? _consent;
    SessionWindow? _window;
    bool _componentMissing;
    bool _disposed;

    /// <param name="api">The device endpoints of remote assistance.</param>
    /// <param name="isActivated">Whether the device is activated now; read before every pass.</param>
    public RemoteAssistance(IRemoteAssistantApi api, Func<bool> isActivated)
    {
        _isActivated = isActivated;
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        _assistant = new RemoteAssistant(api, this, new WindowsInputSink(),
            action => _dispatcher.BeginInvoke(action),
            log: Log,
            openClipboard: copied => new ClipboardLink(copied));
        _tick = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) =>
        {
            _lock.Poll();
            _assistant.Tick();
        };
        _lock.Locked += () => _assistant.End(RemoteEndReason.WorkstationLocked);
        _componentMissing = !HasWebViewRuntime();
    }

    /// <summary>The request of the session now open, or <c>null</c> once it has ended.</summary>
    public event Action<ConsentRequest?>? SessionChanged;

    /// <summary>A session ended; the text says why, for the person.</summary>
    public event Action<string>? SessionEnded;

    /// <summary>Whether the WebView2 runtime came or went; read <see cref="IsComponentMissing"/>.</summary>
    public event Action? AvailabilityChanged;

    /// <summary>The WebView2 runtime the session page needs is not installed.</summary>
    public bool IsComponentMissing => _componentMissing;

    /// <summary>Starts the clock and the request polling.</summary>
    public void Start()
    {
        _tick.Start();
        _ = RunChecksAsync(_stop.Token);
    }

    /// <summary>Brings the next request pass forward. Any thread.</summary>
    public void Wake()
    {
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>Ends the session, or withdraws the request being shown.</summary>
    public void End(RemoteEndReason reason) => _dispatcher.Invoke(() => _assistant.End(reason));

    /// <summary>Ends whatever is open and waits a short while for the end to be reported.</summary>
    public void Shutdown(RemoteEndReason reason) => _assistant.Shutdown(reason, ShutdownTimeout);

    /// <summary>Stops polling and ends whatever is open as <see cref="RemoteEndReason.AppExit"/>.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stop.Cancel();
        _tick.Stop();
        Shutdown(RemoteEndReason.AppExit);
    }

    async Task RunChecksAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UpdateAvailability();
            if (_isActivated())
            {
                try { await _assistant.CheckAsync(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception e) { Log("просьбы не получены: " + e.GetType().Name); }
            }

            try { await _wake.WaitAsync(CheckInterval, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    void UpdateAvailability()
    {
        var missing = !HasWebViewRuntime();
        if (missing == _componentMissing) return;
        _componentMissing = missing;
        AvailabilityChanged?.Invoke();
    }

    static bool HasWebViewRuntime()
    {
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (Exception) { return false; }
    }

    static void Log(string line) => Trace.WriteLine("Удалённый доступ: " + line);

    // --- IRemoteAssistantView ------------------------------------------------------

    /// <summary>Not while the computer is locked, nor without the runtime the session page needs.</summary>
    public bool CanShowConsent => !WorkstationLock.QueryLocked() && !_componentMissing;

    /// <inheritdoc />
    public void ShowConsent(ConsentRequest request)
    {
        _consent?.Dismiss();
        var window = new ConsentWindow(request);
        window.Decided += allow => _assistant.Decide(request.SessionId, allow);
        _consent = window;
        window.Show();
        window.Activate();
    }

    /// <inheritdoc />
    public void CloseConsent()
    {
        _consent?.Dismiss();
        _consent = null;
    }

    /// <inheritdoc />
    public IRemoteScreen OpenSession(ConsentRequest request)
    {
        var window = new SessionWindow(request);
        window.StopRequested += () => _assistant.End(RemoteEndReason.ClientStopped);
        _window = window;
        window.Show();
        SessionChanged?.Invoke(request);
        return window;
    }

    /// <inheritdoc />
    public void UpdateSession(RemoteConnection connection) => _window?.ShowConnection(connection);

    /// <inheritdoc />
    public void CloseSession(string message)
    {
        _window?.Finish();
        _window = null;
        SessionChanged?.Invoke(null);
        SessionEnded?.Invoke(message);
    }
}
