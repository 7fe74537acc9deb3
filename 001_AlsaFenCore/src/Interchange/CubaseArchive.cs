using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace AlsaFen.Core.Interchange;

internal sealed class CubaseArchive
{
    private readonly byte[] _data;
    private readonly ulong _new, _base, _reference;

    // 32-bit Cubase wrote words of four bytes, the 64-bit versions words of
    // eight, and every offset in the file counts by them.
    public int WordSize { get; }
    public bool Wide => WordSize == 8;
    public int Base { get; private set; }

    public CubaseArchive(byte[] data)
    {
        _data = data;
        if (data.Length < 12 || data[0] != 'R' || data[1] != 'I' || data[2] != 'F')
            throw new CubaseFormatException("no RIFF header");
        WordSize = data[3] switch { (byte)'2' => 8, (byte)'F' => 4, _ => throw new CubaseFormatException("no RIFF header") };
        _new = Wide ? 0xffff_ffff_ffff_ffffUL : 0xffff_ffffUL;
        // The marker one below "new" declares a class in place without closing the header, so
        // another marker or a reference must follow it.
        _base = _new - 1;
        // A word with its top bit set is a back reference; the remaining bits are an offset from
        // Base.
        _reference = Wide ? 0x8000_0000_0000_0000UL : 0x8000_0000UL;
        // The form type follows the RIFF tag and its length word, so it sits at 8 in narrow files
        // and 12 in wide ones.
        int form = 4 + WordSize;
        if (form + 4 > data.Length || !Tag(form, "NUND"))
            throw new CubaseFormatException("not a NUND form");
        ReadChunks(form + 4);
    }

    // An archive keeps one tree per root, under the name it was stored under.
    private readonly Dictionary<string, (int Start, int End)> _roots = new(StringComparer.Ordinal);
    public IReadOnlyCollection<string> Roots => _roots.Keys;
    public bool Has(string root) => _roots.ContainsKey(root);
    public bool Open(string root, out int end)
    {
        end = 0;
        if (!_roots.TryGetValue(root, out var span)) return false;
        Base = span.Start;
        end = span.End;
        return true;
    }

    // The archive is a sequence of chunks, each headed by its tag and length.
    // ROOT names the ARCH tree that follows.
    private void ReadChunks(int o)
    {
        string? named = null;
        while (o + 4 + WordSize <= _data.Length)
        {
            ulong length = Word(o + 4);
            int body = o + 4 + WordSize;
            // A length is a claim and not a promise, and sixty-four bits of
            // claim made the addition overflow before the bound check ran.
            bool whole = length <= (ulong)(_data.Length - body);
            if (Tag(o, "ROOT") && whole)
            {
                named = ReadUtf8Name(body, (int)length);
            }
            else if (Tag(o, "ARCH"))
            {
                if (named is null) throw new CubaseFormatException("archive without a root");
                if (!whole) throw new CubaseFormatException($"“{named}” is cut off");
                // The bound check above keeps length within the array, so the int casts here
                // cannot overflow.
                _roots[named] = (body, body + (int)length);
                // Each ROOT names only the next ARCH; a second ARCH without its own ROOT is
                // rejected.
                named = null;
            }
            // A cut-off chunk ends the scan, since nothing after it can be located.
            if (!whole) break;
            o = body + (int)length;
        }
    }

    private string ReadUtf8Name(int o, int limit)
    {
        int count = (int)U32(o);
        // The name must fit inside the ROOT chunk after its four-byte count; the count is compared
        // as an int, so a huge count fails here.
        if (count < 0 || count > limit - 4) throw new CubaseFormatException("bad root name");
        return Encoding.ASCII.GetString(_data, o + 4, count).TrimEnd('\0');
    }

    private bool Tag(int o, string tag)
    {
        for (int i = 0; i < 4; i++) if (_data[o + i] != tag[i]) return false;
        return true;
    }

    // Every read checks the bounds: a length is a claim and not a promise.
    private void Need(int o, int count)
    {
        // Written as o > Length - count so that o + count cannot overflow int.
        if (o < 0 || count < 0 || o > _data.Length - count)
            throw new CubaseFormatException($"read past the end at {o}");
    }

    public bool Contains(string text)
    {
        return _data.AsSpan().IndexOf(Encoding.ASCII.GetBytes(text)) >= 0;
    }

    public byte U8(int o) { Need(o, 1); return _data[o]; }
    public ushort U16(int o) { Need(o, 2); return BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(o)); }
    public uint U32(int o) { Need(o, 4); return BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(o)); }
    public long I64(int o) { Need(o, 8); return BinaryPrimitives.ReadInt64BigEndian(_data.AsSpan(o)); }
    public double F64(int o) { Need(o, 8); return BinaryPrimitives.ReadDoubleBigEndian(_data.AsSpan(o)); }
    public float F32(int o) { Need(o, 4); return BinaryPrimitives.ReadSingleBigEndian(_data.AsSpan(o)); }

    // The format word: eight bytes in wide files, four otherwise. Lengths,
    // offsets and references are read as such words.
    public ulong Word(int o)
    {
        Need(o, WordSize);
        return Wide ? BinaryPrimitives.ReadUInt64BigEndian(_data.AsSpan(o))
                    : BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(o));
    }

    public byte[] Bytes(int o, int count)
    {
        Need(o, count);
        return _data.AsSpan(o, count).ToArray();
    }

    public string Text(int o, out int next)
    {
        uint length = U32(o);
        // A length of 2^31 or more becomes negative as an int, and Need rejects it.
        Need(o + 4, (int)length);
        next = o + 4 + (int)length;
        // The text ends at its first zero byte; where a byte order mark
        // follows that zero, the text behind the mark is the one meant.
        var text = _data.AsSpan(o + 4, (int)length);
        int terminator = text.IndexOf((byte)0);
        var bytes = terminator >= 0 ? text[..terminator] : text;
        var tail = terminator >= 0 ? text[(terminator + 1)..] : [];
        // The mark is EF BB BF; more than three bytes are needed so that some text follows it.
        if (tail.Length > 3 && tail[0] == 0xef && tail[1] == 0xbb && tail[2] == 0xbf)
        {
            var body = tail[3..];
            int end = body.IndexOf((byte)0);
            if (end >= 0) body = body[..end];
            // An empty text behind the mark falls back to the text before the zero.
            if (body.Length > 0) return Decode(body);
        }
        return Decode(bytes);
    }

    private static string Decode(ReadOnlySpan<byte> bytes)
    {
        // Invalid UTF-8 is read as Latin-1 instead, so every byte sequence decodes to some text.
        try { return StrictUtf8.GetString(bytes); }
        catch (ArgumentException) { return Encoding.Latin1.GetString(bytes); }
    }

    // A description of a data type: the marker word, the class name as
    // zero-terminated ASCII behind its length, and a 16-bit version.
    private (string Class, int Version, int End)? Declaration(int marker, int limit)
    {
        int o = marker + WordSize;
        if (o + 4 > limit) return null;
        uint length = U32(o);
        // The length counts the terminating zero, so 2 is the smallest with a name, and 128 is the
        // largest accepted; the trailing 2 is the version.
        if (length < 2 || length > 128 || o + 4 + length + 2 > limit) return null;
        int start = o + 4, stop = start + (int)length - 1;
        if (_data[stop] != 0) return null;
        for (int i = start; i < stop; i++) if (_data[i] is < 0x20 or > 0x7e) return null;
        // For a length of 5 at o, the name holds four bytes from o + 4, the zero sits at o + 8,
        // the version at o + 9, and the declaration ends at o + 11.
        return (Encoding.ASCII.GetString(_data, start, stop - start), U16(stop + 1), stop + 3);
    }

    // A header is a class — declared in place, or referred back to by its
    // offset from the base — followed by the size of the object's data.
    public CubaseObject? TryHeader(int o, int limit)
    {
        string name = "";
        int version = 0;
        ulong value;
        for (; ; )
        {
            if (o + WordSize > limit) return null;
            value = Word(o);
            // Anything other than the two markers ends the run of declarations, and may be a
            // reference.
            if (value != _new && value != _base) break;
            if (Declaration(o, limit) is not { } declared) return null;
            (name, version, o) = declared;
            // Only the "new" marker closes a header; "base" declarations may chain several in a
            // row.
            if (value == _new) break;
        }

        if (value != _new)
        {
            if ((value & _reference) == 0) return null;
            ulong offset = value ^ _reference;
            // A reference may only point backwards, to before the word being read.
            if (offset >= (ulong)(o - Base)) return null;

            int definition = Base + (int)offset;
            ulong declaredWord = Word(definition);
            if (declaredWord != _new && declaredWord != _base)
                return null;
            if (Declaration(definition, limit) is not { } defined)
                return null;
            (name, version, _) = defined;

            // A reference word is followed directly by the size word.
            o += WordSize;
        }

        if (o + WordSize > limit) return null;
        ulong length = Word(o);
        o += WordSize;
        // The data must fit before the limit; the comparison is unsigned, so lengths above int
        // range are rejected.
        if (length > (ulong)(limit - o)) return null;
        return new CubaseObject(name, version, o, o + (int)length);
    }

    // Sometimes the same object is referred to twice, and rather than writing
    // it again the earlier one is pointed at.
    public int ObjectOrReference(int o, int limit, out CubaseObject? result)
    {
        ulong value = Word(o);
        // A zero word stands for no object and takes up one word.
        if (value == 0)
        {
            result = null;
            return o + WordSize;
        }

        if (value == _new || value == _base || (value & _reference) != 0)
        {
            if (TryHeader(o, limit) is not { } header)
                throw new CubaseFormatException($"bad object header at {o}");
            result = header;
            return header.End;
        }

        // A plain word below the current offset points at the size word of an object written
        // earlier.
        if (value >= (ulong)(o - Base)) throw new CubaseFormatException($"bad object reference at {o}");
        int earlier = Base + (int)value;
        ulong size = Word(earlier);
        int body = earlier + WordSize;
        if (size > (ulong)(_data.Length - body)) throw new CubaseFormatException($"bad object reference at {o}");
        // The version is not recoverable from a reference and is reported as 0.
        result = new CubaseObject(ClassEndingAt(earlier), 0, body, body + (int)size);
        return o + WordSize;
    }

    // An object that already exists will not be introduced a second time:
    // Cubase writes a reference to it, and there is nothing at the reference
    // to read the class from. So it is looked for behind the size instead —
    // the point at which a header's data begins.
    private string ClassEndingAt(int sizeAt)
    {
        // Behind a size that follows a reference header is the reference word itself, which leads
        // to the declaration.
        if (sizeAt - WordSize >= Base)
        {
            ulong value = Word(sizeAt - WordSize);
            if ((value & _reference) != 0 && value != _new && value != _base)
            {
                ulong offset = value ^ _reference;
                if (offset < (ulong)(sizeAt - Base)
                    && Declaration(Base + (int)offset, sizeAt) is { } declared)
                    return declared.Class;
            }
        }

        // Otherwise the name is read back from the bytes before the size:
        // ASCII, ending on a byte of zero, behind its length.
        int end = sizeAt - 3;
        if (end <= Base || _data[end] != 0) return "";
        for (int start = end - 1; start > end - 128 && start >= Base + 4; start--)
        {
            byte b = _data[start];
            if (b is < 0x20 or > 0x7e) return "";
            // A length of end - start + 1 counts the name bytes plus its terminating zero.
            if (U32(start - 4) == end - start + 1)
                return Encoding.ASCII.GetString(_data, start, end - start);
        }
        return "";
    }

    // An object's children are found by scanning its data for headers.
    public List<CubaseObject> Children(int start, int end)
    {
        var children = new List<CubaseObject>();
        int o = start;
        while (o + WordSize <= end)
        {
            ulong value = Word(o);
            if (value == _new || value == _base || (value & _reference) != 0)
            {
                if (TryHeader(o, end) is { } header)
                {
                    children.Add(header);
                    o = header.End;
                    continue;
                }
            }
            o++;
        }
        return children;
    }

    public CubaseObject? FirstChild(int start, int end, Func<CubaseObject, bool> match)
    {
        foreach (var child in Children(start, end))
            if (match(child)) return child;
        return null;
    }

    // Tagged data: a count of entries, each a four-character tag stored back
    // to front, a type and a value.
    public int ReadTags(int o, int limit, Dictionary<string, long> numbers, List<(string, CubaseObject)>? objects = null)
    {
        uint count = U32(o);
        o += 4;
        // A count above 256 is taken as misaligned data rather than a tag list.
        if (count > 256) return -1;
        for (uint i = 0; i < count; i++)
        {
            if (o + 6 > limit) return -1;
            // For the bytes "e","m","a","N", the tag is "Name".
            var tag = new char[4] { (char)_data[o + 3], (char)_data[o + 2], (char)_data[o + 1], (char)_data[o] };
            string name = new(tag);
            ushort type = U16(o + 4);
            o += 6;
            switch (type)
            {
                case 0x01: numbers[name] = I64(o); o += 8; break;
                // These types are skipped as eight bytes each without being kept.
                case 0x04: case 0x801: o += 8; break;
                // Type 8 is read as text unless its first word has the reference bit set, in which
                // case the next case reads it as an object.
                case 8 when (Word(o) & _reference) == 0: Text(o, out o); break;
                case 8 or 18 or 34 or 50 or 146 or 162:
                    try
                    {
                        o = ObjectOrReference(o, limit, out var contained);
                        if (contained is { } found) objects?.Add((name, found));
                    }
                    catch (CubaseFormatException) { return -1; }
                    break;
                default: return -1;
            }
        }
        return o;
    }

    // Attributes: a count of entries, each a name, a type and a value.
    public CubaseAttributes ReadAttributes(int o, int limit, out int next, int depth = 0)
    {
        // The depth limit keeps hostile nesting from overflowing the stack.
        if (depth > 48) throw new CubaseFormatException("attributes nested too deep");
        uint count = U32(o);
        o += 4;
        if (count > 1_000_000) throw new CubaseFormatException($"bad attribute count at {o}");
        var attributes = new CubaseAttributes();
        for (uint i = 0; i < count; i++)
        {
            uint length = U32(o);
            // The length includes a trailing zero, which is dropped from the name.
            if (length is < 1 or > 1024 || o + 4 + length > limit) throw new CubaseFormatException($"bad attribute name at {o}");
            string name = Encoding.Latin1.GetString(_data, o + 4, (int)length - 1);
            o += 4 + (int)length;
            ushort type = U16(o);
            o += 2;
            attributes.Add(name, ReadValue(type, ref o, limit, depth));
        }
        next = o;
        return attributes;
    }

    private CubaseAttribute ReadValue(int type, ref int o, int limit, int depth)
    {
        switch (type)
        {
            case 0x01:
                long number = I64(o); o += 8;
                return new CubaseAttribute { Number = number, Double = number };
            case 0x04:
                double real = F64(o); o += 8;
                // Number takes the double truncated toward zero, so 2.9 gives 2.
                return new CubaseAttribute { Number = (long)real, Double = real };
            case 8:
                return new CubaseAttribute { Text = Text(o, out o) };
            case 2:
                ushort composite = U16(o); o += 2;
                return ReadComposite(composite, ref o, limit, depth);
            case 18 or 34 or 50 or 146 or 162:
                o = ObjectOrReference(o, limit, out var contained);
                return new CubaseAttribute { Object = contained };
            default:
                throw new CubaseFormatException(string.Create(CultureInfo.InvariantCulture, $"unknown attribute type {type} at {o}"));
        }
    }

    private CubaseAttribute ReadComposite(int kind, ref int o, int limit, int depth)
    {
        switch (kind)
        {
            case 6:
                return new CubaseAttribute { Map = ReadAttributes(o, limit, out o, depth + 1) };
            case 7:
                int size = (int)U32(o);
                Need(o + 4, size);
                var blob = new CubaseAttribute { BlobAt = o + 4, BlobSize = size };
                o += 4 + size;
                return blob;
            case 5:
                uint count = U32(o);
                o += 4;
                if (count > 1_000_000) throw new CubaseFormatException($"bad list size at {o}");
                // Capacity is capped so a claimed count cannot allocate up front before the items
                // are read.
                var children = new List<CubaseAttributes>((int)Math.Min(count, 256));
                for (uint i = 0; i < count; i++) children.Add(ReadAttributes(o, limit, out o, depth + 1));
                return new CubaseAttribute { Items = children };
            case 2 or 3:
                // a list of eight-byte values, skipped
                uint entries = U32(o);
                if (entries > 16_000_000) throw new CubaseFormatException($"bad list size at {o}");
                // At most 16,000,000 entries, so the product stays below 128,000,000 and cannot
                // overflow int.
                Need(o + 4, (int)entries * 8);
                o += 4 + (int)entries * 8;
                return new CubaseAttribute();
            case 4:
                // a list of strings, skipped
                uint strings = U32(o);
                o += 4;
                if (strings > 1_000_000) throw new CubaseFormatException($"bad list size at {o}");
                for (uint i = 0; i < strings; i++) Text(o, out o);
                return new CubaseAttribute();
            case 20:
                // a name and eight bytes, then a map of attributes
                Text(o, out o);
                // The eight bytes are skipped unchecked; the next read's bound check catches a run
                // past the end.
                o += 8;
                return new CubaseAttribute { Map = ReadAttributes(o, limit, out o, depth + 1) };
            case 21:
                // eight bytes, skipped
                o += 8;
                return new CubaseAttribute();
            case 201:
                if (depth > 48) throw new CubaseFormatException("attributes nested too deep");
                // a list of composites, each with its own kind; the maps among
                // them are kept
                uint entry = U32(o);
                o += 4;
                if (entry > 1_000_000) throw new CubaseFormatException($"bad list size at {o}");
                var members = new List<CubaseAttributes>();
                for (uint i = 0; i < entry; i++)
                {
                    ushort kindOfItem = U16(o);
                    o += 2;
                    // Composites of kinds other than maps are read for their length and left out.
                    if (ReadComposite(kindOfItem, ref o, limit, depth + 1).Map is { } map) members.Add(map);
                }
                return new CubaseAttribute { Items = members };
            default:
                throw new CubaseFormatException(string.Create(CultureInfo.InvariantCulture, $"unknown attribute kind {kind} at {o}"));
        }
    }

    /// <summary>
    /// throwOnInvalidBytes makes bad UTF-8 raise ArgumentException, which Decode catches.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
}

// One attribute value, with the field its type fills.
internal sealed class CubaseAttribute
{
    public long Number { get; init; }
    public double Double { get; init; }
    public string? Text { get; init; }
    public CubaseAttributes? Map { get; init; }
    public List<CubaseAttributes>? Items { get; init; }
    public CubaseObject? Object { get; init; }
    public int BlobAt { get; init; }
    public int BlobSize { get; init; }
}

// Named attribute values, in the order the file holds them.
internal sealed class CubaseAttributes
{
    private readonly List<KeyValuePair<string, CubaseAttribute>> _entries = new();
    public void Add(string name, CubaseAttribute value) => _entries.Add(new(name, value));
    public CubaseAttribute? this[string name]
    {
        get
        {
            foreach (var (key, value) in _entries) if (key == name) return value;
            return null;
        }
    }
    // Follows a chain of names through nested maps.
    public CubaseAttribute? Path(params string[] names)
    {
        CubaseAttributes? level = this;
        CubaseAttribute? found = null;
        foreach (string name in names)
        {
            found = level?[name];
            if (found is null) return null;
            level = found.Map;
        }
        return found;
    }
}
