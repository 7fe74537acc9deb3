/*
 * Derives a stable per-machine device id. It reads a platform machine identifier: on macOS the
 * host UUID from libSystem with an ioreg lookup as backup, on Windows the registry machine GUID,
 * on Linux a machine-id file. It trims and lowercases that value, and falls back to the machine
 * name plus sorted Ethernet and Wi-Fi hardware addresses when nothing usable is found. The result
 * is hashed with a salt through SHA-256 and truncated to 32 lowercase hex characters, computed
 * once per process through a Lazy cache. Separate properties give a platform label and a display
 * name that play no part in the id.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace AlsaFen.Core.Licensing;

/// <summary>
/// A salted hash of the machine id is used instead of the raw identifier: stable across
/// launches, but not reversible into the hardware GUID the OS exposes. The salt is a public
/// constant in the binary, so this is a privacy measure only.
/// </summary>
public static partial class HardwareId
{
private const string Salt = "VibeDAW-device:";

    /// <summary>Accepted device id shape: exactly 32 lowercase hex digits.</summary>
    [global::System.Text.RegularExpressions.GeneratedRegex("^[0-9a-f]{32}$")]
    private static partial global::System.Text.RegularExpressions.Regex DeviceIdPattern();

    /// <summary>
    /// The length test short-circuits before the anchored regex runs; null gives false.
    /// </summary>
    public static bool IsValidDeviceId(string? id) => id is not null && id.Length == 32 && DeviceIdPattern().IsMatch(id);

    public static string DeviceId => Cached.Value;

    /// <summary>
    /// Lazy evaluates once, on the first read of DeviceId, so hardware changes after that are not
    /// seen until the process restarts.
    /// </summary>
    private static readonly Lazy<string> Cached = new(() => Derive(RawIdentifier()));

    /// <summary>sha256(salt + id), first 128 bits — 32 hex chars, matching device_id.</summary>
    public static string Derive(string rawIdentifier)
    {
        // Trimming here means identifiers differing only in surrounding whitespace hash to the
        // same id.
        var bytes = Encoding.UTF8.GetBytes(Salt + rawIdentifier.Trim());
        // Keeps 16 of the 32 digest bytes, giving exactly the 32 lowercase hex digits
        // IsValidDeviceId accepts.
        return Convert.ToHexStringLower(SHA256.HashData(bytes)[..16]);
    }

    /// <summary>macos | windows | linux.</summary>
    public static string Platform =>
        OperatingSystem.IsWindows() ? "windows" :
        OperatingSystem.IsMacOS() ? "macos" : "linux";

    /// <summary>Display name for the device; never used for identification.</summary>
    public static string DeviceName
    {
        get
        {
            var name = Environment.MachineName;
            if (string.IsNullOrWhiteSpace(name))
                name = "Personal Computer";
            // Whitespace-only names get the placeholder, and longer names are cut to their first
            // 100 characters.
            return name.Length <= 100 ? name : name[..100];
        }
    }

    /// <summary>
    /// The OS-provided machine id, before hashing. Falls back to the machine name plus the
    /// physical network addresses when the platform id is unavailable.
    /// </summary>
    internal static string RawIdentifier()
    {
        string? raw = null;
        try
        {
            // Only the listed exception types are absorbed and lead to the fallback; any other
            // exception reaches the caller.
            if (OperatingSystem.IsMacOS())
                raw = MacHostUuid() ?? MacPlatformUuid();
            else if (OperatingSystem.IsWindows())
                raw = WindowsMachineGuid();
            else if (OperatingSystem.IsLinux())
                raw = LinuxMachineId();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or DllNotFoundException or EntryPointNotFoundException
            or InvalidOperationException or System.ComponentModel.Win32Exception
            or System.Security.SecurityException)
        {
            raw = null;
        }

        // Lowercasing makes a registry GUID and the same GUID in another case hash alike; the
        // fallback string is returned as built.
        return !string.IsNullOrWhiteSpace(raw) ? raw.Trim().ToLowerInvariant() : FallbackIdentifier();
    }

    /// <summary>
    /// When this library or entry point is absent, the resulting DllNotFoundException or
    /// EntryPointNotFoundException is absorbed by RawIdentifier's filter.
    /// </summary>
    [DllImport("libSystem.dylib")]
    private static extern int gethostuuid(byte[] id, ref Timespec wait);

    [StructLayout(LayoutKind.Sequential)]
    private struct Timespec
    {
        public nint Seconds;
        public nint Nanoseconds;
    }

    private static string? MacHostUuid()
    {
        var uuid = new byte[16];
        // Waits at most one second; a nonzero result returns null so the ioreg lookup is tried
        // next.
        var wait = new Timespec { Seconds = 1 };
        if (gethostuuid(uuid, ref wait) != 0)
            return null;
        // bigEndian keeps the bytes in their stored order in the hyphenated "D" text.
        return new Guid(uuid, bigEndian: true).ToString("D");
    }

    private static string? MacPlatformUuid()
    {
        // With no match the group value is empty, which is mapped to null below.
        var value = System.Text.RegularExpressions.Regex.Match(
            RunTool("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice"),
            "\"IOPlatformUUID\"\\s*=\\s*\"([0-9A-Fa-f-]+)\"").Groups[1].Value;
        return value.Length > 0 ? value : null;
    }

    private static string? WindowsMachineGuid()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // A missing key or a non-string value both yield null.
        return key?.GetValue("MachineGuid") as string;
    }

    private static string? LinuxMachineId()
    {
        // The first file whose trimmed text has at least 32 characters wins; shorter or empty
        // files are skipped.
        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            if (File.Exists(path))
            {
                var text = File.ReadAllText(path).Trim();
                if (text.Length >= 32)
                    return text;
            }
        }
        return null;
    }

    private static string RunTool(string file, string arguments)
    {
        var info = new ProcessStartInfo(file, arguments)
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // If the tool is missing, Process.Start throws Win32Exception, which RawIdentifier's
        // filter absorbs.
        using var process = Process.Start(info);
        if (process is null)
            return "";
        var output = process.StandardOutput.ReadToEnd();
        // Output is read to the end before waiting, and it is returned whether or not the process
        // exits within five seconds.
        process.WaitForExit(5000);
        return output;
    }

    private static string FallbackIdentifier()
    {
        // Adapters without a full six-byte address are dropped; Distinct and ordinal ordering keep
        // the result independent of enumeration order.
        string mac = string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
            .Select(n => n.GetPhysicalAddress().ToString())
            .Where(m => m.Length >= 12)
            .Distinct()
            .Order(StringComparer.Ordinal));
        // Yields "name|addr1,addr2", or "name|" when no qualifying adapter exists.
        return Environment.MachineName.ToLowerInvariant() + "|" + mac;
    }
}
