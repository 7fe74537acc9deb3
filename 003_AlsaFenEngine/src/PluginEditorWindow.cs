/*
 * Holds one native plugin editor window handle, polling it for IsOpen and raising it or reading
 * its native view through that handle. Dispose closes the window and zeroes the handle, after
 * which every member returns false, zeros or does nothing.
 */
using System;
using AlsaFen.Engine.Interop;

namespace AlsaFen.Engine;

/// <summary>Owns a native presentation window for one plugin editor.</summary>
public sealed class PluginEditorWindow : IDisposable
{
    IntPtr _handle;
    internal PluginEditorWindow(IntPtr handle) { _handle = handle; }

    /// <summary>True until the user closes the plugin-owned presentation window.</summary>
    public bool IsOpen => _handle != 0 && NativeMethods.EditorWindowPoll(_handle) != 0;

    public void Raise() { if (_handle != 0) NativeMethods.EditorWindowRaise(_handle); }

    public (IntPtr Handle, int Kind, double Width, double Height) NativeView() {
        // A closed window or a nonzero native status yields an all-zero tuple.
        if (_handle == 0 || NativeMethods.EditorWindowNativeView(_handle, out var view,
            out var kind, out var width, out var height) != 0) return (0, 0, 0, 0);
        return (view, kind, width, height);
    }

    public void Dispose() {
        if (_handle == 0) return;
        NativeMethods.EditorWindowClose(_handle);
        _handle = 0;
    }
}
