/*
 * Periodically checks for a newer signed release on a UI dispatcher timer and raises Found with
 * the version. The timer fires first one minute after Start, then every six hours, because each
 * tick resets the interval; Start does nothing unless the current build counts as a release. Each
 * check has its own one-minute timeout linked to the shared stop token, and Dispose stops the
 * timer, cancels that token and disposes the transport.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Threading;
using CalsaZa.Update;

namespace CalsaZa.App;

/// <summary>
/// Периодически ищет более новую подписанную версию программы и сообщает о ней через <see cref="Found"/>.
/// </summary>
public sealed class ClientUpdates : IDisposable
{
    /// <summary>Страница с файлом там, где его увидел бы врач или техник, а не только программа.</summary>
    public const string DownloadPage = "https://vendor.example/pomoshnik";

    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(1);

    private readonly ReleaseFeed _feed;
    private readonly HttpUpdateTransport _transport = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly DispatcherTimer _timer = new() { Interval = FirstCheck };

    public event Action<ReleaseVersion>? Found;

    public ClientUpdates()
    {
        // Подпись релиза проверяется по доверенным ключам обновлений.
        _feed = new ReleaseFeed(
            new UpdateOptions("engineer", "beta", FeedLayout.Resolve(Environment.GetEnvironmentVariable("CALSAZA_UPDATE_FEED")), AppVersion.Current, string.Empty),
            _transport,
            new ReleaseSignatureVerifier(TrustedUpdateKeys.All));
        _timer.Tick += OnTick;
    }

    /// <summary>Первая проверка вскоре после запуска; дальше — раз в несколько часов, пока программа открыта.</summary>
    public void Start()
    {
        if (AppVersion.IsRelease(AppVersion.Current))
        {
            _timer.Start();
        }
    }

    public void Dispose()
    {
        _timer.Stop();
        _stop.Cancel();
        _transport.Dispose();
    }

    private async void OnTick(object? sender, EventArgs e)
    {
        // Setting the long interval at the start of the first tick turns the one-minute first
        // check into a six-hour cycle.
        _timer.Interval = Interval;

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            timeout.CancelAfter(RequestTimeout);
            var version = await _feed.FindNewerAsync(timeout.Token);
            // The stop check keeps Found from firing after Dispose when a check completes as the
            // program closes.
            if (version is not null && !_stop.IsCancellationRequested)
            {
                Found?.Invoke(version.Value);
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
        {
            // Проверку отменили по таймауту или при закрытии программы.
        }
    }
}
