/*
 * Drives AppKit through the Objective-C runtime on macOS to set and read the Dock icon and to
 * capture native views as images. Each method that works with AppKit objects opens an autorelease
 * pool through Pool, which also loads AppKit once. It then releases the pool, and any object it
 * allocated, in a finally block. Every objc_msgSend binding fixes one argument shape, so a message
 * must go through the binding that matches its selector's parameters. CaptureDiagnosticView builds
 * a throwaway window, view and button and passes the view to CaptureView, which hands it to the
 * core preview capture.
 */
using System.Runtime.InteropServices;
using AlsaFen.Core.Plugins;

namespace AlsaFen.App.Infrastructure;

/// <summary>Objective-C glue kept local to the application shell.</summary>
public static class MacNativeVisuals
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    /// <summary>
    /// Handle of the loaded AppKit framework. It is zero until the first Pool call and is never
    /// unloaded here.
    /// </summary>
    private static IntPtr _appKit;
    /// <summary>
    /// Four doubles in X, Y, Width, Height order, passed by value to match Cocoa's origin-and-size
    /// rectangle layout.
    /// </summary>
    private readonly struct NativeRect
    {
        public readonly double X;
        public readonly double Y;
        public readonly double Width;
        public readonly double Height;
        public NativeRect(double x, double y, double width, double height)
        { X = x; Y = y; Width = width; Height = height; }
    }

    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern IntPtr objc_getClass(string name);

    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern IntPtr sel_registerName(string name);

    /// <summary>
    /// Binding with no extra arguments. It is also used to read integer results such as length,
    /// cast from the returned pointer.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr obj, IntPtr sel);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendPointer(IntPtr obj, IntPtr sel, IntPtr arg);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendData(IntPtr obj, IntPtr sel, IntPtr bytes, UIntPtr length);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendRect(IntPtr obj, IntPtr sel, NativeRect rect);

    /// <summary>
    /// Matches initWithContentRect:styleMask:backing:defer:, with defer passed as a one-byte BOOL.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr InitWindow(
        IntPtr obj, IntPtr sel, NativeRect rect, UIntPtr style, UIntPtr backing, byte defer);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Encode(
        IntPtr obj, IntPtr sel, UIntPtr type, IntPtr properties);

    /// <summary>
    /// Marshals text as a UTF-8 C string for stringWithUTF8String:.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr String(
        IntPtr obj, IntPtr sel, [MarshalAs(UnmanagedType.LPUTF8Str)] string text);

    private static IntPtr Sel(string name) => sel_registerName(name);
    private static IntPtr Class(string name) => objc_getClass(name);

    /// <summary>
    /// AppKit is loaded before any class lookup because objc_getClass finds AppKit classes only
    /// once the framework is in the process. The caller owns the returned pool and must release it.
    /// </summary>
    private static IntPtr Pool()
    {
        if (_appKit == IntPtr.Zero)
            _appKit = NativeLibrary.Load(
                "/System/Library/Frameworks/AppKit.framework/AppKit");
        return Send(Send(Class("NSAutoreleasePool"), Sel("alloc")), Sel("init"));
    }

    /// <summary>
    /// Zero handles are skipped, so finally blocks can release objects that were never created.
    /// </summary>
    private static void Release(IntPtr obj)
    { if (obj != IntPtr.Zero) Send(obj, Sel("release")); }

    /// <summary>Installs <paramref name="png"/> as the regular-app Dock icon.</summary>
    public static bool SetDockIcon(byte[] png)
    {
        // Rejects empty input and anything over 16 MiB (16 * 1024 * 1024 bytes) before copying it
        // into unmanaged memory.
        if (!OperatingSystem.IsMacOS() || png.Length is <= 0 or > 16 * 1024 * 1024)
            return false;
        var pool = Pool();
        var image = IntPtr.Zero;
        var buffer = Marshal.AllocHGlobal(png.Length);
        try
        {
            Marshal.Copy(png, 0, buffer, png.Length);
            // data comes from a convenience constructor and is left to the pool, while image comes
            // from alloc and is released in finally.
            var data = SendData(Class("NSData"), Sel("dataWithBytes:length:"),
                buffer, (UIntPtr)png.Length);
            image = SendPointer(Send(Class("NSImage"), Sel("alloc")),
                Sel("initWithData:"), data);
            if (image == IntPtr.Zero)
                return false;
            var application = Send(Class("NSApplication"), Sel("sharedApplication"));
            SendPointer(application, Sel("setApplicationIconImage:"), image);
            // Success means the application reports a non-null icon after the set.
            return Send(application, Sel("applicationIconImage")) != IntPtr.Zero;
        }
        finally { Marshal.FreeHGlobal(buffer); Release(image); Release(pool); }
    }

    internal static byte[]? ReadDockIconPng()
    {
        var pool = Pool();
        try
        {
            // The sends are chained without null checks because a message to nil returns nil in
            // Objective-C, so a missing icon yields zero here and null below.
            var tiff = Send(Send(Send(Class("NSApplication"),
                Sel("sharedApplication")), Sel("applicationIconImage")),
                Sel("TIFFRepresentation"));
            var representation = SendPointer(Class("NSBitmapImageRep"),
                Sel("imageRepWithData:"), tiff);
            // Encodes the bitmap with type value 4 and an empty properties dictionary, then copies
            // the resulting bytes out.
            return representation == IntPtr.Zero ? null : ReadData(Encode(
                representation, Sel("representationUsingType:properties:"),
                (UIntPtr)4, Send(Class("NSDictionary"), Sel("dictionary"))));
        }
        finally { Release(pool); }
    }

    /// <summary>
    /// Returns null for a zero handle, empty data or more than 16 MiB, which also keeps the int
    /// cast in range.
    /// </summary>
    private static byte[]? ReadData(IntPtr data)
    {
        if (data == IntPtr.Zero) return null;
        var size = (long)Send(data, Sel("length"));
        if (size <= 0 || size > 16L * 1024 * 1024) return null;
        var values = new byte[(int)size];
        Marshal.Copy(Send(data, Sel("bytes")), values, 0, values.Length);
        return values;
    }

    /// <summary>Captures the given native view as image bytes; null off macOS.</summary>
    public static byte[]? CaptureView(IntPtr view, double width, double height)
    {
        if (!OperatingSystem.IsMacOS())
            return null;
        return AlsaFen.Core.NativeEditorPreview.Capture(view, "NSView", width, height);
    }

    /// <summary>
    /// Builds a small offscreen window whose view holds a button and captures that view,
    /// exercising the capture path with real Cocoa objects.
    /// </summary>
    internal static byte[]? CaptureDiagnosticView()
    {
        var pool = Pool();
        var view = IntPtr.Zero;
        var button = IntPtr.Zero;
        var window = IntPtr.Zero;
        try
        {
            // Calling sharedApplication first ensures an application object exists before any
            // window is created.
            _ = Send(Class("NSApplication"), Sel("sharedApplication"));
            view = SendRect(Send(Class("NSView"), Sel("alloc")), Sel("initWithFrame:"),
                new(0, 0, 180, 90));
            window = unchecked(InitWindow(Send(Class("NSWindow"), Sel("alloc")),
                Sel("initWithContentRect:styleMask:backing:defer:"),
                new(0, 0, 180, 90), (UIntPtr)1, (UIntPtr)2, 0));
            _ = SendPointer(window, Sel("setContentView:"), view);
            button = SendRect(Send(Class("NSButton"), Sel("alloc")),
                Sel("initWithFrame:"), new(20, 20, 140, 40));
            _ = SendPointer(button, Sel("setTitle:"),
                String(Class("NSString"), Sel("stringWithUTF8String:"),
                    "GAS Music Studio Preview"));
            _ = SendPointer(view, Sel("addSubview:"), button);
            // display draws the view and its button, so the capture sees rendered content.
            _ = Send(view, Sel("display"));
            return CaptureView(view, 180, 90);
        }
        finally
        { Release(button); Release(view); Release(window); Release(pool); }
    }

}
