namespace CalsaZa.Setup;

/// <summary>
/// Identifies whether the setup executable is running from a portable folder or an installed app folder.
/// </summary>
public enum RunMode
{
	/// <summary>The app is running from a portable folder that still includes provisioning.json.</summary>
	Portable,

	/// <summary>The app is running from an installed application directory.</summary>
	Installed,
}
