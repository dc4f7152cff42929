/*
 * Builds every feed address by resolving a relative path against the configured base.
 * IsAllowedBase requires the base path to end with "/", so the path is added below the base
 * instead of replacing its last segment. For example, base "/feed/" plus "p/c/release.json" gives
 * "/feed/p/c/release.json". Package addresses use the verified release's version and file name.
 */
namespace CalsaZa.Update;

/// <summary>Release addresses generated exclusively from a constrained feed base.</summary>
public static class FeedLayout
{
    /// <summary>The public feed used when a persisted base cannot be trusted.</summary>
    public static readonly Uri DefaultBase = new("https://updates.example/feed/");

    /// <summary>Whether a base is HTTPS or a loopback HTTP development address without credentials.</summary>
    public static bool IsAllowedBase(Uri? uri) =>
        uri is not null
        && uri.IsAbsoluteUri
        && uri.AbsolutePath.EndsWith('/')
        && string.IsNullOrEmpty(uri.Query)
        && string.IsNullOrEmpty(uri.Fragment)
        && string.IsNullOrEmpty(uri.UserInfo)
        && (uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));

    /// <summary>Resolves a configured base and replaces rejected values with the public default.</summary>
    public static Uri Resolve(string? requested)
    {
        // The input is trimmed first. Any value that does not parse as an absolute URI, or that
        // fails IsAllowedBase, is replaced by DefaultBase. This includes null, whitespace and
        // plain HTTP to a host that is not loopback.
        return Uri.TryCreate(requested?.Trim(), UriKind.Absolute, out var uri) && IsAllowedBase(uri)
            ? uri
            : DefaultBase;
    }

    /// <summary>The JSON description address.</summary>
    public static Uri Description(UpdateOptions options) =>
        new(options.FeedBase, $"{options.Product}/{options.Channel}/release.json");

    /// <summary>The detached signature address.</summary>
    public static Uri Signature(UpdateOptions options) =>
        new(options.FeedBase, $"{options.Product}/{options.Channel}/release.json.sig");

    /// <summary>The package address for a verified description.</summary>
    public static Uri Package(UpdateOptions options, ReleaseDescription release) =>
        new(options.FeedBase, $"{options.Product}/packages/{release.Version}/{release.Package.File}");
}
