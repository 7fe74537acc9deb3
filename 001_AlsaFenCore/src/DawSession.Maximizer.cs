using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>A metering device's outputs in the order it writes them (the Maximizer's
    /// <see cref="MaximizerLayout"/>); an output that has not reported reads NaN.</summary>
    public IReadOnlyList<float> MeterValuesOf(ulong trackId, ulong deviceId, int count = MaximizerLayout.OutputCount)
    {
        RequireDevice(trackId, deviceId);
        var values = new float[count];
        for (int i = 0; i < count; i++)
            values[i] = (float)(ModulatorOutput(trackId, deviceId, i) ?? double.NaN);
        return values;
    }

    /// <summary>Moves a Maximizer's Threshold by the gap between its Target and the loudness it
    /// measured over the last 10 seconds; returns the new threshold.</summary>
    public double MaximizerMatchTarget(ulong trackId, ulong deviceId, out double measuredLufs, out double targetLufs)
    {
        measuredLufs = ModulatorOutput(trackId, deviceId, MaximizerLayout.Loudness) ?? double.NaN;
        targetLufs = GetDeviceParam(trackId, deviceId, "target");
        if (!double.IsFinite(measuredLufs) || measuredLufs <= -90)
            throw new InvalidOperationException("Nothing measured yet: play the loudest part first.");
        double threshold = MaximizerLayout.MatchedThreshold(GetDeviceParam(trackId, deviceId, "threshold"), measuredLufs, targetLufs);
        SetDeviceParam(trackId, deviceId, "threshold", threshold);
        return threshold;
    }
}
