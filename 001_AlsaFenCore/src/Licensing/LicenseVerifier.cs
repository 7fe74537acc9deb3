using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace AlsaFen.Core.Licensing;

/// <summary>Raised when a document cannot be trusted, read, or does not apply to this machine.</summary>
public sealed class LicenseException(LicenseError error, string message, Exception? inner = null)
    : InvalidOperationException(message, inner)
{
    /// <summary>What went wrong.</summary>
    public LicenseError Error { get; } = error;
}

/// <summary>
/// Verifies the Ed25519 signature and its dates. Pure function of bytes, keys and
/// the caller's clock, so it needs no I/O.
/// </summary>
public static class LicenseVerifier
{
    /// <summary>How far the issue time may lie ahead of the local clock. Small on
    /// purpose - it is what defeats simply setting the clock back.</summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    /// <summary>The largest envelope accepted, which bounds the work done while verifying.</summary>
    public const int MaxPayloadLength = 32 * 1024;

    /// <summary>Verifies the envelope and the document's dates.</summary>
    /// <exception cref="LicenseException">Unknown key, bad signature, wrong device or expired.</exception>
    public static LicenseDocument Verify(
        LicenseEnvelope envelope, IReadOnlyDictionary<string, byte[]> trustedKeys,
        string productId, string deviceId, DateTimeOffset now)
    {
        // Checked on the encoded text before any decoding, which bounds the work an oversized
        // envelope can cause.
        if (envelope.Payload.Length > MaxPayloadLength)
            throw new LicenseException(LicenseError.InvalidSignature, "The license document is too large.");
        byte[] payload, signature;
        LicenseDocument? document;
        try
        {
            payload = Base64Url.Decode(envelope.Payload);
            signature = Base64Url.Decode(envelope.Signature);
            document = JsonSerializer.Deserialize(payload, LicenseJsonContext.Default.LicenseDocument);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            throw new LicenseException(LicenseError.InvalidSignature, "The license document is malformed.", ex);
        }
        // The key is picked by the document's own key id, but only from the trusted set; an
        // unknown id fails like a bad signature.
        if (document is null
            || !trustedKeys.TryGetValue(document.KeyId, out var key)
            || !Ed25519.Verify(payload, signature, key))
        {
            throw new LicenseException(LicenseError.InvalidSignature, "The license signature is not valid for a trusted key.");
        }

        // Checked only after the signature, so these fields are known to come from the signer.
        if (document.Version != 1 || document.ProductId != productId || document.DeviceId != deviceId)
        {
            throw new LicenseException(LicenseError.WrongDevice,
                "The license was issued for another product or computer.");
        }
        var nowSeconds = now.ToUnixTimeSeconds();
        // Whichever limit comes first wins; each is an exclusive upper bound in Unix seconds.
        if (nowSeconds >= document.ExpiresAt || nowSeconds >= document.OfflineValidUntil)
        {
            throw new LicenseException(LicenseError.Expired,
                "The license has expired. Connect to the internet to renew it.");
        }
        // An issue time more than five minutes ahead of the local clock means the clock was set
        // back, e.g. issued at 1000 is refused while now is below 700.
        if (now.Add(ClockSkew).ToUnixTimeSeconds() < document.IssuedAt
            || document.OfflineValidUntil <= document.IssuedAt)
        {
            throw new LicenseException(LicenseError.Expired, "The license dates are not valid; check the computer clock.");
        }
        return document;
    }
}
