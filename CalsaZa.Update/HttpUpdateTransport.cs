/*
 * Fetches feed files and packages over HTTP through a single HttpClient. ReadAsync collects a
 * response in memory and enforces only an upper size limit. DownloadAsync streams into the
 * caller's stream and demands an exact length. Both go through CopyAsync. CopyAsync accepts only
 * status 200 and checks any declared Content-Length. It also counts the bytes while copying, so a
 * missing or false header cannot get past the limit.
 */
using System.Net;
using System.Net.Http;

namespace CalsaZa.Update;

/// <summary>Small HTTPS transport used by the production update executor.</summary>
public sealed class HttpUpdateTransport : IUpdateTransport, IDisposable
{
    private const int BufferLength = 128 * 1024;

    private readonly HttpClient _client;

    /// <summary>Creates an HTTP transport with automatic decompression and redirects disabled.</summary>
    public HttpUpdateTransport(HttpMessageHandler? handler = null)
    {
        // With redirects disabled, a 3xx answer fails the status check. With decompression off,
        // the counted bytes are the body exactly as sent.
        handler ??= new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(20)
        };
        // The whole-request timeout is disabled, so a long download is limited only by
        // ConnectTimeout and the cancellation token.
        _client = new HttpClient(handler, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <inheritdoc />
    public async Task<byte[]> ReadAsync(Uri uri, int maximumLength, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        await CopyAsync(uri, buffer, maximumLength, exact: false, cancellationToken).ConfigureAwait(false);
        return buffer.ToArray();
    }

    /// <inheritdoc />
    public Task DownloadAsync(
        Uri uri,
        Stream destination,
        long expectedLength,
        CancellationToken cancellationToken) =>
        CopyAsync(uri, destination, expectedLength, exact: true, cancellationToken);

    /// <summary>Releases the HTTP connection pool.</summary>
    public void Dispose() => _client.Dispose();

    private async Task CopyAsync(
        Uri uri,
        Stream destination,
        long limit,
        bool exact,
        CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns after the headers arrive, so the body is streamed and never
        // buffered in full by HttpClient.
        using var response = await _client.GetAsync(
            uri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        // Only 200 is accepted. Any other code, including 206 and any redirect, throws
        // HttpRequestException.
        if (response.StatusCode != HttpStatusCode.OK)
        {
            throw new HttpRequestException($"Узел обновлений ответил кодом {(int)response.StatusCode}.");
        }

        // For example, with a limit of 1000, a declared length of 1200 always throws. A declared
        // length of 900 throws only for an exact download. A response without Content-Length goes
        // straight to the copy loop.
        if (response.Content.Headers.ContentLength is { } length && (length > limit || exact && length != limit))
        {
            throw new InvalidDataException("Размер ответа не совпадает с ожидаемым.");
        }

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var buffer = new byte[BufferLength];
        long total = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            total += read;
            // The limit is checked before writing, so a chunk that goes past the limit never
            // reaches the destination.
            if (total > limit)
            {
                throw new InvalidDataException("Ответ длиннее ожидаемого.");
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        // An exact download that ends early, for example 900 of 1000 bytes, throws after the
        // stream has ended.
        if (exact && total != limit)
        {
            throw new InvalidDataException("Ответ короче ожидаемого.");
        }
    }
}
