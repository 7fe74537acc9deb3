namespace AlsaFen.Core.Persistence;

/// <summary>
/// Saved note. Chance falls back to 1 (always plays) when a file omits it; the expression curves are
/// [time, value] pairs and stay null when the note has none; the retired step fields are written only
/// when they differ from their defaults (offset 0, repeat 1, pitch 0).
/// </summary>
internal sealed class NoteDto
{
    public int Channel { get; set; }
    public int Pitch { get; set; }
    public double Start { get; set; }
    public double Duration { get; set; }
    public int Velocity { get; set; }
    public double Chance { get; set; } = 1.0;
    public int VelocityRange { get; set; }
    public int? Velocity16 { get; set; }
    public List<double[]>? PitchBend { get; set; }
    public List<double[]>? Slide { get; set; }
    public List<double[]>? Pressure { get; set; }
    public double? StepOffset { get; set; }
    public int? StepRepeat { get; set; }
    public int? StepPitch { get; set; }
}
