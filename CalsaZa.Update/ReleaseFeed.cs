/*
 * Fetches the release description and its detached signature through the injected transport, then
 * verifies, parses and checks them in that order. It returns either a failure code or the accepted
 * description. The constructor validates product, channel and feed base up front, so ReadAsync can
 * build feed locations from the options without checking them again. FindNewerAsync builds on
 * ReadAsync and reduces every failure to a null result.
 */

namespace CalsaZa.Update;

public sealed class ReleaseFeed
{
    private readonly UpdateOptions _options;
    private readonly IUpdateTransport _transport;
    private readonly ReleaseSignatureVerifier _verifier;
    private readonly TimeProvider _time;

    /// <summary>
    /// Throws ArgumentNullException for null options, transport or verifier, and ArgumentException
    /// for an invalid name or feed base; a null time falls back to the system clock.
    /// </summary>
    public ReleaseFeed(UpdateOptions options, IUpdateTransport transport,
        ReleaseSignatureVerifier verifier, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!ReleaseDescriptionParser.IsName(options.Product)
            || !ReleaseDescriptionParser.IsName(options.Channel))
        {
            throw new ArgumentException("Продукт и канал заданы неверно.", nameof(options));
        }

        if (!FeedLayout.IsAllowedBase(options.FeedBase))
        {
            throw new ArgumentException("Адрес ленты обновлений недопустим.", nameof(options));
        }

        _options = options;
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// Загружает описание версии и проверяет подпись, схему, продукт, канал и срок действия.
    /// </summary>
    public async Task<(UpdateFailure Failure, ReleaseDescription? Description)> ReadAsync(
        CancellationToken cancellationToken)
    {
        byte[] content;
        byte[] signature;
        try
        {
            // Each read is capped at the size the next step accepts: 64 KiB for the description
            // and 512 bytes for the signature.
            content = await _transport.ReadAsync(FeedLayout.Description(_options),
                ReleaseDescriptionParser.MaximumLength, cancellationToken).ConfigureAwait(false);
            signature = await _transport.ReadAsync(FeedLayout.Signature(_options),
                ReleaseSignatureVerifier.MaximumSignatureFileLength, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (IsTransportFailure(ex))
        {
            return (UpdateFailure.Network, null);
        }

        // The signature is checked over the raw downloaded bytes before any parsing, so the parser
        // only ever sees content signed by a trusted key.
        if (!_verifier.Verify(content, signature))
        {
            return (UpdateFailure.Signature, null);
        }

        // Product and channel must match the configured ones exactly, so a validly signed
        // description for another channel is refused.
        if (!ReleaseDescriptionParser.TryParse(content, out var description) || description is null
            || description.Product != _options.Product || description.Channel != _options.Channel)
        {
            return (UpdateFailure.Description, null);
        }

        // Подписанное описание с истекшим сроком считается замороженной лентой, а не
        // успешной проверкой, хотя подпись и состав полей корректны.
        if (description.Expires <= _time.GetUtcNow())
        {
            return (UpdateFailure.Expired, null);
        }

        return (UpdateFailure.None, description);
    }

    public async Task<ReleaseVersion?> FindNewerAsync(CancellationToken cancellationToken)
    {
        var (_, description) = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // Any failure from ReadAsync yields null, and so does a version equal to or below the
        // current one; 1.10.0 counts as newer than 1.4.0 because components compare numerically.
        return description is not null && description.Version > _options.CurrentVersion
            ? description.Version
            : null;
    }

    /// <summary>
    /// Caller cancellation arrives as a TaskCanceledException without a TimeoutException inner
    /// exception, so it is not matched here and propagates out of ReadAsync instead of becoming a
    /// Network failure.
    /// </summary>
    internal static bool IsTransportFailure(Exception ex)
        => ex is HttpRequestException or InvalidDataException or IOException
           or TaskCanceledException { InnerException: TimeoutException };
}
