namespace CalsaZa.Shared;

/// <summary>
/// Defines desktop-shortcut access required by setup and agent services.
/// </summary>
public interface IDesktopShortcuts
{
	/// <summary>Determines whether a shortcut file exists.</summary>
	/// <param name="name">The shortcut file name without a directory or extension.</param>
	/// <returns><see langword="true" /> when the shortcut exists; otherwise, <see langword="false" />.</returns>
	bool Exists(string name);

	/// <summary>Gets the fully qualified target path stored in a shortcut.</summary>
	/// <param name="name">The shortcut file name without a directory or extension.</param>
	/// <returns>The target path, or <see langword="null" /> if the shortcut does not exist or has no target.</returns>
	string? ReadTarget(string name);

	/// <summary>Creates or updates a Windows shortcut.</summary>
	/// <param name="name">The shortcut file name without a directory or extension.</param>
	/// <param name="executablePath">The fully qualified target executable path.</param>
	/// <param name="description">The shortcut description.</param>
	void Write(string name, string executablePath, string description);

	/// <summary>Deletes a shortcut file if it exists.</summary>
	/// <param name="name">The shortcut file name without a directory or extension.</param>
	void Delete(string name);
}
