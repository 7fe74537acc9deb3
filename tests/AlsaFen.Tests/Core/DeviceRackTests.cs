/*
 * Tests device racks on a track's device chain through the studio's commands: rack.create groups a
 * run of adjacent devices, rack.list reports each rack with its controller and members, and
 * bypass, ungroup, transfer and parallel mode change it. Device ids come from device.add answers
 * and rack ids from rack.create answers, and a rack's controller sits ahead of its devices under
 * the rack id. Results are read both through rack.list and directly from Session.Project and
 * Session.RacksOf. Grouping that is not an unbroken run of existing devices is expected to throw
 * CommandException.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class DeviceRackTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    [Fact]
    public void ConsecutiveDevicesGroupIntoARackThatBypassesAndUngroupsBack()
    {
        var track = _s.NewTrack("audio");
        // Three effects in chain order, with the compressor between the two utilities; only the
        // first two are grouped below.
        var ids = new[] { "utility", "compressor", "utility" }
            .Select(t => (ulong)_s.Run("device.add", new() { ["trackId"] = track, ["type"] = t })!["deviceId"]!).ToArray();

        // As DeviceViewModel.GroupSelected sends it.
        var rack = (ulong)_s.Run("rack.create", new() { ["trackId"] = track, ["deviceIds"] = new JsonArray(ids[0], ids[1]) })!["rackId"]!;
        // Assert.Single checks that the track has exactly one rack and returns its entry.
        var listed = Assert.Single(_s.Run("rack.list", new() { ["trackId"] = track })!.AsArray())!;
        Assert.Equal(rack, (ulong)listed["rackId"]!);
        // The rack's Macro Rack controller leads its devices.
        Assert.Equal([rack, ids[0], ids[1]], listed["deviceIds"]!.AsArray().Select(n => (ulong)n!));
        // A device added afterwards takes the id after the controller's, on a track and on the master.
        var added = (ulong)_s.Run("device.add", new() { ["trackId"] = track, ["type"] = "utility" })!["deviceId"]!;
        // The controller draws its id from the same counter as devices, so the next device added
        // gets rack + 1.
        Assert.Equal(rack + 1, added);
        // Track id 0 addresses the master, where the same numbering rule is checked.
        var master = new[] { "utility", "compressor" }
            .Select(t => (ulong)_s.Run("device.add", new() { ["trackId"] = 0, ["type"] = t })!["deviceId"]!).ToArray();
        var masterRack = (ulong)_s.Run("rack.create", new() { ["trackId"] = 0, ["deviceIds"] = new JsonArray(master[0], master[1]) })!["rackId"]!;
        Assert.Equal(masterRack + 1, (ulong)_s.Run("device.add", new() { ["trackId"] = 0, ["type"] = "utility" })!["deviceId"]!);

        _s.Run("rack.setBypass", new() { ["trackId"] = track, ["rackId"] = rack, ["bypass"] = true });
        // rack.list answers an array; its only entry now reports bypass as true.
        Assert.True((bool)_s.Run("rack.list", new() { ["trackId"] = track })![0]!["bypass"]!);

        _s.Run("rack.ungroup", new() { ["trackId"] = track, ["rackId"] = rack });
        Assert.Empty(_s.Run("rack.list", new() { ["trackId"] = track })!.AsArray());
        // After ungrouping no rack is left, and the three original devices are back in their first
        // order; the utility added later is filtered out by the Contains check.
        Assert.Equal(ids, _s.Session.Project.FindTrack(track)!.Devices.Where(d => ids.Contains(d.Id)).Select(d => d.Id));
    }

    [Fact]
    public void MovingANestedRackToAnotherChannelLeavesItsParentRack()
    {
        var track = _s.NewTrack("audio");
        var other = _s.NewTrack("audio");
        var ids = Enumerable.Range(0, 3)
            .Select(_ => (ulong)_s.Run("device.add", new() { ["trackId"] = track, ["type"] = "utility" })!["deviceId"]!).ToArray();
        var inner = (ulong)_s.Run("rack.create", new() { ["trackId"] = track, ["deviceIds"] = new JsonArray(ids[0], ids[1]) })!["rackId"]!;
        // outer is created over ids[1], which inner already holds, and ids[2]; the test treats
        // inner as the rack nested in outer.
        var outer = (ulong)_s.Run("rack.create", new() { ["trackId"] = track, ["deviceIds"] = new JsonArray(ids[1], ids[2]) })!["rackId"]!;

        // inner moves to index 0 of the other track; afterwards each track must list exactly one
        // rack, with outer staying on the source track.
        _s.Run("rack.transfer", new() { ["trackId"] = track, ["rackId"] = inner, ["toTrackId"] = other, ["index"] = 0 });
        var left = Assert.Single(_s.Run("rack.list", new() { ["trackId"] = track })!.AsArray())!;
        Assert.Equal(outer, (ulong)left["rackId"]!);
        Assert.Single(_s.Run("rack.list", new() { ["trackId"] = other })!.AsArray());
    }

    [Fact]
    public void GroupingNeedsAnUnbrokenRunOfExistingDevices()
    {
        var track = _s.NewTrack("audio");
        var ids = Enumerable.Range(0, 3)
            .Select(_ => (ulong)_s.Run("device.add", new() { ["trackId"] = track, ["type"] = "utility" })!["deviceId"]!).ToArray();
        // ids[0] and ids[2] skip ids[1], so they are not an unbroken run.
        Assert.Throws<CommandException>(() => _s.Run("rack.create", new() { ["trackId"] = track, ["deviceIds"] = new JsonArray(ids[0], ids[2]) }));
        // 999 is not a device on this track.
        Assert.Throws<CommandException>(() => _s.Run("rack.create", new() { ["trackId"] = track, ["deviceIds"] = new JsonArray(ids[0], 999) }));
        // An empty id list is refused as well.
        Assert.Throws<CommandException>(() => _s.Run("rack.create", new() { ["trackId"] = track, ["deviceIds"] = new JsonArray() }));
        // None of the refused calls may leave a rack behind.
        Assert.Empty(_s.Run("rack.list", new() { ["trackId"] = track })!.AsArray());
    }

    [Fact]
    public void ARackMovedLaterLandsBesideAnotherRackNeverInsideIt()
    {
        var track = _s.NewTrack("audio");
        var ids = Enumerable.Range(0, 5)
            .Select(_ => (ulong)_s.Run("device.add", new() { ["trackId"] = track, ["type"] = "utility" })!["deviceId"]!).ToArray();
        var first = (ulong)_s.Run("rack.create", new() { ["trackId"] = track, ["deviceIds"] = new JsonArray(ids[0], ids[1]) })!["rackId"]!;
        var second = (ulong)_s.Run("rack.create", new() { ["trackId"] = track, ["deviceIds"] = new JsonArray(ids[3], ids[4]) })!["rackId"]!;
        // Slots: first rack 0-2, ids[2] 3, second rack 4-6. Slot 5 lies inside the second rack.
        Assert.Throws<CommandException>(() => _s.Run("insert.transfer", new() { ["trackId"] = track, ["deviceId"] = ids[0], ["toTrackId"] = track, ["slot"] = 5 }));
        // Slot 4, where the second rack starts, is accepted, while slot 5 inside that rack was
        // refused.
        _s.Run("insert.transfer", new() { ["trackId"] = track, ["deviceId"] = ids[0], ["toTrackId"] = track, ["slot"] = 4 });
        // Expected order after the move: ids[2] now leads, the first rack follows with ids[0] and
        // ids[1], and the second rack with its two devices is unchanged at the end.
        Assert.Equal([ids[2], first, ids[0], ids[1], second, ids[3], ids[4]], _s.Session.Project.FindTrack(track)!.Devices.Select(d => d.Id));
    }

    [Fact]
    public void AnInstrumentRackMadeParallelCarriesTheInstrumentAndEffectsInItsFirstChain()
    {
        var track = _s.NewTrack("midi");
        _s.Run("instrument.set", new() { ["trackId"] = track, ["type"] = "synth" });
        var fx = (ulong)_s.Run("device.add", new() { ["trackId"] = track, ["type"] = "utility" })!["deviceId"]!;
        // Grouping device id 0 makes the instrument rack the test is named for; the assertions
        // below find the synth inside it.
        var rack = (ulong)_s.Run("rack.create", new() { ["trackId"] = track, ["deviceIds"] = new JsonArray(0ul) })!["rackId"]!;

        _s.Run("rack.setParallel", new() { ["trackId"] = track, ["rackId"] = rack, ["parallel"] = true });
        var devices = _s.Session.Project.FindTrack(track)!.Devices;
        // The rack's controller is listed once, ahead of the moved instrument.
        Assert.Equal(devices.Select(d => d.Id).Distinct(), devices.Select(d => d.Id));
        // The instrument is told apart from the effects by its non-null Source.
        var synth = Assert.Single(devices, d => d.Source is not null);
        var made = Assert.Single(_s.Session.RacksOf(track), r => r.Id == rack);
        // Parallel mode gives two chains; the first holds the synth, the utility and, last, an id
        // equal to the chain's own id.
        Assert.Equal(2, made.Chains.Count);
        Assert.Equal([synth.Id, fx, made.Chains[0].Id], made.Chains[0].Devices);
    }

    [Fact]
    public void AnInstrumentRackMadeParallelTakesOverTheTrackInstrumentSoItsSecondChainTakesOne()
    {
        var track = _s.NewTrack("midi");
        _s.Run("instrument.set", new() { ["trackId"] = track, ["type"] = "synth" });
        var rack = (ulong)_s.Run("rack.create", new() { ["trackId"] = track, ["deviceIds"] = new JsonArray(0ul) })!["rackId"]!;

        _s.Run("rack.setParallel", new() { ["trackId"] = track, ["rackId"] = rack, ["parallel"] = true });
        // The instrument now plays only from its chain, not also as the track instrument.
        Assert.Null(_s.Session.Project.FindTrack(track)!.Instrument);
        // As a browser instrument dropped on the second chain sends it.
        var chain = _s.Session.RacksOf(track).Single(r => r.Id == rack).Chains[1].Id;
        // setChainInstrument answers with the id of the sampler it created, which must then be
        // among the second chain's devices.
        var sampler = (ulong)_s.Run("rack.setChainInstrument", new() { ["trackId"] = track, ["rackId"] = rack, ["chainId"] = chain, ["type"] = "sampler" })!["deviceId"]!;
        Assert.Contains(sampler, _s.Session.RacksOf(track).Single(r => r.Id == rack).Chains[1].Devices);
    }

    [Fact]
    public void AnInstrumentRackMadeParallelKeepsAnEffectRackAfterItNestedInItsFirstChain()
    {
        var track = _s.NewTrack("midi");
        _s.Run("instrument.set", new() { ["trackId"] = track, ["type"] = "synth" });
        var fx = new[] { "utility", "compressor" }
            .Select(t => (ulong)_s.Run("device.add", new() { ["trackId"] = track, ["type"] = t })!["deviceId"]!).ToArray();
        var effects = (ulong)_s.Run("rack.create", new() { ["trackId"] = track, ["deviceIds"] = new JsonArray(fx[0], fx[1]) })!["rackId"]!;
        // The effect rack is made first over both effects, then the instrument rack over id 0;
        // once the instrument rack is parallel, the effect rack must sit in its first chain and
        // name it as parent.
        var rack = (ulong)_s.Run("rack.create", new() { ["trackId"] = track, ["deviceIds"] = new JsonArray(0ul) })!["rackId"]!;

        _s.Run("rack.setParallel", new() { ["trackId"] = track, ["rackId"] = rack, ["parallel"] = true });
        var made = Assert.Single(_s.Session.RacksOf(track), r => r.Id == rack);
        Assert.True(made.IsParallel);
        Assert.Contains(effects, made.Chains[0].Devices);
        Assert.Equal(rack, Assert.Single(_s.Session.RacksOf(track), r => r.Id == effects).ParentRackId);
    }
}
