/*
 * What the agent monitor last learned from the on-host agent: its connection to the server, as
 * registration answered it, and the remote sessions the agent holds now. Empty stands for no
 * reachable agent.
 */
namespace CalsaZa.Agent;

/// <summary>
/// The agent's connection to its server.
/// </summary>
/// <param name="Connected">Whether the agent is connected to the server.</param>
public sealed record AgentState(bool Connected);

/// <summary>
/// A remote session the agent holds.
/// </summary>
/// <param name="Id">The session id.</param>
/// <param name="User">Who is connected.</param>
public sealed record AgentSession(string Id, string User);

/// <summary>
/// A published view of the agent.
/// </summary>
/// <param name="Connection">The agent's connection, or null when no agent is reachable.</param>
/// <param name="Sessions">The agent's remote sessions.</param>
public sealed record AgentSnapshot(AgentState? Connection, IReadOnlyList<AgentSession> Sessions)
{
	/// <summary>No reachable agent.</summary>
	public static AgentSnapshot Empty { get; } = new(null, []);

	/// <summary>Whether someone is connected to this computer through the agent.</summary>
	public bool HasActiveSession => Sessions.Count > 0;
}
