using System.Globalization;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    public void PollTransitionAudition()
    {
        TransitionAuditionRun run = _transitionAudition;
        if (run is null) return;
        TransportState state = _engine.GetTransportState();
        // Recording or a count-in takes the transport away from the preview, so the run is dropped
        // rather than followed.
        if (state.Recording || state.CountingIn) { CancelTransitionAudition(); return; }
        var step = run.Steps[run.Index];
        // TransitionBeatTolerance lets a playhead that lands just before the section start count
        // as inside it.
        bool inSection = state.Playing
            && state.Beat >= step.From - TransitionBeatTolerance && state.Beat < step.To;
        // After a jump the transport may report the old position for a few polls; a settling run
        // waits for the playhead to land in the step's section, and gives up after
        // TransitionSettleLimit polls so a jump that never lands cannot keep the run alive.
        if (run.Settling)
        {
            if (inSection) { _transitionAudition = run with { Settling = false }; return; }
            if (run.SettlePolls >= TransitionSettleLimit) { CancelTransitionAudition(); return; }
            _transitionAudition = run with { SettlePolls = run.SettlePolls + 1 };
            return;
        }
        // Still inside the current step's section: nothing to do until the playhead leaves it.
        if (inSection) return;
        if (!state.Playing || state.Beat < step.From - TransitionBeatTolerance)
        { CancelTransitionAudition(); return; }      // stopped or rewound: the run is over
        // When the step's joint marker no longer exists there is no next step to go to, so the run
        // ends here instead of advancing.
        bool reachedEnd = Project.Markers.All(m => m.Id != step.Joint.MarkerId); // deleted tail
        if (reachedEnd) EndTransitionAudition(true);
        else GoToTransition(run.Index + 1);
    }

    /// <summary>What the host's transport imposes on a transition preview: the preview
    /// is gapless, so loop and skip are switched off — in a view of the project, never
    /// in the project itself. The view is kept per host project, so repeated transport
    /// polls on the same project allocate nothing.</summary>
    Project TransitionAuditionView(Project project)
    {
        // With no preview running, or with neither loop nor skip on, the project is returned as is
        // and no view is made.
        if (_transitionAudition is null || (!project.Loop.Enabled && !project.Loop.Skip))
            return project;
        // The cached view is rebuilt only when the host hands over a different project instance;
        // project records are replaced on change, so reference identity marks a new state.
        if (!ReferenceEquals(project, _transitionViewBase))
        {
            _transitionViewBase = project;
            _transitionView = project with { Loop = project.Loop with { Enabled = false, Skip = false } };
        }
        return _transitionView;
    }

    // --- Transitions ---------------------------------------------------------------

    /// <summary>Writes a transition at the given beat on a riser track or, when
    /// <paramref name="audio"/>, renders it in place to audio. A given riser track is
    /// used as it is; otherwise a riser track of the same name is reused, or a fresh
    /// riser track is made.</summary>
    public (ulong TrackId, ulong ClipId) GenerateTransition(
        string kind, double bars, double at, ulong? trackId = null, int seed = 1, bool audio = false)
    {
        TransitionFx.Kind fx = TransitionFx.Parse(kind);
        // Bars are bounded to 0.25…32; NaN and infinities fail the finite check before the range
        // test.
        if (double.IsFinite(bars) is false || bars < 0.25 || bars > 32.0)
            throw new ArgumentException("Length must be 0.25…32 bars.");
        if (double.IsFinite(at) is false || at < 0)
            throw new ArgumentException("Position must be a nonnegative beat.");
        double beats = bars * Project.TimeSignature.BeatsPerBar;
        string name = TransitionFx.Names[(int)fx];
        // The name doubles as the riser track's identity — a regenerated transition of
        // the same shape and length lands on the same track instead of accreting one per
        // call.
        string trackName = $"{name} · {bars.ToString("0.##", CultureInfo.InvariantCulture)} {(bars == 1.0 ? "bar" : "bars")}";
        // Track, clip, note and an optional render all sit in one undo group, so one undo removes
        // the whole transition.
        using var _ = BeginUndoGroup($"Generate {name}");

        ulong riserTrack;
        // An explicit track is honoured only for MIDI output and only when it is a MIDI track
        // carrying the riser instrument; anything else falls through to reuse by name or a new
        // track.
        if (!audio && trackId is { } chosen && Project.FindTrack(chosen) is
            { Type: TrackType.Midi, Instrument.Type: "riser" })
            riserTrack = chosen;
        else if (audio == false && Project.Tracks
                 .FirstOrDefault(t => t.Type == TrackType.Midi && t.Name == trackName && t.Instrument?.Type == "riser") is
                 { } existingRiser)
            riserTrack = existingRiser.Id;
        else
            riserTrack = NewRiserTrack(fx, bars, trackName);
        // The effect spans backward from at when it ends there, forward from at otherwise.
        double from = TransitionFx.EndsAtPosition(fx) ? Math.Max(0.0, at - beats) : at;
        ulong clipId = CreateMidiClip(riserTrack, from, beats, name);
        // One note across the whole clip, on the project's root.
        AddNote(riserTrack, clipId, 48 + ((Project.RootNote % 12) + 12) % 12, 0, beats);
        if (!audio) return (riserTrack, clipId);

        // Render in Place inside the same undo group; the earliest clip of the result
        // carries the transition's name.
        var rendered = BounceInPlace(riserTrack, 1.0);
        // The render may split into several clips; the earliest by start is the one returned and
        // renamed.
        var bounced = Project.FindTrack(rendered).Clips.OrderBy(c => c.Start).First();
        RenameClip(rendered, bounced.Id, name);
        return (rendered, bounced.Id);
    }

    /// <summary>A MIDI track with the riser instrument, the kind's preset, and its
    /// length synced to the given bars.</summary>
    ulong NewRiserTrack(TransitionFx.Kind kind, double bars, string name)
    {
        ulong track = CreateTrack(TrackType.Midi);
        RenameTrack(track, name);
        SetInstrument(track, "riser");
        ApplyDevicePreset(track, 0, TransitionFx.PresetId(kind));
        SetDeviceParam(track, 0, "sync", 1);
        SetDeviceParam(track, 0, "bars", bars);
        return track;
    }

    /// <summary>Before every Drop, Peak or Chorus section after the first: a riser
    /// leading into it, no longer than the section before it, and an impact on its
    /// start. Returns the number of sections treated.</summary>
    public int AddTransitionsToStructure(double riserBars = 8.0, string riser = "Noise Riser", string impact = "Impact")
    {
        var sections = Project.Markers.Where(m => m.IsSection).OrderBy(m => m.Start).ToList();
        double beatsPerBar = Project.TimeSignature.BeatsPerBar;
        // Index 0 is skipped, so a first section named Drop, Peak or Chorus gets no transition,
        // and the preceding section always exists.
        var targets = sections.Select((s, i) => (s, i)).Where(p => p.i > 0 &&
            (p.s.Name.Contains("Drop", StringComparison.OrdinalIgnoreCase)
             || p.s.Name.Contains("Peak", StringComparison.OrdinalIgnoreCase)
             || p.s.Name.Contains("Chorus", StringComparison.OrdinalIgnoreCase))).ToList();
        if (targets.Count == 0)
            throw new ArgumentException("No Drop, Peak or Chorus sections: insert a song structure first.");
        using var _ = BeginUndoGroup("Add Transitions");
        // Each generated effect takes the next seed, so risers and impacts in the same pass differ
        // from one another.
        int seed = 1;
        foreach (var (section, index) in targets)
        {
            // The riser is capped by the length of the preceding section; a 4-bar intro before a
            // drop gives a 4-bar riser even when riserBars is 8, clamped to 0.25…32.
            double barsSection = sections[index - 1].Length / beatsPerBar;
            if (!string.IsNullOrEmpty(riser))
                GenerateTransition(riser, Math.Clamp(Math.Min(riserBars, barsSection), 0.25, 32.0), section.Start, seed: seed++);
            if (!string.IsNullOrEmpty(impact))
                GenerateTransition(impact, 2.0, section.Start, seed: seed++);
        }
        return targets.Count;
    }

    // --- Tuning --------------------------------------------------------------------

    /// <summary>The project's tuning and its key set. The key set is a pure function of
    /// (tuning, root), so it is built once and rebuilt only when either changes.</summary>
    public TuningModel ProjectTuning => Project.Tuning;
    public IReadOnlyList<TunedKey> TunedKeys => TuningCache().Keys;
    public int TuningDegrees => TuningCache().Degrees;

    (TuningModel Tuning, int Root, TunedKey[] Keys, int Degrees) TuningCache()
    {
        TuningModel tuning = Project.Tuning;
        int root = Project.RootNote;
        // The cache is keyed on the tuning instance and the root; a replaced tuning record forces
        // a rebuild even when its content is equal.
        if (_tunedKeys is { } c && ReferenceEquals(c.Item1, tuning) && c.Item2 == root)
            return c;
        (TuningModel Tuning, int Root, TunedKey[] Keys, int Degrees) built =
            (tuning, root, Tuning.Keys(tuning, root), Tuning.DegreeCount(tuning));
        _tunedKeys = built;
        return built;
    }

    public void SetTuning(TuningModel tuning)
    {
        if (tuning is not null) Tuning.Validate(tuning);   // bad scale text is not a project
        // Value equality, so setting an equal tuning records no undo step.
        if (Equals(Project.Tuning, tuning)) return;        // no-op: no undo entry, no retune
        Update(p => p with { Tuning = tuning }, tuning is null ? "Standard Tuning" : "Set Tuning");
    }

    /// <summary>By the wire's names: "standard", a factory id, or "edo:N" — N steps
    /// over the octave at the project's concert A.</summary>
    public void SetTuningById(string id)
    {
        if (id == StandardTuningId) { SetTuning(null); return; }
        if (id.StartsWith("edo:", StringComparison.Ordinal) && int.TryParse(id.AsSpan(4), out int n))
        {
            // The step count is limited to 1…1024; text after "edo:" that is not an integer falls
            // through to the factory lookup and fails there.
            if (n is < 1 or > 1024)
                throw new ArgumentException("An equal temperament has 1…1024 steps per octave.");
            // 12 steps on a standard project stays standard rather than adding a tuning object;
            // otherwise the current concert A is carried over, 440 when standard.
            SetTuning(n == 12 && Project.Tuning is null ? null
                : Tuning.EqualTemperament(n) with { ConcertA = Project.Tuning?.ConcertA ?? 440.0 });
            return;
        }
        FactoryTunings.Entry entry = FactoryTunings.Find(id)
            ?? throw new ArgumentException($"Unknown tuning “{id}”.");
        SetTuning(entry.Tuning with { ConcertA = Project.Tuning?.ConcertA ?? 440.0 });
    }

    /// <summary>A .scl file, with an optional .kbm mapping, read and embedded in the
    /// project. The scale's own description names it when it is short enough, the file
    /// name otherwise.</summary>
    public TuningModel ImportScala(string scalePath, string keyboardPath = null)
    {
        string scl = ReadScalaFile(scalePath);
        string described = ScalaScale.Parse(scl).Description;
        // A description of 1…80 characters names the tuning; an empty or longer one yields the
        // file name without extension.
        var tuning = new TuningModel(described.Length is > 0 and <= 80 ? described : Path.GetFileNameWithoutExtension(scalePath),
            scl, keyboardPath is null ? null : ReadScalaFile(keyboardPath), Project.Tuning?.ConcertA ?? 440.0);
        SetTuning(tuning);   // throws on a bad keyboard file before anything is written
        return tuning;
    }

    /// <summary>The mapping rides on the current scale (12-TET when the project is
    /// standard); without a mapping on a standard project nothing changes.</summary>
    public void ImportKeyboardMapping(string keyboardPath)
    {
        string kbm = keyboardPath is null ? null : ReadScalaFile(keyboardPath);
        // A mapping on a standard project needs a scale to ride on, so 12-TET is supplied;
        // clearing a mapping on a standard project leaves current null and returns.
        TuningModel current = Project.Tuning ?? (kbm is null ? null : Tuning.EqualTemperament(12));
        if (current is null) return;                       // a no-op says nothing
        SetTuning(current with { Keyboard = kbm });
    }

    /// <summary>The 12-TET at the new pitch reduces to its spelling: A440 is standard,
    /// whatever Hz said before — no stray tuning object riding along.</summary>
    public void SetConcertPitch(double hz)
    {
        if (double.IsFinite(hz) is false || hz is < 380.0 or > 500.0)
            throw new ArgumentException("Concert pitch must be 380…500 Hz.");
        // Rounding to hundredths lets 440.001 count as exactly 440 and collapse to standard below.
        hz = Math.Round(hz, 2);
        TuningModel next = Project.Tuning ?? (hz == 440.0 ? null
            : Tuning.EqualTemperament(12) with { Name = "12-TET" });
        if (next is null) return;
        // Only an unmapped 12-TET at 440 collapses to null; any other scale keeps its object with
        // the new pitch.
        SetTuning(hz == 440.0 && next.Keyboard is null
                  && next.Scale == Tuning.EqualTemperament(12).Scale ? null
            : next with { ConcertA = hz });
    }

    /// <summary>The mode says what leaves the track, the range says by how much. Without
    /// a range, an unchanged mode keeps the track's range and a new mode takes its
    /// default.</summary>
    public void SetTrackTuningRetune(ulong trackId, TuningRetune mode, double? bendRange = null)
    {
        if (!Enum.IsDefined(mode)) throw new ArgumentException("Unknown retune mode.");
        TrackModel track = RequireMidiTrack(trackId);
        // PitchBend defaults to 2 semitones, every other mode to 48.
        double range = bendRange ?? (mode == track.TuningRetune ? track.TuningBendRange
                     : mode == TuningRetune.PitchBend ? 2.0 : 48.0);
        if (double.IsFinite(range) is false || range is < 1.0 or > 96.0)
            throw new ArgumentException("Bend range must be 1…96 semitones.");
        if (track.TuningRetune == mode && track.TuningBendRange == range) return;
        UpdateTrack(trackId, t => t with { TuningRetune = mode, TuningBendRange = range }, "Set Tuning Retune");
    }

    static string ReadScalaFile(string path)
    {
        var info = new FileInfo(path);
        if (info.Exists is false)
            throw new FileNotFoundException("File not found: " + path, path);
        // The size is checked before reading, so an oversized file is never loaded into memory.
        if (info.Length > MaxScalaFileBytes)
            throw new ArgumentException("Scala files are at most 1 MB.");
        return File.ReadAllText(path);
    }
}
