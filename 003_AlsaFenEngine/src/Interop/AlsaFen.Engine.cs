/*
 * Owns the native engine pointer through a SafeHandle and converts between .NET strings and the
 * library's UTF-8 text, passed either as null-terminated pointers or as fixed inline buffers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace AlsaFen.Engine.Interop;

/// <summary>
/// Calls EngineDestroy once, on dispose or finalization; a zero pointer means there is no engine.
/// </summary>
internal sealed class EngineHandle : SafeHandle
{
    public EngineHandle() : base(IntPtr.Zero, ownsHandle: true) { }

    public override bool IsInvalid => handle == IntPtr.Zero;

    protected override bool ReleaseHandle()
    {
        NativeMethods.EngineDestroy(handle);
        return true;
    }
}

internal static partial class NativeMethods
{
    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_editor_resize_request")]
    internal static partial int DeviceEditorResizeRequest(
        EngineHandle engine,
        ulong trackId,
        uint slot,
        out int requested,
        out uint width,
        out uint height);

    /// <summary>
    /// A null pointer gives an empty string.
    /// </summary>
    internal static string PtrToString(nint value) =>
        Marshal.PtrToStringUTF8(value) ?? string.Empty;

    /// <summary>
    /// Reading stops at the first zero byte or at capacity, whichever comes first.
    /// </summary>
    internal static unsafe string FixedToString(byte* buffer, int capacity)
    {
        int length = 0;
        while (length < capacity && buffer[length] != 0) length++;
        return Encoding.UTF8.GetString(buffer, length);
    }

    internal static unsafe void StringToFixed(string value, byte* buffer, int capacity)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        // One byte is kept for the terminator, so a capacity of 256 allows at most 255 UTF-8
        // bytes.
        if (bytes.Length >= capacity) throw new ArgumentException($"String is longer than {capacity - 1} bytes in UTF-8.", nameof(value));
        bytes.CopyTo(new Span<byte>(buffer, capacity));
        buffer[bytes.Length] = 0;
    }
}
