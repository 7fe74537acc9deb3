using AlsaFen.Core.Editing;
using AlsaFen.Core.Modular;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Engine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// One track's candidate samples, in the order they make that TRACK'S sound: its
    /// clips first, then its instrument — a pad grid's pads ascending, then a
    /// single sample source. Duplicates collapse so a sample reaching two roles is
    /// measured once. "A track's sound" is the unit the naming advice classifies,
    /// because it is the unit a name is about.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<string> TrackSamplePaths(TrackModel track)
    {
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var clip in track.Clips.Concat(track.SessionClips.Values.Select(c => c.Clip)).OfType<AudioClipModel>())
            if (seen.Add(clip.FilePath))
                yield return clip.FilePath;
        if (track.Instrument is { } instrument)
        {
            // Pads are taken in ascending key order, so the path order, and with it the Combine
            // input, is stable from run to run.
            foreach (var pad in instrument.PadSamples.OrderBy(p => p.Key))
                if (seen.Add(pad.Value))
                    yield return pad.Value;
            if (instrument.SamplePath is { } single && seen.Add(single))
                yield return single;
        }
    }

    /// <summary>
    /// What a track is FOR, from what it holds and what its instrument responds to.
    ///
    /// The order encodes a trust ladder. The names of the track's samples come first. A
    /// plugin's name gets a word next, then the rhythm of its notes, and a drum rack reads
    /// as drums. Only then is the sound of the samples asked, and last the notes alone.
    /// </summary>
    public TrackRoleGuess GuessTrackRole(TrackModel track)
    {
        if (track.Type is TrackType.Return)
            return TrackRoleGuess.Unknown;

        var names = TrackSamplePaths(track).ToList();
        var fromNames = TrackRoles.Combine(names.Select(TrackRoles.FromName).ToList());
        if (fromNames.Known) return fromNames;

        if (track.Type == TrackType.Midi && track.Instrument is { } inst)
        {
            if (inst.IsPlugin)
            {
                var named = TrackRoles.FromName(inst.DisplayName);
                if (named is not null && named.Known)
                    return named with { Source = TrackRoleSource.Instrument, Confidence = LearnShare };
            }
            var notes = TrackNotes(track);
            bool isRack = inst.Type == "drumrack";
            if (notes.Count > 0)
            {
                var fromPattern = TrackRoles.FromNotes(notes,
                    Project.TimeSignature.Numerator * 4.0 / Project.TimeSignature.Denominator, isRack);
                // On a drum rack, a pattern reading of any role other than drums is not trusted.
                // The rack itself falls back to drums at 0.5 confidence.
                if (fromPattern.Known && (!isRack || fromPattern.Role == TrackRole.Drums))
                    return fromPattern;
            }
            if (isRack)
                return new TrackRoleGuess(TrackRole.Drums, TrackRoleSource.Instrument, 0.5, inst.DisplayName);
        }

        // Reading by sound uses only embeddings that are already cached. PrepareAutoNameAsync
        // fills the cache, and otherwise this step yields Unknown.
        var sound = TrackRoles.Combine(names.Select(SoundRole).ToList());
        if (sound.Known) return sound;
        if (track.Type == TrackType.Midi)
        {
            var notes = TrackNotes(track);
            if (notes.Count > 0)
                return TrackRoles.FromNotes(notes, Project.TimeSignature.Numerator * 4.0 / Project.TimeSignature.Denominator, false);
        }
        return TrackRoleGuess.Unknown;
    }

    /// <summary>
    /// The role of one sample's KIND — read from the sample library's embedding and the
    /// sample's duration, or Unknown when either is missing.
    /// </summary>
    private TrackRoleGuess SoundRole(string path)
    {
        var embedding = Samples.Embedding(path);
        if (embedding is null || !Samples.TryGet(path, out var item)) return TrackRoleGuess.Unknown;
        return TrackRoles.FromSound(embedding, item.Item2.Duration);
    }

    /// <summary>
    /// The notes a track will play, for reading its RHYTHM: the MIDI clip with the most
    /// notes, its pattern rendered where it has one.
    /// </summary>
    private static IReadOnlyList<NoteModel> TrackNotes(TrackModel track)
    {
        IReadOnlyList<NoteModel> Notes(MidiClipModel clip)
            => clip.Pattern is { } p ? p.Render(clip).ToList() : clip.Notes;

        // Arrangement clips and session clips both count. When several clips tie on note count,
        // the first in that order wins, and a track with no notes yields an empty list.
        return track.Clips.Concat(track.SessionClips.Values.Select(c => c.Clip))
            .OfType<MidiClipModel>()
            .Select(Notes)
            .OrderByDescending(n => n.Count)
            .FirstOrDefault() ?? Array.Empty<NoteModel>();
    }

    /// <summary>
    /// The naming plan — the <em>WHAT NAME</em> half of auto naming, with none of the act.
    /// Nothing is written: with <paramref name="onlyUnnamed"/> a track the user has named
    /// keeps it, one with no confident reading is omitted, and names this project already
    /// carries — or ones planned earlier in the same plan — earn a " 2" rather than a
    /// second identity.
    ///
    /// The plan is a value so the GUI's recommendations panel can show exactly the names and
    /// colors <see cref="AutoNameTracks"/> would apply.
    /// </summary>
    public IReadOnlyList<TrackNameSuggestion> AutoNamePlan(
        System.Collections.Generic.IReadOnlyCollection<ulong>? trackIds = null,
        bool onlyUnnamed = true)
    {
        var project = Project;
        var wanted = trackIds?.ToHashSet();
        // Validated UPFRONT even though the selection below skips unknown ids: a caller
        // asking for a track that does not exist must fail loudly.
        if (wanted is not null)
            foreach (var id in wanted)
                if (project.FindTrack(id) is null)
                    throw new ArgumentException($"Track {id} not found.");
        // Only tracks with a CONFIDENT reading are planned.
        var candidates = project.Tracks
            .Where(t => (wanted is null || wanted.Contains(t.Id)) && (!onlyUnnamed || IsUnnamedTrack(t)))
            .Select(t => (track: t, role: GuessTrackRole(t)))
            .Where(c => c.role.Known)
            .ToList();
        // A track the plan will RENAME cannot hold a blocking name as itself — its own name
        // may be the very role named — so it is excluded from the taken set.
        var planned = candidates.Select(c => c.track.Id).ToHashSet();
        // Names are compared trimmed and case-insensitively, so "Bass" and " bass" block each
        // other.
        var taken = project.Tracks.Where(t => !planned.Contains(t.Id)).Select(t => t.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var suggestions = new List<TrackNameSuggestion>();
        foreach (var (track, guess) in candidates)
        {
            var baseName = TrackRoles.DisplayName(guess.Role);
            // A name the track already carries that reads as the chosen role is KEPT, not
            // suffixed.
            string name;
            // A name is kept only if it already reads as the guessed role and is not already
            // taken. Otherwise two tracks named "Bass" would both keep their name.
            if (TrackRoles.FromRoleName(track.Name.Trim()) == guess.Role && !taken.Contains(track.Name.Trim()))
                name = track.Name.Trim();
            else
            {
                name = baseName;
                // Suffixes start at 2: "Drums", then "Drums 2", "Drums 3" and so on, skipping
                // numbers that are already used.
                for (var n = 2; taken.Contains(name); n++) name = $"{baseName} {n}";
            }
            // Each planned name joins the taken set, so a later track in the same plan cannot
            // receive the same name.
            taken.Add(name);
            // The comparison is ordinal against the untrimmed name, so a name that differs only by
            // surrounding spaces still produces a suggestion that trims it.
            if (!string.Equals(name, track.Name, StringComparison.Ordinal))
                suggestions.Add(new TrackNameSuggestion(track.Id, track.Name, name,
                    TrackRoles.Color(guess.Role), guess.Role, guess.Source, guess.Evidence));
        }
        return suggestions;
    }

    /// <summary>
    /// The naming plan after the embeddings of the samples it would read by sound have been
    /// computed. Embeddings are cached, so work already done is free here.
    /// </summary>
    public async Task<IReadOnlyList<TrackNameSuggestion>> AutoNamePlanAsync(
        IReadOnlyCollection<ulong>? trackIds = null, bool onlyUnnamed = true)
    {
        await PrepareAutoNameAsync(trackIds, onlyUnnamed).ConfigureAwait(false);
        // The sound-unknown names read the embedding cache; the reads above fill it.
        return AutoNamePlan(trackIds, onlyUnnamed);
    }

    public Task PrepareAutoNameAsync(
        IReadOnlyCollection<ulong>? trackIds = null,
        bool onlyUnnamed = true)
    {
        var project = Project;
        var wanted = trackIds?.ToHashSet();
        // Only samples no name reads, and whose embedding is not cached yet, are read.
        var paths = project.Tracks
            .Where(t => (wanted is null || wanted.Contains(t.Id)) && (!onlyUnnamed || IsUnnamedTrack(t)))
            .Where(t => t.Type is TrackType.Audio or TrackType.Midi)
            .SelectMany(TrackSamplePaths)
            .Where(p => !TrackRoles.FromName(p).Known && Samples.Embedding(p) is null)
            .Distinct()
            .ToList();
        return paths.Count > 0
            ? Task.WhenAll(paths.Select(p => Samples.EmbeddingAsync(p)))
            : Task.CompletedTask;
    }

    /// <summary>
    /// <b>Auto-name and color tracks from what they are for.</b>
    ///
    /// Applies <see cref="AutoNamePlan"/>, the renames grouped as one undo step.
    /// </summary>
    public IReadOnlyList<TrackNameSuggestion> AutoNameTracks(
        IReadOnlyCollection<ulong>? trackIds = null,
        bool onlyUnnamed = true)
    {
        var plan = AutoNamePlan(trackIds, onlyUnnamed);
        if (plan.Count == 0) return plan;
        using var group = BeginUndoGroup("Auto-Name Tracks");
        foreach (var s in plan)
            UpdateTrack(s.TrackId, t => t with { Name = s.Name, Color = s.Color }, "Auto-Name Tracks");
        return plan;
    }

    /// <summary>
    /// Auto-name ONE track. Returns the applied suggestion, or <c>null</c> when the track
    /// has no confident reading, in which case it is left unchanged.
    ///
    /// With <paramref name="force"/> a track the user has named is renamed too.
    /// </summary>
    public TrackNameSuggestion? AutoNameTrack(ulong trackId, bool force = false)
    {
        var plan = AutoNamePlan(new[] { trackId }, onlyUnnamed: !force);
        if (plan.Count == 0) return null;
        var s = plan[0];
        UpdateTrack(s.TrackId, t => t with { Name = s.Name, Color = s.Color }, "Auto-Name Track");
        return s;
    }

    /// <summary>
    /// The sample CONSTRUCTOR's progress, 0–1, for the menu to poll. Null = no sampling in
    /// progress.
    /// </summary>
    public double? AutoSampleProgress { get; private set; }

    /// <summary>Aborts the sampling in progress.</summary>
    public void CancelAutoSample() => _autoSample?.Cancel();

    /// <summary>
    /// <b>The sample constructor</b>: has the Engine play every note of the plan, in each of
    /// its velocities, through the track's CV instrument into one take, one slot per note and
    /// velocity, then builds a sampler instrument out of the take.
    ///
    /// The poll watches the slot's recorded count: when it stops advancing for three seconds
    /// the run fails instead of waiting on audio that has stopped.
    /// </summary>
    public async Task<AutoSampleResult> AutoSampleAsync(
        ulong trackId,
        ulong deviceId,
        AutoSamplePlan plan,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (DeviceType(trackId, deviceId) != "cv_instrument")
            throw new ArgumentException("Auto Sampler needs a CV Instrument.");
        plan.Validate();
        // Device id 0 stands for slot 0 directly. Any other device must be loaded, or there is no
        // slot to sample into.
        int slot = deviceId == 0 ? 0 :
            DeviceSlot(trackId, deviceId) ?? throw new InvalidOperationException("The device is not loaded.");
        var status = Engine.GetAudioStatus();
        if (!status.Running)
            throw new InvalidOperationException("Auto Sampler needs running audio: start the audio device in Preferences → Audio.");
        int rate = status.SampleRate;
        var (notes, velocities) = SlotsOf(plan);
        // The note length is frame-rounded ONCE here, so the capture and the build's per-note
        // splits can never disagree about where a note's hit ends and its release begins.
        int noteFrames = (int)Math.Round(plan.NoteSeconds * rate);
        int slotFrames = Math.Max(2048,
            (int)Math.Round((plan.NoteSeconds + plan.ReleaseSeconds) * rate));
        // One run at a time: the progress poller, below, targets ONE slot.
        if (_autoSample is not null)
            throw new InvalidOperationException("Auto Sampler is already running.");
        Engine.StartCvSampling(trackId, slot,
            notes.Select(n => (byte)n).ToArray(), velocities.Select(v => (byte)v).ToArray(),
            noteFrames, slotFrames);
        // Linked to the caller's token; Cancel() stays wired for the UI's own event, and the
        // poll also bails if the session was disposed under it.
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The capture's baseline: a take read after a project switch must not be built into
        // the new project. The generation guards the build.
        int generation = _captureProjectGeneration;
        try
        {
            _autoSample = cancel;
            AutoSampleProgress = 0;
            // Stall detection from the slot's RECORDED count: a stopped device freezes the
            // count, while genuinely slow processing still advances it, just later.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            int lastRecorded = -1;
            CvSamplingStatus s;
            try
            {
                while (true)
                {
                    await Task.Delay(50, cancel.Token);
                    // Disposal is reported as cancellation so that the catch below still releases
                    // the engine's slot.
                    if (IsDisposed) throw new OperationCanceledException();
                    if (DeviceType(trackId, deviceId) != "cv_instrument")
                        throw new InvalidOperationException("The CV Instrument was removed during sampling.");
                    s = Engine.GetCvSampling(trackId, slot);
                    if (s.State == CvSamplingState.Complete) break;
                    if (s.State == CvSamplingState.Failed)
                        throw new InvalidOperationException("Auto Sampler failed: " + s.ErrorMessage);
                    if (s.Total > 0)
                    {
                        AutoSampleProgress = (double)s.Recorded / s.Total;
                        progress?.Report(AutoSampleProgress.Value);
                    }
                    // The stall clock restarts only when the recorded count moves. Three seconds
                    // with no advance fails the run, while a slow but advancing render keeps
                    // going.
                    if (s.Recorded != lastRecorded) { lastRecorded = s.Recorded; clock.Restart(); }
                    else if (clock.Elapsed > TimeSpan.FromSeconds(3))
                        throw new TimeoutException("Auto Sampler stopped recording; audio may have stopped.");
                }
            }
            catch
            {
                // Any run that did not finish must unwind its reservation HERE: left behind,
                // it pins the slot and the device can no longer be dropped.
                try { Engine.CancelCvSampling(trackId, slot); } catch (EngineException) { }
                // Rethrows the original failure or cancellation after releasing the slot. An
                // EngineException from releasing it is swallowed so it does not hide the first
                // error.
                throw;
            }
            finally { _autoSample = null; AutoSampleProgress = null; }
            progress?.Report(1);
            // Runs only after a Complete state, so s always holds the final status, and s.Total
            // gives the frame count to read.
            var (left, right) = Engine.ReadCvSampling(trackId, slot, s.Total);
            // Project switched (or reset and rebuilt) during the poll: the build would create a
            // track in the new project from the old one's take.
            if (generation != _captureProjectGeneration)
                throw new InvalidOperationException("The project changed during sampling.");
            return await BuildAutoSampledInstrumentAsync(trackId, plan, left, right, s.Offset, rate);
        }
        finally { cancel.Dispose(); }
    }

    /// <summary>The capture's notes and velocities, note-major.</summary>
    private static (List<int> notes, List<int> velocities) SlotsOf(AutoSamplePlan plan)
    {
        var notes = new List<int>();
        var velocities = new List<int>();
        foreach (var note in plan.Notes)
            foreach (var v in plan.Velocities) { notes.Add(note); velocities.Add(v); }
        return (notes, velocities);
    }

    /// <summary>
    /// Builds an instrument from a rendered take, split out so it can be fed a take without
    /// running audio. Each slot is trimmed of its silent tail, faded out and written as a WAV;
    /// a new MIDI track below the source then gets a parallel rack with one sampler chain per
    /// slot, each keyed from halfway to its neighbouring notes and up to its velocity layer.
    /// </summary>
    public async Task<AutoSampleResult> BuildAutoSampledInstrumentAsync(
        ulong sourceTrackId, AutoSamplePlan plan, float[] left, float[] right, int offset, int rate)
    {
        plan.Validate();
        var source = Project.FindTrack(sourceTrackId) ?? throw new ArgumentException("Unknown track.");
        var (notes, velocities) = SlotsOf(plan);
        // These must match AutoSampleAsync's rounding exactly, or each slot's start would drift
        // from where the capture actually placed it.
        int slotFrames = Math.Max(2048, (int)Math.Round((plan.NoteSeconds + plan.ReleaseSeconds) * rate));
        int minimum = (int)Math.Round(plan.NoteSeconds * rate);
        // The take must cover every slot past the engine's offset, and both channels must be the
        // same length, so the per-slot indexing below can never run past either array.
        if (left.Length < offset + notes.Count * slotFrames || right.Length != left.Length)
            throw new ArgumentException("The take is shorter than the plan.");
        string name = string.IsNullOrWhiteSpace(plan.Name) ? source.Name + " Sampled" : plan.Name.Trim();
        string safe = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        string folder = Path.Combine(ProjectPath is not null ? Path.Combine(ProjectPath, "Samples") : _tempRecordings,
            "AutoSampler", $"{safe} {DateTime.Now:yyyy-MM-dd HH-mm-ss}");
        // The generation is captured again because this method can also be called directly,
        // without the caller's earlier check.
        int generation = _captureProjectGeneration;       // again: the disk work is awaited too
        var files = await Task.Run(() =>
        {
            Directory.CreateDirectory(folder);
            var written = new string[notes.Count];
            float silence = (float)Math.Pow(10, -3);      // -60 dB
            // rate / 200 is 5 ms, for example 240 frames at 48 kHz. The floor of 1 keeps the fade
            // division defined at very low rates.
            int fade = Math.Max(1, rate / 200);            // 5 ms
            for (int n = 0; n < notes.Count; n++)
            {
                int start = offset + n * slotFrames;
                int length = slotFrames;
                // Walks back from the slot's end while both channels stay under -60 dB, but never
                // below the held note's own length, so a quiet sustain is kept whole and only the
                // release tail is trimmed.
                while (length > minimum
                    && Math.Max(Math.Abs(left[start + length - 1]), Math.Abs(right[start + length - 1])) < silence)
                    length--;
                // Adds the fade back after the trim so the fade covers the tail of the last
                // audible frames rather than eating into them. It is capped at the slot so it
                // never reads into the next note's audio.
                length = Math.Min(slotFrames, length + fade);
                var interleaved = new float[length * 2];
                for (int k = 0; k < length; k++)
                {
                    // Linear fade over the last `fade` frames of the trimmed slot, reaching 0 on
                    // the final frame. At 48000 Hz, fade = 240, so frame length-1 gets gain 0 and
                    // frame length-240 gets 239/240.
                    float gain = k >= length - fade ? (float)(length - 1 - k) / fade : 1f;
                    interleaved[2 * k] = left[start + k] * gain;
                    interleaved[2 * k + 1] = right[start + k] * gain;
                }
                written[n] = Path.Combine(folder, $"{safe} {ModularPatchNote(notes[n])} v{velocities[n]}.wav");
                TransitionFx.WriteWav(written[n], interleaved, rate);
            }
            return written;
        });
        // The file writing is awaited, so a project switch or the removal of the source track can
        // happen meanwhile. A check here prevents building into a different project.
        if (generation != _captureProjectGeneration || Project.FindTrack(sourceTrackId) is null)
            throw new InvalidOperationException("The project changed while the samples were written.");
        var keys = plan.Notes;
        var layers = plan.Velocities;
        using (BeginUndoGroup("Auto Sample"))
        {
            int index = Project.Tracks.FindIndex(t => t.Id == sourceTrackId);
            ulong newTrack = CreateTrack(TrackType.Midi, index + 1);
            RenameTrack(newTrack, name);
            SetInstrument(newTrack, "sampler", null, false);
            ulong rack = CreateRack(newTrack, new[] { 0ul }, name);
            SetRackParallel(newTrack, rack, true);
            var chains = RacksOf(newTrack).Single(r => r.Id == rack).Chains;
            for (int n = 0; n < notes.Count; n++)
            {
                ulong chain, device;
                // Creating the rack puts the existing sampler into chain 0, and making it parallel
                // supplies chain 1. Only the chains after those are added here. Slot 0 reuses the
                // sampler that already holds a source.
                if (n == 0)
                {
                    chain = chains[0].Id;
                    device = DevicesOf(newTrack).First(d => chains[0].Devices.Contains(d.Id) && d.Source is not null).Id;
                }
                else
                {
                    chain = n == 1 ? chains[1].Id : AddRackChain(newTrack, rack, null);
                    device = SetRackChainInstrument(newTrack, rack, chain, "sampler", null, false);
                }
                LoadBranchSample(newTrack, device, files[n], null);
                SetDeviceParam(newTrack, device, "root_note", notes[n]);
                // Slots are note-major, as produced by SlotsOf, so the slot index splits into key
                // = n / layers and layer = n % layers. Reordering SlotsOf would mismatch the
                // samples and their zones.
                int key = n / layers.Count;
                int layer = n % layers.Count;
                // Key zones split halfway between neighbouring sampled notes. With keys 48, 60 and
                // 72, the middle key spans (48+60)/2+1 = 55 up to (60+72)/2 = 66, the first key
                // reaches down to 0 and the last up to 127, so every MIDI note maps to exactly one
                // key.
                int lowKey = key == 0 ? 0 : (keys[key - 1] + keys[key]) / 2 + 1;
                int highKey = key == keys.Count - 1 ? 127 : (keys[key] + keys[key + 1]) / 2;
                // Velocity layers are stacked upward, each ending at its own recorded velocity.
                // With layers 40 and 100, the first covers 1–40 and the second 41–127. The edges
                // only tile cleanly because the code reads them as ascending.
                int lowVelocity = layer == 0 ? 1 : layers[layer - 1] + 1;
                int highVelocity = layer == layers.Count - 1 ? 127 : layers[layer];
                SetRackChainZoneBounds(newTrack, rack, chain, lowKey, highKey, lowVelocity, highVelocity);
                RenameRackChain(newTrack, rack, chain,
                    layers.Count > 1 ? $"{ModularPatchNote(notes[n])} v{velocities[n]}" : ModularPatchNote(notes[n]));
            }
            return new AutoSampleResult(newTrack, rack, notes.Count, folder);
        }
    }

    /// <summary>A note's plain name; the velocity rides the slot's own name.</summary>
    private static string ModularPatchNote(int note) => ModularParamSpec.NoteName(note);

    /// <summary>
    /// The track drum-dependent features lock to: the nearest other track with a kick
    /// instrument, searched upward from this track and then below it, else the nearest drum
    /// rack with a sample on pad 0.
    /// </summary>
    internal ulong? KickTrackFor(ulong trackId)
    {
        var project = Project;
        int index = project.IndexOfTrack(trackId);
        // Tracks at or above this one are listed nearest first, then the tracks below it in order.
        // A track that is not found (index -1) searches the whole list from the top down.
        var candidates = project.Tracks
            .Take(Math.Max(0, index + 1)).Reverse()
            .Concat(project.Tracks.Skip(index + 1))
            .Where(t => !t.IsReturn && t.Id != trackId)
            .ToList();
        var kick = candidates.FirstOrDefault(t => t.Instrument?.Type == "kick");
        if (kick is null)
            return candidates.FirstOrDefault(t => t.Instrument is { Type: "drumrack" } inst
                && inst.PadSamples.ContainsKey(0))?.Id;
        return kick.Id;
    }
}
