/*
 * Keeps one running copy of the program per user session. The first copy owns a named mutex in the
 * session's Local namespace and listens on a named pipe open to the same user only; a later copy
 * connects to that pipe and sends one line: "show" brings the window up, "exit" asks the running
 * copy to close, and "version" is answered with the running copy's version, which Replacement uses
 * to decide whether to offer an update. Events are raised on the listening thread.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using CalsaZa.Update;

namespace CalsaZa.App;

/// <summary>
/// Первый экземпляр программы в сеансе пользователя и канал к нему для последующих запусков.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private const string ShowCommand = "show";
    private const string ExitCommand = "exit";
    private const string VersionCommand = "version";

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);

    private readonly Mutex _mutex;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stopping = new();
    private bool _disposed;

    /// <summary>
    /// Claims first place in this session; a copy that finds the mutex already taken is not first
    /// and does not own it.
    /// </summary>
    public SingleInstance()
    {
        var session = Process.GetCurrentProcess().SessionId;
        _mutex = new Mutex(true, $@"Local\CalsaZa.App.{Environment.UserName}", out var createdNew);
        IsFirst = createdNew;
        // Pipe names are machine-wide, so the session and the user are part of the name.
        _pipeName = $"CalsaZa.App.{session}.{Environment.UserName}";
    }

    /// <summary>True when this process is the first copy in the session.</summary>
    public bool IsFirst { get; }

    /// <summary>A later start asked this copy to show its window.</summary>
    public event EventHandler? ActivationRequested;

    /// <summary>A newer copy asked this one to exit so it can replace it.</summary>
    public event EventHandler? ExitRequested;

    /// <summary>Asks the first copy to show its window.</summary>
    public void SignalExisting()
    {
        // Lets the running copy bring its window to the front; this process was just started by
        // the user and so may hand over that right.
        AllowSetForegroundWindow(AsfwAny);
        Send(ShowCommand);
    }

    /// <summary>Asks the first copy to exit.</summary>
    public void AskExistingToExit() => Send(ExitCommand);

    /// <summary>The running copy's version, or null when it does not answer.</summary>
    public ReleaseVersion? ReadRunningVersion()
    {
        var reply = Send(VersionCommand);
        return ReleaseVersion.TryParseInformational(reply, out var version) ? version : null;
    }

    /// <summary>Starts answering later copies; only the first copy calls it.</summary>
    public void Listen() => _ = Task.Run(() => ListenAsync(_stopping.Token));

    private async Task ListenAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(
                    _pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                using var reader = new StreamReader(server, leaveOpen: true);
                var command = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                switch (command)
                {
                    case ShowCommand:
                        ActivationRequested?.Invoke(this, EventArgs.Empty);
                        break;
                    case ExitCommand:
                        ExitRequested?.Invoke(this, EventArgs.Empty);
                        break;
                    case VersionCommand:
                        await using (var writer = new StreamWriter(server, leaveOpen: true))
                            await writer.WriteLineAsync(AppVersion.Current.ToString()).ConfigureAwait(false);
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (IOException)
            {
                // A caller that went away mid-line; wait for the next one.
            }
        }
    }

    /// <summary>
    /// Sends one command line and returns the answer line, or null when the first copy could not be
    /// reached or did not answer.
    /// </summary>
    private string? Send(string command)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            client.Connect(ConnectTimeout);
            using var writer = new StreamWriter(client, leaveOpen: true) { AutoFlush = true };
            writer.WriteLine(command);
            if (command != VersionCommand)
                return null;
            using var reader = new StreamReader(client, leaveOpen: true);
            return reader.ReadLine();
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Stops listening and gives up first place. Replacement disposes before relaunching and
    /// OnExit disposes again, so a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _stopping.Cancel();
        if (IsFirst)
            _mutex.ReleaseMutex();
        _mutex.Dispose();
    }

    private const int AsfwAny = -1;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
}
