/*
 * Turns an in-memory 8-bit pixel buffer into PNG bytes. Encode checks the sizes and writes the
 * fixed signature, an IHDR chunk, a single IDAT chunk holding every row zlib-compressed, and an
 * empty IEND chunk. Chunk frames each part with a big-endian length, the type and a CRC-32 that
 * Crc computes from a table built once.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace AlsaFen.Core.External;

/// <summary>Writes 8-bit RGB or RGBA pixels as a PNG file (no interlace, filter 0 on every row).</summary>
internal static class PngWriter
{
    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <param name="pixels">Rows top to bottom, <paramref name="channels"/> bytes a pixel.</param>
    /// <param name="channels">3 (RGB) or 4 (RGBA).</param>
    public static byte[] Encode(int width, int height, byte[] pixels, int channels)
    {
        // The buffer must hold exactly width × height × channels bytes; a 2×2 RGB image needs 12.
        if (width <= 0 || height <= 0 || channels is not (3 or 4) || pixels.Length != width * height * channels)
            throw new ArgumentException("PNG size and pixel data do not match.");
        using var output = new MemoryStream();
        output.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);

        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], height);
        header[8] = 8;                                // bit depth
        header[9] = (byte)(channels == 4 ? 6 : 2);    // colour type: RGBA or RGB
        header[10] = header[11] = header[12] = 0;     // deflate, filter 0, no interlace
        Chunk(output, "IHDR", header);

        using var compressed = new MemoryStream();
        // leaveOpen keeps compressed readable after the zlib stream is disposed. That disposal
        // must happen before compressed is read, because it flushes the last deflate data and the
        // checksum.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            int stride = width * channels;
            for (int row = 0; row < height; row++)
            {
                // Each row starts with filter type 0, so a 3-pixel RGB row becomes 10 bytes.
                zlib.WriteByte(0);
                zlib.Write(pixels, row * stride, stride);
            }
        }
        // GetBuffer can be longer than what was written, so only Length bytes are taken.
        Chunk(output, "IDAT", compressed.GetBuffer().AsSpan(0, (int)compressed.Length));
        Chunk(output, "IEND", []);
        return output.ToArray();
    }

    private static void Chunk(Stream output, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        output.Write(word);
        Span<byte> name = stackalloc byte[4];
        for (int i = 0; i < 4; i++) name[i] = (byte)type[i];
        output.Write(name);
        output.Write(data);
        // The CRC covers the type and the data but not the length; it starts from all ones and is
        // inverted at the end.
        uint crc = Crc(Crc(0xFFFFFFFFu, name), data) ^ 0xFFFFFFFFu;
        BinaryPrimitives.WriteUInt32BigEndian(word, crc);
        output.Write(word);
    }

    private static uint Crc(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (byte b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}
