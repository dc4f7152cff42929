/*
 * The settings the support service hands out for the on-host agent: the server it connects to,
 * the server's identity and the device group it joins. They travel as provisioning.json and end up
 * in the agent's own settings file. AgentProvisioningException reports settings that are broken,
 * incomplete or meant for another host.
 */
namespace CalsaZa.Setup;

/// <summary>
/// Represents the agent settings issued by the support service.
/// </summary>
/// <param name="ServerUrl">The agent server's WebSocket URL.</param>
/// <param name="ServerId">The agent server's identity hash.</param>
/// <param name="MeshId">The device group identifier.</param>
/// <param name="MeshName">The device group name.</param>
public sealed record AgentProvisioning(
	string? ServerUrl,
	string? ServerId,
	string? MeshId,
	string? MeshName = null);

/// <summary>
/// The exception thrown when agent provisioning cannot be used.
/// </summary>
public sealed class AgentProvisioningException : Exception
{
	/// <summary>
	/// Initializes the exception with a message.
	/// </summary>
	/// <param name="message">The message.</param>
	/// <param name="innerException">The exception that caused this one, if any.</param>
	public AgentProvisioningException(string message, Exception? innerException = null)
		: base(message, innerException)
	{
	}
}
