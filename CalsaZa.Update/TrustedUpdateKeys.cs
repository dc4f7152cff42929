/*
 * Holds the base64 public keys that release signatures are checked against.
 * ReleaseSignatureVerifier accepts a signature made with any key it is given, so passing All lets
 * either of the two keys sign a release.
 */
namespace CalsaZa.Update;

/// <summary>
/// Доверенные открытые ключи для проверки подписи релиза.
/// </summary>
public static class TrustedUpdateKeys
{
    /// <summary>
    /// Ключ подписи выпусков.
    /// </summary>
    public const string Release = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE02TyAOq+hyblGSLro4M9iLHHoLojfi6xgTx+8ZuWZghusPsKMSj5B1dCf8MOxymExQbi4EuddQAzTOQv5no0Fw==";

    /// <summary>
    /// Резервный ключ подписи выпусков.
    /// </summary>
    public const string Recovery =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEp4DcokQl0MVd+gIjSB6Qjw4r5RO14bCNAA32txmPM4ntCsFECGVqZ0UJ5hzP4nT/y8gJ87EGHjEQ59Dwj7Z0mA==";

    public static IReadOnlyList<string> All { get; } = [Release, Recovery];
}
