namespace AlsaFen.Engine;

/// <summary>
/// A snapshot of the audio driver shown in the UI and evaluated by tests.
/// </summary>
/// <param name="Running">Whether the stream callback is currently active.</param>
/// <param name="SampleRate">The actual sample rate the driver settled on.</param>
/// <param name="BufferSize">The actual buffer frame count the driver settled on.</param>
/// <param name="RequestedBufferSize">The buffer size that was requested at startup.</param>
/// <param name="DeviceId">The concrete device id in use (never <c>"default"</c>).</param>
/// <param name="DeviceName">The human-readable name of the active device.</param>
public readonly record struct AudioStatus(
    bool Running,
    int SampleRate,
    int BufferSize,
    int RequestedBufferSize,
    string DeviceId,
    string DeviceName,
    int InputChannels = 0,
    int Latency = 0,
    int OutputChannels = 0);
