/*
 * Installs and removes the on-host agent as a Windows service and reads that service's state.
 * Install validates the provisioning, writes the agent's settings file beside the extracted agent
 * executable, runs the agent's own installer switch and waits for the service to run. Uninstall
 * runs the agent's own uninstaller switch. Both answer with the service state read afterwards.
 * These calls need administrator rights and run in the elevated process.
 */
namespace CalsaZa.Setup;

using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;

/// <summary>
/// Manages the agent's Windows service.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AgentService
{
	/// <summary>The Windows service name the agent installs itself under.</summary>
	public const string ServiceName = "Mesh Agent";

	private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(2);
	private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Reads the agent service's state.
	/// </summary>
	/// <returns>The service state.</returns>
	public AgentServiceState GetState()
	{
		try
		{
			using var service = new ServiceController(ServiceName);
			return service.Status == ServiceControllerStatus.Running ? AgentServiceState.Running : AgentServiceState.Stopped;
		}
		catch (InvalidOperationException)
		{
			// ServiceController reports a service that does not exist by throwing on Status.
			return AgentServiceState.NotInstalled;
		}
	}

	/// <summary>
	/// Installs the agent service with the given provisioning.
	/// </summary>
	/// <param name="agentPath">The extracted agent executable.</param>
	/// <param name="provisioning">The agent provisioning.</param>
	/// <param name="expectedHost">The expected server host, or <see langword="null" />.</param>
	/// <returns>The service state after installation.</returns>
	public AgentServiceState Install(string agentPath, AgentProvisioning provisioning, string? expectedHost)
	{
		MshFile.Validate(provisioning, expectedHost);
		MshFile.Write(agentPath, provisioning);
		RunAgent(agentPath, "-fullinstall");

		try
		{
			using var service = new ServiceController(ServiceName);
			service.WaitForStatus(ServiceControllerStatus.Running, StartTimeout);
		}
		catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException)
		{
			// The state read below tells the caller what happened.
		}

		return GetState();
	}

	/// <summary>
	/// Removes the agent service.
	/// </summary>
	/// <param name="agentPath">The extracted agent executable.</param>
	/// <returns>The service state after removal.</returns>
	public AgentServiceState Uninstall(string agentPath)
	{
		RunAgent(agentPath, "-fulluninstall");
		return GetState();
	}

	private static void RunAgent(string agentPath, string argument)
	{
		var info = new ProcessStartInfo(agentPath)
		{
			UseShellExecute = false,
			CreateNoWindow = true,
			WorkingDirectory = Path.GetDirectoryName(agentPath) ?? string.Empty,
		};
		info.ArgumentList.Add(argument);

		using var process = Process.Start(info) ?? throw new InvalidOperationException("Не удалось запустить агент.");
		if (!process.WaitForExit((int)InstallTimeout.TotalMilliseconds))
			throw new InvalidOperationException("Агент не завершил работу вовремя.");
	}
}
