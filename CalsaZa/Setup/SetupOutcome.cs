/*
 * Names how a setup request that may need administrator rights ended: applied, refused at the UAC
 * prompt, impossible because this build carries no agent program or the computer has no
 * provisioning yet, or failed for any other reason.
 */
namespace CalsaZa.Setup;

/// <summary>
/// Represents the result of enabling or disabling admin help.
/// </summary>
public enum SetupOutcome
{
	/// <summary>The change was applied.</summary>
	Done,

	/// <summary>The user refused the elevation prompt.</summary>
	Declined,

	/// <summary>This build has no embedded agent program.</summary>
	AgentMissing,

	/// <summary>The computer has no complete provisioning for the agent.</summary>
	NotProvisioned,

	/// <summary>The change failed for another reason.</summary>
	Failed,
}
