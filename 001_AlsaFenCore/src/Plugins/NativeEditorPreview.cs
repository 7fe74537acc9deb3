using AlsaFen.Core.Plugins;

namespace AlsaFen.Core;

/// <summary>
/// A PNG picture of an attached plug-in editor's native view (the App's plug-in editor window
/// takes one shortly after opening and on close). The handle is the native control's: an HWND on
/// Windows, an NSView on macOS (its descriptor names which); elsewhere, or when the view cannot
/// be drawn, the answer is null. Call it on the UI thread that owns the view.
/// </summary>
public static class NativeEditorPreview
{
    public static byte[]? Capture(IntPtr handle, string? descriptor, double width, double height) =>
        EditorCapture.Capture(handle, 0, width, height);
}
