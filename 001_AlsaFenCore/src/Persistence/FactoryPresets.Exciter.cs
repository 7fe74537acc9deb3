/*
 * Registers fourteen exciter presets on the device that the builder returns for "exciter", under
 * the labels Mastering, Vocals, Drums, Bass and Synths. Each preset is one AddExciter call that
 * carries a label, a name, named numeric parameters and an array of ExciterBand entries. The
 * device handle is fetched once and passed by reference through every call.
 */
namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
    /// <summary>
    /// Uses b only once, to get the exciter device; all later work goes through that handle.
    /// </summary>
    private static void ExciterDevices(Builder b)
    {
        // exc is passed with ref to every call below, so if AddExciter reassigns it, the next call
        // sees the new value.
        var exc = b.Device("exciter");
        // In every preset, the band array holds one more entry than the "bands" value, and the
        // xover keys run from xover1 up to that value. Here, bands 3.0 gives xover1 to xover3 and
        // band indices 1 to 4. Changing the count means changing all three together.
        AddExciter("Mastering", "Master Air", new[] { ("bands", 3.0), ("xover1", 160.0), ("xover2", 2000.0), ("xover3", 8000.0), ("adaptive", 0.5), ("soften", 0.25), ("autogain", 1.0), ("width", 1.1) }, new[] { ExciterBand(1, 2, 0.0, 0.0), ExciterBand(2, 0, 2.0, 0.15), ExciterBand(3, 3, 3.0, 0.2), ExciterBand(4, 3, 7.0, 0.35) }, ref exc);
        // Like every preset in this method, this one sets autogain to 1.0.
        AddExciter("Mastering", "Gentle Glow", new[] { ("bands", 3.0), ("xover1", 160.0), ("xover2", 1500.0), ("xover3", 6500.0), ("adaptive", 0.4), ("soften", 0.35), ("autogain", 1.0) }, new[] { ExciterBand(1, 1, 2.0, 0.15), ExciterBand(2, 1, 2.0, 0.15), ExciterBand(3, 1, 3.0, 0.2), ExciterBand(4, 1, 4.0, 0.25) }, ref exc);
        AddExciter("Mastering", "Dull Mix Rescue", new[] { ("bands", 3.0), ("xover1", 160.0), ("xover2", 1200.0), ("xover3", 4500.0), ("adaptive", 0.6), ("soften", 0.3), ("autogain", 1.0) }, new[] { ExciterBand(1, 2, 1.0, 0.1), ExciterBand(2, 0, 3.0, 0.2), ExciterBand(3, 3, 8.0, 0.45), ExciterBand(4, 5, 10.0, 0.55) }, ref exc);
        AddExciter("Mastering", "Analog Warmth", new[] { ("bands", 3.0), ("xover1", 200.0), ("xover2", 1800.0), ("xover3", 7000.0), ("adaptive", 0.3), ("soften", 0.4), ("autogain", 1.0) }, new[] { ExciterBand(1, 2, 4.0, 0.3), ExciterBand(2, 0, 4.0, 0.35), ExciterBand(3, 1, 3.0, 0.2), ExciterBand(4, 1, 2.0, 0.15) }, ref exc);
        // Two-band case: bands 2.0 pairs with xover1 and xover2 and with three ExciterBand
        // entries.
        AddExciter("Vocals", "Vocal Presence", new[] { ("bands", 2.0), ("xover1", 250.0), ("xover2", 3000.0), ("adaptive", 0.7), ("soften", 0.35), ("autogain", 1.0) }, new[] { ExciterBand(1, 0, 0.0, 0.0), ExciterBand(2, 3, 5.0, 0.3), ExciterBand(3, 1, 6.0, 0.35) }, ref exc);
        AddExciter("Vocals", "Vocal Air", new[] { ("bands", 3.0), ("xover1", 250.0), ("xover2", 2500.0), ("xover3", 9000.0), ("adaptive", 0.8), ("soften", 0.2), ("autogain", 1.0) }, new[] { ExciterBand(1, 0, 0.0, 0.0), ExciterBand(2, 0, 2.0, 0.15), ExciterBand(3, 1, 3.0, 0.2), ExciterBand(4, 3, 9.0, 0.4) }, ref exc);
        AddExciter("Drums", "Drum Crunch", new[] { ("bands", 3.0), ("xover1", 150.0), ("xover2", 1200.0), ("xover3", 6000.0), ("adaptive", 0.3), ("soften", 0.2), ("autogain", 1.0), ("width", 1.2) }, new[] { ExciterBand(1, 2, 6.0, 0.4), ExciterBand(2, 4, 8.0, 0.4), ExciterBand(3, 5, 6.0, 0.35), ExciterBand(4, 1, 4.0, 0.3) }, ref exc);
        // Single-band case: bands 1.0 pairs with only xover1 and with two ExciterBand entries,
        // indices 1 and 2.
        AddExciter("Drums", "Hi-Hat Sizzle", new[] { ("bands", 1.0), ("xover1", 1000.0), ("adaptive", 0.6), ("soften", 0.15), ("autogain", 1.0) }, new[] { ExciterBand(1, 0, 0.0, 0.0), ExciterBand(2, 5, 10.0, 0.5) }, ref exc);
        AddExciter("Drums", "Kick Click", new[] { ("bands", 2.0), ("xover1", 120.0), ("xover2", 2500.0), ("adaptive", 0.2), ("soften", 0.3), ("autogain", 1.0) }, new[] { ExciterBand(1, 2, 3.0, 0.2), ExciterBand(2, 3, 6.0, 0.3), ExciterBand(3, 4, 9.0, 0.45) }, ref exc);
        AddExciter("Bass", "Bass Growl", new[] { ("bands", 1.0), ("xover1", 200.0), ("adaptive", 0.2), ("soften", 0.5), ("autogain", 1.0) }, new[] { ExciterBand(1, 2, 4.0, 0.25), ExciterBand(2, 4, 12.0, 0.5) }, ref exc);
        AddExciter("Bass", "Sub to Mid Bass", new[] { ("bands", 1.0), ("xover1", 120.0), ("adaptive", 0.1), ("soften", 0.6), ("autogain", 1.0) }, new[] { ExciterBand(1, 3, 9.0, 0.5), ExciterBand(2, 0, 0.0, 0.0) }, ref exc);
        // "width" appears only in Master Air, Drum Crunch and the three Synths presets; all other
        // presets leave it out.
        AddExciter("Synths", "Synth Shine", new[] { ("bands", 3.0), ("xover1", 200.0), ("xover2", 1500.0), ("xover3", 6000.0), ("adaptive", 0.4), ("soften", 0.2), ("autogain", 1.0), ("width", 1.4) }, new[] { ExciterBand(1, 0, 0.0, 0.0), ExciterBand(2, 0, 2.0, 0.15), ExciterBand(3, 3, 6.0, 0.35), ExciterBand(4, 5, 8.0, 0.4) }, ref exc);
        AddExciter("Synths", "Psy Lead Bite", new[] { ("bands", 3.0), ("xover1", 300.0), ("xover2", 2500.0), ("xover3", 7000.0), ("adaptive", 0.5), ("soften", 0.25), ("autogain", 1.0), ("width", 1.3) }, new[] { ExciterBand(1, 0, 0.0, 0.0), ExciterBand(2, 3, 4.0, 0.25), ExciterBand(3, 5, 9.0, 0.45), ExciterBand(4, 3, 6.0, 0.35) }, ref exc);
        // As in every preset, the first ExciterBand argument counts up from 1 in array order, so
        // the last index here is 4.
        AddExciter("Synths", "Pad Sparkle", new[] { ("bands", 3.0), ("xover1", 200.0), ("xover2", 1500.0), ("xover3", 7000.0), ("adaptive", 0.3), ("soften", 0.2), ("autogain", 1.0), ("width", 1.6) }, new[] { ExciterBand(1, 0, 0.0, 0.0), ExciterBand(2, 1, 2.0, 0.15), ExciterBand(3, 1, 3.0, 0.2), ExciterBand(4, 0, 8.0, 0.45) }, ref exc);
    }
}
