/*
 * The one thing the message watcher needs from the desktop: a way to show a reminder. The
 * application implements it with a tray balloon.
 */
namespace CalsaZa.App;

/// <summary>Shows a reminder about new support messages to the user.</summary>
public interface IMessageNotifier
{
    /// <summary>Shows <paramref name="notification"/>; may be called from any thread.</summary>
    void Show(MessageNotification notification);
}
