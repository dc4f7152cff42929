/*
 * Checks a detached base64 signature over release bytes against a fixed set of public keys and
 * accepts when any key verifies. Keys are decoded once in the constructor and imported into a
 * fresh ECDsa instance on every Verify call.
 */
using System.Security.Cryptography;
using System.Text;

namespace CalsaZa.Update;

/// <summary>
/// Подпись ECDSA P-256 над байтами полезной нагрузки.
/// </summary>
public sealed class ReleaseSignatureVerifier
{
    public const int MaximumSignatureFileLength = 512;
    private const int SignatureLength = 64;
    private readonly byte[][] _publicKeys;

    /// <summary>
    /// Each key is base64-decoded here, so malformed base64 throws FormatException from the
    /// constructor; an empty list is allowed and makes Verify always return false.
    /// </summary>
    public ReleaseSignatureVerifier(IEnumerable<string> publicKeys)
    {
        ArgumentNullException.ThrowIfNull(publicKeys);
        _publicKeys = [.. publicKeys.Select(Convert.FromBase64String)];
    }

    public bool HasKeys => _publicKeys.Length > 0;

    public bool Verify(ReadOnlySpan<byte> content, ReadOnlySpan<byte> signatureFile)
    {
        if (content.IsEmpty || signatureFile.Length is 0 or > MaximumSignatureFileLength)
        {
            return false;
        }

        byte[] signature;
        try
        {
            // Trim drops surrounding whitespace such as a trailing newline; non-ASCII bytes decode
            // to '?' and then fail base64 decoding.
            signature = Convert.FromBase64String(Encoding.ASCII.GetString(signatureFile).Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        // In IEEE P1363 format a P-256 signature is r and s as two 32-byte fields, so any other
        // length cannot verify.
        if (signature.Length != SignatureLength)
        {
            return false;
        }

        foreach (var publicKey in _publicKeys)
        {
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
                if (ecdsa.VerifyData(content, signature, HashAlgorithmName.SHA256,
                        DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                {
                    return true;
                }
            }
            catch (CryptographicException)
            {
                // Неверный ключ просто не подтверждает пакет и пробуется следующий.
            }
        }

        return false;
    }
}
