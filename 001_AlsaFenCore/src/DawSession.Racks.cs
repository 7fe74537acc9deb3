/*
 * Holds the rack-editing commands of a DAW session: grouping devices into racks, moving devices or
 * whole child racks into parallel chains, renaming, bypassing, ungrouping and deleting racks, plus
 * a check for where MIDI effects may be inserted. Each command reads the track's device list and
 * rack list, validates membership, nesting depth and instrument/audio rules, builds new immutable
 * lists, and commits them in one update under an undo label. Track id 0 stands for the master,
 * whose devices and racks live on the project's master record rather than on a track.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Moves a device, or a child rack with all its members, into one chain of a rack, reordering
    /// the flat device list so the members sit inside the rack's span.
    /// </summary>
    public void AssignRackChain(ulong trackId, ulong rackId, ulong chainId, ulong deviceId)
    {
        var rack = RequireRack(trackId, rackId);
        var chain = rack.Chains.Find(c => c.Id == chainId) ?? throw new ArgumentException("Unknown chain.");
        RequireDevice(trackId, deviceId);
        RequireInsert(deviceId);
        // Rejects the rack's own controller and any chain mixer, since chain ids share the device
        // id space.
        if (deviceId == rackId || rack.Chains.Any(c => c.Id == deviceId))
        {
            throw new ArgumentException("Choose an effect or a complete child rack, not the controller or chain mixer.");
        }
        var child = RacksOf(trackId).Find(r => r.Id == deviceId);
        var members = child?.Devices ?? [deviceId];
        // A child rack is accepted only if an instrument rack goes into an instrument rack, no
        // cycle results, and it is a root or already a direct child of this rack.
        if (child != null && !((!child.IsInstrument || rack.IsInstrument)
            && !IsRackWithin(trackId, rackId, child.Id)
            && (child.ParentRackId is not { } parentId || parentId == rackId)))
        {
            throw new ArgumentException("Choose a root or direct child effect rack without creating a routing cycle.");
        }
        var parent = child == null ? RackOfDevice(trackId, deviceId) : null;
        if (parent != null && parent.Id != rackId)
        {
            throw new ArgumentException("Move the whole child rack or ungroup it first.");
        }
        var audioTrack = DevicesOf(trackId).Any(d => d.Source != null);
        if (audioTrack && !rack.IsInstrument)
        {
            throw new ArgumentException("MIDI effects cannot be placed in an audio branch.");
        }
        // Already fully in the target chain: return without committing anything.
        if (members.All(chain.Devices.Contains))
        {
            return;
        }
        if (members.Any(id => DeviceRack.IsInstrumentPlugin(DevicesOf(trackId).Find(d => d.Id == id))) && chain.Devices.Any(id => DeviceRack.IsInstrumentPlugin(DevicesOf(trackId).Find(d => d.Id == id))))
        {
            throw new ArgumentException("A branch has one instrument; use separate branches to layer instruments.");
        }
        // Depth counts this rack and its ancestors, e.g. a root rack gives 1, and a child rack of
        // height 3 gives 4, within the limit of 16.
        if (child != null && child.ParentRackId == null)
        {
            var depth = 1;
            var ancestor = rack;
            while (ancestor.ParentRackId is { } ancestorId
                && RacksOf(trackId).Find(r => r.Id == ancestorId) is { } next)
            {
                depth++;
                ancestor = next;
            }
            if (depth + RackHeight(trackId, child) > 16)
            {
                throw new ArgumentException("Rack nesting is limited to 16 levels.");
            }
        }
        var devices = DevicesOf(trackId);
        // The single | evaluates both sides; reordering happens when members come from outside the
        // rack, on audio tracks, or when an instrument moves.
        if (!members.All(rack.Devices.Contains) | audioTrack || members.Any(id => DeviceRack.IsInstrumentPlugin(devices.Find(d => d.Id == id))))
        {
            var ordered = devices.Where(d => members.Contains(d.Id)).ToImmutableList();
            devices = devices.RemoveAll(d => members.Contains(d.Id));
            // Default position is just after the rack's last device; with none left FindLastIndex
            // gives -1, so members go to index 0.
            var insert = devices.FindLastIndex(d => rack.Devices.Contains(d.Id)) + 1;
            if (audioTrack)
            {
                var instrument = BranchInstrumentStart(trackId, rack, chain, devices);
                insert = instrument >= 0 ? instrument : devices.FindIndex(d => rack.Devices.Contains(d.Id));
            }
            else if (ordered.Any(d => d.Source != null))
            {
                // Source-bearing members go no earlier than the rack controller and after the
                // target chain's last device.
                insert = devices.FindIndex(d => d.Id == rackId);
                var endChain = devices.FindLastIndex(d => chain.Devices.Contains(d.Id));
                insert = Math.Max(insert, endChain + 1);
            }
            devices = devices.InsertRange(insert, ordered);
        }
        // Members are added to the target chain and removed from every other chain, so a device
        // belongs to exactly one chain of this rack.
        var chains = rack.Chains.Select(c => c.Id == chainId
            ? c with { Devices = c.Devices.AddRange(members).Distinct().ToImmutableList() }
            : c with { Devices = c.Devices.RemoveAll(members.Contains) }).ToImmutableList();
        var updated = rack with
        {
            Devices = rack.Devices.AddRange(members).Distinct().ToImmutableList(),
            Chains = chains
        };
        var racks = AddRackMembers(RacksOf(trackId).Replace(rack, updated), rack.Id, members);
        if (child != null)
        {
            racks = racks.Replace(child, child with { ParentRackId = rackId });
        }
        if (trackId == 0)
        {
            Update(p => p with { Master = p.Master with { Devices = devices, Racks = racks } }, "Move Devices to Rack Chain");
        }
        else
        {
            UpdateTrack(trackId, t => t with { Devices = devices, Racks = racks }, "Move Devices to Rack Chain");
        }
    }

    /// <summary>
    /// Removes one chain with its devices and their parameter automation; a rack must keep at least
    /// one chain.
    /// </summary>
    public void DeleteRackChain(ulong trackId, ulong rackId, ulong chainId)
    {
        var rack = RequireRack(trackId, rackId);
        var chain = rack.Chains.Find(c => c.Id == chainId) ?? throw new ArgumentException("Unknown chain.");
        if (rack.Chains.Count <= 1)
        {
            throw new ArgumentException("Keep one chain or convert the rack to serial.");
        }
        // Plugin states are captured before the devices are removed, and the undo group bundles
        // the device and automation updates into one step.
        CapturePluginStates(t => t.Id == trackId, trackId == 0, false);
        using var undo = BeginUndoGroup("Delete Rack Chain");
        UpdateRackDevices(trackId, rack,
            rack with { Devices = rack.Devices.RemoveAll(chain.Devices.Contains), Chains = rack.Chains.Remove(chain) },
            DevicesOf(trackId).RemoveAll(d => chain.Devices.Contains(d.Id)), NextInsertId(trackId), "Delete Rack Chain");
        UpdateAutomation(trackId, lanes => lanes.RemoveAll(l =>
            l.Target.Kind == AutomationKind.DeviceParam && chain.Devices.Contains(l.Target.Id)), "Delete Rack Chain");
    }

    /// <summary>
    /// Throws if inserting a device of the given type at index would break branch order: non-MIDI
    /// effects may not take a source device's slot, and MIDI effects must land in an instrument
    /// branch before its source.
    /// </summary>
    private void CheckParallelMidiInsert(ulong trackId, string type, int index)
    {
        foreach (var source in DevicesOf(trackId).Where(d => d.Source != null))
        {
            if (DevicesOf(trackId).FindIndex(d => d.Id == source.Id) == index
                && DeviceTypes.FindBuiltIn(type)?.Category != DeviceCategory.MidiEffect)
            {
                throw new ArgumentException("Audio effects follow the branch instrument; drop them on the branch row.");
            }
        }
        if (DeviceTypes.FindBuiltIn(type)?.Category != DeviceCategory.MidiEffect)
        {
            return;
        }
        var devices = DevicesOf(trackId);
        // Picks the innermost parallel rack whose span covers index, using the smallest member
        // count; index must be past the rack's first device, so inserting at its controller does
        // not count.
        var parallel = RacksOf(trackId).Where(r => r.IsParallel
                && index > devices.FindIndex(d => r.Devices.Contains(d.Id))
                && index <= devices.FindLastIndex(d => r.Devices.Contains(d.Id))).OrderBy(r => r.Devices.Count)
            .FirstOrDefault();
        if (parallel == null)
        {
            return;
        }
        if (!parallel.IsInstrument)
        {
            throw new ArgumentException("MIDI effects require an instrument branch, not an audio branch.");
        }
        // devices[index] is the device that the insert will push down, so its chain is the branch
        // receiving the new device.
        var chain = parallel.Chains.FirstOrDefault(c => c.Devices.Contains(devices[index].Id));
        var sourceIndex = chain == null ? -1 : devices.FindIndex(d => chain.Devices.Contains(d.Id) && d.Source != null);
        if (chain == null || (sourceIndex >= 0 && index > sourceIndex))
        {
            throw new ArgumentException("Place MIDI effects before the branch instrument.");
        }
    }

    public ImmutableList<DeviceRackModel> RacksOf(ulong trackId) => trackId == 0
        ? Project.Master.Racks
        : (Project.FindTrack(trackId) ?? throw new ArgumentException("Unknown track.")).Racks;

    /// <summary>
    /// Returns the rack itself when the id is a controller; otherwise returns the innermost rack
    /// (fewest members) containing the device.
    /// </summary>
    public DeviceRackModel? RackOfDevice(ulong trackId, ulong deviceId)
        => RacksOf(trackId).Find(r => r.Id == deviceId)
            ?? RacksOf(trackId)
                .Where(r => r.Devices.Contains(deviceId)).OrderBy(r => r.Devices.Count).FirstOrDefault();

    private DeviceRackModel RequireRack(ulong trackId, ulong id)
        => RacksOf(trackId).Find(r => r.Id == id) ?? throw new ArgumentException("Unknown rack.");

    /// <summary>
    /// Routes a rack-list change to the master or to the track and commits it under the given
    /// label.
    /// </summary>
    private void UpdateRacks(ulong trackId,
        Func<ImmutableList<DeviceRackModel>, ImmutableList<DeviceRackModel>> change, string label)
    {
        if (trackId == 0)
        {
            Update(p => p with { Master = p.Master with { Racks = change(p.Master.Racks) } }, label);
        }
        else
        {
            UpdateTrack(trackId, t => t with { Racks = change(t.Racks) }, label);
        }
    }

    /// <summary>
    /// Groups a consecutive selection into a new rack and returns its id, reusing an existing
    /// controller candidate or allocating a new Macro Rack device.
    /// </summary>
    public ulong CreateRack(ulong trackId, IReadOnlyList<ulong> deviceIds, string? name = null)
    {
        var devices = DevicesOf(trackId);
        var hasInstrument = Project.FindTrack(trackId)?.Instrument != null;
        // When the track has an instrument, id 0 stands for it at the front of the order.
        var order = (hasInstrument ? new ulong[1] : Array.Empty<ulong>()).Concat(devices.Select(d => d.Id)).ToArray();
        var selected = deviceIds.Distinct().ToHashSet();
        if (selected.Count == 0 || selected.Count != deviceIds.Count || selected.Any(id => !order.Contains(id)))
        {
            throw new ArgumentException("Select existing devices to group.");
        }
        var existing = RacksOf(trackId);
        // Selecting part of a rack pulls in all of that rack's devices.
        foreach (var held in existing.Where(r => r.Devices.Any(selected.Contains)))
        {
            selected.UnionWith(held.Devices);
        }
        foreach (var held in existing)
        {
            // Each overlapping rack must lie fully inside the selection or fully contain it.
            if (selected.Any(held.Devices.Contains)
                && !(held.Devices.All(selected.Contains) || selected.All(held.Devices.Contains)))
            {
                throw new ArgumentException("Select complete racks or a range inside one rack branch.");
            }
        }
        var parent = existing.Where(r => !selected.Contains(r.Id) && selected.All(r.Devices.Contains))
            .OrderBy(r => r.Devices.Count).FirstOrDefault();
        if (parent?.IsParallel == true && !parent.Chains.Any(c => c.Devices.All(selected.Contains)))
        {
            throw new ArgumentException("Group effects from a single branch without its chain mixer.");
        }
        // Positions must be contiguous: order [0,5,6,7] with {5,7} gives 3-1+1 = 3, not 2, and
        // throws.
        var positions = order.Select((id, i) => (id, i)).Where(p => selected.Contains(p.id)).Select(p => p.i).ToArray();
        if (positions.Max() - positions.Min() + 1 != selected.Count)
        {
            throw new ArgumentException("Select a consecutive range of devices.");
        }
        var members = order.Where(selected.Contains).ToImmutableList();
        var controller = RackControllerCandidate(trackId, selected);
        // Without a reusable controller, the new rack id comes from NextDeviceId, which is bumped
        // only in that case.
        var id = controller?.Id ?? (trackId == 0 ? Project.Master.NextDeviceId : Project.FindTrack(trackId)!.NextDeviceId);
        var rack = new DeviceRackModel(id, string.IsNullOrWhiteSpace(name) ? selected.Contains(0)
            || devices.Any(d => selected.Contains(d.Id) && DeviceRack.IsInstrumentPlugin(d)) ? "Instrument Rack" : "Effect Rack" : name.Trim(),
            members.Add(id).Distinct().ToImmutableList(), false) { ParentRackId = parent?.Id };
        // Selected racks become children of the new rack, which inherits the innermost enclosing
        // rack as its parent.
        var nestedRacks = existing.Select(r => selected.Contains(r.Id) ? r with { ParentRackId = id } : r)
            .ToImmutableList().Add(rack);
        if (controller == null)
        {
            nestedRacks = AddRackMembers(nestedRacks, members[0], [id]);
        }
        var ancestorDepth = 1;
        // Ancestor depth is 1 for the new rack plus one per enclosing rack; the tallest selected
        // sub-rack is added to it.
        for (var ancestor = parent; ancestor != null; ancestor = existing.Find(r => r.Id == ancestor.ParentRackId))
        {
            ancestorDepth++;
        }
        var descendantHeight = existing.Where(r => selected.Contains(r.Id)).Select(r => RackHeight(trackId, r)).DefaultIfEmpty(0).Max();
        if (ancestorDepth + descendantHeight > 16)
        {
            throw new ArgumentException("Rack nesting is limited to 16 levels.");
        }
        // The new controller goes at index 0 when the instrument is selected, otherwise at the
        // first selected device.
        var placed = controller == null ? devices.Insert(selected.Contains(0) ? 0
            : devices.FindIndex(d => selected.Contains(d.Id)), new DeviceModel(id, MacroRackType, "Macro Rack")) : devices;
        if (trackId == 0)
        {
            Update(p => p with { Master = p.Master with { Devices = placed, Racks = nestedRacks,
                NextDeviceId = controller == null ? id + 1 : p.Master.NextDeviceId } }, "Group Devices into Rack");
        }
        else
        {
            UpdateTrack(trackId, t => t with { Devices = placed, Racks = nestedRacks,
                NextDeviceId = controller == null ? id + 1 : t.NextDeviceId }, "Group Devices into Rack");
        }
        return id;
    }

    public void RenameRack(ulong trackId, ulong id, string name)
    {
        var rack = RequireRack(trackId, id);
        // Names are stored trimmed, so whitespace-only input is refused.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Rack name cannot be empty.");
        }
        UpdateRacks(trackId, rs => rs.Replace(rack, rack with { Name = name.Trim() }), "Rename Rack");
    }

    public void SetRackBypass(ulong trackId, ulong id, bool bypass)
    {
        var rack = RequireRack(trackId, id);
        // An unchanged state commits nothing.
        if (rack.Bypass == bypass)
        {
            return;
        }
        UpdateRacks(trackId, rs => rs.Replace(rack, rack with { Bypass = bypass }),
            bypass ? "Deactivate Rack" : "Activate Rack");
    }

    public void UngroupRack(ulong trackId, ulong id)
    {
        var rack = RequireRack(trackId, id);
        // A parallel rack is made serial first; the recursive call then takes the serial branch,
        // and both steps share one undo group.
        if (rack.IsParallel)
        {
            using var undo = BeginUndoGroup("Ungroup Rack");
            SetRackParallel(trackId, id, false);
            UngroupRack(trackId, id);
        }
        else
        {
            // Only the rack record is removed; the device list stays, and direct children move up
            // to the removed rack's parent.
            UpdateRacks(trackId, rs => rs.Remove(rack).Select(r => r.ParentRackId == id ? r with { ParentRackId = rack.ParentRackId } : r).ToImmutableList(),
                "Ungroup Rack");
        }
    }

    /// <summary>
    /// Deletes every device listed in the rack (including its controller) and their parameter
    /// automation, clearing the track instrument first for instrument racks.
    /// </summary>
    public void DeleteRack(ulong trackId, ulong id)
    {
        var rack = RequireRack(trackId, id);
        CapturePluginStates(t => t.Id == trackId, trackId == 0, false);
        using var undo = BeginUndoGroup("Delete Rack");
        if (rack.IsInstrument)
        {
            SetInstrument(trackId, null, null, false);
        }
        UpdateDevices(trackId, ds => ds.RemoveAll(d => rack.Devices.Contains(d.Id)), "Delete Rack");
        UpdateAutomation(trackId, ls => ls.RemoveAll(l =>
            l.Target.Kind == AutomationKind.DeviceParam && rack.Devices.Contains(l.Target.Id)), "Delete Rack");
    }
}
