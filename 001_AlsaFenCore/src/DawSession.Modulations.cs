using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Modulations ──────────────

    /// <summary>
    /// Pushes the project's modulations to the engine, each with its target parameter's index;
    /// one whose parameter the target device does not (yet) report is left out. The engine is
    /// called only when the set changed.
    /// </summary>
    private void SyncModulations()
    {
        var desired = new List<ModulationDesc>();
        foreach (var modulation in Project.Modulations)
        {
            IReadOnlyList<DeviceParamInfo> parameters;
            try { parameters = DeviceParameters(modulation.TargetTrackId, modulation.TargetDeviceId); }
            catch (ArgumentException) { continue; }
            if (parameters.FirstOrDefault(p => p.Id == modulation.Param) is { } info)
                desired.Add(modulation.ToEngine(info));
        }
        if (_syncedModulations is { } previous && previous.SequenceEqual(desired)) return;
        try { _engine.SetModulations(desired); }
        catch (EngineException e) { Warning?.Invoke(this, "Modulation could not be set: " + e.Message); return; }
        _syncedModulations = desired;
    }

    /// <summary>
    /// A track's level in the three Mix Space bands (low, mid, high, dB) as the latest listening
    /// heard it: each group's bands summed by power. Silence (-70 dB) where it was not heard.
    /// </summary>
    public double[] MixSpaceBandsHeard(ulong trackId)
    {
        var heard = new[] { StemFeatures.SilentLufs, StemFeatures.SilentLufs, StemFeatures.SilentLufs };
        if (_autoMixListenings.Count == 0) return heard;
        var listening = AutoMix is { Stale: false } analysis ? analysis.Listening : _autoMixListenings[^1];
        if (listening.Stems.FirstOrDefault(s => s.TrackId == trackId) is not { Features: var features } || features.IsSilent)
            return heard;
        for (int group = 0; group < MixSpaceBandGroups.Length && group < heard.Length; group++)
        {
            double power = MixSpaceBandGroups[group].Where(b => b < features.BandLevelDb.Length)
                .Sum(b => Math.Pow(10, features.BandLevelDb[b] / 10));
            if (power > 0) heard[group] = Math.Max(StemFeatures.SilentLufs, 10 * Math.Log10(power));
        }
        return heard;
    }
}
