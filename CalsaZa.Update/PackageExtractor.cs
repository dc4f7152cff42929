/*
 * Unpacks a downloaded release archive. Only entries under the package root are taken, with the
 * root cut from their paths, so "app/bin/x.dll" under root "app/" lands as "bin/x.dll". An
 * archive that cannot be read, or an entry whose path would leave the destination, raises
 * InvalidDataException, which staging reports as a Package failure.
 */
using System.IO.Compression;

namespace CalsaZa.Update;

/// <summary>Extracts the build folder of a release package into a directory.</summary>
public static class PackageExtractor
{
    /// <summary>Extracts the entries under <paramref name="root"/> (empty: all) into <paramref name="destination"/>.</summary>
    /// <exception cref="InvalidDataException">The archive is unreadable or an entry escapes the destination.</exception>
    public static void Extract(string zipPath, string root, string destination)
    {
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination)) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(target);
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            if (!entry.FullName.StartsWith(root, StringComparison.Ordinal) || entry.FullName.Length == root.Length)
            {
                continue;
            }

            var path = Path.GetFullPath(Path.Combine(target, entry.FullName[root.Length..]));
            if (!path.StartsWith(target, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Файл пакета выходит за пределы папки обновления.");
            }

            if (entry.FullName.EndsWith('/'))
            {
                Directory.CreateDirectory(path);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            entry.ExtractToFile(path, overwrite: false);
        }
    }
}
