using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace AlsaFen.Core.Interchange;

/// <summary>
/// A .bwproject file read to the level of objects and fields: a root object plus metadata, with nothing
/// inside the internal format known beyond what that turns out to be.
/// </summary>
/// <remarks>
/// The format is proprietary and per-version: a read either yields a tree or throws a
/// <see cref="BitwigFormatException"/>.
/// </remarks>
internal sealed class BitwigArchive
{
    /// <summary>Fixed layout: magic, format version, body offset, then zip offset in 8 hex digits.</summary>
    public const int HeaderLength = 42;

    /// <summary>A project nests several levels deep and little more; this is for bad bytes.</summary>
    private const int MaxDepth = 256;

    /// <summary>
    /// Parsed from the hex text at header byte 4.
    /// </summary>
    public required int FormatMajor { get; init; }

    /// <summary>
    /// Parsed from the hex text at header byte 8.
    /// </summary>
    public required int FormatMinor { get; init; }

    public required IReadOnlyDictionary<string, object?> Meta { get; init; }

    /// <summary>The object at index 1 of the table: the project itself.</summary>
    public required BitwigObject Root { get; init; }

    /// <summary>Where the zip section begins, or the end of the file when there is none.</summary>
    public required long ContentEnd { get; init; }

    /// <summary>Where the root object ends.</summary>
    public required long RootEnd { get; init; }

    /// <summary>
    /// A key that is present but holds a non-string value also gives null.
    /// </summary>
    public string? MetaString(string key) => Meta.TryGetValue(key, out var v) ? v as string : null;

    /// <summary>First four bytes are the magic.</summary>
    public static bool HasMagic(ReadOnlySpan<byte> data) => data.Length >= 4 && data[..4].SequenceEqual("BtWg"u8);

    public static BitwigArchive Read(byte[] data)
    {
        var header = ParseHeader(data, 0);
        // A BodyOffset too large for an int arrives here as -1, so this one check covers both
        // overflow and out-of-range values.
        if (header.BodyOffset < HeaderLength || header.BodyOffset >= data.Length)
            throw new BitwigFormatException("the header points outside the file");
        // The zip offset is used only when it lies after the body start and within the file. A
        // zero or out-of-range value falls back to the file length, so the body may run to the
        // end.
        var end   = header.ZipOffset > header.BodyOffset && header.ZipOffset <= data.Length
            ? (int)header.ZipOffset : data.Length;
        var table = new List<BitwigObject>();

        // The metadata gets its own throwaway table, so any objects inside it never take index
        // slots from the body, where references count from 1.
        var meta  = new Cursor(data, HeaderLength, header.BodyOffset, new List<BitwigObject>()).ReadMeta();

        var body  = new Cursor(data, header.BodyOffset, end, table);
        // ReadObject can also return null for class 0, or a BitwigRef for class 1. Neither is
        // accepted as a root.
        var root  = body.ReadObject(0) as BitwigObject
            ?? throw new BitwigFormatException("the project has no root object");

        return new()
        {
            FormatMajor = header.Major,
            FormatMinor = header.Minor,
            Meta        = meta,
            Root        = root,
            ContentEnd  = end,
            RootEnd     = body.Position,
        };
    }

    /// <summary>
    /// Reads a nested file: the same machinery on a buffer that starts at its own 42-byte header.
    /// </summary>
    public static BitwigObject? ReadNested(byte[] block)
    {
        if (!HasMagic(block)) return null;
        var header = ParseHeader(block, 0);
        // Damage here yields null instead of throwing, but a bad header field or a truncated body
        // still throws.
        if (header.BodyOffset < HeaderLength || header.BodyOffset >= block.Length) return null;
        // A nested file gets a fresh table, so its references count from 1 again rather than
        // continuing the outer numbering.
        var body   = new Cursor(block, header.BodyOffset, block.Length, new List<BitwigObject>());
        return body.ReadObject(0) as BitwigObject;
    }

    private static Header ParseHeader(byte[] data, int at)
    {
        if (data.Length < at + HeaderLength || !HasMagic(data.AsSpan(at)))
            throw new BitwigFormatException("the file does not start with a Bitwig header");

        // Header numbers are ASCII hex text, not binary. Major is at byte 4, minor at 8, body
        // offset at 16 and zip offset at 32, and the bytes between are not read.
        return new(
            Major:      (int)Field(data, at + 4,  4),
            Minor:      (int)Field(data, at + 8,  4),
            BodyOffset: Field(data, at + 16, 8) is var body && body <= int.MaxValue ? (int)body : -1,
            ZipOffset:  Field(data, at + 32, 8));
    }

    private static long Field(byte[] data, int offset, int length)
        => long.TryParse(Encoding.ASCII.GetString(data, offset, length),
               NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value)
            ? value
            : throw new BitwigFormatException("the Bitwig header is damaged");

    private readonly record struct Header(int Major, int Minor, int BodyOffset, long ZipOffset);

    /// <summary>
    /// A cursor over the body. Everything is big-endian, errors say where they happened, and nothing
    /// is read past the end.
    /// </summary>
    private sealed class Cursor(byte[] data, int start, int end, List<BitwigObject> table)
    {
        private int _at = start;

        /// <summary>
        /// After reading the root, this is where the root object ended.
        /// </summary>
        public long Position => _at;

        private void Need(long count)
        {
            // This compares against the bytes remaining instead of computing _at + count, so a
            // huge count cannot overflow past the check. Negative counts are rejected too.
            if (count < 0 || count > end - _at)
                throw new BitwigFormatException($"the file ends too early (at byte {_at})");
        }

        private byte U8()                { Need(1); return data[_at++]; }
        private uint U32()               { Need(4); var v = (uint)((data[_at] << 24) | (data[_at + 1] << 16) | (data[_at + 2] << 8) | data[_at + 3]); _at += 4; return v; }
        private short I16()              { Need(2); var v = (short)((data[_at] << 8) | data[_at + 1]); _at += 2; return v; }
        private float F32()              { Need(4); var v = BinaryPrimitives.ReadSingleBigEndian(data.AsSpan(_at, 4)); _at += 4; return v; }
        private double F64()             { Need(8); var v = BinaryPrimitives.ReadDoubleBigEndian(data.AsSpan(_at, 8)); _at += 8; return v; }

        private string String()
        {
            var n  = U32();
            var wide = (n & 0x80000000) != 0;
            // With the high bit set, the low 31 bits count UTF-16 code units, so 0x80000003 means
            // 6 bytes. Otherwise the word is a UTF-8 byte count.
            var len = wide ? (n & 0x7FFFFFFF) * 2 : (long)n;
            Need(len);
            // The int casts are in range because Need has already bounded len by the bytes left in
            // the buffer.
            var s  = (wide ? Encoding.BigEndianUnicode : Encoding.UTF8).GetString(data, _at, (int)len);
            _at += (int)len;
            return s;
        }

        private byte[] Bytes(uint length)
        {
            Need(length);
            var bytes = data.AsSpan(_at, (int)length).ToArray();
            _at += (int)length;
            return bytes;
        }

        /// <summary>
        /// The metadata section: four-byte header, the literal string <c>meta</c>, then pairs, each led
        /// by the word 1.
        /// </summary>
        public Dictionary<string, object?> ReadMeta()
        {
            var meta = new Dictionary<string, object?>(StringComparer.Ordinal);
            U32();
            if (String() != "meta") throw new BitwigFormatException("the metadata section is missing");
            while (U32() == 1)
            {
                var key = String();
                // Metadata values go through the same value decoder, with field 0 appearing in any
                // error message.
                meta[key] = ReadValue(U8(), 0, 0);
            }
            return meta;
        }

        public object? ReadObject(int depth)
        {
            // Every nested object, stream element and dictionary value adds one level, so bad
            // bytes cannot recurse without bound.
            if (depth > MaxDepth) throw new BitwigFormatException("the objects are nested too deeply");
            var cls = U32();
            // Class 0 is an absent slot and class 1 a reference; neither adds an entry to the
            // table.
            if (cls == 0) return null;
            if (cls == 1) return new BitwigRef(U32());
            return ReadBody(cls, depth);
        }

        private BitwigObject ReadBody(uint cls, int depth)
        {
            // The index is taken before the fields are read, so a reference inside the object can
            // point back at it.
            var obj = new BitwigObject(cls, table);
            // The table position plus one is the index a BitwigRef uses, so the first object read
            // is index 1.
            table.Add(obj);
            while (true)
            {
                var field = U32();
                if (field == 0) return obj;
                // Fields are appended in file order and repeated ids are kept, since lookups take
                // the first one.
                obj.Fields.Add((field, ReadValue(U8(), field, depth)));
            }
        }

        private object? ReadValue(byte type, uint field, int depth) => type switch
        {
            1 => (int)U8(),
            2 => (int)I16(),
            3 => (int)U32(),
            5 => U8() != 0,
            6 => (double)F32(),
            7 => F64(),
            8 => String(),
            9 => ReadObject(depth + 1),
            10 => null,
            11 => new BitwigRef(U32()),
            13 => Bytes(U32()),
            18 => ReadStream(depth),
            20 => ReadDict(depth),
            21 => Convert.ToHexString(Bytes(16)).ToLowerInvariant(),    // a UUID
            22 => new[] { F32(), F32(), F32(), F32() },                  // a colour
            25 => ReadStrings(),
            26 => new BitwigLink(ReadObject(depth + 1), String()),       // an object plus the port it sits at
            _  => throw new BitwigFormatException($"an unknown value type 0x{type:X2} in field 0x{field:X} at byte {_at - 1}"),
        };

        private List<object?> ReadStream(int depth)
        {
            var items = new List<object?>();
            while (true)
            {
                // The word is read and then stepped back over unless it is the terminator 3. This
                // lets the same bytes start the next object's class number.
                Need(4);
                if (U32() == 3) return items;
                _at -= 4;
                items.Add(ReadObject(depth + 1));
            }
        }

        private List<KeyValuePair<string, object?>> ReadDict(int depth)
        {
            var items = new List<KeyValuePair<string, object?>>();
            while (true)
            {
                // Each entry is led by tag 1 and the dictionary ends at tag 0. Any other tag means
                // the bytes are out of step.
                var tag = U8();
                if (tag == 0) return items;
                if (tag != 1) throw new BitwigFormatException($"a damaged dictionary at byte {_at - 1}");
                var key = String();
                items.Add(new(key, ReadObject(depth + 1)));
            }
        }

        private List<string> ReadStrings()
        {
            var n = U32();
            Need(n);
            var items = new List<string>();
            for (var i = 0u; i < n; i++) items.Add(String());
            return items;
        }
    }
}
