/*
 * Checks for a newer signed release and stages it into the local workspace. RunAsync lets only one
 * run proceed at a time. RunCoreAsync reads the verified feed, compares the release with the
 * current version, and honours a recorded failed version. It reuses a staged directory that
 * already contains the executable. Otherwise StageAsync downloads the package to a ".part" file,
 * checks its size and SHA-256, and extracts it into a pending directory. The pending directory is
 * renamed to the staged path only after the executable is found inside it. Every outcome after the
 * feed read also reports whether the release's minimum version makes the update required.
 */
using System.Security.Cryptography;

namespace CalsaZa.Update;

/// <summary>Reads a signed feed, stages a verified package and reports whether a later build can be applied.</summary>
public sealed class UpdateClient
{
    private readonly UpdateOptions _options;
    private readonly IUpdateTransport _transport;
    private readonly ReleaseFeed _feed;
    private readonly UpdateWorkspace _workspace;
    /// <summary>
    /// A semaphore with one slot keeps concurrent runs from writing to the same ".part" file and
    /// the same pending and staged paths.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Creates a client from configured feed, verifier and independent local workspace.</summary>
    public UpdateClient(
        UpdateOptions options,
        IUpdateTransport transport,
        ReleaseSignatureVerifier verifier,
        UpdateWorkspace workspace,
        TimeProvider? time = null)
    {
        _feed = new ReleaseFeed(options, transport, verifier, time);
        _options = options;
        _transport = transport;
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
    }

    /// <summary>Checks, downloads and stages one later signed release.</summary>
    public async Task<UpdateOutcome> RunAsync(bool retryFailed, CancellationToken cancellationToken)
    {
        // If cancellation happens while waiting, WaitAsync throws before the try block, so Release
        // is never called for a slot that was not taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await RunCoreAsync(retryFailed, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<UpdateOutcome> RunCoreAsync(bool retryFailed, CancellationToken cancellationToken)
    {
        var (failure, release) = await _feed.ReadAsync(cancellationToken).ConfigureAwait(false);
        if (release is null)
        {
            return Failed(failure);
        }

        // An equal or older release counts as UpToDate. Nothing is staged and no version is
        // reported.
        if (release.Version <= _options.CurrentVersion)
        {
            return new UpdateOutcome(UpdateStatus.UpToDate);
        }

        // Required is true only when the feed gives a minimum that is above the running version.
        // For example, running 1.2 against a minimum of 1.5 gives true. Without a minimum it is
        // false.
        var required = release.MinimumVersion is { } minimum && _options.CurrentVersion < minimum;
        // A version recorded as failed is reported as Skipped unless the caller asks to retry it.
        // The outcome still carries the version and the Required flag.
        if (!retryFailed && _workspace.FailedVersion == release.Version)
        {
            return new UpdateOutcome(UpdateStatus.Skipped, UpdateFailure.None, null, release.Version, required);
        }

        var stagedPath = _workspace.StagedPath(release.Version);
        var executable = Path.Combine(stagedPath, _options.ExecutableName);
        // A staged directory that already holds the executable is reused without downloading,
        // because the staged path only appears through the final rename in StageAsync. When
        // StageAsync returns None, the pattern does not match and the code falls through to Ready.
        if (!File.Exists(executable) && await StageAsync(release, cancellationToken).ConfigureAwait(false) is { } stagingFailure and not UpdateFailure.None)
        {
            return Failed(stagingFailure, release.Version, required);
        }

        return new UpdateOutcome(
            UpdateStatus.Ready,
            UpdateFailure.None,
            new StagedUpdate(release.Version, stagedPath, executable),
            release.Version,
            required);
    }

    private async Task<UpdateFailure> StageAsync(ReleaseDescription release, CancellationToken cancellationToken)
    {
        // The download goes into a ".part" file named after the package file. The finally block at
        // the end of StageAsync always deletes it.
        var download = Path.Combine(_workspace.DownloadsDirectory, release.Package.File + ".part");
        var pending = _workspace.PendingPath(release.Version);
        var staged = _workspace.StagedPath(release.Version);
        try
        {
            Directory.CreateDirectory(_workspace.DownloadsDirectory);
            Directory.CreateDirectory(_workspace.StagedDirectory);
            try
            {
                // FileMode.Create truncates any leftover ".part" file. The stream is disposed at
                // the end of this inner block, before MatchesAsync reopens the same file for
                // reading.
                await using var destination = new FileStream(download, FileMode.Create, FileAccess.Write, FileShare.None);
                await _transport.DownloadAsync(
                    FeedLayout.Package(_options, release),
                    destination,
                    release.Package.Size,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (ReleaseFeed.IsTransportFailure(exception))
            {
                // Only exceptions that ReleaseFeed.IsTransportFailure accepts become Network. Any
                // other exception continues to the outer handlers or to the caller.
                return UpdateFailure.Network;
            }

            if (!await MatchesAsync(download, release.Package, cancellationToken).ConfigureAwait(false))
            {
                return UpdateFailure.Package;
            }

            // Leftover pending and staged trees from an earlier interrupted run are removed, so
            // extraction and the final move start with both targets absent.
            UpdateWorkspace.TryDelete(pending);
            UpdateWorkspace.TryDelete(staged);
            try
            {
                // An archive that cannot be read raises InvalidDataException, which is reported as
                // a Package failure, the same as a hash mismatch.
                PackageExtractor.Extract(download, release.Package.Root, pending);
            }
            catch (InvalidDataException)
            {
                return UpdateFailure.Package;
            }

            if (!File.Exists(Path.Combine(pending, _options.ExecutableName)))
            {
                return UpdateFailure.Package;
            }

            // The rename comes last, so a staged directory exists only after the download, the
            // hash check, the extraction and the executable check have all succeeded.
            Directory.Move(pending, staged);
            return UpdateFailure.None;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Any IOException or UnauthorizedAccessException that reaches this handler, from
            // directory creation, the file, the deletes or the move, is reported as Storage.
            return UpdateFailure.Storage;
        }
        finally
        {
            // After a successful move the pending path no longer exists, so this delete only
            // matters when an earlier step failed.
            TryDeleteFile(download);
            UpdateWorkspace.TryDelete(pending);
        }
    }

    private static async Task<bool> MatchesAsync(string path, ReleasePackage package, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length check comes first, so a file of the wrong size is rejected without being
        // hashed.
        if (stream.Length != package.Size)
        {
            return false;
        }

        var actual = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        var expected = Convert.FromHexString(package.Sha256);
        // FixedTimeEquals takes time that does not depend on where the bytes differ, and it
        // returns false when the two arrays differ in length.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>
    /// Failure outcomes never carry a staged update. The version and the Required flag are filled
    /// in only by callers that have already read a release.
    /// </summary>
    private static UpdateOutcome Failed(UpdateFailure failure, ReleaseVersion? version = null, bool required = false) =>
        new(UpdateStatus.Failed, failure, Version: version, Required: required);

    private static void TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
