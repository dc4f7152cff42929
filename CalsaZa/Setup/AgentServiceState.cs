namespace CalsaZa.Setup;

/// <summary>
/// Represents the state of the agent's Windows service.
/// </summary>
public enum AgentServiceState
{
	/// <summary>The service is not installed.</summary>
	NotInstalled,

	/// <summary>The service is installed but not running.</summary>
	Stopped,

	/// <summary>The service is running.</summary>
	Running,
}
