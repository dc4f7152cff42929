/*
 * The agent's own settings file (.msh): one Key=Value line per setting, placed beside the agent
 * executable with the same base name. Validate checks that provisioning names a server, its
 * identity and a device group, that the server URL is absolute and, when a host is expected, that
 * the URL's host is that host.
 */
namespace CalsaZa.Setup;

using System.IO;
using System.Text;

/// <summary>
/// Validates provisioning and writes the agent's settings file.
/// </summary>
public static class MshFile
{
	/// <summary>
	/// Checks that provisioning is complete and meant for the expected host.
	/// </summary>
	/// <param name="provisioning">The provisioning to check.</param>
	/// <param name="expectedHost">The expected server host, or <see langword="null" /> to accept any.</param>
	/// <exception cref="AgentProvisioningException">The provisioning is incomplete or names another host.</exception>
	public static void Validate(AgentProvisioning provisioning, string? expectedHost)
	{
		if (string.IsNullOrWhiteSpace(provisioning.ServerUrl)
			|| string.IsNullOrWhiteSpace(provisioning.ServerId)
			|| string.IsNullOrWhiteSpace(provisioning.MeshId))
		{
			throw new AgentProvisioningException("В настройках агента не хватает адреса сервера, его отпечатка или группы.");
		}

		if (!Uri.TryCreate(provisioning.ServerUrl, UriKind.Absolute, out var server))
			throw new AgentProvisioningException("Адрес сервера агента указан неверно.");

		if (expectedHost is not null && !string.Equals(server.Host, expectedHost, StringComparison.OrdinalIgnoreCase))
			throw new AgentProvisioningException($"Настройки агента выданы для сервера {server.Host}, а не {expectedHost}.");
	}

	/// <summary>
	/// Gets the settings file path for an agent executable.
	/// </summary>
	/// <param name="agentPath">The agent executable's path.</param>
	/// <returns>The settings file path.</returns>
	public static string PathFor(string agentPath) => Path.ChangeExtension(agentPath, ".msh");

	/// <summary>
	/// Writes the settings file beside the agent executable.
	/// </summary>
	/// <param name="agentPath">The agent executable's path.</param>
	/// <param name="provisioning">The validated provisioning.</param>
	/// <returns>The settings file path.</returns>
	public static string Write(string agentPath, AgentProvisioning provisioning)
	{
		var text = new StringBuilder()
			.Append("MeshName=").Append(provisioning.MeshName ?? string.Empty).Append("\r\n")
			.Append("MeshID=").Append(provisioning.MeshId).Append("\r\n")
			.Append("ServerID=").Append(provisioning.ServerId).Append("\r\n")
			.Append("MeshServer=").Append(provisioning.ServerUrl).Append("\r\n");
		var path = PathFor(agentPath);
		File.WriteAllText(path, text.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
		return path;
	}
}
