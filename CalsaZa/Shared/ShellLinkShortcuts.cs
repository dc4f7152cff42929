/*
 * Keeps .lnk shortcuts on the current user's desktop through the Windows shell's ShellLink COM
 * object: IShellLinkW sets and reads the target and description, IPersistFile saves and loads the
 * file. IShellLinkW declares its methods in the vtable order Windows defines.
 */
namespace CalsaZa.Shared;

using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Text;

/// <summary>
/// Implements <see cref="IDesktopShortcuts" /> with shell links on the desktop.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ShellLinkShortcuts : IDesktopShortcuts
{
	/// <summary>
	/// Size of the buffer that ReadTarget passes to GetPath, which receives it as cch, the largest
	/// number of characters the shell may write.
	/// </summary>
	private const int MaxPath = 260;

	/// <inheritdoc />
	public bool Exists(string name) => File.Exists(PathOf(name));

	/// <inheritdoc />
	public string? ReadTarget(string name)
	{
		var path = PathOf(name);
		// A missing shortcut file returns null before any COM object is created.
		if (!File.Exists(path)) return null;

		// Every ShellLink created here is released in a finally block, so neither a throwing Load
		// nor a throwing Save leaves the COM object alive.
		var link = (IShellLinkW)new ShellLink();
		try
		{
			((IPersistFile)link).Load(path, 0);
			var target = new StringBuilder(MaxPath);
			link.GetPath(target, target.Capacity, IntPtr.Zero, 0);
			// An empty buffer after GetPath means the link holds no file-system path, and that is
			// reported as null, the same as a missing file.
			return target.Length == 0 ? null : target.ToString();
		}
		finally
		{
			// FinalReleaseComObject drops the wrapper's references to the shell object at once
			// instead of waiting for finalization, so the link must not be used after this point.
			Marshal.FinalReleaseComObject(link);
		}
	}

	/// <inheritdoc />
	public void Write(string name, string executablePath, string description)
	{
		var link = (IShellLinkW)new ShellLink();
		try
		{
			link.SetPath(executablePath);
			// The shortcut starts in the executable's own folder; GetDirectoryName returns null
			// for a root path, and then an empty working directory is set.
			link.SetWorkingDirectory(Path.GetDirectoryName(executablePath) ?? string.Empty);
			link.SetDescription(description);
			((IPersistFile)link).Save(PathOf(name), true);
		}
		finally
		{
			Marshal.FinalReleaseComObject(link);
		}
	}

	/// <inheritdoc />
	public void Delete(string name)
	{
		var path = PathOf(name);
		// Deleting a shortcut that is not there does nothing and does not throw.
		if (File.Exists(path)) File.Delete(path);
	}

	/// <summary>
	/// Callers pass the bare name, and ".lnk" is appended here, so "CalsaZa" maps to the file
	/// CalsaZa.lnk in the current user's desktop folder.
	/// </summary>
	private static string PathOf(string name) =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name + ".lnk");

	/// <summary>
	/// The ShellLink coclass id: new ShellLink() creates the shell's link object, which is then
	/// cast to IShellLinkW and IPersistFile.
	/// </summary>
	[ComImport]
	[Guid("00021401-0000-0000-C000-000000000046")]
	private class ShellLink
	{
	}

	/// <summary>
	/// COM calls these methods by vtable slot, not by name, so every member must stay in this exact
	/// order, including the ones never called; removing or reordering one would send SetPath and
	/// the other calls to the wrong slot.
	/// </summary>
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("000214F9-0000-0000-C000-000000000046")]
	private interface IShellLinkW
	{
		/// <summary>
		/// ReadTarget passes IntPtr.Zero for pfd, so no WIN32_FIND_DATA is filled in and only the
		/// path string comes back.
		/// </summary>
		void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);

		void GetIDList(out IntPtr ppidl);

		void SetIDList(IntPtr pidl);

		void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);

		void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);

		void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);

		void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);

		void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);

		void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);

		void GetHotkey(out short pwHotkey);

		void SetHotkey(short wHotkey);

		void GetShowCmd(out int piShowCmd);

		void SetShowCmd(int iShowCmd);

		void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);

		void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);

		void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);

		void Resolve(IntPtr hwnd, uint fFlags);

		void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
	}
}
