namespace AlsaFen.Core.Model;

// Places each channel in a layout of three depth planes: distance sets the dry level,
// the room send, the air loss and the apparent width of a source.
public static class MixSpaceLayout
{
    public const string Type = "mixspace";
    public const string RoomType = "spaceroom";
    public const string RoomTrackName = "Mix Space Room";
    public const int LowBand = 0, MidBand = 1, HighBand = 2, RoomSend = 3, DirectGain = 4, AirCorner = 5, EffectiveWidth = 6, OutputCount = 7;
    public const double MaxAzimuth = 90, MinDistance = 0.5, MaxDistance = 40, MinHeight = -2, MaxHeight = 4, MaxWidth = 2;
    public const double ReferenceDistance = 1.5;
    public const double DefaultAzimuth = 0, DefaultDistance = 1.5, DefaultHeight = 0, DefaultWidth = 1;
    public static readonly double[] Planes = [1.5, 4, 10];
    public static readonly string[] PlaneNames = ["1st plane", "2nd plane", "3rd plane"];
    public static readonly string[] BandNames = ["low", "mid", "high"];
    public static readonly string[] BandRanges = ["below 250 Hz", "250 Hz – 4 kHz", "above 4 kHz"];

    // Soft snap: within 0.15 in log distance of a plane a drag is pulled toward it but still moves.
    public static double SnapDistance(double distance)
    {
        distance = Math.Clamp(distance, MinDistance, MaxDistance);
        foreach (var plane in Planes)
        {
            var d = Math.Log(distance / plane);
            // Exponent d³/0.15² keeps the snap continuous: at the edge, d = ±0.15, it returns the
            // distance itself, and near the plane the offset shrinks as a cube. With 1.5 and 4
            // about 0.98 apart in log, at most one plane can match.
            if (Math.Abs(d) < 0.15) return plane * Math.Exp(d * (d / 0.15) * (d / 0.15));
        }
        return distance;
    }

    // The plane nearest a distance, measured on a logarithmic scale.
    public static int PlaneOf(double distance)
    {
        var best = 0;
        for (var i = 1; i < Planes.Length; i++)
            if (Math.Abs(Math.Log(distance / Planes[i])) < Math.Abs(Math.Log(distance / Planes[best]))) best = i;
        return best;
    }

    // Apparent width: full at 1.5 m and closer, narrowing with the subtended angle beyond that.
    public static double WidthFactor(double distance) => Math.Min(1, Math.Atan(1 / Math.Max(distance, 0.1)) / Math.Atan(2.0 / 3.0));

    public static double SlantDistance(MixSpacePlacement p) => Math.Sqrt(p.Distance * p.Distance + p.Height * p.Height);

    // The room send in dB relative to the largest send gain, floored at -70 dB.
    public static double ChannelSendDb(double distance, double room = 1) => Math.Clamp(20 * Math.Log10(Math.Max(RoomSendGain(distance, room), 1e-9) / 4), -70, 0);

    // Air absorption as a low-pass whose corner falls with distance, faded in as that corner
    // drops below Nyquist.
    public static double AirLossDb(double distance, double hz = 8000, double air = 1, double rate = 48000)
    {
        var absorption = 1.6e-9 * Math.Max(distance, 0.001) * Math.Max(air, 0);
        if (absorption <= 0) return 0;
        var corner = Math.Sqrt(3 / absorption);
        var nyquist = 0.45 * rate;
        // Ramp is 0 while the corner sits at or above 1.5 × nyquist and 1 once it falls to nyquist
        // / 1.5 (ratio 2.25), so the filter fades in rather than switching.
        var ramp = Math.Clamp(Math.Log(nyquist * 1.5 / Math.Min(corner, 1e9)) / Math.Log(2.25), 0, 1);
        // Fourth-power term gives a second-order-style roll-off; the corner is capped at nyquist
        // so the curve stays bounded.
        var linear = 1 / Math.Sqrt(1 + Math.Pow(hz / Math.Min(corner, nyquist), 4));
        return Math.Round(20 * Math.Log10(Math.Max(1e-6, 1 - ramp + ramp * linear)), 1);
    }

    // Dry level: 0 dB at the reference distance, falling 20 dB per decade, held between -40 and +6 dB.
    public static double DirectGainDb(double distance) => 20 * Math.Log10(Math.Clamp(ReferenceDistance / Math.Max(distance, 0.001), 0.01, 2));

    /// <summary>
    /// Inverse of the dry gain, halved and scaled by room: at the reference distance with room 1
    /// the gain is 0.5; at 15 m, 5 before the cap of 4.
    /// </summary>
    public static double RoomSendGain(double distance, double room = 1) => Math.Clamp(room / 2 / Math.Pow(10, DirectGainDb(distance) / 20), 0, 4);

    // A height estimate from the high-minus-low band difference, from -0.5 to 1.
    // The band levels are in this channel's dry dBFS (-90 silence).
    public static double? HeightOfBrightness(IReadOnlyList<double> bands)
    {
        if (bands.Count < 3 || (!double.IsFinite(bands[0]) && !double.IsFinite(bands[2]))) return null;
        // A missing band counts as -90 silence; only when both are missing is there no estimate. A
        // diff of 0 gives 0.3, +23.3 dB reaches the ceiling of 1.
        var diff = (double.IsFinite(bands[2]) ? bands[2] : -90) - (double.IsFinite(bands[0]) ? bands[0] : -90);
        return Math.Round(Math.Clamp(0.3 + 0.03 * diff, -0.5, 1), 2);
    }
}
