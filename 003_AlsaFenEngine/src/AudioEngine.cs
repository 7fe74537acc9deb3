/*
 * Wraps one native audio engine handle in a managed class that exposes transport, tracks, MIDI,
 * devices, samples, DJ decks, effect proxies and room correction. Each public member turns managed
 * arguments (spans, lists, strings, records) into native structs or pinned buffers, makes one or
 * two NativeMethods calls, and passes the integer result to Check, which throws EngineException
 * for anything but Ok. Almost every instance call goes through the private Handle property, which
 * throws ObjectDisposedException once Dispose has closed the handle. The constructor and several
 * static catalogue methods first require the native API version to equal ExpectedApiVersion.
 * Per-track dictionaries remember device types for plug-in state preflight and count analyser
 * users under a lock.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using AlsaFen.Engine.Interop;

namespace AlsaFen.Engine;

/// <summary>High-level, disposable wrapper around the native realtime engine.</summary>
public sealed partial class AudioEngine : IDisposable
{
    /// <summary>
    /// EnsureCompatible compares NativeMethods.ApiVersion with this value and throws
    /// EngineException(Unsupported) on any mismatch, higher or lower, so this constant has to
    /// change in step with the native binary.
    /// </summary>
    public const uint ExpectedApiVersion = 97;

    /// <summary>ID of the master effect chain. Zero never names a timeline track.</summary>
    public const ulong MasterTrackId = 0;
    public const ulong NoOutput = ulong.MaxValue;
    /// <summary>
    /// Owned native handle, released only by Dispose. Most members read it through Handle, which
    /// throws once it is closed; CpuLoad, TrackCpuLoad, AudioThreads and StreamMisses test
    /// IsClosed/IsInvalid on this field directly and return zero instead of throwing.
    /// </summary>
    private readonly EngineHandle _handle;
    /// <summary>
    /// RenderStems refuses more track IDs than this, which also bounds its stackalloc of per-track
    /// pointers to 512 entries.
    /// </summary>
    public const int MaxStems = 512;
    /// <summary>
    /// Byte bound shared by SendMidiSysEx, SendMidiShort and SendMidiSysEx8; ReadTrackSignal also
    /// uses it as the largest per-channel buffer length it accepts.
    /// </summary>
    public const int MaxMidiSystemBytes = 4096;
    public const int MidiSystemQueueCapacity = 128;
    /// <summary>
    /// Number of enum labels that fit inline in an NdParamInfo. DeviceParameters(string) refetches
    /// the full list for parameters reporting this many or more, and CreateProxy copies at most
    /// this many inline.
    /// </summary>
    private const int MaxInlineEnumLabels = 8;
    /// <summary>
    /// Capacity of the calibration arrays in GetCvCalibration and GetCvCalibrationStatus, whose
    /// counts are clamped to it; SetAudioThreads also clamps its worker count to 0..32 with this
    /// value.
    /// </summary>
    public const int CvCalibrationPoints = 32;
    /// <summary>
    /// Default processing block size that CreateFxProxy passes to FxProxyCreate;
    /// CreateFxProxyLinked lets the caller override it.
    /// </summary>
    public const int FxProxyQuantum = 512;
    /// <summary>
    /// Default pipeline size that CreateFxProxy passes to FxProxyCreate alongside the quantum; also
    /// the default of CreateFxProxyLinked.
    /// </summary>
    public const int FxProxyPipeline = 2048;

    /// <summary>The impulse response loaded in a convolution slot with a waveform of the requested points; null on failure.</summary>
    public unsafe ImpulseInfo? GetImpulse(ulong trackId, int slot, int points = 256)
    {
        // A negative points count becomes an empty buffer rather than an exception; fixed over an
        // empty array yields a null pointer, so the native side then sees a null waveform with
        // length 0.
        var wave = new float[Math.Max(0, points)];
        int r;
        NdImpulseInfo info;
        // slot goes through checked, so a negative slot throws OverflowException before the native
        // call; the waveform array is pinned only for this statement.
        fixed (float* p = wave) r = NativeMethods.ConvolutionGetImpulse(Handle, trackId, checked((uint)slot), out info, p, (uint)wave.Length);
        // Unlike most members this method never throws on a native failure: any nonzero result,
        // including an empty or missing slot, yields null.
        if (r != 0) return null;
        // Fixed-size native text fields are read with their own capacities (1024 bytes for the
        // reference, 256 for name and error); the waveform array filled by the native call is
        // returned as is.
        return new ImpulseInfo(
            NativeMethods.FixedToString(info.Reference, 1024),
            NativeMethods.FixedToString(info.Name, 256),
            NativeMethods.FixedToString(info.Error, 256),
            (int)info.Channels, (int)info.SourceRate, info.Seconds, info.Loaded != 0, info.Building != 0, wave);
    }
    /// <summary>Factory impulses discovered from the app bundle or repository checkout.</summary>
    public static IReadOnlyList<FactoryImpulse> FactoryImpulses()
    {
        var result = new List<FactoryImpulse>();
        // Static and needs no engine instance; it does not call EnsureCompatible, unlike
        // DeviceTypes and DeviceParameters(string).
        var count = NativeMethods.ConvolutionFactoryCount();
        for (uint i = 0; i < count; i++)
        {
            // Entries whose fetch fails are skipped silently, so the list can be shorter than the
            // reported count; indexes stay 0..count-1 regardless.
            if (NativeMethods.ConvolutionFactoryGet(i, out var raw) != (int)EngineResult.Ok) continue;
            // FixedToString reads each inline text field with its declared capacity: 64 bytes for
            // ID and name, 32 for category.
            unsafe { result.Add(new(NativeMethods.FixedToString(raw.Id, 64), NativeMethods.FixedToString(raw.Name, 64), NativeMethods.FixedToString(raw.Category, 32), (int)raw.Channels, raw.Seconds)); }
        }
        return result;
    }

    /// <summary>Retained plug-in description and bounded-load preflight configuration.</summary>
    public PluginPreflight PluginValidation { get; }

    /// <summary>
    /// Track ID to type ID of the instrument last set by SetInstrument; LoadDeviceState reads it
    /// for slot 0 to decide whether plug-in state must pass preflight.
    /// </summary>
    private readonly Dictionary<ulong, string> _instrumentTypes = new();
    /// <summary>
    /// Per-track effect descriptors where effect slot N (1-based) is entry N-1; LoadDeviceState
    /// reads it, and SetTracks prunes it while always keeping the master chain key.
    /// </summary>
    private readonly Dictionary<ulong, EffectDescriptor[]> _effectTypes = new();
    /// <summary>
    /// Number of current UseTrackAnalyzer users per track. A key exists only while its count is
    /// positive, and the dictionary itself is the lock object for those updates.
    /// </summary>
    private readonly Dictionary<ulong, int> _analyzerUsers = new();

    /// <summary>Create an engine instance with the provided immutable startup options.</summary>
    public AudioEngine(EngineOptions? options = null)
    {
        // The version check runs before any native engine is created, so a mismatched binary fails
        // with EngineException(Unsupported) and no handle is allocated.
        EnsureCompatible();
        options ??= new EngineOptions();
        // A null PluginValidation in the options falls back to PluginPreflight.Default, so the
        // property is never null afterwards.
        PluginValidation = options.PluginValidation ?? PluginPreflight.Default;
        // EngineConfigInit fills the native defaults first; only sample rate, block size and
        // output channels are overwritten, leaving every other config field at its native default.
        NativeMethods.EngineConfigInit(out var cfg);
        cfg.SampleRate = options.SampleRate;
        cfg.MaxBlockSize = options.MaxBlockSize;
        cfg.OutputChannels = options.OutputChannels;
        // If creation fails Check throws and the constructor aborts, so a constructed AudioEngine
        // always holds a created handle.
        Check(NativeMethods.EngineCreate(in cfg, out _handle));
        // Read back from the native engine rather than copied from the options, so buffer checks
        // in Render, RenderTrack, RenderStems, RenderWithInput and RenderHosted use the channel
        // count the engine actually uses.
        OutputChannels = NativeMethods.EngineOutputChannels(_handle);
    }

    /// <summary>Native implementation version.</summary>
    public static string Version => NativeMethods.PtrToString(NativeMethods.VersionString());

    /// <summary>Native binary API version, independent of semantic/package version.</summary>
    public static uint ApiVersion => NativeMethods.ApiVersion();

    /// <summary>Current native sample rate in Hertz.</summary>
    public uint SampleRate => NativeMethods.EngineSampleRate(Handle);

    /// <summary>Fixed output channel count fixed when the native engine is created.</summary>
    public uint OutputChannels { get; }

    /// <summary>True while native audio streams are running.</summary>
    public bool IsAudioRunning => NativeMethods.EngineAudioIsRunning(Handle) != 0;

    /// <summary>Current fraction of the available audio block duration spent rendering.</summary>
    public float CpuLoad => _handle.IsClosed || _handle.IsInvalid ? 0 : NativeMethods.EngineGetCpuLoad(Handle);

    /// <summary>Enable deterministic non-realtime rendering when true.</summary>
    public void SetOfflineRendering(bool offline) =>
        Check(NativeMethods.EngineSetOfflineRendering(Handle, offline ? 1 : 0));

    /// <summary>Enable or configure the unrouted diagnostic test tone.</summary>
    public void SetTestTone(bool enabled, float frequencyHz = 440, float gain = 0.25f) =>
        Check(NativeMethods.EngineSetTestTone(Handle, enabled ? 1 : 0, frequencyHz, gain));

    /// <summary>Render a caller-owned interleaved float buffer. Must be called off the audio thread.</summary>
    public unsafe void Render(Span<float> interleaved)
    {
        // Requires whole interleaved frames: with 2 output channels a 1024-float span is 512
        // frames, while 1023 floats throws ArgumentException before anything is rendered.
        if ((interleaved.Length % OutputChannels) != 0)
            throw new ArgumentException($"Buffer length must be a multiple of {OutputChannels} channels.", nameof(interleaved));
        var frames = (uint)(interleaved.Length / OutputChannels);
        // GetPinnableReference on an empty span is a null reference, so an empty buffer reaches
        // the native call as a null pointer with 0 frames.
        fixed (float* p = &interleaved.GetPinnableReference())
            Check(NativeMethods.EngineRender(Handle, p, frames));
    }

    /// <summary>Render one track into stereo plus its master contribution.</summary>
    public unsafe void RenderTrack(ulong trackId, Span<float> stereo, Span<float> masterScratch)
    {
        // stereo holds 2 floats per frame and masterScratch OutputChannels floats per frame.
        // Example: 512 stereo floats is 256 frames, so with 2 output channels masterScratch must
        // be exactly 512 floats. Overlapping spans are refused because both receive output.
        if (stereo.Length % 2 != 0 || masterScratch.Length != stereo.Length / 2 * OutputChannels || stereo.Overlaps(masterScratch))
            throw new ArgumentException("Track render needs distinct stereo and master buffers of equal frame count.");
        fixed (float* s = &stereo.GetPinnableReference())
        fixed (float* m = &masterScratch.GetPinnableReference())
            Check(NativeMethods.EngineRenderTrack(Handle, trackId, m, s, (uint)(stereo.Length / 2)));
    }

    /// <summary>
    /// Renders several tracks in one call: stems is one array of consecutive stereo blocks, one per
    /// listed track in order, and master receives the master mix for the same frame count.
    /// </summary>
    public unsafe void RenderStems(ReadOnlySpan<ulong> trackIds, Span<float> stems, bool postFader, Span<float> master)
    {
        // Example: 3 tracks, 2 output channels and a 1024-float master give 512 frames, so stems
        // must be 3 × 512 × 2 = 3072 floats. More than MaxStems tracks, a partial master frame or
        // overlapping spans throw.
        if (trackIds.Length > MaxStems || master.Length % OutputChannels != 0 || stems.Overlaps(master)
            || stems.Length != trackIds.Length * (master.Length / OutputChannels) * 2)
            throw new ArgumentException("Stem render needs one stereo block per track and a whole number of master frames.");
        // Frame count derived from master alone; the length test above already forces stems to
        // agree with it.
        var frames = master.Length / OutputChannels;
        // Math.Max(1, …) keeps the stackalloc non-empty when no track is listed; with zero tracks
        // the native call still gets the master buffer.
        var pointers = stackalloc float*[Math.Max(1, trackIds.Length)];
        fixed (ulong* ids = &trackIds.GetPinnableReference())
        fixed (float* block = &stems.GetPinnableReference())
        fixed (float* m = &master.GetPinnableReference())
        {
            // Track i's block starts at i × frames × 2 floats into the pinned stems array; with
            // 512 frames track 2 starts at float 2048. These pointers are valid only inside this
            // fixed scope, which is why the native call is inside it.
            for (int i = 0; i < trackIds.Length; i++) pointers[i] = block + i * frames * 2;
            Check(NativeMethods.EngineRenderStems(Handle, ids, pointers, (uint)trackIds.Length, postFader ? 1 : 0, m, (uint)frames));
        }
    }

    /// <summary>Processing latency added by a track's current device chain.</summary>
    public int GetTrackPathLatency(ulong trackId)
    {
        // The native latency is unsigned; the unchecked cast below turns a value above
        // int.MaxValue into a negative int instead of throwing.
        Check(NativeMethods.TrackGetPathLatency(Handle, trackId, out var latency));
        return unchecked((int)latency);
    }

    /// <summary>Drain queued native retirements. Call repeatedly around delayed plug-in swaps.</summary>
    public void Idle() => NativeMethods.EngineIdle(Handle);

    /// <summary>Publish the tempo map points and enable or disable the map.</summary>
    public void SetTempoMap(IReadOnlyList<TempoPoint> points, bool enabled)
    {
        // Each TempoPoint is copied field for field into the native layout; the managed array
        // lives only for this call.
        var raw = points.Select(p => new NdTempoPoint
        { Beat = p.Beat, Bpm = p.Bpm, Shape = p.Shape, Control1X = p.Control1X, Control1Bpm = p.Control1Bpm, Control2X = p.Control2X, Control2Bpm = p.Control2Bpm }).ToArray();
        unsafe
        {
            // The array is pinned just for the call; an empty list pins to a null pointer with
            // count 0.
            fixed (NdTempoPoint* p = raw)
                Check(NativeMethods.TransportSetTempoMap(Handle, p, (uint)raw.Length, enabled ? 1 : 0));
        }
    }

    /// <summary>Start transport from the current beat position.</summary>
    public void Play() => Check(NativeMethods.TransportPlay(Handle));
    /// <summary>Stop transport.</summary>
    public void Stop() => Check(NativeMethods.TransportStop(Handle));
    /// <summary>Locate the transport to a beat position.</summary>
    public void Locate(double beat) => Check(NativeMethods.TransportLocate(Handle, beat));
    /// <summary>Set the tempo in Beats Per Minute.</summary>
    public void SetTempo(double bpm) => Check(NativeMethods.TransportSetTempo(Handle, bpm));
    /// <summary>Set native time-signature bookkeeping.</summary>
    public void SetTimeSignature(int numerator, int denominator) =>
        Check(NativeMethods.TransportSetTimeSignature(Handle, checked((uint)numerator), checked((uint)denominator)));
    /// <summary>Configure transport looping and its start/end beat positions.</summary>
    public void SetLoop(bool enabled, double start, double end) =>
        Check(NativeMethods.TransportSetLoop(Handle, enabled ? 1 : 0, start, end));

    /// <summary>Jump without stopping when a loop boundary is reached.</summary>
    public void SetLoopSkip(bool skip) => Check(NativeMethods.TransportSetLoopSkip(Handle, skip ? 1 : 0));

    /// <summary>Set global record/capture state consumed by recording-capable devices.</summary>
    public void SetRecord(bool enabled) => Check(NativeMethods.TransportSetRecord(Handle, enabled ? 1 : 0));

    /// <summary>Set count-in length as whole bars before recording starts.</summary>
    public void SetCountIn(int bars) => Check(NativeMethods.TransportSetCountIn(Handle, checked((uint)bars)));

    /// <summary>Enable/disable the metronome and its output gain.</summary>
    public void SetMetronome(bool enabled, float gain) =>
        Check(NativeMethods.MetronomeSet(Handle, enabled ? 1 : 0, gain));

    /// <summary>Read the current native transport state and clock.</summary>
    public TransportState GetTransportState()
    {
        // One native snapshot of transport and clock; all fields come from the same call, so beat,
        // seconds and revision belong together.
        Check(NativeMethods.TransportGetState(Handle, out var s));
        // Native integer flags become bools by comparing with zero, and numerator, denominator and
        // count-in bars are narrowed to int.
        return new TransportState(
            s.Beat, s.Seconds, s.Tempo, (int)s.Numerator, (int)s.Denominator,
            s.Playing != 0, s.Recording != 0, s.CountingIn != 0, s.CountInRemaining,
            (int)s.CountInBars, s.LoopEnabled != 0, s.LoopStart, s.LoopEnd,
            s.Metronome != 0, s.MetronomeGain, s.SampleTime, s.LoopSkip != 0, s.ClockBeat, s.TimelineRevision);
    }

    /// <summary>Publish the track list snapshot.</summary>
    public void SetTracks(ReadOnlySpan<TrackDescriptor> tracks)
    {
        // The whole list is sent in one native call as the new track snapshot, so a caller must
        // always pass every track, not only changed ones.
        var raw = new NdTrackDesc[tracks.Length];
        for (int i = 0; i < tracks.Length; i++)
        {
            var t = tracks[i];
            // Bools are encoded as 1/0 and Kind as a plain uint cast; Output is passed through
            // unchanged.
            raw[i] = new NdTrackDesc
            {
                Id = t.Id, Kind = (uint)t.Kind, Volume = t.Volume, Pan = t.Pan,
                Mute = t.Mute ? 1 : 0, Solo = t.Solo ? 1 : 0, Arm = t.Arm ? 1 : 0,
                Output = t.Output,
            };
        }
        unsafe
        {
            // An empty span pins to a null pointer with count 0.
            fixed (NdTrackDesc* p = raw)
                Check(NativeMethods.EngineSetTracks(Handle, p, (uint)raw.Length));
        }

        // Forget device types of tracks that no longer exist; the master chain is kept.
        var ids = tracks.ToArray().Select(t => t.Id).ToHashSet();
        // Pruning runs only after the native call succeeded, since Check throws first; keys are
        // copied with ToArray because a dictionary cannot be changed while it is being enumerated.
        foreach (var id in _instrumentTypes.Keys.Where(id => !ids.Contains(id)).ToArray()) _instrumentTypes.Remove(id);
        // MasterTrackId is excluded because the master chain never appears in the track list and
        // would otherwise be pruned on every call.
        foreach (var id in _effectTypes.Keys.Where(id => id != MasterTrackId && !ids.Contains(id)).ToArray()) _effectTypes.Remove(id);
    }

    /// <summary>Configure a render-owned send into one return track.</summary>
    public void SetTrackSend(ulong trackId, ulong returnId, float level, bool preFader) =>
        Check(NativeMethods.TrackSetSend(Handle, trackId, returnId, level, preFader ? 1 : 0));

    /// <summary>
    /// Publish a track's timeline lane set as one assembled snapshot, replacing any previous set.
    /// </summary>
    public unsafe void SetTrackAutomation(ulong trackId, IReadOnlyList<AutomationLaneDescriptor> lanes)
    {
        // One flat points array holds every lane's points, and each lane stores a pointer to its
        // first point. Example: lanes of 3 and 2 points give a 5-point array, lane 0 at pp + 0 and
        // lane 1 at pp + 3.
        var points = new NdAutomationPoint[lanes.Sum(l => l.Points.Count)];
        var raws = new NdAutomationLane[lanes.Count];
        // Both arrays stay pinned through the filling loop and the native call, because the lane
        // structs hold raw pointers into points.
        fixed (NdAutomationPoint* pp = points)
        fixed (NdAutomationLane* lp = raws)
        {
            // k is the running offset into points; it advances by each lane's point count after
            // that lane's struct is written.
            int k = 0;
            for (int i = 0; i < lanes.Count; i++)
            {
                var l = lanes[i];
                for (int j = 0; j < l.Points.Count; j++)
                    points[k + j] = new NdAutomationPoint { Beat = l.Points[j].Beat, Value = l.Points[j].Value, Curve = l.Points[j].Curve };
                // Param goes through checked, so a negative parameter index throws; Target is a
                // plain enum cast and Enabled is encoded as 1/0.
                raws[i] = new NdAutomationLane { Target = (uint)l.Target, Param = checked((uint)l.Param), Id = l.Id, Points = pp + k, PointCount = (uint)l.Points.Count, Enabled = l.Enabled ? 1 : 0 };
                k += l.Points.Count;
            }
            // An empty lane list still makes the native call, with count 0.
            Check(NativeMethods.TrackSetAutomation(Handle, trackId, lp, (uint)raws.Length));
        }
    }

    /// <summary>Publish clip-scoped curves. They live with their track and replace as one snapshot.</summary>
    public unsafe void SetTrackClipEnvelopes(ulong trackId, IReadOnlyList<ClipEnvelopeDescriptor> envelopes)
    {
        // Flattens all envelopes' lanes in order, so the lanes of one envelope sit contiguously
        // and the envelope can point at its first lane.
        var lanes = envelopes.SelectMany(e => e.Lanes).ToList();
        var points = new NdAutomationPoint[lanes.Sum(l => l.Points.Count)];
        var raws = new NdAutomationLane[lanes.Count];
        var envelopeRaws = new NdClipEnvelope[envelopes.Count];
        // Points, lanes and envelopes are all pinned together, since envelopes point into lanes
        // and lanes point into points.
        fixed (NdAutomationPoint* pp = points) fixed (NdAutomationLane* lp = raws) fixed (NdClipEnvelope* ep = envelopeRaws)
        {
            // p walks the points array and l the lanes array; both continue across envelopes
            // rather than restarting.
            int p = 0, l = 0;
            for (int e = 0; e < envelopes.Count; e++)
            {
                // Each envelope records lp + l before its own lanes are written. Example:
                // envelopes with 2 and 1 lanes point at lane 0 (count 2) and lane 2 (count 1).
                envelopeRaws[e] = new NdClipEnvelope { Start = envelopes[e].Start, End = envelopes[e].End,
                    Lanes = lp + l, LaneCount = (uint)envelopes[e].Lanes.Count };
                foreach (var lane in envelopes[e].Lanes)
                {
                    for (int j = 0; j < lane.Points.Count; j++)
                        points[p + j] = new NdAutomationPoint { Beat = lane.Points[j].Beat, Value = lane.Points[j].Value, Curve = lane.Points[j].Curve };
                    // l++ advances once per lane; p advances after the lane's points are copied,
                    // matching the Points pointer stored here.
                    raws[l++] = new NdAutomationLane { Target = (uint)lane.Target, Param = checked((uint)lane.Param), Id = lane.Id,
                        Points = pp + p, PointCount = (uint)lane.Points.Count, Enabled = lane.Enabled ? 1 : 0 };
                    p += lane.Points.Count;
                }
            }
            // Only the envelope array and its count are passed; lanes and points are reached
            // through the stored pointers.
            Check(NativeMethods.TrackSetClipEnvelopes(Handle, trackId, ep, (uint)envelopeRaws.Length));
        }
    }

    /// <summary>Enable or disable one lane in the current snapshot.</summary>
    public void SetAutomationEnabled(ulong trackId, AutomationTarget target, ulong id, int param, bool enabled) =>
        Check(NativeMethods.TrackSetAutomationEnabled(Handle, trackId, (uint)target, id, checked((uint)param), enabled ? 1 : 0));

    /// <summary>Enable one bounded render-thread FFT snapshot per audio track.</summary>
    public void SetTrackAnalyzer(ulong trackId, bool enabled) =>
        Check(NativeMethods.TrackSetAnalyzer(Handle, trackId, enabled ? 1 : 0));

    /// <summary>Reference-count open visualizers so one closing panel can't disable another's analyser.</summary>
    public void UseTrackAnalyzer(ulong trackId, bool use)
    {
        // Serialises count changes and the native toggle, so two panels opening or closing at once
        // can't both see the same transition.
        lock (_analyzerUsers)
        {
            // TryGetValue leaves previous at 0 for a track with no users.
            _analyzerUsers.TryGetValue(trackId, out var previous);
            // Clamped at zero so an extra release without a matching use never drives the count
            // negative.
            var count = Math.Max(0, previous + (use ? 1 : -1));
            if (count == 0) _analyzerUsers.Remove(trackId);
            else _analyzerUsers[trackId] = count;
            // The native analyser is toggled only on a zero/positive transition. Example: a second
            // user (1→2) or a release from 2→1 returns here with no native call; 0→1 enables and
            // 1→0 disables.
            if ((previous > 0) == (count > 0)) return;
            // When enabling fails, the count is restored to its prior value and the exception
            // rethrown, so the failed user is not counted; when disabling fails the exception
            // propagates with the lowered count kept.
            try { SetTrackAnalyzer(trackId, count > 0); }
            catch when (use)
            {
                if (previous == 0) _analyzerUsers.Remove(trackId);
                else _analyzerUsers[trackId] = previous;
                throw;
            }
        }
    }

    /// <summary>Fill equal-length buffers with the last rendered audio time signal, returning frames.</summary>
    public unsafe int ReadTrackSignal(ulong trackId, Span<float> left, Span<float> right)
    {
        // Both spans must have the same length, between 1 and 4096 floats (the bound comes from
        // MaxMidiSystemBytes).
        if (left.Length != right.Length || left.Length < 1 || left.Length > MaxMidiSystemBytes)
            throw new ArgumentException("Stereo signal buffers must have equal length 1..4096.");
        // Returns the frame count the native call reports, which may be smaller than the buffers;
        // the uint is converted with an unchecked cast.
        fixed (float* l = &left.GetPinnableReference()) fixed (float* r = &right.GetPinnableReference())
            { Check(NativeMethods.TrackReadSignal(Handle, trackId, l, r, (uint)left.Length, out var n)); return unchecked((int)n); }
    }

    /// <summary>Block-averaged render-thread load proxy for one track's device chain.</summary>
    public float TrackCpuLoad(ulong trackId) => _handle.IsClosed || _handle.IsInvalid ? 0 : Math.Max(0, NativeMethods.TrackGetCpuLoad(Handle, trackId));

    /// <summary>Update track output attributes used by engine processing.</summary>
    public void SetTrackVolume(ulong trackId, float volume) => Check(NativeMethods.TrackSetVolume(Handle, trackId, volume));

    /// <summary>Update track stereo pan value.</summary>
    public void SetTrackPan(ulong trackId, float pan) => Check(NativeMethods.TrackSetPan(Handle, trackId, pan));

    /// <summary>Update track mute state.</summary>
    public void SetTrackMute(ulong trackId, bool mute) => Check(NativeMethods.TrackSetMute(Handle, trackId, mute ? 1 : 0));

    /// <summary>Update track exclusive solo participation.</summary>
    public void SetTrackSolo(ulong trackId, bool solo) => Check(NativeMethods.TrackSetSolo(Handle, trackId, solo ? 1 : 0));

    /// <summary>Update track arm state used by recording workflows.</summary>
    public void SetTrackArm(ulong trackId, bool arm) => Check(NativeMethods.TrackSetArm(Handle, trackId, arm ? 1 : 0));

    /// <summary>Toggle a native per-track test tone without changing the global tone.</summary>
    public void SetTrackTestTone(ulong trackId, bool enabled, float frequencyHz = 440, float gain = 0.25f) =>
        Check(NativeMethods.TrackSetTestTone(Handle, trackId, enabled ? 1 : 0, frequencyHz, gain));

    /// <summary>Publish immutable score input captured on the UI thread.</summary>
    public void SetTrackNotes(ulong trackId, ReadOnlySpan<NoteEvent> notes) => SetTrackMidi(trackId, notes, default);

    /// <summary>Publish arranged notes and arbitrary short messages. Native fed-forward devices consume it by time.</summary>
    public unsafe void SetTrackMidi(ulong trackId, ReadOnlySpan<NoteEvent> notes, ReadOnlySpan<TimedMidiMessage> messages,
                                    ReadOnlySpan<NoteExpressionPoint> expression = default)
    {
        // Notes are converted one by one with ToNative(NoteEvent) into a fresh native array.
        var raw = new NdNote[notes.Length];
        for (int i = 0; i < notes.Length; i++)
            raw[i] = ToNative(notes[i]);
        // ReadOnlySpan can't be used with LINQ, so messages and expression are copied to arrays
        // first; the method group ToNative resolves to the overload for each element type.
        var midi = messages.ToArray().Select(ToNative).ToArray();
        var express = expression.ToArray().Select(ToNative).ToArray();
        // Empty arrays pin to null pointers with count 0, which is how SetTrackNotes sends notes
        // with no messages and no expression.
        fixed (NdNoteExpression* e = express)
        fixed (NdTimedMidi* m = midi)
        fixed (NdNote* p = raw)
            Check(NativeMethods.TrackSetMidi2(Handle, trackId, p, (uint)raw.Length, m, (uint)midi.Length, e, (uint)express.Length));
    }

    /// <summary>
    /// Field-for-field copy of one NoteEvent, including its probability and velocity-range fields,
    /// into the native note struct.
    /// </summary>
    private static NdNote ToNative(NoteEvent n) => new() { Start = n.Start, Duration = n.Duration, Pitch = n.Pitch, Velocity = n.Velocity, Chance = n.Chance, VelocityRange = n.VelocityRange, Channel = n.Channel, Velocity16 = n.Velocity16 };

    /// <summary>
    /// A message with a Value is sent as a hi-res message carrying that value; without one the data
    /// bytes alone are sent.
    /// </summary>
    private static NdTimedMidi ToNative(TimedMidiMessage m) =>
        new() { Beat = m.Beat, Status = m.Status, Data1 = m.Data1, Data2 = m.Data2, Hires = m.Value.HasValue ? (byte)1 : (byte)0, Value = m.Value ?? 0 };

    /// <summary>
    /// Note goes through checked so a negative note index throws; Kind is truncated to a byte.
    /// </summary>
    private static NdNoteExpression ToNative(NoteExpressionPoint p) =>
        new() { Note = checked((uint)p.Note), Kind = (byte)p.Kind, Time = p.Time, Value = p.Value };

    /// <summary>Enable/disable native-time input capture routed to this track.</summary>
    public void SetTrackLiveInput(ulong trackId, bool enabled) =>
        Check(NativeMethods.TrackSetLiveInput(Handle, trackId, enabled ? 1 : 0));

    /// <summary>Filter only this track's live MIDI input by channel, or clear with -1.</summary>
    public void SetTrackMidiInputChannel(ulong trackId, int channel) =>
        Check(NativeMethods.TrackSetMidiInputChannel(Handle, trackId, channel));

    /// <summary>Route only an explicit CoreMIDI source to this native track, or "" to clear.</summary>
    public void SetTrackMidiInputPort(ulong trackId, string sourceId)
    {
        // Validation runs before the native call; an empty string passes and is sent to clear the
        // port.
        ValidateMidiSourceId(sourceId);
        Check(NativeMethods.TrackSetMidiInputPort(Handle, trackId, sourceId));
    }

    /// <summary>
    /// Accepts empty but rejects null and any embedded NUL character, which a C string cannot
    /// carry; unlike ValidateMidiOutputId it sets no length limit.
    /// </summary>
    private static void ValidateMidiSourceId(string sourceId)
    {
        ArgumentNullException.ThrowIfNull(sourceId);
        // NUL check applies to the whole string, so an ID like "a\0b" throws ArgumentException.
        if (sourceId.Contains('\0')) throw new ArgumentException("MIDI source ID cannot contain NUL.", nameof(sourceId));
    }

    /// <summary>Queue one MIDI short message for instruments; outbound CoreMIDI is still outside the core.</summary>
    public void SendMidi(byte status, byte data1, byte data2) => Check(NativeMethods.MidiSend(Handle, status, data1, data2));

    /// <summary>Queue channel, sustain, pitch-bend, RPN/NRPN or 7-bit SysEx.</summary>
    public void SendMidiEvent(byte kind, byte status, byte data1, byte data2, uint value) =>
        Check(NativeMethods.MidiSendEvent(Handle, kind, status, data1, data2, value));

    /// <summary>Enqueue a complete Universal MIDI Packet bypassing native short-message conversion.</summary>
    public unsafe void InjectUmp(string sourceId, ReadOnlySpan<uint> words)
    {
        // The source ID is validated, but the word count is passed through without any check on
        // UMP structure.
        ValidateMidiSourceId(sourceId);
        // An empty span pins to a null pointer with count 0.
        fixed (uint* p = &words.GetPinnableReference())
            Check(NativeMethods.MidiInjectUmp(Handle, sourceId, p, (uint)words.Length));
    }

    /// <summary>Drain engine-recorded MIDI notes for timeline materialisation.</summary>
    public unsafe IReadOnlyList<RecordedMidiEvent> ReadRecordedMidi()
    {
        // Drains the native recorded-note queue in batches into one list.
        var result = new List<RecordedMidiEvent>();
        // A 64-entry stack buffer reused for every batch; each event is copied into the list
        // before the next call overwrites it.
        var buffer = stackalloc NdRecordedMidi[64];
        uint n;
        do
        {
            // Check throws on failure, discarding events already gathered in this call.
            Check(NativeMethods.EngineReadRecordedMidi(Handle, buffer, 64, out n));
            // The loop repeats while a batch comes back full; 150 waiting events take three calls
            // (64, 64, 22), and exactly 128 take a third call returning 0.
            for (int i = 0; i < n; i++)
                result.Add(new(
                    buffer[i].Beat,
                    buffer[i].TrackId,
                    buffer[i].Status,
                    buffer[i].Data1,
                    buffer[i].Data2)
                { Kind = (MidiEventKind)buffer[i].Kind, Value = buffer[i].Value });
        }
        while (n >= 64);
        return result;
    }

    /// <summary>Drain engine-produced capture. Engine time is authoritative; UI sources are offset when playing.</summary>
    public unsafe MidiCaptureRead ReadCapturedMidi()
    {
        // Drains engine-side capture in batches and reports the latest clock values, generation
        // and total dropped count.
        var result = new List<CapturedMidiEvent>();
        // clock and seconds keep the maximum seen across state records and events; generation is
        // overwritten by each batch's state, and dropped is summed.
        double clock = 0, seconds = 0; ulong generation = 0, dropped = 0;
        var buffer = stackalloc NdCapturedMidi[64];
        // At most 64 batches of 64 events, so one call returns at most 4096 events even if more
        // remain; a later call continues.
        for (int batch = 0; batch < 64; batch++)
        {
            // Each batch returns events plus a state record, both folded into the running values
            // below.
            Check(NativeMethods.EngineReadCapturedMidi(Handle, buffer, 64, out var n, out var state));
            clock = Math.Max(clock, state.Clock); seconds = Math.Max(seconds, state.Seconds);
            generation = state.Generation; dropped += state.Dropped;
            for (int i = 0; i < n; i++)
            {
                var raw = buffer[i];
                clock = Math.Max(clock, raw.Clock); seconds = Math.Max(seconds, raw.Seconds);
                result.Add(new(raw.Clock, raw.Beat, raw.TrackId, raw.Generation,
                               raw.Status, raw.Data1, raw.Data2, raw.Playing != 0, raw.Seconds)
                { Kind = (MidiEventKind)raw.Kind, Value = raw.Value });
            }
            // A batch shorter than 64 means the queue is drained for now.
            if (n < 64) break;
        }
        return new(result, clock, generation, dropped, seconds);
    }

    /// <summary>Clear the native sequence retention and return the completed generation.</summary>
    public ulong ClearCapturedMidi()
    {
        // Returns the generation the native call reports after clearing.
        Check(NativeMethods.EngineClearCapturedMidi(Handle, out var generation));
        return generation;
    }

    /// <summary>Queue MIDI panic/all-notes-off for routed tracks and recorded held notes.</summary>
    public void Panic() => Check(NativeMethods.EnginePanic(Handle));

    /// <summary>Drain callback-queued removed/failed native CoreMIDI sources.</summary>
    public void CloseMidiOutputs() => Check(NativeMethods.MidiCloseOutputs(Handle));

    /// <summary>Send one complete F0 ... F7 message to an explicit preserved CoreMIDI source.</summary>
    public unsafe void SendMidiSysEx(string destinationId, ReadOnlySpan<byte> bytes)
    {
        ArgumentNullException.ThrowIfNull(destinationId);
        // The destination must be non-blank, NUL-free and at most 255 UTF-8 bytes.
        if (string.IsNullOrWhiteSpace(destinationId) || destinationId.Contains('\0') || System.Text.Encoding.UTF8.GetByteCount(destinationId) >= 256)
            throw new ArgumentException("An explicit MIDI output ID (up to 255 UTF-8 bytes) is required.", nameof(destinationId));
        // The frame must begin with F0 and end with F7 and be 3..4096 bytes long; F0 7E F7 is the
        // smallest accepted message.
        if (bytes.Length < 3 || bytes.Length > MaxMidiSystemBytes || bytes[0] != 0xf0 || bytes[^1] != 0xf7)
            throw new ArgumentException("Complete SysEx7 requires F0 ... F7, 3..4096 bytes.", nameof(bytes));
        // Only the bytes between the markers are tested for the 7-bit rule, but the whole frame
        // including F0 and F7 is sent.
        var payload = bytes[1..^1];
        for (int i = 0; i < payload.Length; i++) if (payload[i] >= 0x80) throw new ArgumentException("SysEx7 payload must contain only 7-bit data.", nameof(bytes));
        // bytes is known to be non-empty here, so the pinned pointer is never null.
        fixed (byte* p = &bytes.GetPinnableReference()) Check(NativeMethods.MidiSendSysEx(Handle, destinationId, p, (uint)bytes.Length));
    }

    /// <summary>Configure an explicit MIDI beat-clock destination; null/empty disables it.</summary>
    public void SetMidiClockOutput(string destinationId)
    {
        // Null is sent as the empty string without validation; any non-null ID, even an empty one,
        // must pass ValidateMidiOutputId.
        if (destinationId is not null) ValidateMidiOutputId(destinationId);
        Check(NativeMethods.MidiSetClockOutput(Handle, destinationId ?? ""));
    }

    /// <summary>Transmit complete channel voice/mode messages with status bytes (running status accepted).</summary>
    public unsafe void SendMidiShort(string destinationId, ReadOnlySpan<byte> bytes)
    {
        ValidateMidiOutputId(destinationId);
        // Total length must be 1..4096 bytes before parsing individual messages.
        if (bytes.Length < 1 || bytes.Length > MaxMidiSystemBytes) throw new ArgumentException("Channel messages require 1..4096 bytes.", nameof(bytes));
        // Walks the buffer message by message so every message is complete. Example: 90 3C 64 C0
        // 05 is a 3-byte note-on at 0 and a 2-byte program change at 3; cursor ends at 5, the
        // length.
        int cursor = 0;
        while (cursor < bytes.Length)
        {
            byte status = bytes[cursor];
            // Every message must start with a channel status 0x80..0xEF; a data byte or a system
            // byte (0xF0 and above) in status position throws.
            if (status < 0x80 || status >= 0xf0) throw new ArgumentException("Every channel message needs its status byte.", nameof(bytes));
            int kind = status & 0xf0;
            // Program change (0xCn) and channel pressure (0xDn) are 2 bytes; every other channel
            // status is 3.
            int length = (kind == 0xc0 || kind == 0xd0) ? 2 : 3;
            // A message that would run past the end throws instead of being sent partially.
            if (cursor + length > bytes.Length) throw new ArgumentException("Truncated channel message.", nameof(bytes));
            for (int i = 1; i < length; i++) if (bytes[cursor + i] >= 0x80) throw new ArgumentException("Data bytes must be 0..127.", nameof(bytes));
            cursor += length;
        }
        // Sent as one buffer after every message has been checked.
        fixed (byte* p = &bytes.GetPinnableReference()) Check(NativeMethods.MidiSendShort(Handle, destinationId, p, (uint)bytes.Length));
    }

    /// <summary>
    /// The source ID is checked with the output-ID rule (non-blank, NUL-free, at most 255 UTF-8
    /// bytes) before the flag is set.
    /// </summary>
    public void SetMidiInputIsolated(string sourceId, bool isolated) { ValidateMidiOutputId(sourceId); Check(NativeMethods.MidiSetInputIsolated(Handle, sourceId, isolated ? 1 : 0)); }

    /// <summary>
    /// Stricter than ValidateMidiSourceId: rejects null, blank, NUL-containing and
    /// 256-byte-or-longer IDs.
    /// </summary>
    private static void ValidateMidiOutputId(string id)
    { ArgumentNullException.ThrowIfNull(id); if (string.IsNullOrWhiteSpace(id) || id.Contains('\0') || Encoding.UTF8.GetByteCount(id) >= 256) throw new ArgumentException("Explicit MIDI output ID (up to 255 UTF-8 bytes) required.", nameof(id)); }

    /// <summary>Protocol 2.0 SysEx8.  Payload may contain any byte except F0/F7; group 0-15, stream 0-255.</summary>
    public unsafe void SendMidiSysEx8(string outputId, ReadOnlySpan<byte> bytes, byte group = 0, byte streamId = 0)
    {
        ValidateMidiOutputId(outputId);
        // group must be 0..15 and the payload 1..4096 bytes; streamId is a byte, so its 0..255
        // range needs no test.
        if (group > 15 || bytes.Length is < 1 or > MaxMidiSystemBytes)
            throw new ArgumentException("SysEx8 requires group0..15 and payload1..4096 bytes.");
        fixed (byte* p = &bytes.GetPinnableReference()) Check(NativeMethods.MidiSendSysEx8(Handle, outputId, group, streamId, p, (uint)bytes.Length));
    }

    /// <summary>Send exactly two MIDI 2.0 Channel Voice UMP words (64 bits).</summary>
    public unsafe void SendMidi2(string outputId, ReadOnlySpan<uint> words)
    {
        ValidateMidiOutputId(outputId);
        // Exactly two words, word 0 with message type 4 in bits 28..31 and bits 20..23 not equal
        // to 7. Example: 0x40903C00 has type 4 and value 9 there, so it passes.
        if (words.Length != 2 || (words[0] >> 28) != 4 || ((words[0] >> 20) & 0xf) == 0x7)
            throw new ArgumentException("Exactly two MIDI2 Channel Voice UMP words required.");
        // Count is always 2 here, matching the validated length.
        fixed (uint* p = &words.GetPinnableReference()) Check(NativeMethods.MidiSendMidi2(Handle, outputId, p, 2));
    }

    /// <summary>Enable RT 0xF9/0xFD, MTC Quarter/Full, SPP and native Tune capture during analysis/learn.</summary>
    public void SetMidiExtendedCapture(bool enabled) => Check(NativeMethods.MidiSetExtendedCapture(Handle, enabled ? 1 : 0));
    /// <summary>
    /// Clears extended MIDI input through one native call.
    /// </summary>
    public void ClearMidiExtendedInput() => Check(NativeMethods.MidiClearExtendedInput(Handle));
    /// <summary>
    /// Returns the overflow count written by the native call.
    /// </summary>
    public uint TakeMidiExtendedOverflow() { Check(NativeMethods.MidiTakeExtendedOverflow(Handle, out var n)); return n; }
    /// <summary>
    /// sourceId defaults to "virtual" and is validated; an empty bytes span pins to a null pointer
    /// with length 0.
    /// </summary>
    public unsafe void InjectMidiExtended(byte kind, ReadOnlySpan<byte> bytes, string sourceId = "virtual", byte group = 0, byte streamId = 0)
    { ValidateMidiSourceId(sourceId); fixed (byte* p = &bytes.GetPinnableReference()) Check(NativeMethods.MidiInjectExtended(Handle, sourceId, kind, group, streamId, p, (uint)bytes.Length)); }

    /// <summary>Enable native capture, completion event, and input disposition for one source.</summary>
    public void SetMidiInputEnabled(string id, bool enabled) =>
        Check(NativeMethods.MidiSetInputEnabled(Handle, id, enabled ? 1 : 0));

    /// <summary>Keep finite script events outside realtime arrangement instruments.</summary>
    public void SetScriptMidiCapture(bool enabled) =>
        Check(NativeMethods.MidiSetScriptCapture(Handle, enabled ? 1 : 0));

    /// <summary>Enqueue a finite managed-script event into its source's isolated thru stream.</summary>
    public unsafe void ForwardScriptMidi(MidiMessage message)
    {
        // A null SourceId falls back to "virtual".
        var source = message.SourceId ?? "virtual";
        ValidateMidiSourceId(source);
        // Checked separately because the ID is copied into NdMidiMessage's fixed SourceId field,
        // of which a 255-byte span is written below.
        if (Encoding.UTF8.GetByteCount(source) >= 256)
            throw new ArgumentException("MIDI source ID is too long.");
        // Built as a local so its address can be taken directly, without fixed.
        var raw = new NdMidiMessage
        {
            Status = message.Status,
            Data1 = message.Data1,
            Data2 = message.Data2,
            Kind = (byte)message.Kind,
            Value = message.Value,
            SourceGeneration = message.SourceGeneration,
        };
        // The ID is under 256 bytes, so it fits the 255-byte span; remaining bytes stay zero from
        // the struct's initialisation.
        Encoding.UTF8.GetBytes(source.AsSpan(), new Span<byte>(raw.SourceId, 255));
        // The struct is passed by pointer; &raw needs no fixed because raw is a stack local.
        Check(NativeMethods.MidiForwardScriptEvent(Handle, &raw));
    }

    /// <summary>Remove (empty = all) capture source, then retain the latest 128 events at native time.</summary>
    public void ReleaseMidiInputSource(string sourceId = "")
    {
        // The default empty string passes ValidateMidiSourceId and is sent unchanged.
        ValidateMidiSourceId(sourceId);
        Check(NativeMethods.MidiReleaseInputSource(Handle, sourceId));
    }

    /// <summary>Complete a source's managed/native contract; deferred IDs are reconciled after disconnect.</summary>
    public void SetVirtualMidiInputConnected(string sourceId, bool connected)
    {
        // Validated before the native call; empty is allowed.
        ValidateMidiSourceId(sourceId);
        Check(NativeMethods.MidiSetVirtualInputConnected(Handle, sourceId, connected ? 1 : 0));
    }

    /// <summary>Return and clear the count of exact-position events displaced from the 128-event buffer.</summary>
    public uint TakeMidiCaptureOverflow()
    {
        // Returns the count written by the native call.
        Check(NativeMethods.MidiTakeCaptureOverflow(Handle, out var count));
        return count;
    }

    /// <summary>Enable bounded continuation capture, or reset the short-ID slot table.</summary>
    public void SetMidiSystemCapture(bool enabled) => Check(NativeMethods.MidiSetSystemCapture(Handle, enabled ? 1 : 0));

    /// <summary>Clear captured System Exclusive input.</summary>
    public void ClearMidiSystemInput() => Check(NativeMethods.MidiClearSystemInput(Handle));
    /// <summary>
    /// Returns the system-message overflow count written by the native call.
    /// </summary>
    public uint TakeMidiSystemOverflow() { Check(NativeMethods.MidiTakeSystemOverflow(Handle, out var count)); return count; }
    /// <summary>
    /// sourceId is passed without ValidateMidiSourceId, and the length goes through checked.
    /// </summary>
    public unsafe void InjectMidiSystem(ReadOnlySpan<byte> bytes, string sourceId = "virtual", byte group = 0)
    { fixed (byte* p = &bytes.GetPinnableReference()) Check(NativeMethods.MidiInjectSystem(Handle, sourceId, group, p, checked((uint)bytes.Length))); }

    /// <summary>Enumerate sources and fail closed before exposing IDs under an unreadable route.</summary>
    public void RefreshMidiInputs() => Check(NativeMethods.MidiRefreshInputs(Handle));

    /// <summary>Replace mapping on an allocation-free clone, preserving live input enable/source state.</summary>
    public unsafe void SetMappedMidi(IReadOnlyCollection<MidiSourceKey> sources)
    {
        // The array is sized from Count and filled by enumeration, so the collection must not
        // change in between.
        var raw = new NdMidiSource[sources.Count];
        int i = 0;
        foreach (var source in sources)
            raw[i++] = new() { Kind = (byte)source.Kind, Channel = source.Channel, Number = source.Number };
        // The whole mapped set is replaced in one call; an empty collection sends a null pointer
        // with count 0.
        fixed (NdMidiSource* p = raw) Check(NativeMethods.MidiSetMapped(Handle, p, (uint)raw.Length));
    }

    /// <summary>Inject one short message through a named capture source (or empty/default).</summary>
    public void InjectMidiFrom(string sourceId, byte status, byte data1, byte data2)
    {
        // Empty selects the default source; only null or NUL characters are rejected.
        ValidateMidiSourceId(sourceId);
        Check(NativeMethods.MidiInjectFrom(Handle, sourceId, status, data1, data2));
    }

    /// <summary>Queue one MIDI message for deterministic minimal-mode capture testing.</summary>
    public void InjectMidi(byte status, byte data1, byte data2) =>
        Check(NativeMethods.MidiInject(Handle, status, data1, data2));

    /// <summary>Read the immutable C ABI devices a native plug-in may load.</summary>
    public static unsafe IReadOnlyList<DeviceTypeInfo> DeviceTypes()
    {
        // Static and instance-free, so it checks the API version itself before reading the
        // catalogue.
        EnsureCompatible();
        var result = new List<DeviceTypeInfo>();
        // Two 64-byte stack buffers are reused for every type; FixedToString copies each string
        // out before the next iteration overwrites them.
        var id = stackalloc byte[64];
        var display = stackalloc byte[64];
        // DeviceTypeCount is called again on every loop test.
        for (uint i = 0; i < NativeMethods.DeviceTypeCount(); i++)
        {
            // Any failing index throws and abandons the whole list.
            Check(NativeMethods.DeviceTypeInfo(i, id, 64, display, 64));
            result.Add(new(NativeMethods.FixedToString(id, 64), NativeMethods.FixedToString(display, 64)));
        }
        return result;
    }

    /// <summary>Describe immutable device parameters without assuming plug-ins are synthetic.</summary>
    public static IReadOnlyList<DeviceParamInfo> DeviceParameters(string typeId)
    {
        // Version check first, since this static method reads native structs without an engine.
        EnsureCompatible();
        Check(NativeMethods.DeviceTypeParamCount(typeId, out var count));
        // Parameters reporting MaxInlineEnumLabels (8) or more labels are refetched in full
        // through EnumLabels; a parameter with 5 labels keeps its inline list, one with 12 is
        // refetched.
        return ReadParams(count, i => { Check(NativeMethods.DeviceTypeParamInfo(typeId, i, out var value)); return value; })
            .Select(p => p.EnumLabels.Count < MaxInlineEnumLabels ? p : p with { EnumLabels = EnumLabels(typeId, (uint)p.Index) })
            .ToList();
    }

    /// <summary>
    /// Returns every label of one enum parameter, unlimited by the inline capacity.
    /// </summary>
    private static unsafe IReadOnlyList<string> EnumLabels(string typeId, uint param)
    {
        // Sizing call with a null buffer to learn the label count, then one call per label into a
        // 64-byte stack buffer.
        Check(NativeMethods.DeviceTypeParamEnumLabel(typeId, param, 0, null, 0, out var count));
        var result = new string[(int)count];
        var buffer = stackalloc byte[64];
        for (uint i = 0; i < count; i++)
        {
            // Labels longer than the 64-byte buffer come back at the buffer's size.
            Check(NativeMethods.DeviceTypeParamEnumLabel(typeId, param, i, buffer, 64, out _));
            result[(int)i] = NativeMethods.FixedToString(buffer, 64);
        }
        return result;
    }

    /// <summary>Describe a loaded device for native clients without making them repeat a numeric range contract.</summary>
    public IReadOnlyList<DeviceParamInfo> DeviceParameters(ulong trackId, int slot, int maxParameters = int.MaxValue)
    {
        // The slot goes through checked, so a negative slot throws before the native call.
        Check(NativeMethods.DeviceParamCount(Handle, trackId, checked((uint)slot), out var count));
        // maxParameters caps the native count; a negative cap or a larger count throws
        // InvalidOperationException before any parameter is read.
        if (maxParameters < 0 || count > maxParameters) throw new InvalidOperationException("Device parameter limit exceeded.");
        // The callback reads one parameter per index through the engine handle.
        return ReadParams(count, i => { Check(NativeMethods.DeviceParamInfo(Handle, trackId, checked((uint)slot), i, out var value)); return value; });
    }

    /// <summary>Discard proxy edits reported changed before the core received them.</summary>
    public void DiscardEditorParamChanges(ulong trackId, int slot) =>
        Check(NativeMethods.DeviceDiscardEditorChanges(Handle, trackId, checked((uint)slot)));

    /// <summary>
    /// Converts native parameter descriptors from a per-index callback, shared by the static type
    /// query and the loaded-device query.
    /// </summary>
    private static unsafe IReadOnlyList<DeviceParamInfo> ReadParams(uint count, Func<uint, NdParamInfo> read)
    {
        // Capacity set from count, which both callers obtain from the native side.
        var result = new List<DeviceParamInfo>((int)count);
        for (uint i = 0; i < count; i++)
        {
            var p = read(i);
            // Label count comes from the struct's EnumCount.
            var labels = new string[(int)p.EnumCount];
            for (int j = 0; j < labels.Length; j++)
            {
                byte* labelField = p.EnumLabels;
                // Labels sit in the inline EnumLabels field at a 24-byte stride; label 2 starts at
                // byte 48.
                labels[j] = NativeMethods.FixedToString(labelField + j * 24, 24);
            }
            // The result's index is the loop index, so parameter positions match native indexes.
            result.Add(new((int)i, NativeMethods.FixedToString(p.Id, 32),
                NativeMethods.FixedToString(p.Name, 64), NativeMethods.FixedToString(p.Unit, 16),
                p.Min, p.Max, p.DefaultValue, (DeviceParamKind)p.Kind, p.Logarithmic != 0, labels));
        }
        return result;
    }

    /// <summary>Load an instrument into a track's instrument slot.</summary>
    public void SetInstrument(ulong trackId, string typeId)
    {
        // Preflight runs before the native load and throws EngineException(Device) on a failed
        // plug-in check.
        CheckPlugin(typeId);
        Check(NativeMethods.TrackSetInstrument(Handle, trackId, typeId));
        // Recorded only after the native load succeeds, so a failed load keeps the previous entry
        // for LoadDeviceState.
        _instrumentTypes[trackId] = typeId;
    }

    /// <summary>
    /// Validates plug-in types before load; non-plug-in types and disabled validation return at
    /// once.
    /// </summary>
    private void CheckPlugin(string typeId, byte[]? state = null)
    {
        if (!PluginPreflight.IsPlugin(typeId) || PluginValidation.IsDisabled) return;
        // Only ArgumentException, IOException and UnauthorizedAccessException from validation are
        // rewrapped as EngineException(Device); other exceptions pass through unchanged.
        try
        {
            // Blocks the calling thread on the async validator; with state it validates that
            // state, otherwise just the type, both at the current native sample rate.
            var result = (state is null
                ? PluginValidation.ValidateAsync(typeId, SampleRate).GetAwaiter()
                : PluginValidation.ValidateStateAsync(typeId, state, SampleRate).GetAwaiter())
                .GetResult();
            // A failed result becomes EngineException(Device) with the validator's error, or a
            // generic text when Error is null.
            if (!result.Ok) throw new EngineException(EngineResult.Device, result.Error ?? "Plug-in load check failed.");
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        { throw new EngineException(EngineResult.Device, "Plug-in load check failed: " + ex.Message); }
    }

    /// <summary>Bypass one slot in a device chain.</summary>
    public void SetDeviceBypass(ulong trackId, int slot, bool bypass) =>
        Check(NativeMethods.DeviceSetBypass(Handle, trackId, checked((uint)slot), bypass ? 1 : 0));

    /// <summary>Set a device parameter value.</summary>
    public void SetDeviceParam(ulong trackId, int slot, int index, float value) =>
        Check(NativeMethods.DeviceSetParam(Handle, trackId, checked((uint)slot), checked((uint)index), value));

    /// <summary>Whether a loaded device is an instrument.</summary>
    public bool IsDeviceInstrument(ulong trackId, int slot)
    {
        // Nonzero from the native call means the device is an instrument.
        Check(NativeMethods.DeviceIsInstrument(Handle, trackId, checked((uint)slot), out var instrument));
        return instrument != 0;
    }

    /// <summary>Read device parameter.</summary>
    public float GetDeviceParam(ulong trackId, int slot, int index)
    {
        Check(NativeMethods.DeviceGetParam(Handle, trackId, checked((uint)slot), checked((uint)index), out var value));
        return value;
    }

    /// <summary>Render a track range with optional release tail to a file.</summary>
    public void BounceTrack(ulong trackId, double startBeat, double endBeat, double tailSeconds, string path) =>
        Check(NativeMethods.TrackBounce(Handle, trackId, startBeat, endBeat, tailSeconds, path));

    /// <summary>Replace every modulation route atomically;
    /// re-linking an existing Id preserves its live oscillator/smoother phase.</summary>
    public unsafe void SetModulations(IReadOnlyList<ModulationDesc> modulations)
    {
        var raw = new NdModulation[modulations.Count];
        for (int i = 0; i < raw.Length; i++)
        {
            var m = modulations[i];
            // Absolute is encoded as Mode 1 and relative as 0; Param and SourceOutput go through
            // checked, so negative values throw.
            raw[i] = new NdModulation { Id = m.Id, SourceTrackId = m.SourceTrackId, SourceDeviceId = m.SourceDeviceId, TargetTrackId = m.TargetTrackId, TargetDeviceId = m.TargetDeviceId, Param = checked((uint)m.Param), Depth = m.Depth, SourceOutput = checked((uint)m.SourceOutput), Mode = m.Absolute ? 1u : 0u, RangeMin = m.RangeMin, RangeMax = m.RangeMax };
        }
        // The whole route list replaces the previous one in one call; an empty list sends a null
        // pointer with count 0.
        fixed (NdModulation* p = raw)
            Check(NativeMethods.EngineSetModulations(Handle, p, (uint)raw.Length));
    }

    /// <summary>
    /// Replaces every sidechain link in one call; Tap is a plain enum cast and Gain is passed
    /// through.
    /// </summary>
    public unsafe void SetSidechains(IReadOnlyList<SidechainDesc> sidechains)
    {
        var raw = new NdSidechain[sidechains.Count];
        for (int i = 0; i < raw.Length; i++)
        {
            var s = sidechains[i];
            raw[i] = new NdSidechain { TargetTrackId = s.TargetTrackId, TargetDeviceId = s.TargetDeviceId, SourceTrackId = s.SourceTrackId, Tap = (uint)s.Tap, Gain = s.Gain };
        }
        fixed (NdSidechain* p = raw)
            Check(NativeMethods.EngineSetSidechains(Handle, p, (uint)raw.Length));
    }

    /// <summary>Replace exact-identity native score links; desktop edits must use this snapshot call.</summary>
    public unsafe void SetMidiRoutes(IReadOnlyList<MidiRouteDesc> routes)
    {
        // One native route per descriptor, copying target track, target device and source track.
        var raw = new NdMidiRoute[routes.Count];
        for (int i = 0; i < raw.Length; i++)
            raw[i] = new() { TargetTrackId = routes[i].TargetTrackId, TargetDeviceId = routes[i].TargetDeviceId,
                             SourceTrackId = routes[i].SourceTrackId };
        // An empty list sends a null pointer with count 0.
        fixed (NdMidiRoute* p = raw) Check(NativeMethods.EngineSetMidiRoutes(Handle, p, (uint)raw.Length));
    }

    /// <summary>Whether a device type has a named sidechain input.</summary>
    public static bool AcceptsSidechain(string typeId)
    {
        // Static, so it checks the API version before querying the type.
        EnsureCompatible();
        return NativeMethods.DeviceTypeAcceptsSidechain(typeId) != 0;
    }

    /// <summary>Update live modulation routing amount for a stable route ID.</summary>
    public void SetModulationDepth(ulong id, float depth) =>
        Check(NativeMethods.EngineSetModulationDepth(Handle, id, depth));

    /// <summary>Change a macro's clamped output range without altering downstream routes.</summary>
    public void SetMacroRange(ulong id, float min, float max) =>
        Check(NativeMethods.EngineSetMacroRange(Handle, id, min, max));

    /// <summary>The exact post-modulation output of one audio output on a device (null on failure).</summary>
    public float? GetModulationOutput(ulong trackId, int slot, int output)
    {
        // Null when the native call fails or the value is NaN or infinite; a nonzero result never
        // throws here.
        return NativeMethods.DeviceGetModulationOutput(Handle, trackId, checked((uint)slot), checked((uint)output), out var v) == 0 && float.IsFinite(v) ? v : null;
    }

    /// <summary>
    /// Returns null instead of throwing when the native call reports any nonzero result.
    /// </summary>
    public float? GetModulation(ulong trackId, int slot)
    {
        var result = NativeMethods.DeviceGetModulation(Handle, trackId, checked((uint)slot), out var value);
        return result == 0 ? value : null;
    }

    /// <summary>
    /// Same null-on-failure rule as GetModulation, for the modulator's phase.
    /// </summary>
    public float? GetModulatorPhase(ulong trackId, int slot)
    {
        var result = NativeMethods.DeviceGetModulatorPhase(Handle, trackId, checked((uint)slot), out var phase);
        return result == 0 ? phase : null;
    }

    /// <summary>
    /// Unlike the modulation getters this one throws through Check on failure.
    /// </summary>
    public float GetModulatedParam(ulong trackId, int slot, int index)
    {
        Check(NativeMethods.DeviceGetModulatedParam(Handle, trackId, checked((uint)slot), checked((uint)index), out var value));
        return value;
    }

    /// <summary>
    /// Loads a file into the track's sampler; any failure throws through Check.
    /// </summary>
    public void LoadSample(ulong trackId, string path) => Check(NativeMethods.SamplerLoadFile(Handle, trackId, path));

    /// <summary>
    /// Starts preview of a loaded sample from its beginning at the given gain.
    /// </summary>
    public void StartPreview(ulong sampleId, float gain = 1)
        => Check(NativeMethods.PreviewStart(Handle, sampleId, gain));

    /// <summary>
    /// Starts preview at a position in seconds through a separate native entry point.
    /// </summary>
    public void StartPreview(ulong sampleId, float gain, double startSeconds)
        => Check(NativeMethods.PreviewStartAt(Handle, sampleId, gain, startSeconds));

    /// <summary>
    /// Each read makes a native call and can throw through Check.
    /// </summary>
    public double PreviewPosition { get { Check(NativeMethods.PreviewPosition(Handle, out var seconds)); return seconds; } }

    public void StopPreview()
        => Check(NativeMethods.PreviewStop(Handle));

    public void SetPreviewLoop(bool loop)
        => Check(NativeMethods.PreviewSetLoop(Handle, loop ? 1 : 0));

    /// <summary>
    /// Each read makes a native call; nonzero means playing.
    /// </summary>
    public bool IsPreviewPlaying
    {
        get
        {
            Check(NativeMethods.PreviewPlaying(Handle, out var playing));
            return playing != 0;
        }
    }

    /// <summary>An offline render through the native Drum Machine's own path (models / transpose / decay /
    /// colour / amount), for no-audio-device audition of a kit preset. True on success.</summary>
    public static bool DrumSynthPreview(int model, float transpose, float decay, float color,
                                        float amount, double sampleRate, float[] samples)
        => NativeMethods.DrumSynthPreview(checked((uint)model), transpose, decay, color, amount, sampleRate,
            samples, (uint)samples.Length) == 0;

    /// <summary>
    /// pad goes through checked, so a negative pad index throws.
    /// </summary>
    public void LoadPadSample(ulong trackId, int pad, string path)
        => Check(NativeMethods.DrumRackLoadPad(Handle, trackId, checked((uint)pad), path));

    /// <summary>
    /// Two-call pattern: a sizing call with a null buffer gives the size, then the buffer is filled
    /// and the count rewritten with the bytes actually written.
    /// </summary>
    public unsafe byte[] SaveDeviceState(ulong trackId, int slot, int maxBytes = int.MaxValue)
    {
        Check(NativeMethods.DeviceSaveState(Handle, trackId, checked((uint)slot), null, 0, out var count));
        // maxBytes caps the reported size; a negative cap or a larger state throws
        // InvalidOperationException before allocation.
        if (maxBytes < 0 || count > maxBytes) throw new InvalidOperationException("Device state size limit exceeded.");
        var result = new byte[(int)count];
        // Zero-length state returns an empty array without a second native call.
        if (count == 0) return result;
        unsafe
        {
            fixed (byte* p = result)
                Check(NativeMethods.DeviceSaveState(Handle, trackId, (uint)slot, p, count, out count));
        }
        // The range copy returns only the bytes written by the second call.
        return result[..(int)count];
    }

    public void LoadDeviceState(ulong trackId, int slot, ReadOnlySpan<byte> state)
    {
        // Slot 0 looks up the recorded instrument; slot N ≥ 1 uses _effectTypes[track][N-1]. With
        // three effects, slot 2 checks fx[1].TypeId; unknown tracks and out-of-range slots give
        // null, which skips preflight.
        var typeId = slot == 0 ? _instrumentTypes.GetValueOrDefault(trackId)
            : _effectTypes.TryGetValue(trackId, out var fx) && slot > 0 && slot <= fx.Length ? fx[slot - 1].TypeId : null;
        // The state is copied to an array because CheckPlugin takes byte[]; a failed check throws
        // before the state reaches the native device.
        if (typeId is not null && PluginPreflight.IsPlugin(typeId)) CheckPlugin(typeId, state.ToArray());
        unsafe
        {
            // An empty state pins to a null pointer with length 0.
            fixed (byte* p = &state.GetPinnableReference())
                Check(NativeMethods.DeviceLoadState(Handle, trackId, checked((uint)slot), p, (uint)state.Length));
        }
    }

    public void LoadDeviceSample(ulong trackId, int slot, string path)
        => Check(NativeMethods.DeviceLoadSample(Handle, trackId, checked((uint)slot), path));

    public void LoadDevicePadSample(ulong trackId, int slot, int pad, string path)
        => Check(NativeMethods.DeviceLoadPadSample(Handle, trackId, checked((uint)slot), checked((uint)pad), path));

    /// <summary>
    /// Not routed through Check: any nonzero means an editor exists, and a failing call simply
    /// reads as its returned value.
    /// </summary>
    public bool HasEditor(ulong trackId, int slot)
        => NativeMethods.DeviceHasEditor(Handle, trackId, checked((uint)slot)) != 0;

    public (int Width, int Height) OpenEditor(ulong trackId, int slot, nint parent)
    {
        // parent is passed as a raw native window handle; the returned width and height are
        // narrowed to int.
        Check(NativeMethods.DeviceOpenEditor(Handle, trackId, checked((uint)slot), parent, out var w, out var h));
        return ((int)w, (int)h);
    }

    public void CloseEditor(ulong trackId, int slot)
        => Check(NativeMethods.DeviceCloseEditor(Handle, trackId, checked((uint)slot)));

    /// <summary>
    /// A pending value of zero means no resize was requested, giving null; otherwise the requested
    /// size.
    /// </summary>
    public (int Width, int Height)? EditorResizeRequest(ulong trackId, int slot)
    {
        Check(NativeMethods.DeviceEditorResizeRequest(Handle, trackId, checked((uint)slot), out var pending, out var w, out var h));
        return pending == 0 ? null : ((int)w, (int)h);
    }

    public int GetTrackLatency(ulong trackId)
    {
        Check(NativeMethods.TrackGetLatency(Handle, trackId, out var latency));
        return (int)latency;
    }

    /// <summary>
    /// root and mask go through checked, so negative values throw before the call.
    /// </summary>
    public void SetScale(int root, int mask) =>
        Check(NativeMethods.EngineSetScale(Handle, checked((uint)root), checked((uint)mask)));

    /// <summary>
    /// offsetMs is narrowed to float for the native call.
    /// </summary>
    public void SetCvTiming(bool compensate, double offsetMs) =>
        Check(NativeMethods.EngineSetCvTiming(Handle, compensate ? 1 : 0, (float)offsetMs));

    public void SetRecordOffset(double offsetMs)
        => Check(NativeMethods.EngineSetRecordOffset(Handle, (float)offsetMs));

    /// <summary>
    /// Read on every access through Handle, with no Check.
    /// </summary>
    public int CvDelaySamples => (int)NativeMethods.EngineGetCvDelay(Handle);

    /// <summary>
    /// from and to are paired calibration points; empty lists send null arrays with count 0.
    /// </summary>
    public void SetCvCalibration(int output, IReadOnlyList<float> from, IReadOnlyList<float> to)
    {
        if (from.Count != to.Count)
            throw new ArgumentException("from and to need the same number of points.");
        Check(NativeMethods.CvSetCalibration(Handle, checked((uint)output),
            from.Count > 0 ? from.ToArray() : null, to.Count > 0 ? to.ToArray() : null, (uint)from.Count));
    }

    /// <summary>
    /// Buffers are sized to CvCalibrationPoints (32) and trimmed to the native point count; 5
    /// points return two 5-element arrays.
    /// </summary>
    public (float[] From, float[] To) GetCvCalibration(int output)
    {
        var from = new float[CvCalibrationPoints];
        var to = new float[CvCalibrationPoints];
        Check(NativeMethods.CvGetCalibration(Handle, checked((uint)output), from, to, out var points));
        return (from[..(int)points], to[..(int)points]);
    }

    public void StartCvCalibration(ulong trackId, int slot) =>
        Check(NativeMethods.CvCalibrationStart(Handle, trackId, checked((uint)slot)));
    public void CancelCvCalibration(ulong trackId, int slot) =>
        Check(NativeMethods.CvCalibrationCancel(Handle, trackId, checked((uint)slot)));
    public CvCalibrationStatus GetCvCalibrationStatus(ulong trackId, int slot)
    {
        Check(NativeMethods.CvCalibrationStatus(Handle, trackId, checked((uint)slot), out var raw));
        unsafe
        {
            // Counts are clamped to 32 before CopyF reads the fixed native arrays; the volts and
            // Hz arrays use Steps, the fit arrays use FitCount.
            var fitCount = (int)Math.Min(raw.Steps, CvCalibrationPoints);
            var matchCount = (int)Math.Min(raw.FitCount, CvCalibrationPoints);
            // The reported step count is clamped the same way; state and error are cast to their
            // enums.
            return new((CvCalibrationState)raw.State, (CvCalibrationError)raw.Error, (int)raw.Step,
                (int)Math.Min(raw.Steps, CvCalibrationPoints), CopyF(raw.Volts, fitCount),
                CopyF(raw.Hz, fitCount), CopyF(raw.FitFrom, matchCount),
                CopyF(raw.FitTo, matchCount), raw.TunerHz, raw.Confidence, raw.LevelDb);
        }
    }

    public void StartExternalPing(ulong trackId, int slot) => Check(NativeMethods.ExternalPingStart(Handle, trackId, checked((uint)slot)));
    /// <summary>
    /// Integer fields are narrowed to int; state and error are cast to their enums.
    /// </summary>
    public ExternalPingStatus GetExternalPing(ulong trackId, int slot)
    {
        Check(NativeMethods.ExternalPingStatus(Handle, trackId, checked((uint)slot), out var raw));
        return new((ExternalPingState)raw.State, (ExternalPingError)raw.Error, (int)raw.LoopSamples,
            (int)raw.DriverSamples, raw.HardwareMs, (int)raw.MidiDropped, (int)raw.MidiFailures);
    }

    /// <summary>
    /// notes and velocities are parallel arrays of one velocity per note.
    /// </summary>
    public void StartCvSampling(ulong trackId, int slot, byte[] notes, byte[] velocities, int noteFrames, int slotFrames)
    {
        // Mismatched lengths throw before the native call; frame counts go through checked.
        if (notes.Length != velocities.Length) throw new ArgumentException("One velocity per note.");
        Check(NativeMethods.CvSamplingStart(Handle, trackId, checked((uint)slot), notes, velocities,
            (uint)notes.Length, checked((uint)noteFrames), checked((uint)slotFrames)));
    }
    public CvSamplingStatus GetCvSampling(ulong trackId, int slot)
    {
        // Counts are narrowed to int; state and error are cast to their enums.
        Check(NativeMethods.CvSamplingStatus(Handle, trackId, checked((uint)slot), out var raw));
        return new((CvSamplingState)raw.State, (CvSamplingError)raw.Error, (int)raw.Recorded,
            (int)raw.Total, (int)raw.Offset);
    }
    public void CancelCvSampling(ulong trackId, int slot) =>
        Check(NativeMethods.CvSamplingCancel(Handle, trackId, checked((uint)slot)));
    /// <summary>
    /// frames sizes both output arrays; a negative value throws OverflowException from the array
    /// allocation.
    /// </summary>
    public (float[] Cv, float[] Audio) ReadCvSampling(ulong trackId, int slot, int frames)
    {
        var cv = new float[frames]; var audio = new float[frames];
        // Returns both arrays at their full requested size.
        Check(NativeMethods.CvSamplingRead(Handle, trackId, checked((uint)slot), cv, audio, (uint)frames));
        return (cv, audio);
    }

    /// <summary>
    /// Narrows the native frame count to int.
    /// </summary>
    public int GetLatency()
    {
        Check(NativeMethods.EngineGetLatency(Handle, out var frames));
        return (int)frames;
    }

    /// <summary>
    /// Returns the native ID that later sample calls take, including ReleaseSample and
    /// StartPreview.
    /// </summary>
    public ulong LoadSampleFile(string path)
    {
        Check(NativeMethods.SampleLoad(Handle, path, out var id));
        return id;
    }

    /// <summary>
    /// Releases a sample ID returned by LoadSampleFile or CreateEditedSample.
    /// </summary>
    public void ReleaseSample(ulong sampleId)
        => Check(NativeMethods.SampleRelease(Handle, sampleId));

    /// <summary>Create a new sample from a base sample with sparse per-channel edits applied.</summary>
    public unsafe ulong CreateEditedSample(ulong baseSampleId, IReadOnlyList<SampleEditData> edits)
    {
        // Each edit's Values array is pinned with a GCHandle, since NdSampleEdit stores a raw
        // pointer and a fixed statement can't pin a variable number of arrays.
        var pins = new GCHandle[edits.Count];
        var raw = new NdSampleEdit[edits.Count];
        try
        {
            for (int i = 0; i < edits.Count; i++)
            {
                // Pinning happens before the struct is built so AddrOfPinnedObject is valid for
                // the native call.
                pins[i] = GCHandle.Alloc(edits[i].Values, GCHandleType.Pinned);
                raw[i] = new NdSampleEdit
                {
                    Channel = checked((uint)edits[i].Channel),
                    Count = (uint)edits[i].Values.Length,
                    Frame = checked((ulong)edits[i].Frame),
                    Values = (float*)pins[i].AddrOfPinnedObject(),
                };
            }
            // The edit array is pinned only for the native call, while the value arrays stay
            // pinned until finally.
            fixed (NdSampleEdit* p = raw)
            {
                Check(NativeMethods.SampleCreateEdited(Handle, baseSampleId, p, (uint)raw.Length, out var sampleId));
                // Returning from inside fixed still runs the finally block that frees the pins.
                return sampleId;
            }
        }
        finally
        {
            // Only allocated handles are freed, so an exception partway through the loop (such as
            // a checked Channel overflow) leaves later slots default and skips them.
            foreach (var pin in pins)
                if (pin.IsAllocated) pin.Free();
        }
    }

    public SampleInfo GetSampleInfo(ulong sampleId)
    {
        Check(NativeMethods.SampleGetInfo(Handle, sampleId, out var info));
        // Narrows channels, rate and peak-level count to int; frames and duration pass through.
        return new SampleInfo(info.Frames, info.Duration, (int)info.Channels, (int)info.SampleRate, (int)info.PeakLevels);
    }

    public (int FramesPerPeak, long BlockCount) GetPeakLevel(ulong sampleId, int level)
    {
        // level goes through checked; returns frames per peak and the number of peak blocks at
        // that level.
        Check(NativeMethods.SamplePeakLevel(Handle, sampleId, checked((uint)level), out var blockSize, out var blockCount));
        return ((int)blockSize, (long)blockCount);
    }

    public int ReadPeaks(ulong sampleId, int channel, int level, long start, Span<float> min, Span<float> max, Span<float> rms)
    {
        // Requests as many values as the shortest span can hold; lengths 100, 80 and 120 request
        // 80.
        var count = Math.Min(min.Length, Math.Min(max.Length, rms.Length));
        unsafe
        {
            fixed (float* mp = &min.GetPinnableReference())
            fixed (float* Mp = &max.GetPinnableReference())
            fixed (float* rp = &rms.GetPinnableReference())
            {
                // Channel, level, start and count go through checked, so negative arguments throw.
                Check(NativeMethods.SampleReadPeaks(Handle, sampleId, checked((uint)channel), checked((uint)level), checked((ulong)start),
                    checked((uint)count), mp, Mp, rp, out var read));
                // Returns how many values were read, which may be fewer than requested.
                return (int)read;
            }
        }
    }

    public int ReadFrames(ulong sampleId, int channel, long start, Span<float> output)
    {
        unsafe
        {
            fixed (float* p = &output.GetPinnableReference())
            {
                // Requests output.Length frames from start; negative channel or start throws
                // through checked.
                Check(NativeMethods.SampleReadFrames(Handle, sampleId, checked((uint)channel), checked((ulong)start),
                    checked((uint)output.Length), p, out var read));
                return (int)read;
            }
        }
    }

    /// <summary>
    /// slot is passed as a plain int here, unlike device slots, which go through checked uint.
    /// </summary>
    public void LaunchClip(ulong trackId, int slot, double quantizeBeats)
        => Check(NativeMethods.LauncherLaunch(Handle, trackId, slot, quantizeBeats));

    /// <summary>
    /// Launches a scene slot with the given quantisation in beats.
    /// </summary>
    public void LaunchScene(int slot, double quantizeBeats)
        => Check(NativeMethods.LauncherLaunchScene(Handle, slot, quantizeBeats));

    /// <summary>
    /// Launches at an explicit beat rather than a quantisation grid.
    /// </summary>
    public void LaunchClipAt(ulong trackId, int slot, double beat)
        => Check(NativeMethods.LauncherLaunchAt(Handle, trackId, slot, beat));

    /// <summary>
    /// Returns the track from launcher playback to its arrangement.
    /// </summary>
    public void BackToArrangement(ulong trackId)
        => Check(NativeMethods.LauncherBackToArrangement(Handle, trackId));

    public LauncherState GetLauncherState(ulong trackId)
    {
        Check(NativeMethods.LauncherGetState(Handle, trackId, out var s));
        // Playing, Queued and Position pass through; only Overriding is turned into a bool.
        return new(s.Playing, s.Queued, s.Position, s.Overriding != 0);
    }

    /// <summary>
    /// Publishes a track's audio clips with their warp markers, gain and pitch envelopes and
    /// hitpoints as one set.
    /// </summary>
    public unsafe void SetTrackAudioClips(ulong trackId, ReadOnlySpan<AudioClipDescriptor> clips)
    {
        var array = clips.ToArray();
        // Four flat arrays hold every clip's points; Math.Max(1, …) keeps each non-empty so its
        // pinned base pointer is never null, even when no clip has points.
        var markers = new NdWarpMarker[Math.Max(1, array.Sum(c => c.WarpMarkers?.Count ?? 0))];
        var gainPoints = new NdClipGainPoint[Math.Max(1, array.Sum(c => c.GainEnvelope?.Count ?? 0))];
        var pitchPoints = new NdClipPitchPoint[Math.Max(1, array.Sum(c => c.PitchEnvelope?.Count ?? 0))];
        var hitpoints = new double[Math.Max(1, array.Sum(c => c.Hitpoints?.Count ?? 0))];
        var raws = new NdAudioClip[clips.Length];
        fixed (NdWarpMarker* mp = markers) fixed (NdClipGainPoint* gp = gainPoints) fixed (NdClipPitchPoint* pp = pitchPoints)
        fixed (double* hp = hitpoints)
        {
            // One cursor per array; each clip's pointers use the cursor values before its counts
            // are added. Clips with 2 and 3 gain points get gp + 0 and gp + 2, and gainCursor ends
            // at 5.
            int markerCursor = 0, gainCursor = 0, pitchCursor = 0, hitCursor = 0;
            for (int i = 0; i < clips.Length; i++)
            {
                var clip = clips[i];
                // Warp markers count only when the clip warps; unwarped clips contribute none,
                // leaving unused room at the end of the array.
                var warpCount = clip.Warp ? (clip.WarpMarkers?.Count ?? 0) : 0;
                for (int j = 0; j < warpCount; j++) markers[markerCursor + j] = new() { Beat = clip.WarpMarkers[j].Beat, Seconds = clip.WarpMarkers[j].Seconds };
                var gainCount = clip.GainEnvelope?.Count ?? 0;
                for (int j = 0; j < gainCount; j++) gainPoints[gainCursor + j] = new() { Beat = clip.GainEnvelope[j].Beat, Gain = clip.GainEnvelope[j].Gain };
                var pitchCount = clip.PitchEnvelope?.Count ?? 0;
                for (int j = 0; j < pitchCount; j++) pitchPoints[pitchCursor + j] = new() { Beat = clip.PitchEnvelope[j].Beat,
                        Semitones = clip.PitchEnvelope[j].Semitones, Hold = clip.PitchEnvelope[j].Hold ? 1u : 0 };
                var hitCount = clip.Hitpoints?.Count ?? 0;
                for (int j = 0; j < hitCount; j++) hitpoints[hitCursor + j] = clip.Hitpoints[j];
                // Pointers are stored as nint into the pinned arrays and valid only inside the
                // fixed block. SourceSpanSeconds turns negatives into 0 and raises 0 to
                // double.Epsilon.
                raws[i] = new NdAudioClip { SampleId = clip.SampleId, Start = clip.Start, Length = clip.Length,
                    SourceStart = clip.SourceStart, FadeIn = clip.FadeIn, FadeOut = clip.FadeOut,
                    FadeInShape = (uint)clip.FadeInShape, FadeOutShape = (uint)clip.FadeOutShape,
                    FadeInCurve = clip.FadeInCurve, FadeOutCurve = clip.FadeOutCurve, Gain = clip.Gain,
                    Reverse = clip.Reverse ? 1 : 0, Warp = clip.Warp ? 1 : 0,
                        WarpMarkerCount = (uint)warpCount, WarpMarkers = (nint)(mp + markerCursor),
                        GainPointCount = (uint)gainCount, GainPoints = (nint)(gp + gainCursor),
                        PitchSemitones = clip.PitchSemitones, Repitch = clip.Repitch ? 1u : 0,
                        PitchPointCount = (uint)pitchCount, PitchPoints = (nint)(pp + pitchCursor),
                        SourceSpanSeconds = clip.SourceSpanSeconds < 0 ? 0 : Math.Max(double.Epsilon, clip.SourceSpanSeconds),
                        Formant = clip.Formant ? 1u : 0, FormantBaseHz = clip.FormantBaseHz,
                        WarpMode = (uint)clip.WarpMode, BeatsLoop = (uint)clip.BeatsLoop,
                        BeatsPreserve = clip.BeatsPreserve, BeatsEnvelope = clip.BeatsEnvelope,
                        HitpointCount = (uint)hitCount, Hitpoints = (nint)(hp + hitCursor) };
                // All cursors advance after the clip's struct is written.
                markerCursor += warpCount; gainCursor += gainCount; pitchCursor += pitchCount; hitCursor += hitCount;
            }
            // The clip array is pinned inside the other fixed blocks so every stored pointer is
            // still valid during the call.
            fixed (NdAudioClip* ap = raws)
                Check(NativeMethods.TrackSetAudioClips(Handle, trackId, ap, (uint)raws.Length));
        }
    }

    public unsafe void RenderWithInput(ReadOnlySpan<float> input, int inputChannels, Span<float> interleaved)
    {
        // Output must hold whole frames, as in Render.
        if ((interleaved.Length % OutputChannels) != 0)
            throw new ArgumentException($"Buffer length must be a multiple of {OutputChannels} channels.", nameof(interleaved));
        var frames = (uint)(interleaved.Length / OutputChannels);
        // Input must hold at least frames × inputChannels floats, computed in long; 256 frames
        // with 2 inputs needs 512 floats.
        if (input.Length < (long)frames * inputChannels)
            throw new ArgumentException("Input buffer is too short.", nameof(input));
        // inputChannels goes through checked, so a negative count throws before the native call.
        fixed (float* ip = &input.GetPinnableReference())
        fixed (float* op = &interleaved.GetPinnableReference())
            Check(NativeMethods.EngineRenderInput(Handle, ip, checked((uint)inputChannels), op, frames));
    }

    /// <summary>
    /// firstChannel and channels are passed as signed ints.
    /// </summary>
    public void SetTrackAudioInput(ulong trackId, int firstChannel, int channels)
        => Check(NativeMethods.TrackSetAudioInput(Handle, trackId, firstChannel, channels));

    /// <summary>
    /// The monitor mode is passed as its integer value.
    /// </summary>
    public void SetTrackMonitor(ulong trackId, MonitorMode mode)
        => Check(NativeMethods.TrackSetMonitor(Handle, trackId, (int)mode));

    public unsafe void SetTuning(IReadOnlyList<double>? pitches)
    {
        // Null clears the tuning by sending a null pointer with count 0.
        if (pitches is null)
        {
            Check(NativeMethods.EngineSetTuning(Handle, null, 0));
            return;
        }
        // Exactly 128 pitches, one per MIDI key, are required.
        if (pitches.Count != 128) throw new ArgumentException("A tuning has 128 key pitches.", nameof(pitches));
        // The list is copied to an array and pinned only for the call.
        fixed (double* p = pitches.ToArray())
            Check(NativeMethods.EngineSetTuning(Handle, p, 128));
    }

    /// <summary>
    /// mode and bendRange are passed through as given.
    /// </summary>
    public void SetTrackTuningRetune(ulong trackId, int mode, double bendRange)
        => Check(NativeMethods.TrackSetTuningRetune(Handle, trackId, mode, bendRange));

    /// <summary>
    /// Sets the folder path for recorded audio through one native call.
    /// </summary>
    public void SetRecordFolder(string path) => Check(NativeMethods.EngineSetRecordFolder(Handle, path));
    /// <summary>
    /// Toggles the native loop-take recording flag.
    /// </summary>
    public void SetLoopTakeRecording(bool enabled) => Check(NativeMethods.EngineSetLoopTakeRecording(Handle, enabled ? 1 : 0));

    /// <summary>Return the latest decay-peak meter value for each modular output.</summary>
    public unsafe IReadOnlyList<(uint Slot, uint Output, float Level)> ReadModularLevels(ulong trackId, int slot)
    {
        // Up to 1536 readings in three parallel stack arrays (about 18 KB); results are zipped
        // into tuples by index.
        const int maxReadings = 1536;
        var slots = stackalloc uint[maxReadings];
        var outputs = stackalloc uint[maxReadings];
        var levels = stackalloc float[maxReadings];
        // The native count is assumed within the 1536 capacity passed in.
        Check(NativeMethods.ModularReadLevels(Handle, trackId, checked((uint)slot), slots, outputs, levels, maxReadings, out var count));
        var result = new (uint, uint, float)[(int)count];
        for (int i = 0; i < result.Length; i++) result[i] = (slots[i], outputs[i], levels[i]);
        return result;
    }

    /// <summary>Native descriptors as UTF-8 JSON; this is the source used by the UI palette.</summary>
    public static unsafe string ModularCatalog()
    {
        // Static two-call pattern: a sizing call with a null buffer, then a fill; text is decoded
        // from the length the second call reports.
        Check(NativeMethods.ModularCatalog(null, 0, out var needed));
        var bytes = new byte[(int)needed];
        fixed (byte* p = bytes) Check(NativeMethods.ModularCatalog(p, needed, out needed));
        return Encoding.UTF8.GetString(bytes, 0, (int)needed);
    }

    /// <summary>
    /// Both punch flags and the range are sent together in one call.
    /// </summary>
    public void SetPunch(bool punchIn, bool punchOut, double start, double end)
        => Check(NativeMethods.EngineSetPunch(Handle, punchIn ? 1 : 0, punchOut ? 1 : 0, start, end));

    /// <summary>
    /// Toggles native capture of the master output that ReadMasterCapture drains.
    /// </summary>
    public void SetMasterCapture(bool enabled) => Check(NativeMethods.EngineSetMasterCapture(Handle, enabled ? 1 : 0));

    /// <summary>
    /// cursor is passed by ref so the caller keeps its read position between calls; lost mirrors
    /// the native flag.
    /// </summary>
    public unsafe int ReadMasterLoudness(Span<float> energies, ref ulong cursor, out bool lost)
    {
        fixed (float* p = &energies.GetPinnableReference())
        {
            Check(NativeMethods.MasterReadLoudness(Handle, p, (uint)energies.Length, ref cursor, out var n, out var flag));
            lost = flag != 0;
            return (int)n;
        }
    }

    /// <summary>
    /// Buffer must be 1..65536 stereo frames: an even length from 2 to 131072 floats.
    /// </summary>
    public unsafe int ReadMasterCapture(Span<float> stereo, out bool overflow)
    {
        if (stereo.Length < 2 || stereo.Length > 131072 || (stereo.Length % 2) != 0)
            throw new ArgumentException("Capture buffer must contain 1..65536 stereo frames.");
        fixed (float* p = &stereo.GetPinnableReference())
        {
            // Returns frames written and sets overflow from the native flag.
            Check(NativeMethods.EngineReadMasterCapture(Handle, p, (uint)(stereo.Length / 2), out var frames, out var flag));
            overflow = flag != 0;
            return (int)frames;
        }
    }

    /// <summary>
    /// Reads one take per call into a reused struct until the native side returns zero; each take's
    /// timing points are copied out of the struct's pointer before the next call overwrites it.
    /// </summary>
    public unsafe IReadOnlyList<RecordedTakeInfo> ReadRecordedTakes()
    {
        var result = new List<RecordedTakeInfo>();
        var raw = new NdRecordedTake();
        for (;;)
        {
            Check(NativeMethods.EngineReadRecordedTakes(Handle, &raw, 1, out var count));
            if (count == 0) return result;
            // TimingPointCount gives the number of entries behind the TimingPoints pointer.
            var marks = new TakeTimePoint[(int)raw.TimingPointCount];
            for (int i = 0; i < marks.Length; i++)
                marks[i] = new TakeTimePoint(raw.TimingPoints[i].Beat, raw.TimingPoints[i].Seconds);
            result.Add(new RecordedTakeInfo(
                NativeMethods.FixedToString(raw.Path, 1024),
                raw.StartBeat,
                raw.Frames,
                raw.TrackId,
                (int)raw.SampleRate,
                (int)raw.Channels,
                raw.Overflow != 0,
                raw.EndBeat,
                marks,
                raw.TimingIncomplete != 0));
        }
    }

    /// <summary>
    /// Narrows the native count of pending takes to int.
    /// </summary>
    public int PendingTakes()
    {
        Check(NativeMethods.EnginePendingTakes(Handle, out var count));
        return (int)count;
    }

    public unsafe void ConfigureAudio(AudioSettings settings)
    {
        // AudioConfigInit supplies native defaults; rate, buffer size and channel counts are
        // overwritten through checked, so negative values throw.
        NativeMethods.AudioConfigInit(out var raw);
        raw.SampleRate = checked((uint)settings.SampleRate);
        raw.BufferSize = checked((uint)settings.BufferSize);
        raw.InputChannels = checked((uint)settings.InputChannels);
        raw.OutputChannels = checked((uint)settings.OutputChannels);
        // The device ID is written into the 256-byte fixed DeviceId field of the native config.
        NativeMethods.StringToFixed(settings.DeviceId, raw.DeviceId, 256);
        Check(NativeMethods.EngineAudioConfigure(Handle, in raw));
    }

    public unsafe AudioStatus GetAudioStatus()
    {
        // Text fields are read with their 256-byte capacities; counts are narrowed to int.
        Check(NativeMethods.EngineAudioGetStatus(Handle, out var raw));
        return new AudioStatus(raw.Running != 0,
            (int)raw.SampleRate, (int)raw.BufferSize, (int)raw.RequestedBufferSize,
            NativeMethods.FixedToString(raw.DeviceId, 256),
            NativeMethods.FixedToString(raw.DeviceName, 256),
            (int)raw.InputChannels, (int)raw.Latency, (int)raw.OutputChannels);
    }

    /// <summary>
    /// The getter reads without Check; the setter throws through Check on failure.
    /// </summary>
    public float CvFullScale { get => NativeMethods.EngineGetCvFullScale(Handle); set => Check(NativeMethods.EngineSetCvFullScale(Handle, value)); }
    /// <summary>
    /// Narrows the native CV output count to int.
    /// </summary>
    public int CvOutputs => (int)NativeMethods.EngineCvOutputs(Handle);
    /// <summary>
    /// Starts native audio streams; IsAudioRunning then reports the state.
    /// </summary>
    public void StartAudio() => Check(NativeMethods.EngineAudioStart(Handle));
    /// <summary>
    /// Stops native audio streams.
    /// </summary>
    public void StopAudio() => Check(NativeMethods.EngineAudioStop(Handle));
    /// <summary>
    /// Clamps workers to 0..32 (the CvCalibrationPoints value), so out-of-range requests never
    /// throw.
    /// </summary>
    public void SetAudioThreads(int workers) => Check(NativeMethods.EngineSetAudioThreads(Handle, checked((uint)Math.Clamp(workers, 0, CvCalibrationPoints))));
    /// <summary>
    /// Returns zero instead of throwing once the handle is closed or invalid.
    /// </summary>
    public int AudioThreads => _handle.IsClosed || _handle.IsInvalid ? 0 : (int)NativeMethods.EngineGetAudioThreads(Handle);
    /// <summary>
    /// Same closed-handle rule as AudioThreads.
    /// </summary>
    public ulong StreamMisses => _handle.IsClosed || _handle.IsInvalid ? 0 : NativeMethods.EngineGetStreamMisses(Handle);
    public (uint Generation, AudioDeviceEvent Event) AudioDeviceEvents()
    {
        // Returns the generation counter from the call and the event code it wrote, cast to
        // AudioDeviceEvent.
        return (NativeMethods.EngineAudioDeviceEvents(Handle, out var e), (AudioDeviceEvent)e);
    }

    /// <inheritdoc />
    public void Dispose() => _handle.Dispose();

    /// <summary>
    /// Gate for instance calls: throws ObjectDisposedException once Dispose has closed the handle.
    /// </summary>
    private EngineHandle Handle
    {
        get
        {
            ObjectDisposedException.ThrowIf(_handle.IsClosed, this);
            return _handle;
        }
    }

    /// <summary>
    /// Shared version gate for the constructor and static catalogue methods.
    /// </summary>
    private static void EnsureCompatible()
    {
        var actual = NativeMethods.ApiVersion();
        if (actual != ExpectedApiVersion)
            throw new EngineException(EngineResult.Unsupported, $"engine API version {actual}, expected {ExpectedApiVersion}");
    }

    /// <summary>
    /// Turns every non-Ok result into EngineException carrying the native last-error text.
    /// </summary>
    private static void Check(int result)
    {
        if (result != (int)EngineResult.Ok)
            throw new EngineException((EngineResult)result, NativeMethods.PtrToString(NativeMethods.LastError()));
    }

    /// <summary>
    /// Null envelope lists become empty arrays, which pin to null pointers with count 0; unlike
    /// SetTrackAudioClips, markers are sent even when Warp is false, and warp-mode and hitpoint
    /// fields stay default.
    /// </summary>
    public unsafe void LoadDjDeck(int deck, AudioClipDescriptor clip, double tempo, bool loop)
    {
        var markers = (clip.WarpMarkers ?? []).Select(m => new NdWarpMarker { Beat = m.Beat, Seconds = m.Seconds }).ToArray();
        var gains = (clip.GainEnvelope ?? []).Select(g => new NdClipGainPoint { Beat = g.Beat, Gain = g.Gain }).ToArray();
        var pitches = (clip.PitchEnvelope ?? []).Select(p => new NdClipPitchPoint { Beat = p.Beat, Semitones = p.Semitones, Hold = p.Hold ? 1u : 0 }).ToArray();
        fixed (NdWarpMarker* pm = markers) fixed (NdClipGainPoint* pg = gains) fixed (NdClipPitchPoint* pp = pitches)
        {
            var raw = new NdAudioClip { SampleId = clip.SampleId, Start = clip.Start, Length = clip.Length,
                SourceStart = clip.SourceStart, FadeIn = clip.FadeIn, FadeOut = clip.FadeOut,
                FadeInShape = (uint)clip.FadeInShape, FadeOutShape = (uint)clip.FadeOutShape,
                FadeInCurve = clip.FadeInCurve, FadeOutCurve = clip.FadeOutCurve, Gain = clip.Gain,
                Reverse = clip.Reverse ? 1 : 0, Warp = clip.Warp ? 1 : 0,
                WarpMarkerCount = (uint)markers.Length, WarpMarkers = (nint)pm,
                GainPointCount = (uint)gains.Length, GainPoints = (nint)pg,
                PitchSemitones = clip.PitchSemitones, Repitch = clip.Repitch ? 1u : 0,
                PitchPointCount = (uint)pitches.Length, PitchPoints = (nint)pp,
                SourceSpanSeconds = clip.SourceSpanSeconds < 0 ? 0 : Math.Max(double.Epsilon, clip.SourceSpanSeconds),
                Formant = clip.Formant ? 1u : 0, FormantBaseHz = clip.FormantBaseHz };
            // deck goes through checked; the clip struct is passed by reference while all three
            // arrays are pinned.
            Check(NativeMethods.DjLoad(Handle, checked((uint)deck), in raw, tempo, loop ? 1 : 0));
        }
    }

    /// <summary>
    /// Clears every loaded DJ deck in one call.
    /// </summary>
    public void ClearDjDecks() => Check(NativeMethods.DjClear(Handle));
    /// <summary>
    /// Toggles DJ mode in the native engine.
    /// </summary>
    public void SetDjEnabled(bool value) => Check(NativeMethods.DjEnable(Handle, value ? 1 : 0));
    /// <summary>
    /// Starts or stops one deck.
    /// </summary>
    public void SetDjPlaying(int deck, bool value) => Check(NativeMethods.DjPlay(Handle, checked((uint)deck), value ? 1 : 0));
    /// <summary>
    /// Moves one deck to a beat position.
    /// </summary>
    public void SeekDj(int deck, double beat) => Check(NativeMethods.DjSeek(Handle, checked((uint)deck), beat));
    /// <summary>
    /// Sets one deck's tempo in BPM.
    /// </summary>
    public void SetDjTempo(int deck, double bpm) => Check(NativeMethods.DjTempo(Handle, checked((uint)deck), bpm));
    /// <summary>
    /// Syncs one deck through a native call.
    /// </summary>
    public void SyncDj(int deck) => Check(NativeMethods.DjSync(Handle, checked((uint)deck)));
    /// <summary>
    /// Sets the beat-grid offset of one deck.
    /// </summary>
    public void SetDjGrid(int deck, double offset) => Check(NativeMethods.DjGrid(Handle, checked((uint)deck), offset));
    /// <summary>
    /// Toggles keylock on one deck.
    /// </summary>
    public void SetDjKeylock(int deck, bool enabled) => Check(NativeMethods.DjKeylock(Handle, checked((uint)deck), enabled ? 1 : 0));
    /// <summary>
    /// Loop without quantisation; the overload taking quantized calls a separate native entry.
    /// </summary>
    public void SetDjLoop(int deck, bool enabled, double start, double end)
        => Check(NativeMethods.DjLoop(Handle, checked((uint)deck), enabled ? 1 : 0, start, end));

    /// <summary>
    /// Sends one deck's whole mixer strip in one call; cue is encoded as 1/0.
    /// </summary>
    public void SetDjMixer(int deck, float volume, float trim, float low, float mid, float high, bool cue)
        => Check(NativeMethods.DjMix(Handle, checked((uint)deck), volume, trim, low, mid, high, cue ? 1 : 0));

    /// <summary>
    /// Sets the crossfader value.
    /// </summary>
    public void SetDjCrossfader(float value) => Check(NativeMethods.DjCrossfade(Handle, value));
    /// <summary>
    /// Sets the headphone mix and gain.
    /// </summary>
    public void SetDjPhones(float mix, float gain) => Check(NativeMethods.DjPhones(Handle, mix, gain));
    /// <summary>
    /// Jumps one deck to a beat, optionally quantised.
    /// </summary>
    public void JumpDj(int deck, double beat, bool quantized)
        => Check(NativeMethods.DjJump(Handle, checked((uint)deck), beat, quantized ? 1 : 0));

    /// <summary>
    /// Quantised variant of SetDjLoop, using a separate native entry point.
    /// </summary>
    public void SetDjLoop(int deck, bool enabled, double start, double end, bool quantized)
        => Check(NativeMethods.DjLoopQuantized(Handle, checked((uint)deck), enabled ? 1 : 0, start, end, quantized ? 1 : 0));

    public unsafe void SetDjGridMarkers(int deck, IReadOnlyList<(double Time, double Bpm)> markers)
    {
        // Flattened as Time, Bpm pairs: markers (0, 120) and (32, 128) become [0, 120, 32, 128]
        // with count 2.
        var raw = new double[markers.Count * 2];
        for (int i = 0; i < markers.Count; i++) { raw[i * 2] = markers[i].Time; raw[i * 2 + 1] = markers[i].Bpm; }
        // Count is the marker count, not the double count.
        fixed (double* p = raw) Check(NativeMethods.DjGridMarkers(Handle, checked((uint)deck), p, (uint)markers.Count));
    }

    /// <summary>
    /// Sets one deck's filter position.
    /// </summary>
    public void SetDjFilter(int deck, float position)
        => Check(NativeMethods.DjFilter(Handle, checked((uint)deck), position));

    /// <summary>
    /// type is passed as a signed int with wet and amount.
    /// </summary>
    public void SetDjFx(int deck, int type, float wet, float amount)
        => Check(NativeMethods.DjFx(Handle, checked((uint)deck), type, wet, amount));

    public DjDeckState GetDjState(int deck)
    {
        // Returns a snapshot of one deck; native flags become bools.
        Check(NativeMethods.DjState(Handle, checked((uint)deck), out var raw));
        return new(raw.Beat, raw.Length, raw.Tempo, raw.LoopStart, raw.LoopEnd, raw.Peak,
            raw.Loaded != 0, raw.Playing != 0, raw.LoopEnabled != 0, raw.Cue != 0);
    }

    /// <summary>
    /// Uses the default quantum and pipeline with no link path.
    /// </summary>
    public ulong CreateFxProxy(string typeId, IReadOnlyList<DeviceParamInfo> parameters, int workerLatency)
        => CreateProxy(typeId, parameters, workerLatency, null, false, FxProxyQuantum, FxProxyPipeline);

    /// <summary>
    /// A null linkPath throws ArgumentNullException before any native call.
    /// </summary>
    public ulong CreateFxProxyLinked(string typeId, IReadOnlyList<DeviceParamInfo> parameters, int workerLatency,
                                     string linkPath, bool instrument = false, int quantum = FxProxyQuantum,
                                     int pipeline = FxProxyPipeline)
        => CreateProxy(typeId, parameters, workerLatency, linkPath ?? throw new ArgumentNullException(nameof(linkPath)),
            instrument, quantum, pipeline);

    private unsafe ulong CreateProxy(string typeId, IReadOnlyList<DeviceParamInfo> parameters, int workerLatency,
                                     string? linkPath, bool instrument, int quantum, int pipeline)
    {
        // typeId is required; parameters are copied field by field below.
        ArgumentNullException.ThrowIfNull(typeId);
        // The descriptors are copied into native layout for the call only; text longer than a
        // field is cut at the field's size.
        var raw = new NdParamInfo[parameters.Count];
        for (int i = 0; i < raw.Length; i++)
        {
            var p = parameters[i];
            // Each element is pinned on its own so CopyUtf8 can write into its fixed byte fields.
            fixed (NdParamInfo* r = &raw[i])
            {
                CopyUtf8(p.Id, r->Id, 32);
                CopyUtf8(p.Name, r->Name, 64);
                CopyUtf8(p.Unit, r->Unit, 16);
                r->Min = p.Min; r->Max = p.Max; r->DefaultValue = p.DefaultValue;
                r->Kind = (uint)p.Kind; r->Logarithmic = p.Logarithmic ? 1 : 0;
                // Only the first 8 labels fit inline and are copied.
                var labels = Math.Min(p.EnumLabels.Count, MaxInlineEnumLabels);
                // EnumCount keeps the full count; 12 labels give EnumCount 12 with 8 copied
                // inline.
                r->EnumCount = (uint)p.EnumLabels.Count;
                for (int j = 0; j < labels; j++) CopyUtf8(p.EnumLabels[j], r->EnumLabels + j * 24, 24);
            }
        }
        ulong token;
        // Negative workerLatency becomes 0; quantum and pipeline go through checked. The token
        // identifies the proxy for ReadFxProxy, SubmitFxProxy, ReleaseFxProxy and FxProxyTypeId.
        fixed (NdParamInfo* p = raw)
            Check(NativeMethods.FxProxyCreate(Handle, typeId, p, (uint)raw.Length, checked((uint)Math.Max(0, workerLatency)),
                linkPath, instrument ? 1 : 0, checked((uint)quantum), checked((uint)pipeline), out token));
        return token;
    }

    /// <summary>
    /// null text becomes empty; at most capacity - 1 bytes are written, then a zero, so the field
    /// is always NUL-terminated.
    /// </summary>
    private static unsafe void CopyUtf8(string? text, byte* buffer, int capacity)
    {
        var bytes = Encoding.UTF8.GetBytes(text ?? "");
        // A 20-byte name in a 16-byte field keeps 15 bytes; the cut may fall inside a multi-byte
        // UTF-8 character.
        var length = Math.Min(bytes.Length, capacity - 1);
        for (int i = 0; i < length; i++) buffer[i] = bytes[i];
        buffer[length] = 0;
    }

    /// <summary>
    /// Invariant-culture decimal after "fxipc:"; token 42 gives "fxipc:42".
    /// </summary>
    public static string FxProxyTypeId(ulong token)
        => "fxipc:" + token.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Releases a proxy token returned by CreateProxy.
    /// </summary>
    public void ReleaseFxProxy(ulong token)
        => Check(NativeMethods.FxProxyRelease(Handle, token));

    /// <summary>
    /// Marks a proxy as failed through the native call.
    /// </summary>
    public void FailFxProxy(ulong token) => Check(NativeMethods.FxProxyFail(Handle, token));
    /// <summary>
    /// Returns counters and the failed flag for one proxy token.
    /// </summary>
    public FxProxyStatus GetFxProxyStatus(ulong token)
    {
        Check(NativeMethods.FxProxyGetStatus(Handle, token, out var s));
        return new(s.Underruns, s.Dropped, s.Failed != 0, s.Delivered, s.Heartbeat);
    }

    /// <summary>
    /// Pins both output spans; frame carries the epoch and sequence that SubmitFxProxy passes back
    /// with the processed audio.
    /// </summary>
    public unsafe bool ReadFxProxy(ulong token, Span<float> stereo, Span<float> parameters,
                                   out FxProxyFrame frame)
    {
        fixed (float* sp = &stereo.GetPinnableReference())
        fixed (float* pp = &parameters.GetPinnableReference())
        {
            // Span lengths go through checked; decision is the native flag this method returns as
            // a bool.
            Check(NativeMethods.FxProxyRead(Handle, token, out var r, sp, checked((uint)stereo.Length),
                pp, checked((uint)parameters.Length), out var decision));
            frame = new(r.Epoch, r.Sequence, r.Beat, r.Tempo, r.Playing != 0, (int)r.ParamCount,
                (int)r.EventCount);
            return decision != 0;
        }
    }

    /// <summary>
    /// Returns whether the native side reported the submission as fresh.
    /// </summary>
    public unsafe bool SubmitFxProxy(ulong token, FxProxyFrame frame, ReadOnlySpan<float> stereo)
    {
        fixed (float* sp = &stereo.GetPinnableReference())
        {
            Check(NativeMethods.FxProxySubmit(Handle, token, frame.Epoch, frame.Sequence, sp,
                checked((uint)stereo.Length), out var fresh));
            return fresh != 0;
        }
    }

    public PluginEditorWindow OpenEditorWindow(ulong trackId, int slot, string title, bool hidden = false)
    {
        // hidden picks a separate native entry; both write the native window that is wrapped
        // below.
        Check(hidden
            ? NativeMethods.EditorWindowOpenHidden(Handle, trackId, checked((uint)slot), title, out var native)
            : NativeMethods.EditorWindowOpen(Handle, trackId, checked((uint)slot), title, out native));
        return new(native);
    }

    /// <summary>
    /// Static; pumps native UI events with no engine handle.
    /// </summary>
    public static void PumpUiEvents() => NativeMethods.UiPumpEvents();

    /// <summary>
    /// Toggles hosted rendering, used with RenderHosted.
    /// </summary>
    public void SetHostedRender(bool enabled) => Check(NativeMethods.EngineSetHostedRender(Handle, enabled ? 1 : 0));

    /// <summary>
    /// Frame counts must match: 2 input channels with 512 floats is 256 frames, so with 2 output
    /// channels output must be 512 floats; inputChannels must be positive.
    /// </summary>
    public unsafe void RenderHosted(ReadOnlySpan<float> input, int inputChannels, Span<float> output)
    {
        var channels = (int)OutputChannels;
        if (inputChannels <= 0 || input.Length % inputChannels != 0 || output.Length % channels != 0
            || input.Length / inputChannels != output.Length / channels)
            throw new ArgumentException("Hosted render needs matching output and input frames.");
        fixed (float* i = &input.GetPinnableReference())
        fixed (float* o = &output.GetPinnableReference())
            Check(NativeMethods.EngineRenderHosted(Handle, i, checked((uint)inputChannels), o, checked((uint)(output.Length / channels))));
    }

    /// <summary>
    /// The action is passed as its integer value.
    /// </summary>
    public void SendLooperAction(ulong trackId, int slot, LooperAction action)
        => Check(NativeMethods.LooperAction(Handle, trackId, checked((uint)slot), (uint)action));

    /// <summary>
    /// Two calls: first with null buffers for the metadata, then buffers sized to m.Frames; the
    /// returned frame count is the smaller of the second call's Frames and the buffer length.
    /// </summary>
    public unsafe LooperLoop ReadLooper(ulong trackId, int slot)
    {
        Check(NativeMethods.LooperRead(Handle, trackId, checked((uint)slot), null, null, 0, out var m));
        var left = new float[(int)m.Frames]; var right = new float[(int)m.Frames];
        fixed (float* l = left) fixed (float* r = right)
            Check(NativeMethods.LooperRead(Handle, trackId, checked((uint)slot), l, r, checked((uint)left.Length), out m));
        return new(left, right, (int)Math.Min(m.Frames, left.Length), m.SampleRate, m.Beats, m.Tempo);
    }

    /// <summary>
    /// The target flags are passed as uint.
    /// </summary>
    public void StartMatchCapture(ulong trackId, int slot, MatchCaptureTarget targets)
        => Check(NativeMethods.MatchEqCaptureStart(Handle, trackId, checked((uint)slot), (uint)targets));

    /// <summary>
    /// Stops capture for the given target flags.
    /// </summary>
    public void StopMatchCapture(ulong trackId, int slot, MatchCaptureTarget targets)
        => Check(NativeMethods.MatchEqCaptureStop(Handle, trackId, checked((uint)slot), (uint)targets));

    public MatchCaptureStatus GetMatchCapture(ulong trackId, int slot)
    {
        Check(NativeMethods.MatchEqCaptureStatus(Handle, trackId, checked((uint)slot), out var raw));
        // The Running bits are cast back to MatchCaptureTarget flags.
        return new((MatchCaptureTarget)raw.Running, raw.Sidechain != 0, raw.ReferenceSeconds, raw.InputSeconds);
    }

    public unsafe float[]? GetMatchCurve(ulong trackId, int slot, MatchCurve kind, int pair)
    {
        // Sized from MatchEqGrid, one value per band; that query itself makes two native calls.
        var values = new float[MatchEqGrid().Length];
        int r;
        fixed (float* p = values)
            r = NativeMethods.MatchEqCurve(Handle, trackId, checked((uint)slot), (uint)kind, checked((uint)pair), p, (uint)values.Length);
        // A Stale result returns null instead of throwing; any other failure throws through Check
        // below.
        if (r == unchecked((int)EngineResult.Stale)) return null;
        Check(r);
        return values;
    }

    /// <summary>The frequencies in Hz of the match EQ's analysis bands; curves have one value per band.</summary>
    public static unsafe float[] MatchEqGrid()
    {
        // A sizing call with a null buffer, then a call that fills a buffer of that size.
        Check(NativeMethods.MatchEqGrid(null, 0, out var count));
        // Allocated from the sizing call's count.
        var hz = new float[(int)count];
        fixed (float* p = hz) Check(NativeMethods.MatchEqGrid(p, count, out count));
        // Trimmed to the smaller of the reported and allocated counts, so a larger second count
        // can't overrun the slice.
        return hz[..(int)Math.Min(count, (uint)hz.Length)];
    }

    private static byte[] Utf8z(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        Array.Resize(ref bytes, bytes.Length + 1);
        return bytes;
    }

    /// <summary>
    /// speaker goes through checked, so a negative index throws.
    /// </summary>
    public void StartRoomMeasurement(ulong trackId, int slot, int speaker)
        => Check(NativeMethods.RoomEqMeasureStart(Handle, trackId, checked((uint)slot), checked((uint)speaker)));

    /// <summary>
    /// Cancels a running room measurement.
    /// </summary>
    public void CancelRoomMeasurement(ulong trackId, int slot)
        => Check(NativeMethods.RoomEqMeasureCancel(Handle, trackId, checked((uint)slot)));

    public RoomMeasureStatus GetRoomMeasurement(ulong trackId, int slot)
    {
        Check(NativeMethods.RoomEqMeasureStatus(Handle, trackId, checked((uint)slot), out var raw));
        // Integer fields are narrowed; state and error are cast to their enums.
        return new((RoomMeasureState)raw.State, (RoomMeasureError)raw.Error, (int)raw.Speaker,
            raw.Progress, raw.InputDb, raw.NoiseDb, raw.PeakDb);
    }

    /// <summary>
    /// Fixed 64 KiB buffer; only the bytes the native call reports are decoded.
    /// </summary>
    public unsafe string TakeRoomMeasurement(ulong trackId, int slot)
    {
        var buffer = new byte[64 * 1024];
        fixed (byte* p = buffer)
        {
            Check(NativeMethods.RoomEqMeasureTake(Handle, trackId, checked((uint)slot), p, (uint)buffer.Length, out var bytes));
            return Encoding.UTF8.GetString(buffer, 0, (int)bytes);
        }
    }

    /// <summary>
    /// Output starts at input size plus 64 KiB; if the call fails and reports needing more, a
    /// buffer of exactly that size is made and the call repeated once before Check.
    /// </summary>
    public static unsafe string ProcessRoomCorrection(string state, double sampleRate, bool fit)
    {
        var input = Encoding.UTF8.GetBytes(state);
        var output = new byte[input.Length + 64 * 1024];
        uint bytes;
        fixed (byte* i = input)
        fixed (byte* o = output)
        {
            var result = NativeMethods.RoomEqProcess(i, checked((uint)input.Length), sampleRate,
                fit ? 1 : 0, o, checked((uint)output.Length), out bytes);
            if (result != 0 && bytes > output.Length)
            {
                output = new byte[(int)bytes];
                fixed (byte* big = output)
                    result = NativeMethods.RoomEqProcess(i, checked((uint)input.Length), sampleRate,
                        fit ? 1 : 0, big, bytes, out bytes);
            }
            Check(result);
        }
        return Encoding.UTF8.GetString(output, 0, (int)bytes);
    }

    /// <summary>
    /// Static; the state text is passed as UTF-8 with its length.
    /// </summary>
    public static unsafe RoomCorrectionSummary RoomCorrectionSummaryOf(string state, double sampleRate, int channel)
    {
        var bytes = Encoding.UTF8.GetBytes(state);
        fixed (byte* p = bytes)
        {
            Check(NativeMethods.RoomEqSummary(p, checked((uint)bytes.Length), sampleRate, checked((uint)channel), out var raw));
            return new((int)raw.Positions, (int)raw.Bands, raw.Valid != 0, raw.OffsetDb, raw.PreampDb,
                raw.MaxErrorDb, raw.MaxBoostDb, (int)raw.Latency, (int)raw.FirTaps);
        }
    }

    /// <summary>
    /// The output buffer is twice the input length plus 4096 bytes; only the reported bytes are
    /// decoded.
    /// </summary>
    public static unsafe string ParseRoomCalibration(string text)
    {
        var input = Encoding.UTF8.GetBytes(text);
        var output = new byte[input.Length * 2 + 4096];
        fixed (byte* i = input) fixed (byte* o = output)
        {
            Check(NativeMethods.RoomEqParseCalibration(i, (uint)input.Length, o, (uint)output.Length, out var bytes));
            return Encoding.UTF8.GetString(output, 0, (int)bytes);
        }
    }

    /// <summary>
    /// Copies count floats from a native pointer into a new array; GetCvCalibrationStatus uses it
    /// for fixed arrays after clamping counts to 32.
    /// </summary>
    internal static unsafe float[] CopyF(float* values, int count)
    {
        var result = new float[count];
        for (int i = 0; i < count; i++) result[i] = values[i];
        return result;
    }
}
