namespace CalsaZa.Remote.Input;

/// <summary>
/// Applies the remote pointer to the client's own machine. The seam KEEPS the
/// capture -> wire -> apply path in-process so it is testable without drawing anywhere.
/// </summary>
public interface IInputSink
{
    /// <summary>
    /// Directs coordinates at the display the engineer is viewing: references into
    /// that display's own frame, applied against that display's own bounds. Takes effect at
    /// the first following <see cref="Apply"/>. An empty, blank, unknown or over-long name
    /// directs coordinates at the PRIMARY display and returns false, so a name the client
    /// does not have never mis-aims the pointer at a display the engineer is not watching.
    /// Never throws on untrusted names.
    /// </summary>
    bool SelectDisplay(string device);

    /// <summary>
    /// Applies one input message. Unknown actions are ignored (forward compatibility).
    /// </summary>
    void Apply(InputEvent input);

    /// <summary>
    /// Releases every button the engineer is holding RIGHT NOW and returns how many were
    /// released. Idempotent (an empty set releases nothing). Runs between
    /// <see cref="Apply"/> calls on the same thread, like the rest of the sink.
    /// </summary>
    int ReleaseAll();

    /// <summary>
    /// One release-retry cycle: re-sends any stranded up event and clears whatever
    /// acknowledges. Runs between <see cref="Apply"/> calls on the same thread, like the
    /// rest of the sink.
    /// </summary>
    void RetryReleases();
}
