/*
 * Edits device racks inside a session's project: it converts racks between serial and parallel
 * chains, adds chains and branch MIDI effects, sets per-chain MIDI zones, renames chains, and
 * rescales unwarped audio clips to the project tempo. Each chain owns a utility mixer device whose
 * id equals the chain id, so creating, renaming or removing a chain touches both the chain and
 * that device. Every rack edit goes through UpdateRackDevices. It swaps the edited rack into the
 * track's rack list, copies newly added device ids into racks whose chains hold the edited rack,
 * and commits devices, racks and the next device id in one labelled update. Track id 0 means the
 * master.
 */
using System.Collections.Immutable;
using System.Linq;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Only unwarped audio clips are rescaled; any other clip is returned unchanged.
    /// </summary>
    private ClipModel TransferTempo(ClipModel clip, double sourceTempo)
    {
        if (clip is not AudioClipModel { IsWarped: false } audio) return clip;
        // r converts beat lengths so the audio keeps its duration. For example, a source tempo of
        // 120 and a project tempo of 90 give r = 0.75, so an 8-beat clip becomes 6 beats, and
        // every envelope point's Beat is scaled the same way.
        var r = Project.Tempo / sourceTempo;
        return audio with
        {
            Length = audio.Length * r, FadeIn = audio.FadeIn * r, FadeOut = audio.FadeOut * r,
            GainEnvelope = [.. audio.GainEnvelope.Select(p => p with { Beat = p.Beat * r })],
            PitchEnvelope = [.. audio.PitchEnvelope.Select(p => p with { Beat = p.Beat * r })],
            PitchSourceEnvelope = [.. audio.PitchSourceEnvelope.Select(p => p with { Beat = p.Beat * r })]
        };
    }

    /// <summary>
    /// next must be the edited form of old, since old is matched by Replace. Ids present in next
    /// but not in old count as added and are pushed outward with old.Id as the anchor.
    /// </summary>
    void UpdateRackDevices(ulong trackId, DeviceRackModel old, DeviceRackModel next,
        ImmutableList<DeviceModel> devices, ulong nextId, string label)
    {
        var ids = next.Devices.Except(old.Devices).ToArray();
        var racks = AddRackMembers(RacksOf(trackId).Replace(old, next), old.Id, ids);
        if (trackId == 0) Update(p => p with
        {
            Master = p.Master with { Devices = devices, Racks = racks, NextDeviceId = nextId }
        }, label);
        else UpdateTrack(trackId, t => t with { Devices = devices, Racks = racks, NextDeviceId = nextId }, label);
    }

    /// <summary>
    /// Any rack with a chain containing anchor receives the added ids. They are removed first and
    /// then appended, so repeats do not duplicate them, and they land only in the chain that holds
    /// anchor. With no added ids the list is returned as is.
    /// </summary>
    static ImmutableList<DeviceRackModel> AddRackMembers(
        ImmutableList<DeviceRackModel> racks, ulong anchor, IEnumerable<ulong> added)
    {
        var ids = added.ToHashSet();
        return ids.Count == 0 ? racks : [.. racks.Select(r =>
            !r.Chains.Any(c => c.Devices.Contains(anchor)) ? r
                : r with {Devices = r.Devices.RemoveAll(ids.Contains).AddRange(ids), Chains = [.. r.Chains.Select(c => c with
                {Devices = c.Devices.RemoveAll(ids.Contains).AddRange(c.Devices.Contains(anchor) ? ids : [])})]})];
    }

    /// <summary>
    /// Reads the next free device id, taking it from the master when trackId is 0.
    /// </summary>
    ulong NextInsertId(ulong trackId) => trackId == 0 ? Project.Master.NextDeviceId : Project.FindTrack(trackId).NextDeviceId;
    /// <summary>
    /// The mixer gets the chain's id, and mute is stored as 1 or 0 in its params.
    /// </summary>
    static DeviceModel ChainMixer(ulong id, string name, bool mute) =>
        new(id, "utility", name)
        { Params = ImmutableDictionary<string, double>.Empty.Add("gain", 0)
            .Add("pan", 0).Add("mute", mute ? 1 : 0) };

    public void SetRackParallel(ulong trackId, ulong rackId, bool parallel)
    {
        var rack = RequireRack(trackId, rackId);
        if (rack.IsParallel == parallel) return;
        // A rack whose members include device id 0 is handed to MakeParallelInstrumentRack instead
        // of the generic conversion below.
        if (parallel && rack.Devices.Contains(0)) { MakeParallelInstrumentRack(trackId, rackId); return; }
        if (!parallel && rack.IsInstrument)
            throw new ArgumentException("Instrument branches retain parallel routing; delete or move their instruments before merging FX.");
        var all = DevicesOf(trackId); var nextId = NextInsertId(trackId);
        if (parallel)
        {
            if (all.Any(d => rack.Devices.Contains(d.Id) &&
                DeviceTypes.FindBuiltIn(d.Type)?.Category == DeviceCategory.MidiEffect))
                throw new ArgumentException("Parallel chains support audio effects. Keep instruments and MIDI effects in serial racks.");
            // Chain 1 takes over every existing member except the rack device itself and ends with
            // its unmuted mixer. Chain 2 starts with only its muted mixer. With nextId 7, the
            // mixers get ids 7 and 8 and the next free id becomes 9.
            var sourceChain = new RackChainModel(nextId, "Chain 1", [.. all.Where(d => rack.Devices.Contains(d.Id) && d.Id != rackId).Select(d => d.Id), nextId]);
            var targetChain = new RackChainModel(nextId + 1, "Chain 2", [nextId + 1]);
            // The rack block is reinserted where its first member sat, in the order rack device,
            // members, then the two mixers.
            var at = all.FindIndex(d => rack.Devices.Contains(d.Id));
            var rackDevice = all.Single(d => d.Id == rackId);
            var moved = ((IEnumerable<DeviceModel>)([rackDevice, .. all.Where(d => rack.Devices.Contains(d.Id) && d.Id != rackId)])).Append(ChainMixer(sourceChain.Id, sourceChain.Name, false)).Append(ChainMixer(targetChain.Id, targetChain.Name, true)).ToImmutableList();
            all = all.RemoveAll(d => rack.Devices.Contains(d.Id)).InsertRange(at, moved);
            UpdateRackDevices(trackId, rack, rack with { Devices = [.. moved.Select(d => d.Id)], Chains = [sourceChain, targetChain] }, all, nextId + 2, "Make Parallel Rack");
        }
        else
        {
            // The undo group makes the device change and the automation cleanup undo as one step.
            using var _ = BeginUndoGroup("Convert Rack to Serial");
            // Chain ids equal mixer device ids, so this set identifies the mixers to delete.
            // Non-mixer devices from every chain stay in the flattened rack.
            var mixers = rack.Chains.Select(c => c.Id).ToHashSet();
            UpdateRackDevices(trackId, rack, rack with { Devices = rack.Devices.RemoveAll(mixers.Contains), Chains = [] },
                all.RemoveAll(d => mixers.Contains(d.Id)), nextId, "Convert Rack to Serial");
            // Lanes automating the deleted mixers' parameters are dropped so no lane points at a
            // missing device.
            UpdateAutomation(trackId, lanes => lanes.RemoveAll(l =>
                l.Target.Kind == AutomationKind.DeviceParam && mixers.Contains(l.Target.Id)), "Convert Rack to Serial");
        }
    }

    public ulong AddRackChain(ulong trackId, ulong rackId, string? name = null)
    {
        var rack = RequireRack(trackId, rackId);
        // Only parallel racks take chains, and the count is capped at 16.
        if (!rack.IsParallel || rack.Chains.Count >= 16)
            throw new ArgumentException("Enable parallel mode; a rack supports up to 16 chains.");
        var id = NextInsertId(trackId); var chain = new RackChainModel(id, string.IsNullOrWhiteSpace(name) ? $"Chain {rack.Chains.Count + 1}" : name.Trim(), [id]);
        var devices = DevicesOf(trackId);
        // The new muted mixer goes right after the rack's last device in the track list. If no
        // device matches, FindLastIndex returns -1 and the mixer is inserted at index 0.
        var insert = devices.FindLastIndex(d => rack.Devices.Contains(d.Id)) + 1;
        UpdateRackDevices(trackId, rack, rack with { Devices = rack.Devices.Add(id), Chains = rack.Chains.Add(chain) }, devices.Insert(insert, ChainMixer(id, chain.Name, true)), id + 1, "Add Rack Chain");
        return id;
    }

    /// <summary>
    /// Returns the track-list index where the chain's first sourced device begins, or -1 when the
    /// chain has none. If that device sits in a child rack of this rack, the child rack device's
    /// index is used so nothing is inserted inside it.
    /// </summary>
    int BranchInstrumentStart(ulong trackId, DeviceRackModel rack, RackChainModel chain, ImmutableList<DeviceModel> devices)
    {
        var source = devices.FirstOrDefault(d => chain.Devices.Contains(d.Id) && d.Source is not null);
        if (source is null) return -1;
        var child = RacksOf(trackId).FirstOrDefault(r => r.ParentRackId == rack.Id && r.Devices.Contains(source.Id));
        return child is not null ? devices.FindIndex(d => d.Id == child.Id) : devices.FindIndex(d => d.Id == source.Id);
    }

    public ulong AddRackChainMidiEffect(ulong trackId, ulong rackId, ulong chainId, string type, string? name = null)
    {
        RequireMidiTrack(trackId);
        var rack = RequireRack(trackId, rackId); if (!rack.IsParallel || !rack.IsInstrument) throw new ArgumentException("Branch MIDI effects require a parallel instrument rack.");
        var chain = rack.Chains.Find(c => c.Id == chainId) ?? throw new ArgumentException("Unknown chain.");
        if (DeviceTypes.FindBuiltIn(type)?.Category != DeviceCategory.MidiEffect) throw new ArgumentException("Choose a built-in MIDI effect.");
        var devices = DevicesOf(trackId); var id = NextInsertId(trackId);
        var insert = devices.FindIndex(d => chain.Devices.Contains(d.Id));
        int instrumentStart = BranchInstrumentStart(trackId, rack, chain, devices);
        // With an instrument, the effect goes just before it. Otherwise it goes after the chain's
        // last MIDI effect but never before the chain's first device. For example, with the first
        // chain device at 5 and a MIDI effect at 6, it lands at 7; with no MIDI effect,
        // Math.Max(5, 0) keeps 5.
        if (instrumentStart >= 0) insert = instrumentStart; else
        { var lastMidi = devices.FindLastIndex(d => chain.Devices.Contains(d.Id) && DeviceTypes.FindBuiltIn(d.Type)?.Category == DeviceCategory.MidiEffect); insert = Math.Max(insert, lastMidi + 1); }
        var device = new DeviceModel(id, type, string.IsNullOrWhiteSpace(name) ? DeviceTypes.DefaultName(type) : name.Trim()); var model = rack with { Devices = rack.Devices.Add(id), Chains = rack.Chains.Replace(chain, chain with { Devices = chain.Devices.Add(id) }) };
        UpdateRackDevices(trackId, rack, model, devices.Insert(insert, device), id + 1, "Add Branch " + device.Name);
        return id;
    }

    public void SetRackChainZoneBounds(ulong trackId, ulong rackId, ulong chainId, int keyLow, int keyHigh, int velocityLow, int velocityHigh)
    {
        var chain = RequireRack(trackId, rackId).Chains.Find(c => c.Id == chainId) ?? throw new ArgumentException("Unknown chain.");
        // A chain without a zone starts from a fixed default zone. Fades pass through ClampFades
        // here, while SetRackChainZoneFades relies only on Validate.
        SetRackChainZone(trackId, rackId, chainId, ((chain.MidiZone ?? new MidiZoneModel(0, 127, 1, 127, 0, 0, 0, 0))
            with { KeyLow = keyLow, KeyHigh = keyHigh, VelocityLow = velocityLow, VelocityHigh = velocityHigh }).ClampFades());
    }

    public void SetRackChainZoneFades(ulong trackId, ulong rackId, ulong chainId, int keyFadeLow, int keyFadeHigh, int velocityFadeLow, int velocityFadeHigh)
    {
        var chain = RequireRack(trackId, rackId).Chains.Find(c => c.Id == chainId) ?? throw new ArgumentException("Unknown chain.");
        SetRackChainZone(trackId, rackId, chainId, (chain.MidiZone ?? new MidiZoneModel(0, 127, 1, 127, 0, 0, 0, 0))
            with { KeyFadeLow = keyFadeLow, KeyFadeHigh = keyFadeHigh, VelocityFadeLow = velocityFadeLow, VelocityFadeHigh = velocityFadeHigh });
    }

    public void SetRackChainZone(ulong trackId, ulong rackId, ulong chainId, MidiZoneModel zone)
    {
        var rack = RequireRack(trackId, rackId);
        if (!rack.IsParallel || !rack.IsInstrument)
            throw new ArgumentException("MIDI zones require a parallel instrument rack.");
        var chain = rack.Chains.Find(c => c.Id == chainId) ?? throw new ArgumentException("Unknown chain.");
        zone.Validate();
        // A full zone is stored as null, so setting a full zone on a chain without one matches by
        // record equality and returns early without adding an update.
        var next = zone.IsFull ? null : zone;
        if (chain.MidiZone == next) return;
        UpdateRackDevices(trackId, rack, rack with
        {
            Chains = rack.Chains.Replace(chain, chain with { MidiZone = next })
        }, DevicesOf(trackId), NextInsertId(trackId), "Set Branch MIDI Zone");
    }

    public void RenameRackChain(ulong trackId, ulong rackId, ulong chainId, string name)
    {
        var rack = RequireRack(trackId, rackId);
        var chain = rack.Chains.Find(c => c.Id == chainId) ?? throw new ArgumentException("Unknown chain.");
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Chain name cannot be empty.");
        // The trimmed name is applied to both the chain and the mixer device that shares its id.
        UpdateRackDevices(trackId, rack, rack with { Chains = rack.Chains.Replace(chain, chain with { Name = name.Trim() }) }, [.. DevicesOf(trackId).Select(d => d.Id == chainId ? d with { Name = name.Trim() } : d)], NextInsertId(trackId), "Rename Rack Chain");
    }
}
