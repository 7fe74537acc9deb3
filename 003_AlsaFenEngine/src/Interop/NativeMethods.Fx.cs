/*
 * Headers for frames sent to an effect proxy, giving beat, tempo and the counts of parameters and
 * events, plus the proxy's delivery, loss and failure counters.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

[StructLayout(LayoutKind.Sequential)]
internal struct NdFxProxyFrame
{
    public ulong Epoch, Sequence;
    public double Beat, Tempo;
    public uint Playing, ParamCount, EventCount;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NdFxProxyStatus
{
    public ulong Underruns, Dropped;
    public int Failed;
    public ulong Delivered, Heartbeat;
}
