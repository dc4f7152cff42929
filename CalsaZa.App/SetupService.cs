/*
 * Wraps self-installation and the install or removal of an agent program embedded in the assembly.
 * Agent changes need administrator rights, so EnableAdminHelp and DisableAdminHelp restart this
 * same executable through UAC with command-line switches and wait for it. The elevated process
 * runs InstallAgentElevated or RemoveAgentElevated, which extract the embedded agent to a fresh
 * temporary folder, run it through AgentService and report 0 for success. RunElevated turns that
 * exit code, a refusal or a timeout into a SetupOutcome.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using CalsaZa.Setup;

namespace CalsaZa.App;

public sealed class SetupService
{
    // Программа агента встраивается в этот ресурс при сборке.
    private const string AgentResourceName = "CalsaZa.App.Resources.MeshAgent.exe";

    private const int NativeErrorCanceledByUser = 1223;

    private readonly SelfInstaller _installer = new();
    private readonly AgentService _agent = new();

    public SetupService(string? expectedHost)
    {
        ExpectedHost = expectedHost;
        ExecutablePath = Environment.ProcessPath ?? string.Empty;
    }

    public string? ExpectedHost { get; }

    public string ExecutablePath { get; }

    public RunMode Mode => _installer.DetectMode(ExecutablePath);

    public bool SurvivesReboot => _installer.SurvivesReboot;

    public AgentServiceState AgentState => _agent.GetState();

    /// <summary>
    /// Checks only that the resource exists, without reading it.
    /// </summary>
    public static bool HasBundledAgent =>
        Assembly.GetExecutingAssembly().GetManifestResourceInfo(AgentResourceName) is not null;
    public string? KeepOnComputer()
    {
        try
        {
            // Returns the installer's result, or null when copying fails with an IO or access
            // error.
            return _installer.Install(ExecutablePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void Relaunch(string executablePath)
    {
        SelfInstaller.Relaunch(executablePath);
    }

    public Task<SetupOutcome> EnableAdminHelpAsync(AgentProvisioning? provisioning)
    {
        return Task.Run(() => EnableAdminHelp(provisioning));
    }

    public Task<SetupOutcome> DisableAdminHelpAsync() => Task.Run(DisableAdminHelp);

    private SetupOutcome EnableAdminHelp(AgentProvisioning? provisioning)
    {
        if (!HasBundledAgent) return SetupOutcome.AgentMissing;
        if (provisioning is null) return SetupOutcome.NotProvisioned;

        try
        {
            // Validating before elevation keeps bad provisioning from ever raising a UAC prompt;
            // the elevated process validates again because it receives only a file path.
            MshFile.Validate(provisioning, ExpectedHost);
        }
        catch (AgentProvisioningException)
        {
            return SetupOutcome.NotProvisioned;
        }

        // The provisioning reaches the elevated process as a temporary file whose path is the
        // argument after --install-agent; it is deleted once the elevated run has ended.
        var path = ProvisioningFile.WriteTemporary(provisioning);
        var arguments = new List<string> { StartupOptions.InstallAgentSwitch, path };
        if (ExpectedHost is not null)
        {
            arguments.Add(StartupOptions.ExpectHostSwitch);
            arguments.Add(ExpectedHost);
        }

        try
        {
            return RunElevated(arguments);
        }
        finally
        {
            File.Delete(path);
        }
    }

    private SetupOutcome DisableAdminHelp() => RunElevated([StartupOptions.RemoveAgentSwitch]);

    public void RemoveFromComputer() => _installer.Remove(ExecutablePath);

    // Эти две команды выполняет уже поднятая программа.
    public static int InstallAgentElevated(StartupOptions options)
    {
        // Exit codes: 2 when no provisioning path was passed, 1 on any exception or when the agent
        // does not end up Running, and 0 otherwise.
        if (options.ProvisioningPath is null) return 2;

        try
        {
            var provisioning = ProvisioningFile.Read(options.ProvisioningPath);
            MshFile.Validate(provisioning, options.ExpectedHost);

            // A new GUID per run keeps the folder unique, and the finally removes it whether
            // installation succeeds or throws.
            var directory = Path.Combine(Path.GetTempPath(), $"calsaza-agent-{Guid.NewGuid():N}");
            Directory.CreateDirectory(directory);
            try
            {
                var agent = ExtractAgent(directory);
                return new AgentService().Install(agent, provisioning, options.ExpectedHost)
                       == AgentServiceState.Running
                    ? 0
                    : 1;
            }
            finally
            {
                TryDeleteDirectory(directory);
            }
        }
        catch (Exception)
        {
            return 1;
        }
    }

    public static int RemoveAgentElevated()
    {
        var directory = Path.Combine(Path.GetTempPath(), $"calsaza-agent-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        try
        {
            var agent = ExtractAgent(directory);
            return new AgentService().Uninstall(agent) == AgentServiceState.NotInstalled
                ? 0
                : 1;
        }
        catch (Exception)
        {
            return 1;
        }
        finally
        {
            TryDeleteDirectory(directory);
        }
    }

    // Запускает эту же программу с повышением прав через UAC; отказ пользователя даёт Declined.
    private SetupOutcome RunElevated(IReadOnlyList<string> arguments)
    {
        // UseShellExecute is required for the runas verb to raise the UAC prompt.
        var info = new ProcessStartInfo(ExecutablePath)
        {
            UseShellExecute = true,
            Verb = "runas",
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);

        try
        {
            using var process = Process.Start(info);
            if (process is null) return SetupOutcome.Failed;

            // A child still running after five minutes counts as Failed and is not stopped.
            process.WaitForExit((int)TimeSpan.FromMinutes(5).TotalMilliseconds);
            return process.HasExited && process.ExitCode == 0 ? SetupOutcome.Done : SetupOutcome.Failed;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == NativeErrorCanceledByUser)
        {
            return SetupOutcome.Declined;
        }
        catch (Exception)
        {
            return SetupOutcome.Failed;
        }
    }

    private static string ExtractAgent(string directory)
    {
        using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(AgentResourceName)
                           ?? throw new InvalidOperationException("В сборке нет файла агента.");
        var path = Path.Combine(directory, "MeshAgent.exe");
        using var target = File.Create(path);
        source.CopyTo(target);
        return path;
    }

    /// <summary>
    /// Cleanup errors are swallowed so that a leftover folder does not change the exit code.
    /// </summary>
    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            Directory.Delete(directory, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
