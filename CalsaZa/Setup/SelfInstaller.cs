/*
 * Keeps the program on the computer for the current user: Install copies the running executable
 * (and the provisioning.json beside a portable copy) into the per-user install folder, registers
 * the installed copy to start at logon in the tray through IStartupEntries and writes a desktop
 * shortcut through IDesktopShortcuts. Remove undoes all three. The parameterless constructor uses
 * the default folder, the current user's Run key and a .lnk shortcut on the desktop.
 */
namespace CalsaZa.Setup;

using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using CalsaZa.Shared;

/// <summary>
/// Installs and removes the per-user copy of the program.
/// </summary>
public sealed class SelfInstaller
{
	/// <summary>The startup entry and shortcut name.</summary>
	public const string EntryName = "CalsaZa";

	private const string ShortcutDescription = "Помощник: связь со службой поддержки";

	private readonly InstallLocation _location;
	private readonly IStartupEntries _startup;
	private readonly IDesktopShortcuts _shortcuts;

	/// <summary>
	/// Initializes an installer over the default folder, the Run key and the desktop.
	/// </summary>
	[SupportedOSPlatform("windows")]
	public SelfInstaller()
		: this(new InstallLocation(null), new RunKeyStartupEntries(), new ShellLinkShortcuts())
	{
	}

	/// <summary>
	/// Initializes an installer over the given folder, startup entries and shortcuts.
	/// </summary>
	/// <param name="location">The install folder.</param>
	/// <param name="startup">The startup entries.</param>
	/// <param name="shortcuts">The desktop shortcuts.</param>
	public SelfInstaller(InstallLocation location, IStartupEntries startup, IDesktopShortcuts shortcuts)
	{
		_location = location;
		_startup = startup;
		_shortcuts = shortcuts;
	}

	/// <summary>
	/// Gets the full path of the installed executable.
	/// </summary>
	public string InstalledExecutablePath => _location.InstalledExecutablePath;

	/// <summary>
	/// Gets a value indicating whether the installed copy exists and starts at logon.
	/// </summary>
	public bool SurvivesReboot => File.Exists(InstalledExecutablePath) && _startup.Read(EntryName) is not null;

	/// <summary>
	/// Detects the run mode of an executable.
	/// </summary>
	/// <param name="executablePath">The path of the running executable.</param>
	/// <returns>The detected run mode.</returns>
	public RunMode DetectMode(string executablePath) => _location.DetectMode(executablePath);

	/// <summary>
	/// Copies the executable into the install folder and registers it for logon and the desktop.
	/// </summary>
	/// <param name="executablePath">The path of the running executable.</param>
	/// <returns>The installed executable's path.</returns>
	public string Install(string executablePath)
	{
		Directory.CreateDirectory(_location.Root);
		// The installed copy re-registering itself keeps its own file in place.
		if (DetectMode(executablePath) == RunMode.Portable)
		{
			File.Copy(executablePath, InstalledExecutablePath, overwrite: true);
			var provisioning = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(executablePath))!, ProvisioningFile.FileName);
			if (File.Exists(provisioning)) File.Copy(provisioning, _location.ProvisioningPath, overwrite: true);
		}

		_startup.Write(EntryName, $"\"{InstalledExecutablePath}\" {StartupOptions.TraySwitch}");
		_shortcuts.Write(EntryName, InstalledExecutablePath, ShortcutDescription);
		return InstalledExecutablePath;
	}

	/// <summary>
	/// Removes the logon entry, the shortcut and the install folder.
	/// </summary>
	/// <param name="executablePath">The path of the running executable.</param>
	public void Remove(string executablePath)
	{
		_startup.Remove(EntryName);
		_shortcuts.Delete(EntryName);
		if (!Directory.Exists(_location.Root)) return;

		if (DetectMode(executablePath) == RunMode.Installed)
		{
			// A running executable cannot delete its own file, so a hidden shell removes the folder
			// a few seconds after this process has exited.
			Process.Start(new ProcessStartInfo("cmd.exe")
			{
				Arguments = $"/c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"{_location.Root}\"",
				CreateNoWindow = true,
				UseShellExecute = false,
			})?.Dispose();
			return;
		}

		Directory.Delete(_location.Root, recursive: true);
	}

	/// <summary>
	/// Starts the given executable as a new process.
	/// </summary>
	/// <param name="executablePath">The executable to start.</param>
	public static void Relaunch(string executablePath)
	{
		Process.Start(new ProcessStartInfo(executablePath) { UseShellExecute = true })?.Dispose();
	}
}
