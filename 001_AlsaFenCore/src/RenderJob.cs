using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>
/// One entry of the project's render queue: what to render (master, stems of the listed tracks or
/// of the default stem tracks), which range, which tracks muted or re-levelled, and how each file
/// is encoded. Defaults match a new job: enabled, master only, post-fader, whole project, WAV
/// PCM24 48 kHz, one second of tail, dither on, no normalization (target -14, ceiling -1).
/// </summary>
public sealed record RenderJob(string Name)
{
    /// <summary>Per-track level offsets a job may set, in dB.</summary>
    public const double MaxGainDb = 24;

    public bool Enabled { get; init; } = true;
    public bool Master { get; init; } = true;
    public bool Stems { get; init; }
    /// <summary>Tracks rendered as stems; null means the default stem tracks.</summary>
    public ImmutableList<ulong>? StemTrackIds { get; init; }
    public StemTap Tap { get; init; } = StemTap.PostFader;
    /// <summary>Tracks silenced in this job's variant of the project.</summary>
    public ImmutableList<ulong>? Muted { get; init; }
    /// <summary>Per-track level in dB applied in this job's variant of the project.</summary>
    public ImmutableDictionary<ulong, double>? Gains { get; init; }
    public RenderRangeKind Range { get; init; } = RenderRangeKind.Project;
    /// <summary>Custom range start and end in beats.</summary>
    public double Start { get; init; }
    public double End { get; init; }
    /// <summary>The section marker rendered when <see cref="Range"/> is Section.</summary>
    public ulong SectionId { get; init; }
    public AudioExportFormat Format { get; init; } = AudioExportFormat.Wav;
    public AudioExportEncoding Encoding { get; init; } = AudioExportEncoding.Pcm24;
    public uint SampleRate { get; init; } = 48000;
    public double TailSeconds { get; init; } = 1.0;
    public bool Dither { get; init; } = true;
    public bool Realtime { get; init; }
    public AudioNormalization Normalize { get; init; } = AudioNormalization.None;
    public double Target { get; init; } = -14.0;
    public double Ceiling { get; init; } = -1.0;

    /// <summary>
    /// The job itself when its fields fit together; throws ArgumentException for a missing name,
    /// an unknown enum value, a level outside ±24 dB or not finite, or an empty or inverted custom
    /// range. Rates, tails and targets are checked when the job is planned, against the project.
    /// </summary>
    public RenderJob Validated()
    {
        if (Name is null) throw new ArgumentException("A render job needs a name.");
        if (!Enum.IsDefined(Tap) || !Enum.IsDefined(Range) || !Enum.IsDefined(Format) || !Enum.IsDefined(Encoding)
            || !Enum.IsDefined(Normalize))
            throw new ArgumentException($"Render job \"{Name}\" has an unknown setting.");
        if (Gains is { } gains && gains.Values.Any(g => !double.IsFinite(g) || Math.Abs(g) > MaxGainDb))
            throw new ArgumentException($"Render job \"{Name}\": track levels must be within ±{MaxGainDb} dB.");
        if (Range == RenderRangeKind.Custom
            && (!double.IsFinite(Start) || !double.IsFinite(End) || Start < 0 || End <= Start))
            throw new ArgumentException($"Render job \"{Name}\": the range must satisfy 0 <= start < end.");
        return this;
    }
}
