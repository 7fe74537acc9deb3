/*
 * Builds the surroundings that Fit Search scores samples in, runs that search, lets a Drum Rack
 * pad sound candidate samples without editing the project, checks FX plugins through an isolated
 * worker host, and generates melodies into clips. The Fit mix context is cached in _fitContext,
 * keyed by project instance, target track and range, and FitSearchAsync reads it once before
 * scoring candidates in parallel. A pad audition lives in _padAudition, and PadAuditionView builds
 * a project copy for the engine, cached in _padAuditionBase and _padAuditionView.
 * AuditionPadSamples must run before the step, commit and cancel calls, and every path that drops
 * the audition also clears that cache and resyncs the engine. The FX check holds _fxRuntimeStop
 * while it runs, so only one check runs at a time.
 */
using System.Text.Json;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Generators;
using AlsaFen.Core.Model;
using AlsaFen.Core.Plugins;
using AlsaFen.Engine;
using System.Collections.Immutable;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// The mix a Fit search reference sits in: the measured song when there is one,
    /// otherwise the rest of the song in the range, rendered and measured. Memoized
    /// until the project, the target track or the range changes.
    /// </summary>
    public async System.Threading.Tasks.Task<FitMixContext> FitMixContextAsync(ulong? targetTrackId = null, System.Threading.CancellationToken cancel = default)
    {
        // Project is read once so the whole computation, including the awaited render, works on
        // one project instance; the check further down compares against it.
        var p = Project;
        var (from, to) = FitContextRange();
        // A cached context is reused only when the project is the same instance by reference and
        // the target track and range are equal.
        if (_fitContext is { Project: var cached, TargetTrackId: var target,
                          From: var cf, To: var ct, Context: var context }
            && ReferenceEquals(cached, p) && target == targetTrackId && cf == from && ct == to)
            return context;
        // Only tracks whose arrange role is not None are kept; the bass subset feeds both the bass
        // note guess and the scoring.
        var roles = p.Tracks.Select(t => (t.Id, ArrangeRole(t).Role)).Where(t => t.Role != TrackRole.None).ToDictionary(t => t.Id, t => t.Role);
        var bassTracks = roles.Where(r => r.Value == TrackRole.Bass).Select(r => r.Key).ToHashSet();
        // The root note is folded into 0…11 even when negative: -1 gives ((-1 % 12) + 12) % 12 =
        // 11, and 14 gives 2.
        var song = new FitMixContext(p.Tempo,
            ((p.RootNote % 12) + 12) % 12,
            p.Scale)
        {
            BassNote = FitBassNote(p, bassTracks, from, to),
            From = from, To = to,
        };
        // A measured song is scored on as it stands, over its own range.
        if (MeasuredSong is { } measured)
        {
            // A measured song replaces the computed range with its own From and To, so the
            // returned context may cover a different span than FitContextRange gave.
            song = ScoredOn(song, [.. measured.Tracks.Select(t => (t.TrackId, t.Features))],
                           "measured", 0, targetTrackId, bassTracks) with
            { From = measured.From, To = measured.To };
        }
        else
        {
            // The tracks that would render are the auto-mix tracks that EngineSync routes, minus
            // the target track, so a pad's own track is never part of the mix its replacement is
            // scored against.
            var busy = AutoMixTracks(p).Item1.Where(EngineSync.Routes)
                                       .Select(t => t.Id).Where(id => id != targetTrackId).ToList();
            // With no mastering end, no other playing track, or a range starting at or after the
            // end, the context carries only a note and is still cached. While an offline analysis
            // runs, the context is returned without caching, so a later call tries the render
            // again.
            if (MasteringEnd <= 0 || busy.Count == 0 || from >= MasteringEnd)
                song = song with { Note = "Nothing else plays in the range: the mix is not part of the score." };
            else if (IsAnalysisRunning)
                return song with { Note = "An offline analysis is running: the mix is not part of the score this time." };
            else
            {
                // The render time is measured and handed to ScoredOn together with the source
                // label "render".
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // The offline analysis covers only the context range and the busy tracks, and it
                // honours the caller's cancellation.
                var measure = await AnalyzeOfflineAsync(new AnalysisOptions(from, to, busy, false, false, false, false),
                    null, cancel);
                song = ScoredOn(song, [.. measure.Tracks.Select(t => (t.TrackId, t.Features))],
                               "render", watch.Elapsed.TotalSeconds, targetTrackId, bassTracks);
            }
        }
        // The result is cached only if Project is still the instance read at the start; an edit
        // made during the render leaves the cache untouched.
        if (ReferenceEquals(p, Project))
            _fitContext = (p, targetTrackId, from, to, song);
        return song;
    }

    /// <summary>The sum of the stems' band energies, in dB.</summary>
    private static double[] SumBands(IEnumerable<StemFeatures> stems)
    {
        // Exactly six bands are summed, so each stem's BandLevelDb must hold at least six entries.
        var band = new double[6];
        foreach (var s in stems)
            for (var i = 0; i < band.Length; i++) band[i] += Math.Pow(10, s.BandLevelDb[i] / 10);
        return [.. band.Select(p => 10 * Math.Log10(Math.Max(p, 1e-12)))];
    }

    /// <summary>
    /// The sample on a track's own Drum Rack pad, the reference a Fit search compares with.
    /// </summary>
    private (ulong TrackId, int Pad, string Reference) RequirePadSample(ulong trackId, int pad)
    {
        var track = RequireMidiTrack(trackId);
        // A track whose instrument sits in a parallel instrument rack is refused, because the pad
        // lookup below reads only the track's own instrument.
        if (track.Racks.Any(r => r.IsParallel && r.IsInstrument))
            throw new ArgumentException(
                "Fit Search works on the track's own Drum Rack, not on a branch.");
        // Pads are indexed 0…15 here, while the error for an empty pad reports them counted from
        // 1.
        if (pad is < 0 or >= 16)
            throw new ArgumentException("Pad must be 0…15.");
        var instrument = track.Instrument;
        if (instrument is not { Type: "drumrack" })
            throw new ArgumentException("The track has no Drum Rack.");
        var reference = instrument.PadSample(pad)
            ?? throw new ArgumentException($"Pad {pad + 1} has no sample to compare with.");
        return (trackId, pad, reference);
    }

    public async Task<FitSearchResult> FitSearchAsync(string? referencePath, ulong? trackId, int? pad,
        IReadOnlyList<string> candidates, int limit = 50,
        IProgress<FitSearchProgress>? progress = null, CancellationToken cancel = default)
    {
        // The limit only caps how many ranked hits come back; the number of candidates scored is
        // capped separately by FitSearchMaxCandidates.
        if (limit is < 1 or > 500)
            throw new ArgumentException("limit must be 1…500.");
        // trackId and pad must both be given or both be null.
        if ((trackId is null) != (pad is null))
            throw new ArgumentException("Give trackId and pad together.");
        ulong? targetTrack = null;
        if (trackId is { } tid && pad is { } p)
        {
            var padSample = RequirePadSample(tid, p);
            // An explicit reference path wins over the pad's sample, but the pad still sets the
            // target track, so that track stays out of the mix context.
            referencePath ??= padSample.Reference;
            targetTrack = tid;
        }
        if (referencePath is null)
            throw new ArgumentException("Give the reference sample (path) or a Drum Rack pad (trackId and pad).");
        var reference = Path.GetFullPath(referencePath);
        if (!File.Exists(reference)) throw new ArgumentException("File not found: " + referencePath);
        // Candidates become full paths, duplicates are dropped with a case-sensitive comparison,
        // the reference itself is excluded, and only then is the cap applied, so the cap counts
        // distinct files.
        var files = candidates.Select(Path.GetFullPath).Distinct(StringComparer.Ordinal)
            .Where(p => !string.Equals(p, reference, StringComparison.Ordinal))
            .Take(FitSearchMaxCandidates).ToList();
        var samples = Samples;
        // The mix context is fetched once before scoring and shared by every candidate.
        var context = await FitMixContextAsync(targetTrack, cancel);
        // Decode and cache-hit counters are read before the search so the result can report only
        // this search's share.
        var decodesBefore = samples.FitDecodes;
        var hitsBefore = samples.FitCache.Hits;
        // Each candidate writes only its own slot, so the parallel workers need no lock; slots
        // stay null for unreadable candidates and for ones not reached before cancellation.
        var scored = new (string Path, FitScore Score)?[files.Count];
        int unreadable = 0;
        // The sample cache is saved in the finally block, so analyses decoded before a
        // cancellation or an unreadable reference are kept.
        try
        {
            await Task.Run(async () =>
            {
                // An unreadable reference aborts the search; an unreadable candidate is
                // counted and left out of the ranking.
                var referenceAnalysis = samples.FitAnalysis(reference)
                    ?? throw new ArgumentException("The reference sample cannot be read: " + Path.GetFileName(reference));
                int done = 0;
                // Workers are half the processor count, clamped to 1…4: 12 cores give 6 and then
                // 4, while 1 core gives 0 and then 1.
                await Parallel.ForEachAsync(Enumerable.Range(0, files.Count),
                    new ParallelOptions
                    {
                        MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
                        CancellationToken = cancel
                    },
                    (i, _) =>
                    {
                        var a = samples.FitAnalysis(files[i]);
                        if (a is not null) scored[i] = (files[i], FitScoring.Score(referenceAnalysis, a, files[i], context));
                        else Interlocked.Increment(ref unreadable);
                        // Completions are counted with Interlocked, so each count is seen by
                        // exactly one worker, and progress goes out on every eighth and on the
                        // last. With 20 files that is 8, 16 and 20.
                        var n = Interlocked.Increment(ref done);
                        if (n % 8 == 0 || n == files.Count) progress?.Report(new FitSearchProgress(n, files.Count));
                        return ValueTask.CompletedTask;
                    });
            }, cancel);
        }
        finally { await samples.FitCache.SaveAsync(); }
        // Only scored candidates are ranked, and at most limit hits come back.
        var hits = FitScoring.Rank(scored.Where(s => s is not null).Select(s => s!.Value), limit)
            .Select(s => new FitSearchHit(s.Path, s.Score)).ToList();
        // The cache-hit delta is clamped at zero, so a hit counter that drops during the search
        // cannot give a negative count.
        var decodes = samples.FitDecodes - decodesBefore;
        return new FitSearchResult(reference, trackId, pad, context, hits,
            files.Count, Math.Max(0, samples.FitCache.Hits - hitsBefore), decodes, unreadable);
    }

    /// <summary>
    /// This reads the PadAudition getter, so asking about it can itself drop a stale audition.
    /// </summary>
    public bool IsAuditioningPad => PadAudition is not null;

    internal int UndoStepsForTests => _history.Count;

    /// <summary>A pad's sample audition: candidate paths with the pad's own sample first (-1).</summary>
    public PadAuditionStatus? PadAudition
    {
        get
        {
            // The getter has side effects: when the audition no longer holds, it clears the
            // audition and the view cache before returning null.
            var audition = _padAudition;
            if (audition is null) return null;
            if (!PadAuditionHolds(Project, audition))
            {
                _padAudition = null;
                _padAuditionBase = _padAuditionView = null;
                return null;
            }
            return new PadAuditionStatus(audition.TrackId, audition.Pad, audition.Original,
                                         audition.Paths, audition.Index);
        }
    }

    /// <summary>
    /// True while the audition's track is still the unfrozen Drum Rack, with the pad sample
    /// and synth, it opened on. An edit that changes that drops the stale audition.
    /// </summary>
    private static bool PadAuditionHolds(Project project, PadAuditionRun run)
    {
        var track = project.FindTrack(run.TrackId);
        // The audition holds while the track exists, is not frozen, has its own Drum Rack outside
        // any parallel instrument rack, and still has the pad sample and pad synth model name
        // recorded when the audition started.
        return track is { IsFrozen: false, Instrument: { Type: "drumrack" } }
            && !track.Racks.Any(r => r.IsParallel && r.IsInstrument)
            && track.Instrument.PadSample(run.Pad) == run.Original
            && AlsaFen.Core.Model.DrumSynthLayout.PadModel(track.Instrument.Param, run.Pad)?.Name == run.OriginalSynth;
    }

    /// <summary>
    /// Starts a pad audition: <paramref name="paths"/> are sounded on the pad one at a time,
    /// the project itself untouched until the audition is committed.
    /// </summary>
    public PadAuditionStatus AuditionPadSamples(ulong trackId, int pad, IReadOnlyList<string> paths,
                                                int index = 0)
    {
        var track = RequireMidiTrack(trackId);
        if (track.Racks.Any(r => r.IsParallel && r.IsInstrument))
            throw new ArgumentException("Samples are auditioned on the track's own Drum Rack, not on a branch.");
        if (pad is < 0 or >= 16)
            throw new ArgumentException("Pad must be 0…15.");
        var instrument = track.Instrument;
        if (instrument is not { Type: "drumrack" })
            throw new ArgumentException("The track has no Drum Rack.");
        // Unlike Fit Search, an audition refuses a frozen track.
        if (track.IsFrozen)
            throw new ArgumentException("Unfreeze the track before auditioning samples on it.");
        if (paths.Count == 0)
            throw new ArgumentException("Give at least one sample to audition.");
        // Paths are made absolute before the index check and the existence check, so the stored
        // run holds full paths only.
        var normalized = paths.Select(Path.GetFullPath).ToList();
        if (index < -1 || index >= normalized.Count)
            throw new ArgumentException($"index must be −1 (the original) … {normalized.Count - 1}.");
        foreach (var path in normalized)
            if (!File.Exists(path)) throw new ArgumentException("File not found: " + path);
        // The pad's current sample and synth model name are stored so PadAuditionHolds can later
        // tell whether an edit has changed the pad.
        _padAudition = new PadAuditionRun(trackId, pad, instrument.PadSample(pad),
            AlsaFen.Core.Model.DrumSynthLayout.PadModel(instrument.Param, pad)?.Name, normalized, index);
        ApplyPadAudition();
        // The status comes from the getter, which returns null if the audition no longer holds.
        return PadAudition!;
    }

    private PadAuditionRun RequirePadAudition()
    {
        // The check goes through the getter, so a stale audition is cleared and reported as
        // missing rather than stepped.
        if (PadAudition is null)
            throw new ArgumentException("No sample is being auditioned on a pad: start the audition first.");
        return _padAudition!;
    }

    /// <summary>Sounds the next candidate (stops at the last).</summary>
    public PadAuditionStatus AuditionNextPadSample() =>
        GoToPadSample(Math.Min(RequirePadAudition().Index + 1, _padAudition!.Paths.Count - 1));

    /// <summary>
    /// Stepping back stops at -1, the original sample. Stepping forward stops at the last path, so
    /// with three paths and index 2 it stays at 2.
    /// </summary>
    public PadAuditionStatus AuditionPreviousPadSample() =>
        GoToPadSample(Math.Max(RequirePadAudition().Index - 1, -1));

    /// <summary>
    /// Sounds step <paramref name="index"/> of the audition (-1 = the original) on the pad.
    /// </summary>
    public PadAuditionStatus GoToPadSample(int index)
    {
        var run = RequirePadAudition();
        if (index < -1 || index >= run.Paths.Count)
            throw new ArgumentException($"index must be −1 (the original) … {run.Paths.Count - 1}.");
        // Only the index changes; the recorded original sample and synth stay as they were when
        // the audition started.
        _padAudition = run with { Index = index };
        ApplyPadAudition();
        return PadAudition!;
    }

    /// <summary>
    /// Keeps the auditioned sample: one undoable edit. Returns the sample's path (null when
    /// the original was kept, or nothing was auditioned).
    /// </summary>
    public string? CommitPadAudition()
    {
        var run = RequirePadAudition();
        _padAudition = null;
        _padAuditionBase = _padAuditionView = null;
        // Nothing is written when the original is chosen, or when the candidate is the pad's own
        // sample and no pad synth model was recorded. The engine is still resynced, because it was
        // sounding the audition view.
        if (run.Index < 0 || (run.Paths[run.Index] == run.Original && run.OriginalSynth is null))
        {
            _sync.Apply(Project, false);                    // leave the visible view (nothing set)
            RaiseChanged();
            return null;
        }
        // The sample load runs inside one undo group, so undo removes the kept sample in a single
        // step.
        using var _ = BeginUndoGroup(KeepPadSampleLabel);
        LoadPadSample(run.TrackId, run.Pad, run.Paths[run.Index]);
        return run.Paths[run.Index];
    }

    /// <summary>Drops the audition: the engine sounds the project again.</summary>
    public bool CancelPadAudition()
    {
        // Returns false without touching the engine when no audition is stored.
        if (_padAudition is null) return false;
        _padAudition = null;
        _padAuditionBase = _padAuditionView = null;
        _sync.Apply(Project, false);
        RaiseChanged();
        return true;
    }

    private void ApplyPadAudition()
    {
        // The view cache is cleared before syncing, so the next view is rebuilt for the new index.
        _padAuditionBase = _padAuditionView = null;
        try { _sync.Apply(Project, false); }
        catch
        {
            _padAudition = null;
            _padAuditionBase = _padAuditionView = null;
            _sync.Apply(Project, false);
            RaiseChanged();
            throw;
        }
        RaiseChanged();
    }

    /// <summary>The project with the candidate path on the audition's pad (engine-only view).</summary>
    private Project PadAuditionView(Project project)
    {
        // At index -1 the unchanged project is returned, so the pad's original sample sounds.
        if (_padAudition is not { Index: >= 0 } run) return project;
        if (!PadAuditionHolds(project, run)) return project;
        // The cached view is reused only for the same project instance and the same step index.
        if (ReferenceEquals(project, _padAuditionBase) && _padAuditionViewIndex == run.Index)
            return _padAuditionView!;
        var path = run.Paths[run.Index];
        _padAuditionBase = project;
        _padAuditionViewIndex = run.Index;
        // The candidate takes the pad's sample slot and the pad's synth parameters are removed, so
        // the candidate sample is what sounds on the pad.
        _padAuditionView = project with
        {
            Tracks = MapTracks(project.Tracks, t => t.Id == run.TrackId
                ? t with { Instrument = t.Instrument with
                    { PadSamples = t.Instrument.PadSamples.SetItem(run.Pad, path),
                      Params = WithoutPadSynth(t.Instrument.Params, run.Pad) } }
                : t),
        };
        return _padAuditionView;
    }

    // The isolated FX worker host and the runtime checks run against it.

    public IsolatedFxHost? FxWorkerHost { get; set; }

    public IReadOnlyList<FxRuntimeCheckResult> FxRuntimeResults => _fxRuntimeResults.AsReadOnly();
    /// <summary>
    /// A check is running exactly while its cancellation source is stored.
    /// </summary>
    public bool IsCheckingFxRuntime => _fxRuntimeStop is not null;
    public double FxRuntimeProgress { get; private set; }

    /// <summary>
    /// Does nothing when no check is running.
    /// </summary>
    public void CancelFxRuntimeCheck() => _fxRuntimeStop?.Cancel();

    public Task<FxRuntimeCheckResult> CheckFxRuntimeAsync(string typeId, double seconds = 3,
                                                          CancellationToken cancellation = default)
        => CheckFxProcessingAsync(typeId, seconds, false, cancellation);

    /// <summary>
    /// The same check with the renders going through the proxy diagnostic, which must
    /// neither fail nor drop audio.
    /// </summary>
    public Task<FxRuntimeCheckResult> CheckFxProxyAsync(string typeId, double seconds = 3,
                                                        CancellationToken cancellation = default)
        => CheckFxProcessingAsync(typeId, seconds, true, cancellation);

    private async Task<FxRuntimeCheckResult> CheckFxProcessingAsync(
        string typeId, double seconds, bool proxy, CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        // Durations outside 0.1…10 seconds, and NaN or infinity, are refused before any state
        // changes.
        if (!double.IsFinite(seconds) || seconds < 0.1 || seconds > 10)
            throw new ArgumentException("Runtime check duration must be 0.1–10 audio seconds.");
        if (IsCheckingFxRuntime)
            throw new InvalidOperationException("An FX runtime check is already running in this session.");
        var host = FxWorkerHost
            ?? throw new InvalidOperationException(
                "FX worker host is not configured; no live fallback is permitted.");
        // The sample rate and project generation are captured before any await; the generation is
        // passed to Store along with the result.
        uint rate = _engine.SampleRate;
        long generation = ProjectGeneration;
        // The linked source lets both the caller's token and CancelFxRuntimeCheck stop the check.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        _fxRuntimeStop = stop;
        FxRuntimeProgress = 0;
        RaiseChanged();
        // The stage name is updated before each step, so a failure reports where it happened.
        string stage = "init";
        int blocks = 0, latency = 0;
        AlsaFen.Engine.FxProxyStatus proxyStatus = default;
        try
        {
            var fx = await host.OpenAsync(typeId, rate,
                blockSize: 512, stop.Token);
            try
            {
                using var endpoint = proxy ? new FxProxyDiagnostic(typeId, rate, fx) : null;
                latency = endpoint?.Latency ?? fx.Latency;
                stage = "render";
                // The length is rounded up to whole frames; 3 seconds at 48000 Hz gives 144000
                // frames, which is 282 blocks when the block size is 512, the last one 128 frames
                // long.
                int total = (int)Math.Ceiling(seconds * rate);
                int done = 0;
                while (done < total)
                {
                    int frames = Math.Min((int)fx.BlockSize, total - done);
                    // Input is interleaved stereo with the same quiet sine on both channels, and
                    // its phase carries across blocks through done + i.
                    var input = new float[frames * 2];
                    for (int i = 0; i < frames; i++)
                        input[2 * i] = input[2 * i + 1] =
                            0.001f * (float)Math.Sin((done + i) * NudgeAmount);
                    if (endpoint is null) await fx.RenderAsync(input, stop.Token);
                    else await endpoint.RenderAsync(fx, input, stop.Token);
                    done += frames;
                    FxRuntimeProgress = (double)done / total;
                    // Listeners hear about progress only every 16 blocks, and not after the
                    // session is disposed.
                    if (++blocks % 16 == 0 && !IsDisposed) RaiseChanged();
                }
                if (endpoint is not null)
                {
                    // Drain the proxy before reading its status.
                    stage = "proxy drain";
                    // Four extra silent buffers of 1024 floats each run through the proxy before
                    // its status is read.
                    for (int drained = 0; drained < 4; drained++)
                    {
                        await endpoint.RenderAsync(fx, new float[1024], stop.Token);
                        blocks++;
                    }
                    proxyStatus = endpoint.Status;
                    // Any proxy failure, underrun or dropped block is thrown, then caught below
                    // and recorded as a failed check at the proxy drain stage.
                    if (proxyStatus.Failed || proxyStatus.Underruns != 0 || proxyStatus.Dropped != 0)
                        throw new InvalidOperationException(
                            "Proxy dropped audio in the controlled diagnostic.");
                }
                stage = "save";
                // A real preset round trip: save, feed it back, render on — the
                // wrapper must not wedge across a state restore.
                var state = await fx.SaveStateAsync(stop.Token);
                // An empty saved state skips the restore and the render after it.
                if (state.Length > 0)
                {
                    stage = "restore";
                    await fx.LoadStateAsync(state, stop.Token);
                    await fx.RenderAsync(new float[1024], stop.Token);
                }
                stage = "close";
                await fx.CloseAsync(stop.Token);
                return Store(new FxRuntimeCheckResult(
                    typeId, true, "complete", null, seconds, blocks, rate, DateTimeOffset.UtcNow,
                    proxy, latency, proxyStatus.Underruns, proxyStatus.Dropped), generation);
            }
            finally { await fx.DisposeAsync(); }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is FxWorkerException
                                              or InvalidOperationException
                                              or IOException or ArgumentException)
        {
            // A worker exception carries its own stage, which is preferred over the local one.
            // Cancellation is rethrown rather than stored, and other exception types propagate
            // without a stored result.
            string failedStage = exception is FxWorkerException worker ? worker.Stage : stage;
            return Store(new FxRuntimeCheckResult(
                typeId, false, failedStage, exception.Message, seconds, blocks, rate,
                DateTimeOffset.UtcNow, proxy, latency, proxyStatus.Underruns,
                proxyStatus.Dropped), generation);
        }
        finally
        {
            // Clearing the stop source lets the next check start, whatever the outcome.
            _fxRuntimeStop = null;
            if (!IsDisposed) RaiseChanged();
        }
    }

    public void GenerateMelody(ulong trackId, ulong clipId, MelodyOptions options)
    {
        // A pattern clip is regenerated over its cycle at the pattern's step size; any other MIDI
        // clip is filled over its length.
        var clip = RequireMidiClip(trackId, clipId);
        if (clip.Pattern is { } patternBefore)
        {
            // The generator takes the rows' pitches, in row order.
            var generated = MelodyGenerator.Generate(patternBefore.Cycle,
                options with { StepBeats = patternBefore.StepBeats },
                patternBefore.Rows.Select(r => r.Pitch).ToList());
            // The edit applies only if the pattern is unchanged since generation started;
            // otherwise it is left as is. NextNoteId never falls below the generated note count
            // plus one.
            EditPattern(trackId, clipId,
                patternNow => patternNow.Pattern == patternBefore
                    ? patternNow with { Notes = ToCells(generated, patternBefore), NextNoteId = Math.Max(patternNow.NextNoteId, generated.Count + 1) }
                    : patternNow,
                "Generate Melody");
            return;
        }
        // For a clip without a pattern, the generated notes replace the clip's notes under the
        // same label.
        ReplaceNotes(trackId, clipId, MelodyGenerator.Generate(clip.Length, options), "Generate Melody");
    }
}
