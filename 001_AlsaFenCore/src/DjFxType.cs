namespace AlsaFen.Core;

/// <summary>
/// The insert effect on a DJ deck. The numeric values are what the engine's DJ FX slot takes
/// (<c>AudioEngine.SetDjFx</c>), 0 being no effect.
/// </summary>
public enum DjFxType
{
    None = 0,
    Echo = 1,
    Reverb = 2,
    Flanger = 3,
    Bitcrusher = 4,
}
