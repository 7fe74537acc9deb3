namespace AlsaFen.Core.Model;

using AlsaFen.Engine;

/// <summary>One home for mapping between an automation lane's normalised
/// position space (0..1 — what pointer math and drawing work in) and a
/// parameter's own value.</summary>
public static class ParamScale
{
    /// <summary>The readout position (0..1) for <paramref name="value"/>:
    /// a log ratio for a logarithmic control with a positive minimum, linear
    /// otherwise. Degenerate ranges read as 0.</summary>
    public static double ToPosition(DeviceParamInfo info, double value)
    {
        var (min, max) = (info.Min, info.Max);
        // Also covers min == max, avoiding a division by zero below.
        if (max <= min) return 0;
        // Example: min 20, max 20000, value 632 gives log(31.6)/log(1000) ≈ 0.5. Values below min
        // are lifted to min, so the log stays defined.
        if (info.Logarithmic && min > 0)
            return Math.Clamp(Math.Log(Math.Max(value, min) / min)
                / Math.Log(max / min), 0, 1);
        // Example for the cube root below: linear 0.125 reads as position 0.5.
        var linear = Math.Clamp((value - min) / (max - min), 0, 1);
        // A logarithmic control whose range reaches zero or below uses a cube
        // root, which keeps 0 and 1 while moving the middle of the travel.
        return info.Logarithmic ? Math.Cbrt(linear) : linear;
    }

    /// <summary>The value for a readout position — inverse of
    /// <see cref="ToPosition"/>. Non-numeric controls round to a whole
    /// value.</summary>
    public static double FromPosition(DeviceParamInfo info, double position)
    {
        // Positions outside 0..1 would extrapolate past the range; clamping keeps the result
        // within min..max.
        position = Math.Clamp(position, 0, 1);
        var (min, max) = (info.Min, info.Max);
        double value;
        // Inverses of ToPosition's branches; the cube undoes the cube root.
        if (info.Logarithmic && min > 0)
            value = min * Math.Pow(max / min, position);
        else if (info.Logarithmic)
            value = min + (max - min) * position * position * position;
        else
            value = min + (max - min) * position;
        // Rounding happens after mapping, so option and toggle values land on whole steps.
        return info.Kind != DeviceParamKind.Numeric ? Math.Round(value) : value;
    }
}
