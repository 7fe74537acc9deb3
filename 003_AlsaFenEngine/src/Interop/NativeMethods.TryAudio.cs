/*
 * Audio device configuration, running status and device listing, with ids and names held in
 * 256-byte UTF-8 buffers.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

internal unsafe struct NdAudioConfig
{
    public uint StructSize, SampleRate, BufferSize, InputChannels;
    public fixed byte DeviceId[256];
    public uint OutputChannels;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdAudioStatus
{
    public int Running;
    public uint SampleRate, BufferSize, RequestedBufferSize, InputChannels, Latency;
    public fixed byte DeviceId[256], DeviceName[256];
    public uint OutputChannels;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdAudioDeviceInfo
{
    public fixed byte Id[256], Name[256];
    public uint OutputChannels, InputChannels, CurrentSampleRate;
    public int IsDefault;
    public uint SampleRateCount;
    /// <summary>
    /// SampleRates holds at most 16 entries.
    /// </summary>
    public fixed uint SampleRates[16];
}
