using System.IO;
using System.Net.Http;

namespace CalsaZa.Update;

/// <summary>Carries the requests the update client makes.</summary>
public interface IUpdateTransport
{
    /// <summary>Reads an endpoint into memory, up to <paramref name="maximumLength"/> bytes.</summary>
    Task<byte[]> ReadAsync(Uri uri, int maximumLength, CancellationToken cancellationToken);

    /// <summary>Copies an artefact's bytes to <paramref name="destination"/>.</summary>
    Task DownloadAsync(Uri uri, Stream destination, long expectedLength, CancellationToken cancellationToken);
}
