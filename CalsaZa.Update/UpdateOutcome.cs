namespace CalsaZa.Update;

/// <summary>Result of one update check and staging run.</summary>
public sealed record UpdateOutcome(
    UpdateStatus Status,
    UpdateFailure Failure = UpdateFailure.None,
    StagedUpdate? Staged = null,
    ReleaseVersion? Version = null,
    bool Required = false);
