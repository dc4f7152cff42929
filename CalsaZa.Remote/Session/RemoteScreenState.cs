/*
 * The screen page's state as it reports it: how far the connection has got, which display is
 * being shown, and whether the data channel that carries input and the clipboard is open.
 */
namespace CalsaZa.Remote.Session;

/// <summary>
/// One report of the page's state. <paramref name="Display"/> is the device name of the display
/// being shown, or <c>null</c> before one is chosen.
/// </summary>
public sealed record RemoteScreenState(RemoteConnection Connection, string? Display, bool ChannelOpen);
