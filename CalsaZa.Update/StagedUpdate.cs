namespace CalsaZa.Update;

/// <summary>
/// A release unpacked in the staging directory, with the executable found inside it.
/// </summary>
public sealed record StagedUpdate(ReleaseVersion Version, string Directory, string ExecutablePath);
