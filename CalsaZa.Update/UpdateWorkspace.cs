/*
 * Derives every path it uses from one work directory: a downloads directory, a staged directory
 * with one subdirectory per release version, and a JSON state file. FindStaged scans the staged
 * directory for the newest release above the running one that contains the executable. RemoveStale
 * deletes the downloads and any staged directory not named for a newer release. FailedVersion and
 * MarkFailed read and overwrite a single failed_version entry in the state file. Apart from the
 * paths, nothing is held in memory, so each call reads the disk afresh.
 */
using System.Text.Json;

namespace CalsaZa.Update;

/// <summary>
/// Owns the directories automatic updates write to and the small state file they share.
///
/// Staged releases are kept in directories named for their version, so a later start can find them again
/// and remove those that are no longer newer than the running release.
/// </summary>
public sealed class UpdateWorkspace
{
    private const string PendingSuffix = ".tmp";
    private readonly string _stateFile;

    /// <param name="workDirectory">The product's work directory; the workspace lives beneath it.</param>
    public UpdateWorkspace(string workDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workDirectory);

        // GetFullPath resolves a relative work directory against the current directory, and the
        // trim drops a trailing separator, so "work/" and "work" give the same Root.
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workDirectory));
        DownloadsDirectory = Path.Combine(Root, "downloads");
        StagedDirectory = Path.Combine(Root, "staged");
        _stateFile = Path.Combine(Root, "state.json");
    }

    /// <summary>The work directory the workspace lives in.</summary>
    public string Root { get; }

    /// <summary>Where downloads are written.</summary>
    public string DownloadsDirectory { get; }

    /// <summary>Where releases are unpacked, one subdirectory per version.</summary>
    public string StagedDirectory { get; }

    /// <summary>The directory a release's files are unpacked into.</summary>
    /// <param name="version">The release staged by the directory.</param>
    public string StagedPath(ReleaseVersion version)
    {
        return Path.Combine(StagedDirectory, version.ToString());
    }

    /// <summary>The reserved name a download is unpacked into before it is moved to its staged path.</summary>
    /// <param name="version">The release being unpacked.</param>
    public string PendingPath(ReleaseVersion version)
    {
        // The pending directory is a sibling of the staged one, with ".tmp" appended to the
        // version name.
        return StagedPath(version) + PendingSuffix;
    }

    /// <summary>
    /// Finds the newest staged release that is newer than the one running.
    ///
    /// Directories whose name cannot be parsed as a version, or that hold no application executable, are
    /// ignored rather than offered.
    /// </summary>
    /// <param name="current">The release running now. Only newer releases are returned.</param>
    /// <param name="executableName">The bare name of the application executable expected inside.</param>
    public StagedUpdate? FindStaged(ReleaseVersion current, string executableName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executableName);

        if (!Directory.Exists(StagedDirectory))
            return null;

        StagedUpdate? best = null;
        foreach (string directory in Directory.EnumerateDirectories(StagedDirectory))
        {
            // Skips names that do not parse, and releases at or below the running one.
            if (!ReleaseVersion.TryParse(Path.GetFileName(directory), out ReleaseVersion version) || version <= current)
                continue;

            // The directory enumeration order is unspecified, so the best candidate is tracked
            // here, and versions that cannot beat it skip the file check.
            if (best is not null && version <= best.Version)
                continue;

            string executable = Path.Combine(directory, executableName);
            // A newer directory without the executable does not hide an older valid one. For
            // example, with 1.0 running and staged 1.2 (no executable) and 1.1 (with one), 1.1 is
            // returned.
            if (File.Exists(executable))
                best = new StagedUpdate(version, directory, executable);
        }

        return best;
    }

    /// <summary>The release last recorded as failed, or null if none is recorded or the state cannot be read.</summary>
    public ReleaseVersion? FailedVersion
    {
        get
        {
            try
            {
                if (!File.Exists(_stateFile)) return null;

                using var document = JsonDocument.Parse(File.ReadAllBytes(_stateFile));
                // Yields null unless the root is an object whose failed_version property is a
                // string that parses as a version.
                return document.RootElement is { ValueKind: JsonValueKind.Object } root
                    && root.TryGetProperty("failed_version", out JsonElement value)
                    && value.ValueKind == JsonValueKind.String
                    && ReleaseVersion.TryParse(value.GetString(), out ReleaseVersion version)
                        ? version : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // An unreadable or malformed state file counts as no record; other exception types
                // still propagate.
                return null;
            }
        }
    }

    /// <summary>Records that a release has failed, replacing any earlier record.</summary>
    public void MarkFailed(ReleaseVersion version)
    {
        Directory.CreateDirectory(Root);
        // The whole file is rewritten with only this entry, so just one failed version is ever
        // kept.
        File.WriteAllText(_stateFile, JsonSerializer.Serialize(
            new Dictionary<string, string> { ["failed_version"] = version.ToString() }));
    }

    /// <summary>
    /// Removes the downloads directory and every staged directory that is not named for a release newer
    /// than <paramref name="current"/>.
    /// </summary>
    public void RemoveStale(ReleaseVersion current)
    {
        // Downloads are removed regardless of version.
        TryDelete(DownloadsDirectory);

        if (!Directory.Exists(StagedDirectory))
            return;

        // ToArray takes a snapshot, so the loop does not enumerate a directory it is deleting
        // from.
        foreach (string directory in Directory.EnumerateDirectories(StagedDirectory).ToArray())
        {
            // Names that do not parse are deleted as well, and only directories named for a
            // release newer than current survive.
            if (!ReleaseVersion.TryParse(Path.GetFileName(directory), out ReleaseVersion version) || version <= current)
                TryDelete(directory);
        }
    }

    internal static void TryDelete(string directory)
    {
        // Deletion failures are swallowed so that cleanup never stops the caller, and a missing
        // directory is simply skipped.
        try
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A directory left behind is reconsidered on a later cleanup.
        }
    }
}
