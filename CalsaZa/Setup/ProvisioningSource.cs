/*
 * Finds the provisioning this computer has: the provisioning.json beside a portable copy comes
 * first, then the one kept with the installed copy. A file that cannot be read counts as absent.
 */
namespace CalsaZa.Setup;

using System.IO;

/// <summary>
/// Locates the provisioning available to the running program.
/// </summary>
public static class ProvisioningSource
{
	/// <summary>
	/// Resolves the provisioning beside the running executable or with the installed copy.
	/// </summary>
	/// <returns>The provisioning, or <see langword="null" /> when none is found.</returns>
	public static AgentProvisioning? Resolve()
	{
		var executable = Environment.ProcessPath;
		var beside = executable is null ? null : Path.Combine(Path.GetDirectoryName(executable)!, ProvisioningFile.FileName);
		foreach (var path in new[] { beside, new InstallLocation(null).ProvisioningPath })
		{
			if (path is null || !File.Exists(path)) continue;
			try
			{
				return ProvisioningFile.Read(path);
			}
			catch (AgentProvisioningException)
			{
			}
		}

		return null;
	}
}
