namespace AlsaFen.Core;

/// <summary>
/// What the Auto Sampler plays through a CV instrument: every <see cref="Step"/> semitones from
/// <see cref="LowNote"/> up to <see cref="HighNote"/>, each at <see cref="VelocityLayers"/>
/// velocities, held <see cref="NoteSeconds"/> and recorded for <see cref="ReleaseSeconds"/> more.
/// <see cref="Name"/> names the new track (null: the session's default).
/// </summary>
public sealed record AutoSamplePlan(
    int LowNote,
    int HighNote,
    int Step,
    int VelocityLayers,
    double NoteSeconds,
    double ReleaseSeconds,
    string? Name)
{
    /// <summary>The sampled notes, ascending: LowNote, LowNote + Step, … up to HighNote.</summary>
    public IReadOnlyList<int> Notes
    {
        get
        {
            var notes = new List<int>();
            if (Step <= 0) return notes;
            for (int n = LowNote; n <= HighNote; n += Step) notes.Add(n);
            return notes;
        }
    }

    /// <summary>
    /// The velocity of each layer, ascending and evenly spread up to 127: one layer plays at 127,
    /// two at 64 and 127, four at 32, 64, 95 and 127.
    /// </summary>
    public IReadOnlyList<int> Velocities
    {
        get
        {
            var velocities = new List<int>();
            for (int layer = 1; layer <= VelocityLayers; layer++)
                velocities.Add((int)Math.Round(127.0 * layer / VelocityLayers, MidpointRounding.AwayFromZero));
            return velocities;
        }
    }

    /// <summary>Throws <see cref="ArgumentException"/> with a readable message when the plan cannot run.</summary>
    public void Validate()
    {
        if (LowNote is < 0 or > 127 || HighNote is < 0 or > 127)
            throw new ArgumentException("Notes must be 0-127.");
        if (LowNote > HighNote)
            throw new ArgumentException("The lowest note must not be above the highest.");
        if (Step is < 1 or > 24)
            throw new ArgumentException("Step must be 1-24 semitones.");
        if (VelocityLayers is < 1 or > 4)
            throw new ArgumentException("Velocity layers must be 1-4.");
        if (!double.IsFinite(NoteSeconds) || NoteSeconds <= 0 || NoteSeconds > 60)
            throw new ArgumentException("Note length must be above 0 and at most 60 s.");
        if (!double.IsFinite(ReleaseSeconds) || ReleaseSeconds < 0 || ReleaseSeconds > 60)
            throw new ArgumentException("Release must be 0-60 s.");
    }
}

/// <summary>What the Auto Sampler built: the new track, its instrument rack, how many samples it holds and where they were written.</summary>
public sealed record AutoSampleResult(ulong TrackId, ulong RackId, int Samples, string Folder);
