/*
 * Turns the setup program's command-line arguments into an immutable options record that names the
 * action (run, install agent or remove agent) along with the tray flag, activation token,
 * provisioning path and expected host. Parse walks the arguments once and replaces the record
 * through a with-expression for each switch it recognizes. RequiresElevation is then derived from
 * the final Action.
 */
namespace CalsaZa.Setup;

using System.Collections.Generic;

/// <summary>
/// Represents the startup actions supported by the setup executable.
/// </summary>
public enum StartupAction
{
	/// <summary>The default action that runs the setup UI and provisioning flow.</summary>
	Run,

	/// <summary>Installs the SYSTEM service task and exits.</summary>
	InstallAgent,

	/// <summary>Removes the SYSTEM service task and exits.</summary>
	RemoveAgent,
}

/// <summary>
/// Represents the options parsed from the setup executable's command line.
/// </summary>
/// <param name="Action">The startup action to perform.</param>
/// <param name="StartInTray">Whether the app starts minimized to the tray.</param>
/// <param name="InstallationToken">The activation token passed on the command line.</param>
/// <param name="ProvisioningPath">The provisioning file path used when installing the agent.</param>
/// <param name="ExpectedHost">The host the agent's server URL must name, or <see langword="null" />.</param>
public sealed record StartupOptions(
	StartupAction Action = StartupAction.Run,
	bool StartInTray = false,
	string? InstallationToken = null,
	string? ProvisioningPath = null,
	string? ExpectedHost = null)
{
	/// <summary>Starts the app in the tray.</summary>
	public const string TraySwitch = "--tray";

	/// <summary>Supplies an activation token as the next argument.</summary>
	public const string ActivateSwitch = "--activate";

	/// <summary>Installs the agent using the provisioning path given as the next argument.</summary>
	public const string InstallAgentSwitch = "--install-agent";

	/// <summary>Removes the agent.</summary>
	public const string RemoveAgentSwitch = "--remove-agent";

	/// <summary>Supplies the expected host as the next argument.</summary>
	public const string ExpectHostSwitch = "--expect-host";

	/// <summary>
	/// Gets a value indicating whether the selected action requires administrator rights.
	/// </summary>
	public bool RequiresElevation => Action is StartupAction.InstallAgent or StartupAction.RemoveAgent;

	/// <summary>
	/// Parses the command-line arguments into startup options.
	/// </summary>
	/// <param name="args">The command-line arguments.</param>
	/// <returns>The parsed startup options.</returns>
	public static StartupOptions Parse(IReadOnlyList<string> args)
	{
		// Defaults are Run, no tray and null strings, and an empty argument list returns them
		// unchanged.
		var options = new StartupOptions();
		for (var index = 0; index < args.Count; index++)
		{
			// The value-taking cases require hasValue, so a trailing "--activate" with nothing
			// after it matches no case and is ignored instead of reading past the end.
			var hasValue = index + 1 < args.Count;
			// Matching ignores case because the switch constants are lowercase, so "--TRAY" works.
			// Unrecognized arguments fall through with no effect.
			switch (args[index].ToLowerInvariant())
			{
				case TraySwitch:
					options = options with { StartInTray = true };
					break;

				case ActivateSwitch when hasValue:
					// Pre-incrementing consumes the value so it is not parsed again as a switch;
					// ["--activate", "--tray"] gives the token "--tray" and leaves StartInTray
					// false.
					options = options with { InstallationToken = args[++index] };
					break;

				case InstallAgentSwitch when hasValue:
					// A later action switch overwrites this one: "--install-agent p
					// --remove-agent" ends as RemoveAgent with ProvisioningPath still "p".
					options = options with { Action = StartupAction.InstallAgent, ProvisioningPath = args[++index] };
					break;

				case RemoveAgentSwitch:
					options = options with { Action = StartupAction.RemoveAgent };
					break;

				case ExpectHostSwitch when hasValue:
					options = options with { ExpectedHost = args[++index] };
					break;
			}
		}

		return options;
	}
}
