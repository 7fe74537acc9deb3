namespace AlsaFen.Core;

using AlsaFen.Engine;

/// <summary>
/// A rolling recording of the master bus, for looping or exporting parts you just played. The engine
/// captures the master bus once capture is turned on; <see cref="Poll"/> drains it into this fixed-size
/// ring. Stopping keeps the recorded history.
/// </summary>
public sealed class MasterRecorder
{
    private AudioEngine _engine;

    /// <summary>Peak-column resolution: 256 frames is about 5 ms at 48 kHz.</summary>
    private const int BinFrames = 256;

    /// <summary>
    /// 16384 floats hold 8192 stereo frames per engine read.
    /// </summary>
    private readonly float[] _incoming = new float[16384]; // interleaved stereo read target
    private float[] _stereo = [];                          // the rolling ring
    private float[] _peaks = [];                           // per-bin peak magnitude, same ring order
    private long _written;                                 // monotonic frame count
    private int _capacity;                                 // frames
    private int _seconds = 120;

    public MasterRecorder(AudioEngine engine)
    {
        _engine = engine;
    }

    public bool Running { get; private set; }
    public uint SampleRate { get; private set; }

    /// <summary>Frames currently held (saturates at the buffer length).</summary>
    public int Frames => (int)Math.Min(_written, _capacity);

    /// <summary>Seconds of history currently held.</summary>
    public double Duration => SampleRate > 0 ? (double)Frames / SampleRate : 0;

    /// <summary>Audio-gap count: the engine overran a fold, or an engine restart invalidated the rate.</summary>
    public int Discontinuities { get; private set; }

    /// <summary>The captured range, frozen while looping it. Null while following the live bus.</summary>
    public CapturedAudio? Frozen { get; private set; }

    /// <summary>Enable capture. Keeps existing history when parameters match: turning capture back on does
    /// not erase the selection you intended to register a second later.</summary>
    public void Start(int seconds = 120)
    {
        if (seconds is < 1 or > 120)
            throw new ArgumentException("Capture history must be 1..120 seconds.");
        // The existing history is kept only when it was made at the same rate and length;
        // otherwise it is dropped together with anything queued.
        if (_capacity == 0 || SampleRate != _engine.SampleRate || _seconds != seconds)
        {
            _seconds = seconds;
            ResetBuffer();
            DiscardPending();
        }
        _engine.SetMasterCapture(true);
        Running = true;
    }

    public void Stop()
    {
        _engine.SetMasterCapture(false);
        Running = false;
        // A last poll after capture is switched off keeps audio already queued in the engine.
        Poll();
    }

    private void ResetBuffer()
    {
        SampleRate = _engine.SampleRate;
        // Capacity is rounded down to whole bins so each peak bin maps to one contiguous run of
        // frames: 48000 × 120 = 5,760,000, already a multiple of 256.
        _capacity = checked((int)SampleRate * _seconds / BinFrames * BinFrames);
        _stereo = new float[_capacity * 2];
        _peaks = new float[_capacity / BinFrames];
        _written = 0;
    }

    /// <summary>Drop queued audio without adding it to the recording.</summary>
    private void DiscardPending()
    {
        while (_engine.ReadMasterCapture(_incoming, out _) > 0) { }
    }

    /// <summary>Erase the history and any frozen selection, keeping the current capture state.</summary>
    public void Clear()
    {
        DiscardPending();
        _written = 0;
        Array.Clear(_peaks);
        Frozen = null;
        Discontinuities = 0;
    }

    /// <summary>Drain the engine into the ring. Cheap and bounded, so a UI poll tick is fine.</summary>
    public void Poll()
    {
        if (_capacity == 0)
            return;
        // History at the old rate cannot join audio at the new one, so the ring is resized and
        // emptied.
        if (SampleRate != _engine.SampleRate)
        {
            // The engine restarted at a new rate underneath us: the history is meaningless.
            ResetBuffer();
            DiscardPending();
            Discontinuities++;
            return;
        }
        int got;
        do
        {
            got = _engine.ReadMasterCapture(_incoming, out bool gap);
            // On a gap the rest of the read is dropped along with the history, so the recording
            // restarts cleanly after the gap.
            if (gap)
            {
                // The capture lost audio: the history no longer joins up with what follows, so start over.
                DiscardPending();
                _written = 0;
                Array.Clear(_peaks);
                Discontinuities++;
                break;
            }
            for (int i = 0; i < got; i++)
            {
                // _written keeps counting past capacity; the ring position is its remainder, so
                // the oldest frame is always overwritten first.
                int at = (int)(_written % _capacity);
                int bin = at / BinFrames;
                float l = float.IsFinite(_incoming[i * 2]) ? _incoming[i * 2] : 0;
                float r = float.IsFinite(_incoming[i * 2 + 1]) ? _incoming[i * 2 + 1] : 0;
                _stereo[at * 2] = l;
                _stereo[at * 2 + 1] = r;
                // A new bin starts at its first frame, wiping the peak from the previous pass over
                // that ring region.
                if (at % BinFrames == 0)
                    _peaks[bin] = 0;
                _peaks[bin] = Math.Max(_peaks[bin], Math.Max(Math.Abs(l), Math.Abs(r)));
                _written++;
            }
        }
        while (got >= _incoming.Length / 2); // a full block may mean more is queued
    }

    /// <summary>The captured range as peak columns for drawing — oldest first, at the requested width.</summary>
    public float[] Waveform(int columns = 1024)
    {
        if (columns is < 1 or > 4096)
            throw new ArgumentException("Waveform width must be 1..4096 columns.");
        var result = new float[columns];
        // Absolute frame index of the oldest frame held; bins below are reduced modulo the peaks
        // length.
        long oldest = _written - Frames;
        for (int column = 0; column < columns && Frames > 0; column++)
        {
            // Bins along the captured frames are contiguous in the peaks array (mod capacity).
            long firstFrame = oldest + (long)column * Frames / columns;
            // Columns split the held frames evenly; when there are more columns than frames a
            // column can be empty and stays 0.
            long lastFrame = oldest + (long)(column + 1) * Frames / columns - 1;
            long firstBin = firstFrame / BinFrames;
            long lastBin = lastFrame / BinFrames;
            for (long bin = firstBin; bin <= lastBin; bin++)
                result[column] = Math.Max(result[column], _peaks[bin % _peaks.Length]);
        }
        return result;
    }

    /// <summary>Poll once more, then stop following and loop the captured range instead.</summary>
    public CapturedAudio Freeze()
    {
        Poll();
        if (Frames == 0)
            throw new InvalidOperationException("No captured audio yet. Enable capture and play audio first.");
        var stereo = new float[Frames * 2]; // oldest frame first, interleaved
        int oldest = (int)((_written - Frames) % _capacity);
        // The ring is unrolled in at most two copies: from the oldest frame to the end, then from
        // the start.
        int first = Math.Min(Frames, _capacity - oldest);
        Array.Copy(_stereo, oldest * 2, stereo, 0, first * 2);
        Array.Copy(_stereo, 0, stereo, first * 2, (Frames - first) * 2);
        // The frozen copy is separate from the ring, so later polls do not change it.
        return Frozen = new CapturedAudio(stereo, SampleRate, Waveform());
    }

    public void Follow() => Frozen = null;
}

/// <summary>A frozen capture range: oldest frame first, ready to loop or to hand to the serializer.</summary>
public sealed class CapturedAudio
{
    private readonly float[] _stereo;

    internal CapturedAudio(float[] stereo, uint rate, float[] peaks)
    {
        _stereo = stereo;
        SampleRate = rate;
        Peaks = peaks;
    }

    public uint SampleRate { get; }
    public int Frames => _stereo.Length / 2;
    public double Duration => (double)Frames / SampleRate;
    public IReadOnlyList<float> Peaks { get; }

    /// <summary>Snap a second pair to whole-frame bounds for wave export and custom-loop gestures.</summary>
    public (int start, int end) Range(double from, double to)
    {
        if (!double.IsFinite(from) || !double.IsFinite(to) || from < 0 || to > Duration + 1e-9 || to <= from)
            throw new ArgumentException("Choose a range inside the captured audio.");
        int start = (int)Math.Round(from * SampleRate);
        // A to up to 1e-9 past the duration is accepted and clipped to the last frame.
        int end = Math.Min(Frames, (int)Math.Round(to * SampleRate));
        if (end <= start)
            throw new ArgumentException("Capture selection is shorter than one sample.");
        return (start, end);
    }

    /// <summary>A 32-bit float stereo WAV of the chosen capture range: the exact mix, no conversion.</summary>
    public void WriteWav(Stream stream, double from, double to)
    {
        var (start, end) = Range(from, to);
        // Data size in bytes: one second at 48 kHz is 48000 × 2 × 4 = 384000; checked throws
        // rather than wrap past the 4 GiB RIFF limit.
        uint data = checked((uint)((end - start) * 2 * sizeof(float)));
        // leaveOpen keeps the caller's stream usable after the writer is disposed.
        using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        void Text(string s) => writer.Write(System.Text.Encoding.ASCII.GetBytes(s));
        Text("RIFF");
        // RIFF size counts everything after this field: the 36 header bytes that follow plus the
        // data.
        writer.Write(36u + data);
        Text("WAVEfmt ");
        writer.Write(16u);
        writer.Write((ushort)3); // IEEE float
        writer.Write((ushort)2); // channels
        writer.Write(SampleRate);
        writer.Write(SampleRate * 2 * sizeof(float)); // byte rate
        writer.Write((ushort)(2 * sizeof(float))); // block align
        writer.Write((ushort)32); // bits
        Text("data");
        writer.Write(data);
        writer.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(_stereo.AsSpan(start * 2, (end - start) * 2)));
        writer.Flush();
    }
}
