/*
 * The small window shown while an engineer is connected. It hosts the screen page (LocalPage,
 * embedded HTML and JS) in WebView2 and is the session's IRemoteScreen: the page's messages come
 * out as its events, its methods go to the page. The frames the page streams are taken here from
 * the chosen display by ScreenCapture and posted to the page, because
 * LocalPage refuses the browser's own screen capture. Commands made before the page has loaded
 * wait for it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CalsaZa.Dispatcher;
using CalsaZa.Remote.Exchange;
using CalsaZa.Remote.Input;
using CalsaZa.Remote.Session;
using CalsaZa.Shared;

namespace CalsaZa.App.Remote;

/// <summary>
/// The session window and its screen page.
/// </summary>
public partial class SessionWindow : Window, IRemoteScreen
{
    /// <summary>How often a frame of the display is taken.</summary>
    static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(200);

    const string PagePrefix = "CalsaZa.App.Remote.Page.";

    readonly DispatcherTimer _frames = new() { Interval = FrameInterval };
    readonly List<string> _waiting = [];
    bool _loaded;
    bool _finished;
    Display? _display;
    RemoteConnection _connection = RemoteConnection.Connecting;
    bool _channelOpen;

    /// <summary>Creates the window for the session the person allowed.</summary>
    public SessionWindow(ConsentRequest request)
    {
        InitializeComponent();
        EngineerText.Text = request.EngineerName + ", обращение " + request.ConversationNumber;
        var area = SystemParameters.WorkArea;
        Left = area.Right - Width - 16;
        Top = area.Bottom - Height - 16;

        var displays = Displays.Read();
        DisplayBox.ItemsSource = displays;
        DisplayBox.Visibility = displays.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (displays.Count > 0) DisplayBox.SelectedIndex = 0;

        _frames.Tick += (_, _) => SendFrame();
        Closing += (_, e) =>
        {
            // Closing the window by hand stops the session; Finish closes it for good.
            if (_finished) return;
            e.Cancel = true;
            StopRequested?.Invoke();
        };
        Loaded += async (_, _) =>
        {
            try
            {
                await Page.EnsureCoreWebView2Async();
                Page.CoreWebView2.WebMessageReceived += (_, e) => OnPageMessage(e.WebMessageAsJson);
                LocalPage.Open(Page.CoreWebView2, typeof(SessionWindow).Assembly, PagePrefix, "session.html", "session.js");
            }
            catch (Exception e)
            {
                Failed?.Invoke("страница не открылась: " + e.GetType().Name);
            }
        };
    }

    /// <summary>The person asked to stop the session.</summary>
    public event Action? StopRequested;

    /// <inheritdoc />
    public event Action<string, JsonElement>? SignalReady;

    /// <inheritdoc />
    public event Action<RemoteScreenState>? ScreenChanged;

    /// <inheritdoc />
    public event Action<JsonElement>? InputReceived;

    /// <inheritdoc />
    public event Action<string>? ClipboardReceived;

    /// <inheritdoc />
    public event Action<bool>? ClipboardShared;

    /// <inheritdoc />
    public event Action<string>? Failed;

    /// <inheritdoc />
    public void Start(IReadOnlyList<RemoteIceServer> iceServers)
    {
        Post(new JsonObject { ["kind"] = "start", ["iceServers"] = IceServers(iceServers) });
        _frames.Start();
    }

    /// <inheritdoc />
    public void RestartIce(IReadOnlyList<RemoteIceServer> iceServers) =>
        Post(new JsonObject { ["kind"] = "restartIce", ["iceServers"] = IceServers(iceServers) });

    /// <inheritdoc />
    public void Signal(string type, JsonElement body) =>
        Post(new JsonObject { ["kind"] = "signal", ["type"] = type, ["body"] = JsonNode.Parse(body.GetRawText()) });

    /// <inheritdoc />
    public void SendClipboard(ClipboardCopy copy) =>
        Post(new JsonObject { ["kind"] = "clipboard", ["text"] = copy.Text ?? string.Empty });

    /// <summary>Shows how far the connection has got.</summary>
    public void ShowConnection(RemoteConnection connection) => StatusText.Text = connection switch
    {
        RemoteConnection.Connected => "Инженер видит ваш экран.",
        RemoteConnection.Lost => "Связь прервалась, восстанавливаем…",
        _ => "Подключение…",
    };

    /// <summary>Stops the frames and closes the window for good.</summary>
    public void Finish()
    {
        _finished = true;
        _frames.Stop();
        Page.Dispose();
        // After a close still in progress has returned: Finish also runs from inside the Closing
        // handler (the X, or the application closing its windows), where Close would throw.
        Dispatcher.BeginInvoke(Close);
    }

    void OnStop(object sender, RoutedEventArgs e) => StopRequested?.Invoke();

    void OnDisplayChanged(object sender, SelectionChangedEventArgs e)
    {
        _display = DisplayBox.SelectedItem as Display;
        ReportState();
    }

    void ReportState() => ScreenChanged?.Invoke(new RemoteScreenState(_connection, _display?.Device, _channelOpen));

    void OnPageMessage(string json)
    {
        using var document = JsonDocument.Parse(json);
        var message = document.RootElement;
        switch (message.GetProperty("kind").GetString())
        {
            case "ready":
                _loaded = true;
                foreach (var waiting in _waiting) Page.CoreWebView2.PostWebMessageAsJson(waiting);
                _waiting.Clear();
                break;
            case "signal":
                SignalReady?.Invoke(message.GetProperty("type").GetString()!, message.GetProperty("body").Clone());
                break;
            case "state":
                _connection = message.GetProperty("connection").GetString() switch
                {
                    "connected" => RemoteConnection.Connected,
                    "lost" => RemoteConnection.Lost,
                    _ => RemoteConnection.Connecting,
                };
                _channelOpen = message.GetProperty("channelOpen").GetBoolean();
                ReportState();
                break;
            case "input":
                InputReceived?.Invoke(message.GetProperty("event").Clone());
                break;
            case "clipboard":
                ClipboardReceived?.Invoke(message.GetProperty("text").GetString() ?? string.Empty);
                break;
            case "clipboardShared":
                ClipboardShared?.Invoke(message.GetProperty("shared").GetBoolean());
                break;
            case "failed":
                Failed?.Invoke(message.GetProperty("reason").GetString() ?? string.Empty);
                break;
        }
    }

    void Post(JsonObject message)
    {
        var json = message.ToJsonString();
        if (_loaded) Page.CoreWebView2.PostWebMessageAsJson(json);
        else _waiting.Add(json);
    }

    /// <summary>Takes the chosen display as a JPEG and hands it to the page's canvas.</summary>
    void SendFrame()
    {
        if (!_loaded || _display is not { } display) return;
        var jpeg = ScreenCapture.Capture(display.Left, display.Top, display.Width, display.Height,
            System.Drawing.Imaging.ImageFormat.Jpeg);
        Post(new JsonObject
        {
            ["kind"] = "frame",
            ["width"] = display.Width,
            ["height"] = display.Height,
            ["data"] = "data:image/jpeg;base64," + Convert.ToBase64String(jpeg),
        });
    }

    static JsonArray IceServers(IReadOnlyList<RemoteIceServer> servers)
    {
        var list = new JsonArray();
        foreach (var server in servers)
        {
            var urls = new JsonArray();
            foreach (var url in server.Urls) urls.Add(url);
            list.Add(new JsonObject { ["urls"] = urls, ["username"] = server.Username, ["credential"] = server.Credential });
        }
        return list;
    }
}
