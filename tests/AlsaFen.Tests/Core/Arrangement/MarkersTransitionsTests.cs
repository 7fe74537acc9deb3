/*
 * Tests markers as arrangement tools. Applying an arranger chain must keep a stepped automation
 * lane stepped. Locating a marker moves the transport. Transition audition plays from a lead-in
 * before each section joint and restores the transport when stopped. The audition modes choose
 * joints by their review state or by a starting section.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using Xunit;

namespace AlsaFen.Tests.Core.Arrangement;

public sealed class MarkersTransitionsTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    /// <summary>
    /// Adds a marker and returns its id. With the default length of 0, it is a point marker such as
    /// Hit.
    /// </summary>
    private ulong Marker(string name, double start, double length = 0) =>
        (ulong)_s.Run("marker.add", new() { ["name"] = name, ["start"] = start, ["length"] = length })!["id"]!;

    [Fact]
    public void ApplyingTheChainKeepsAPlugInsSteppedLaneSteppedOnATrackWithClips()
    {
        var track = _s.NewTrack();
        _s.Run("clip.create", new() { ["trackId"] = track, ["start"] = 0, ["length"] = 8 });
        // An isolated plug-in without a worker stands in as a placeholder with these parameters.
        const string type = "vst3:stand-in|Stepper";
        AlsaFen.Core.Plugins.IsolatedDevices.RememberParameters(type,
            [new AlsaFen.Engine.DeviceParamInfo(0, "mode", "Mode", "", 0, 4, 0, AlsaFen.Engine.DeviceParamKind.Integer, false, [])]);
        var device = _s.Session.AddDevice(track, type, isolated: true);
        var target = AlsaFen.Core.Model.AutomationTarget.Device(device, "mode");
        _s.Session.SetAutomationPoints(track, target, [new(0, 0, 0), new(4, 4, 0)]);
        // The chain plays only the marker Half, which covers beats 0–2 of the lane that rises from
        // 0 to 4 over beats 0–4.
        _s.Session.SetArrangerChain([new(Marker("Half", 0, 2))]);

        _s.Session.ApplyArrangerChain();

        var lane = _s.Session.Project.FindTrack(track)!.Automation.Single(l => l.Target == target);
        // Both kept points read 0: the stepped value is held up to the cut. A linear read at beat
        // 2 would have given 2.
        Assert.Equal([0.0, 0.0], lane.Points.Select(p => p.Value));
    }

    [Fact]
    public void AMarkerLocatesAndTheAuditionPlaysAroundEachSectionBoundaryThenReturns()
    {
        Marker("Verse", 0, 16); Marker("Chorus", 16, 16); Marker("Outro", 32, 8);
        // The marker is created and located in one line; the transport beat is then checked to 6
        // decimal places.
        _s.Run("marker.locate", new() { ["id"] = Marker("Hit", 20) });
        Assert.Equal(20, _s.Session.GetTransportState().Beat, 6);
        _s.Run("song.setLoop", new() { ["enabled"] = true, ["start"] = 0, ["end"] = 4 });

        var state = _s.Run("transport.auditionTransitions", new() { ["bars"] = 1 })!;
        // The joints are the section starts at 16 and 32, and the audition begins at the first
        // one.
        Assert.Equal((true, 2, 16.0), ((bool)state["active"]!, (int)state["count"]!, (double)state["joint"]!["beat"]!));
        // One bar of lead-in before the boundary, with the song loop off.
        var t = _s.Session.GetTransportState();
        // Playback starts at 12, one 4-beat bar before the joint at 16.
        Assert.Equal((true, 12.0), (t.Playing, t.Beat));
        Assert.False(t.LoopEnabled);
        Assert.Equal(32, (double)_s.Run("transport.auditionNext")!["joint"]!["beat"]!);

        Assert.True((bool)_s.Run("transport.auditionStop")!["stopped"]!);
        t = _s.Session.GetTransportState();
        // Stopping returns the transport to its state before the audition: stopped, at beat 20,
        // with the loop back on.
        Assert.Equal((false, 20.0, true), (t.Playing, t.Beat, t.LoopEnabled));
    }

    [Fact]
    public void TheAuditionModesPickTheUnreviewedOrWeakJointsAndCanStartFromASection()
    {
        Marker("Intro", 0, 16); var build = Marker("Build", 16, 16); var drop = Marker("Drop", 32, 16); Marker("Outro", 48, 16);
        // A transition state belongs to the joint into that marker: Build's joint is at 16 and
        // Drop's is at 32.
        _s.Run("marker.setTransitionState", new() { ["id"] = build, ["state"] = "ok" });
        _s.Run("marker.setTransitionState", new() { ["id"] = drop, ["state"] = "weak" });
        (int Count, double Beat) Start(JsonObject args)
        {
            // Each audition is stopped right after its state is read, so the next call starts
            // fresh.
            var state = _s.Run("transport.auditionTransitions", args)!;
            _s.Run("transport.auditionStop");
            return ((int)state["count"]!, (double)state["joint"]!["beat"]!);
        }

        // OK and Weak are both reviewed: only the joint into the Outro is left.
        Assert.Equal((1, 48.0), Start(new() { ["mode"] = "unreviewed" }));
        Assert.Equal((1, 32.0), Start(new() { ["mode"] = "weak" }));
        // Starting from Drop, the count still covers all three joints, but the audition begins at
        // Drop's joint at 32.
        Assert.Equal((3, 32.0), Start(new() { ["startId"] = drop }));
        Assert.Throws<CommandException>(() => _s.Run("transport.auditionTransitions", new() { ["mode"] = "loud" }));
        // An unknown mode and a bar count of 9 are both rejected.
        Assert.Throws<CommandException>(() => _s.Run("transport.auditionTransitions", new() { ["bars"] = 9 }));
    }
}
