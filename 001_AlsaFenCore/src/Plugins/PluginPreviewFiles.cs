using System.Security.Cryptography;
using System.Text;

namespace AlsaFen.Core.Plugins;

/// <summary>
/// Where plug-in window pictures live: one PNG per plug-in under
/// <c>AppPaths.DataDirectory</c>/<c>PluginPreviews</c>, named by a short
/// digest of the plug-in's id — the id itself is no safe file name.
/// A failed write leaves the old picture standing.
/// </summary>
public static class PluginPreviewFiles
{
    /// <summary>The largest picture accepted, in bytes.</summary>
    public const int MaxBytes = 16 * 1024 * 1024;

    /// <summary>
    /// The suffix of a picture still awaiting approval:
    /// <c>{digest}.new.png</c> in the same folder.
    /// </summary>
    public const string PendingSuffix = ".new.png";

    public static string Folder => Path.Combine(AppPaths.DataDirectory, "PluginPreviews");

    /// <summary>The picture's path for a plug-in — its digest, not its id.</summary>
    public static string PathFor(string typeId) => Path.Combine(Folder, Key(typeId) + ".png");

    /// <summary>
    /// Where a picture awaiting approval is written instead:
    /// <c>{digest}.new.png</c> beside the picture file.
    /// </summary>
    public static string PendingPathFor(string typeId) => Path.Combine(Folder, Key(typeId) + PendingSuffix);

    /// <summary>
    /// The first twelve bytes of the id's SHA-256, in lower-case hex: short,
    /// and never a path the writer should not follow.
    /// </summary>
    static string Key(string typeId) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(typeId)).AsSpan(0, 12));

    /// <summary>
    /// 33 bytes is the smallest prefix holding the 8-byte signature, the 4-byte length, "IHDR" and
    /// its 13 data bytes plus CRC: 8+4+4+13+4. Only the signature and the chunk type are checked.
    /// </summary>
    public static bool IsPng(ReadOnlySpan<byte> png) =>
        png.Length is >= 33 and <= MaxBytes
        && png[..8].SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })
        && png.Slice(12, 4).SequenceEqual("IHDR"u8);

    /// <returns><c>false</c> when the bytes are not such a PNG or cannot be written.</returns>
    public static bool Write(string path, byte[] png)
    {
        // Rejected bytes are never written, so an existing picture is untouched.
        if (!IsPng(png)) return false;

        // The temporary file sits beside the target, so the move stays on one volume and replaces
        // the picture in a single step.
        var temporary = path + ".tmp";

        try
        {
            // The picture folder may not exist on first use.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(temporary, png);
            // Only after the full write succeeds does the old picture get replaced; a failure
            // above leaves it standing.
            File.Move(temporary, path, overwrite: true);

            return true;
        }
        catch (IOException)
        {
            // Cleanup is best effort; a leftover .tmp file is overwritten by the next write to the
            // same path.
            try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }

            return false;
        }
        catch (UnauthorizedAccessException)
        {
            try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }

            return false;
        }
    }
}
