/*
 * Places insert devices at exact slots (0..255 here, shown to users as 1..256), where
 * DeviceSlots.Positions gives each device its slot. Moving a lone device within its own track
 * swaps slots with whatever occupies the target. Any other move shifts the occupants at or after
 * the target up just enough to fit the incoming devices. It then transfers them inside one undo
 * group, sorts the destination by slot and removes them from the source. Racks travel whole, and
 * instrument racks stay in slot 0.
 */
namespace AlsaFen.Core;

using System.Collections.Immutable;
using AlsaFen.Core.Model;

public sealed partial class DawSession
{
    /// <summary>
    /// Normalizes the insert slots of every track and of the master channel,
    /// returning the same project when nothing changed.
    /// </summary>
    private static Project NormalizeInsertSlots(Project p)
    {
        var tracks = MapTracks(p.Tracks, t =>
        {
            var devices = DeviceSlots.Normalize(t.Devices);
            return devices != t.Devices ? t with { Devices = devices } : t;
        });
        var master = DeviceSlots.Normalize(p.Master.Devices);
        // Returning p itself when neither tracks nor master changed lets callers spot a no-op by
        // reference.
        if (tracks == p.Tracks && master == p.Master.Devices)
        {
            return p;
        }
        return p with
        {
            Tracks = tracks,
            Master = master != p.Master.Devices ? p.Master with { Devices = master } : p.Master,
        };
    }

    /// <summary>
    /// Moves or copies an insert to an exact slot on any track, shifting later
    /// inserts to make room. A device inside a rack takes the whole rack along.
    /// </summary>
    /// <returns>The inserted device's new ID.</returns>
    public ulong TransferInsertSlot(ulong trackId, ulong deviceId, ulong toTrackId, int slot, bool copy = false)
    {
        RequireInsert(deviceId);
        var device = RequireDevice(trackId, deviceId);
        var source = DevicesOf(trackId);
        var dest = DevicesOf(toTrackId);
        if (slot is < 0 or > 255)
        {
            throw new ArgumentException("Insert slot must be between 1 and 256.");
        }
        // MIDI effects only work on MIDI tracks.
        if (DeviceTypes.FindBuiltIn(device.Type)?.Category is DeviceCategory.MidiEffect
            && Project.FindTrack(toTrackId)?.Type is not TrackType.Midi)
        {
            throw new ArgumentException("MIDI effects require a MIDI track.");
        }
        // Device ID to slot, for the destination and the source.
        var positions = DeviceSlots.Positions(dest).ToDictionary(p => p.Device.Id, p => p.End);
        var oldSource = DeviceSlots.Positions(source).ToDictionary(p => p.Device.Id, p => p.End);
        var rack = RacksOf(trackId).Find(r => r.Devices.Contains(deviceId));
        if (rack?.IsInstrument == true && slot != 0)
        {
            throw new ArgumentException("An instrument rack needs the first insert slot.");
        }
        // The whole rack moves, in its source order.
        var movedIds = rack is null ? [deviceId] : source.Where(d => rack.Devices.Contains(d.Id)).Select(d => d.Id).ToArray();
        var sameTrack = trackId == toTrackId;
        if (sameTrack && !copy && rack is null)
        {
            // Swap: a device at slot 2 dropped on slot 5 held by X takes 5 and X takes 2; a
            // default pair (Key 0) means slot 5 was empty.
            var from = oldSource[deviceId];
            if (from == slot)
            {
                return deviceId;
            }
            var current = positions.FirstOrDefault(p => p.Value == slot);
            positions[deviceId] = slot;
            if (current.Key != 0)
            {
                positions[current.Key] = from;
            }
            var ordered = dest.OrderBy(d => positions[d.Id]).ToImmutableList();
            // The device's index in the reordered list is checked against the rack layout before
            // anything is written.
            CheckRackDeviceMove(trackId, deviceId,
                ordered.FindIndex(d => d.Id == deviceId));
            UpdateDevices(trackId, _ => ordered, "Move Insert Slot");
            return deviceId;
        }
        if (sameTrack && !copy)
        {
            // A rack moving within its own track must not count its own slots as occupants that
            // need to shift.
            foreach (var id in movedIds)
            {
                positions.Remove(id);
            }
        }
        // The number of destination devices before the slot is the list index TransferDevice
        // inserts at.
        var candidateAfter = dest.Count(d => positions.TryGetValue(d.Id, out var p) && p < slot);
        if (sameTrack && !copy && rack is not null)
        {
            if (rack.IsInstrument)
            {
                throw new ArgumentException("An instrument rack stays at the start of its channel.");
            }
            // Only the leading run counts, stopping at the first device at or after the slot.
            candidateAfter = dest.TakeWhile(d => positions.TryGetValue(d.Id, out var p) && p < slot).Count();
        }
        // The rack boundary check counts the moved devices that still stand before the slot, so its
        // index is one in the current list.
        RequireRackBoundary(toTrackId, sameTrack && !copy && rack is not null
            ? dest.TakeWhile(d => movedIds.Contains(d.Id) || positions.TryGetValue(d.Id, out var p) && p < slot).Count()
            : candidateAfter, sameTrack && !copy ? rack?.Id : null);
        // The lowest occupied slot at or after the target; for slot 3 with a two-device rack and
        // the next occupant at 4, shift is 3 + 2 - 4 = 1. With no occupant, shift is 0.
        var conflict = positions.Values.Where(p => p >= slot).DefaultIfEmpty(slot + movedIds.Length).Min();
        var shift = Math.Max(0, slot + movedIds.Length - conflict);
        // The shifted occupants and the rack's last slot must stay within 255.
        if (positions.Any(p => p.Value > 255 - shift)
            || slot + movedIds.Length - 1 > 255)
        {
            throw new ArgumentException("Not enough insert slots for this rack.");
        }
        // Shifting preserves relative slots.
        foreach (var id in positions.Keys.ToArray())
        {
            if (positions[id] >= slot)
            {
                positions[id] += shift;
            }
        }
        // The moved devices take the contiguous slots from `slot` on.
        using var undo = BeginUndoGroup(copy ? "Copy Insert Slot" : "Move Insert Slot");
        var newId = TransferDevice(trackId, deviceId, toTrackId, candidateAfter, copy);
        // A same-track move keeps its IDs; otherwise the incoming devices are those that appear on
        // the destination after the transfer.
        var incomingIds = sameTrack && !copy ? movedIds : DevicesOf(toTrackId).Where(d => !dest.Any(c => c.Id == d.Id)).Select(d => d.Id).ToArray();
        for (var i = 0; i < incomingIds.Length; i++)
        {
            positions[incomingIds[i]] = slot + i;
        }
        // Sorting by the new slots puts the list order in line with the slot numbers.
        UpdateDevices(toTrackId, xs => xs.Sort((a, b) => positions[a.Id].CompareTo(positions[b.Id])), "Move Insert Slot");
        if (!sameTrack && !copy)
        {
            UpdateDevices(trackId, xs => xs.RemoveAll(d => movedIds.Contains(d.Id)), "Move Insert Slot");
        }
        return newId;
    }
}
