/*
 * Defines the four outcomes of an incoming session offer: one shown, three dropped.
 */
namespace CalsaZa.Remote.Session;

/// <summary>
/// What became of an incoming session offer.
/// </summary>
public enum OfferOutcome
{
    /// <summary>
    /// The offer was put in front of the person as a consent prompt.
    /// </summary>
    Shown,
    /// <summary>Already on a session or already ringing. A second offer is dropped, never
    /// stacked.</summary>
    IgnoredBusy,
    /// <summary>The person declined within the cooldown window: refused locally, no prompt.</summary>
    IgnoredCooldown,
    /// <summary>A request already seen: dropped as a replay.</summary>
    IgnoredReplay,
}
