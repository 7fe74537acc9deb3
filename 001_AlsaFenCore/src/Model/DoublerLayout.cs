namespace AlsaFen.Core.Model;

/// <summary>
/// Doubler's outlet layout — one table the engine, the graph layout and the graph's
/// rendering all read. Outlets: the 4 delays, then the 4 detunes, one per voice.
/// </summary>
public static class DoublerLayout
{
    /// <summary>
    /// Must equal the "doubler" entry in DeviceTypes.BuiltIn.
    /// </summary>
    public const string Type = "doubler";

    /// <summary>Most voices the device spreads to.</summary>
    public const int MaxVoices = 4;

    /// <summary>Delay outlets first, then detune.</summary>
    public const int OutputCount = MaxVoices * 2;

    /// <summary>The analysis window, in ms.</summary>
    public const double WindowMs = 45d;

    /// <summary>The delay outlet's zero and top, in ms.</summary>
    public const double MinDelayMs = 5d, MaxDelayMs = 60d;

    /// <summary>Drift's depth, in ms and in cents.</summary>
    public const double DriftMs = 5d, DriftCents = 6d;

    /// <summary>Delay outlet first, then detune.</summary>
    public static int DelayOutput(int voice) => voice;
    /// <summary>
    /// Voice is not range-checked here; voices 0..MaxVoices-1 map to outlets 4..7, and anything
    /// else lands outside the OutputCount outlets.
    /// </summary>
    public static int DetuneOutput(int voice) => MaxVoices + voice;

    /// <summary>What splitting the time, detune and pan across the voices came to for one
    /// of them — one table the engine and the graph do the arithmetic from.</summary>
    public readonly record struct VoiceShape(double DelayFactor, double DetuneSign, double Pan);

    /// <summary>
    /// Row n-1 holds the n-voice spread. Pans come in mirrored pairs. In the 4-voice row the outer
    /// pair comes first and the inner pair last, so the voices are not in left-to-right order;
    /// callers must index by voice, not assume pan order. The detune signs in each row add up to
    /// zero apart from the single-voice row, and the 3-voice row, where they add up to -0.5.
    /// </summary>
    private static readonly VoiceShape[][] Shapes =
    [
        [new(1, 1, 0)],
        [new(0.8, 1, -1), new(1.25, -1, 1)],
        [new(0.7, 1, -1), new(1, -0.5, 0), new(1.35, -1, 1)],
        [new(0.65, 1, -1), new(1.4, -1, 1), new(0.9, -0.55, -0.5), new(1.15, 0.55, 0.5)],
    ];

    /// <summary>
    /// One voice of the spread for the given voice count; both are clamped into range.
    /// </summary>
    public static VoiceShape Shape(int voice, int voices)
    {
        // Voice counts of 0 or below read as 1, and counts above MaxVoices read as MaxVoices.
        var shapes = Shapes[Math.Clamp(voices, 1, MaxVoices) - 1];
        // A voice index past the row's end repeats the last voice of that row. For example, with
        // voices = 2, a voice of 3 gives the (1.25, -1, 1) shape.
        return shapes[Math.Clamp(voice, 0, shapes.Length - 1)];
    }

    /// <summary>One voice's delay: its share of the time, plus half the window.</summary>
    public static double VoiceDelayMs(double delayMs, int voice, int voices)
        => delayMs * Shape(voice, voices).DelayFactor + WindowMs / 2;
}
