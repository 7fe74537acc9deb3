using System.Collections.Immutable;

namespace AlsaFen.Core.Model;

/// <summary>
/// Because this is a record, `with` copies share the immutable lists and dictionaries. Edits
/// replace a collection rather than change it in place.
/// </summary>
public sealed record Project(
    double Tempo,
    TimeSignature TimeSignature,
    LoopRegion Loop,
    ImmutableList<TrackModel> Tracks,
    MasterModel Master,
    ulong NextTrackId)
{
    public const double MinTempo = 20.0;
    public const double MaxTempo = 999.0;

    public TempoMapModel TempoMap { get; init; } = TempoMapModel.Empty;
    public ulong NextClipId { get; init; } = 1;
    public int RootNote { get; init; }
    public MusicalScaleKind Scale { get; init; } = MusicalScaleKind.Major;
    public bool ScaleMode { get; init; }
    public TuningModel Tuning { get; init; }
    public ImmutableList<ChordModel> Chords { get; init; } = [];
    public ulong NextChordId { get; init; } = 1;
    public ImmutableList<ArrangementMarker> Markers { get; init; } = [];
    public ImmutableList<ArrangerEntry> ArrangerChain { get; init; } = [];
    public ulong NextMarkerId { get; init; } = 1;
    public ImmutableList<Annotation> Annotations { get; init; } = [];
    public ulong NextAnnotationId { get; init; } = 1;
    public FinishLineState FinishLine { get; init; } = FinishLineState.Empty;
    public ImmutableList<RenderJob> RenderQueue { get; init; } = [];
    public ImmutableList<GrooveModel> Grooves { get; init; } = [];
    /// <summary>Global groove amount — how strongly the timing offsets apply.</summary>
    public double GrooveAmount { get; init; } = 1.0;
    public string MixTemplate { get; init; }
    public double? ExportTail { get; init; }
    public ImmutableDictionary<string, string> MixNotes { get; init; } = ImmutableDictionary<string, string>.Empty;
    public ImmutableDictionary<string, double> MixTilt { get; init; } = ImmutableDictionary<string, double>.Empty;
    public double MixShowFrom { get; init; }
    public int? MixGoal { get; init; }
    public ImmutableDictionary<string, ImmutableList<ulong>> MixSpaceSelections { get; init; } = ImmutableDictionary<string, ImmutableList<ulong>>.Empty;
    public AlsaFen.Core.AutoMix.AutoMixUserTemplate MixTemplateCopy { get; init; }
    public ImmutableList<MixSpaceScene> MixSpaceScenes { get; init; } = [];
    public ulong NextGrooveId { get; init; } = 1;

    /// <summary>
    /// A null id means no groove and returns null without a search. Grooves.Find also returns null
    /// when the id is not present.
    /// </summary>
    public GrooveModel FindGroove(ulong? id) => id is { } value ? Grooves.Find(g => g.Id == value) : null;

    public ImmutableList<MidiMapping> MidiMappings { get; init; } = ImmutableList<MidiMapping>.Empty;
    /// <summary>Project-level key changes.</summary>
    public ImmutableList<ModulationModel> Modulations { get; init; } = ImmutableList<ModulationModel>.Empty;
    public ulong NextModulationId { get; init; } = 1;
    /// <summary>Session scenes — live launcher rows.</summary>
    public ImmutableList<SceneModel> Scenes { get; init; } = DefaultScenes;
    /// <summary>
    /// This keeps new scene ids clear of the defaults: eight default scenes (ids 1 to 8) give 9 as
    /// the next id.
    /// </summary>
    public ulong NextSceneId { get; init; } = (ulong)DefaultScenes.Count + 1;
    /// <summary>Launch quantization in bars.</summary>
    public double LaunchQuantization { get; init; } = 4.0;
    /// <summary>How a scene launch moves to its bar.</summary>
    public SceneTransition SceneTransition { get; init; } = SceneTransition.Off;

    /// <summary>
    /// Returns -1 when no scene has this id.
    /// </summary>
    public int IndexOfScene(ulong id) => Scenes.FindIndex(s => s.Id == id);

    // The ribbon on a fresh start: eight scenes, numbered 1…8.
    public static readonly ImmutableList<SceneModel> DefaultScenes = ImmutableList.ToImmutableList(
        Enumerable.Range(1, 8).Select(i => new SceneModel((ulong)i, i.ToString(System.Globalization.CultureInfo.InvariantCulture))));

    /// <summary>A new project starts with two MIDI tracks (1-MIDI, 2-MIDI) and two audio tracks
    /// (3-Audio, 4-Audio).</summary>
    public static Project CreateDefault()
    {
        var tracks = ImmutableList.Create(
            new TrackModel(1, TrackType.Midi, "1-MIDI", TrackColors.ForIndex(0), 0.0, 0.0, false, false, false) { Instrument = InstrumentModel.Synth },
            new TrackModel(2, TrackType.Midi, "2-MIDI", TrackColors.ForIndex(1), 0.0, 0.0, false, false, false) { Instrument = InstrumentModel.Synth },
            new TrackModel(3, TrackType.Audio, "3-Audio", TrackColors.ForIndex(2), 0.0, 0.0, false, false, false),
            new TrackModel(4, TrackType.Audio, "4-Audio", TrackColors.ForIndex(3), 0.0, 0.0, false, false, false));
        // NextTrackId is 5 because the four starter tracks use ids 1 to 4. If tracks are added
        // here, this value must be raised to match.
        return new Project(
            Tempo: 120.0,
            TimeSignature: TimeSignature.FourFour,
            Loop: new LoopRegion(Enabled: false, Start: 0.0, End: 16.0),
            Tracks: tracks,
            Master: new MasterModel(0.0, 0.0),
            NextTrackId: 5);
    }

    public TrackModel FindTrack(ulong id) => Tracks.Find(t => t.Id == id);

    /// <summary>
    /// Returns -1 when no track has this id.
    /// </summary>
    public int IndexOfTrack(ulong id) => Tracks.FindIndex(t => t.Id == id);

    // Returns are just the tracks flagged as returns — no parallel structure to drift.
    public IEnumerable<TrackModel> Returns => Tracks.Where(t => t.IsReturn);
    /// <summary>
    /// Index of the first return track, or Tracks.Count when there are none, so it always works as
    /// an insert position. This assumes returns are kept together after the other tracks.
    /// </summary>
    public int ReturnsStart => Tracks.FindIndex(t => t.IsReturn) is var i and >= 0 ? i : Tracks.Count;

    /// <summary>The group a track feeds, if its output is a group track — 0/MaxValue mean no group.</summary>
    public TrackModel ParentGroup(TrackModel track) =>
        track.Output is 0UL or ulong.MaxValue ? null
        : FindTrack(track.Output) is { IsGroup: true } g ? g : null;

    public int Depth(TrackModel track)
    {
        int depth = 0;
        // The depth cap of Tracks.Count stops the walk on a cyclic Output chain. A chain longer
        // than the track list must repeat a track, so the loop ends with depth at most
        // Tracks.Count + 1 and does not hang.
        for (var p = ParentGroup(track); p is not null && depth <= Tracks.Count; depth++, p = ParentGroup(p)) { }
        return depth;
    }

    /// <summary>Whether the track sits at or under an ancestor (the group itself counts).</summary>
    public bool IsWithin(TrackModel track, ulong ancestorId)
    {
        // Like Depth, this walk is capped by Tracks.Count, so a cycle in group outputs that never
        // reaches ancestorId still ends. Starting at the track itself makes the group count as
        // within itself.
        int steps = 0;
        for (var t = track; t is not null && steps <= Tracks.Count; t = ParentGroup(t), steps++) if (t.Id == ancestorId) return true;
        return false;
    }

    /// <summary>A group and everything beneath it, flat in order.</summary>
    public IReadOnlyList<TrackModel> Subtree(ulong id) => Tracks.Where(t => IsWithin(t, id)).ToList();

    /// <summary>The letter a return is displayed under — position, not stored: A, B, C…</summary>
    public string ReturnLetter(ulong returnId)
    {
        // The letter comes from the return's position among the returns, so reordering or deleting
        // a return changes the letters of the ones after it.
        int i = Returns.Select(t => t.Id).ToList().IndexOf(returnId);
        // Letters wrap after Z, so the 27th return shows "A" again (26 % 26 = 0). An id that is
        // not a return gets "?".
        return i >= 0 ? ((char)('A' + i % 26)).ToString() : "?";
    }
}
