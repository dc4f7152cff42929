/*
 * Stores startup entries as values of the current user's Run key, which Windows reads at logon
 * and starts each value's command line.
 */
namespace CalsaZa.Setup;

using System.Runtime.Versioning;
using Microsoft.Win32;

/// <summary>
/// Implements <see cref="IStartupEntries" /> over HKCU\Software\Microsoft\Windows\CurrentVersion\Run.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RunKeyStartupEntries : IStartupEntries
{
	private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

	/// <inheritdoc />
	public string? Read(string name)
	{
		using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
		return key?.GetValue(name) as string;
	}

	/// <inheritdoc />
	public void Write(string name, string command)
	{
		using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
		key.SetValue(name, command, RegistryValueKind.String);
	}

	/// <inheritdoc />
	public void Remove(string name)
	{
		using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
		key?.DeleteValue(name, throwOnMissingValue: false);
	}
}
