using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Globalization;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using AlsaFen.Core.Editing;
using System.Collections.Concurrent;

namespace AlsaFen.Core;

/// <summary>
/// The engine's loaded samples, cached per full path, together with cached
/// analyses of files and clips: pitch, level, loudness, beat grids,
/// embeddings, hitpoints, pitch segments and fit previews. Files stay loaded
/// for the library's lifetime; edited renders are dropped through
/// RetainEdited. Failed background loads are retried after a fixed delay.
/// </summary>
public sealed class SampleLibrary
{
    private readonly ConcurrentDictionary<string, Lazy<Task<AudioAnalysis?>>> _analyses = new(StringComparer.Ordinal);
    private int _analysisRevision;
    public int AnalysisRevision => Volatile.Read(in _analysisRevision);
    public AudioAnalysis? Analysis(string path) => Ready(_analyses, Path.GetFullPath(path));
    public Task<AudioAnalysis?> AnalyzeAsync(string path)
    {
        var full = Path.GetFullPath(path);
        return Cached(_analyses, full, () => Task.Run(() =>
        {
            try { return AnalyzeFile(Load(full)); }
            catch (Exception ex) when (ex is EngineException or IOException or ObjectDisposedException) { return null; }
            finally { Interlocked.Increment(ref _analysisRevision); }
        }), forgetNull: true);
    }
    internal static Task<T> Cached<T>(ConcurrentDictionary<string, Lazy<Task<T>>> cache,
        string key, Func<Task<T>> start, bool forgetNull = false)
    {
        // Captured by the continuation so it removes only this exact entry; a newer entry added
        // under the same key after removal is left alone.
        Lazy<Task<T>> entry = null!;
        // GetOrAdd may build several Lazy wrappers under contention, but only the stored one is
        // ever evaluated, so start runs once per cached entry.
        entry = cache.GetOrAdd(key, _ => new Lazy<Task<T>>(() =>
        {
            var task = start();
            task.ContinueWith(t =>
            {
                // Faulted, cancelled or (with forgetNull) null results are evicted so the next
                // call starts afresh; successful results stay cached for the library's lifetime.
                if (!t.IsCompletedSuccessfully || (forgetNull && t.Result is null))
                    if (entry is not null) cache.TryRemove(new KeyValuePair<string, Lazy<Task<T>>>(key, entry));
            }, TaskScheduler.Default);
            return task;
        }));
        return entry.Value;
    }
    internal static T? Ready<T>(ConcurrentDictionary<string, Lazy<Task<T>>> cache, string key) where T : class =>
        cache.TryGetValue(key, out var entry) && entry.IsValueCreated && entry.Value.IsCompletedSuccessfully ? entry.Value.Result : null;
    private AudioAnalysis AnalyzeFile((ulong Id, SampleInfo Info) sample)
    {
        var chunk = new float[65536];
        var power = new double[sample.Info.Channels];
        for (var channel = 0; channel < power.Length; channel++)
            for (var frame = 0L; frame < (long)sample.Info.Frames; frame += chunk.Length)
                for (int count = Engine.ReadFrames(sample.Id, channel, frame, chunk), i = 0; i < count; i++)
                    power[channel] += (double)chunk[i] * chunk[i];
        // Mean square over every frame of every channel; Math.Max keeps an empty file from
        // dividing by zero.
        var rms = Math.Sqrt(power.Sum() / Math.Max(1, (long)sample.Info.Frames * power.Length));
        // Below about -100 dBFS no pitch is attempted; a fully silent file reports negative
        // infinity.
        if (rms < 1e-5) return new(null, 0, rms > 0 ? 20 * Math.Log10(rms) : double.NegativeInfinity);
        var loudest = Array.IndexOf(power, power.Max());
        // Decimation factor keeping the analysed rate near 12 kHz or above: 48000 Hz gives 4,
        // 44100 Hz gives 3, rates under 24000 Hz give 1.
        var stride = Math.Max(1, sample.Info.SampleRate / 12000);
        // 4096 decimated samples per window, capped by the 65536-float chunk.
        var window = Math.Min(65536, 4096 * stride);
        var classes = new double[12];
        var candidates = new List<(int Note, double Energy, double Confidence)>();
        for (var part = 0; part < 12; part++)
        {
            // Twelve windows spread evenly from the start to the end of the file; part 11 ends
            // exactly at the last frame. Short files clamp to start 0.
            var start = (long)Math.Max(0, ((long)sample.Info.Frames - window) * part / 11.0);
            // Integer division drops any trailing frames that do not fill a whole stride.
            var count = Engine.ReadFrames(sample.Id, loudest, start, chunk.AsSpan(0, window)) / stride;
            var decimated = new float[count];
            double energySum = 0;
            for (var i = 0; i < count; i++)
            {
                for (var j = 0; j < stride; j++) decimated[i] += chunk[i * stride + j] / stride;
                energySum += (double)decimated[i] * decimated[i];
            }
            var estimate = DetectPitch(decimated, sample.Info.SampleRate / (double)stride);
            if (estimate.Note is { } note && energySum >= 1e-6)
            {
                // Each window votes for its pitch class with its RMS scaled by detection
                // confidence.
                var window_energy = Math.Sqrt(energySum / decimated.Length) * estimate.Confidence;
                classes[note % 12] += window_energy;
                candidates.Add((note, window_energy, estimate.Confidence));
            }
        }
        var dominant = Array.IndexOf(classes, classes.Max());
        // Share of the winning pitch class in all votes; 0 when no window produced a note.
        var confidence = classes.Sum() > 0 ? classes[dominant] / classes.Sum() : 0;
        // With no candidate in the dominant class this is the default tuple, note 0 and confidence
        // 0, so the reported confidence becomes 0.
        var candidate = candidates.Where(p => p.Note % 12 == dominant).OrderByDescending(p => p.Energy).FirstOrDefault();
        // A note is reported only when at least 55 % of the weighted votes agree on its pitch
        // class.
        return new(confidence >= 0.55 ? candidate.Note : null, confidence * candidate.Confidence,
            20 * Math.Log10(rms));
    }
    /// <summary>
    /// MIDI note of a mono waveform's fundamental, from squared differences
    /// at each lag normalized by their running mean. The first lag below the
    /// threshold is followed down to its local minimum, parabolically refined
    /// and converted to a note.
    /// Pure: returns a null note when no pitch between 40 Hz and 1800 Hz is
    /// found (zero confidence) or when the found one is not reliable.
    /// </summary>
    public static (int? Note, double Confidence) DetectPitch(ReadOnlySpan<float> samples, double rate)
    {
        // Longest lag is 40 Hz worth of samples but never more than half the input, so every lag
        // compares the same number of pairs.
        var maximum = Math.Min(samples.Length / 2, (int)(rate / 40));
        var minimum = Math.Max(2, (int)(rate / 1800));
        if (maximum <= minimum + 1) return (null, 0);
        var difference = new double[maximum + 1];
        var normalized = new double[maximum + 1];
        // Same pair count for every lag keeps the differences comparable.
        var pairs = samples.Length - maximum;
        double energy = 0;
        for (var delta = 1; delta <= maximum; delta++)
        {
            double squared = 0;
            for (var i = 0; i < pairs; i++)
            {
                var difference_sample = samples[i] - samples[i + delta];
                squared += (double)difference_sample * difference_sample;
            }
            difference[delta] = squared;
            energy += squared;
            // Cumulative mean normalisation: each difference divided by the mean of all
            // differences up to that lag. Values fall well below 1 at a period.
            normalized[delta] = energy > 1e-12 ? squared * delta / energy : 1;
        }
        var lag = -1;
        for (var delta = minimum; delta < maximum; delta++)
        {
            // 0.12 is the absolute threshold a lag must drop under to count as a period.
            if (normalized[delta] >= .12) continue;
            lag = delta;
            while (lag + 1 <= maximum && normalized[lag + 1] < normalized[lag]) lag++;
            break;
        }
        if (lag < 0) return (null, 0);
        var refined = (double)lag;
        if (lag > 1 && lag < maximum)
        {
            var denominator = difference[lag - 1] - 2 * difference[lag] + difference[lag + 1];
            if (Math.Abs(denominator) > 1e-12)
                refined += Math.Clamp(.5 * (difference[lag - 1] - difference[lag + 1]) / denominator, -.5, .5);
        }
        // Lag to frequency to MIDI: at 12000 Hz a lag of 27.27 samples is 440 Hz, note 69.
        var midi = 69 + 12 * Math.Log2(rate / refined / 440);
        var confidence = 1 - normalized[lag];
        // Out of MIDI range or confidence under 0.85 still returns the confidence so callers can
        // weigh it.
        return midi is >= 0 and <= 127 && confidence >= .85
            ? ((int)Math.Round(midi), confidence)
            : (null, confidence);
    }
    /// <summary>
    /// RMS level in dBFS (negative infinity for silence) of a clip's audible
    /// rendering: the edited source over the clip's source range with gain,
    /// envelope and linear fades, reversed if need be. Each frame is weighted
    /// by the timeline time it occupies, so warped clips are measured as heard.
    /// </summary>
    public Task<double> ClipRmsAsync(AudioClipModel clip, double tempo) => Task.Run(() =>
    {
        var sample = Load(clip);
        // A source range may extend past either file edge; frames outside the
        // file contribute nothing.
        var first = Math.Max(0, Math.Min(clip.SourceSeconds(0, tempo), clip.SourceSeconds(clip.Length, tempo)));
        // A reversed range is read in ascending order; clamped to first so an empty range
        // measures nothing instead of going negative.
        var last = Math.Max(first, Math.Max(clip.SourceSeconds(0, tempo), clip.SourceSeconds(clip.Length, tempo)));
        var from = Math.Max(0L, (long)Math.Floor(first * sample.Info.SampleRate));
        var to = Math.Min((long)sample.Info.Frames, (long)Math.Ceiling(last * sample.Info.SampleRate));
        // Timeline seconds per beat, to weight each frame by the time it occupies.
        var beatSeconds = 60 / tempo;
        var chunk = new float[65536];
        double sum = 0;
        for (var channel = 0; channel < sample.Info.Channels; channel++)
            for (var start = from; start < to; start += chunk.Length)
                for (int n = Engine.ReadFrames(sample.Id, channel,
                         start, chunk.AsSpan(0, (int)Math.Min(chunk.Length, to - start))), i = 0; i < n; i++)
                {
                    // Frame centre in source seconds, used to place the frame on the clip's beat
                    // axis.
                    var time = (start + i + 0.5) / sample.Info.SampleRate;
                    var beat = clip.IsWarped
                        ? WarpMath.Beat(clip.WarpMarkers, time)
                        : (time - clip.SourceStart) / clip.SecondsPerBeat(tempo);
                    var beatEnd = clip.IsWarped
                        ? WarpMath.Beat(clip.WarpMarkers, time + 1.0 / sample.Info.SampleRate)
                        : beat + 1.0 / sample.Info.SampleRate / clip.SecondsPerBeat(tempo);
                    // Timeline seconds this one frame occupies; summing weights over the clip
                    // gives its duration, matching the divisor below.
                    var weight = Math.Max(0, beatEnd - beat) * beatSeconds;
                    if (clip.Reverse) beat = clip.Length - beat;  // covers the same range backwards
                    if (beat < 0 || beat > clip.Length) continue;
                    var gain = Decibels.ToGain(clip.GainDb) * Decibels.ToGain(clip.EnvelopeDb(beat));
                    if (clip.FadeIn > 0) gain *= (float)Math.Min(1, beat / clip.FadeIn);
                    if (clip.FadeOut > 0) gain *= (float)Math.Min(1, (clip.Length - beat) / clip.FadeOut);
                    sum += (double)chunk[i] * chunk[i] * gain * gain * weight;
                }
        // Time-weighted mean square per channel; the 1e-12 floor guards a zero-length clip.
        var rms = Math.Sqrt(sum / Math.Max(1e-12, clip.DurationSeconds(tempo) * sample.Info.Channels));
        return rms > 1e-10 ? 20 * Math.Log10(rms) : double.NegativeInfinity;
    });
    /// <summary>
    /// Gated loudness in dB of the clip's edited source over its source range:
    /// power in 400 ms blocks averaged over channels, blocks below -70 dB and
    /// blocks more than 20 dB under the mean dropped (as in EBU R128, without
    /// K-weighting), plus the clip's gain. Cached per source and range.
    /// Negative infinity for silence.
    /// </summary>
    public double ClipLoudnessDb(AudioClipModel clip, double tempo)
    {
        var from = clip.SourceSeconds(0, tempo);
        var to = clip.SourceSeconds(clip.Length, tempo);
        // Reversed clips give a descending range; swapping makes the cache key and read range
        // direction-free.
        if (to < from) (from, to) = (to, from);
        // Round-trip formatting so clips with nearly equal ranges never share an entry. Gain is
        // added outside the cache, so a gain change reuses it.
        var key = string.Join('|', clip.SourceKey, from.ToString("R"), to.ToString("R"));
        return _loudness.GetOrAdd(key, _ =>
        {
            var sample = Load(clip);
            var rate = sample.Info.SampleRate;
            var first = Math.Max(0L, (long)Math.Floor(from * rate));
            var end = Math.Min((long)sample.Info.Frames, (long)Math.Ceiling(to * rate));
            if (end <= first) return double.NegativeInfinity;
            const double BlockSeconds = 0.4;
            var block = Math.Max(1, (int)(BlockSeconds * rate));
            // Ceiling division: a partial last block gets its own slot.
            var power = new double[(end - first + block - 1) / block];
            var chunk = new float[65536];
            for (var channel = 0; channel < sample.Info.Channels; channel++)
                for (var start = first; start < end; start += chunk.Length)
                    for (int n = Engine.ReadFrames(sample.Id, channel,
                             start, chunk.AsSpan(0, (int)Math.Min(chunk.Length, end - start))), i = 0; i < n; i++)
                        power[(start - first + i) / block] += (double)chunk[i] * chunk[i];
            // The last block is normalised by its actual frame count, not the full block size.
            var powers = power.Select((e, i) => e / (Math.Min(block, end - first - (long)i * block)
                * Math.Max(1, sample.Info.Channels)))
                .Where(p => p > 1e-7).ToArray();
            if (powers.Length == 0) return double.NegativeInfinity;
            // Relative gate 20 dB (a factor of 100 in power) under the mean of the absolutely
            // gated blocks.
            var gate = powers.Average() * 0.01;
            var kept = powers.Where(p => p >= gate).ToArray();
            return 10 * Math.Log10(kept.Average());
        }) + clip.GainDb;
    }
    private readonly ConcurrentDictionary<string, double> _loudness = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, BeatAnalysis> _grids = new(StringComparer.Ordinal);
    /// <summary>
    /// Beat grid of a loaded sample over a span of its seconds; cached per
    /// file and span.
    /// </summary>
    public BeatGrid? BeatGrid(string path, double fromSeconds, double spanSeconds)
        => BeatAnalysis(path, fromSeconds, spanSeconds)?.Grid;
    public BeatAnalysis? BeatAnalysis(string path, double fromSeconds, double spanSeconds)
    {
        // Keyed by full path and exact span; different spans of one file are analysed separately.
        var key = string.Join('|', Path.GetFullPath(path), fromSeconds.ToString("R"),
            spanSeconds.ToString("R"));
        return _grids.GetOrAdd(key, _ =>
        {
            var sample = Load(path);
            return Editing.BeatDetection.Analyze(Engine, sample.Id, sample.Info, fromSeconds,
                fromSeconds + spanSeconds);
        });
    }
    private readonly ConcurrentDictionary<string, Lazy<Task<SampleEmbedding?>>> _embeddings = new(StringComparer.Ordinal);
    public SampleEmbedding? Embedding(string path) => Ready(_embeddings, Path.GetFullPath(path));
    public Task<SampleEmbedding?> EmbeddingAsync(string path)
    {
        var full = Path.GetFullPath(path);
        return Cached(_embeddings, full, () => Task.Run(() =>
        {
            try
            {
                // Load throws from inside the task; the filter turns those failures into a null
                // result, which Cached then forgets.
                var sample = Load(Path.GetFullPath(path));
                return SampleSimilarity.ExtractEmbedding(Engine, sample.Id, sample.Info);
            }
            catch (Exception ex) when (ex is EngineException or IOException or ObjectDisposedException)
            { return null; }
        }), forgetNull: true);
    }
    public async Task<IReadOnlyList<(string Path, double Similarity)>> FindSimilarSamplesAsync(
        string targetPath,
        IEnumerable<string> candidatePaths,
        int maxResults = 100,
        double minSimilarity = 0.25)
    {
        var targetEmbedding = await EmbeddingAsync(targetPath);
        if (targetEmbedding is null) return [];

        var fullTarget = Path.GetFullPath(targetPath);
        // Duplicates and the target itself are removed before any embedding is requested.
        var candidates = candidatePaths
            .Select(p => Path.GetFullPath(p))
            .Distinct(StringComparer.Ordinal)
            .Where(p => !string.Equals(p, fullTarget, StringComparison.Ordinal))
            .ToList();

        var matches = new ConcurrentBag<(string Path, double Similarity)>();
        // All candidate embeddings are requested at once; each starts its own background task
        // through the cache.
        await Task.WhenAll(candidates.Select(async path =>
        {
            try
            {
                var embedding = await EmbeddingAsync(path);
                if (embedding is null) return;
                var similarity = targetEmbedding.CosineSimilarity(embedding);
                if (similarity >= minSimilarity) matches.Add((path, similarity));
            }
            catch (Exception ex) when (ex is EngineException or IOException or ObjectDisposedException)
            { /* Corrupt or vanished source samples are simply not candidates */ }
        }));

        // Results are ordered by similarity so Take keeps the closest matches.
        return matches.OrderByDescending(m => m.Similarity).Take(maxResults).ToList();
    }
    /// <summary>Level of the clip's audible source in 100 ms windows: envelope
    /// and fades applied, source positions taken from the tempo map, windows
    /// gated by ClipLevels.GatedRms, with the peak of the gained samples in
    /// dBFS.</summary>
    public ClipLevelMeasurement MeasureClipLevel(AudioClipModel clip, double tempo, TempoMapModel? tempoMap = null)
    {
        var map = tempoMap ?? TempoMapModel.Empty;
        var (id, info) = Load(clip);

        if (info.Frames == 0 || info.SampleRate <= 0 || info.Channels <= 0) return ClipLevelMeasurement.Silence;
        double secondsPerBeat = 60 / tempo;
        const double WindowSeconds = 0.1;
        double windowBeat = WindowSeconds / secondsPerBeat;
        // The small epsilon stops a length of exactly n windows from rounding up to n+1. At least
        // one window always exists.
        int windowCount = Math.Max(1, (int)Math.Ceiling(clip.Length / windowBeat - 1e-9));
        double[] windowPower = new double[windowCount], windowSeconds = new double[windowCount];
        var chunk = new float[65_536];
        double peakAbsolute = 0;
        long finalFrame = (long)info.Frames;
        // Computed once for window 0, reused as that window's start.
        double initialSource = map.PlaybackSourceSeconds(clip, 0, tempo);
        // Envelope and fade gain at a beat; within each window it is ramped
        // linearly between the window's edges.
        double AudibleGain(double beat) =>
            (clip.GainEnvelope.Count > 0 ? Decibels.ToGain(clip.EnvelopeDb(beat)) : 1d)
            * (clip.FadeIn > 0 ? AudioFade.Gain(beat / clip.FadeIn, clip.FadeInShape, clip.FadeInCurve) : 1d)
            * (clip.FadeOut > 0 ? AudioFade.Gain((clip.Length - beat) / clip.FadeOut, clip.FadeOutShape, clip.FadeOutCurve) : 1d);
        for (int w = 0; w < windowCount; w++)
        {
            double beat = w * windowBeat, end = Math.Min(clip.Length, beat + windowBeat);
            // Real timeline length of each window; the last one may be shorter than 100 ms.
            windowSeconds[w] = (end - beat) * secondsPerBeat;
            double a = w == 0 ? initialSource : map.PlaybackSourceSeconds(clip, beat, tempo);
            double b = map.PlaybackSourceSeconds(clip, end, tempo);
            // A reversed source range reads forwards through the file, so the gain ramp is swapped
            // to match.
            bool reversed = b < a;
            long first = Math.Clamp((long)Math.Floor(Math.Min(a, b) * info.SampleRate), 0, finalFrame);
            long bound = Math.Clamp((long)Math.Ceiling(Math.Max(a, b) * info.SampleRate), first, finalFrame);
            long frames = bound - first;
            // Windows outside the file keep zero power and still count towards the gate.
            if (frames <= 0) continue;
            double left = AudibleGain(beat), right = AudibleGain(end);
            if (reversed) (left, right) = (right, left);
            double power = 0;
            for (int channel = 0; channel < info.Channels; channel++)
                for (long at = first; at < bound; )
                {
                    int count = Engine.ReadFrames(id, channel, at, chunk.AsSpan(0, (int)Math.Min(chunk.Length, bound - at)));
                    if (count <= 0) break;  // an unloadable tail adds no measured power
                    for (int i = 0; i < count; i++)
                    {
                        // Linear ramp from the window's start gain to its end gain across its
                        // frames.
                        double ramp = left + (right - left) * (at + i - first) / frames;
                        double sample = chunk[i] * ramp;
                        power += sample * sample;
                        double magnitude = Math.Abs(sample);
                        if (magnitude > peakAbsolute) peakAbsolute = magnitude;
                    }
                    at += count;
                }
            // Mean square per frame and channel for this window.
            windowPower[w] = power / (frames * info.Channels);
        }

        var (rms, gated) = ClipLevels.GatedRms(windowPower, windowSeconds);
        if (gated <= 0) return ClipLevelMeasurement.Silence;
        // Peak of the gained samples over all channels, in dBFS.
        return new(rms, 20 * Math.Log10(peakAbsolute), gated);
    }

    public SampleLibrary(AudioEngine engine) => Engine = engine;

    /// <summary>The engine this library decodes into.</summary>
    public AudioEngine Engine { get; }

    private readonly Dictionary<string, (ulong Id, SampleInfo Info)> _loaded = new(StringComparer.Ordinal);
    private readonly object _lock = new();
    /// <returns>The cached (id, info) pair, loading the file on a miss.</returns>
    /// <remarks>Synchronous decode: callers keep this off the UI thread. A
    /// newly loaded file also starts its background analysis; TryGet(path, out)
    /// decodes nothing.</remarks>
    public (ulong Id, SampleInfo Info) Load(string path)
    {
        var full = Path.GetFullPath(path);
        lock (_lock)
            if (_loaded.TryGetValue(full, out var cached))
                return cached;
        // A concurrent load of the same file may decode twice at worst; the
        // loser releases its copy and the library keeps one entry per path.
        var id = Engine.LoadSampleFile(full);
        var entry = (id, Engine.GetSampleInfo(id));
        lock (_lock)
        {
            // Another thread won the race; this copy is released and the winner's entry is
            // returned.
            if (_loaded.TryGetValue(full, out var raced)) { Engine.ReleaseSample(id); return raced; }
            _loaded[full] = entry;
        }
        // Only a freshly stored file gets its analysis started; the result is cached, and the call
        // is not awaited.
        AnalyzeAsync(full);
        return entry;
    }

    /// <returns>True when the file has been decoded and cached.</returns>
    public bool TryGet(string path, out (ulong Id, SampleInfo Info) entry)
    {
        lock (_lock) return _loaded.TryGetValue(Path.GetFullPath(path), out entry);
    }

    /// <summary>Background loading state. Failed entries are retried only
    /// after a fixed delay so a corrupt file is not decoded over and over.</summary>
    public enum LoadState { Loaded, Loading, Failed }
    public bool BackgroundLoading { get; set; }
    private readonly Dictionary<string, Task> _loading = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string? Error, DateTime At)> _failed = new(StringComparer.Ordinal);
    private readonly ConcurrentQueue<(string Path, string? Error)> _finished = new();
    private static readonly TimeSpan FailureRetry = TimeSpan.FromSeconds(10);
    public LoadState TryLoad(string path, out (ulong Id, SampleInfo Info) entry, out string? error)
    {
        error = null;
        if (TryGet(path, out entry)) return LoadState.Loaded;
        // With background loading off, a miss decodes synchronously on the caller's thread.
        if (!BackgroundLoading)
            try { entry = Load(path); return LoadState.Loaded; }
            catch (EngineException e) { error = e.Detail; return LoadState.Failed; }
        var full = Path.GetFullPath(path);
        lock (_lock)
        {
            // A failure younger than FailureRetry is reported again without decoding.
            if (_failed.TryGetValue(full, out var failure)
                && DateTime.UtcNow - failure.At < FailureRetry)
            {
                error = failure.Error;
                return LoadState.Failed;
            }
            // At most one background task per path; repeated calls while it runs just report
            // Loading.
            if (!_loading.ContainsKey(full))
            {
                // Stored before it starts so LoadInBackground's removal always finds its own
                // entry.
                var t = new Task(() => LoadInBackground(full));
                _loading[full] = t;
                t.Start(TaskScheduler.Default);
            }
        }
        return LoadState.Loading;
    }
    /// <summary>Clip form: the clip's processed source (same state, disk file
    /// when unedited).</summary>
    public LoadState TryLoad(AudioClipModel clip, out (ulong Id, SampleInfo Info) entry, out string? error)
    {
        var state = TryLoad(clip.FilePath, out entry, out error);
        // The edited render is built only after the disk file is loaded, and synchronously.
        if (state != LoadState.Loaded || clip.SampleEdits.Count == 0) return state;
        try { entry = Load(clip); return LoadState.Loaded; }
        catch (EngineException e) { error = e.Detail; return LoadState.Failed; }
    }
    private void LoadInBackground(string full)
    {
        string? error = null;
        try { Load(full); } catch (EngineException e) { error = e.Detail; }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { error = e.Message; }
        lock (_lock)
        {
            _loading.Remove(full);
            // A success clears any earlier failure so the retry delay no longer applies.
            if (error == null) _failed.Remove(full);
            else _failed[full] = (error, DateTime.UtcNow);
        }
        // Queued for TakeFinished, outside the lock.
        _finished.Enqueue((full, error));
    }
    public bool IsLoading(string path) { lock (_lock) return _loading.ContainsKey(Path.GetFullPath(path)); }
    public bool HasPendingLoads { get { lock (_lock) return _loading.Count > 0; } }
    public IReadOnlyList<(string Path, string? Error)> TakeFinished()
    {
        if (_finished.IsEmpty) return [];
        var list = new List<(string, string?)>();
        while (_finished.TryDequeue(out var o)) list.Add(o);
        return list;
    }
    public Task WaitForLoadsAsync()
    {
        Task[] pending;
        // Snapshot of the running tasks; loads started later are not awaited.
        lock (_lock) pending = _loading.Values.ToArray();
        return Task.WhenAll(pending);
    }
    /// <summary>Blocking wait for pending background loads.</summary>
    public void WaitForLoads() => WaitForLoadsAsync().GetAwaiter().GetResult();
    /// <returns>The paths whose decode failed; the rest stay cached for playback.</returns>
    /// <remarks>Decodes on a worker thread so, when warming many files, the
    /// brief decode spike does not overlap several copies at once.</remarks>
    public Task<IReadOnlyList<string>> PreloadAsync(IEnumerable<string> paths) =>
        Task.Run<IReadOnlyList<string>>(() =>
        {
            var failures = new List<string>();
            foreach (var path in paths.Distinct())
            {
                try { Load(path); }
                catch (EngineException) { failures.Add(path); }
            }
            return failures;
        });

    private readonly Dictionary<string, (ulong Id, SampleInfo Info)> _edited = new(StringComparer.Ordinal);
    /// <summary>Clip form: the clip's processed source, derived from its file
    /// with the clip's sample edits applied and cached per source key until
    /// RetainEdited drops it.</summary>
    /// <remarks>Synchronous like Load: callers keep it off the UI thread.</remarks>
    public (ulong Id, SampleInfo Info) Load(AudioClipModel clip)
    {
        var source = Load(clip.FilePath);
        if (clip.SampleEdits.Count == 0) return source;
        var key = clip.SourceKey;
        lock (_lock)
            if (_edited.TryGetValue(key, out var cached)) return cached;
        // Edits for channels the file lacks are skipped.
        var edited = Engine.CreateEditedSample(source.Id, clip.SampleEdits
            .Where(e => e.Channel < source.Info.Channels)
            .Select(e => new SampleEditData(e.Channel, e.Frame, e.Values.ToArray())).ToList());
        var entry = (edited, Engine.GetSampleInfo(edited));
        lock (_lock)
        {
            // A concurrent build already stored this key; the duplicate render is released.
            if (_edited.TryGetValue(key, out var raced)) { Engine.ReleaseSample(edited); return raced; }
            _edited[key] = entry;
        }
        return entry;
    }
    /// <summary>Whether any edited renders are cached.</summary>
    public bool HasEdited { get { lock (_lock) return _edited.Count > 0; } }
    /// <summary>Non decoding counterpart for gates and workers.</summary>
    public bool TryGet(AudioClipModel clip, out (ulong Id, SampleInfo Info) entry)
    {
        if (clip.SampleEdits.Count == 0) return TryGet(clip.FilePath, out entry);
        lock (_lock) return _edited.TryGetValue(clip.SourceKey, out entry);
    }
    /// <summary>Drops and releases cached edited renders whose keys are not
    /// kept, and forgets the edit-keyed analyses that are not kept.</summary>
    public void RetainEdited(IReadOnlySet<string> keep)
    {
        var dropped = new List<ulong>();
        // Entries are removed under the lock; engine releases happen after it is dropped.
        lock (_lock)
            foreach (var key in _edited.Keys.Where(k => !keep.Contains(k)).ToList())
            {
                dropped.Add(_edited[key].Id);
                _edited.Remove(key);
            }
        foreach (var id in dropped)
            try { Engine.ReleaseSample(id); }
            catch (EngineException) { }
        // Analyses are edit-keyed ("#edits:" present)—forget those of dropped
        // editions.
        foreach (var key in _hitpoints.Keys.Where(k => k.Contains("#edits:", StringComparison.Ordinal) && !keep.Contains(k)))
            _ = _hitpoints.TryRemove(key, out _);
        // VariAudio keys append "#tempo:" and more after the source key, so only the prefix is
        // matched against keep.
        foreach (var key in _variAudio.Keys.Where(k => k.Contains("#edits:", StringComparison.Ordinal)
            && !keep.Contains(k[..Math.Max(0, k.IndexOf("#tempo:", StringComparison.Ordinal))])))
            _ = _variAudio.TryRemove(key, out _);
    }
    private readonly ConcurrentDictionary<string, Lazy<Task<IReadOnlyList<HitpointCandidate>>>> _hitpoints = new(StringComparer.Ordinal);
    /// <summary>Hitpoint candidates of the clip's processed source, cached per
    /// source key; a failed load is retried once.</summary>
    public Task<IReadOnlyList<HitpointCandidate>> HitpointCandidatesAsync(AudioClipModel clip) =>
        Cached(_hitpoints, clip.SourceKey, () => Task.Run(() =>
        {
            // One retry: the first EngineException is swallowed and the loop tries again; a second
            // failure propagates and the entry is evicted.
            for (int attempt = 0; ; attempt++)
                try
                {
                    var (id, info) = Load(clip);
                    return HitpointDetection.Detect(Engine, id, info);
                }
                catch (EngineException) when (attempt == 0) { }
        }));
    public IReadOnlyList<HitpointCandidate> HitpointCandidates(AudioClipModel clip)
        => HitpointCandidatesAsync(clip).GetAwaiter().GetResult();
    public IReadOnlyList<HitpointCandidate>? HitpointCandidatesIfReady(AudioClipModel clip)
        => Ready(_hitpoints, clip.SourceKey);
    private readonly ConcurrentDictionary<string, Lazy<Task<IReadOnlyList<VariAudioSegment>>>> _variAudio = new(StringComparer.Ordinal);
    /// <summary>
    /// Invariant culture with fixed precision so keys do not vary by locale; any change of tempo,
    /// range, rate or warp markers makes a new entry.
    /// </summary>
    private static string VariAudioKey(AudioClipModel clip, double tempo) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{clip.SourceKey}#tempo:{tempo:0.###}#from:{clip.SourceStart:0.######}#len:{clip.Length:0.######}#rate:{clip.PlaybackRate:0.######}#warp:{string.Join(';', clip.WarpMarkers.Select(m => $"{m.Beat:0.####}={m.Seconds:0.######}"))}");
    public Task<IReadOnlyList<VariAudioSegment>> VariAudioSegmentsAsync(AudioClipModel clip, double tempo) =>
        Cached(_variAudio, VariAudioKey(clip, tempo), () => Task.Run(() =>
        {
            for (int attempt = 0; ; attempt++) try
            {
                var (id, info) = Load(clip);
                return VariAudioDetection.Detect(Engine, id, info, clip, tempo);
            }
            catch (EngineException) when (attempt == 0) { }
        }));
    public IReadOnlyList<VariAudioSegment> VariAudioSegments(AudioClipModel clip, double tempo)
        => VariAudioSegmentsAsync(clip, tempo).GetAwaiter().GetResult();
    public IReadOnlyList<VariAudioSegment>? VariAudioSegmentsIfReady(AudioClipModel clip, double tempo)
        => Ready(_variAudio, VariAudioKey(clip, tempo));
    /// <summary>Persistent fit-preview cache; replace before preloading.</summary>
    public SampleFitCache FitCache { get; set; } = SampleFitCache.Default;
    private int _fitDecodes;
    public int FitDecodes => Volatile.Read(in _fitDecodes);
    public SampleFitAnalysis? FitAnalysis(string path)
    {
        string full = Path.GetFullPath(path);
        long size;
        DateTime modifiedUtc;
        try
        {
            var info = new FileInfo(full);
            if (!info.Exists) return null;
            size = info.Length;
            modifiedUtc = info.LastWriteTimeUtc;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        // A persistent entry matching size and modification time skips decoding entirely.
        if (FitCache.TryGet(full, size, modifiedUtc) is { } cached) return cached;
        try
        {
            // A file already in the library is reused and left loaded; otherwise it is decoded
            // just for this analysis and released afterwards.
            bool temporary = !TryGet(full, out var sample);
            if (temporary)
            {
                var id = Engine.LoadSampleFile(full);
                sample = (id, Engine.GetSampleInfo(id));
            }
            // Counts actual decodes only; cache hits return earlier.
            Interlocked.Increment(ref _fitDecodes);
            SampleFitAnalysis analysis;
            try { analysis = FitAnalysis(sample.Id, sample.Info); }
            finally { if (temporary) Engine.ReleaseSample(sample.Id); }
            FitCache.Put(full, size, modifiedUtc, analysis);
            return analysis;
        }
        catch (Exception ex) when (ex is EngineException or IOException or ObjectDisposedException) { return null; }
    }
    private SampleFitAnalysis FitAnalysis(ulong id, SampleInfo info)
    {
        const int chunk = 65536;
        int rate = Math.Max(1, info.SampleRate);
        // Only the first 12 seconds and at most two channels are read.
        int frames = (int)Math.Min((long)info.Frames, (long)(12 * rate));
        int channels = Math.Clamp(info.Channels, 1, 2);
        var audio = new float[channels][];
        for (int c = 0; c < channels; c++)
        {
            audio[c] = new float[frames];
            for (int o = 0; o < frames; o += chunk)
                Engine.ReadFrames(id, c, o, audio[c].AsSpan(o, Math.Min(chunk, frames - o)));
        }
        // A tempo is attached only for files 1 to 60 seconds long whose beat grid confidence is at
        // least 6.
        double? bpm = info.Duration is >= 1.0 and <= 60.0
            && Editing.BeatDetection.Analyze(Engine, id, info, 0, info.Duration) is { Grid.Confidence: >= 6 } analysis
                ? analysis.Grid.Bpm : null;
        return SampleFitAnalyzer.Analyze(audio, rate, info.Duration, bpm);
    }
}
