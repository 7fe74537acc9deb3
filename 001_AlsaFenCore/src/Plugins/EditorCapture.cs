/*
 * Turns a native editor view into PNG bytes, or null. Capture rejects a zero handle and sizes
 * outside 1 to 8192, then picks the Windows or macOS path by the running OS; every other OS gets
 * null. On Windows the window is drawn into a GDI memory bitmap, read back as pixels and encoded.
 * On macOS Objective-C messages make the view render into a bitmap rep that AppKit encodes itself.
 * Each path releases what it creates in a finally block, and the listed native-call failures are
 * traced and also give null.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Core.Plugins;

/// <summary>
/// A PNG picture of a plug-in editor's native view, for the plug-in browser's previews. Windows
/// (an HWND, through PrintWindow) and macOS (an NSView or NSWindow, through AppKit's display
/// cache) are supported; elsewhere, or when the view can't be drawn, the answer is null.
/// Called on the thread that owns the editor window.
/// </summary>
internal static class EditorCapture
{
    public static byte[]? Capture(IntPtr handle, int kind, double width, double height)
    {
        // Written as a negated test so that NaN sizes fail too, since every comparison with NaN is
        // false. The Windows path measures the window itself and does not use these sizes.
        if (handle == IntPtr.Zero || !(width >= 1 && height >= 1) || width > 8192 || height > 8192) return null;
        try
        {
            if (OperatingSystem.IsWindows()) return Windows.Capture(handle);
            if (OperatingSystem.IsMacOS()) return Mac.Capture(handle, width, height);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or ArgumentException or InvalidOperationException or ExternalException)
        {
            // Exceptions of any other type are not caught and reach the caller.
            System.Diagnostics.Trace.WriteLine($"Editor capture: {e.Message}");
        }
        return null;
    }

    private static class Windows
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct Rect { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct BitmapInfoHeader
        {
            public int Size, Width, Height;
            public short Planes, BitCount;
            public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
        }

        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out Rect rect);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hwnd, IntPtr dc, uint flags);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr gdiObject);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr gdiObject);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader info, uint usage);

        public static byte[]? Capture(IntPtr hwnd)
        {
            if (!GetWindowRect(hwnd, out var rect)) return null;
            // The size comes from the window's screen rectangle; Left 100 and Right 740 give a
            // width of 640.
            int width = rect.Right - rect.Left, height = rect.Bottom - rect.Top;
            if (width <= 0 || height <= 0 || width > 8192 || height > 8192) return null;
            // GetDC with a zero handle is the screen's DC, so the memory DC and bitmap match the
            // screen's pixel format.
            IntPtr screen = GetDC(IntPtr.Zero), memory = CreateCompatibleDC(screen), bitmap = CreateCompatibleBitmap(screen, width, height);
            try
            {
                // The bitmap is selected into the memory DC only while PrintWindow draws. It is
                // deselected again before GetDIBits, which expects the bitmap not to be selected
                // into a DC.
                var previous = SelectObject(memory, bitmap);
                // 2 = PW_RENDERFULLCONTENT, which also draws GPU-composed content.
                bool drawn = PrintWindow(hwnd, memory, 2);
                SelectObject(memory, previous);
                if (!drawn) return null;
                // Size 40 is the byte size of this header. A negative height asks for top-down
                // rows, so row 0 is the top, as PNG expects. BitCount 32 gives four bytes per
                // pixel.
                var info = new BitmapInfoHeader { Size = 40, Width = width, Height = -height, Planes = 1, BitCount = 32 };
                var bgra = new byte[width * height * 4];
                // GetDIBits returns the number of rows copied, so any partial read gives null.
                if (GetDIBits(memory, bitmap, 0, (uint)height, bgra, ref info, 0) != height) return null;
                var rgb = new byte[width * height * 3];
                // Reorders each BGRA pixel to RGB and drops alpha: the bytes 10, 20, 30, 255
                // become 30, 20, 10.
                for (int i = 0, j = 0; i < bgra.Length; i += 4, j += 3)
                { rgb[j] = bgra[i + 2]; rgb[j + 1] = bgra[i + 1]; rgb[j + 2] = bgra[i]; }
                return AlsaFen.Core.External.PngWriter.Encode(width, height, rgb, 3);
            }
            finally
            {
                // Runs on the early returns too, releasing the bitmap, then the memory DC, then
                // the screen DC.
                DeleteObject(bitmap);
                DeleteDC(memory);
                ReleaseDC(IntPtr.Zero, screen);
            }
        }
    }

    private static class Mac
    {
        private const string ObjC = "/usr/lib/libobjc.A.dylib";

        [StructLayout(LayoutKind.Sequential)]
        private struct CGRect { public double X, Y, Width, Height; }

        [DllImport(ObjC)] private static extern IntPtr objc_getClass(string name);
        [DllImport(ObjC)] private static extern IntPtr sel_registerName(string name);
        /// <summary>
        /// Each overload binds objc_msgSend to one call shape, so the argument and return types
        /// must match the selector sent through it.
        /// </summary>
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr Send(IntPtr target, IntPtr selector);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr Send(IntPtr target, IntPtr selector, IntPtr argument);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr Send(IntPtr target, IntPtr selector, CGRect rect);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void Send(IntPtr target, IntPtr selector, CGRect rect, IntPtr argument);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr Send(IntPtr target, IntPtr selector, ulong type, IntPtr argument);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern bool SendBool(IntPtr target, IntPtr selector, IntPtr argument);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern ulong SendULong(IntPtr target, IntPtr selector);

        public static byte[]? Capture(IntPtr handle, double width, double height)
        {
            IntPtr view = handle;
            // An NSWindow is drawn through its content view.
            if (SendBool(view, sel_registerName("respondsToSelector:"), sel_registerName("contentView")))
                view = Send(view, sel_registerName("contentView"));
            if (view == IntPtr.Zero) return null;
            // The origin is zero, so the whole view from its corner is cached at the caller's
            // size.
            var rect = new CGRect { Width = width, Height = height };
            // The rep, dictionary and data below are autoreleased objects, kept alive by this pool
            // until the drain in finally.
            IntPtr pool = Send(Send(objc_getClass("NSAutoreleasePool"), sel_registerName("alloc")), sel_registerName("init"));
            try
            {
                IntPtr rep = Send(view, sel_registerName("bitmapImageRepForCachingDisplayInRect:"), rect);
                if (rep == IntPtr.Zero) return null;
                Send(view, sel_registerName("cacheDisplayInRect:toBitmapImageRep:"), rect, rep);
                IntPtr properties = Send(objc_getClass("NSDictionary"), sel_registerName("dictionary"));
                // 4 = NSBitmapImageFileTypePNG.
                IntPtr data = Send(rep, sel_registerName("representationUsingType:properties:"), 4UL, properties);
                if (data == IntPtr.Zero) return null;
                ulong length = SendULong(data, sel_registerName("length"));
                // A 64 MiB cap (67,108,864 bytes) keeps the later cast to int and the allocation
                // in bounds.
                if (length == 0 || length > 64UL << 20) return null;
                var png = new byte[length];
                // The bytes are copied out before the pool drains and frees the NSData.
                Marshal.Copy(Send(data, sel_registerName("bytes")), png, 0, (int)length);
                return png;
            }
            finally { Send(pool, sel_registerName("drain")); }
        }
    }
}
