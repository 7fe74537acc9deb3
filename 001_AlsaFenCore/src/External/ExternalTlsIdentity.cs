using System.Security.Cryptography.X509Certificates;
using AlsaFen.Core.Persistence;

namespace AlsaFen.Core.External;

/// <summary>The server's TLS identity: the certificate and chain resolved from the PEM paths, both
/// disposed together, and the one validation that decides whether it loads.</summary>
internal sealed class ExternalTlsIdentity : IDisposable
{
    /// <summary>Resolves and validates one identity; throws the same opaque ArgumentException
    /// for ANY failure (bad path, oversized or undecodable PEM, expiry, wrong EKU, missing key).
    /// The message names neither paths nor decoder text and never echoes file content.</summary>
    public static ExternalTlsIdentity Load(ExternalControlPreferences options)
    {
        static string Read(string path)
        {
            if (!Path.IsPathFullyQualified(path))
                throw new ArgumentException(null);
            using var stream = File.OpenRead(path);
            // The stream length is checked first so an oversized file is refused before any of it
            // is read.
            if (stream.Length > 1L << 20)
                throw new ArgumentException(null);
            using TextReader reader = new StreamReader(stream);
            // The buffer holds one char more than the 1 MiB cap, so filling it completely means
            // the decoded text is over the limit and the file is rejected.
            var buffer = new char[(1 << 20) + 1]; int length = reader.ReadBlock(buffer, 0, buffer.Length);
            if (length == buffer.Length) throw new ArgumentException(null);
            return new string(buffer, 0, length);
        }

        X509Certificate2? certificate = null;
        var chain = new X509Certificate2Collection();
        try
        {
            var certificatePem = Read(options.TlsCertificatePath);
            certificate = X509Certificate2.CreateFromPem(certificatePem.AsSpan(), Read(options.TlsPrivateKeyPath).AsSpan());
            if (OperatingSystem.IsWindows())
            {
                // On Windows a key created from PEM is ephemeral, so the identity is re-imported
                // through a PFX round trip to get a persisted key; the temporary instance is
                // disposed once the copy exists.
                using var ephemeral = certificate;
                certificate = X509CertificateLoader.LoadPkcs12(ephemeral.Export(X509ContentType.Pfx),
                    password: null, keyStorageFlags: X509KeyStorageFlags.DefaultKeySet);
            }
            var now = DateTime.UtcNow;
            // NotBefore and NotAfter are converted to UTC before comparing; a certificate whose
            // NotAfter equals now counts as expired.
            if (!certificate.HasPrivateKey || certificate.NotBefore.ToUniversalTime() > now
                || certificate.NotAfter.ToUniversalTime() <= now)
                throw new ArgumentException(null); // live key pair required
            var eku = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
            // A certificate with no EKU extension passes; one that states usages must include
            // server authentication.
            if (eku is not null && !eku.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>()
                    .Any(o => o.Value == "1.3.6.1.5.5.7.3.1"))
                throw new ArgumentException(null); // serverAuth when stated
            // Every certificate in the certificate PEM, the leaf included, goes into the chain
            // collection.
            chain.ImportFromPem(certificatePem.AsSpan());
            return new ExternalTlsIdentity(certificate, chain);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            // Anything created before the failure is disposed here, since the caller never
            // receives it.
            certificate?.Dispose();
            foreach (var supply in chain) supply.Dispose();
            throw new ArgumentException(
                "TLS requires a valid, current server certificate and matching unencrypted PEM private key " +
                "(files up to 1 MiB).");
        }
    }

    public ExternalTlsIdentity(X509Certificate2 certificate, X509Certificate2Collection chain)
    {
        Certificate = certificate;
        Chain = chain;
    }

    public X509Certificate2 Certificate { get; }
    public X509Certificate2Collection Chain { get; }

    public void Dispose()
    {
        Certificate.Dispose();
        foreach (var certificate in Chain)
            certificate.Dispose();
    }
}
