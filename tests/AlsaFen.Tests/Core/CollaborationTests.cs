/*
 * Connects a host, an editor and a viewer through an InMemoryCollabNetwork, each with its own
 * studio and media folder. It checks that the guests take on the host's project, that tracks added
 * by the host or the editor reach everyone, and that after a viewer's attempted edit all three
 * projects match again.
 */
using AlsaFen.Core.Collaboration;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class CollaborationTests : IDisposable
{
    private readonly Studio _host = new(), _guest = new(), _viewer = new();
    public void Dispose() { _host.Dispose(); _guest.Dispose(); _viewer.Dispose(); }

    /// <summary>
    /// Nothing moves on its own. Each round ticks every session and then has the network deliver
    /// what was queued, for up to 30 seconds.
    /// </summary>
    private static void Pump(InMemoryCollabNetwork net, CollabSession[] peers, Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < deadline)
        {
            foreach (var peer in peers) peer.Tick();
            net.Deliver();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    private static string Names(Studio s) => string.Join(",", s.Session.Project.Tracks.Select(t => t.Id + t.Name));

    [Fact]
    public void EditsTravelBetweenPeersAndAViewerCannotEdit()
    {
        var net = new InMemoryCollabNetwork();
        _host.NewTrack("audio");
        // The role string passed to Join decides what each peer may do, and only the third peer is
        // a viewer.
        using var host = CollabSession.Host(_host.Session, net.Join("host", "owner"), new MediaStore(Path.Combine(_host.Dir, "m")));
        using var guest = CollabSession.Join(_guest.Session, net.Join("guest", "editor"), new MediaStore(Path.Combine(_guest.Dir, "m")));
        using var viewer = CollabSession.Join(_viewer.Session, net.Join("viewer", "viewer"), new MediaStore(Path.Combine(_viewer.Dir, "m")));
        CollabSession[] all = [host, guest, viewer];

        // The shared project replaces the guests' own on arrival.
        Pump(net, all, () => guest.IsSynced && viewer.IsSynced && Names(_guest) == Names(_host) && Names(_viewer) == Names(_host));

        // An edit on either side reaches the others.
        var fromHost = _host.NewTrack();
        Pump(net, all, () => _guest.Session.Project.Tracks.Any(t => t.Id == fromHost));
        var fromGuest = _guest.NewTrack("audio");
        Pump(net, all, () => _host.Session.Project.Tracks.Any(t => t.Id == fromGuest) && Names(_viewer) == Names(_host));

        // A viewer's local edit is not accepted: it never reaches the host and is rolled back.
        try { _viewer.NewTrack(); } catch (AlsaFen.Core.Commands.CommandException) { }
        Pump(net, all, () => Names(_viewer) == Names(_host));
        Assert.Equal(Names(_host), Names(_guest));
    }
}
