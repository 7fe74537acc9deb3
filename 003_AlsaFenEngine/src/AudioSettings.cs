namespace AlsaFen.Engine;

/// <summary>
/// The user's audio-engine preferences, as saved to <c>audio.settings</c>. The
/// driver itself is chosen via <see cref="Platform.InitialAudioDriver"/> at startup
/// and can be changed at runtime through <see cref="IAudioEngine.RequestAudioDriver"/>.
/// </summary>
/// <param name="DeviceId">The chosen output device id; empty means the default.</param>
/// <param name="SampleRate">The requested sample rate in Hz (0 lets the driver pick).</param>
/// <param name="BufferSize">The requested buffer size in frames (0 lets the driver pick).</param>
/// <param name="InputChannels">Input channels to capture; 0 disables input.</param>
/// <param name="OutputChannels">Output channels to open; 0 means all the device offers.</param>
public sealed record AudioSettings(
    string DeviceId = "",
    int SampleRate = 0,
    int BufferSize = 256,
    int InputChannels = 0,
    int OutputChannels = 0);
