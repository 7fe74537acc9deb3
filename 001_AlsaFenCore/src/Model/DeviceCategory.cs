namespace AlsaFen.Core.Model;

/// <summary>Device taxonomy — orthogonal to <see cref="DeviceKind"/>. A category says what the device is FOR;
/// the kind says how it is dispatched (built-in, a plugin hosted in-process). Persisted by NAME, so a device
/// saved before this existed loads as <see cref="Instrument"/>.</summary>
public enum DeviceCategory
{
    /// <summary>Makes sound.</summary>
    Instrument,
    /// <summary>
    /// Changes audio passing through the chain.
    /// </summary>
    AudioEffect,
    /// <summary>
    /// Changes MIDI before it reaches an instrument.
    /// </summary>
    MidiEffect,
}
