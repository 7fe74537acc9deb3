using AlsaFen.Core.Licensing;

namespace AlsaFen.Core.Updates;

/// <summary>
/// The public key that verifies update signatures. Pinned here because the manifest endpoint can only prove
/// the bytes are unmodified, not who made them; this binds trust to the app instead of to the hosting.
/// </summary>
public static class UpdateKeyring
{
    public const string KeyId = "update-1";

    /// <summary>
    /// Decoded once at type load; signatures must verify against this key, so replacing it means
    /// earlier-signed offers no longer verify.
    /// </summary>
    public static readonly byte[] PublicKey = Base64Url.Decode("seAWWd3fe9Cle0DMfjZp11rTek-9mNQnRQsOc0gi93Q");
}
