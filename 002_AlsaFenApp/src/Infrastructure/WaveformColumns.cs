/*
 * Holds the per-column minimum, maximum and RMS values of a waveform window, together with up to
 * four drawn geometries cached by half height and gain. The arrays can be longer than Count, so
 * the public spans are cut to Count, and Max and Rms fall back to Min when those arrays are
 * absent. ReturnBuffers gives the arrays back to the shared pool and clears the geometry slots.
 */
using Avalonia.Media;
using System.Buffers;

namespace AlsaFen.App.Infrastructure;

/// <summary>Min/max/RMS columns of a waveform window, backed by pooled arrays, with a few
/// cached geometries for drawing them.</summary>
public sealed class WaveformColumns
{
    internal WaveformColumns(WaveformColumnCache.ColumnKey key,float[] min,float[]? max,float[]? rms)
    {
        Key=key;MinBuffer=min;MaxBuffer=max;RmsBuffer=rms;
    }
    internal WaveformColumnCache.ColumnKey Key{get;}
    internal float[] MinBuffer{get;}
    internal float[]? MaxBuffer{get;}
    internal float[]? RmsBuffer{get;}
    internal LinkedListNode<WaveformColumns>? Node{get;set;}
    /// <summary>
    /// This counts the full array lengths, not Count. For example, a Min array of length 1024 and a
    /// Max array of length 1024 with no Rms array give 2048 × 4 = 8192 bytes.
    /// </summary>
    internal long ArrayBytes=>(MinBuffer.Length+(MaxBuffer?.Length??0)+(RmsBuffer?.Length??0))*sizeof(float);
    internal long GeometryBytes{get;set;}
    public int Count=>Key.Columns;
    public bool IsCurve=>Key.Curve;
    public double StartSeconds=>Key.StartSeconds;
    public ReadOnlySpan<float> Min=>MinBuffer.AsSpan(0,Count);
    public ReadOnlySpan<float> Max=>(MaxBuffer??MinBuffer).AsSpan(0,Count);
    public ReadOnlySpan<float> Rms=>(RmsBuffer??MinBuffer).AsSpan(0,Count);
    public ReadOnlySpan<float> Values=>Min;

    const int GeometrySlots=4;
    readonly (double Half,float Gain,StreamGeometry Peak,StreamGeometry Body)[] _geometries=new (double,float,StreamGeometry,StreamGeometry)[GeometrySlots];
    int _geometryCount;
    int _nextGeometry;
    internal int GeometryCount=>_geometryCount;
    internal bool TryGetGeometry(double half,float gain,out StreamGeometry? peak,out StreamGeometry? body)
    {
        for(int i=0;i<_geometryCount;i++)
        {
            ref var slot=ref _geometries[i];
            // The half and gain keys must match exactly; a gain that differs only by rounding
            // misses the cache.
            if(slot.Half==half&&slot.Gain==gain){peak=slot.Peak;body=slot.Body;return true;}
        }
        peak=null;body=null;return false;
    }
    /// <summary>Keep at most a few normalized geometries per column; once full, slots are
    /// replaced round-robin.</summary>
    internal void SetGeometry(double half,float gain,StreamGeometry peak,StreamGeometry body)
    {
        int slot;
        if(_geometryCount<GeometrySlots)slot=_geometryCount++;
        else slot=_nextGeometry;
        // Once all four slots are filled the next index wraps to 0, so later geometries overwrite
        // slots 0, 1, 2, 3 in turn.
        _nextGeometry=(slot+1)%GeometrySlots;
        _geometries[slot]=(half,gain,peak,body);
    }
    internal void ReturnBuffers()
    {
        ArrayPool<float>.Shared.Return(MinBuffer);
        if(MaxBuffer is not null)ArrayPool<float>.Shared.Return(MaxBuffer);
        if(RmsBuffer is not null)ArrayPool<float>.Shared.Return(RmsBuffer);
        // Clearing the slots drops the geometry references, and TryGetGeometry finds nothing until
        // SetGeometry is called again.
        Array.Clear(_geometries);_geometryCount=0;
    }
}
