/*
 * Defines the two roles on a signaling session and the three reasons one closes.
 */
namespace CalsaZa.Remote.Signaling;

/// <summary>The roles that can ride a signaling session.</summary>
public enum RemoteRole
{
    /// <summary>The consenting endpoint.</summary>
    Client,
    /// <summary>The remote engineer.</summary>
    Engineer,
}

public enum SignalCloseReason { Stopped, SessionClosed, Rejected }
