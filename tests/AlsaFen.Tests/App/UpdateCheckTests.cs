/*
 * Checks that an update check against a server nobody answers returns null and names the server
 * address on the status line.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using AlsaFen.App.ViewModels;
using AlsaFen.Core;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;
using Xunit;

namespace AlsaFen.Tests.App;

public sealed class UpdateCheckTests
{
    /// <summary>Check for Updates with the server out of reach says why on the status line.</summary>
    [AvaloniaFact]
    public async Task AnUnreachableUpdateServerIsReportedOnTheStatusLine()
    {
        int port;
        // Binding port 0 lets the system pick a free loopback port. The listener is stopped on
        // leaving the block, so nothing answers there when the check runs.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        var dir = Directory.CreateTempSubdirectory("alsafen-update-").FullName;
        using var session = new DawSession(new AudioEngine(), ownsEngine: true);
        using var vm = new MainViewModel(session, new AppSettings(), new SettingsStore(Path.Combine(dir, "settings.json")))
        { UpdateServer = $"http://127.0.0.1:{port}" };

        Assert.Null(await vm.ExecuteAsync("update.check"));
        Assert.Contains($"127.0.0.1:{port}", vm.InfoText);
        Directory.Delete(dir, true);
    }
}
