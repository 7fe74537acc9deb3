using System.Collections.Generic;

namespace AlsaFen.Engine;

/// <summary>
/// An available audio device and its endpoint capabilities: something to connect
/// to — or to know exists — rather than something the engine currently uses. Unlike
/// <see cref="AudioStatus"/>, which describes the running stream, this stays
/// meaningful after the driver closes, so stopping the engine does not blank the
/// choices.
/// </summary>
/// <param name="Id">The PortAudio device index, stringified — the engine's own device id.</param>
/// <param name="Name">The device's display name.</param>
/// <param name="OutputChannels">Maximum output channels the endpoint offers.</param>
/// <param name="CurrentSampleRate">The device's native (default) sample rate. The engine
/// runs at the requested sample rate — whatever audio.settings says — not
/// necessarily this.</param>
/// <param name="IsDefault">True for the host API's default output device.</param>
/// <param name="SampleRates">Discrete rates the endpoint reports, ascending; empty when
/// the host reports a continuous range or nothing.</param>
/// <param name="InputChannels">Maximum input (capture) channels the endpoint offers;
/// 0 for an output-only device.</param>
public sealed record AudioDeviceInfo(
    string Id,
    string Name,
    int OutputChannels,
    int CurrentSampleRate,
    bool IsDefault,
    IReadOnlyList<int> SampleRates,
    int InputChannels = 0);
