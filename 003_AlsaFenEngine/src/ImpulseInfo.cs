namespace AlsaFen.Engine;

/// <summary>
/// Public read model of a loaded impulse, for the UI.
/// </summary>
/// <param name="Reference">
/// Owning reference - the project-relative path for a file, or the descriptor
/// text for a factory impulse. Empty for a direct <see cref="ImpulseCache.LoadFile"/>.
/// </param>
/// <param name="Name">Display name - the file name or the factory preset's.</param>
/// <param name="Error">A non-empty failure reason once a load has failed (e.g. wrong sample rate).</param>
/// <param name="Channels">Channels of the source impulse - 1 mono, 2 stereo.</param>
/// <param name="SourceRate">The impulse's sample rate in Hz.</param>
/// <param name="Seconds">Length in seconds.</param>
/// <param name="Loaded">
/// True once the device-rate impulse is ready - the actiun card meter is
/// unlocked and the effect is live.
/// </param>
/// <param name="Building">
/// True while an impulse buffer build or factory synthesis is in flight or
/// queued - the widget draws a busy mark. After a RemapTo pool rebuild this is
/// true again until every entry re-resolves at the new device rate.
/// </param>
/// <param name="Envelope">
/// The ~200-point peak thumbnail - factory presets whose synthesis is in flight
/// return a typed placeholder (all zeros) and refill once the build lands.
/// </param>
public sealed record ImpulseInfo(
    string Reference,
    string Name,
    string Error,
    int Channels,
    int SourceRate,
    double Seconds,
    bool Loaded,
    bool Building,
    float[] Envelope);
