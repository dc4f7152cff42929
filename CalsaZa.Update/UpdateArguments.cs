/*
 * Defines the command-line flags of a replacement run and converts between an ApplyCommand and its
 * argument list. ToArguments writes --apply-update followed by flag and value pairs, and TryParse
 * reads that same shape back and rejects anything else, so the two must change together when a
 * flag is added. ReadVersion separately scans an argument list for a version given after a named
 * flag such as --updated-to.
 */
using System.Globalization;

namespace CalsaZa.Update;

/// <summary>
/// Аргументы командной строки для запуска замены.
/// </summary>
public static class UpdateArguments
{
    public const string Apply = "--apply-update";
    public const string InstallDirectory = "--install-dir";
    public const string WaitProcess = "--wait-pid";
    public const string Executable = "--executable";
    public const string Relaunch = "--relaunch-arg";
    public const string ReadySignal = "--ready-signal";
    public const string UpdatedTo = "--updated-to";
    public const string UpdateFailed = "--update-failed";

    /// <summary>
    /// Читает версию, переданную после аргумента с заданным именем.
    /// </summary>
    public static ReleaseVersion? ReadVersion(IReadOnlyList<string> arguments, string name)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // Stopping one short of the end keeps the value index in range. The scan checks every
        // position, not just pairs, and returns the first match whose next argument parses, so
        // ["--updated-to", "bad", "--updated-to", "2.0.1"] yields 2.0.1.
        for (var index = 0; index < arguments.Count - 1; index++)
        {
            if (string.Equals(arguments[index], name, StringComparison.Ordinal)
                && ReleaseVersion.TryParse(arguments[index + 1], out var version))
            {
                return version;
            }
        }

        return null;
    }
}

/// <summary>
/// Параметры запуска замены. <see cref="TryParse"/> разбирает аргументы без доступа
/// к файловой системе.
/// </summary>
public sealed record ApplyCommand(
    string InstallDirectory,
    int WaitProcessId,
    string ExecutableName,
    IReadOnlyList<string> RelaunchArguments,
    string? ReadySignal = null)
{
    /// <summary>
    /// The result always has odd length: seven base items, plus two for the ready signal and two
    /// per relaunch argument, matching the parity check in TryParse. Relaunch values keep their
    /// order because each one gets its own flag.
    /// </summary>
    public IReadOnlyList<string> ToArguments()
    {
        var result = new List<string>
        {
            UpdateArguments.Apply,
            UpdateArguments.InstallDirectory,
            InstallDirectory,
            UpdateArguments.WaitProcess,
            WaitProcessId.ToString(CultureInfo.InvariantCulture),
            UpdateArguments.Executable,
            ExecutableName,
        };
        if (ReadySignal is not null)
        {
            result.Add(UpdateArguments.ReadySignal);
            result.Add(ReadySignal);
        }

        foreach (var item in RelaunchArguments)
        {
            result.Add(UpdateArguments.Relaunch);
            result.Add(item);
        }

        return result;
    }

    public static ApplyCommand? TryParse(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // An odd count means everything after --apply-update forms complete name and value pairs,
        // so arguments[index + 1] in the loop is always in range.
        if (arguments.Count == 0 || !string.Equals(arguments[0], UpdateArguments.Apply,
                StringComparison.Ordinal) || arguments.Count % 2 == 0)
        {
            return null;
        }

        string? installDirectory = null;
        string? executableName = null;
        int? waitProcessId = null;
        string? readySignal = null;
        var relaunchArguments = new List<string>();

        for (var index = 1; index < arguments.Count; index += 2)
        {
            var value = arguments[index + 1];
            // An unknown flag rejects the whole command; a repeated flag overwrites the earlier
            // value, except --relaunch-arg, which accumulates.
            switch (arguments[index])
            {
                case UpdateArguments.InstallDirectory:
                    installDirectory = value;
                    break;
                case UpdateArguments.Executable:
                    executableName = value;
                    break;
                case UpdateArguments.WaitProcess:
                    // NumberStyles.None refuses signs and spaces, and overflow makes TryParse
                    // fail; zero passes here but is rejected below.
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture,
                            out var pid))
                    {
                        return null;
                    }

                    waitProcessId = pid;
                    break;
                case UpdateArguments.Relaunch:
                    relaunchArguments.Add(value);
                    break;
                case UpdateArguments.ReadySignal:
                    // Only names of the form ApplyHandshake.IsName accepts are allowed through.
                    if (!ApplyHandshake.IsName(value))
                    {
                        return null;
                    }

                    readySignal = value;
                    break;
                default:
                    return null;
            }
        }

        // A relative install directory is refused. The executable must be a bare file name ending
        // in .exe in any letter case, so "sub/app.exe" fails because Path.GetFileName returns
        // "app.exe".
        if (installDirectory is null || !Path.IsPathFullyQualified(installDirectory)
            || waitProcessId is null or <= 0 || executableName is null
            || executableName != Path.GetFileName(executableName)
            || !executableName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return new ApplyCommand(installDirectory, waitProcessId.Value, executableName,
            relaunchArguments, readySignal);
    }
}
