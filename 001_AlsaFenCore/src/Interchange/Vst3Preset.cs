namespace AlsaFen.Core.Interchange;

using System.Buffers.Binary;
using System.Text;

/// <summary>
/// The standard VST3 preset file: a small container of a chunk list naming the component
/// chunk and the controller chunk.
///
/// Writing leaves out an empty state: the controller state may be absent and must then
/// remain absent rather than become an empty piece.
/// </summary>
public static class Vst3Preset
{
    private const int HeaderSize = 48;

    /// <summary>
    /// Writes a preset file with standard chunk ids and a well formed chunk list.
    /// </summary>
    public static byte[] Write(string classId, byte[] engineState)
    {
        var (component, controller) = Split(engineState);
        // An id of another length is padded with zeros or cut to exactly 32 characters, since the
        // header holds a fixed 32 byte field; "ab" becomes "AB" and thirty zeros.
        var id = classId.Length == 32 ? classId.ToUpperInvariant() : classId.PadRight(32, '0')[..32].ToUpperInvariant();

        using var stream = new MemoryStream();
        Span<byte> number = stackalloc byte[8];
        stream.Write("VST3"u8);
        BinaryPrimitives.WriteInt32LittleEndian(number, 1);
        stream.Write(number[..4]);
        stream.Write(Encoding.ASCII.GetBytes(id));
        // The 8 bytes at offset 40 are patched once the list position is known, giving a 48 byte
        // header.
        stream.Write(new byte[8]); // the chunk list offset, filled in after the chunks

        var chunks = new List<(string Id, long At, long Length)>();
        void chunk(string chunkId, byte[] data)
        {
            if (data.Length is 0)
                return; // never an empty chunk
            chunks.Add((chunkId, stream.Position, data.Length));
            stream.Write(data);
        }
        chunk("Comp", component);
        chunk("Cont", controller);

        var listAt = stream.Position;
        stream.Write("List"u8);
        BinaryPrimitives.WriteInt32LittleEndian(number, chunks.Count);
        stream.Write(number[..4]);
        foreach (var (chunkId, at, length) in chunks)
        {
            stream.Write(Encoding.ASCII.GetBytes(chunkId));
            BinaryPrimitives.WriteInt64LittleEndian(number, at);
            stream.Write(number);
            BinaryPrimitives.WriteInt64LittleEndian(number, length);
            stream.Write(number);
        }

        var file = stream.ToArray();
        // Offset 40 is after 4 magic, 4 version and 32 id bytes.
        BinaryPrimitives.WriteInt64LittleEndian(file.AsSpan(40, 8), listAt);
        return file;
    }

    /// <summary>
    /// The class id and the joined component and controller states, or <c>null</c> when
    /// this is not a VST3 preset.
    /// </summary>
    public static (string? ClassId, byte[] State)? Read(ReadOnlySpan<byte> file)
    {
        if (file.Length < HeaderSize || !file[..4].SequenceEqual("VST3"u8))
            return null;

        var id = Encoding.ASCII.GetString(file.Slice(8, 32));
        var listAt = BinaryPrimitives.ReadInt64LittleEndian(file.Slice(40, 8));
        // The list offset must fall past the header with room for its magic and count, or the file
        // is not taken as a preset.
        if (listAt is < 48 || listAt + 8 > file.Length ||
            !file.Slice((int)listAt, 4).SequenceEqual("List"u8))
            return null;

        var count = BinaryPrimitives.ReadInt32LittleEndian(file.Slice((int)listAt + 4, 4));
        var component = Array.Empty<byte>();
        var controller = Array.Empty<byte>();
        for (var i = 0; i < count; i++)
        {
            // Each list entry is 20 bytes: a 4 byte id, an 8 byte offset and an 8 byte length.
            var at = (int)listAt + 8 + i * 20;
            if (at + 20 > file.Length)
                return null;
            var chunkId = Encoding.ASCII.GetString(file.Slice(at, 4));
            var start = BinaryPrimitives.ReadInt64LittleEndian(file.Slice(at + 4, 8));
            var length = BinaryPrimitives.ReadInt64LittleEndian(file.Slice(at + 12, 8));
            if (start < 0 || length < 0 || start + length > file.Length)
                return null;
            var data = file.Slice((int)start, (int)length).ToArray();
            // Chunks with other ids are skipped, and a repeated id keeps the last one.
            if (chunkId == "Comp")
                component = data;
            else if (chunkId == "Cont")
                controller = data;
        }

        // A missing chunk comes back as an empty state, the same as it would be written.
        return (id, Join(component, controller));
    }

    /// <summary>
    /// Both states in one framed blob: "ND3S", a 32 bit little endian component length, the
    /// component state, then the controller state.
    /// </summary>
    public static byte[] Join(byte[] component, byte[] controller)
    {
        // 8 bytes is the magic plus the length field, so empty states give an 8 byte blob.
        var blob = new byte[8 + component.Length + controller.Length];
        "ND3S"u8.CopyTo(blob);
        BinaryPrimitives.WriteUInt32LittleEndian(blob.AsSpan(4, 4), (uint)component.Length);
        component.CopyTo(blob, 8);
        controller.CopyTo(blob, 8 + component.Length);
        return blob;
    }

    /// <summary>
    /// The two states from a framed blob. A blob that is not framed gives two empty states.
    /// </summary>
    public static (byte[] Component, byte[] Controller) Split(byte[] state)
    {
        if (state is null || state.Length < 8 || !state.AsSpan(0, 4).SequenceEqual("ND3S"u8))
            return ([], []);
        // A stated length longer than the data is cut to what is there, and the rest after it is
        // the controller state.
        var length = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(state.AsSpan(4, 4)), state.Length - 8);
        return (state.AsSpan(8, length).ToArray(), state.AsSpan(8 + length).ToArray());
    }
}
