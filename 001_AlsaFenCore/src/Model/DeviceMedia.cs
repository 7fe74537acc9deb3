namespace AlsaFen.Core.Model;

/// <summary>Access to the media file paths embedded in device states, so saving can rewrite those
/// paths too. Each device layout that embeds media answers only for its own device type.</summary>
public static class DeviceMedia
{
    /// <summary>The embedded file path of a device's state, or null when none.</summary>
    public static string? FilePath(string type, byte[] state)
        => ConvolutionImpulse.FilePath(type, state) ?? LoudnessMeterLayout.FilePath(type, state) ?? LooperLayout.FilePath(type, state);

    /// <summary>The state with its embedded path mapped; devices that embed none keep their state.</summary>
    public static byte[] Remap(string type, byte[] state, Func<string, string> map)
        => LooperLayout.Remap(type, LoudnessMeterLayout.Remap(type, ConvolutionImpulse.Remap(type, state, map), map), map);
}
