/*
 * Turns the running assembly's informational version, or another file's product version, into a
 * ReleaseVersion, falling back to Unknown when parsing fails.
 */
using System.Diagnostics;
using System.Reflection;
using CalsaZa.Update;

namespace CalsaZa.App;

public static class AppVersion
{
    public static ReleaseVersion Current { get; } = Parse(
        typeof(AppVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    /// <summary>
    /// Returns null when the file does not exist.
    /// </summary>
    public static ReleaseVersion? ReadFile(string path) => File.Exists(path)
        ? Parse(FileVersionInfo.GetVersionInfo(path).ProductVersion)
        : null;

    public static ReleaseVersion Parse(string? text) =>
        ReleaseVersion.TryParseInformational(text, out var version) ? version : ReleaseVersion.Unknown;

    /// <summary>
    /// True only when Patch is above zero, so a version with patch 0 is not a release.
    /// </summary>
    public static bool IsRelease(ReleaseVersion version) => version.Patch > 0;
}
