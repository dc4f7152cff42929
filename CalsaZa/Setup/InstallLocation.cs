/*
 * Knows where the per-user installed copy lives and tells from an executable's path whether the
 * program runs as that installed copy or as a portable (downloaded) copy. The root defaults to
 * the program folder under the user's local application data; a test or caller may pass another
 * root. Paths are compared in full and without regard to case, as Windows compares them.
 */
namespace CalsaZa.Setup;

using System.IO;

/// <summary>
/// Describes the per-user install folder and detects the run mode of an executable.
/// </summary>
/// <param name="root">The install folder, or <see langword="null" /> for the default per-user folder.</param>
public sealed class InstallLocation(string? root)
{
	/// <summary>The file name of the installed executable.</summary>
	public const string ExecutableName = "CalsaZa.exe";

	/// <summary>
	/// Gets the install folder.
	/// </summary>
	public string Root { get; } = Path.GetFullPath(root ?? Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "CalsaZa"));

	/// <summary>
	/// Gets the full path of the installed executable.
	/// </summary>
	public string InstalledExecutablePath => Path.Combine(Root, ExecutableName);

	/// <summary>
	/// Gets the path of the provisioning file kept with the installed copy.
	/// </summary>
	public string ProvisioningPath => Path.Combine(Root, ProvisioningFile.FileName);

	/// <summary>
	/// Detects whether the executable is the installed copy.
	/// </summary>
	/// <param name="executablePath">The path of the running executable.</param>
	/// <returns><see cref="RunMode.Installed" /> for the installed executable; otherwise <see cref="RunMode.Portable" />.</returns>
	public RunMode DetectMode(string executablePath)
	{
		// An empty path (no process path known) is never the installed copy.
		if (string.IsNullOrEmpty(executablePath)) return RunMode.Portable;
		return string.Equals(Path.GetFullPath(executablePath), InstalledExecutablePath, StringComparison.OrdinalIgnoreCase)
			? RunMode.Installed
			: RunMode.Portable;
	}
}
