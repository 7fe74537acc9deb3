using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Inserts ──────────────

    /// <summary>
    /// Moves an insert to another slot of its channel, or moves or copies it, with all its
    /// settings and automation, to another channel (track id 0: the master) at
    /// <paramref name="index"/>. A rack goes as a whole (<see cref="TransferRack"/>). Returns the
    /// device's id on the destination. One undo step.
    /// </summary>
    public ulong TransferDevice(ulong trackId, ulong deviceId, ulong toTrackId, int index, bool copy = false)
    {
        if (RacksOf(trackId).Any(r => r.Id == deviceId)) return TransferRack(trackId, deviceId, toTrackId, index, copy);
        RequireInsert(deviceId);
        if (trackId == toTrackId && !copy)
        {
            MoveDevice(trackId, deviceId, index);
            return deviceId;
        }
        if (toTrackId != 0 && Project.FindTrack(toTrackId) is null)
            throw new ArgumentException($"Unknown track id {toTrackId}.");
        var target = DevicesOf(toTrackId);
        if (index < 0 || index > target.Count) throw new ArgumentException("Insert position outside the chain.");
        CapturePluginStates(t => t.Id == trackId || t.Id == toTrackId, trackId == 0 || toTrackId == 0);
        var device = RequireDevice(trackId, deviceId);
        if (DeviceTypes.FindBuiltIn(device.Type)?.Category == DeviceCategory.MidiEffect
            && Project.FindTrack(toTrackId)?.Type != TrackType.Midi)
            throw new ArgumentException("MIDI effects require a MIDI track.");
        ulong newId = toTrackId == 0 ? Project.Master.NextDeviceId : Project.FindTrack(toTrackId)!.NextDeviceId;
        // The copy leaves every rack behind: on the destination it is a plain insert.
        var placed = device with { Id = newId, EngineRackId = 0, EngineChainId = 0, EngineMidiZone = null, InsertSlot = null };
        var lanes = AutomationOf(trackId)
            .Where(l => l.Target.Kind == AutomationKind.DeviceParam && l.Target.Id == deviceId)
            .Select(l => l with { Target = l.Target with { Id = newId } })
            .ToList();
        using (BeginUndoGroup(copy ? "Copy Insert" : "Move Insert"))
        {
            UpdateDevices(toTrackId, ds => ds.Insert(Math.Min(index, ds.Count), placed), copy ? "Copy Insert" : "Move Insert", newId + 1);
            foreach (var lane in lanes)
                SetAutomationPoints(toTrackId, lane.Target, lane.Points, copy ? "Copy Insert" : "Move Insert");
            if (!copy)
            {
                foreach (var lane in lanes)
                    SetAutomationPoints(trackId, lane.Target with { Id = deviceId }, [], "Move Insert");
                UpdateDevices(trackId, ds => ds.RemoveAll(d => d.Id == deviceId), "Move Insert");
            }
        }
        return newId;
    }
}
