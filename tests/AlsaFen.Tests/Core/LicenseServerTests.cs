using AlsaFen.Core.Licensing;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class LicenseServerTests : IDisposable
{
    private readonly OutsideServer _server = new();
    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task SigningInIsRefusedWithTheServersAnswerAndTheComputerStaysUnlicensed()
    {
        // Signing in goes to the outside server's URL for this 32-character device id.
        using var manager = new LicenseManager(new LicenseStore(Path.Combine(_server.Folder, "license.json")),
            _server.Url, LicenseKeyring.Production, "0123456789abcdef0123456789abcdef", "1.0.0");
        manager.Load();

        var error = await Assert.ThrowsAsync<LicenseException>(() => manager.RequestCodeAsync("someone@example.com", default));

        // The server's refusal is carried as ActivationClosed.
        Assert.Equal(LicenseError.ActivationClosed, error.Error);
        // The manager keeps the same message as the exception for later display.
        Assert.Equal(error.Message, manager.LastMessage);
        Assert.False(manager.IsLicensed);
        Assert.StartsWith("Not activated", manager.StatusText);
    }
}
