namespace AlsaFen.Core.Generators;

using Model;

/// <summary>
/// What the wand is asked for: the notes and the span it acts on, with the musical context
/// around them.
/// </summary>
public sealed record WandRequest
{
    public required IReadOnlyList<NoteModel> Notes { get; init; }
    /// <summary>
    /// From and To mark the span the wand acts on.
    /// </summary>
    public required double From { get; init; }
    public required double To { get; init; }

    /// <summary>
    /// The key and the chord progression of the chosen part.
    /// </summary>
    public int Root { get; init; }
    public MusicalScaleKind Scale { get; init; } = MusicalScaleKind.Major;
    /// <summary>
    /// Root and Scale count only when this is set; otherwise they hold their defaults.
    /// </summary>
    public bool KeyIsSet { get; init; }
    public IReadOnlyList<(double Start, double End, ChordModel Chord)> Chords { get; init; } = [];
    public double BeatsPerBar { get; init; } = 4;

    /// <summary>
    /// The drum idiom: hit pads rather than tonal notes.
    /// </summary>
    public bool Drums { get; init; }
    /// <summary>
    /// Seed defaults to 1 rather than 0.
    /// </summary>
    public double Offset { get; init; }
    public int Seed { get; init; } = 1;
    /// <summary>
    /// How strongly the wand acts on what it is handed, from 0 to 1.
    /// </summary>
    public double Strength { get; init; } = .5d;

    /// <summary>
    /// The name of the track the notes come from.
    /// </summary>
    public string TrackName { get; init; } = "";
    /// <summary>
    /// The names of a drum kit's pads, by note.
    /// </summary>
    public IReadOnlyDictionary<int, string> PadNames { get; init; } = new Dictionary<int, string>();

    /// <summary>
    /// The tempo the track sits under.
    /// </summary>
    public double Tempo { get; init; } = 120;

    /// <summary>
    /// The arrangement markers, so the assistant knows the sections of the song.
    /// </summary>
    public IReadOnlyList<ArrangementMarker> Markers { get; init; } = [];
}
