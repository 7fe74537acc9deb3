namespace AlsaFen.Core.Model;

using System.Collections.Immutable;
using System.Globalization;
using AlsaFen.Engine;

/// <summary>Something that can be automated: a track's volume or pan, a send
/// addressed by its return's id, or a device parameter addressed by device id
/// and parameter id. Held as a value, never invoked as a command — the point
/// is to be serialised into the song document.</summary>
public sealed record AutomationTarget(
    AutomationKind Kind, ulong Id = 0, string Param = "")
{
    /// <summary>
    /// Shared instances; target records compare by value, so parsed "volume" equals this one.
    /// </summary>
    public static readonly AutomationTarget Volume = new(AutomationKind.Volume);
    public static readonly AutomationTarget Pan = new(AutomationKind.Pan);

    /// <summary>
    /// The id is the return's id, not the send's own.
    /// </summary>
    public static AutomationTarget Send(ulong returnId) =>
        new(AutomationKind.Send, returnId);

    /// <summary>
    /// The ids ulong.MaxValue - 1 and - 2 are reserved for the pre: and strip: forms, so a device
    /// with either id would print and parse back as one of those.
    /// </summary>
    public static AutomationTarget Device(ulong deviceId, string paramId) =>
        new(AutomationKind.DeviceParam, deviceId, paramId);

    /// <summary>The text form of an automation target. <c>volume</c> |
    /// <c>pan</c> | <c>send:&lt;id&gt;</c> | <c>pre:&lt;param&gt;</c> |
    /// <c>strip:&lt;param&gt;</c> | <c>device:&lt;id&gt;:&lt;param&gt;</c>.</summary>
    public override string ToString() => Kind switch
    {
        AutomationKind.Volume => "volume",
        AutomationKind.Pan => "pan",
        AutomationKind.Send => $"send:{Id.ToString(CultureInfo.InvariantCulture)}",
        _ => Id == ulong.MaxValue - 1
                 ? $"pre:{Param}"
                 : Id == ulong.MaxValue - 2
                 ? $"strip:{Param}"
                 : $"device:{Id.ToString(CultureInfo.InvariantCulture)}:{Param}"
    };

    public static AutomationTarget? TryParse(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Exact, case-sensitive matches only; "Volume" falls through and yields null.
        switch (text)
        {
            case "volume": return Volume;
            case "pan": return Pan;
        }
        // The length check rejects a bare "pre:" with an empty parameter, which would not
        // round-trip.
        if (text.StartsWith("pre:", StringComparison.Ordinal) && text.Length > 4)
            return Device(ulong.MaxValue - 1, text.Substring(4));
        if (text.StartsWith("strip:", StringComparison.Ordinal) && text.Length > 6)
            return Device(ulong.MaxValue - 2, text.Substring(6));
        // The limit of 3 keeps any further colons inside the device parameter, so "device:7:a:b"
        // has parameter "a:b".
        var parts = text.Split(':', 3);
        // NumberStyles.None rejects signs, spaces and separators, so only the digits ToString
        // writes are accepted.
        if (parts.Length == 2 && parts[0] == "send" &&
            ulong.TryParse(parts[1], NumberStyles.None,
                          CultureInfo.InvariantCulture, out var sendId))
            return Send(sendId);
        // An empty parameter is rejected, matching the pre: and strip: forms.
        if (parts.Length == 3 && parts[0] == "device" && parts[2].Length > 0 &&
            ulong.TryParse(parts[1], NumberStyles.None,
                          CultureInfo.InvariantCulture, out var devId))
            return Device(devId, parts[2]);
        return null;
    }
}

/// <summary>A single breakpoint. <see cref="Beat"/> is musical time, never
/// seconds; <see cref="Value"/> is in the target's own units and
/// <see cref="Curve"/> is the strength (-1..1) of the shape of the segment
/// that starts here (0 = linear).</summary>
public sealed record AutomationPoint(double Beat, double Value, double Curve = 0);

/// <summary>Automation for one target. Points are kept in <see cref="AutomationPoint.Beat"/>
/// order (see <see cref="Sort"/>); <see cref="ValueAt"/> evaluates this lane
/// alone, without composition.</summary>
public sealed record AutomationLane(AutomationTarget Target, ImmutableList<AutomationPoint> Points)
{
    /// <summary>
    /// Not consulted by ValueAt; callers decide whether a disabled lane is evaluated.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>The target's value at
    /// <paramref name="beat"/>, or null when the lane is empty. Before the
    /// first point the first value holds, as in any DAW; between points the
    /// segment's <see cref="AutomationPoint.Curve"/>
    /// shapes the transition.
    /// <paramref name="stepped"/> switches to sample-and-hold (option
    /// parameters, where interpolating between two choices is incoherent).</summary>
    public double? ValueAt(double beat, bool stepped = false, bool logarithmic = false)
    {
        if (Points.Count == 0) return null;
        // Points must already be sorted (see Sort); the search below relies on it.
        if (beat < Points[0].Beat) return Points[0].Value;
        // First index with Beat > the argument (upper bound). A coincident
        // point belongs to the segment it starts, so its value holds from
        // there.
        var lo = 0;
        var hi = Points.Count;
        while (lo < hi)
        {
            var mid = lo + (hi - lo) / 2;
            if (Points[mid].Beat <= beat) lo = mid + 1; else hi = mid;
        }
        // Past the last point its value holds. Otherwise lo is at least 1, because beat is not
        // before the first point, so lo - 1 is valid.
        if (lo >= Points.Count) return Points[^1].Value;
        var a = Points[lo - 1];
        var b = Points[lo];
        // Stepped lanes ignore both Curve and the logarithmic flag.
        if (stepped) return a.Value;
        // b.Beat is strictly greater than beat, and a.Beat is not, so the span is never zero even
        // with coincident points. Example: a at 4, b at 8, beat 5 gives t = 0.25.
        var t = (beat - a.Beat) / (b.Beat - a.Beat);
        if (a.Curve != 0)
        {
            // Strength -1..1, both directions: an exponential ease
            // (e^(kt) - 1) / (e^k - 1) with k = 6 * curve.
            var k = 6 * Math.Clamp(a.Curve, -1, 1);
            // Near zero the ease degenerates to 0/0; treat it as linear.
            if (Math.Abs(k) > 1e-6)
                t = (Math.Exp(k * t) - 1) / (Math.Exp(k) - 1);
        }
        // Logarithmic parameters interpolate geometrically; a non-positive
        // endpoint falls back to linear.
        if (logarithmic && a.Value > 0 && b.Value > 0)
            return a.Value * Math.Pow(b.Value / a.Value, t);
        // Example of the curve path above: curve 1, t = 0.5 gives k = 6 and (e^3 - 1)/(e^6 - 1) ≈
        // 0.047, a late rise. Logarithmic 100 to 10000 at t = 0.5 gives 1000.
        return a.Value + (b.Value - a.Value) * t;
    }

    /// <summary>Orders points by Beat, ties kept in the given order (a stable
    /// sort) so the evaluator's upper bound puts the LAST of a pair under the
    /// cursor — the one drawn on top.</summary>
    public static ImmutableList<AutomationPoint> Sort(IEnumerable<AutomationPoint> points) =>
        points.Select((p, i) => (p, i))
              .OrderBy(x => x.p.Beat).ThenBy(x => x.i)
              .Select(x => x.p)
              .ToImmutableList();
}
