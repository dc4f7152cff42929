/*
 * Asks the person at the computer whether an engineer may take remote control, and reports the
 * answer through Decided at most once. Allow starts disabled and is enabled by a one-shot timer
 * that starts when the window first renders. Deny takes focus on every activation. The _decided
 * flag is shared by Answer and Dismiss: whichever runs first wins, and the Closed handler's
 * refusal is ignored once it is set.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Threading;
using CalsaZa.Remote.Input;
using CalsaZa.Remote.Session;

namespace CalsaZa.App.Remote;

/// <summary>
/// The user-facing half of remote support: somebody is about to drive this computer,
/// and only the person in front of it may say no.
/// </summary>
/// <remarks>
/// This window is what stands between a stranger and a computer, so the design errs in the
/// user's favour everywhere:
/// the requester is named by the engineer, the ticket is shown, and the question is phrased
/// in terms of what the helper will be able to do — plural screens included.
///
/// Allow is disabled for a short moment after the window appears, so a reflexive click on
/// the dialog — which the user was pressing for some other reason — cannot grant control.
/// Closing the window any way other than Allow is a refusal; there is no path to consent by
/// accident.
///
/// A sound is played when the window appears: this is a tray application, and a dialog that
/// makes no noise can go unnoticed.
/// </remarks>
public partial class ConsentWindow : Window
{
    static readonly TimeSpan AllowDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// One-shot timer: its Tick handler stops it before enabling Allow.
    /// </summary>
    readonly DispatcherTimer _enable = new() { Interval = AllowDelay };
    /// <summary>
    /// Once true, Answer returns early and Dismiss does nothing, so Decided cannot be raised twice.
    /// </summary>
    bool _decided;

    /// <summary>
    /// Creates the window, named with what the computer's user is about to allow.
    /// </summary>
    public ConsentWindow(ConsentRequest request)
    {
        InitializeComponent();

        EngineerText.Text = request.EngineerName;
        ConversationText.Text = "Обращение " + request.ConversationNumber;
        ReasonText.Text = "Причина: " + request.Reason;
        // With a null reason the text would read just the label, so the line is hidden.
        ReasonText.Visibility = request.Reason is null ? Visibility.Collapsed : Visibility.Visible;

        // The display count is read when consent is sought, because that is the screen
        // arrangement the user is being asked about, which may differ from the one at launch.
        if (Displays.Read().Count > 1)
        {
            // Depends on the XAML text containing this exact phrase. If the wording there changes,
            // the replacement quietly does nothing.
            ScopeText.Text = ScopeText.Text.Replace("весь ваш экран", "все ваши экраны", StringComparison.Ordinal);
        }

        _enable.Tick += (_, _) =>
        {
            _enable.Stop();
            AllowButton.IsEnabled = true;
        };
        // Tied to the window appearing, so a window that is never shown makes no sound.
        ContentRendered += (_, _) =>
        {
            // Played once, when the window appears. Exclamation is the sound Windows already
            // uses for "look at this".
            SystemSounds.Exclamation.Play();
            _enable.Start();
        };
        // The safe answer owns the keyboard: an idle press of Enter must allow nothing. The
        // button is disabled during the delay, so focus is taken as the window comes forward
        // rather than left wherever it happened to land.
        Activated += (_, _) => DenyButton.Focus();
        Closed += (_, _) =>
        {
            // Stopped so a window closed within the delay never ticks afterwards.
            _enable.Stop();
            // For example, after Allow, Answer(true) has already set _decided, so this refusal
            // returns without raising Decided. It only fires for the title-bar close or the Cancel
            // key.
            Answer(allow: false);
        };
    }

    /// <summary>Raised exactly once, when the user allows or refuses.</summary>
    public event Action<bool>? Decided;

    /// <summary>
    /// Takes the dialog down because the ask was answered elsewhere — the confirmation call
    /// playing out ended one way or the other, and a window nobody can touch any more has
    /// nothing left to say. Closing it reads as a refusal, which it was not.
    /// </summary>
    public void Dismiss()
    {
        if (_decided)
            return;
        // Set before closing so the Closed handler's Answer(false) is skipped and no refusal is
        // reported.
        _decided = true;
        Hide();
        // After the prompt's own window close has returned: closing one window from inside
        // another's close still in progress is how a dash ends up holding two at once.
        Dispatcher.BeginInvoke(Close);
    }

    void OnAllow(object sender, RoutedEventArgs e) => AnswerAndClose(allow: true);

    void OnDeny(object sender, RoutedEventArgs e) => AnswerAndClose(allow: false);

    void AnswerAndClose(bool allow)
    {
        // Answer must come before Close. Reversed, the Closed handler would report a refusal first
        // and the allow would be dropped.
        Answer(allow);
        Close();
    }

    void Answer(bool allow)
    {
        if (_decided)
            return;
        _decided = true;
        Decided?.Invoke(allow);
    }
}
