using System.Globalization;
using System.Runtime.CompilerServices;

namespace AlsaFen.Core.Model;

/// <summary>
/// Represents a note in a clip. This model is used in <see cref="MidiClipModel"/>.
/// </summary>
/// <param name="Id">The unique identifier of this note.</param>
/// <param name="Pitch">The MIDI pitch of the note (0-127).</param>
/// <param name="Start">The start position of the note in beats.</param>
/// <param name="Duration">The duration of the note in beats.</param>
/// <param name="Velocity">The velocity of the note (0-127).</param>
public sealed record NoteModel(
    int Id,
    int Pitch,
    double Start,
    double Duration,
    int Velocity)
{
    #region Properties
    /// <summary>
    /// The identifier of the note. This is unique within a clip.
    /// </summary>
    public int Id { get; init; } = Id;
    /// <summary>
    /// The MIDI pitch of the note (0-127).
    /// </summary>
    public int Pitch { get; init; } = Pitch;
    /// <summary>
    /// The start position of the note in beats.
    /// </summary>
    public double Start { get; init; } = Start;
    /// <summary>
    /// The duration of the note in beats.
    /// </summary>
    public double Duration { get; init; } = Duration;
    /// <summary>
    /// The MIDI velocity of the note (0-127).
    /// </summary>
    public int Velocity { get; init; } = Velocity;
    /// <summary>
    /// The MIDI channel of the note (0-15). This note will use this
    /// channel rather than the channel specified by the clip.
    /// </summary>
    public int Channel { get; init; } = default;
    /// <summary>
    /// The probability of the note being played (0.0-1.0).
    /// </summary>
    public double Chance { get; init; } = 1.0;
    /// <summary>
    /// The velocity range (0-127).
    /// This causes the note's velocity to be biased towards the specified value.
    /// </summary>
    public int VelocityRange { get; init; } = default;
    /// <summary>
    /// The high-resolution velocity of the note (0-65535), if set.
    /// </summary>
    public int? Velocity16 { get; init; } = default;
    /// <summary>
    /// The per-note expression of the note.
    /// </summary>
    public NoteExpression? Expression { get; init; } = default;
    /// <summary>
    /// The step offset of the note in beats.
    /// </summary>
    public double StepOffset { get; init; } = 0;
    /// <summary>
    /// The repeat count of the step pattern.
    /// </summary>
    public int StepRepeat { get; init; } = 1;
    /// <summary>
    /// The transposition of the step pattern in semitones.
    /// </summary>
    public int StepPitch { get; init; } = 0;
    #endregion Properties

    #region Clamping
    /// <summary>
    /// The minimum duration of a note in beats (1/128).
    /// </summary>
    public const double MinDuration = 1.0 / 128.0;
    #endregion Clamping

    #region MIDI
    /// <summary>
    /// Whether this note has a high-resolution velocity
    /// that matches its 7-bit velocity.
    /// </summary>
    public bool HasHiResVelocity
    {
        // Velocity16 only counts while it is in range and still maps back to the stored 7-bit
        // Velocity, so a later edit to Velocity alone quietly falls back to the upscaled 7-bit
        // value instead of a stale high-resolution one.
        get => Velocity16 is { } v
            && v is >= 0 and <= 65535
            && AlsaFen.Engine.Midi2.Velocity7(v) == Velocity;
    }
    /// <summary>
    /// The velocity of the note (0-65535).
    /// </summary>
    public int HiResVelocity => HasHiResVelocity ? Velocity16!.Value : AlsaFen.Engine.Midi2.UpscaleVelocity(Velocity);
    /// <summary>
    /// The velocity of the note (0.0-128.0)
    /// with greater precision and accuracy.
    /// </summary>
    public double PreciseVelocity => HasHiResVelocity ? Velocity16!.Value / 512.0 : Velocity;
    /// <summary>
    /// Returns a copy of the note with its velocity replaced by the
    /// specified precise velocity (0.0-128.0). Whole 7-bit values
    /// clear the high-resolution velocity; others keep it.
    /// </summary>
    public NoteModel WithPreciseVelocity(double velocity)
    {
        // NaN or infinity would break the rounding and clamping, so such input leaves the note
        // unchanged.
        if (!double.IsFinite(velocity))
        {
            return this;
        }
        // One 7-bit step equals 512 high-resolution steps, so 64.5 becomes 33024; the lower clamp
        // of 512 means a precise velocity below 1.0 becomes velocity 1, never 0.
        var v16 = (int)Math.Clamp(Math.Round(velocity * 512), 512, 65535);
        // Only exact multiples of 512 up to 127 drop the high-resolution value, e.g. 100.0 gives
        // Velocity 100 with no Velocity16, while 127.9 rounds to 65485 and keeps it.
        return v16 % 512 is 0 && v16 / 512 <= 127
            ? this with { Velocity = v16 / 512, Velocity16 = null }
            : this with { Velocity = AlsaFen.Engine.Midi2.Velocity7(v16), Velocity16 = v16 };
    }
    #endregion MIDI

    #region Expression
    /// <summary>
    /// Returns a copy of this note moved so that it starts at the
    /// specified beat, with any expression data trimmed to match.
    /// </summary>
    /// <param name="start">The new start beat of the note.</param>
    /// <returns>The moved note model.</returns>
    public NoteModel WithStart(double start)
    {
        // Moving the start keeps the end fixed: starting 0.5 beats later shortens the note by 0.5,
        // and starting earlier lengthens it; expression is trimmed by the same delta.
        var delta = start - Start;
        return this with
        {
            Start = start,
            Duration = Duration - delta,
            Expression = Expression?.TrimStart(delta)
        };
    }

    /// <summary>
    /// The end position of the note in beats.
    /// </summary>
    public double End => Start + Duration;
    #endregion Expression

    #region Misc
    /// <summary>
    /// Whether the specified MIDI pitch is valid (0-127).
    /// </summary>
    /// <param name="pitch">The MIDI pitch to check.</param>
    /// <returns>Whether the pitch is valid.</returns>
    public static bool IsValidPitch(int pitch) => pitch is >= 0 and <= 127;
    /// <summary>
    /// Returns the note name for the specified MIDI pitch,
    /// followed by its octave number.
    /// </summary>
    /// <param name="pitch">The MIDI pitch.</param>
    /// <returns>The note name.</returns>
    public static string Name(int pitch)
    {
        // Adding 12 before the second modulo keeps the index in range for negative pitches, which
        // the plain remainder would make negative.
        var names = new[] { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
        // Octave numbering puts pitch 60 in octave 3, so 60 gives "C3"; integer division truncates
        // toward zero, so negative pitches do not follow the same octave steps.
        return names[(pitch % 12 + 12) % 12] + (pitch / 12 - 2).ToString(CultureInfo.InvariantCulture);
    }
    #endregion Misc
}
