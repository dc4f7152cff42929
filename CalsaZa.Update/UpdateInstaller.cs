/*
 * Replaces one installation directory using sibling directories named with the suffixes ".new",
 * ".previous" and ".failed". Apply copies the prepared build into ".new" and renames the
 * installation to ".previous". It then renames ".new" into place, and moves ".previous" back if
 * that last rename throws. Rollback moves the current tree to ".failed" and renames ".previous"
 * back. Cleanup removes all three siblings and ignores I/O and access errors.
 */
namespace CalsaZa.Update;

/// <summary>Replaces the installation with a prepared directory and retains the previous build for rollback.</summary>
public sealed partial class UpdateInstaller
{
    private const string NewSuffix = ".new";
    private const string PreviousSuffix = ".previous";
    private const string FailedSuffix = ".failed";

    private readonly string _installDirectory;
    private readonly int _moveAttempts;
    private readonly TimeSpan _moveDelay;

    /// <summary>Creates an installer for one explicitly owned directory.</summary>
    public UpdateInstaller(string installDirectory, int moveAttempts = 40, TimeSpan? moveDelay = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);
        // The trailing separator is trimmed so that appending a suffix names a sibling. For
        // example, "D:\App\" becomes "D:\App", so the retained build is "D:\App.previous" and not
        // "D:\App\.previous" inside the folder.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
        var parent = Path.GetDirectoryName(full);
        // A drive root has no parent, so GetDirectoryName returns null and there would be nowhere
        // to put the siblings.
        if (parent is null || parent.Length == 0)
        {
            throw new ArgumentException("Папка программы не может быть корнем диска.", nameof(installDirectory));
        }

        _installDirectory = full;
        // A zero or negative value for moveAttempts is raised to 1.
        _moveAttempts = Math.Max(1, moveAttempts);
        _moveDelay = moveDelay ?? TimeSpan.FromMilliseconds(500);
    }

    /// <summary>The owned installation directory.</summary>
    public string InstallDirectory => _installDirectory;

    /// <summary>The retained previous installation used by rollback.</summary>
    public string PreviousDirectory => _installDirectory + PreviousSuffix;

    /// <summary>Whether a previous installation is currently retained.</summary>
    public bool HasPrevious => Directory.Exists(PreviousDirectory);

    /// <summary>Copies a prepared build beside the installation, switches directories and retains the old build.</summary>
    /// <exception cref="IOException">A file in the current installation is locked.</exception>
    public void Apply(string sourceDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDirectory);
        var source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourceDirectory));
        if (!Directory.Exists(source))
        {
            throw new DirectoryNotFoundException("Папка подготовленного обновления не найдена.");
        }

        if (!Directory.Exists(_installDirectory))
        {
            throw new DirectoryNotFoundException("Папка программы не найдена.");
        }

        var next = _installDirectory + NewSuffix;
        // Any stale ".new" tree is deleted because CopyTree uses File.Copy without overwrite,
        // which throws on files that already exist.
        DeleteDirectory(next);
        try
        {
            // The copy finishes before the installation is touched, so a copy failure leaves the
            // installation unchanged. Deleting ".previous" frees that name for the current build,
            // and the build kept there before is discarded.
            CopyTree(source, next);
            DeleteDirectory(PreviousDirectory);
            Move(_installDirectory, PreviousDirectory);
        }
        catch
        {
            TryDeleteDirectory(next);
            throw;
        }

        try
        {
            Move(next, _installDirectory);
        }
        catch
        {
            // The final rename failed, so the retained build is moved back under the installation
            // name before the exception is rethrown.
            Move(PreviousDirectory, _installDirectory);
            TryDeleteDirectory(next);
            throw;
        }
    }

    /// <summary>Restores the retained build and preserves the unsuccessful installation under a separate name.</summary>
    public void Rollback()
    {
        if (!HasPrevious)
        {
            throw new InvalidOperationException("Прежняя версия не сохранена.");
        }

        var failed = _installDirectory + FailedSuffix;
        // Each rollback replaces the ".failed" slot, so only the most recent failed installation
        // is kept.
        DeleteDirectory(failed);
        // The installation path can be missing if an earlier swap stopped between its two renames.
        // In that case only the retained build is moved back.
        if (Directory.Exists(_installDirectory))
        {
            Move(_installDirectory, failed);
        }

        Move(PreviousDirectory, _installDirectory);
    }

    /// <summary>Deletes retained update trees regardless of an earlier move failure.</summary>
    public void Cleanup()
    {
        TryDeleteDirectory(PreviousDirectory);
        TryDeleteDirectory(_installDirectory + NewSuffix);
        TryDeleteDirectory(_installDirectory + FailedSuffix);
    }

    /// <summary>
    /// Directories are created before files so that empty folders are reproduced and every file's
    /// parent already exists. Relative paths keep the source layout under the destination.
    /// </summary>
    private static void CopyTree(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)));
        }
    }

    private static void DeleteDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            DeleteDirectory(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
