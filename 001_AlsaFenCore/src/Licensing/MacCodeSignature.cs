using System.Runtime.InteropServices;
using System.Text;

namespace AlsaFen.Core.Licensing;

/// <summary>
/// The code signature this process is running under. A Keychain item records who created it in
/// its access control list, so a build has to be signed by the same team to read it. The Team ID
/// is the stable part of that identity and does not change between revisions, unlike the cdhash.
/// </summary>
public static class MacCodeSignature
{
    private const string CoreFoundationPath = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string SecurityPath = "/System/Library/Frameworks/Security.framework/Security";
    private const uint SigningInformation = 1 << 1;

    [DllImport(SecurityPath)] private static extern int SecCodeCopySelf(uint flags, out nint self);
    [DllImport(SecurityPath)] private static extern int SecCodeCopyStaticCode(nint code, uint flags, out nint staticCode);
    [DllImport(SecurityPath)] private static extern int SecCodeCopySigningInformation(nint code, uint flags, out nint information);
    [DllImport(CoreFoundationPath)] private static extern nint CFDictionaryGetValue(nint dictionary, nint key);
    [DllImport(CoreFoundationPath)] private static extern nint CFStringGetLength(nint text);
    [DllImport(CoreFoundationPath)] private static extern byte CFStringGetCString(nint text, byte[] buffer, nint size, uint encoding);
    [DllImport(CoreFoundationPath)] private static extern void CFRelease(nint cf);

    /// <summary>
    /// The signature does not change while the process runs, so it is read once and cached,
    /// including a null result.
    /// </summary>
    private static readonly Lazy<string?> s_teamId = new(Read);

    /// <summary>The Developer ID Team ID, or null when the process has no code signature.</summary>
    public static string? TeamId() => OperatingSystem.IsMacOS() ? s_teamId.Value : null;

    private static string? Read()
    {
        var self = nint.Zero; var code = nint.Zero; var info = nint.Zero;
        try
        {
            // Each call that succeeds hands back an owned reference; the finally block releases
            // whichever were obtained.
            if (SecCodeCopySelf(0, out self) != 0 || SecCodeCopyStaticCode(self, 0, out code) != 0
                || SecCodeCopySigningInformation(code, SigningInformation, out info) != 0 || info == nint.Zero)
                return null;
            // The information dictionary is keyed by the exported kSecCode* constants, whose value
            // is the constant's address; the string behind that address is the CFString key.
            var keyAddress = NativeLibrary.GetExport(NativeLibrary.Load(SecurityPath), "kSecCodeInfoTeamIdentifier");
            var key = Marshal.ReadIntPtr(keyAddress);
            var value = CFDictionaryGetValue(info, key);
            if (value == nint.Zero) return null;
            const uint Utf8 = 0x08000100;
            // Up to four UTF-8 bytes per UTF-16 unit plus the terminator, so the buffer is always
            // large enough.
            var bytes = new byte[CFStringGetLength(value) * 4 + 1];
            return CFStringGetCString(value, bytes, bytes.Length, Utf8) != 0
                ? Encoding.UTF8.GetString(bytes, 0, Array.IndexOf(bytes, (byte)0))
                : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
        finally
        {
            if (info != nint.Zero) CFRelease(info);
            if (code != nint.Zero) CFRelease(code);
            if (self != nint.Zero) CFRelease(self);
        }
    }
}
