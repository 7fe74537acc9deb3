namespace AlsaFen.Core.Persistence;

public static partial class FactoryPresets
{
    /// <summary>
    /// Every preset here keeps one shape: the "bands" value N comes with xover1 through xoverN,
    /// listed in ascending frequency, and exactly N + 1 per-band entries. Adding or removing a
    /// crossover means changing all three together.
    /// </summary>
    private static void ExciterDevices(Builder b)
    {
        // All presets below share this single exciter device, so they are registered against one
        // device.
        var exc = b.Device("exciter");
        // With "bands" at 3.0 there are three crossovers (160, 2000, 8000) and four entries.
        // "width" is optional and only some presets set it.
        b.Preset("Mastering", "Master Air", exc, new[] { ("bands", 3.0), ("xover1", 160.0), ("xover2", 2000.0), ("xover3", 8000.0), ("adaptive", 0.5), ("soften", 0.25), ("autogain", 1.0), ("width", 1.1) }, new[] { b.B(1, 2, 0.0, 0.0), b.B(2, 0, 2.0, 0.15), b.B(3, 3, 3.0, 0.2), b.B(4, 3, 7.0, 0.35) });
        b.Preset("Mastering", "Gentle Glow", exc, new[] { ("bands", 3.0), ("xover1", 160.0), ("xover2", 1500.0), ("xover3", 6500.0), ("adaptive", 0.4), ("soften", 0.35), ("autogain", 1.0) }, new[] { b.B(1, 1, 2.0, 0.15), b.B(2, 1, 2.0, 0.15), b.B(3, 1, 3.0, 0.2), b.B(4, 1, 4.0, 0.25) });
        b.Preset("Mastering", "Dull Mix Rescue", exc, new[] { ("bands", 3.0), ("xover1", 160.0), ("xover2", 1200.0), ("xover3", 4500.0), ("adaptive", 0.6), ("soften", 0.3), ("autogain", 1.0) }, new[] { b.B(1, 2, 1.0, 0.1), b.B(2, 0, 3.0, 0.2), b.B(3, 3, 8.0, 0.45), b.B(4, 5, 10.0, 0.55) });
        b.Preset("Mastering", "Analog Warmth", exc, new[] { ("bands", 3.0), ("xover1", 200.0), ("xover2", 1800.0), ("xover3", 7000.0), ("adaptive", 0.3), ("soften", 0.4), ("autogain", 1.0) }, new[] { b.B(1, 2, 4.0, 0.3), b.B(2, 0, 4.0, 0.35), b.B(3, 1, 3.0, 0.2), b.B(4, 1, 2.0, 0.15) });
        // With "bands" at 2.0 there are only xover1 and xover2, so this preset has three entries
        // instead of four.
        b.Preset("Vocals", "Vocal Presence", exc, new[] { ("bands", 2.0), ("xover1", 250.0), ("xover2", 3000.0), ("adaptive", 0.7), ("soften", 0.35), ("autogain", 1.0) }, new[] { b.B(1, 0, 0.0, 0.0), b.B(2, 3, 5.0, 0.3), b.B(3, 1, 6.0, 0.35) });
        b.Preset("Vocals", "Vocal Air", exc, new[] { ("bands", 3.0), ("xover1", 250.0), ("xover2", 2500.0), ("xover3", 9000.0), ("adaptive", 0.8), ("soften", 0.2), ("autogain", 1.0) }, new[] { b.B(1, 0, 0.0, 0.0), b.B(2, 0, 2.0, 0.15), b.B(3, 1, 3.0, 0.2), b.B(4, 3, 9.0, 0.4) });
        b.Preset("Drums", "Drum Crunch", exc, new[] { ("bands", 3.0), ("xover1", 150.0), ("xover2", 1200.0), ("xover3", 6000.0), ("adaptive", 0.3), ("soften", 0.2), ("autogain", 1.0), ("width", 1.2) }, new[] { b.B(1, 2, 6.0, 0.4), b.B(2, 4, 8.0, 0.4), b.B(3, 5, 6.0, 0.35), b.B(4, 1, 4.0, 0.3) });
        // With "bands" at 1.0 there is a single crossover at 1000, and therefore two entries. The
        // first entry has zero in its last two arguments, as some of the other presets' first
        // entries do.
        b.Preset("Drums", "Hi-Hat Sizzle", exc, new[] { ("bands", 1.0), ("xover1", 1000.0), ("adaptive", 0.6), ("soften", 0.15), ("autogain", 1.0) }, new[] { b.B(1, 0, 0.0, 0.0), b.B(2, 5, 10.0, 0.5) });
        b.Preset("Drums", "Kick Click", exc, new[] { ("bands", 2.0), ("xover1", 120.0), ("xover2", 2500.0), ("adaptive", 0.2), ("soften", 0.3), ("autogain", 1.0) }, new[] { b.B(1, 2, 3.0, 0.2), b.B(2, 3, 6.0, 0.3), b.B(3, 4, 9.0, 0.45) });
        b.Preset("Bass", "Bass Growl", exc, new[] { ("bands", 1.0), ("xover1", 200.0), ("adaptive", 0.2), ("soften", 0.5), ("autogain", 1.0) }, new[] { b.B(1, 2, 4.0, 0.25), b.B(2, 4, 12.0, 0.5) });
        // The entries are numbered from 1 upward. Here the zeroed entry comes second rather than
        // first.
        b.Preset("Bass", "Sub to Mid Bass", exc, new[] { ("bands", 1.0), ("xover1", 120.0), ("adaptive", 0.1), ("soften", 0.6), ("autogain", 1.0) }, new[] { b.B(1, 3, 9.0, 0.5), b.B(2, 0, 0.0, 0.0) });
        b.Preset("Synths", "Synth Shine", exc, new[] { ("bands", 3.0), ("xover1", 200.0), ("xover2", 1500.0), ("xover3", 6000.0), ("adaptive", 0.4), ("soften", 0.2), ("autogain", 1.0), ("width", 1.4) }, new[] { b.B(1, 0, 0.0, 0.0), b.B(2, 0, 2.0, 0.15), b.B(3, 3, 6.0, 0.35), b.B(4, 5, 8.0, 0.4) });
        b.Preset("Synths", "Psy Lead Bite", exc, new[] { ("bands", 3.0), ("xover1", 300.0), ("xover2", 2500.0), ("xover3", 7000.0), ("adaptive", 0.5), ("soften", 0.25), ("autogain", 1.0), ("width", 1.3) }, new[] { b.B(1, 0, 0.0, 0.0), b.B(2, 3, 4.0, 0.25), b.B(3, 5, 9.0, 0.45), b.B(4, 3, 6.0, 0.35) });
        b.Preset("Synths", "Pad Sparkle", exc, new[] { ("bands", 3.0), ("xover1", 200.0), ("xover2", 1500.0), ("xover3", 7000.0), ("adaptive", 0.3), ("soften", 0.2), ("autogain", 1.0), ("width", 1.6) }, new[] { b.B(1, 0, 0.0, 0.0), b.B(2, 1, 2.0, 0.15), b.B(3, 1, 3.0, 0.2), b.B(4, 0, 8.0, 0.45) });
    }
}
