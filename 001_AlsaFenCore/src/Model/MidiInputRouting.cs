using System;

namespace AlsaFen.Core.Model;

/// <summary>
/// MIDI device input addressing: validation of a port id.
/// </summary>
public static class MidiInputRouting
{
    /// <summary>
    /// Upper UTF-8 byte bound of a port id.
    /// </summary>
    public const int MaxPortIdBytes = 255;

    /// <summary>
    /// A port id is rejected if it is null, contains NUL, cannot be encoded, or is longer than 255
    /// UTF-8 bytes.
    /// </summary>
    public static bool IsValidPortId(string id)
    {
        if (id == null || id.Contains("\0", StringComparison.Ordinal)) return false;
        // A lone surrogate makes this encoder throw instead of substituting a character, so such
        // ids are rejected.
        try { return Utf8.GetByteCount(id) <= MaxPortIdBytes; }
        catch (System.Text.EncoderFallbackException) { return false; }
    }

    private static readonly System.Text.UTF8Encoding Utf8 = new(
        encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
}
