/*
 * Runs an update from outside the installation. It raises the ready signal, waits for the old
 * process named by the command to exit, and swaps in the prepared directory through
 * UpdateInstaller. It then starts the new build with "--updated-to" and the version. The build
 * counts as healthy if it is still running when the health window ends, or if it exits with code
 * 0. Otherwise the runner rolls back and relaunches the restored build with "--update-failed", or
 * reports RollbackFailed when the rollback throws. If the swap itself throws, the runner
 * relaunches the existing executable with those failure arguments.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace CalsaZa.Update;

/// <summary>Applies a prepared update from a process outside the installation.</summary>
public sealed class UpdateApplyRunner
{
    private readonly TimeSpan _exitTimeout;
    private readonly TimeSpan _healthWindow;

    /// <summary>Creates a runner with the given or default deadlines.</summary>
    public UpdateApplyRunner(TimeSpan? exitTimeout = null, TimeSpan? healthWindow = null)
    {
        // When no value is passed, the runner waits 60 s for the old process to exit and watches
        // the new build for 15 s.
        _exitTimeout = exitTimeout ?? TimeSpan.FromSeconds(60);
        _healthWindow = healthWindow ?? TimeSpan.FromSeconds(15);
    }

    /// <summary>Replaces files, starts the new build and restores the previous build unless it remains alive for the health window or exits cleanly.</summary>
    public ApplyResult Run(ApplyCommand command, string sourceDirectory, ReleaseVersion version)
    {
        ArgumentNullException.ThrowIfNull(command);

        ApplyHandshake.Signal(command.ReadySignal);
        var installer = new UpdateInstaller(command.InstallDirectory);
        var executable = Path.Combine(installer.InstallDirectory, command.ExecutableName);
        // These failure arguments are built up front because both the apply-failure path and the
        // rollback path reuse them, for example "--update-failed", "2.1.0" appended to the
        // caller's own arguments.
        string[] relaunch = [.. command.RelaunchArguments, UpdateArguments.UpdateFailed, version.ToString()];
        // If the old process is still alive after the exit timeout, the runner returns before
        // touching any file, so the installation stays as it was.
        if (!WaitForExit(command.WaitProcessId))
        {
            return ApplyResult.PreviousStillRunning;
        }

        try
        {
            installer.Apply(sourceDirectory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // TryStart yields null when the launch fails. Dispose only releases the process
            // handle, so the runner returns at once without waiting for the relaunched build.
            TryStart(executable, relaunch)?.Dispose();
            return ApplyResult.NotApplied;
        }

        using var process = TryStart(
            executable,
            [.. command.RelaunchArguments, UpdateArguments.UpdatedTo, version.ToString()]);
        // Traced case by case: a null process (the launch failed) leads to rollback. A process
        // still running at 15 s returns Updated. A process that exited with code 0 inside the
        // window returns Updated. A process that exited with code 1 inside the window leads to
        // rollback.
        if (process is not null && (!process.WaitForExit(_healthWindow) || process.ExitCode == 0))
        {
            return ApplyResult.Updated;
        }

        try
        {
            // Rollback puts the failed tree aside and moves the retained previous build back under
            // the installation name.
            installer.Rollback();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The previous build is not back in place, so none is relaunched and the caller is told so.
            return ApplyResult.RollbackFailed;
        }

        // The relaunch runs only after Rollback has returned without an exception, so it starts
        // the restored executable.
        TryStart(executable, relaunch)?.Dispose();
        return ApplyResult.RolledBack;
    }

    /// <summary>
    /// Returns true once the process with that id has exited or cannot be found. It returns false
    /// only when the process is still running after the exit timeout.
    /// </summary>
    private bool WaitForExit(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.WaitForExit(_exitTimeout);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that id, which means the
            // process has already exited.
            return true;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    /// <summary>
    /// Starts the executable directly, without the shell, so each entry of ArgumentList reaches the
    /// child as one argument. The working directory is the executable's folder. The method returns
    /// null instead of throwing when the file cannot be started.
    /// </summary>
    private static Process? TryStart(string executable, IReadOnlyList<string> arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(executable)
            };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            return Process.Start(startInfo);
        }
        catch (Exception exception) when (exception is Win32Exception or IOException)
        {
            return null;
        }
    }
}
