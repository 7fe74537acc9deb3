/*
 * Wraps one native FX link handle so managed code can read fixed-quantum audio blocks, control
 * values and MIDI events from it and write processed blocks back. Open checks the parameter count,
 * opens the native link and keeps the returned handle and quantum. The read, write and
 * editor-change calls pass the handle with pinned buffers or values, turn a nonzero native status
 * into an EngineException carrying the native error text, and return data availability or
 * acceptance as a bool. Dispose closes the handle and zeroes it, after which those calls throw
 * ObjectDisposedException and Beat does nothing.
 */
using System;
using AlsaFen.Engine.Interop;

namespace AlsaFen.Engine;

/// <summary>Transport and parameter metadata of one block read from an FX link.</summary>
public readonly record struct FxProxyFrame(
    ulong Epoch,
    ulong Sequence,
    double Beat,
    double Tempo,
    bool Playing,
    int ParameterCount,
    int EventCount = 0);

/// <summary>Media-to-effect transport state.</summary>
public readonly record struct FxProxyStatus(
    ulong Underruns,
    ulong Dropped,
    bool Failed,
    ulong Delivered = 0,
    ulong Heartbeat = 0);

/// <summary>Persistent media-owned audio/control link for a native FX host.</summary>
public sealed class FxLinkClient : IDisposable
{
    /// <summary>
    /// Zero marks a closed link; every member checks it before touching native code.
    /// </summary>
    IntPtr _handle;

    FxLinkClient(IntPtr handle, int quantum) { _handle = handle; Quantum = quantum; }

    public int Quantum { get; }

    public static long Bytes => (long)NativeMethods.FxLinkBytes();

    public static FxLinkClient Open(string path, int parameterCount, double sampleRate) {
        // The bound is inclusive on both ends: 0 and 4096 pass, while -1 or 4097 throw before the
        // native open runs.
        if (parameterCount is < 0 or > 4096)
            throw new ArgumentException("Invalid FX link parameter count.");
        var result = NativeMethods.FxLinkOpen(path, (uint)parameterCount, sampleRate,
            out var quantum, out var handle);
        if (result != 0)
            throw new EngineException((EngineResult)result,
                NativeMethods.PtrToString(NativeMethods.LastError()));
        return new FxLinkClient(handle, (int)quantum);
    }

    /// <summary>Reads a fixed-quantum block and the current editor controls. Returns false when no data is available.</summary>
    public bool TryRead(Span<float> stereo, Span<float> parameters, out FxProxyFrame frame)
        => TryRead(stereo, parameters, Span<FxMidiEvent>.Empty, out frame);

    public unsafe bool TryRead(Span<float> stereo, Span<float> parameters,
                               Span<FxMidiEvent> events, out FxProxyFrame frame) {
        ObjectDisposedException.ThrowIf(_handle == 0, this);
        // An empty span pins to a null pointer, so the three-argument overload sends a null event
        // buffer with a length of zero.
        fixed (float* stereoPointer = &stereo.GetPinnableReference())
        fixed (float* controlPointer = &parameters.GetPinnableReference())
        fixed (FxMidiEvent* eventPointer = &events.GetPinnableReference()) {
            var result = NativeMethods.FxLinkRead(_handle, out var raw,
                stereoPointer, (uint)stereo.Length,
                controlPointer, (uint)parameters.Length,
                eventPointer, (uint)events.Length,
                out var hasData);
            if (result != 0)
                throw new EngineException((EngineResult)result, NativeMethods.PtrToString(NativeMethods.LastError()));
            frame = new FxProxyFrame(raw.Epoch, raw.Sequence, raw.Beat, raw.Tempo,
                raw.Playing != 0, (int)raw.ParamCount, (int)raw.EventCount);
            // The frame is filled from the native record even when no data was available; only the
            // return value reports that.
            return hasData != 0;
        }
    }

    /// <summary>Writes one post-FX block. Returns whether the block was accepted.</summary>
    public unsafe bool TryWrite(ulong epoch, ulong sequence, ReadOnlySpan<float> stereo) {
        ObjectDisposedException.ThrowIf(_handle == 0, this);
        fixed (float* pointer = &stereo.GetPinnableReference()) {
            var result = NativeMethods.FxLinkWrite(_handle, epoch, sequence, pointer,
                (uint)stereo.Length, out var accepted);
            if (result != 0)
                throw new EngineException((EngineResult)result, NativeMethods.PtrToString(NativeMethods.LastError()));
            return accepted != 0;
        }
    }

    /// <summary>
    /// Unlike the other calls, this one does nothing after Dispose instead of throwing.
    /// </summary>
    public void Beat() { if (_handle != 0) NativeMethods.FxLinkBeat(_handle); }

    /// <summary>Pushes an editor control change over the link. Returns whether it was accepted.</summary>
    public bool PushEditorChange(int index, float value) {
        ObjectDisposedException.ThrowIf(_handle == 0, this);
        // The checked cast throws OverflowException for a negative index, for example -1, before
        // any native call.
        var result = NativeMethods.FxLinkPushEditorChange(_handle, checked((uint)index), value,
            out var accepted);
        if (result != 0)
            throw new EngineException((EngineResult)result, NativeMethods.PtrToString(NativeMethods.LastError()));
        return accepted != 0;
    }

    public void Dispose() {
        if (_handle == 0) return;
        NativeMethods.FxLinkClose(_handle);
        // Zeroing the handle makes a second Dispose return early instead of closing twice.
        _handle = 0;
    }
}
