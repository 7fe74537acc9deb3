using AlsaFen.Engine;

namespace AlsaFen.Core.Model;

// A control-signal depth routed onto another device's parameter. Depth is in units of the
// target parameter's full range. For macro mappings, Min and Max bound the target parameter
// and reach the engine as normalized positions.
public sealed partial record ModulationModel(ulong Id, ulong SourceTrackId, ulong SourceDeviceId, ulong TargetTrackId, ulong TargetDeviceId, string Param, double Depth, int SourceOutput = 0, double? Min = null, double? Max = null)
{
    /// <summary>A Macro knob's mapping: it carries the target's range (Min..Max) rather than a
    /// depth, and its SourceOutput is the knob.</summary>
    public bool IsMacroMapping => Min is not null || Max is not null;

    /// <summary>
    /// Min and Max are only read for macro mappings and must both be set then, or .Value throws;
    /// other routings send the full 0–1 span.
    /// </summary>
    public ModulationDesc ToEngine(DeviceParamInfo info) => new(Id, SourceTrackId, SourceDeviceId, TargetTrackId, TargetDeviceId, info.Index, (float)Depth, SourceOutput,
        IsMacroMapping,
        IsMacroMapping ? (float)ParamScale.ToPosition(info, Min!.Value) : 0,
        IsMacroMapping ? (float)ParamScale.ToPosition(info, Max!.Value) : 1);
}
