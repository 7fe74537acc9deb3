/*
 * Status layouts for room EQ measurement, CV calibration, CV sampling and external latency ping,
 * each one led by State and Error integers.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

[StructLayout(LayoutKind.Sequential)]
internal struct NdRoomEqMeasure
{
    public int State, Error;
    public uint Speaker;
    public float Progress, InputDb, NoiseDb, PeakDb;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdCvCalibrationStatus
{
    /// <summary>
    /// Points sizes all four float arrays, so each can return at most 32 values.
    /// </summary>
    public const int Points = 32;
    public int State, Error;
    public uint Step, Steps;
    public fixed float Volts[Points];
    public fixed float Hz[Points];
    public uint FitCount;
    public fixed float FitFrom[Points], FitTo[Points];
    public float TunerHz, Confidence, LevelDb;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NdCvSampling
{
    public int State, Error;
    public uint Recorded, Total, Offset;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NdExternalPing
{
    public int State, Error;
    public uint LoopSamples, DriverSamples;
    public float HardwareMs;
    public uint MidiDropped, MidiFailures;
}
