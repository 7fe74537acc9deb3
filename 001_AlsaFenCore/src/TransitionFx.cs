namespace AlsaFen.Core;

/// <summary>Shapes for synthesised transition FX: the menu and its sample data.</summary>
public static class TransitionFx
{
    /// <summary>
    /// The order here must match Names, because Parse and PresetId convert between Kind and array
    /// index.
    /// </summary>
    public enum Kind { NoiseRiser, SynthRiser, ShepardRiser, Downlifter, Whoosh, Impact, ReverseSwell }

    /// <summary>Names in menu order; Kind casts straight into this.</summary>
    public static readonly string[] Names = { "Noise Riser", "Synth Riser", "Shepard Riser", "Downlifter", "Whoosh", "Impact", "Reverse Swell" };

    /// <summary>Where the preset for this shape lives in the factory riser pack.</summary>
    public static string PresetId(Kind kind)
        => "factory:riser/" + AlsaFen.Core.Persistence.DevicePresetRules.Slug(Names[(int)kind]);

    /// <summary>Risers and the reverse swell end at the position; the other shapes start there.</summary>
    public static bool EndsAtPosition(Kind kind)
        => kind is Kind.ReverseSwell or Kind.NoiseRiser or Kind.SynthRiser or Kind.ShepardRiser;

    public static Kind Parse(string name)
    {
        // Matching also ignores spaces, so "noiseriser" and "Noise Riser" both find the same
        // shape.
        var i = Array.FindIndex(Names, n => string.Equals(n, name.Trim(), StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(n.Replace(" ", ""), name.Trim().Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
        if (i < 0)
            throw new ArgumentException($"Unknown transition: {name}. Choose {string.Join(", ", Names)}.");
        return (Kind)i;
    }

    /// <summary>32-bit float stereo WAV.</summary>
    public static void WriteWav(string path, float[] interleaved, int sampleRate)
    {
        using var stream = File.Create(path);
        using var writer = new BinaryWriter(stream);
        // Each sample takes four bytes. The header assumes stereo, so the array must hold an even
        // number of samples in left/right pairs.
        var dataSize = interleaved.Length * 4;
        writer.Write("RIFF"u8);
        // The RIFF size counts everything after this field: 4 bytes of "WAVE" plus a 24-byte fmt
        // chunk plus an 8-byte data header makes 36, plus the data.
        writer.Write(36 + dataSize);
        writer.Write("WAVEfmt "u8);
        // This is the length of the fmt chunk body for plain PCM-style formats: 16 bytes.
        writer.Write(16);
        writer.Write((short)3);             // IEEE float
        writer.Write((short)2);             // stereo
        writer.Write(sampleRate);
        writer.Write(sampleRate * 2 * 4);   // byte rate
        writer.Write((short)(2 * 4));       // block align
        writer.Write((short)32);
        writer.Write("data"u8);
        writer.Write(dataSize);
        foreach (var s in interleaved)
            writer.Write(s);
    }
}
