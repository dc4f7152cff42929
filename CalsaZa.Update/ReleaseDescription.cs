/*
 * Parses a signed release description from JSON bytes into an immutable record, accepting it only
 * when every required field passes a strict check. TryParse reads the schema number first, then
 * the product and channel names, version, expiry and package, then the optional minimum version
 * and notes. Any failed check or malformed JSON returns false with a null description rather than
 * throwing. IsName is shared with the feed, which uses it to validate the configured product and
 * channel.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalsaZa.Update;

/// <summary>
/// TryParse builds this only after every field has been validated; Notes may be null and is at most
/// 2000 characters.
/// </summary>
public sealed record ReleaseDescription(
    string Product,
    string Channel,
    ReleaseVersion Version,
    ReleaseVersion? MinimumVersion,
    DateTimeOffset Expires,
    ReleasePackage Package,
    string? Notes);

/// <summary>
/// The package a release names: its file under packages/VERSION/, its exact size and SHA-256 in
/// lowercase hex, and the folder inside the archive that holds the build (empty: the whole archive).
/// </summary>
public sealed record ReleasePackage(string File, long Size, string Sha256, string Root);

public static partial class ReleaseDescriptionParser
{
    public const int SupportedSchema = 1;
    /// <summary>
    /// 65536 bytes, used both to cap parser input and to cap the transport read for the
    /// description.
    /// </summary>
    public const int MaximumLength = 64 * 1024;
    /// <summary>
    /// 1 GiB; a package size of zero, below zero or above this is rejected.
    /// </summary>
    public const long MaximumPackageSize = 1024L * 1024L * 1024L;
    private const int MaximumNotesLength = 2000;

    public static bool TryParse(ReadOnlySpan<byte> json, out ReleaseDescription? description)
    {
        description = null;
        // Empty or over-long input is refused before any JSON work.
        if (json.Length > MaximumLength || json.Length == 0)
        {
            return false;
        }

        try
        {
            // JsonDocument.Parse has no span overload, so the bytes are copied to an array first;
            // the document is disposed when the method returns.
            using var document = JsonDocument.Parse(json.ToArray());
            var root = document.RootElement;
            // The schema check comes first so that a description in any other format is refused as
            // a whole; a fractional or out-of-range number fails TryGetInt32.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("schema", out var schema)
                || schema.ValueKind != JsonValueKind.Number
                || !schema.TryGetInt32(out var schemaVersion)
                || schemaVersion != SupportedSchema)
            {
                return false;
            }

            var productText = ReadString(root, "product");
            var channelText = ReadString(root, "channel");
            if (productText is null || !IsName(productText) || channelText is null || !IsName(channelText)
                || !ReleaseVersion.TryParse(ReadString(root, "version"), out var version)
                || !TryReadExpires(root, out var expires) || !TryReadPackage(root, out var package))
            {
                return false;
            }

            // An absent or JSON null min_version means no minimum. A present one must be a valid
            // version not above the release version, so 1.2.0 with version 1.2.0 passes but 1.3.0
            // rejects the whole description.
            ReleaseVersion? minimum = null;
            if (root.TryGetProperty("min_version", out var minimumValue)
                && minimumValue.ValueKind is not JsonValueKind.Null)
            {
                if (minimumValue.ValueKind is not JsonValueKind.String
                    || !ReleaseVersion.TryParse(minimumValue.GetString(), out var parsedMinimum)
                    || parsedMinimum > version)
                {
                    return false;
                }

                minimum = parsedMinimum;
            }

            var notes = ReadString(root, "notes");
            // Over-long notes are truncated, not rejected.
            if (notes is { Length: > MaximumNotesLength })
            {
                notes = notes[..MaximumNotesLength];
            }

            description = new ReleaseDescription(productText, channelText, version,
                minimum, expires, package, notes);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts 1 to 32 characters: a lowercase letter followed by lowercase letters, digits or
    /// hyphens, so "stable" passes while "Stable" and "2beta" fail.
    /// </summary>
    public static bool IsName(string? text)
        => text is not null && NamePattern().IsMatch(text);

    /// <summary>
    /// The pattern allows dots, so ".." is refused separately: "app-1.2.3.zip" passes and "a..zip"
    /// does not.
    /// </summary>
    public static bool IsPackageFileName(string? text)
        => text is not null && PackageFilePattern().IsMatch(text)
           && !text.Contains("..", StringComparison.Ordinal);

    private static bool TryReadExpires(JsonElement root, out DateTimeOffset expires)
    {
        expires = default;
        var text = ReadString(root, "expires");
        // Text without an offset is taken as UTC, and text with an offset is converted to UTC.
        return text is not null && DateTimeOffset.TryParse(
            text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out expires);
    }

    private static bool TryReadPackage(JsonElement root, out ReleasePackage? package)
    {
        package = null;
        if (!root.TryGetProperty("package", out var value) || value.ValueKind is not JsonValueKind.Object)
        {
            return false;
        }

        var file = ReadString(value, "file");
        var sha = ReadString(value, "sha256");
        // The hash must be 64 lowercase hex characters, and size must be a JSON integer from 1 to
        // MaximumPackageSize.
        if (file is null || !IsPackageFileName(file) || sha is null
            || !Sha256Pattern().IsMatch(sha) || !value.TryGetProperty("size", out var size)
            || size.ValueKind is not JsonValueKind.Number || !size.TryGetInt64(out var bytes)
            || bytes is <= 0 or > MaximumPackageSize)
        {
            return false;
        }

        // A missing or non-string root becomes empty and is allowed; a non-empty one must match
        // PackageRootPattern, for example "app/".
        var packageRoot = ReadString(value, "root") ?? string.Empty;
        if (packageRoot.Length > 0 && !PackageRootPattern().IsMatch(packageRoot))
        {
            return false;
        }

        package = new ReleasePackage(file, bytes, sha, packageRoot);
        return true;
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string, so callers treat a wrong
    /// type the same as absence.
    /// </summary>
    private static string? ReadString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind is not JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }
    [GeneratedRegex("^[a-z][a-z0-9-]{0,31}$", RegexOptions.CultureInvariant)]
    private static partial Regex NamePattern();
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,120}\.zip$", RegexOptions.CultureInvariant)]
    private static partial Regex PackageFilePattern();
    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();
    // Имя корневого каталога релиза: ASCII-идентификатор с завершающим слэшем.
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_-]{0,31}/$", RegexOptions.CultureInvariant)]
    private static partial Regex PackageRootPattern();
}
