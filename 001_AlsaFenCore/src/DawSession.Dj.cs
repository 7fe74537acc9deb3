/*
 * Runs the DJ decks of a session: each command checks its deck and arguments, tells the audio
 * engine, and stores a `with` copy of the deck's immutable model in _djDecks. Setters for stored
 * deck settings end in PersistDj, which snapshots every deck plus crossfader and phones into the
 * transport settings and flags a save. Transport actions such as play, seek, cue and loop-in only
 * call RaiseChanged. RestoreDj replays saved settings through the same public setters, so their
 * range checks run again. Loop commands work in clip beats and convert through the grid's
 * Music/Clip mapping when a length is given in musical beats.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Model;
using AlsaFen.Core.Stems;
using AlsaFen.Engine;
namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    // ==================== DJ ====================

    /// <summary>Move one user tempo marker's beat.</summary>
    public void MoveDjTempoMarker(int deck, int index, double beat)
    {
        // The bounds check below reads old[index - 1], so this target is fetched with the first
        // marker not allowed.
        var model = MarkerTarget(deck, index, false);
        var old = model.Markers;
        // Example: markers at beats 0, 16 and 32 in a 64-beat clip; moving index 1 to 8 passes,
        // but 0 or 32 fails because the bounds are strict.
        if (!double.IsFinite(beat) || beat <= old[index - 1].Beat ||
            (index + 1 < old.Count && beat >= old[index + 1].Beat) || beat >= model.Clip.Length)
            throw new ArgumentException("A tempo marker stays between its neighbours and inside the clip.");
        // A new array is built and the deck's list is left as it is, so a failed check below
        // changes nothing.
        var markers = old.Select((marker, i) => i == index ? marker with { Beat = beat } : marker).ToArray();
        // Validate before changing the domain of following beat positions.
        if (DjBeatGrid.Normalize(model.SourceTempo, markers, model.Clip.Length).Length != old.Count)
            throw new ArgumentException("A tempo marker must be at least one beat away from its neighbours.");
        // The model read at the start is passed in, together with the new marker array.
        SetDjMarkers(deck, model, markers);
    }
    public void SetDjTempoMarkerBpm(int deck, int index, double bpm)
    {
        // The first marker is allowed here because only its bpm changes, never its beat position.
        var model = MarkerTarget(deck, index, allowFirst: true);
        // The bpm is checked before any array is built, so a rejected value leaves the markers
        // untouched.
        ValidateDjMarkerBpm(model, bpm);
        SetDjMarkers(deck, model, model.Markers.Select((marker, i) =>
            i == index ? marker with { Bpm = bpm } : marker).ToArray());
    }
    /// <summary>Apply the tempo changes found by tempo detection.</summary>
    public void ApplyDjSuggestedMarkers(int deck)
    {
        var model = LoadedDj(deck);
        RequireDjMarkers(deck);
        // One marker carries no tempo change, so fewer than two suggestions counts as nothing
        // found.
        if (model.SuggestedMarkers.Count < 2)
            throw new InvalidOperationException("Tempo detection found no tempo changes on this deck.");
        SetDjMarkers(deck, model, model.SuggestedMarkers);
        // Reads _djDecks[deck] again rather than the earlier model, so whatever SetDjMarkers
        // stored is kept while the suggestions are cleared.
        _djDecks[deck] = _djDecks[deck] with { SuggestedMarkers = Array.Empty<DjTempoMarker>() };
        PersistDj();
    }
    /// <summary>Current deck tempo; the source tempo when no clip is loaded.</summary>
    public double DjLocalTempo(int deck)
    {
        var model = RequireDj(deck);
        // With a clip loaded, the tempo comes from the grid at the playhead beat, so it follows
        // whichever tempo marker is in force there.
        return model.Clip is not null ? model.Grid.Bpm(GetDjState(deck).Beat) : model.SourceTempo;
    }

    /// <summary>Open audio as a deck-owned clip in a new audio track. Does not start playback.</summary>
    public void ImportDjAudio(int deck, string path)
    {
        RequireDj(deck);
        if (GetDjState(deck).Playing) throw new InvalidOperationException("Pause the deck before importing.");
        // Loading the sample first means an unreadable file throws before any track or scene is
        // created.
        var full = Path.GetFullPath(path); Samples.Load(full);
        // Track, scene, clip and deck loading all fall into one undo step.
        using var _ = BeginUndoGroup("Import DJ Audio");
        // The first existing scene is reused; a scene is added only when the session has none.
        ulong id = CreateTrack(TrackType.Audio, null), sceneId = Scenes.Count > 0 ? Scenes[0].Id : AddScene();
        ImportAudioToSession(full, id, sceneId);
        SetSessionClipLaunch(id, sceneId, null, null, false, false);
        LoadDj(deck, id, sceneId);
    }

    public DjDeckState GetDjState(int deck) { RequireDj(deck); return _engine.GetDjState(deck); }

    /// <summary>
    /// Pausing works outside DJ mode, but starting does not; the deck also becomes the selected
    /// one.
    /// </summary>
    public void PlayDj(int deck, bool playing)
    { LoadedDj(deck); if (playing && !DjEnabled) throw new InvalidOperationException("Enter DJ mode before starting a deck."); _engine.SetDjPlaying(deck, playing); DjSelectedDeck = deck; RaiseChanged(); }
    public void SeekDj(int deck, double beat) { LoadedDj(deck); _engine.SeekDj(deck, beat); DjSelectedDeck = deck; RaiseChanged(); }

    /// <summary>Store (or overwrite) a hot cue. Snaps to the grid when Quantize is on.</summary>
    public void SetDjCue(int deck, int point, double? beat = null)
    {
        var m = LoadedDj(deck);
        // Eight hot-cue slots, matching the eight slots RestoreDj rebuilds.
        if (point is < 0 or > 7) throw new ArgumentException("Cue point must be0..7.");
        // Without an explicit beat, the cue goes at the current playhead.
        double b = beat ?? GetDjState(deck).Beat;
        if (!double.IsFinite(b) || b < 0 || b >= m.Clip.Length) throw new ArgumentException("Cue must lie inside the clip.");
        // Only a cue taken from the playhead is snapped; an explicit beat is stored as given.
        if (!beat.HasValue && m.Quantize)
        {
            // Snap can round up to the clip end. Example: clip length 64, playhead 63.7, Snap
            // gives 64, which is not below 64, so Floor gives 63.
            double snapped = m.Grid.Snap(b); b = snapped >= 0 && snapped < m.Clip.Length ? snapped : m.Grid.Floor(b);
            // BitDecrement is the largest double below the clip length, which keeps the cue
            // strictly inside the clip.
            b = Math.Clamp(b, 0, Math.BitDecrement(m.Clip.Length));
        }
        // Points is read-only, so it is copied, changed and wrapped again.
        var pts = m.Points.ToArray(); pts[point] = b;
        _djDecks[deck] = m with { Points = Array.AsReadOnly(pts) }; PersistDj();
    }
    public void ClearDjCue(int deck, int point)
    {
        var m = LoadedDj(deck);
        if (point is < 0 or > 7) throw new ArgumentException("Cue point must be0..7.");
        var pts = m.Points.ToArray(); pts[point] = null;
        _djDecks[deck] = m with { Points = Array.AsReadOnly(pts) }; PersistDj();
    }
    /// <summary>Hot-cue press: jump (and optionally start) at the stored point.</summary>
    public void CueDj(int deck, int point = 0, bool play = false)
    {
        var m = LoadedDj(deck);
        // The range test runs first, so the slot is indexed only when the point is in range.
        if (point is < 0 or > 7 || m.Points[point] is not double cue) throw new ArgumentException("Cue point is empty.");
        if (play && !DjEnabled) throw new InvalidOperationException("Enter DJ mode before playing a cue.");
        // A playing deck jumps with quantize and keeps playing; otherwise the deck is stopped,
        // sought and restarted only when play is asked.
        if (play && GetDjState(deck).Playing) _engine.JumpDj(deck, cue, m.Quantize);
        else
        {
            _engine.SetDjPlaying(deck, false);
            _engine.SeekDj(deck, cue);
            if (play) _engine.SetDjPlaying(deck, true);
        }
        DjSelectedDeck = deck;
        RaiseChanged();
    }

    public void LoopDj(int deck, bool enabled, double start, double length)
    {
        // A loop shorter than 1/16 beat is refused.
        var m = LoadedDj(deck); if (!double.IsFinite(start) || !double.IsFinite(length) || length < 1.0 / 16)
            throw new ArgumentException("Invalid DJ loop.");
        _engine.SetDjLoop(deck, enabled, start, start + length, m.Quantize);
        // Setting a loop discards any pending loop-in point.
        _djDecks[deck] = m with { Loop = enabled, LoopStart = start, LoopLength = length, LoopIn = null }; PersistDj();
    }
    /// <summary>
    /// Loop the given number of grid beats. When a beat loop is already active and the
    /// position lies past the new end, the position keeps its phase inside the loop.
    /// </summary>
    public void BeatLoopDj(int deck, double beats)
    {
        var m = LoadedDj(deck);
        // The 1e-9 tolerance lets sizes made by repeated halving or doubling pass despite
        // rounding.
        if (!double.IsFinite(beats) || beats < 0.125 - 1e-9 || beats > 32 + 1e-9)
            throw new ArgumentException("Beat loop must be 1/8..32 beats.");
        var grid = m.Grid; var state = GetDjState(deck); double end = m.Clip.Length;
        // An active beat loop with the playhead at or past its start keeps its start, so resizing
        // changes only the end.
        bool active = IsDjBeatLoop(m, state) && state.Beat >= m.LoopStart;
        // A new loop starts at the playhead, floored to the grid under quantize. The end adds
        // beats in musical time and converts back, capped at the clip end. Example on a constant
        // grid: start 10, 4 beats, clip length 12 gives stop 12.
        double start = active ? m.LoopStart : m.Quantize ? Math.Max(0, grid.Floor(state.Beat)) : state.Beat, stop = Math.Min(end, grid.Clip(grid.Music(start) + beats));
        // Near the clip end the capped stop can leave a loop shorter than 1/16 beat.
        if (stop - start < 1.0 / 16) throw new InvalidOperationException("The loop does not fit before the end of the clip.");
        // Keeps the phase when a shrunk loop leaves the playhead outside. Example on a constant
        // grid: start 8, beats 2, playhead 13; offset (13 - 8) % 2 = 1, so the deck jumps to 9.
        if (active && state.Beat >= stop)
        { double offset = (grid.Music(state.Beat) - grid.Music(start)) % beats; _engine.JumpDj(deck, Math.Clamp(grid.Clip(grid.Music(start) + offset), start, Math.BitDecrement(stop)), false); }
        _engine.SetDjLoop(deck, true, start, stop, m.Quantize);
        // LoopSize holds the requested beats, while LoopLength holds the clip-beat span, which is
        // shorter when the clip end cut it.
        _djDecks[deck] = m with { Loop = true, LoopStart = start, LoopLength = stop - start, LoopSize = beats, LoopIn = null }; DjSelectedDeck = deck; PersistDj();
    }
    /// <summary>Distinguish a beat loop from a loop over the whole clip.</summary>
    private static bool IsDjBeatLoop(DjDeckModel model, DjDeckState state) =>
        state.Loop && model.LoopBeats <= 32 + 1e-9 && (model.LoopStart >= 1e-9 || model.LoopLength < model.Clip.Length - 1e-9);
    /// <summary>Turn the current loop off, or start a beat loop of the stored size.</summary>
    public void ToggleDjLoop(int deck)
    {
        var m = LoadedDj(deck);
        // Turning off keeps the stored start and length; turning on builds a beat loop from the
        // stored size.
        if (GetDjState(deck).Loop) LoopDj(deck, false, m.LoopStart, m.LoopLength);
        else BeatLoopDj(deck, Math.Clamp(m.LoopSize, .125, 32));
    }
    /// <summary>Scale the active beat loop, or else the stored loop size.</summary>
    public void ResizeDjLoop(int deck, double factor)
    {
        var model = LoadedDj(deck); var state = GetDjState(deck); bool beatLoop = IsDjBeatLoop(model, state);
        // Example: a 4-beat loop with factor 0.5 becomes 2 beats; 0.125 with factor 0.5 stays at
        // 0.125 because of the clamp.
        double beats = Math.Clamp((beatLoop ? model.LoopBeats : model.LoopSize) * factor, .125, 32);
        // An active beat loop is rebuilt through BeatLoopDj, which keeps its start; otherwise only
        // the stored size changes.
        if (beatLoop) BeatLoopDj(deck, beats);
        else { _djDecks[deck] = model with { LoopSize = beats }; PersistDj(); }
    }
    public void LoopInDj(int deck)
    { var m = LoadedDj(deck); double b = GetDjState(deck).Beat, snapped = m.Quantize ? Math.Clamp(m.Grid.Snap(b), 0, Math.BitDecrement(m.Clip.Length)) : b; _djDecks[deck] = m with { LoopIn = snapped }; DjSelectedDeck = deck; RaiseChanged(); }
    public void LoopOutDj(int deck)
    {
        // The loop starts at the pending loop-in, or else at the previous loop start; the end is
        // the playhead, snapped under quantize and capped at the clip end.
        var m = LoadedDj(deck); double end = GetDjState(deck).Beat, start = m.LoopIn ?? m.LoopStart, stop = Math.Min(m.Clip.Length, m.Quantize ? m.Grid.Snap(end) : end);
        if (stop - start < 1.0 / 16) throw new InvalidOperationException("Set Loop In before the current position.");
        _engine.SetDjLoop(deck, true, start, stop, m.Quantize);
        // Keep the loop size in step with the new loop's length in beats.
        _djDecks[deck] = m with { Loop = true, LoopStart = start, LoopLength = stop - start,
            LoopIn = null, LoopSize = Math.Clamp(m.Grid.Music(stop) - m.Grid.Music(start), .125, 32) };
        DjSelectedDeck = deck;
        PersistDj();
    }
    public void SetDjQuantize(int deck, bool enabled)
    { var m = RequireDj(deck); _djDecks[deck] = m with { Quantize = enabled }; DjSelectedDeck = deck; PersistDj(); }

    public void SetDjFilter(int deck, double value)
    {
        var m = LoadedDj(deck);
        if (!double.IsFinite(value) || value is < -1 or > 1) throw new ArgumentException("DJ filter must be -1 (low-pass)..0 (off)..1 (high-pass).");
        _engine.SetDjFilter(deck, (float)value); _djDecks[deck] = m with { Filter = value }; PersistDj();
    }

    public void SetDjFx(int deck, DjFxType? type = null, double? wet = null, double? amount = null)
    {
        var m = LoadedDj(deck);
        // Omitted values are merged in first, so the whole merged setting is checked together.
        var n = m with { Fx = type ?? m.Fx, FxWet = wet ?? m.FxWet, FxAmount = amount ?? m.FxAmount };
        // Enum.IsDefined rejects an integer cast to DjFxType that names no member.
        if (!Enum.IsDefined(n.Fx) || !double.IsFinite(n.FxWet) || n.FxWet is < 0 or > 1 || !double.IsFinite(n.FxAmount) || n.FxAmount is < 0 or > 1) throw new ArgumentException("DJ FX: type none/echo/reverb/flanger/bitcrusher, wet and amount 0..1.");
        _engine.SetDjFx(deck, (int)n.Fx, (float)n.FxWet, (float)n.FxAmount); _djDecks[deck] = n; PersistDj();
    }

    /// <summary>Set the given mixer/cue values; omitted ones stay (dB for trim and EQ, unit volume).</summary>
    public void MixDj(int deck, double? volume = null, double? trim = null, double? low = null,
        double? mid = null, double? high = null, bool? cue = null)
    {
        // Inclusive range check that also rejects NaN and infinities.
        bool Valid(double v, double min, double max) => double.IsFinite(v) && v >= min && v <= max;
        var cur = LoadedDj(deck);
        var n = cur with { Volume = volume ?? cur.Volume, Trim = trim ?? cur.Trim,
            Low = low ?? cur.Low, Mid = mid ?? cur.Mid, High = high ?? cur.High, Cue = cue ?? cur.Cue };
        // The lower trim bound is the DjAutoGainTargetDb constant; the three EQ bands share
        // -24..12 dB.
        if (!Valid(n.Volume, 0, 1) || !Valid(n.Trim, DjAutoGainTargetDb, 12) || !Valid(n.Low, -24, 12) || !Valid(n.Mid, -24, 12) || !Valid(n.High, -24, 12))
            throw new ArgumentException("DJ mixer value out of range.");
        // The engine always receives all six values, even when only one changed.
        _engine.SetDjMixer(deck, (float)n.Volume, (float)n.Trim, (float)n.Low, (float)n.Mid, (float)n.High, n.Cue);
        _djDecks[deck] = n; PersistDj();
    }
    public void CrossfadeDj(double value)
    {
        // There is no deck here to check, so only disposal is tested.
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        if (!double.IsFinite(value) || value is < -1 or > 1) throw new ArgumentException("Crossfader must be-1..1.");
        // The engine is set before the stored value, so if the engine call throws, the stored
        // value stays as it was.
        _engine.SetDjCrossfader((float)value); DjCrossfader = value; PersistDj();
    }
    public void PhonesDj(double mix, double gain)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        if (!double.IsFinite(mix) || mix is < 0 or > 1 || !double.IsFinite(gain) || gain is < 0 or > 1) throw new ArgumentException("Phones mix/gain must be0..1.");
        _engine.SetDjPhones((float)mix, (float)gain); DjPhonesMix = mix; DjPhonesGain = gain; PersistDj();
    }

    /// <summary>Snapshot the decks, cue points and mixer into the session settings.</summary>
    private void PersistDj()
    {
        // Rebuilds the whole snapshot on each call; ToArray makes new arrays for points and tempo
        // markers.
        _transportSettings = _transportSettings with { Dj = new DjSettings(
            _djDecks.Select(m => new DjDeckSettings(m.TrackId, m.SceneId, m.SourceTempo, m.Volume, m.Trim, m.Low, m.Mid, m.High,
                m.Cue, m.Points.ToArray(), m.Loop, m.LoopStart, m.LoopLength, m.GridOffset, m.Keylock, m.Quantize, m.Filter, m.Fx,
                m.FxWet, m.FxAmount, m.LoopSize, m.TempoMarkers.ToArray())).ToArray(),
            DjCrossfader, DjPhonesMix, DjPhonesGain) };
        // The settings still need writing; RestoreDj and ResetDj clear this flag.
        _djNeedsSave = true;
        RaiseChanged();
    }

    private void RestoreDj(DjSettings? settings)
    {
        // With no saved settings, the current DJ state stays as it is.
        if (settings is null) return;
        // Going through the public setters reapplies their range checks. Their PersistDj calls set
        // the save flag, which is cleared at the end.
        CrossfadeDj(settings.Crossfader); PhonesDj(settings.PhonesMix, settings.PhonesGain);
        for (int i = 0; i < settings.Decks.Count; i++)
        {
            var d = settings.Decks[i];
            // Track id 0 marks an empty deck, as ResetDj creates them.
            if (d.TrackId is 0) continue;
            try
            {
                // Auto gain is off so the saved trim, applied by MixDj below, is not replaced; the
                // grid is fixed from the saved tempo and offset.
                LoadDjCore(i, d.TrackId, d.SceneId, d.SourceTempo, autoGain: false, fixedGrid: (d.SourceTempo, d.GridOffset));
                if (d.Keylock && CanDjKeylock(i)) SetDjKeylock(i, true);
                MixDj(i, d.Volume, d.Trim, d.Low, d.Mid, d.High, d.Cue);
                var model = _djDecks[i]; double length = model.Clip.Length;
                var restoredPoints = new double?[8];
                // At most eight cues are read, and any cue at or past the clip's current length is
                // dropped.
                for (int p = 0; p < Math.Min(8, d.Points.Count); p++)
                    if (d.Points[p] is double cue && cue < length) restoredPoints[p] = cue;
                _djDecks[i] = model with { Points = Array.AsReadOnly(restoredPoints) };
                // Written straight into the model, without PersistDj.
                _djDecks[i] = _djDecks[i] with { Quantize = d.Quantize, LoopSize = Math.Clamp(d.LoopSize, .125, 32) };
                SetDjFilter(i, d.Filter); SetDjFx(i, d.Fx, d.FxWet, d.FxAmount);
                // Tempo markers past the clip end are dropped before they are set.
                if (d.TempoMarkers is { Count: > 0 } markers && CanDjTempoMarkers(i))
                    SetDjMarkers(i, _djDecks[i], markers.Where(m => m.Beat < length).ToArray());
                // Example: clip length 32, saved length 40 and start 10 give length 32 and start
                // 0.
                double restoredLength = Math.Clamp(d.LoopLength, 1.0 / 16, length);
                double restoredStart = Math.Clamp(d.LoopStart, 0, length - restoredLength);
                // LoopDj runs last and persists the rebuilt deck.
                LoopDj(i, d.Loop, restoredStart, restoredLength);
            }
            catch (Exception ex) when (ex is ArgumentException or EngineException or IOException or InvalidOperationException)
            { Warning?.Invoke(this, "DJ deck could not be restored: " + ex.Message); }
        }
        // The settings are stored as loaded, and the save flag is cleared because restoring is not
        // a user change.
        _transportSettings = _transportSettings with { Dj = settings }; _djNeedsSave = false;
    }
    private void ResetDj()
    {
        _engine.ClearDjDecks();
        // Two empty decks with track id 0.
        _djDecks = [new(0, 0, null, MaxWarpSeconds), new(0, 0, null, MaxWarpSeconds)];
        DjEnabled = false; DjSelectedDeck = 0; DjCrossfader = 0; DjPhonesMix = 0; DjPhonesGain = SeriousSeverity;
        _engine.SetDjCrossfader(0); _engine.SetDjPhones(0, (float)SeriousSeverity); _djNeedsSave = false;
    }

    /// <summary>One note → one drum sound: velocity tracks its relative level in dB.</summary>
    internal static int DrumVelocity(double level, double loudest) =>
        (int)Math.Clamp(Math.Round(127 + (level - loudest) * 3), 30, 127);

    /// <summary>
    /// Gets a drum source from the stems or a temporary WAV of the clip, plans the rack in the
    /// background, then applies it as one atomic step.
    /// </summary>
    public async Task<DrumRackResult> DrumsToDrumRackAsync(
        ulong trackId, ulong clipId, bool fromStem = true, bool kickDesigner = false,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        var clip = RequireAudioClip(trackId, clipId);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Analysing is slow; if the project changes underneath it, abort instead of
        // piling the rack on a deleted or moved clip.
        int generation = _captureProjectGeneration;
        // cached comes from EnsureStemsAsync and is passed on to ApplyDrums.
        bool cached = false; string? temp = null;
        IReadOnlyList<double>? bassOnsets = null;
        string source;
        if (fromStem)
        {
            (string root, cached) = await EnsureStemsAsync(clip, progress, cancel);
            source = StemFile(root, "Drums");
            // The bass stem's onsets are handed to the drum analysis along with the drums.
            var onsets = await TranscribeAsync(StemFile(root, "Bass"), Stems.BassTranscriber.Range.Bass, cancel);
            // Only the note start times of the bass are kept.
            bassOnsets = onsets.Select(n => n.Start).ToList();
        }
        else
        {
            var (srcId, srcInfo) = SourceSample(clip);
            // A fresh Guid makes the temporary file name unique.
            temp = Path.Combine(Path.GetTempPath(), $"alsafen-drums-{Guid.NewGuid():N}.wav");
            await Task.Run(() => WriteSourceWav((srcId, srcInfo), temp, cancel), cancel);
            source = temp;
        }
        DrumPlan plan;
        // The finally block deletes the temporary WAV whether planning succeeds, fails or is
        // cancelled; an IOException on delete is ignored.
        try { plan = await PlanDrumsAsync(clip, source, kickDesigner, cancel, bassOnsets); }
        finally
        {
            // A cancelled run must not leave a temp working set behind either.
            if (temp is not null) { try { File.Delete(temp); } catch (IOException) { } }
        }
        // A cancellation that arrives after planning finishes still stops the run here.
        cancel.ThrowIfCancellationRequested();
        // Besides the generation counter, the clip must still exist as an audio clip on the same
        // track.
        if (generation != _captureProjectGeneration || Project.FindTrack(trackId)?.FindClip(clipId) is not AudioClipModel)
            throw new InvalidOperationException("The project changed while the drums were analysed.");
        // The elapsed time passed on covers the stem separation and analysis as well.
        return Atomically(DrumsToRackLabel, () => ApplyDrums(trackId, clipId, plan, fromStem, cached,
            watch.Elapsed.TotalSeconds));
    }

    /// <summary>
    /// The pure part of "Drums to Drum Rack": split a drum source into its hits, write each
    /// kind to its own file, and — when asked, and there is a kick to draw from — fit a
    /// designer patch to it. No project mutation, so the analysis can run in the background
    /// without touching the session.
    /// </summary>
    internal async Task<DrumPlan> PlanDrumsAsync(
        AudioClipModel clip, string source, bool kickDesigner, CancellationToken cancel,
        IReadOnlyList<double>? bassOnsets = null)
    {
        string folderOut = RecordFolder;
        // Characters that are not allowed in file names become '_'; a name left empty falls back
        // to "Drums".
        string stemName = new string(clip.Name.Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0 ? c : '_').ToArray()).Trim();
        if (stemName.Length == 0) stemName = "Drums";
        // The file names go into the project, which must not hold two of one name.
        string tag = Guid.NewGuid().ToString("N")[..6];
        // Reading, analysis and all file writes run on the thread pool.
        var (analysis, files) = await Task.Run(() =>
        {
            using var f = new FloatWavReader(source);
            var analysis = DrumKitExtractor.Analyze(f.Read, f.Frames, f.SampleRate, cancel,
                bassOnsets: bassOnsets);
            Directory.CreateDirectory(folderOut);
            var files = new Dictionary<DrumPiece, string>();
            foreach (var sound in analysis.Sounds)
            {
                // Start and length in seconds become frames; every hit gets at least 16 frames.
                long at = (long)Math.Round(sound.Start * f.SampleRate);
                int size = Math.Max(16, (int)Math.Round(sound.Length * f.SampleRate));
                var left = new float[size]; var right = new float[size];
                f.Read(at, left, right);
                // Clean an overlapped hit before it is faded and written.
                if (sound.Overlapped) DrumKitExtractor.Clean(sound.Piece, left, right, f.SampleRate);
                // Fade-in is about 1 ms, capped at a quarter of the hit; release is about 10 ms,
                // capped at half. Example at 48000 Hz: fade 48 and release 480 frames; for a
                // 100-frame hit, 25 and 50.
                int fade = Math.Min(size / 4, Math.Max(1, f.SampleRate / 1000));
                int release = Math.Min(size / 2, Math.Max(1, f.SampleRate / 100));
                for (int i = 0; i < size; i++)
                {
                    // Taking the smaller of the two ramps handles hits short enough for them to
                    // overlap; the last frame gets gain 0.
                    float gain = Math.Min(i < fade ? (float)i / fade : 1f,
                        i >= size - release ? (float)(size - 1 - i) / release : 1f);
                    left[i] *= gain; right[i] *= gain;
                }
                string file = Path.Combine(folderOut, $"{stemName} {DrumKitExtractor.NameOf(sound.Piece)} {tag}.wav");
                using (var w = new FloatWavWriter(file, f.SampleRate)) w.Write(left, right);
                // Keyed by piece, so files holds one path per drum kind.
                files[sound.Piece] = file;
            }
            return (analysis, files);
        }, cancel);
        // An analysis that produced no sounds gives no files and ends here.
        if (files.Count == 0) throw new ArgumentException("No drum hits found in " + clip.Name + ".");
        // Optionally fit a designer patch to the extracted kick. Best-effort — a kick the
        // fitter rejects simply stays a sample.
        KickFit? kickFit = null; string? kickNote = null;
        if (kickDesigner)
        {
            // Without a kick, the note explains why there is no fit, and the rack is still built.
            if (!files.TryGetValue(DrumPiece.Kick, out var kickFile)) kickNote = "no kick was found for Kick Designer";
            else
                try { kickFit = await Task.Run(() => AnalyzeKick(kickFile), cancel); }
                catch (ArgumentException ex) { kickNote = "the kick stays on the rack: " + ex.Message; }
        }
        // kickFit and kickNote are both null when the kick designer was not asked for.
        return new DrumPlan(analysis, files, kickFit, kickNote);
    }
}
