/*
 * Names and counts for the 16-step acidline sequence, plus helpers for per-step parameter names
 * and semitone note labels.
 */
namespace AlsaFen.Core.Model;

/// Acidline sequencing (ls 1228): per-step parameters s1_note…s16_note,
/// s1_length…s16_length and s1_accent…s16_accent.
public static class AcidLineLayout
{
    public const string Type = "acidline";
    public const int Steps = 16;
    public const int OutputCount = 3;
    public const int OutputStep = 0, OutputAmp = 1, OutputCutoff = 2;

    public static string Param(int step, string field) => $"s{step + 1}_{field}";

    /// <summary>
    /// Wraps any offset into 0..11, so −1 gives B marked minus and 12 gives C marked plus.
    /// </summary>
    public static string NoteName(int semitones)
        => Names[((semitones % 12) + 12) % 12] + (semitones >= 12 ? "+" : semitones < 0 ? "−" : "");
    private static readonly string[] Names = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];
}
