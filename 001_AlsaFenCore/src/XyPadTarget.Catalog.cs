namespace AlsaFen.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>A device's common settable values by name. Unknown names return their description defaults, so
/// every formula works on any preset - and the built-in devices bind to the exact ids their XY pads knew.</summary>
public sealed class XyPadValues
{
    /// <summary>
    /// Returns null for an id the device doesn't list, which lets V fall through to the description
    /// default.
    /// </summary>
    private readonly Func<string, double?> valueOf;
    private readonly Func<string, Engine.DeviceParamInfo?> infoOf;

    /// <summary>A source that knows nothing is fine - values fall back to the description defaults.</summary>
    public XyPadValues(Func<string, double?> value, Func<string, Engine.DeviceParamInfo?> info)
    {
        valueOf = value;
        infoOf = info;
    }

    /// <summary>The parameter's current value, or its default when it was never set.</summary>
    public double V(string id, double fallback = 0) => valueOf(id) ?? infoOf(id)?.DefaultValue ?? fallback;

    /// <summary>The parameter's description, or null - lets a binding map into whatever range the device really has.</summary>
    public Engine.DeviceParamInfo? Info(string id) => infoOf(id);
    /// <summary>The parameter's upper bound, or the fallback when unknown.</summary>
    public double Max(string id, double fallback) => infoOf(id)?.Max ?? fallback;

    /// <summary>The enum label the value is on, so the pad and the automation lane read the same word.</summary>
    public string Label(string id, double v)
    {
        var info = infoOf(id);
        if (info is { EnumLabels: { Count: > 0 } } l)
        {
            // Enum values sit on whole steps; 1.6 rounds to label 2, and anything outside the
            // label list falls back to the number.
            int i = (int)Math.Round(v);
            if (i >= 0 && i < l.EnumLabels.Count) return l.EnumLabels[i];
        }
        return v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Each pad reads its params into 0..1, writes 0..1 back, and labels the current values; read and
/// write are inverses so the dot sits where the last drag left it.
/// </summary>
public static class XyPadTargets
{
    /// <summary>
    /// Non-finite input lands at the centre, then everything is held to 0..1, so a NaN drag writes
    /// 0.5 and never a NaN parameter.
    /// </summary>
    private static double Unit(double v) => Math.Clamp(double.IsFinite(v) ? v : 0.5, 0, 1);

    /// <summary>The pads the built-in devices offer.</summary>
    public static IReadOnlyList<XyPadTarget> All { get; } = new[]
    {
        new XyPadTarget("strata", "", "", new[] { "A", "B", "C", "D" }, new[] { "x", "y" },
            v => (v.V("x", .5), v.V("y", .5)),
            (_, x, y) => new[]
            {
                ("x", Math.Round(Unit(x) * 1000) / 1000),
                ("y", Math.Round(Unit(y) * 1000) / 1000),
            },
            v => ($"{v.V("x", .5) * 100:0}", $"{v.V("y", .5) * 100:0}")),
        new XyPadTarget("bufferstutter", "Buffer", "Divisor", null, new[] { "division", "buffer_ms", "divisor" },
            v => (v.V("sync", 1) >= .5 ? v.V("division", 5) / Math.Max(1, v.Max("division", 9)) : Math.Log(Math.Max(5, v.V("buffer_ms", 125)) / 5) / Math.Log(400), Math.Log(Math.Max(1, v.V("divisor", 4))) / Math.Log(32)),
            (v, x, y) => new[]
            {
                v.V("sync", 1) >= .5 ? ("division", Math.Round(Unit(x) * v.Max("division", 9))) : ("buffer_ms", 5 * Math.Pow(400, Unit(x))),
                ("divisor", Math.Pow(32, Unit(y))),
            },
            v => (v.V("sync", 1) >= .5 ? v.Label("division", v.V("division", 5)) : $"{v.V("buffer_ms", 125):0} ms",
                "÷ " + v.V("divisor", 4).ToString("0.0", CultureInfo.InvariantCulture))),
    };

    /// <summary>The pad a device type offers, if any.</summary>
    public static XyPadTarget? For(string deviceType) => All.FirstOrDefault(t => t.DeviceType == deviceType);

    /// <summary>One device's parameters, as the target reads and writes them.</summary>
    public static XyPadValues Values(DawSession s, ulong trackId, ulong deviceId)
    {
        var infos = s.DeviceParameters(trackId, deviceId);
        return new XyPadValues(
            id => infos.Any(p => p.Id == id) ? s.GetDeviceParam(trackId, deviceId, id) : null,
            id => infos.FirstOrDefault(p => p.Id == id));
    }

    /// <summary>Every pad-capable device on a track - the instrument first, then the FX chain.</summary>
    public static IReadOnlyList<(ulong id, string type, string name, XyPadTarget target)> OnTrack(DawSession s, ulong trackId)
    {
        // Empty when the track is not found; devices without a pad are skipped.
        var list = new List<(ulong, string, string, XyPadTarget)>();
        var track = s.Project.FindTrack(trackId);
        if (track is null) return list;
        // The instrument is listed with id 0, ahead of the FX chain; a nameless instrument shows
        // its type's default name.
        if (track.Instrument is { } ins && For(ins.Type) is { } it)
            list.Add((0, ins.Type, ins.Name ?? Model.DeviceTypes.DefaultName(ins.Type), it));
        foreach (var d in track.Devices)
            if (For(d.Type) is { } t) list.Add((d.Id, d.Type, d.Name, t));
        return list;
    }

    /// <summary>What a drag (or a lane step) commits: the target's own write, 0..1 → these device's params.</summary>
    public static void Apply(DawSession s, ulong trackId, ulong deviceId, double x, double y)
    {
        // The type check runs before the number check, so a device without a pad reports that even
        // when x or y is also bad.
        var t = For(s.DeviceType(trackId, deviceId)) ?? throw new ArgumentException("This device has no XY pad.");
        if (!double.IsFinite(x) || !double.IsFinite(y)) throw new ArgumentException("x and y must be numbers.");
        foreach (var (id, value) in t.Write(Values(s, trackId, deviceId), x, y))
            s.SetDeviceParam(trackId, deviceId, id, value);
    }
}
