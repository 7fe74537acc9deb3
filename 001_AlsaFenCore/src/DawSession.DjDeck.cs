/*
 * Runs two DJ decks inside the session. Each deck keeps a Session audio clip, mixer, filter, FX,
 * keylock, cue points and a beat grid in an immutable DjDeckModel stored in _djDecks, and mirrors
 * them to the engine through _engine calls. Operations validate the deck through RequireDj or
 * LoadedDj, update the engine, replace the deck model with a `with` copy, select the deck, then
 * call PersistDj or RaiseChanged. Loading picks a grid tempo from a fixed grid, beat analysis or
 * the given tempo and rescales the clip to it. Grid and tempo-marker edits go through
 * SetDjMarkers, and a new grid tempo reloads the clip and rescales cue points, markers and loop.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>
    /// Array.AsReadOnly wraps the array rather than copying it, so later replacements of
    /// _djDecks[deck] show through this view.
    /// </summary>
    public IReadOnlyList<DjDeckModel> DjDecks => Array.AsReadOnly(_djDecks);

    public bool DjEnabled { get; private set; }

    public int DjSelectedDeck { get; private set; }

    public double DjCrossfader { get; private set; }

    public double DjPhonesMix { get; private set; }

    /// <summary>
    /// Index 0 is deck A and 1 is deck B; any other value throws before the array is touched.
    /// </summary>
    private DjDeckModel RequireDj(int deck)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        if (deck is not (0 or 1)) throw new ArgumentException("DJ deck must be 0 (A) or 1 (B).");
        return _djDecks[deck];
    }

    /// <summary>
    /// For operations that need a clip. An empty deck throws InvalidOperationException rather than
    /// ArgumentException.
    /// </summary>
    private DjDeckModel LoadedDj(int deck)
    {
        var model = RequireDj(deck);
        return model.Clip is not null ? model : throw new InvalidOperationException("Load a Session audio clip first.");
    }

    /// <summary>Turns DJ mode on or off. The transport is stopped first; entering
    /// DJ mode is refused while recording.</summary>
    public void EnableDj(bool value)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        // Both the session's own recording flag and the engine's transport state block entry;
        // leaving DJ mode is never refused.
        if (value && (_recordingActive || GetTransportState().Recording))
            throw new InvalidOperationException("Stop recording before entering DJ mode.");
        _engine.Stop();
        _engine.SetDjEnabled(value);
        DjEnabled = value;
        RaiseChanged();
    }

    /// <summary>When on, LoadDj sets the deck trim so the clip's loudness meets
    /// <see cref="DjAutoGainTargetDb"/>. Manual TRIM still works afterwards.</summary>
    public bool DjAutoGain { get; set; } = true;

    /// <summary>Trim in dB that brings the clip's loudness to the auto-gain target,
    /// limited to -12..12 dB; 0 when the loudness is unknown.</summary>
    public double DjAutoGainTrim(AudioClipModel clip, double tempo)
    {
        double loudness = Samples.ClipLoudnessDb(clip, tempo);
        if (!double.IsFinite(loudness)) return 0;
        // The trim is the target minus the measured loudness, rounded to 0.1 dB, then clamped. For
        // example, a target of -14 dB and a loudness of -20.37 dB give 6.37, which rounds to 6.4.
        return Math.Clamp(Math.Round(DjAutoGainTargetDb - loudness, 1), DjAutoGainTargetDb, 12);
    }

    /// <summary>Recomputes the deck's trim on demand.
    /// Manual TRIM moves still win afterwards.</summary>
    public double AutoGainDj(int deck)
    {
        var model = LoadedDj(deck);
        double trim = DjAutoGainTrim(model.Clip!, model.SourceTempo);
        // Only the trim argument is supplied; every other mixer argument is passed as null.
        MixDj(deck, null, trim, null, null, null, null);
        return trim;
    }

    public void SetDjTempo(int deck, double bpm)
    {
        var model = LoadedDj(deck);
        // The window is half to double the clip tempo, further bounded to 20..999 BPM. A 128 BPM
        // clip accepts 64..256, and a 30 BPM clip accepts only 20..60.
        if (!double.IsFinite(bpm) ||
            bpm < Math.Max(20, model.SourceTempo / 2) ||
            bpm > Math.Min(999, model.SourceTempo * 2))
            throw new ArgumentException(
                $"Deck tempo must be {Math.Max(20, model.SourceTempo / 2):0.##}..{Math.Min(999, model.SourceTempo * 2):0.##} BPM (half to double the clip tempo).");
        _engine.SetDjTempo(deck, bpm);
        // Changing a deck's tempo also makes it the selected deck.
        DjSelectedDeck = deck;
        RaiseChanged();
    }

    /// <summary>SYNC target: the other deck's tempo while it plays, or while the
    /// transport is stopped and that deck is loaded; else the transport tempo.</summary>
    public double DjSyncTempo(int deck)
    {
        RequireDj(deck);
        var transport = GetTransportState();
        // 1 - deck maps 0 to 1 and 1 to 0. The other deck's engine state is read only when that
        // deck holds a clip.
        var other = _djDecks[1 - deck].Clip is null ? (DjDeckState?)null : GetDjState(1 - deck);
        // For example, if the other deck plays at 126 BPM the target is 126. If it is paused but
        // loaded while the transport is stopped, its tempo is still used. Otherwise the transport
        // tempo is the target.
        return other is { Playing: true }
            ? other.Value.Tempo
            : (!transport.Playing && other is not null ? other.Value.Tempo : transport.Tempo);
    }

    /// <summary>Whether the deck is at its SYNC target (so the next SYNC press is a
    /// no-op), independent of playback.</summary>
    public bool IsDjSynced(int deck) =>
        _djDecks[deck].Clip is not null
        && Math.Abs(GetDjState(deck).Tempo - DjSyncTempo(deck)) < 0.005;

    public void SyncDj(int deck)
    {
        var model = LoadedDj(deck);
        double target = DjSyncTempo(deck);
        // Only the half-to-double window of the clip tempo is checked here. For example, a 120 BPM
        // clip accepts targets from 60 to 240, so a 250 BPM target throws.
        if (target < model.SourceTempo / 2 || target > model.SourceTempo * 2)
            throw new InvalidOperationException(
                $"SYNC to {target:0.##} BPM is outside this deck's range (half to double {model.SourceTempo:0.##} BPM).");
        _engine.SyncDj(deck);
        DjSelectedDeck = deck;
        RaiseChanged();
    }

    /// <summary>Loads the audio clip of <paramref name="sceneId"/> on
    /// <paramref name="trackId"/> into a deck. The deck inherits the clip's
    /// fades and gain.
    /// <paramref name="sourceTempo"/> marks the material's native BPM; it
    /// defaults to the project tempo. <paramref name="autoGain"/> false keeps
    /// the deck's current <see cref="DjDeckModel.Trim"/>.</summary>
    public void LoadDj(int deck, ulong trackId, ulong sceneId, double? sourceTempo = null, bool autoGain = true) =>
        LoadDjCore(deck, trackId, sceneId, sourceTempo, autoGain, null);

    /// <summary><paramref name="fixedGrid"/> supplies the grid tempo and first-beat
    /// offset in place of beat analysis (used when the grid is changed).</summary>
    private void LoadDjCore(int deck, ulong trackId, ulong sceneId, double? sourceTempo,
        bool autoGain, (double Bpm, double Offset)? fixedGrid)
    {
        // The previous deck model supplies the mixer, filter, FX, keylock, quantize and loop-size
        // settings that carry over to the new load.
        var old = RequireDj(deck);
        var cell = SessionClip(trackId, sceneId) ?? throw new ArgumentException("Unknown Session cell.");
        var clip = cell.Clip as AudioClipModel ?? throw new ArgumentException("DJ decks accept audio clips from Session.");
        if (!clip.Enabled) throw new ArgumentException("Enable the Session audio clip before loading it.");
        // Only the sample handle is used; the second tuple element is discarded.
        var (handle, _) = Samples.Load(clip);
        double tempo = sourceTempo ?? Project.Tempo;
        double shift = 0;
        IReadOnlyList<DjTempoMarker> suggested = Array.Empty<DjTempoMarker>();
        // Only plain clips get a grid tempo. Warped, reversed, Repitch or pitch-automated clips
        // keep the given or project tempo and take only a fixed grid's offset.
        if (!clip.IsWarped && !clip.Reverse && !clip.Repitch && !clip.HasPitchAutomation)
        {
            // The span is the clip's source length in seconds, measured at the project tempo.
            double span = clip.SourceSpanSeconds(Project.Tempo);
            // A fixed grid wins over beat analysis.
            var grid = fixedGrid;
            BeatAnalysis? analysis = null;
            // Beat analysis runs only when no fixed grid is given. Its first beat is converted
            // from seconds to beats, so 0.25 s at 120 BPM becomes 0.5 beats.
            if (grid is null && (analysis = Samples.BeatAnalysis(clip.FilePath, clip.SourceStart, span)) is not null)
                grid = (analysis.Grid.Bpm, analysis.Grid.FirstBeatSeconds * analysis.Grid.Bpm / 60);
            if (grid is { } g)
            {
                tempo = g.Bpm;
                shift = g.Offset;
                // Suggested markers come only from an analysis with several tempo segments. A
                // fixed grid leaves analysis null, so it yields none.
                if (analysis?.Segments is { Count: > 1 } segments)
                {
                    // This is the clip length in beats at the grid tempo, passed to Normalize as
                    // the end. Each segment start is converted to beats, and each segment tempo is
                    // clamped to half..double the grid tempo.
                    double firstMusical = span * tempo / 60;
                    var ladder = DjBeatGrid.Normalize(tempo, segments.Select(x =>
                        new DjTempoMarker(x.StartSeconds * tempo / 60, Math.Clamp(
                            x.Bpm, tempo / 2, tempo * 2))).ToArray(), firstMusical);
                    // The suggestions are kept only if normalization leaves more than one marker.
                    if (ladder.Length > 1) suggested = Array.AsReadOnly(ladder);
                }

                // Rescale the clip's length, fades and gain envelope to the grid tempo.
                double ratio = tempo / Project.Tempo;
                clip = clip with
                {
                    Length = span * tempo / 60,
                    FadeIn = clip.FadeIn * ratio,
                    FadeOut = clip.FadeOut * ratio,
                    GainEnvelope = clip.GainEnvelope.Select(p => p with { Beat = p.Beat * ratio }).ToImmutableList()
                };
            }
        }
        else if (fixedGrid is { } warp) shift = warp.Offset;
        // An offset at or past the clip's end falls back to 0.
        if (shift >= clip.Length) shift = 0;
        // Warp markers and the pitch envelope are passed only when the clip uses them; the source
        // span is measured at the deck tempo.
        var descriptor = new AudioClipDescriptor(
            handle, 0, clip.Length, clip.SourceStart, clip.FadeIn, clip.FadeOut,
            Decibels.ToGain(clip.GainDb), clip.Reverse, clip.IsWarped,
            clip.IsWarped ? clip.WarpMarkers.Select(m => (m.Beat, m.Seconds)).ToArray() : null,
            clip.GainEnvelope.Select(g => (g.Beat, Decibels.ToGain(g.Db))).ToArray(),
            clip.PitchSemitones, clip.Repitch,
            clip.HasPitchAutomation ? clip.PitchEnvelope.Select(p => (p.Beat, p.Semitones, p.Hold)).ToArray() : null,
            clip.SourceSpanSeconds(tempo),
            clip.FadeInShape, clip.FadeOutShape, clip.FadeInCurve, clip.FadeOutCurve,
            clip.FormantPreserved, clip.FormantBaseHz);
        // Auto-gain needs both the argument and the DjAutoGain property to be on; otherwise the
        // previous trim stays.
        double trim = autoGain && DjAutoGain ? DjAutoGainTrim(clip, tempo) : old.Trim;
        _engine.LoadDjDeck(deck, descriptor, tempo, cell.Loop);
        // The engine receives a single grid marker: the first downbeat at the offset, at the deck
        // tempo.
        _engine.SetDjGridMarkers(deck, new[] { (shift, tempo) });
        _engine.SetDjFilter(deck, (float)old.Filter);
        _engine.SetDjFx(deck, (int)old.Fx, (float)old.FxWet, (float)old.FxAmount);
        // Keylock carries over only if the new clip allows it; otherwise the new model records it
        // as off.
        bool keylock = old.Keylock && !clip.Reverse && !clip.Repitch;
        if (keylock) _engine.SetDjKeylock(deck, true);
        _engine.SetDjMixer(deck, (float)old.Volume, (float)trim,
            (float)old.Low, (float)old.Mid, (float)old.High, old.Cue);
        // The first of the eight cue points is set to the grid offset and the rest are cleared;
        // the loop length covers the whole clip.
        _djDecks[deck] = new DjDeckModel(
            trackId, sceneId, clip, tempo, old.Volume, trim, old.Low, old.Mid, old.High, old.Cue)
        {
            Points = Array.AsReadOnly<double?>([shift, null, null, null, null, null, null, null]),
            Loop = cell.Loop, LoopLength = clip.Length, GridOffset = shift, Keylock = keylock,
            Quantize = old.Quantize, Filter = old.Filter, Fx = old.Fx, FxWet = old.FxWet,
            FxAmount = old.FxAmount, LoopSize = old.LoopSize, SuggestedMarkers = suggested
        };
        DjSelectedDeck = deck;
        PersistDj();
    }

    /// <summary>Whether keylock is available: a loaded clip that is neither
    /// reversed nor Repitch.</summary>
    public bool CanDjKeylock(int deck)
    {
        var clip = _djDecks[deck].Clip;
        return clip is not null && !clip.Reverse && !clip.Repitch;
    }

    public void SetDjKeylock(int deck, bool enabled)
    {
        var old = LoadedDj(deck);
        if (enabled && !CanDjKeylock(deck))
            throw new InvalidOperationException("Keylock needs a forward clip without Repitch.");
        _engine.SetDjKeylock(deck, enabled);
        _djDecks[deck] = old with { Keylock = enabled };
        DjSelectedDeck = deck;
        PersistDj();
    }

    /// <summary>Whether the grid tempo can be changed: a plain audio clip
    /// (not warped, reversed, Repitch or pitch-automated) on a paused deck.</summary>
    public bool CanDjRegrid(int deck) =>
        _djDecks[deck].Clip is { IsWarped: false, Reverse: false, Repitch: false, HasPitchAutomation: false }
        && !GetDjState(deck).Playing;

    public void SetDjGrid(int deck, double? bpm = null, double? offset = null)
    {
        var old = LoadedDj(deck);
        var state = GetDjState(deck);
        if (bpm is null && offset is null) throw new ArgumentException("Set the grid tempo, the offset or both.");
        // The offset must be finite, at least 0, under 4 beats and before the clip's length.
        if (offset is { } grid && (!double.IsFinite(grid) || grid < 0 || grid >= 4 || grid >= state.Length))
            throw new ArgumentException("Grid offset must be 0..4 beats and inside the clip.");
        // A bpm equal to the current grid tempo counts as no tempo change; without an offset as
        // well, nothing changes.
        if (bpm is not { } tempo || Math.Abs(tempo - old.SourceTempo) < 1e-9)
        {
            if (offset is null) return;
            // In the offset-only path the first marker moves to the new offset and every later
            // marker shifts by the same delta. For example, moving from 0.5 to 1.5 shifts a marker
            // at 16 to 17; markers then at or before the offset, or past the end, are dropped.
            double delta = offset!.Value - old.GridOffset;
            var moved = old.Markers.Select((m, i) => m with
            {
                Beat = i == 0 ? offset.Value : m.Beat + delta
            }).Where((m, i) => i == 0 || (m.Beat > offset.Value && m.Beat < state.Length)).ToArray();
            SetDjMarkers(deck, old, moved);
            return;
        }
        // The grid tempo must be finite and within 40..300 BPM.
        if (!double.IsFinite(tempo) || tempo is < 40 or > 300)
            throw new ArgumentException("Grid tempo must be 40..300 BPM.");
        var clip = old.Clip!;
        if (clip.IsWarped || clip.Reverse || clip.Repitch || clip.HasPitchAutomation)
            throw new InvalidOperationException(
                "This clip's beats come from its warp markers or Repitch; edit them in the clip editor.");
        // A tempo change is refused while the deck plays; the offset-only path above has no such
        // check.
        if (state.Playing) throw new InvalidOperationException("Pause the deck before changing its grid tempo.");
        // For example, moving the grid from 120 to 126 BPM gives a scale of 1.05. If the deck
        // plays at 132, the speed is 1.1, and that speed is kept after the change.
        double scale = tempo / old.SourceTempo;
        double speed = state.Tempo / old.SourceTempo;
        // Without an explicit offset, the old offset is scaled and wrapped into 0..4 beats: 3.9 ×
        // 1.05 = 4.095 becomes 0.095.
        double newOffset = offset ?? old.GridOffset * scale % 4;
        // Later markers are scaled and then moved by this shift, so they keep their place relative
        // to the new first downbeat.
        double shift = newOffset - old.GridOffset * scale;
        var markers = old.Markers.Select((m, i) => new DjTempoMarker(
            i == 0 ? newOffset : m.Beat * scale + shift, m.Bpm * scale)).ToArray();
        // The reload passes autoGain false so the trim survives. The reload resets points, markers
        // and loop, so those are restored from the old model below.
        LoadDjCore(deck, old.TrackId, old.SceneId, null, autoGain: false, (tempo, newOffset));
        var model = _djDecks[deck];
        double length = model.Clip!.Length;
        // Cue points are scaled to the new beat scale; any that land at or past the clip's end are
        // cleared.
        var points = old.Points.Select(p => p is double beat && beat * scale < length
            ? (double?)(beat * scale) : null).ToArray();
        _djDecks[deck] = model with
        {
            Points = Array.AsReadOnly(points),
            Quantize = old.Quantize,
            LoopSize = old.LoopSize
        };
        // Tempo markers are restored only if the deck had any; scaled markers past the end are
        // dropped, except the first downbeat.
        if (old.TempoMarkers.Count > 0)
            SetDjMarkers(deck, _djDecks[deck], markers.Where((m, i) => i == 0 || m.Beat < length).ToArray());
        // The loop length is at least 0.0625 beats and at most the clip length, and its start is
        // clamped so the whole loop fits.
        double loopLength = Math.Clamp(old.LoopLength * scale, 0.0625, length);
        LoopDj(deck, old.Loop, Math.Clamp(old.LoopStart * scale, 0, length - loopLength), loopLength);
        // The playhead is moved to its scaled position only when that position still lies inside
        // the clip.
        if (state.Beat * scale < length) _engine.SeekDj(deck, state.Beat * scale);
        // This keeps the old speed ratio: 1.1 × 126 = 138.6 BPM, clamped to half..double the grid
        // tempo and to 20..999.
        double target = Math.Clamp(speed * tempo, Math.Max(20, tempo / 2), Math.Min(999, tempo * 2));
        // The reload already loaded the deck at the grid tempo, so the engine is told only when
        // the target differs from it.
        if (Math.Abs(target - tempo) > 1e-9) _engine.SetDjTempo(deck, target);
        RaiseChanged();
    }

    /// <summary>
    /// The same clip conditions as CanDjRegrid, but without requiring the deck to be paused.
    /// </summary>
    public bool CanDjTempoMarkers(int deck)
    {
        var clip = _djDecks[deck].Clip;
        return clip is not null && !clip.IsWarped && !clip.Reverse && !clip.Repitch &&
               !clip.HasPitchAutomation;
    }

    private void RequireDjMarkers(int deck)
    {
        if (!CanDjTempoMarkers(deck))
            throw new InvalidOperationException(
                "Tempo markers need a plain audio clip (not warped, reversed or Repitch).");
    }

    private static void ValidateDjMarkerBpm(DjDeckModel model, double bpm)
    {
        // For example, a 128 BPM grid allows 64..256, and a 200 BPM grid allows 100..300.
        double min = Math.Max(40, model.SourceTempo / 2), max = Math.Min(300, model.SourceTempo * 2);
        if (!double.IsFinite(bpm) || bpm < min || bpm > max)
            throw new ArgumentException(
                $"Segment tempo must be {min:0.##}..{max:0.##} BPM (half to double the deck's grid tempo).");
    }

    private void SetDjMarkers(int deck, DjDeckModel model, IReadOnlyList<DjTempoMarker> markers)
    {
        // The list is normalized against the clip length. A single remaining marker at the grid
        // tempo is stored as no tempo markers, while its beat still becomes the grid offset.
        var normal = DjBeatGrid.Normalize(model.SourceTempo, markers, model.Clip!.Length);
        bool constant = normal.Length == 1 && Math.Abs(normal[0].Bpm - model.SourceTempo) < 1e-9;
        var updated = model with
        {
            GridOffset = normal[0].Beat,
            TempoMarkers = constant ? Array.Empty<DjTempoMarker>().AsReadOnly() : Array.AsReadOnly(normal)
        };
        // The engine receives the model's Markers list as beat and tempo pairs.
        _engine.SetDjGridMarkers(deck, updated.Markers.Select(m => (m.Beat, m.Bpm)).ToArray());
        _djDecks[deck] = updated;
        DjSelectedDeck = deck;
        PersistDj();
    }

    /// <summary>Adds a tempo marker at the deck's position, or at <paramref name="beat"/>,
    /// snapped to the grid; returns the new marker's index.</summary>
    public int AddDjTempoMarker(int deck, double? beat = null, double? bpm = null)
    {
        var model = LoadedDj(deck);
        RequireDjMarkers(deck);
        var grid = model.Grid;
        double length = model.Clip!.Length;
        // Without an explicit beat, the marker goes at the deck's current playhead.
        double time = beat ?? GetDjState(deck).Beat;
        if (!double.IsFinite(time) || time < 0 || time >= length)
            throw new ArgumentException("Tempo marker must lie inside the clip.");
        double snapped = grid.Snap(time);
        // Without an explicit tempo, the marker takes the grid's tempo at the snapped beat.
        double tempo = bpm ?? grid.Bpm(snapped);
        ValidateDjMarkerBpm(model, tempo);
        // The marker must sit at least one musical beat after the first downbeat; the 0.999999999
        // threshold tolerates floating-point rounding.
        if (snapped >= length || grid.Music(snapped) < 0.999999999)
            throw new ArgumentException(
                "Place a tempo marker at least one beat after the first downbeat and inside the clip.");
        // Any existing marker, including the first downbeat, within half a musical beat blocks the
        // new one.
        if (model.Markers.Any(m => Math.Abs(grid.Music(m.Beat) - grid.Music(snapped)) < 0.5))
            throw new ArgumentException("There is already a tempo marker on this beat.");
        var markers = model.Markers.Append(new DjTempoMarker(snapped, tempo)).OrderBy(m => m.Beat).ToArray();
        SetDjMarkers(deck, model, markers);
        // Normalization may change the list, so the index is found again by taking the marker
        // nearest the snapped beat.
        return _djDecks[deck].Markers.Select((m, i) => (m, i)).OrderBy(x => Math.Abs(x.m.Beat - snapped)).First().i;
    }

    private DjDeckModel MarkerTarget(int deck, int index, bool allowFirst)
    {
        var model = LoadedDj(deck);
        RequireDjMarkers(deck);
        // Index 0 is the first downbeat, and it can be targeted only when allowFirst is true.
        if (index < (allowFirst ? 0 : 1) || index >= model.Markers.Count)
            throw new ArgumentException(allowFirst ? $"Tempo marker index must be 0..{model.Markers.Count - 1}."
                : model.Markers.Count > 1 ? $"Tempo marker index must be 1..{model.Markers.Count - 1} (0 is the first downbeat — move it with dj.setGrid)."
                : "This deck has no tempo markers after the first downbeat.");
        return model;
    }

    public void RemoveDjTempoMarker(int deck, int index)
    {
        var model = MarkerTarget(deck, index, false);
        // The first downbeat is never removed here. If only a constant grid remains, the stored
        // tempo markers become empty.
        SetDjMarkers(deck, model, model.Markers.Where((_, i) => i != index).ToArray());
    }
}
