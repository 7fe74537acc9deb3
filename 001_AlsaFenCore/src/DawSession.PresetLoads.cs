using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;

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
