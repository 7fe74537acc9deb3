/*
 * Declares plain value structs for tempo points, sample info, warp and take timing, MIDI events,
 * track and transport state, sample edits, sidechains and room EQ summaries. With C#'s default
 * sequential layout, field order and types fix each struct's memory layout, so reordering, adding
 * or retyping a field changes the layout that code sharing these records sees.
 */
namespace AlsaFen.Engine.Interop;

internal struct NdTempoPoint
{
    public double Beat;
    public double Bpm;
    public uint Shape;
    public double Control1X;
    public double Control1Bpm;
    public double Control2X;
    public double Control2Bpm;
}

internal struct NdSampleInfo
{
    public ulong Frames;
    public double Duration;
    public uint Channels;
    public uint SampleRate;
    public uint PeakLevels;
    public uint Reserved;
}

internal struct NdWarpMarker
{
    public double Beat;
    public double Seconds;
}

internal struct NdTakeTimePoint
{
    public double Beat;
    public double Seconds;
}

internal struct NdTimedMidi
{
    public double Beat;
    /// <summary>
    /// With default packing, the four bytes from Status to Hires sit at offsets 8 to 11 after the
    /// double, so Value lands at offset 12 and the struct is 16 bytes.
    /// </summary>
    public byte Status;
    public byte Data1;
    public byte Data2;
    public byte Hires;
    public uint Value;
}

internal struct NdTrackDesc
{
    public ulong Id;
    public uint Kind;
    public float Volume;
    public float Pan;
    public int Mute;
    public int Solo;
    public int Arm;
    public ulong Output;
}

internal struct NdTransportState
{
    public double Beat;
    public double Seconds;
    public double Tempo;
    public double LoopStart;
    public double LoopEnd;
    public double CountInRemaining;
    public double MetronomeGain;
    public ulong SampleTime;
    public uint Numerator;
    public uint Denominator;
    public uint CountInBars;
    /// <summary>
    /// These flags are four-byte ints rather than bool, which is not blittable.
    /// </summary>
    public int Playing;
    public int Recording;
    public int CountingIn;
    public int LoopEnabled;
    public int Metronome;
    public int LoopSkip;
    public double ClockBeat;
    public ulong TimelineRevision;
}

internal struct NdSampleEdit
{
    public uint Channel;
    public uint Count;
    public ulong Frame;
    /// <summary>
    /// Only the address is stored, so the floats it points to must stay alive and unmoved while any
    /// code reads through it.
    /// </summary>
    public unsafe float* Values;
}

internal struct NdSidechain
{
    public ulong TargetTrackId;
    public ulong TargetDeviceId;
    public ulong SourceTrackId;
    public uint Tap;
    public float Gain;
}

internal struct NdRoomEqSummary
{
    public uint Positions;
    public uint Bands;
    public int Valid;
    public float OffsetDb;
    public float PreampDb;
    public float MaxErrorDb;
    public float MaxBoostDb;
    public uint Latency;
    public uint FirTaps;
}
