namespace CalsaZa.Update;

/// <summary>The outcome of an attempt to apply an update.</summary>
public enum ApplyResult
{
    /// <summary>The update was applied.</summary>
    Updated = 0,

    /// <summary>The new build failed and the previous build could not be restored.</summary>
    RollbackFailed = 1,

    /// <summary>The previous instance is still running.</summary>
    PreviousStillRunning = 2,

    /// <summary>The update was not applied.</summary>
    NotApplied = 3,

    /// <summary>The update was rolled back.</summary>
    RolledBack = 4
}
