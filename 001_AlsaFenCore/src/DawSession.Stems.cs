using System.Collections.Immutable;
using System.IO;
using System.Linq;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AlsaFen.Core.Stems;
using AlsaFen.Engine;

namespace AlsaFen.Core;

/// <summary>
/// Stem separation: splitting a clip's audio into its stems and landing each
/// as its own track; Strip Silence; the song structures store.
/// </summary>
public sealed partial class DawSession
{
    /// <summary>Reports a separation's 0–1 progress — how long it takes is the one
    /// thing the menu cannot say before it happens.</summary>
    public event Action<double>? StemSeparationProgress;

    /// <summary>The stem model, where one is installed — next to the app, and
    /// nowhere when the app ships without it or when an override names a
    /// missing file.</summary>
    public static string? StemModelPath
    {
        get
        {
            var overridePath = Environment.GetEnvironmentVariable(StemModelVariable);
            if (!string.IsNullOrEmpty(overridePath))
                return File.Exists(overridePath) ? Path.GetFullPath(overridePath) : null;
            var beside = Path.Combine(AppContext.BaseDirectory, "Models", "htdemucs.onnx");
            return File.Exists(beside) ? beside : null;
        }
    }

    /// <summary>Whether a clip can be split: a driver placed and a model on
    /// disk.</summary>
    public bool CanSeparateStems => StemSeparation is not null && StemModelPath is not null;

    /// <summary>Why it cannot, in plain language.</summary>
    public string StemsUnavailableReason => StemSeparation is null
        ? "Stem separation is not set up in this session."
        : "The stem model is not installed (Intel Macs have no stem separation).";

    /// <summary>Whether a separation is running — one at a time.</summary>
    public bool IsSeparatingStems => _stemRun is not null;

    /// <summary>Abandons a running separation — at its next block; the split in
    /// the project is untouched either way. Returns whether there was one.</summary>
    public bool CancelStemSeparation()
    {
        var run = _stemRun;
        if (run is null)
            return false;
        run.Cancel();
        return true;
    }

    /// <summary>
    /// Where a clip's source's stems cache — the file's path, size and change
    /// time name the folder, so the same audio is one cache whichever clip, take
    /// lane or channel of it asks. Size and time, not a content hash: the audio
    /// is a few hundred megabytes a minute, and hashing it would cost a
    /// noticeable beat every time a clip is asked about.
    /// </summary>
    internal static string StemFolder(AudioClipModel clip)
        => StemFolder(clip.SourceKey, clip.FilePath);

    /// <summary>Where a file's stems cache — the same identity rule as the clip
    /// form, for a file with no arrangement clip holding it.</summary>
    internal static string StemFolder(string sourceKey, string filePath)
    {
        var info = new FileInfo(filePath);
        var name = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{sourceKey}|{info.Length}|{info.LastWriteTimeUtc.Ticks}"))
            .AsSpan(0, 12));
        return Path.Combine(StemsFolder, name);
    }

    private static string StemFile(string folder, string stem)
        => Path.Combine(folder, stem.ToLowerInvariant() + ".wav");

    /// <summary>
    /// Splits a clip's audio into the requested stems: Separate Stems proper — a
    /// track per part, each a recoloured child of a Track Group, with the clip
    /// disabled behind them. Asking for no stems asks for every one.
    /// </summary>
    /// <remarks>
    /// Asynchronous and cancellable: the session takes the clip's loaded audio —
    /// or loads its file — and writes it to a float WAV, then runs
    /// <see cref="StemSeparation"/> on a temp folder beside the cache, which turns
    /// into the cache in one rename. When every stem is already cached, the cache
    /// serves straight away. The whole apply is one undo step.
    /// </remarks>
    /// <exception cref="ArgumentException">The clip has no readable audio, or a
    /// stem name is unknown.</exception>
    /// <exception cref="InvalidOperationException">A separation is already
    /// running.</exception>
    public async Task<StemSeparationResult> SeparateStemsAsync(
        ulong trackId, ulong clipId, IReadOnlyCollection<string>? stems = null,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        var clip = RequireAudioClip(trackId, clipId);
        // Names match case-insensitively and come back in the splitter's canonical spelling and
        // order; duplicates collapse, so "bass, Bass" yields one Bass track.
        var wanted = (stems?.Count > 0 ? stems : StemSplitter.Names).Select(s =>
                StemSplitter.Names.FirstOrDefault(n => n.Equals(s?.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"Unknown stem “{s}”: choose {string.Join(", ", StemSplitter.Names)}."))
            .Distinct()
            .OrderBy(s => StemSplitter.Names.ToList().IndexOf(s)).ToList();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Runs or reuses the separation before anything touches the project, so a failure or
        // cancel here leaves the arrangement unchanged.
        var (folder, cached) = await EnsureStemsAsync(clip, progress, cancel);
        var (newTrack, stemTracks) = ApplyStems(trackId, clipId, wanted
            .Select(s => (s, StemFile(folder, s))).ToList());
        return new StemSeparationResult(trackId, clipId, newTrack, stemTracks,
            cached, watch.Elapsed.TotalSeconds);
    }

    /// <summary>
    /// The clip's cached stems' folder, separating first when they are not there
    /// — with whether they were, for the log's line about what just happened.
    /// Never more than one separation at a time: a second one is refused.
    /// </summary>
    /// <param name="cancel">Stops the separation at its next block, with nothing
    /// applied and the cache untouched.</param>
    private Task<(string Folder, bool Cached)> EnsureStemsAsync(
        AudioClipModel clip, IProgress<double>? progress, CancellationToken cancel)
    {
        if (!File.Exists(clip.FilePath))
            throw new ArgumentException("The clip's file is missing: " + clip.FilePath);
        return EnsureStemsAsync(StemFolder(clip), () => (SourceSample(clip), false), progress, cancel);
    }

    /// <summary>
    /// A library file's cached stems — shared with a clip holding the same
    /// audio (same path, size and change time).
    /// </summary>
    /// <exception cref="ArgumentException">No such file.</exception>
    internal Task<(string Folder, bool Cached)> EnsureFileStemsAsync(
        string path, IProgress<double>? progress, CancellationToken cancel)
    {
        if (!File.Exists(path))
            throw new ArgumentException("The file is missing: " + path);
        return EnsureStemsAsync(StemFolder(path, path), () => FileSample(path), progress, cancel);
    }

    /// <summary>The wav paths of a cached folder, in the stems' order.</summary>
    internal static IReadOnlyList<string> StemFiles(string folder)
    {
        var list = new List<string>();
        list.AddRange(StemSplitter.Names.Select(n => StemFile(folder, n)));
        return list;
    }

    private async Task<(string Folder, bool Cached)> EnsureStemsAsync(
        string folder, Func<((ulong Id, SampleInfo Info) Sample, bool Temporary)> sampleOf,
        IProgress<double>? progress, CancellationToken cancel)
    {
        if (_stemRun is not null)
            throw new InvalidOperationException("Stems are being separated already: wait for it or cancel it.");
        // Complete or not at all: a finished cache is every stem's wav, which the
        // rename lands as a whole — a part missing means the folder is not ours.
        var cached = StemSplitter.Names.All(s => File.Exists(StemFile(folder, s)));
        if (!cached)
        {
            var isolation = StemSeparation
                ?? throw new InvalidOperationException(StemsUnavailableReason);
            var model = StemModelPath
                ?? throw new InvalidOperationException(StemsUnavailableReason);
            // Read before the work folder exists, so a failure inside it names the
            // audio rather than the run.
            var (sample, temporary) = sampleOf();
            // Only a sample this run loaded itself is released; one already held by the session
            // stays loaded.
            var released = !temporary;
            // Called from two finally blocks; the flag makes the second call do nothing.
            void Release()
            {
                if (released)
                    return;
                released = true;
                Samples.Engine.ReleaseSample(sample.Id);
            }
            using var run = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // Set only after the sample is read and validation passed, so a thrown error above
            // never leaves a stale run marked as active.
            _stemRun = run;
            var token = run.Token;
            var report = new Progress(
                p => StemSeparationProgress?.Invoke(Math.Clamp(p, 0d, 1d)));
            // A unique work folder per run, beside the cache so the final move stays on one
            // volume; 8 hex characters of a GUID.
            var work = folder + ".work-" + Guid.NewGuid().ToString("N")[..8];
            try
            {
                Directory.CreateDirectory(work);
                var source = Path.Combine(work, "source.wav");
                try
                {
                    await Task.Run(() => WriteSourceWav(sample, source, token), token);
                }
                finally
                {
                    // The engine sample is needed only to write the WAV, so it is freed before the
                    // long separation starts.
                    Release();
                }
                await isolation.RunAsync(new StemJob(source, work, model, 0), report, token);
                // Stem WAVs land only for stems that exist; a missing one reads as
                // silence on its track, never a missing track.
                File.Delete(source);
                // A partial folder from an earlier run is replaced whole rather than merged.
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                Directory.Move(work, folder);
            }
            finally
            {
                Release();
                _stemRun = null;
                // Reached on failure or cancel; on success the move has already taken the work
                // folder away.
                if (Directory.Exists(work))
                {
                    try { Directory.Delete(work, true); }
                    catch (IOException) { }  // a reader still holds it
                }
            }
        }
        // A caller cancelling after a cached hit, or after a run that finished, still gets
        // cancellation rather than a result.
        cancel.ThrowIfCancellationRequested();
        progress?.Report(1);
        return (folder, cached);
    }

    /// <summary>The sample for a source clip — the one already loaded, or the
    /// clip's file loaded now.</summary>
    private (ulong Id, SampleInfo Info) SourceSample(AudioClipModel clip)
    {
        if (Samples.TryGet(clip, out var sample))
            return sample;
        // Edited audio is rendered into a loaded sample; loading the raw file would separate the
        // unedited audio.
        if (clip.SampleEdits.Count > 0)
            throw new ArgumentException("The clip's edited audio is still loading: try again in a moment.");
        try
        {
            return Samples.Load(clip.FilePath);
        }
        catch (EngineException ex)
        {
            throw new ArgumentException("The clip's audio cannot be read: " + ex.Detail);
        }
    }

    /// <summary>A file's sample — the one already loaded, or loaded straight into
    /// the engine for this run.</summary>
    /// <returns>The sample, and whether the run must release it afterwards.</returns>
    private ((ulong, SampleInfo), bool) FileSample(string path)
    {
        if (Samples.TryGet(path, out var sample))
            return (sample, false);
        try
        {
            var id = Samples.Engine.LoadSampleFile(Path.GetFullPath(path));
            return ((id, Samples.Engine.GetSampleInfo(id)), true);
        }
        catch (EngineException ex)
        {
            throw new ArgumentException("The file cannot be read: " + ex.Detail);
        }
    }

    /// <summary>Writes a sample's audio as the stereo float WAV the separator
    /// reads, mono doubled to both sides.</summary>
    /// <remarks>
    /// Blocks: the caller runs it on the thread pool.
    /// </remarks>
    private void WriteSourceWav(
        (ulong Id, SampleInfo Info) sample, string path, CancellationToken cancel)
    {
        var engine = Samples.Engine;
        var frames = (long)sample.Info.Frames;
        // The WAV is always stereo: mono becomes both sides and channels past two are ignored.
        var channels = Math.Clamp(sample.Info.Channels, 1, 2);
        // A zero sample rate is written as 1 so the header stays valid.
        using var wav = new FloatWavWriter(path, Math.Max(1, sample.Info.SampleRate));
        var left = new float[65_536];
        var right = new float[65_536];
        for (long at = 0; at < frames;)
        {
            cancel.ThrowIfCancellationRequested();
            var block = (int)Math.Min(left.Length, frames - at);
            engine.ReadFrames(sample.Id, 0, at, left.AsSpan(0, block));
            if (channels == 2)
                engine.ReadFrames(sample.Id, 1, at, right.AsSpan(0, block));
            else
                left.AsSpan(0, block).CopyTo(right);
            wav.Write(left.AsSpan(0, block), right.AsSpan(0, block));
            // Advancing by the full buffer is safe: only the last block is short, and it ends the
            // loop.
            at += left.Length;
        }
    }

    private static string StemColor(string stem) => stem switch
    {
        "Drums" => TrackColors.Palette[2],
        "Bass" => TrackColors.Palette[6],
        "Other" => TrackColors.Palette[9],
        _ => TrackColors.Palette[4],
    };

    /// <summary>
    /// One undo step: one audio track per stem, each recoloured, named for its
    /// stem and gathered into one Track Group named after the clip and
    /// <i>Stems</i>, placed below the clip's track; each holds its stem's audio
    /// file as one clip at the source clip's position, its audio edits dropped;
    /// the source clip disabled behind them.
    /// </summary>
    /// <exception cref="ArgumentException">The clip is not an Arrangement
    /// audio clip.</exception>
    internal (ulong GroupTrackId, IReadOnlyList<StemTrack> Tracks) ApplyStems(
        ulong trackId, ulong clipId, IReadOnlyList<(string Stem, string Path)> files)
    {
        var clip = RequireAudioClip(trackId, clipId);
        using (BeginUndoGroup(SeparateStemsLabel))
        {
            // The stem tracks go right below the source track and its children.
            var index = Project.IndexOfTrack(Project.Subtree(trackId).Last().Id) + 1;
            var tracks = new List<StemTrack>();
            foreach (var (stem, path) in files)
            {
                var newTrack = CreateTrack(TrackType.Audio, index++);
                RenameTrack(newTrack, stem);
                SetTrackColor(newTrack, StemColor(stem));
                var stemId = Project.NextClipId;
                // Copying the source clip keeps its position, length and timing; the stem file
                // replaces its audio and its edits are dropped because they belonged to the old
                // file.
                var stemClip = clip with
                {
                    Id = stemId,
                    Name = clip.Name + " " + stem,
                    FilePath = path,
                    Enabled = true,
                    SampleEdits = [],
                    VariAudio = false,
                    VariAudioSegments = [],
                    Color = null,
                };
                PlaceClip(newTrack, stemClip, SeparateStemsLabel);
                tracks.Add(new StemTrack(stem, newTrack, stemId, path));
            }
            // Grouping comes after every stem track exists, so the group wraps exactly these
            // tracks.
            var group = GroupTracks([.. tracks.Select(m => m.TrackId)]);
            RenameTrack(group, clip.Name + " Stems");
            // Disabled rather than deleted, so the original stays available and comes back with
            // the one undo.
            SetClipEnabled(trackId, clipId, false);
            if (tracks.Count > 0)
                SelectClip(tracks[0].TrackId, tracks[0].ClipId);
            return (group, tracks);
        }
    }

    /// <summary>
    /// An audio clip's level in dB along the timeline, one reading per 5 ms of
    /// playback, with the beats each reading spans — cached for the last clip,
    /// tempo and tempo map.
    /// </summary>
    /// <exception cref="ArgumentException">The file cannot be read.</exception>
    private (float[] Envelope, double BeatsPerFrame) SilenceEnvelope(AudioClipModel audio)
    {
        var tempo = Project.Tempo;
        var map = Project.TempoMap;
        // The cache keys on the clip record itself and the tempo map instance, so any edit that
        // produces a new record or map misses it.
        if (_silenceEnvelope is { } cached && ReferenceEquals(cached.Item1, audio)
            && cached.Item2 == tempo && ReferenceEquals(cached.Item3, map))
            return (cached.Item4, cached.Item5);
        var (id, info) = Samples.Load(audio);
        if (info.Frames == 0 || info.SampleRate <= 0)
            throw new ArgumentException("The clip's audio could not be read.");
        const double resolution = 0.005;            // seconds per reading
        // At 120 BPM one 5 ms reading spans 0.005 × 120 / 60 = 0.01 beats.
        var grid = resolution * tempo / 60d;        // beats per reading
        // Readings needed to cover the clip, at least one; the small epsilon keeps an exact
        // multiple from rounding up an extra reading.
        var clipSeconds = Math.Max(1, (int)Math.Ceiling(audio.Length / grid - 1e-9));
        // One more boundary than readings: reading i spans source seconds between entries i and
        // i+1, which can run backwards for reversed or warped playback, hence Min and Max below.
        var sourceFrames = new double[clipSeconds + 1];
        for (var i = 0; i <= clipSeconds; i++)
            sourceFrames[i] = map.PlaybackSourceSeconds(audio,
                Math.Min(i * grid, audio.Length), tempo);
        var rate = info.SampleRate;
        var first = Math.Clamp((long)Math.Floor(sourceFrames.Min() * rate), 0, (long)info.Frames);
        var last = Math.Clamp((long)Math.Ceiling(sourceFrames.Max() * rate), first, (long)info.Frames);
        // One window per millisecond of source audio: 48 kHz gives 48 frames; rates under 1 kHz
        // still get a one-frame window.
        var window = Math.Max(1, info.SampleRate / 1000);
        // Windows covering the read span, rounded up, plus one so a frame index equal to the span
        // still has a slot.
        var windowCount = (int)((last - first + window - 1) / window) + 1;
        var peaks = new float[windowCount];
        var data = new float[window * 256];
        for (var ch = 0; ch < Math.Max(1, info.Channels); ch++)
            for (var at = first; at < last;)
            {
                var got = Samples.Engine.ReadFrames(id, ch, at,
                    data.AsSpan(0, (int)Math.Min(data.Length, last - at)));
                for (var i = 0; i < got; i++)
                {
                    // Window index relative to the first frame read; with a 1 ms window at 48 kHz,
                    // frame first+1500 lands in window 1.
                    var w = (int)((at - first + i) / window);
                    var a = Math.Abs(data[i]);
                    if (a > peaks[w]) peaks[w] = a;
                }
                // A zero-frame read ends this channel's loop; the inner loop above already ran
                // over nothing, so no window is touched.
                if (got <= 0) break;
                at += data.Length;
            }
        var gain = (float)audio.GainDb;
        var envelope = new float[clipSeconds];
        for (var i = 0; i < clipSeconds; i++)
        {
            // The reading's source span, converted to peak windows and clamped into the array so a
            // boundary at the very end still maps to the last window.
            var lo = (int)Math.Clamp((Math.Min(sourceFrames[i], sourceFrames[i + 1]) * rate - first) / window, 0, peaks.Length - 1);
            var hi = (int)Math.Clamp(Math.Ceiling((Math.Max(sourceFrames[i], sourceFrames[i + 1]) * rate - first) / window) - 1, lo, peaks.Length - 1);
            var peak = 0f;
            for (var w = lo; w <= hi; w++)
                peak = Math.Max(peak, peaks[w]);
            // The tiny offset keeps digital silence from taking the log of zero; the clip's gain
            // shifts every reading alike.
            envelope[i] = 20f * MathF.Log10(peak + 1e-9f) + gain;
        }
        _silenceEnvelope = (audio, tempo, map, envelope, grid);
        return (envelope, grid);
    }

    /// <summary>
    /// Reads a clip's silences: its level envelope, and the sounding regions the
    /// options would keep, in beats on the timeline — exactly what Strip Silence
    /// cuts the clip into.
    /// </summary>
    /// <exception cref="ArgumentException">The clip is not an audio clip, or its
    /// file cannot be read.</exception>
    public SilenceAnalysis AnalyzeSilence(ulong trackId, ulong clipId, StripSilenceOptions options)
    {
        options = options.Validated();
        var clip = RequireClip(trackId, clipId) as AudioClipModel
            ?? throw new ArgumentException("Strip Silence needs an Arrangement audio clip.");
        var (envelope, grid) = SilenceEnvelope(clip);
        var gaps = SilenceDetector.Regions(envelope, 0.005, options);
        var beatsPerSecond = Project.Tempo / 60d;
        var cuts = new List<(double Start, double End)>();
        foreach (var (gapStart, gapEnd) in gaps)
        {
            // Regions arrive in seconds from the clip start and are mapped to beats with the
            // project tempo, clipped to the clip's end.
            var start = clip.Start + Math.Min(gapStart * beatsPerSecond, clip.Length);
            var end = clip.Start + Math.Min(gapEnd * beatsPerSecond, clip.Length);
            // Regions shorter than 0.0625 beats, a sixty-fourth note at four beats to the bar, are
            // widened.
            if (end - start < 0.0625)
            {
                // A too-short region widens to the minimum length, clamped to the
                // clip, then slides back inside it.
                end = Math.Min(clip.End, start + 0.0625);
                start = Math.Max(clip.Start, end - 0.0625);
            }
            // Regions that now touch or overlap the previous one merge, so the cuts never overlap.
            if (cuts.Count > 0 && start <= cuts[^1].End)
                cuts[^1] = (cuts[^1].Start, Math.Max(cuts[^1].End, end));
            else
                cuts.Add((start, end));
        }
        return new SilenceAnalysis(envelope, grid, cuts, clip.Start, clip.Length);
    }

    /// <summary>
    /// Strip Silence, one undo step: cuts each audio clip into its sounding
    /// regions — the first piece keeps the clip's id, inner cut edges fade over
    /// the options' fade length, and with Close Gaps the pieces close up. Returns
    /// the resulting clips' ids, which end up selected.
    /// </summary>
    /// <exception cref="ArgumentException">No Arrangement audio clip was given,
    /// or none holds any silence.</exception>
    public IReadOnlyList<ulong> StripSilence(IEnumerable<(ulong TrackId, ulong ClipId)> clips,
        StripSilenceOptions options)
    {
        options = options.Validated();
        var targets = clips.Distinct().Where(k => Project.FindTrack(k.TrackId)?.FindClip(k.ClipId)
            is AudioClipModel).ToList();
        if (targets.Count == 0)
            throw new ArgumentException("Strip Silence needs an Arrangement audio clip.");
        // Ids are handed out from one counter across all clips, and stored back once so every new
        // piece is unique.
        var nextId = Project.NextClipId;
        var replaced = new Dictionary<(ulong, ulong), List<ClipModel>>();
        foreach (var key in targets)
        {
            var original = (AudioClipModel)Project.FindTrack(key.TrackId)!.FindClip(key.ClipId)!;
            var analysis = AnalyzeSilence(key.TrackId, key.ClipId, options);
            // A single region covering the whole clip, within a tiny tolerance, means nothing to
            // cut.
            if (analysis.Regions.Count == 1 && analysis.Regions[0].Start <= original.Start + 1e-9
                && analysis.Regions[0].End >= original.End - 1e-9)
                continue;  // no silence in this clip: nothing to cut
            var fadeBeats = options.FadeMs / 1000d / original.SecondsPerBeat(Project.Tempo);
            var parts = new List<ClipModel>();
            var playableStart = original.Start;      // where the next piece starts when gaps close
            foreach (var (gapStart, gapEnd) in analysis.Regions)
            {
                if (original.Slice(gapStart, gapEnd, Project.Tempo, Project.TempoMap)
                    is not AudioClipModel slice) continue;
                // The fade is capped at a quarter of the piece so both fades fit in very short
                // pieces.
                var ramp = Math.Min(fadeBeats, slice.Length / 4);
                var piece = slice with
                {
                    // The first piece keeps the original id.
                    Id = parts.Count == 0 ? original.Id : nextId++,
                    Start = options.CloseGaps ? playableStart : slice.Start,
                    FadeIn = gapStart <= original.Start + 1e-9 ? slice.FadeIn
                        : Math.Max(Math.Min(slice.FadeIn, slice.Length / 2), ramp),
                    FadeOut = gapEnd >= original.End - 1e-9 ? slice.FadeOut
                        : Math.Max(Math.Min(slice.FadeOut, slice.Length / 2), ramp),
                };
                playableStart += piece.Length;
                parts.Add(piece);
            }
            replaced[key] = parts;
        }
        if (replaced.Count == 0)
            throw new ArgumentException("No silence found: lower the threshold or the minimum silence.");
        // All clips change in one project update, so the whole operation is a single undo step.
        Update(project => project with
        {
            Tracks = MapTracks(project.Tracks, track =>
                replaced.Keys.All(k => k.Item1 != track.Id) ? track : track with
                {
                    Clips = track.Clips
                        .RemoveAll(c => replaced.ContainsKey((track.Id, c.Id)))
                        .AddRange(replaced.Where(r => r.Key.Item1 == track.Id).SelectMany(r => r.Value))
                        .OrderBy(c => c.Start).ToImmutableList(),
                }),
            NextClipId = nextId,
        }, "Strip Silence");
        // Clips with no silence are still selected alongside the new pieces.
        var outcome = replaced.SelectMany(r => r.Value.Select(c => (r.Key.Item1, c.Id)))
            .Concat(targets.Where(k => !replaced.ContainsKey(k))).ToList();
        SelectClips(outcome);
        return [.. outcome.Select(k => k.Item2)];
    }

    /// <summary>The song structures store: structures.json beside the
    /// templates.</summary>
    public SongStructureStore Structures => new(Path.Combine(Templates.Root, "structures.json"));
}
