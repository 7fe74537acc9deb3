using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>Sets every control of one Stereo Imager band (b{band}_*) back to its default, as one Undo step.</summary>
    public void ResetImagerBand(ulong trackId, ulong deviceId, int band)
    {
        if (DeviceTypeOf(trackId, deviceId) != StereoImagerLayout.Type)
            throw new ArgumentException($"Device {deviceId} is not a Stereo Imager.");
        if (band is < 1 or > StereoImagerLayout.Bands) throw new ArgumentException($"band is 1…{StereoImagerLayout.Bands}.");
        var prefix = $"b{band}_";
        using (BeginUndoGroup("Reset Stereo Imager Band"))
            foreach (var p in DeviceParameters(trackId, deviceId).Where(p => p.Id.StartsWith(prefix, StringComparison.Ordinal)))
                SetDeviceParam(trackId, deviceId, p.Id, p.DefaultValue);
    }
}
