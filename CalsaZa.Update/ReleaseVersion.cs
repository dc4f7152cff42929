/*
 * Parses, compares and formats strict MAJOR.MINOR.PATCH versions. Each component is a plain
 * decimal without sign or leading zero, up to 99999, so any text that parses comes back unchanged
 * from ToString. Comparison goes by major, then minor, then patch, and every operator delegates to
 * CompareTo.
 */
using System.Globalization;

namespace CalsaZa.Update;

/// <summary>
/// Трёхкомпонентная версия релиза.
/// </summary>
public readonly record struct ReleaseVersion(int Major, int Minor, int Patch) : IComparable<ReleaseVersion>
{
    private const int MaximumPart = 99_999;

    /// <summary>
    /// Версия, которую не удалось определить: 0.0.0 не выпускается, поэтому сборка с ней не считается релизом.
    /// </summary>
    public static readonly ReleaseVersion Unknown = default;

    public static bool TryParse(string? text, out ReleaseVersion version)
    {
        version = default;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var parts = text.Split('.');
        if (parts.Length != 3 || !TryParsePart(parts[0], out var major)
            || !TryParsePart(parts[1], out var minor) || !TryParsePart(parts[2], out var patch))
        {
            return false;
        }

        version = new ReleaseVersion(major, minor, patch);
        return true;
    }

    /// <summary>
    /// Читает ведущую часть <c>MAJOR.MINOR.PATCH</c> из информационной версии,
    /// отбрасывая суффикс после <c>-</c> или <c>+</c>.
    /// </summary>
    public static bool TryParseInformational(string? text, out ReleaseVersion version)
    {
        version = default;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // Cuts at the first '-' or '+', so "2.4.1-beta+abc" becomes "2.4.1"; "2.4" still fails
        // because three parts are required.
        var cut = text.IndexOfAny(['-', '+']);
        return TryParse(cut < 0 ? text : text[..cut], out version);
    }

    /// <summary>
    /// Example: 1.10.0 against 1.9.5 finds the majors equal, then compares minor 10 with 9 and
    /// returns a positive value without looking at patch.
    /// </summary>
    public int CompareTo(ReleaseVersion other)
    {
        var major = Major.CompareTo(other.Major);
        if (major != 0)
        {
            return major;
        }

        var minor = Minor.CompareTo(other.Minor);
        return minor != 0 ? minor : Patch.CompareTo(other.Patch);
    }

    public static bool operator <(ReleaseVersion left, ReleaseVersion right)
        => left.CompareTo(right) < 0;

    public static bool operator >(ReleaseVersion left, ReleaseVersion right)
        => left.CompareTo(right) > 0;

    public static bool operator <=(ReleaseVersion left, ReleaseVersion right)
        => left.CompareTo(right) <= 0;

    public static bool operator >=(ReleaseVersion left, ReleaseVersion right)
        => left.CompareTo(right) >= 0;

    public override string ToString()
        => string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");

    private static bool TryParsePart(string text, out int value)
    {
        value = 0;
        // Rejects empty parts, parts longer than five characters and leading zeros, so "07" fails
        // while "0" passes.
        if (text.Length is 0 or > 5 || (text.Length > 1 && text[0] == '0'))
        {
            return false;
        }

        foreach (var item in text)
        {
            if (item is < '0' or > '9')
            {
                return false;
            }
        }

        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value)
               && value <= MaximumPart;
    }
}
