using System.Collections.Immutable;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>Loads a factory or user LFO preset into an LFO device (trackId 0: the master's chain).</summary>
    public void ApplyLfoPreset(ulong trackId, ulong deviceId, string presetId)
    {
        RequireLfo(trackId, deviceId);
        LfoPreset preset = LfoPresets.All().FirstOrDefault(p => p.Id == presetId)
            ?? throw new ArgumentException("LFO preset not found.");
        var parameters = DeviceParameters(trackId, deviceId);
        // Every value is checked before any is written, so a bad preset leaves the device as it was.
        foreach (var (key, value) in preset.Params)
            if (parameters.FirstOrDefault(p => p.Id == key) is { } parameter && (value < parameter.Min || value > parameter.Max))
                throw new ArgumentException("Invalid LFO preset parameter.");
        foreach (var (key, value) in preset.Params)
            if (parameters.Any(p => p.Id == key))
                SetDeviceParam(trackId, deviceId, key, value);
    }

    /// <summary>Saves an LFO device's waveform and timing as a user preset; its CV routing stays out.</summary>
    public void SaveLfoPreset(ulong trackId, ulong deviceId, string name)
    {
        RequireLfo(trackId, deviceId);
        LfoPresets.Save(name, DeviceParameters(trackId, deviceId)
            .Where(p => p.Id is not "cv_out" and not "cv_range")
            .ToImmutableDictionary(p => p.Id, p => GetDeviceParam(trackId, deviceId, p.Id)));
    }

    private void RequireLfo(ulong trackId, ulong deviceId)
    {
        DeviceModel? model = trackId != 0 ? Project.FindTrack(trackId)?.FindDevice(deviceId) : Project.Master.FindDevice(deviceId);
        if (model?.Type != "lfo") throw new ArgumentException("Select an LFO.");
    }
}
