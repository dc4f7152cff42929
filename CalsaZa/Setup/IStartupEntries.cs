namespace CalsaZa.Setup;

/// <summary>
/// Defines the startup-entry access required by setup services.
/// </summary>
public interface IStartupEntries
{
	/// <summary>
	/// Reads the value for the specified startup entry name.
	/// </summary>
	/// <param name="name">The startup entry name.</param>
	/// <returns>The stored value, or <see langword="null" /> when the value does not exist.</returns>
	string? Read(string name);

	/// <summary>
	/// Writes or replaces the value for the specified startup entry name.
	/// </summary>
	/// <param name="name">The startup entry name.</param>
	/// <param name="command">The command line to store.</param>
	void Write(string name, string command);

	/// <summary>
	/// Removes the specified startup entry if it exists.
	/// </summary>
	/// <param name="name">The startup entry name.</param>
	void Remove(string name);
}
