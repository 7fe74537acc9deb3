/*
 * Starts the server on port 0, so the system picks a free port, and blocks until it listens. Url
 * then exposes the one bound address. Dispose stops and disposes the app and then deletes its
 * folder.
 */
using AlsaFen.Stubs;
using Microsoft.AspNetCore.Builder;

namespace AlsaFen.Tests.Core;

/// <summary>The outside-server stand-in (stubs/alsafen_server) on a free loopback port, over its own temp folder.</summary>
public sealed class OutsideServer : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("alsafen-server-").FullName;
    private readonly WebApplication _app;

    public OutsideServer()
    {
        _app = ServerStandIn.Create(0, Folder);
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.Single();
    }

    public string Url { get; }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Directory.Delete(Folder, true);
    }
}
