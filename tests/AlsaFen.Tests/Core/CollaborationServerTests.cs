/*
 * Wires two CollaborationService instances, each with its own data folder, into two studios'
 * command registries and takes one shared project through the collab.* commands against an
 * OutsideServer. The owner hosts and gets an invite link. A made-up invite is refused first, then
 * the real one is joined. After that, tracks created on either side show up on the other. Pump
 * calls Tick on both services until a condition holds, so every step that waits on the server goes
 * through it. The owner then changes the guest's role and removes them, and both sides leave.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Collaboration;
using AlsaFen.Core.Commands;
using Xunit;

namespace AlsaFen.Tests.Core;

/// <summary>Two programs (alice and bob, dev accounts) collaborating through the outside-server stand-in with the collab.* commands.</summary>
public sealed class CollaborationServerTests : IDisposable
{
    private readonly OutsideServer _server = new();
    private readonly Studio _alice = new(), _bob = new();
    public void Dispose() { _alice.Dispose(); _bob.Dispose(); _server.Dispose(); }

    private static string Names(Studio s) => string.Join(",", s.Session.Project.Tracks.Select(t => t.Id + t.Name));

    [Fact]
    public async Task TwoProgramsShareAProjectByInvitationThenTheOwnerChangesARoleAndRemovesTheGuest()
    {
        var alice = new CollaborationService(null, Path.Combine(_alice.Dir, "data"), _server.Url, "alice");
        var bob = new CollaborationService(null, Path.Combine(_bob.Dir, "data"), _server.Url, "bob");
        var tabs = 0;
        // The owner's tab factory throws, so any call that needed a new tab here would fail. The
        // guest's factory counts how many tabs collab.join asked for.
        CollaborationCommands.Register(_alice.Commands, alice, _alice.Session, () => throw new InvalidOperationException("no tab here"));
        CollaborationCommands.Register(_bob.Commands, bob, _bob.Session, () => { tabs++; return _bob.Session; });
        void Pump(Func<bool> done)
        {
            // Ticks both services every 20 ms until the condition holds or 30 seconds pass. The
            // assert after the loop turns a timeout into a test failure.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); !done() && DateTime.UtcNow < deadline; Thread.Sleep(20))
            { alice.Tick(_alice.Session); bob.Tick(_bob.Session); }
            Assert.True(done());
        }

        _alice.NewTrack("audio");
        var invite = (await _alice.Commands.ExecuteAsync("collab.host", []))!["invite"]!.GetValue<string>();

        // A code the server does not know is refused with its message, and no tab is made for it.
        var wrong = CollabServerClient.InviteLink(new string('A', CollabServerClient.InviteLength));
        var refused = await Assert.ThrowsAsync<CommandException>(() => _bob.Commands.ExecuteAsync("collab.join", new() { ["invite"] = wrong }));
        Assert.Contains("not known to the server", refused.Message);
        Assert.Equal(0, tabs);

        await _bob.Commands.ExecuteAsync("collab.join", new() { ["invite"] = invite });
        Assert.Equal(1, tabs);
        Pump(() => bob.Find(_bob.Session)!.IsSynced && Names(_bob) == Names(_alice));
        var fromBob = _bob.NewTrack("audio");
        Pump(() => _alice.Session.Project.Tracks.Any(t => t.Id == fromBob));
        var fromAlice = _alice.NewTrack();
        Pump(() => _bob.Session.Project.Tracks.Any(t => t.Id == fromAlice));

        // The new role reaches the owner's member list through the relayed signalling.
        await _alice.Commands.ExecuteAsync("collab.setRole", new() { ["userId"] = "dev-bob", ["role"] = "viewer" });
        Pump(() => alice.Find(_alice.Session)!.Participants.Any(p => p.UserId == "dev-bob" && p.Role == CollabRole.Viewer));

        // A removed member's socket is closed and its token refused when it connects again.
        await _alice.Commands.ExecuteAsync("collab.kick", new() { ["userId"] = "dev-bob" });
        // After the kick, the guest's next connection is refused, and the refusal shows up as a
        // 401 in its signalling error.
        Pump(() => bob.Status(_bob.Session)["signalingError"]?.GetValue<string>()?.Contains("401") == true);

        await _bob.Commands.ExecuteAsync("collab.leave", []);
        await _alice.Commands.ExecuteAsync("collab.leave", []);
        Assert.False(bob.IsActive(_bob.Session));
        Assert.False(alice.IsActive(_alice.Session));
    }
}
