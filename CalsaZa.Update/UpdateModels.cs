/*
 * Defines two enums: UpdateFailure, which classifies what went wrong during an update, and
 * UpdateStatus, which gives the outcome of an update check.
 */
namespace CalsaZa.Update;

/// <summary>What kind of failure an update ran into.</summary>
public enum UpdateFailure
{
    /// <summary>
    /// None is the first member and so the zero value, which any unassigned UpdateFailure field
    /// holds by default.
    /// </summary>
    None,

    /// <summary>A network request failed.</summary>
    Network,

    /// <summary>A signature did not verify.</summary>
    Signature,

    /// <summary>A release description could not be read.</summary>
    Description,

    /// <summary>A release description has expired.</summary>
    Expired,

    /// <summary>A downloaded package was not the expected one.</summary>
    Package,

    /// <summary>A file could not be created, read, or finished.</summary>
    Storage
}

/// <summary>The result of an update check.</summary>
public enum UpdateStatus
{
    /// <summary>The running release is current.</summary>
    UpToDate,

    /// <summary>A newer release is ready.</summary>
    Ready,

    /// <summary>An offered release was not installed.</summary>
    Skipped,

    /// <summary>The update failed.</summary>
    Failed
}
