namespace AlsaFen.Core.Model;

/// <summary>
/// Shared constants for the pitch-correction effect: scale masks, note naming, and the
/// input slot layout, so the plugin UI and the DSP read the same indices.
/// </summary>
public static class PitchCorrectionLayout
{
    /// <summary>Effect type id, for finding an existing instance on a track.</summary>
    public const string Type = "pitchcorrect";

    // Automatable / engine inputs (sustained control values).
    public const int InputNote = 0;
    public const int TargetNote = 1;
    public const int OutputNote = 2;
    // OUTPUT: 0 while pitch is within tolerance, 1 while a correction is being applied.
    public const int Correction = 3;
    /// <summary>
    /// The number of input slots above, 0 through 3; new inputs must go before this and raise it.
    /// </summary>
    public const int OutputCount = 4;

    // Discrete (non-routable) config slots, stepped through the plugin's options.
    public const int ProjectKey = 0;
    /// <summary>
    /// Config slots are a separate index space, so 0 to 2 here overlap the input indices by design.
    /// </summary>
    public const int CustomKey = 1;
    public const int Chromatic = 2;

    // 12-bit masks rotated to each key: major, natural minor, harmonic minor,
    // dorian, phrygian, lydian, mixolydian, pentatonic major/minor, blues, chromatic.
    // Bit order is root at the LOW bit.
    public static readonly ushort[] ScaleMasks =
    [
        0b101010110101, 0b010110101101, 0b100110101101, 0b011010101101, 0b010110101011,
        0b101011010101, 0b011010110101, 0b001010010101, 0b010010101001, 0b010011101001,
        0b111111111111,
    ];

    /// <summary>
    /// Indexed by pitch class, with C at 0, matching the root-at-low-bit order of ScaleMasks.
    /// </summary>
    public static readonly string[] NoteNames =
        ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];

    /// <summary>
    /// The double modulo keeps negative notes in 0..11, and Floor rounds octaves down, so 60 is C3,
    /// 0 is C-2 and -1 is B-3.
    /// </summary>
    public static string NoteName(int note) =>
        NoteNames[((note % 12) + 12) % 12] + ((int)Math.Floor(note / 12.0) - 2)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
}
