using System.Text.Json.Serialization;

namespace AlsaFen.Core.Model;

/// <summary>One key/velocity area of a MIDI device mapping with fades at both ends of each range.
/// The ranges are INCLUSIVE (a range 0..127 has 128 keys); a full range with zero-width fades is the
/// original full mapping. Fades must fit their ranges (Low+FadeLow+FadeHigh &lt;= High).</summary>
public sealed record MidiZoneModel(
    int KeyLow = 0,
    int KeyHigh = 127,
    int VelocityLow = 1,
    int VelocityHigh = 127,
    int KeyFadeLow = 0,
    int KeyFadeHigh = 0,
    int VelocityFadeLow = 0,
    int VelocityFadeHigh = 0)
{
    /// <summary>True when the range and both fades leave the original mapping untouched.</summary>
    [JsonIgnore]
    public bool IsFull => KeyLow == 0 && KeyHigh == 127
                       && VelocityLow == 1 && VelocityHigh == 127
                       && KeyFadeLow == 0 && KeyFadeHigh == 0 && VelocityFadeLow == 0 && VelocityFadeHigh == 0;

    /// <summary>The model with both fades clamped to its ranges pair by pair, so an over-range
    /// request keeps the largest valid shape.</summary>
    public MidiZoneModel ClampFades()
    {
        // Spans are the distances between the inclusive ends, floored at 0 for an unordered range:
        // keys 0..127 give 127, velocities 1..127 give 126.
        int keySpan = Math.Max(0, KeyHigh - KeyLow), velSpan = Math.Max(0, VelocityHigh - VelocityLow);
        // The low fade is clamped first and takes priority; the high fade then gets only what is
        // left of the span.
        int keyLow = Math.Clamp(KeyFadeLow, 0, keySpan), velLow = Math.Clamp(VelocityFadeLow, 0, velSpan);
        return this with
        {
            KeyFadeLow = keyLow, KeyFadeHigh = Math.Clamp(KeyFadeHigh, 0, keySpan - keyLow),
            VelocityFadeLow = velLow, VelocityFadeHigh = Math.Clamp(VelocityFadeHigh, 0, velSpan - velLow),
        };
    }

    /// <summary>Rejects a zone with unordered or out-of-range keys, velocities or fades.</summary>
    public void Validate()
    {
        // Fade sums are checked against High minus Low, not the inclusive count, so a single-key
        // range allows no fade at all; the 126 limit on velocity fades is the widest span of
        // 1..127.
        if (KeyLow < 0 || KeyHigh > 127 || KeyLow > KeyHigh
            || VelocityLow < 1 || VelocityHigh > 127 || VelocityLow > VelocityHigh
            || KeyFadeLow < 0 || KeyFadeHigh < 0 || VelocityFadeLow < 0 || VelocityFadeHigh < 0
            || KeyFadeLow > 127 || KeyFadeHigh > 127 || VelocityFadeLow > 126 || VelocityFadeHigh > 126
            || KeyFadeLow + KeyFadeHigh > KeyHigh - KeyLow || VelocityFadeLow + VelocityFadeHigh > VelocityHigh - VelocityLow)
            throw new ArgumentException("MIDI zone needs ordered keys 0..127, velocities 1..127 and nonnegative fade pairs fitting each range.");
    }
}
