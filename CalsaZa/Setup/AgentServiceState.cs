namespace CalsaZa.Setup;

/// <summary>
/// Represents the Windows service state of CalsaZa.Agent.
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
