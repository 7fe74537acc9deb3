using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Presets ──────────────

    /// <summary>
    /// A preset load's edit of a device or an instrument: its parameter values and, when the
    /// preset carries one, its state (patch, impulse, calibration); without one the state stays.
    /// </summary>
    private sealed record DeviceEdit(string Label, ImmutableDictionary<string, double> Params, byte[]? Patch)
    {
        public InstrumentModel? Apply(InstrumentModel? instrument) =>
            instrument is null ? null : instrument with { Params = Params, State = Patch ?? instrument.State };

        public DeviceModel Apply(DeviceModel device) => device with { Params = Params, State = Patch ?? device.State };
    }
}
