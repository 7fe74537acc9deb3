/*
 * Renders a project to WAV, AIFF or FLAC files, either as one stereo file (the mix or a single
 * track) or as several outputs (at most one master plus stems) from a single engine pass. Projects
 * that contain a plug-in instrument or device are handed to an IsolatedAudioExport worker, and all
 * others render in-process through Prepare, which builds an AudioEngine from a trimmed copy of the
 * project. When the options need finishing, the graph first renders a lossless intermediate next
 * to the destination. Finish then re-reads that intermediate, may measure loudness and apply gain,
 * encodes the final format and returns an AudioExportReport. Each file is written to a hidden
 * sibling temp file and moved over the destination only after a full flush, and finally blocks
 * delete leftovers on failure or cancellation.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Model;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public static class AudioExport
{
    /// <summary>
    /// Frame interval at which non-realtime loops yield and report progress; the loops render 512
    /// frames per step, so 8192 is reached every 16 full steps.
    /// </summary>
    private const int FinishChunk = 8192;
    /// <summary>
    /// Returns null when no finishing is needed, because only Finish produces a loudness report.
    /// </summary>
    public static async Task<AudioExportReport?> RenderAsync(Project project, string path, AudioExportOptions options,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default, IsolatedAudioExport? isolation = null,
        ulong? trackId = null)
    {
        // The frame count is evaluated before any directory or file is created, so anything it
        // rejects fails early.
        options.FrameCount(project);
        cancellationToken.ThrowIfCancellationRequested();
        if (!options.NeedsFinishing)
        {
            // Without finishing, the graph writes the final file directly at the destination path.
            await RenderGraphAsync(project, path, options, progress, cancellationToken, isolation, trackId);
            return null;
        }
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The intermediate is a hidden, GUID-named sibling in the destination directory, so two
        // concurrent exports of the same target never share it.
        var intermediate = Path.Combine(Path.GetDirectoryName(path)!, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.render.wav");
        try
        {
            // Progress split: the render takes 90% when finishing is a single pass, and 80% when
            // normalization makes Finish read the intermediate twice.
            var share = options.Normalize == AudioNormalization.None ? 0.9 : 0.8;
            await RenderGraphAsync(project, intermediate, options.Intermediate, progress == null ? null : new Scaled(progress, 0, share),
                cancellationToken, isolation, trackId);
            // Finish does synchronous file I/O, so it runs on the thread pool; its progress fills
            // the range from the render share up to 1.
            return await Task.Run(() => Finish(intermediate, path, options, progress == null ? null : new Scaled(progress, share, 1), cancellationToken),
                cancellationToken);
        }
        finally
        {
            // A failed or cancelled export removes its lossless intermediate and leaves the destination untouched.
            if (File.Exists(intermediate)) File.Delete(intermediate);
        }
    }

    static Task RenderGraphAsync(Project project, string path, AudioExportOptions options, IProgress<double>? progress,
        CancellationToken cancellationToken, IsolatedAudioExport? isolation, ulong? trackId)
    {
        // A project with any plug-in must render out of process; with no worker configured this
        // throws rather than rendering plug-ins here.
        if (NeedsIsolation(project))
        {
            if (isolation is null) throw new InvalidOperationException(
                "Plug-in export worker is not configured; no in-process fallback is permitted.");
            return isolation.RenderAsync(project, path, options, progress, cancellationToken, trackId);
        }
        return RenderLocalAsync(project, path, options, progress, cancellationToken, trackId: trackId);
    }

    internal static bool NeedsIsolation(Project project)
    {
        if (project.Master.Devices.Any(External))
            return true;
        // True if any track has a plug-in instrument, or if the master or any track has an
        // external device.
        return project.Tracks.Any(t => (t.Instrument?.IsPlugin ?? false) || t.Devices.Any(External));
    }
    /// <summary>
    /// A device counts as external when it is itself a plug-in or its source is one.
    /// </summary>
    static bool External(DeviceModel device) => device.IsPlugin || (device.Source?.IsPlugin ?? false);

    internal static async Task RenderLocalAsync(Project project, string path, AudioExportOptions options, IProgress<double>? progress = null,
        CancellationToken cancellationToken = default, Action<string>? phase = null, PluginPreflight? validation = null,
        ulong? trackId = null)
    {
        // Validate before creating a device or an output file, and turn a worker request for an unknown
        // or clip-less track into an error instead of creating an empty export.
        if (trackId is { } exportedTrack)
        {
            var exported = project.FindTrack(exportedTrack);
            if (exported is null || !exported.HasClips) throw new ArgumentException("Unknown clip track to render.");
        }
        // total is the number of frames written to the file; latency compensation frames come on
        // top of it and are discarded.
        long total = options.FrameCount(project);
        cancellationToken.ThrowIfCancellationRequested();
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp name is unique per call, and FileMode.CreateNew below fails rather than reuse
        // an existing file.
        string temporary = Path.Combine(Path.GetDirectoryName(path)!,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using var prepared = Prepare(project, options, phase, validation);
            var engine = prepared.Engine;
            phase?.Invoke("render");
            progress?.Report(0);
            var buffer = new float[1024];
            // A separate scratch buffer for the master is needed only when a single track is
            // rendered.
            var masterScratch = trackId is not null ? new float[1024] : null;
            // Render 20 ms in small chunks before playback starts.
            int sampleDrain = (int)Math.Ceiling(options.SampleRate * 0.02);
            // Pre-roll example: at 48000 Hz, 0.02 s rounds up to 960 frames, rendered as 512 and
            // then 448 before Play.
            while (sampleDrain > 0) { cancellationToken.ThrowIfCancellationRequested(); int frames=Math.Min(buffer.Length/2, sampleDrain); Render(frames); sampleDrain -= frames; engine.Idle(); }
            engine.Play();
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
            using (var writer = new ExportFileWriter(stream, options, total))
            {
                // Discards the engine's reported latency (the track's own latency for a
                // single-track export), so the first written frame lines up with the start of the
                // range.
                int discard = trackId is { } renderedTrack ? engine.GetTrackLatency(renderedTrack) : engine.GetLatency();
                while (discard > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested(); int frames=Math.Min(buffer.Length/2, discard); Render(frames); discard -= frames; engine.Idle(); phase?.Invoke("latency");
                    // Yields for a millisecond between latency chunks, but not after the last one.
                    if (discard>0) await Task.Delay(1, cancellationToken);
                }
                phase?.Invoke("render");
                var clock = System.Diagnostics.Stopwatch.StartNew();
                long done = 0;
                while (done < total)
                {
                    // A cancelled export leaves only the removed temporary file behind.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each step renders at most 512 stereo frames (1024 interleaved floats), and
                    // less on the final partial step.
                    int frames = (int)Math.Min(buffer.Length / 2, total - done);
                    Render(frames);
                    writer.Write(buffer.AsSpan(0, frames * 2));
                    done += frames;
                    if (options.Realtime)
                    {
                        // Realtime pacing: after 48000 frames at 48000 Hz the loop waits until one
                        // second has elapsed since the clock started.
                        var wait = TimeSpan.FromSeconds((double)done / options.SampleRate) - clock.Elapsed;
                        if (wait > TimeSpan.Zero) await Task.Delay(wait, cancellationToken);
                    }
                    else if (done % FinishChunk == 0) await Task.Delay(1, cancellationToken);
                    engine.Idle();
                    // Reports on every realtime step, but only every FinishChunk frames and at the
                    // end otherwise, so the last report is exactly 1.
                    if (options.Realtime || done == total || done % FinishChunk == 0) progress?.Report((double)done / total);
                }
                writer.Flush();
                // Flushes to disk before the move, so the replaced file is complete on storage and
                // not only in the OS cache.
                stream.Flush(flushToDisk: true);
            }
            // Only a fully written and flushed file replaces an existing export.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, path, overwrite: true);
            phase?.Invoke("dispose");

            void Render(int frames)
            {
                // Renders one track into the buffer, with the master output going to the scratch
                // buffer.
                if (trackId is { } track) engine.RenderTrack(track, buffer.AsSpan(0, frames * 2), masterScratch!.AsSpan(0, frames * 2));
                else engine.Render(buffer.AsSpan(0, frames * 2));
            }
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Builds and configures an engine for the export; ownership passes to the returned
    /// PreparedRender, and any exception before that disposes the engine.
    /// </summary>
    static PreparedRender Prepare(Project project, AudioExportOptions options, Action<string>? phase, PluginPreflight? validation)
    {
        phase?.Invoke("load");
        var engine = new AudioEngine(new EngineOptions(options.SampleRate, 512, 2, validation));
        // Each plug-in validation change re-announces the load phase to the caller.
        if (phase != null) engine.PluginValidation.Changed += (_, _) => phase("load");
        try
        {
            // Offline rendering is enabled unless the export is realtime.
            engine.SetOfflineRendering(!options.Realtime);
            var sync = new EngineSync(engine, new SampleLibrary(engine));
            // A failed plugin load would otherwise be deferred; rendering now would silently substitute
            // a pass-through unit while reporting success. The catch below disposes the engine.
            sync.Warning += problem => throw new InvalidOperationException($"Export failed: {problem}");
            var engineView = DisabledTracks.EngineView(project);
            var engineProject = engineView with
            {
                // The timeline loop is an app-transport concern; an export always renders its own range.
                Loop = new LoopRegion(false, 0, 16, false, false, false),
                Tracks = engineView.Tracks.Select(t => t with
                {
                    // Editing controls produce no audio; clips are cut to the exported range.
                    Arm=false, Monitor=MonitorMode.Off, TakeLanes=[],
                    SessionClips=ImmutableDictionary<ulong, SessionClipModel>.Empty,
                    Clips = t.Clips.Select(c => c.Slice(options.Start, options.End, project.Tempo, project.TempoMap)).OfType<ClipModel>().ToImmutableList()
                }).ToImmutableList()
            };
            sync.Apply(engineProject, hostState: true);
            engine.SetModulations(engineProject.Modulations.Select(m =>
            {
                var slot = sync.DeviceSlot(m.TargetTrackId, m.TargetDeviceId)
                    ?? throw new InvalidOperationException("Missing modulation target.");
                // First throws if the target device exposes no parameter with the modulated id, so
                // a dangling modulation fails the export.
                return m.ToEngine(engine.DeviceParameters(m.TargetTrackId, slot, int.MaxValue).First(p => p.Id == m.Param));
            }).ToArray());
            engine.SetSidechains(DawSession.SidechainsOf(engineProject));
            engine.SetMidiRoutes(DawSession.MidiRoutesOf(engineProject));
            // Turns the metronome and count-in off and moves the playhead to the export start
            // before the pre-roll.
            engine.SetMetronome(false, 0); engine.SetCountIn(0); engine.Locate(options.Start);
            return new PreparedRender(engine, sync);
        }
        catch { engine.Dispose(); throw; }
    }

    /// <summary>
    /// Returns only the header bytes: the writer writes the header in its constructor, and no
    /// samples are written before it is disposed.
    /// </summary>
    internal static byte[] Header(AudioExportOptions options, long frames)
    {
        using var stream = new MemoryStream();
        using (var _ = new ExportFileWriter(stream, options, frames)) { }
        return stream.ToArray();
    }

    internal static int Quantize(float raw, int bits, bool dither)
    {
        // A non-finite sample cannot be clamped; treat it as silence rather than feeding NaN through the cast.
        float sample = float.IsFinite(raw) ? raw : 0;
        // Full scale for the bit depth, e.g. 32768 for 16 bits; the dither is the difference of
        // two uniform draws, a triangular value in (-1, 1) LSB.
        double scale = 1L << (bits - 1), noise = dither ? Random.Shared.NextDouble() - Random.Shared.NextDouble() : 0;
        // The result is clamped to the signed range: at 16 bits, 1.0 becomes 32767 rather than
        // 32768, and -1.0 becomes -32768.
        return (int)Math.Clamp(Math.Round(Math.Clamp(sample, -1, 1) * scale + noise), -scale, scale - 1);
    }

    static AudioExportReport Finish(string intermediate, string path, AudioExportOptions options, IProgress<double>? progress,
        CancellationToken cancellation)
    {
        var intermediateOptions = options.Intermediate;
        using var input = new FileStream(intermediate, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        // The intermediate header size is measured with zero frames, then subtracted from the file
        // length.
        int header = Header(intermediateOptions, 0).Length;
        // Eight bytes per frame, which is two 32-bit floats; a file of header h plus 8n bytes
        // holds n frames, and any other length is rejected.
        long frames = (input.Length - header) / 8;
        if (frames < 0 || input.Length != header + frames * 8) throw new InvalidDataException("Unexpected intermediate render size.");
        byte[] readBuffer = new byte[65536];
        float[] samples = new float[16384];
        // Normalizing takes two passes over the intermediate (measure, then write); pass indexes
        // the current one for progress.
        int passes = options.Normalize == AudioNormalization.None ? 1 : 2, pass = 0;
        var meter = new LoudnessMeter(options.SampleRate, true);
        double gain = 0;
        bool limited = false;
        if (options.Normalize != AudioNormalization.None)
        {
            input.Position = header;
            for (long done = 0; ReadSamples() is var read && read > 0; done += read / 2)
            {
                cancellation.ThrowIfCancellationRequested();
                meter.Process(samples.AsSpan(0, read)); ReportPass(done);
            }
            meter.Finish(); pass = 1;
            (gain, limited) = NormalizationGain(meter, options);
        }
        // Write a private sibling temp and swap it into place only once the whole file is written;
        // any failure or cancellation removes it, leaving an existing export untouched.
        string temporary = Path.Combine(Path.GetDirectoryName(path)!, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Delete, 65536);
            // The writer for WAV or AIFF only encodes samples; normalization and analysis are
            // handled here, so they are cleared in its options.
            var writeOptions = options with { Normalize = AudioNormalization.None, Analyze = false };
            // Converts dB to a linear factor, e.g. -6 dB gives about 0.501; zero gain skips the
            // multiply entirely.
            float scale = (float)Math.Pow(10, gain / 20);
            // Without normalization the meter reads the samples while they are written.
            bool committed = passes == 1;
            using var flac = options.Format == AudioExportFormat.Flac
                ? new FlacWriter(stream, options.SampleRate, options.Bits, "GAS Music Studio " + ReleaseInfoVersion) : null;
            using var classic = flac == null ? new ExportFileWriter(stream, writeOptions, frames) : null;
            var quantized = flac == null ? null : new int[16384];
            input.Position = header;
            for (long done = 0; ReadSamples() is var read && read > 0; done += read / 2)
            {
                cancellation.ThrowIfCancellationRequested();
                Span<float> data = samples.AsSpan(0, read);
                if (committed) meter.Process(data);
                if (gain != 0) for (int i = 0; i < data.Length; i++) data[i] *= scale;
                if (flac != null)
                {
                    for (int i = 0; i < data.Length; i++) quantized![i] = Quantize(data[i], options.Bits, options.Dither);
                    flac.Write(quantized!.AsSpan(0, read));
                }
                else classic!.Write(data);
                ReportPass(done);
            }
            if (committed) meter.Finish();
            flac?.Finish();
            classic?.Flush();
            stream.Flush(flushToDisk: true);
            // Only a fully written and normalized file replaces an existing export.
            cancellation.ThrowIfCancellationRequested();
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        progress?.Report(1);
        // Silence has non-finite loudness and peak readings; leaving them intact avoids making
        // normalization create arbitrary numbers from clamp(NaN).
        return new(Offset(meter.Integrated), meter.LoudnessRange, Offset(meter.MaxMomentary), Offset(meter.MaxShortTerm),
            Offset(LoudnessMeter.ToDb(meter.TruePeak)), Offset(LoudnessMeter.ToDb(meter.SamplePeak)), gain, limited);

        int ReadSamples()
        {
            // Keep whole stereo frames together.
            int read = input.Read(readBuffer, 0, readBuffer.Length);
            // When a read stops mid-frame, the rest of that frame is read exactly; the size check
            // above makes a clean frame boundary at end of file.
            if (read % 8 != 0) { input.ReadExactly(readBuffer, read, 8 - read % 8); read += 8 - read % 8; }
            Buffer.BlockCopy(readBuffer, 0, samples, 0, read);
            return read / sizeof(float);
        }
        // Overall progress across passes, e.g. pass 1 of 2 at half the frames gives (1 + 0.5) / 2
        // = 0.75; an empty file counts as a finished pass.
        void ReportPass(long done) => progress?.Report((pass + (frames == 0 ? 1.0 : (double)done / frames)) / passes);
        // Readings are taken before the gain, so finite values are shifted by the applied gain to
        // describe the written file.
        double Offset(double db) => double.IsFinite(db) ? db + gain : db;
    }

    // A silent pass, whose readings are infinite or NaN, leaves the gain untouched; a loudness
    // target that would push the true peak over the ceiling is lowered to the ceiling and flagged.
    internal static (double GainDb, bool TruePeakLimited) NormalizationGain(LoudnessMeter meter, AudioExportOptions options)
    {
        // The true peak comes from the first pass; a non-finite value (silence) means no gain.
        double peak = LoudnessMeter.ToDb(meter.TruePeak);
        if (!double.IsFinite(peak)) return (0, false);
        // Peak mode moves the true peak onto the target, e.g. target -1 with peak -6 gives +5 dB;
        // the gain is clamped to ±60 dB and never flagged.
        if (options.Normalize == AudioNormalization.Peak) return (Math.Clamp(options.Target - peak, -60, 60), false);
        double measured = meter.Integrated;
        if (!double.IsFinite(measured)) return (0, false);
        double gain = Math.Clamp(options.Target - measured, -60, 60);
        // Example: target -14, integrated -20 gives +6 dB, and a peak of -3 would reach +3 above a
        // -1 ceiling, so the gain becomes -1 - (-3) = 2 dB and is flagged.
        return peak + gain > options.Ceiling ? (options.Ceiling - peak, true) : (gain, false);
    }

    /// <summary>
    /// Three-part assembly version, or empty when the assembly has none.
    /// </summary>
    static string ReleaseInfoVersion => typeof(AudioExport).Assembly.GetName().Version?.ToString(3) ?? "";

    public static AudioExportOptions StemOptions(AudioExportOptions options) => options with
    {
        // Stems are written without normalization or analysis.
        Normalize = AudioNormalization.None, Analyze = false
    };

    /// <summary>
    /// Returns the master's report when a master output is included and finishing runs, and null
    /// otherwise.
    /// </summary>
    public static async Task<AudioExportReport?> RenderOutputsAsync(Project project, IReadOnlyList<RenderOutput> outputs,
        AudioExportOptions options, StemTap tap = StemTap.PostFader, IProgress<double>? progress = null,
        CancellationToken cancellationToken = default, IsolatedAudioExport? isolation = null)
    {
        ValidateOutputs(project, outputs);
        options.FrameCount(project);
        cancellationToken.ThrowIfCancellationRequested();
        // Paths are made absolute once, so the intermediates and later moves all refer to the same
        // files.
        var finals = outputs.Select(o => o with { Path = Path.GetFullPath(o.Path) }).ToArray();
        if (!options.NeedsFinishing) { await RenderOutputsGraphAsync(project, finals, options, tap, progress, cancellationToken, isolation); return null; }
        var intermediates = finals.Select(o =>
            o with { Path = Path.Combine(Path.GetDirectoryName(o.Path)!, $".{Path.GetFileName(o.Path)}.{Guid.NewGuid():N}.render.wav") }).ToArray();
        try
        {
            foreach (var f in finals) Directory.CreateDirectory(Path.GetDirectoryName(f.Path)!);
            await RenderOutputsGraphAsync(project, intermediates, options.Intermediate, tap, progress == null ? null : new Scaled(progress, 0, 0.8),
                cancellationToken, isolation);
            AudioExportReport? mix = null;
            for (int i = 0; i < finals.Length; i++)
            {
                // The mix normalizes over the full session; each stem is finished independently.
                var part = progress == null ? null : new Scaled(progress, 0.8 + 0.199999999999999956 * i / finals.Length, 0.8 + 0.199999999999999956 * (i + 1) / finals.Length);
                // Outputs are finished one after another; the master keeps the full options, and
                // stems drop normalization and analysis.
                var report = await Task.Run(() => Finish(intermediates[i].Path, finals[i].Path, finals[i].TrackId is null ? options : StemOptions(options),
                    part, cancellationToken), cancellationToken);
                if (finals[i].TrackId is null) mix = report;
            }
            return mix;
        }
        finally
        {
            // All intermediates are removed whether finishing succeeded or not.
            foreach (var i in intermediates) if (File.Exists(i.Path)) File.Delete(i.Path);
        }
    }

    // Shared request validation for the in-process and isolated paths, so the worker applies the
    // same limits and raises the same errors as this file's own API.
    internal static void ValidateOutputs(Project project, IReadOnlyList<RenderOutput> outputs)
    {
        if (outputs.Count==0) throw new ArgumentException("Nothing to render.");
        // An output with no TrackId is the master; two master outputs are rejected.
        if (outputs.Count(o=>o.TrackId is null)>1) throw new ArgumentException("Only one Master output per render.");
        if (outputs.Count(o=>o.TrackId is not null)>512)
            throw new ArgumentException($"At most {512} stems per render.");
        foreach (var output in outputs)
        {
            if (string.IsNullOrWhiteSpace(output.Path)) throw new ArgumentException("Every output needs a file path.");
            if (output.TrackId is {} internalId && project.FindTrack(internalId) is null)
                throw new ArgumentException($"Unknown track {internalId} to render as a stem.");
        }
        // Duplicate targets are compared by full path, case-sensitively on Linux and
        // case-insensitively elsewhere.
        if (outputs.Select(o=>Path.GetFullPath(o.Path)).Distinct(OperatingSystem.IsLinux()?StringComparer.Ordinal:StringComparer.OrdinalIgnoreCase).Count()!=outputs.Count)
            throw new ArgumentException("Two outputs write the same file.");
    }

    static Task RenderOutputsGraphAsync(Project project, IReadOnlyList<RenderOutput> outputs, AudioExportOptions options, StemTap tap,
        IProgress<double>? progress, CancellationToken cancellationToken, IsolatedAudioExport? isolation)
    {
        // Uses the same routing rule as single-file renders: plug-in projects require the worker.
        if (NeedsIsolation(project))
            return (isolation ?? throw new InvalidOperationException(
                "Plug-in export worker is not configured; no in-process fallback is permitted."))
                .RenderOutputsAsync(project, outputs, options, tap, progress, cancellationToken);
        return RenderOutputsLocalAsync(project, outputs, options, tap, progress, cancellationToken);
    }
    internal static async Task RenderOutputsLocalAsync(Project project, IReadOnlyList<RenderOutput> outputs, AudioExportOptions options, StemTap tap,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default, Action<string>? phase = null,
        PluginPreflight? validation = null)
    {
        ValidateOutputs(project, outputs);
        long total = options.FrameCount(project);
        cancellationToken.ThrowIfCancellationRequested();
        string[] paths = outputs.Select(o => Path.GetFullPath(o.Path)).ToArray(), temporaries = paths
            .Select(p => Path.Combine(Path.GetDirectoryName(p)!, $".{Path.GetFileName(p)}.{Guid.NewGuid():N}.tmp")).ToArray();
        // These arrays are shared with the finally block, which disposes any writer or stream
        // still open.
        var streams = new FileStream?[paths.Length]; var writers = new ExportFileWriter?[paths.Length];
        try
        {
            foreach (string p in paths) Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            using var prepared = Prepare(project, options, phase, validation);
            var engine = prepared.Engine;
            phase?.Invoke("render");
            progress?.Report(0);
            // Stem track ids in output order; the engine fills one stereo block per entry.
            ulong[] stemIndex = outputs.Select(o => o.TrackId).OfType<ulong>().ToArray();
            // The master may carry more than two channels; only its first pair becomes the file.
            int channels = (int)engine.OutputChannels;
            float[] master = new float[512 * channels];
            float[] stereo = new float[512 * 2];
            // For a chunk of n frames, stem s occupies floats s*n*2 up to (s+1)*n*2, which the
            // indexing below relies on.
            float[] stems = new float[stemIndex.Length * 512 * 2];
            // Render 20 ms in small chunks before playback starts.
            int sampleDrain = (int)Math.Ceiling(options.SampleRate * 0.02);
            while (sampleDrain > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int frames=Math.Min(512, sampleDrain);
                RenderStems(frames); sampleDrain -= frames; engine.Idle();
            }
            engine.Play();
            // Pair each output with its stem by track, not file order, so a mix or tap bus
            // between two stems can never shift every following stem by one.
            var skip = new long[outputs.Count]; var written = new long[outputs.Count]; var stemOf = new int[outputs.Count];
            // Example: outputs [stem A, master, stem B] give stemOf [0, -1, 1].
            for (int i = 0, s = 0; i < outputs.Count; i++)
            {
                stemOf[i] = outputs[i].TrackId is null ? -1 : s++;
                // Each output skips its own latency: a stem uses its track path's latency, and the
                // master uses the engine's.
                skip[i] = outputs[i].TrackId is { } track ? engine.GetTrackPathLatency(track) : engine.GetLatency();
            }
            for (int i = 0; i < paths.Length; i++)
            {
                streams[i] = new FileStream(temporaries[i], FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536);
                writers[i] = new ExportFileWriter(streams[i]!, options, total);
            }
            // Render past the end by the largest latency so every output gets its full length.
            long length = total + skip.Max();
            var clock = System.Diagnostics.Stopwatch.StartNew(); long done = 0; double reported = 0;
            while (done < length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int chunk = (int)Math.Min(512, length - done);
                RenderStems(chunk);
                for (int i = 0; i < outputs.Count; i++)
                {
                    // Example: a 512-frame chunk with 300 frames still to skip uses offset 300 and
                    // writes at most 212 frames.
                    int offset = (int)Math.Min(chunk, skip[i]); skip[i] -= offset;
                    // Caps each output at total, so outputs with less latency stop writing while
                    // rendering continues for the others.
                    int write = (int)Math.Min(chunk - offset, total - written[i]);
                    if (write > 0)
                    {
                        ReadOnlySpan<float> frames;
                        if (stemOf[i] >= 0) frames = stems.AsSpan(stemOf[i] * chunk * 2 + offset * 2, write * 2);
                        else
                        {
                            // Only the master's first stereo pair becomes the file.
                            for (int n = 0; n < write; n++) { stereo[2 * n] = master[(offset + n) * channels]; stereo[2 * n + 1] = master[(offset + n) * channels + 1]; }
                            frames = stereo.AsSpan(0, write * 2);
                        }
                        writers[i]!.Write(frames);
                        written[i] += write;
                    }
                }
                done += chunk;
                if (options.Realtime) { var wait = TimeSpan.FromSeconds((double)done / options.SampleRate) - clock.Elapsed; if (wait > TimeSpan.Zero) await Task.Delay(wait, cancellationToken); }
                else if (done % FinishChunk == 0) await Task.Delay(1, cancellationToken);
                engine.Idle();
                double ratio = (double)done / length;
                // Progress is reported only when it grows, so the caller never sees it go
                // backwards.
                if (options.Realtime || done == length || done % FinishChunk == 0) { if (ratio > reported) { reported = ratio; progress?.Report(ratio); } }
            }
            // Each writer and stream is closed and its slot nulled before any move, so the finally
            // block does not dispose it again.
            for (int i = 0; i < paths.Length; i++) { writers[i]!.Flush(); streams[i]!.Flush(flushToDisk: true); writers[i]!.Dispose(); streams[i]!.Dispose(); writers[i] = null; streams[i] = null; }
            // Only after every stem has been written and flushed does any final file get replaced.
            cancellationToken.ThrowIfCancellationRequested();
            // Final files are replaced one at a time after all temps are complete.
            for (int i = 0; i < paths.Length; i++) File.Move(temporaries[i], paths[i], overwrite: true);
            phase?.Invoke("dispose");

            void RenderStems(int frames) => engine.RenderStems(stemIndex, stems.AsSpan(0, stemIndex.Length * frames * 2),
                tap == StemTap.PostFader, master.AsSpan(0, frames * channels));
        }
        finally
        {
            // Disposes anything still open before deleting it, since an open temp file may not be
            // deletable.
            for (int i = 0; i < paths.Length; i++) { writers[i]?.Dispose(); streams[i]?.Dispose(); if (File.Exists(temporaries[i])) File.Delete(temporaries[i]); }
        }
    }

    /// <summary>
    /// Maps progress from 0 to 1 into the range from to to, e.g. 0.8 to 0.9 with 0.5 reports 0.85;
    /// input is clamped first.
    /// </summary>
    sealed class Scaled(IProgress<double> target, double from, double to) : IProgress<double>
    {
        public void Report(double value) => target.Report(from + (to - from) * Math.Clamp(value, 0, 1));
    }

    /// <summary>
    /// Keeps the engine and its sync together for the render; disposing it disposes only the
    /// engine.
    /// </summary>
    private sealed class PreparedRender : IDisposable
    {
        public PreparedRender(AudioEngine engine, EngineSync sync) { Engine = engine; Sync = sync; }
        public AudioEngine Engine { get; }
        public EngineSync Sync { get; }
        public void Dispose() => Engine.Dispose();
    }
    
    /// <summary>
    /// Writes the full WAV or AIFF header up front from the given frame count, then encodes stereo
    /// samples; callers supply exactly that many frames.
    /// </summary>
    private sealed class ExportFileWriter : IDisposable
    {
        private readonly BinaryWriter _writer;
        private readonly AudioExportOptions _options;

        public ExportFileWriter(Stream stream, AudioExportOptions options, long frames)
        {
            // leaveOpen keeps the stream open after this writer is disposed, since the caller owns
            // it.
            _writer = new(stream, System.Text.Encoding.ASCII, true);
            _options = options;
            // Data size in bytes, e.g. one second of 48000 Hz 24-bit stereo is 48000*2*3 = 288000;
            // checked throws when it exceeds the 32-bit RIFF and AIFF size fields.
            uint data = checked((uint)(frames * 2 * (options.Bits / 8)));
            bool wideFloat = options.Format == AudioExportFormat.Wav && options.Encoding == AudioExportEncoding.Float32;
            if (options.Format == AudioExportFormat.Wav)
            {
                // The RIFF size counts everything after its own field: 36 bytes of WAVE, fmt and
                // data headers, plus 12 for the fact chunk in float files.
                Ascii("RIFF"); _writer.Write(data + (wideFloat ? 48u : 36)); Ascii("WAVEfmt "); _writer.Write(16u);
                // Format tag 3 is IEEE float and 1 is integer PCM, always with two channels.
                _writer.Write((ushort)(wideFloat ? 3 : 1)); _writer.Write((ushort)2);
                _writer.Write(options.SampleRate); _writer.Write(options.SampleRate * 2 * (uint)(options.Bits / 8));
                _writer.Write((ushort)(2 * options.Bits / 8)); _writer.Write((ushort)options.Bits);
                if (wideFloat) { Ascii("fact"); _writer.Write(4u); _writer.Write((uint)frames); }
                Ascii("data"); _writer.Write(data);
            }
            else
            {
                // The FORM size is data plus 46: 4 for AIFF, 26 for the COMM chunk and 16 for the
                // SSND header with its offset and block size.
                Ascii("FORM"); Big(data + 46, 4); Ascii("AIFFCOMM"); Big(18, 4); Big(2, 2);
                Big((ulong)frames, 4); Big((uint)options.Bits, 2);
                // Example: 44100 Hz gives exponent 15, written as 15 + 16383 = 16398, and the
                // mantissa 44100/32768 * 2^63.
                int exponent = (int)Math.Floor(Math.Log2(options.SampleRate));
                Big((uint)(exponent + 16383), 2);
                // The 80-bit extended sample rate: mantissa = rate * 2^(63 - exponent).
                Big((ulong)(options.SampleRate / Math.Pow(2, exponent) * Math.Pow(2, 63)), 8);
                Ascii("SSND"); Big(data + 8, 4); Big(0, 4); Big(0, 4);
            }
        }
        private void Big(ulong value, int bytes)
        {
            // Big-endian: the most significant of the requested bytes comes first.
            for (int i = bytes - 1; i >= 0; i--) _writer.Write((byte)(value >> i * 8));
        }
        public void Write(ReadOnlySpan<float> samples)
        {
            foreach(float raw in samples)
            {
                // Non-finite samples are written as silence in every encoding.
                float value = float.IsFinite(raw) ? raw : 0;
                if (_options.Encoding == AudioExportEncoding.Float32) _writer.Write(value);
                else
                {
                    long quantized = Quantize(value, _options.Bits, _options.Dither), width = _options.Bits / 8;
                    // A negative value cast to ulong keeps its two's-complement low bytes, so
                    // writing width bytes gives the correct signed sample; WAV writes the same
                    // bytes least significant first.
                    if (_options.Format == AudioExportFormat.Aiff) Big((ulong)quantized, (int)width);
                    else for (int byteIndex = 0; byteIndex < width; byteIndex++) _writer.Write((byte)(quantized >> byteIndex * 8));
                }
            }
        }
        public void Flush() => _writer.Flush();
        public void Dispose() => _writer.Dispose();
        private void Ascii(string value) => _writer.Write(System.Text.Encoding.ASCII.GetBytes(value));
    }
}
