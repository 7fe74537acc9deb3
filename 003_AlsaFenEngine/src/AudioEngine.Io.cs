using System.Buffers;
using System.Text;
using AlsaFen.Engine.Interop;

namespace AlsaFen.Engine;

/// <summary>
/// Device listings, input queues, meters, CV readings and the analysis helpers that Core and the
/// app read from the engine.
/// </summary>
public sealed partial class AudioEngine
{
    private const int MaxListedPorts = 256;
    private const int MaxListedDevices = 64;
    private const int MidiInputBatch = 128;

    /// <summary>Audio output devices the host offers, default first as the host reports them.</summary>
    public static unsafe IReadOnlyList<AudioDeviceInfo> ListOutputDevices()
    {
        EnsureCompatible();
        var raw = new NdAudioDeviceInfo[MaxListedDevices];
        uint count;
        fixed (NdAudioDeviceInfo* p = raw) Check(NativeMethods.AudioListOutputDevices(p, (uint)raw.Length, out count));
        var result = new List<AudioDeviceInfo>((int)Math.Min(count, (uint)raw.Length));
        for (int i = 0; i < Math.Min(count, (uint)raw.Length); i++)
        {
            fixed (NdAudioDeviceInfo* d = &raw[i])
            {
                // Only the first SampleRateCount of the 16 rate slots are filled.
                var rates = new int[Math.Min(d->SampleRateCount, 16u)];
                for (int j = 0; j < rates.Length; j++) rates[j] = (int)d->SampleRates[j];
                result.Add(new AudioDeviceInfo(NativeMethods.FixedToString(d->Id, 256), NativeMethods.FixedToString(d->Name, 256),
                    (int)d->OutputChannels, (int)d->CurrentSampleRate, d->IsDefault != 0, rates, (int)d->InputChannels));
            }
        }
        return result;
    }

    /// <summary>MIDI input ports the engine sees, with their enabled and connected state.</summary>
    public unsafe IReadOnlyList<MidiInputInfo> ListMidiInputs()
    {
        var raw = new NdMidiInputInfo[MaxListedPorts];
        uint count;
        fixed (NdMidiInputInfo* p = raw) Check(NativeMethods.MidiListInputs(Handle, p, (uint)raw.Length, out count));
        var result = new List<MidiInputInfo>();
        for (int i = 0; i < Math.Min(count, (uint)raw.Length); i++)
            fixed (NdMidiInputInfo* m = &raw[i])
                result.Add(new MidiInputInfo(NativeMethods.FixedToString(m->Id, 256), NativeMethods.FixedToString(m->Name, 256),
                    m->Enabled != 0, m->Connected != 0, m->Midi2 != 0));
        return result;
    }

    /// <summary>MIDI output ports the engine can send to.</summary>
    public unsafe IReadOnlyList<MidiOutputInfo> ListMidiOutputs()
    {
        var raw = new NdMidiOutputInfo[MaxListedPorts];
        uint count;
        fixed (NdMidiOutputInfo* p = raw) Check(NativeMethods.MidiListOutputs(Handle, p, (uint)raw.Length, out count));
        var result = new List<MidiOutputInfo>();
        for (int i = 0; i < Math.Min(count, (uint)raw.Length); i++)
            fixed (NdMidiOutputInfo* m = &raw[i])
            {
                var name = NativeMethods.FixedToString(m->Name, 256);
                result.Add(new MidiOutputInfo(NativeMethods.FixedToString(m->Id, 256), name.Length == 0 ? null : name, m->Midi2 != 0));
            }
        return result;
    }

    /// <summary>Drain the live MIDI input queue: every message received since the last read.</summary>
    public unsafe IReadOnlyList<MidiMessage> ReadMidiInput()
    {
        var result = new List<MidiMessage>();
        // Polled every frame: the batch buffer is pooled rather than allocated per read.
        var buffer = ArrayPool<NdMidiMessage>.Shared.Rent(MidiInputBatch);
        try
        {
            fixed (NdMidiMessage* p = buffer)
            {
                // At most 64 batches per call, so a source that keeps sending cannot hold the caller.
                for (int batch = 0; batch < 64; batch++)
                {
                    Check(NativeMethods.MidiReadInput(Handle, p, MidiInputBatch, out var n));
                    for (int i = 0; i < Math.Min(n, (uint)MidiInputBatch); i++)
                    {
                        var m = p + i;
                        result.Add(new MidiMessage(m->Status, m->Data1, m->Data2)
                        {
                            SourceId = NativeMethods.FixedToString(m->SourceId, 256),
                            SourceGeneration = m->SourceGeneration,
                            Kind = (MidiEventKind)m->Kind,
                            Value = m->Value,
                        });
                    }
                    if (n < MidiInputBatch) break;
                }
            }
        }
        finally { ArrayPool<NdMidiMessage>.Shared.Return(buffer); }
        return result;
    }

    /// <summary>Read up to maxMessages queued System/SysEx input messages, oldest first.</summary>
    public unsafe IReadOnlyList<MidiSystemMessage> ReadMidiSystemInput(int maxMessages)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxMessages);
        var capacity = Math.Min(maxMessages, MidiSystemQueueCapacity);
        if (capacity == 0) return Array.Empty<MidiSystemMessage>();
        // Each entry carries a 4 KiB payload and this is polled every few milliseconds, so the
        // buffer is pooled rather than allocated per read.
        var buffer = ArrayPool<NdMidiSystemMessage>.Shared.Rent(capacity);
        try
        {
            uint n;
            fixed (NdMidiSystemMessage* p = buffer) Check(NativeMethods.MidiReadSystemInput(Handle, p, (uint)capacity, out n));
            var result = new List<MidiSystemMessage>((int)Math.Min(n, (uint)capacity));
            for (int i = 0; i < Math.Min(n, (uint)capacity); i++)
                fixed (NdMidiSystemMessage* m = &buffer[i])
                {
                    var data = new ReadOnlySpan<byte>(m->Bytes, (int)Math.Min(m->Size, (uint)MaxMidiSystemBytes)).ToArray();
                    // Every message carries at least its status byte; an empty one is dropped.
                    if (data.Length == 0) continue;
                    result.Add(new MidiSystemMessage(NativeMethods.FixedToString(m->SourceId, 256), m->Group, m->ReceivedSeconds, data));
                }
            return result;
        }
        finally { ArrayPool<NdMidiSystemMessage>.Shared.Return(buffer); }
    }

    /// <summary>Read up to maxMessages queued extended (MIDI 2.0 / SysEx8 / MTC / SPP) input messages.</summary>
    public unsafe IReadOnlyList<MidiExtendedMessage> ReadMidiExtendedInput(int maxMessages)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maxMessages);
        var capacity = Math.Min(maxMessages, MidiSystemQueueCapacity);
        if (capacity == 0) return Array.Empty<MidiExtendedMessage>();
        // Each entry carries a 4 KiB payload and this is polled every few milliseconds, so the
        // buffer is pooled rather than allocated per read.
        var buffer = ArrayPool<NdMidiExtendedMessage>.Shared.Rent(capacity);
        try
        {
            uint n;
            fixed (NdMidiExtendedMessage* p = buffer) Check(NativeMethods.MidiReadExtendedInput(Handle, p, (uint)capacity, out n));
            var result = new List<MidiExtendedMessage>((int)Math.Min(n, (uint)capacity));
            for (int i = 0; i < Math.Min(n, (uint)capacity); i++)
                fixed (NdMidiExtendedMessage* m = &buffer[i])
                {
                    var data = new ReadOnlySpan<byte>(m->Bytes, (int)Math.Min(m->Size, (uint)MaxMidiSystemBytes)).ToArray();
                    result.Add(new MidiExtendedMessage(NativeMethods.FixedToString(m->SourceId, 256), m->Group, m->ReceivedSeconds,
                        m->Kind, m->StreamId, data));
                }
            return result;
        }
        finally { ArrayPool<NdMidiExtendedMessage>.Shared.Return(buffer); }
    }

    /// <summary>Publish a track's effect chain; slot n (from 1) is descriptor n - 1.</summary>
    public unsafe void SetTrackEffects(ulong trackId, ReadOnlySpan<EffectDescriptor> effects)
    {
        var raw = new NdEffectDesc[effects.Length];
        for (int i = 0; i < effects.Length; i++)
        {
            var e = effects[i];
            CheckPlugin(e.TypeId);
            var zone = e.Zone;
            fixed (NdEffectDesc* r = &raw[i])
            {
                r->Id = e.Id;
                NativeMethods.StringToFixed(e.TypeId, r->TypeId, 256);
                r->Bypass = e.Bypass ? 1 : 0;
                r->Kind = e.Kind;
                r->RackId = e.RackId;
                r->ChainId = e.ChainId;
                r->ZoneEnabled = zone is null ? 0u : 1u;
                zone ??= new MidiZone();
                r->KeyLow = (byte)Math.Clamp(zone.KeyLow, 0, 127); r->KeyHigh = (byte)Math.Clamp(zone.KeyHigh, 0, 127);
                r->VelocityLow = (byte)Math.Clamp(zone.VelocityLow, 0, 127); r->VelocityHigh = (byte)Math.Clamp(zone.VelocityHigh, 0, 127);
                r->KeyFadeLow = (byte)Math.Clamp(zone.KeyFadeLow, 0, 127); r->KeyFadeHigh = (byte)Math.Clamp(zone.KeyFadeHigh, 0, 127);
                r->VelocityFadeLow = (byte)Math.Clamp(zone.VelocityFadeLow, 0, 127); r->VelocityFadeHigh = (byte)Math.Clamp(zone.VelocityFadeHigh, 0, 127);
                // No clip slot is sent as uint.MaxValue.
                r->ClipSlot = e.ClipSlot is { } clipSlot ? checked((uint)clipSlot) : uint.MaxValue;
            }
        }
        fixed (NdEffectDesc* p = raw)
            Check(NativeMethods.TrackSetEffects(Handle, trackId, p, (uint)raw.Length));
        // As with SetInstrument, the types are recorded only after the native load succeeds.
        _effectTypes[trackId] = effects.ToArray();
    }

    /// <summary>Parameter edits made in a plugin's own editor since the last read.</summary>
    public unsafe IReadOnlyList<EditorParamChange> ReadEditorParamChanges(ulong trackId, int slot)
    {
        var result = new List<EditorParamChange>();
        var buffer = stackalloc NdEditorParamChange[64];
        uint n;
        do
        {
            Check(NativeMethods.DeviceReadEditorChanges(Handle, trackId, checked((uint)slot), buffer, 64, out n));
            for (int i = 0; i < Math.Min(n, 64u); i++) result.Add(new EditorParamChange((int)buffer[i].Index, buffer[i].Value));
        }
        while (n >= 64);
        return result;
    }

    /// <summary>A track's current meter.</summary>
    public unsafe MeterReading ReadMeter(ulong trackId)
    {
        Check(NativeMethods.TrackReadMeter(Handle, trackId, out var m));
        return new MeterReading(m.Peak[0], m.Peak[1], m.Rms[0], m.Rms[1], m.TruePeak[0], m.TruePeak[1]);
    }

    /// <summary>The latest volts on every CV output and input channel of the interface.</summary>
    public unsafe (float[] Outputs, float[] Inputs) GetCvVolts()
    {
        var outputs = new float[CvCalibrationPoints];
        var inputs = new float[CvCalibrationPoints];
        uint outputCount, inputCount;
        fixed (float* o = outputs) fixed (float* i = inputs)
            Check(NativeMethods.GetCvVolts(Handle, o, (uint)outputs.Length, out outputCount, i, (uint)inputs.Length, out inputCount));
        return (outputs[..(int)Math.Min(outputCount, (uint)outputs.Length)], inputs[..(int)Math.Min(inputCount, (uint)inputs.Length)]);
    }

    /// <summary>
    /// Time-stretch interleaved audio to exactly outFrames frames without changing its pitch.
    /// </summary>
    public static unsafe float[] StretchExact(float[] interleaved, int channels, double sampleRate, long outFrames)
    {
        ArgumentNullException.ThrowIfNull(interleaved);
        if (channels <= 0 || interleaved.Length % channels != 0 || outFrames < 0)
            throw new ArgumentException("Stretch needs whole interleaved frames and a non-negative length.");
        EnsureCompatible();
        var output = new float[checked((int)(outFrames * channels))];
        fixed (float* i = interleaved) fixed (float* o = output)
            Check(NativeMethods.StretchExact(i, (uint)channels, (ulong)(interleaved.Length / channels), sampleRate, o, (ulong)outFrames));
        return output;
    }

    /// <summary>Take a finished match-EQ capture as its text block, labelled for the state.</summary>
    public unsafe string TakeMatchCapture(ulong trackId, int slot, MatchCaptureTarget target, string label)
    {
        var name = Utf8z(label ?? "");
        var buffer = new byte[64 * 1024];
        uint size;
        fixed (byte* l = name) fixed (byte* p = buffer)
        {
            var r = NativeMethods.MatchEqCaptureTake(Handle, trackId, checked((uint)slot), (uint)target, l, p, (uint)buffer.Length, out size);
            // As with room processing, one retry with the size native code asks for.
            if (r != 0 && size > buffer.Length)
            {
                buffer = new byte[(int)size];
                fixed (byte* big = buffer)
                    r = NativeMethods.MatchEqCaptureTake(Handle, trackId, checked((uint)slot), (uint)target, l, big, size, out size);
            }
            Check(r);
        }
        return Encoding.UTF8.GetString(buffer, 0, (int)Math.Min(size, (uint)buffer.Length));
    }

    /// <summary>Analyse an audio file as a match-EQ reference and return its text block.</summary>
    public static unsafe string AnalyseMatchFile(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        EnsureCompatible();
        var file = Utf8z(path);
        var buffer = new byte[64 * 1024];
        uint size;
        fixed (byte* f = file) fixed (byte* p = buffer)
        {
            var r = NativeMethods.MatchEqAnalyseFile(f, p, (uint)buffer.Length, out size);
            if (r != 0 && size > buffer.Length)
            {
                buffer = new byte[(int)size];
                fixed (byte* big = buffer) r = NativeMethods.MatchEqAnalyseFile(f, big, size, out size);
            }
            Check(r);
        }
        return Encoding.UTF8.GetString(buffer, 0, (int)Math.Min(size, (uint)buffer.Length));
    }

    /// <summary>The frequencies in Hz of the room correction curves; every curve has one value per point.</summary>
    public static unsafe float[] RoomCorrectionGrid()
    {
        EnsureCompatible();
        Check(NativeMethods.RoomEqGrid(null, 0, out var count));
        var hz = new float[(int)count];
        fixed (float* p = hz) Check(NativeMethods.RoomEqGrid(p, count, out count));
        return hz[..(int)Math.Min(count, (uint)hz.Length)];
    }

    /// <summary>
    /// One curve of a room correction state on the grid, in dB; index picks one measured position,
    /// -1 the combined measurement.
    /// </summary>
    public static unsafe float[] RoomCorrectionCurve(string state, double sampleRate, int channel, RoomCurve kind, int index)
    {
        var bytes = Encoding.UTF8.GetBytes(state ?? "");
        var db = new float[RoomCorrectionGrid().Length];
        fixed (byte* s = bytes) fixed (float* p = db)
            Check(NativeMethods.RoomEqCurve(s, checked((uint)bytes.Length), sampleRate, checked((uint)channel), (uint)kind, index, p, (uint)db.Length));
        return db;
    }
}
