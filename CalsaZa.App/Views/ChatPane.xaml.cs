/*
 * Binds a chat view model to its message list and composer. A DataContext change unhooks the old
 * model, hooks the new one, clears the draft and scrolls to the end. While a screenshot or report
 * waits for confirmation, the attach and send buttons are disabled, focus moves to the matching
 * confirm button, and Escape cancels both. Sending takes the draft, clears the box and awaits the
 * model. Screenshot capture hides the host window, grabs the whole virtual screen as PNG, restores
 * the window and offers the bytes to the model, which holds them until confirmed or cancelled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalsaZa.Setup;

namespace CalsaZa.App.Views;

/// <summary>
/// Conversation screen: read what the dispatcher wrote, attach a screenshot, write back.
/// </summary>
/// <remarks>
/// A freshly opened thread replaces the previous one, so the model is re-subscribed and the
/// composer cleared on every assignment.
/// </remarks>
public partial class ChatPane : UserControl
{
    /// <summary>
    /// The model whose events are currently hooked. It is kept so they can be unhooked on the next
    /// DataContext change; otherwise an old thread's messages would keep scrolling this pane.
    /// </summary>
    ChatViewModel? _model;

    /// <summary>Creates the pane.</summary>
    public ChatPane()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_model is not null)
        {
            _model.Messages.CollectionChanged -= OnMessagesChanged;
            _model.PropertyChanged -= OnModelPropertyChanged;
        }

        // A DataContext that is not a ChatViewModel leaves the field null, and every handler below
        // then returns early.
        _model = e.NewValue as ChatViewModel;
        if (_model is null)
            return;

        _model.Messages.CollectionChanged += OnMessagesChanged;
        _model.PropertyChanged += OnModelPropertyChanged;
        DraftBox.Clear();
        ApplyPendingState();
        ScrollToEnd();
    }

    void OnMessagesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => ScrollToEnd();

    void OnModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the two pending flags change what the composer allows, so other property changes
        // are ignored.
        if (e.PropertyName is nameof(ChatViewModel.HasPendingScreenshot) or nameof(ChatViewModel.HasPendingReport))
            ApplyPendingState();
    }

    /// <summary>
    /// Decides what the composer does while something is waiting to be looked at.
    /// </summary>
    /// <remarks>
    /// Disabled buttons lose the keyboard, so focus is sent to the confirmation that is
    /// waiting, or back to the composer once nothing is.
    /// </remarks>
    void ApplyPendingState()
    {
        var pending = HasPending;
        ScreenshotButton.IsEnabled = !pending;
        ReportButton.IsEnabled = !pending;
        SendButton.IsEnabled = !pending;

        // Deferred to Input priority so the confirm panel, which is shown through its Visibility
        // binding, can appear before focus is moved onto its button.
        Dispatcher.BeginInvoke(() =>
        {
            if (pending)
                (_model?.HasPendingReport == true ? ConfirmReportButton : ConfirmScreenshotButton).Focus();
            else if (IsVisible)
                DraftBox.Focus();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    void OnPaneKeyDown(object sender, KeyEventArgs e)
    {
        // This runs from the pane's PreviewKeyDown, so Escape is seen before child controls get
        // it. Both cancels are called because either one may be the pending item.
        if (e.Key == Key.Escape && HasPending)
        {
            e.Handled = true;
            _model!.CancelScreenshot();
            _model.CancelReport();
        }
    }

    bool HasPending => _model is not null && (_model.HasPendingScreenshot || _model.HasPendingReport);

    /// <summary>
    /// Deferred so the ScrollViewer can lay out a newly added message first; scrolling at once
    /// would stop at the old end.
    /// </summary>
    void ScrollToEnd() => Dispatcher.BeginInvoke(
        () => MessagesScroll.ScrollToEnd());

    async void OnSend(object sender, RoutedEventArgs e) => await SendDraftAsync();

    async void OnDraftKeyDown(object sender, KeyEventArgs e)
    {
        // The box accepts Return, so a plain Enter inserts a line break and only Ctrl+Enter sends.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            e.Handled = true;
            await SendDraftAsync();
        }
    }

    async System.Threading.Tasks.Task SendDraftAsync()
    {
        // A blank or whitespace-only draft is left in the box and nothing is sent.
        if (_model is null || HasPending || string.IsNullOrWhiteSpace(DraftBox.Text))
            return;

        // The text is captured and the box cleared before the await, so another Ctrl+Enter during
        // the send finds an empty draft.
        var text = DraftBox.Text;
        DraftBox.Clear();
        SendButton.IsEnabled = false;
        try
        {
            await _model.SendAsync(text, null);
        }
        finally
        {
            // Runs whether or not the send throws, so the button is always re-enabled.
            SendButton.IsEnabled = true;
            DraftBox.Focus();
        }
    }

    async void OnAttachScreenshot(object sender, RoutedEventArgs e)
    {
        if (_model is null)
            return;

        // Disabled so a second click cannot start an overlapping capture. ApplyPendingState in
        // the outer finally decides whether it comes back.
        ScreenshotButton.IsEnabled = false;

        // This window steps aside while the snapshot is taken and comes back right after it,
        // so the picture shows what is behind it; the pause lets the screen repaint first.
        var window = Window.GetWindow(this);
        try
        {
            window?.Hide();
            await System.Threading.Tasks.Task.Delay(250);
            byte[] png;
            try
            {
                png = ScreenCapture.CaptureVirtualScreenPng();
            }
            finally
            {
                // The inner finally brings the window back even when the capture throws.
                window?.Show();
                window?.Activate();
            }
            // Nothing is sent yet. The model holds the image as pending, which triggers
            // ApplyPendingState through its property change.
            _model.OfferScreenshot(png);
        }
        catch (Exception)
        {
            // Nothing captured — the attachment stays empty.
        }
        finally
        {
            // If the offer set a pending flag, the buttons stay disabled and focus goes to the
            // confirm button. After a failed capture they are re-enabled.
            ApplyPendingState();
        }
    }

    void OnAttachReport(object sender, RoutedEventArgs e)
    {
        // The report is built for the install mode detected from the running executable's path. An
        // empty string is passed when ProcessPath is null.
        _model?.OfferReport(SupportReport.Create(new InstallLocation(null).DetectMode(Environment.ProcessPath ?? "")));
    }

    void OnCancelReport(object sender, RoutedEventArgs e) => _model?.CancelReport();

    async void OnConfirmReport(object sender, RoutedEventArgs e)
    {
        if (_model is not null)
            await _model.ConfirmReportAsync();
    }

    void OnCancelScreenshot(object sender, RoutedEventArgs e)
        => _model?.CancelScreenshot();

    async void OnConfirmScreenshot(object sender, RoutedEventArgs e)
    {
        if (_model is null)
            return;
        // The current draft travels with the screenshot, and the box is cleared so the same text
        // is not sent again.
        var text = DraftBox.Text;
        DraftBox.Clear();
        await _model.ConfirmScreenshotAsync(text);
    }
}
