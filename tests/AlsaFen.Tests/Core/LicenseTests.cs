using System.Text;
using System.Text.Json.Nodes;
using AlsaFen.Core.Licensing;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class LicenseTests : IDisposable
{
    /// <summary>
    /// Each test run gets its own temp folder, deleted with its contents on dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("alsafen-lic-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ForgedOrUnsignedLicenceFilesAreRefused()
    {
        const string device = "0123456789abcdef0123456789abcdef";
        using var manager = new LicenseManager(new LicenseStore(Path.Combine(_dir, "license.json")),
            "https://licensing.invalid", LicenseKeyring.Production, device, "1.0.0");
        manager.Load();
        Assert.False(manager.IsLicensed);

        // Expiry and offline validity are a day ahead (86400 seconds), so only the signature can
        // make the file fail.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var document = new JsonObject { ["version"] = 1, ["license_id"] = "x", ["user_id"] = "u", ["product_id"] = "daw",
            ["device_id"] = device, ["license_type"] = "paid", ["plan"] = "pro", ["issued_at"] = now,
            ["expires_at"] = now + 86400, ["offline_valid_until"] = now + 86400, ["key_id"] = "license-1" };
        var payload = Base64Url.Encode(Encoding.UTF8.GetBytes(document.ToJsonString()));
        // Both a zeroed 64-byte signature and an empty one must be reported as InvalidSignature.
        foreach (var signature in new[] { Base64Url.Encode(new byte[64]), "" })
        {
            // Each round overwrites the same file.
            var path = Path.Combine(_dir, "forged" + LicenseFile.Extension);
            File.WriteAllText(path, new JsonObject { ["format"] = LicenseFile.Format, ["device_id"] = device,
                ["payload"] = payload, ["signature"] = signature }.ToJsonString());

            var error = Assert.Throws<LicenseException>(() => manager.ImportFile(path));
            Assert.Equal(LicenseError.InvalidSignature, error.Error);
            Assert.False(manager.IsLicensed);
        }
        // Nothing was stored, so the next start is still unlicensed.
        manager.Load();
        Assert.False(manager.IsLicensed);
    }
}
