using System.Collections.Immutable;

namespace AlsaFen.Core.Model;

/// <summary>
/// The slot each device of a chain sits in. Devices keep their order; a device with a
/// stored placement sits there if that slot is still free, the rest take the next one.
/// </summary>
public static class DeviceSlots
{
    /// <summary>The highest slot a stored placement may ask for.</summary>
    public const int MaxSlot = 255;

    /// <summary>
    /// Each device's slot, in order — first come, first served. A stored placement in
    /// range wins the slot it asks for, unless an earlier device already got past it.
    /// </summary>
    public static IReadOnlyList<(DeviceModel Device, int End)> Positions(
        IReadOnlyList<DeviceModel> devices)
    {
        // Positions are only ever raised, so the returned slots strictly increase in chain order,
        // with no two devices sharing a slot and no device moving ahead of an earlier one.
        var result = new List<(DeviceModel, int)>(devices.Count);
        int next = 0;
        foreach (var d in devices)
        {
            // A placement outside 0..MaxSlot, or none, counts as "take the next free slot". A
            // placement below next is lifted to next by Max. For example, placements 3, null, 2
            // give slots 3, 4, 5, because the third device asked for a slot already passed. A
            // device after one at MaxSlot gets a slot above MaxSlot, since only the stored request
            // is range-checked.
            int lane = Math.Max(next, d.InsertSlot is >= 0 and <= MaxSlot ? d.InsertSlot.Value : next);
            result.Add((d, lane));
            next = lane + 1;
        }
        return result;
    }

    /// <summary>Slots in use — one past the highest end.</summary>
    public static int Count(IReadOnlyList<DeviceModel> devices) =>
        Positions(devices).LastOrDefault().End + (devices.Count > 0 ? 1 : 0);

    /// <summary>
    /// Writes each device's effective slot into its placement, so what a preset
    /// stores is what plays. The one forward normal form.
    /// </summary>
    public static ImmutableList<DeviceModel> Normalize(ImmutableList<DeviceModel> devices)
    {
        // With no placements every device takes next, giving 0, 1, 2, ..., so writing them out is
        // not needed to keep play unchanged; unplaced lists stay unplaced.
        if (!devices.Any(d => d.InsertSlot != null)) return devices;     // nothing placed: Positions can only agree
        var placed = Positions(devices);
        // Already normal: keep the list, don't allocate.
        if (placed.All(p => p.Device.InsertSlot == p.End)) return devices;
        // Every device is given its effective slot, including those that had none. That way, after
        // one Normalize the list is fixed and a second call returns it unchanged.
        return [.. placed.Select(p => p.Device with { InsertSlot = p.End })];
    }
}
