using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    async Task RenderAutoMixOutputsAsync(Project project, IReadOnlyList<RenderOutput> outputs,
        AudioExportOptions options, IProgress<double>? progress, CancellationToken cancel)
    {
        var parts = AutoMixParts;
        // With no split, or a single part, the whole project renders straight to the requested
        // outputs.
        if (parts is not { Count: > 1 }) { await AudioExport.RenderOutputsAsync(project, outputs, options, StemTap.PostFader, progress, cancel, AudioExportIsolation); return; }
        var pieces = new List<List<RenderOutput>>();
        try
        {
            for (var i = 0; i < parts.Count; i++)
            {
                // Each part renders into its own temporary files; OpenIn is cleared so no piece is
                // opened once written, only the joined result.
                var piece = outputs.Select(o => o with { Path = Path.GetTempFileName() }).ToList();
                pieces.Add(piece);
                // Progress of part i is mapped into its slice of the whole: with 4 parts, part 2
                // reports 0.5 to 0.75.
                var start = (double)i / parts.Count;
                var share = 1.0 / parts.Count;
                await AudioExport.RenderOutputsAsync(project, piece, options with
                {
                    Start = parts[i].Start, End = parts[i].End,
                    TailSeconds = i == parts.Count - 1 ? options.TailSeconds : 0,
                }, StemTap.PostFader, new Progress<double>(p => progress?.Report(start + share * p)), cancel, AudioExportIsolation);
            }
            await Task.Run(() =>
            {
                foreach (var merged in outputs)
                    SpliceWavs([.. pieces.Select(piece => piece.Single(o => o.TrackId == merged.TrackId).Path)], merged.Path);
            }, cancel);
        }
        finally
        {
            // Temporary pieces are removed even when rendering fails or is cancelled; a file that
            // cannot be deleted is left behind rather than hiding the original error.
            foreach (var path in pieces.SelectMany(p => p).Select(o => o.Path))
                try { File.Delete(path); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Joins WAV files of one format into one whose data chunk is the pieces end to end.
    /// </summary>
    internal static void SpliceWavs(IReadOnlyList<string> inputs, string output)
    {
        uint rate = 0; long frames = 0;
        // The first pass only sums frame counts so the header can be written before any sample
        // data; the rate of the last piece is used, so all pieces must share one rate.
        foreach (var path in inputs) using (var stream = File.OpenRead(path))
        {
            var (samplerate, length) = MixAnalysis.ReadHeader(stream);
            rate = samplerate; frames += length;
        }
        using var master = File.Create(output);
        using var writer = new BinaryWriter(master);
        // The header is fixed as 32-bit float stereo, so each frame is 8 bytes; 48000 frames make
        // 384000 data bytes. The size is capped to keep the RIFF size (data + 36) within a signed
        // int.
        var data = checked((int)Math.Min(int.MaxValue - 64L, frames * 8));
        writer.Write("RIFF"u8); writer.Write(36 + data);
        writer.Write("WAVEfmt "u8); writer.Write(16);
        writer.Write((short)3); writer.Write((short)2); writer.Write((int)rate);
        writer.Write((int)rate * 8); writer.Write((short)8); writer.Write((short)32);
        writer.Write("data"u8); writer.Write(data);
        writer.Flush();
        var buffer = new byte[1 << 16];
        foreach (var path in inputs) using (var stream = File.OpenRead(path))
        {
            // Each piece is copied only up to the frame count its own header claims, so any
            // trailing chunks after the data are left out.
            var remaining = MixAnalysis.ReadHeader(stream).Frames * 8;
            while (remaining > 0)
            {
                var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                // A short file ends the copy of that piece early rather than looping forever; the
                // header above still counts its full length.
                if (read <= 0) break;
                master.Write(buffer, 0, read); remaining -= read;
            }
        }
    }
    // A version changes what Auto Mix call improvable: what listeners dismissed then is no one's to hide.
    IReadOnlyList<string>? DismissedForSave => _autoMixGeneration == ProjectGeneration && _autoMixListenings.Count > 0
        ? _autoMixDismissed.Count == 0 ? null
        : [.. _autoMixDismissed.Order(StringComparer.Ordinal)]
        : _dismissedOpened;
    /// <summary>
    /// Every listen Auto Mix made on this open project, first to last, each tagged with its
    /// running number; empty once the project moved on.
    /// </summary>
    public IReadOnlyList<AutoMixHeard> AutoMixHistory =>
        _autoMixGeneration == ProjectGeneration
            ? [.. _autoMixListenings.Select((l, i) => new AutoMixHeard(i,
                l.Mix.Lufs, l.Mix.TruePeakDb, l.Mix.LoudnessRange, l.MixCorrelation, l.Stems.Count))]
            : [];
    /// <summary>
    /// Hears the master in mono, in playback only; the switch resets when the project's history
    /// moves on.
    /// </summary>
    public bool MixSpaceMonoCheck => _monoCheck == ProjectGeneration;
    public void SetMixSpaceMonoCheck(bool on)
    {
        if (MixSpaceMonoCheck == on) return;
        // The switch is stored as the generation it was turned on in, so it reads as off once the
        // project history moves on.
        _monoCheck = on ? ProjectGeneration : null;
        // The cached playback view belongs to the old state and has to be rebuilt.
        _monoView = null;
        _sync.Apply(Project, false);
        RaiseChanged();
    }
    Project MonoCheckPlaybackView(Project project)
    {
        if (!MixSpaceMonoCheck) return project;
        // The mono view is reused while the same project instance is played, so the device is not
        // appended again on every sync.
        if (_monoView is { Exact: var source, Shown: var played } && ReferenceEquals(source, project))
            return played;
        var mono = new DeviceModel(MonoCheckDeviceId, "utility", "Mono Check") { Params = ImmutableDictionary<string, double>.Empty.Add("mono", 1) };
        var view = project with { Master = project.Master with { Devices = project.Master.Devices.Add(mono) } };
        _monoView = (project, view);
        return view;
    }
    /// <summary>
    /// The stereo correlation Auto Mix heard on a track in its latest listen; null until this
    /// project was analyzed.
    /// </summary>
    public double? MixSpaceCorrelationHeard(ulong trackId)
    {
        if (_autoMixListenings.Count == 0 || _autoMixGeneration != ProjectGeneration) return null;
        // A live Auto Mix analysis takes precedence over the last stored listen.
        var report = AutoMix?.Listening ?? _autoMixListenings[^1];
        return report.Stems.FirstOrDefault(s => s.TrackId == trackId)?.Audio.Correlation;
    }
    /// <summary>
    /// The height lane for a melodic part, read off its own notes: the top note of each moment
    /// in the stretch sets the height, low notes low and high notes high between the bounds.
    /// One breakpoint per distinct onset time (512 at most), written as one undo step.
    /// </summary>
    public IReadOnlyList<MixSpaceKeyframe> WriteMixSpaceHeightFromNotes(
        ulong trackId, double? from = null, double? to = null, double low = -0.5, double high = 1.5)
    {
        var track = RequireMixSpaceTrack(trackId);
        var end = to ?? Math.Max(MasteringEnd, 0);
        var start = from ?? 0;
        if (end <= start) throw new ArgumentException("A stretch runs from a beat to a later one.");
        if (!double.IsFinite(low) || !double.IsFinite(high) || high <= low)
            throw new ArgumentException("The highest height is over the lowest.");
        var notes = track.Clips.OfType<MidiClipModel>().Where(c => c.Enabled)
            .SelectMany(c => c.Notes.Where(n => n.Start >= 0 && n.Start < c.Length)
                .Select(n => (Beat: c.Start + n.Start, n.Pitch)))
            .Where(n => n.Beat >= start && n.Beat <= end).OrderBy(n => n.Beat).ToList();
        if (notes.Count == 0) throw new ArgumentException("The track plays no notes there: height from notes needs a MIDI part.");
        // Notes that start together are one breakpoint, the highest of them the height.
        var tops = notes.GroupBy(n => Math.Round(n.Beat, 4))
            .Select(g => (Beat: g.Key, Pitch: g.Max(n => n.Pitch))).Take(512).ToList();
        var lowest = tops.Min(n => n.Pitch);
        var highest = tops.Max(n => n.Pitch);
        var keyframes = tops.Select(n =>
        {
            var place = MixSpacePlacementAt(trackId, n.Beat);
            // With one distinct pitch there is no range to scale, so the midpoint is used;
            // otherwise pitch maps linearly, e.g. with low -0.5 and high 1.5, the middle pitch
            // gets 0.5.
            var value = highest == lowest ? (low + high) / 2 : low + (high - low) * (n.Pitch - lowest) / (highest - lowest);
            return new MixSpaceKeyframe(n.Beat, place.Azimuth, place.Distance,
                Math.Round(Math.Clamp(value, -2, 4), 3), place.Width, "smooth");
        }).ToList();
        using var _ = BeginUndoGroup(PitchHeightLabel);
        // Writing starts a little before the first breakpoint so the lane moves into it rather
        // than jumping.
        return AutomateMixSpacePlace(trackId, keyframes, false, Math.Max(0, keyframes[0].Beat - TransitionBeatTolerance));
    }

    /// <summary>
    /// Moves the track's distance with the loudness Auto Mix heard on it, one breakpoint per beat
    /// (512 at most), around the place its own curve has it; the depth is 0…2.
    /// </summary>
    public IReadOnlyList<MixSpaceKeyframe> WriteMixSpaceLoudnessMotion(ulong trackId, double depth = 0.5)
    {
        RequireMixSpaceTrack(trackId);
        if (!double.IsFinite(depth) || depth <= 0 || depth > 2)
            throw new ArgumentException("The depth is 0…2 octaves.");
        if (_autoMixListenings.Count == 0 || _autoMixGeneration != ProjectGeneration)
            throw new InvalidOperationException("Analyze in Auto Mix first: the movement follows what it heard.");
        var listening = AutoMix?.Listening ?? _autoMixListenings[^1];
        var stem = listening.Stems.FirstOrDefault(s => s.TrackId == trackId)
            ?? throw new ArgumentException("Auto Mix did not hear this track.");
        var f = stem.Features;
        // Bands may differ in length, so only frames that every band has are read.
        var frames = f.BandFrames.Length == 0 ? 0 : f.BandFrames.Min(b => b.Length);
        if (frames == 0) throw new ArgumentException("Nothing heard of this track.");
        var toBeat = AutoMixSecondsToBeat(listening);
        var rms = Enumerable.Range(0, frames).Select(k => RmsAt(f, k)).ToArray();
        // Frames are timed in seconds and the placement lane runs on beats: each audible frame's
        // loudness is gathered into the whole beat it falls in.
        var powersByBeat = new SortedDictionary<int, List<double>>();
        for (var k = 0; k < frames; k++)
            if (rms[k] > 1e-9) (powersByBeat.TryGetValue((int)Math.Floor(toBeat(k * listening.FrameSeconds)),
                out var s) ? s : powersByBeat[(int)Math.Floor(toBeat(k * listening.FrameSeconds))] = []).Add(rms[k]);
        if (powersByBeat.Count < 2) throw new ArgumentException("Too little of this track to follow.");
        // The mean power of each beat becomes decibels: a mean of 0.01 gives -20 dB.
        var beatLevelsDb = powersByBeat.ToDictionary(x => x.Key, x => 10 * Math.Log10(x.Value.Average()));
        var sorted = beatLevelsDb.Values.Order().ToList();
        double dipAt(double share)
        {
            // The 10th and 90th percentiles of the beat levels; the level above the quietest is
            // scaled so 30 dB reaches the full span of 0.1 × depth.
            double at = sorted[(int)((sorted.Count - 1) * share)];
            var span = 0.1 * depth;
            return Math.Round(Math.Clamp((at - sorted[0]) * span / 30, 0, span), 3);
        }
        var quiet = dipAt(0.1); var loud = dipAt(0.9);
        var keyframes = beatLevelsDb.Take(512).Select(x =>
        {
            var place = MixSpacePlacementAt(trackId, x.Key);
            // Loud beats come closer: the distance shifts by the beat's place between the quietest
            // and loudest, minus the loud offset. When every beat has the same level, the place
            // between them is taken as zero.
            var distance = place.Distance + (sorted[^1] == sorted[0] ? 0 : (x.Value - sorted[0]) /
                (sorted[^1] - sorted[0])) * (loud - quiet) - loud;
            // The key is already the whole beat the breakpoint sits on.
            var beat = (double)x.Key;
            return new MixSpaceKeyframe(beat, place.Azimuth,
                Math.Round(Math.Clamp(distance, 0, 4), 3), place.Height, place.Width, "smooth");
        }).ToList();
        using var _ = BeginUndoGroup(LoudnessMotionLabel);
        return AutomateMixSpacePlace(trackId, keyframes, true, null);
    }

    void KeepDismissedOpened()
    {
        // Dismissals saved with the project are carried into the current set.
        foreach (var done in _dismissedOpened ?? [])
            _autoMixDismissed.Add(done);
    }

    /// <summary>
    /// How the findings moved since the ones shown before: fixed, better, worse or new, the
    /// biggest moves first; empty while Auto Mix has no fresh analysis to compare.
    /// </summary>
    public IReadOnlyList<ScoreMove> AutoMixScoreChange()
    {
        if (AutoMix is not { Stale: false } analysis || _autoMixShownBefore is not { } before) return [];
        var now = analysis.Findings.ToDictionary(f => f.Id, f => (f.Severity, f.Title));
        // Severity is turned into whole points, so changes below half a point count as no change.
        int Points(double severity) => (int)Math.Round(severity * SingingBelowPeakDb);
        List<ScoreMove> moves = [];
        foreach (var (id, (severity, title)) in before)
        {
            if (!now.TryGetValue(id, out var current))
                moves.Add(new ScoreMove(id, title, Points(severity), "fixed"));
            else
            {
                var points = Points(severity - current.Severity);
                if (points != 0) moves.Add(new ScoreMove(id, current.Title, points, points > 0 ? "better" : "worse"));
            }
        }
        foreach (var (id, (severity, title)) in now.Where(n => !before.ContainsKey(n.Key)))
            if (Points(severity) != 0)
                moves.Add(new ScoreMove(id, title, -Points(severity), "new"));
        // The largest changes come first whatever their direction.
        return [.. moves.OrderByDescending(m => Math.Abs(m.Points))];
    }

    /// <summary>
    /// Bounces every enabled render-queue job as a float master into a temporary folder and
    /// measures its loudness and true peak against the job's ceiling; the folder is removed when
    /// the check finishes.
    /// </summary>
    public async Task<IReadOnlyList<DeliveryCheck>> CheckDeliverablesAsync(IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        var jobs = Project.RenderQueue.Where(j => j.Enabled).ToList();
        if (jobs.Count == 0) throw new InvalidOperationException("The render queue is empty: add the versions first (Deliverables…).");
        var folder = Path.Combine(Path.GetTempPath(), "gas-delivery-check-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // Master only, and a 32-bit float bounce: the measurement has to see the peaks the
            // ceiling is cut at, not a reduced version of them.
            var masters = jobs.Select(j => j with { Master = true, Stems = false, Format = AudioExportFormat.Wav, Encoding = AudioExportEncoding.Float32, Dither = false, Realtime = false }).ToList();
            var results = await RunRenderJobsAsync(folder, masters,
                progress is null ? null : new Progress<(int Job, double Progress)>(p => progress.Report((p.Job + p.Progress) / masters.Count)), cancel);
            List<DeliveryCheck> report = [];
            // Results are paired with jobs by position, so the render runner must return them in
            // job order.
            report.AddRange(results.Zip(jobs).Select(x =>
            {
                var file = x.First.Files.FirstOrDefault(File.Exists);
                var analysis = file is null ? null : MixAnalysis.FromWav(file, cancel);
                // A job that is not normalized is measured against -1 dB.
                var ceiling = x.Second.Normalize != AudioNormalization.None ? x.Second.Ceiling : -1;
                var peak = analysis?.TruePeakDb ?? double.NaN;
                return new DeliveryCheck(x.Second.Name, analysis?.IntegratedLufs ?? double.NaN, peak, analysis?.Seconds ?? 0, ceiling,
                    double.IsFinite(peak) && peak > ceiling + 0.05);
            }));
            return report;
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }
    public ulong? AutoMixBypassedTrack => _bypassedTrack is (var track, var generation) && generation == ProjectGeneration ? track : null;
    public void BypassTrackDevices(ulong? trackId)
    {
        if (trackId is ulong id && Project.FindTrack(id) is null) throw new ArgumentException($"Unknown track id {id}.");
        if (AutoMixBypassedTrack == trackId) return;
        // The loudness match is reset when bypass is turned off or moves to another track, so one
        // track's level offset is not applied to another.
        if (trackId is null || _bypassedTrack is (var previous, _) && previous != trackId) AutoMixBypassMatchDb = 0;
        // Like the mono check, the bypass is tied to the current generation and lapses with the
        // next edit.
        _bypassedTrack = trackId is null ? null : (trackId.Value, ProjectGeneration);
        _bypassView = null;
        _sync.Apply(Project, false);
        RaiseChanged();
    }
}
