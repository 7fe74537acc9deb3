/*
 * Reads a property list from bytes into plain .NET values, choosing a binary reader when the data
 * starts with the "bplist00" header and an XML reader otherwise. Both readers walk the tree
 * recursively. Dictionaries become string-keyed Dictionary objects with ordinal comparison, arrays
 * become List<object?>, integers become long, reals become double, and data becomes byte[]. XML
 * dates stay as text, while binary dates stay as a raw double. Both readers share the MaxDepth
 * limit, and the binary reader also counts every object it visits against MaxObjects. Bad input
 * ends in a FormatException.
 */
namespace AlsaFen.Core.Interchange;

using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Xml and binary property lists read into plain .NET values. Strings, booleans,
/// numbers, dates and data are read directly. Turning a date or a keyed archive into
/// something worth keeping is the reader's job.
/// </summary>
public static class PropertyList
{
    /// <summary>
    /// The root is depth 0 and each container adds one, so 65 levels are accepted and a 66th
    /// throws.
    /// </summary>
    private const int MaxDepth = 64;
    /// <summary>
    /// Every visit counts, including repeat visits to an object that several references share, so
    /// this bounds total work rather than distinct objects.
    /// </summary>
    private const int MaxObjects = 4_000_000;

    public static object? Parse(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Anything without the exact eight-byte header goes to the XML path, so empty input fails
        // there as invalid XML.
        return data.AsSpan().StartsWith("bplist00"u8)
            ? new Binary(data).Read()
            : ParseXml(data);
    }

    /// <summary>
    /// The root as a dictionary, or a <see cref="FormatException"/> when it is something else.
    /// </summary>
    public static Dictionary<string, object?> ParseDictionary(byte[] data) =>
        Parse(data) as Dictionary<string, object?> ?? throw new FormatException("The property list is not a dictionary.");

    private static object? ParseXml(byte[] data)
    {
        // A DOCTYPE is skipped rather than rejected, and with no resolver nothing external is
        // loaded.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        XDocument document;
        try
        {
            using var stream = new MemoryStream(data);
            using var reader = XmlReader.Create(stream, settings);
            document = XDocument.Load(reader);
        }
        catch (XmlException exception)
        {
            throw new FormatException("The property list is not valid XML.", exception);
        }

        // Only the local name is checked, so any namespace passes; the first child element is the
        // value and later siblings are ignored.
        var root = document.Root is { Name.LocalName: "plist" } plist
            ? plist.Elements().FirstOrDefault()
            : null;
        return root is null ? throw new FormatException("The XML has no property list.") : XmlValue(root, 0);
    }

    private static object? XmlValue(XElement element, int depth)
    {
        if (depth > MaxDepth)
            throw new FormatException("The property list is nested too deeply.");

        switch (element.Name.LocalName)
        {
            case "dict":
                var dictionary = new Dictionary<string, object?>(StringComparer.Ordinal);
                // A key pairs with the next non-key element. A key followed by another key is
                // replaced, a value with no pending key is dropped, a trailing key is dropped, and
                // a repeated key keeps its last value.
                string? key = null;
                foreach (var child in element.Elements())
                {
                    if (child.Name.LocalName == "key")
                    {
                        key = child.Value;
                        continue;
                    }
                    if (key is null)
                        continue;
                    dictionary[key] = XmlValue(child, depth + 1);
                    key = null;
                }
                return dictionary;

            case "array":
                return element.Elements().Select(child => XmlValue(child, depth + 1)).ToList();

            // Dates are left as their text; turning them into a date type is up to the caller.
            case "date":
            case "string":
                return element.Value;

            case "integer":
                // The text is trimmed first, and a number outside the long range fails the parse
                // and throws.
                return long.TryParse(element.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                    ? (object)number
                    : throw new FormatException("Bad integer in the property list.");

            case "real":
                return double.TryParse(element.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var real)
                    ? (object)real
                    : throw new FormatException("Bad real in the property list.");

            case "true":
                return true;

            case "false":
                return false;

            case "data":
                try
                {
                    // Whitespace is removed before decoding because encoded data may be wrapped
                    // across lines and indented.
                    return Convert.FromBase64String(string.Concat(element.Value.Where(c => !char.IsWhiteSpace(c))));
                }
                catch (FormatException exception)
                {
                    throw new FormatException("Bad data in the property list.", exception);
                }

            // An unknown element yields null, even when it sits inside an array or a dictionary.
            default:
                return null;
        }
    }

    /// <summary>
    /// The constructor checks the trailer and loads the offset table, so Read can then resolve the
    /// top object through it.
    /// </summary>
    private sealed class Binary
    {
        private readonly byte[] _d;
        private readonly long[] _offsets;
        private readonly int _refSize;
        private readonly long _top;
        private int _objects;

        public Binary(byte[] data)
        {
            _d = data;
            if (data.Length < 40)
                throw new FormatException("The binary property list is too short.");

            // The trailer is the last 32 bytes: 6 unused bytes, the two sizes, then three
            // 64 bit numbers.
            var t = data.Length - 32;
            var offsetSize = data[t + 6];
            _refSize = data[t + 7];
            var count = BigEndian(t + 8, 8);
            _top = BigEndian(t + 16, 8);
            var tableAt = BigEndian(t + 24, 8);
            // For example, in a 100-byte file t is 68, so a table with count 3 and offsetSize 2 at
            // 64 ends at 70 and is rejected. Keeping count at or below the file length bounds the
            // offset array allocation.
            if (offsetSize is < 1 or > 8 || _refSize is < 1 or > 8 || count is < 1 || count > data.Length ||
                _top < 0 || _top >= count || tableAt < 8 || tableAt > t || tableAt + count * offsetSize > t)
                throw new FormatException("The binary property list has a bad trailer.");

            _offsets = new long[count];
            for (var i = 0; i < count; i++)
            {
                _offsets[i] = BigEndian((int)tableAt + i * offsetSize, offsetSize);
                // Offsets must point between the 8-byte header and the trailer; values read with
                // the top bit set come out negative and fail here too.
                if (_offsets[i] is < 8 || _offsets[i] >= t)
                    throw new FormatException("The binary property list has a bad offset.");
            }
        }

        public object? Read() => Value(_top, 0);

        private long BigEndian(int at, int size)
        {
            // The sum is taken as long so a large position cannot wrap past the check.
            if (at < 0 || at + (long)size > _d.Length)
                throw new FormatException("The binary property list ends early.");
            long value = 0;
            // The bytes are combined most significant first, so 01 02 gives 258.
            for (var i = 0; i < size; i++)
                value = (value << 8) | _d[at + i];
            return value;
        }

        private object? Value(long index, int depth)
        {
            if (index < 0 || index >= _offsets.Length)
                throw new FormatException("The binary property list has a bad reference.");
            if (depth > MaxDepth)
                throw new FormatException("The property list is nested too deeply.");
            if (++_objects > MaxObjects)
                throw new FormatException("The property list has too many objects.");

            // The marker byte holds the object kind in its high nibble and a size or subtype in
            // its low nibble.
            int at = (int)_offsets[index], kind = _d[at] >> 4, info = _d[at] & 0x0F;
            switch (kind)
            {
                case 0x0:
                    // 0x08 is false and 0x09 is true; every other singleton, including 0x00,
                    // becomes null.
                    return info == 8 ? (object)false : info == 9 ? true : null;
                case 0x1:
                    // The integer is 2^info bytes wide: info 0 reads one byte and info 3 reads
                    // eight.
                    return BigEndian(at + 1, 1 << info);
                case 0x2:
                    return info == 2
                        ? (object)(double)BitConverter.Int32BitsToSingle((int)BigEndian(at + 1, 4))
                        : info == 3 ? BitConverter.Int64BitsToDouble(BigEndian(at + 1, 8))
                        : throw new FormatException("Unsupported real in the property list.");
                case 0x3:
                    // The date is returned as its raw double and is not converted.
                    return BitConverter.Int64BitsToDouble(BigEndian(at + 1, 8));
                case 0x4:
                {
                    var (size, start) = Sized(at, info);
                    Check(start, size);
                    // The bytes are copied, so the result does not share storage with the input
                    // array.
                    return _d.AsSpan(start, size).ToArray();
                }
                case 0x5:
                {
                    var (size, start) = Sized(at, info);
                    Check(start, size);
                    return Encoding.ASCII.GetString(_d, start, size);
                }
                case 0x6:
                {
                    var (size, start) = Sized(at, info);
                    // The count is in UTF-16 code units, so the byte length is twice the count.
                    Check(start, size * 2L);
                    return Encoding.BigEndianUnicode.GetString(_d, start, size * 2);
                }
                case 0x8:
                    // A UID is info+1 bytes and comes back as a long, which cannot be told apart
                    // from an integer.
                    return BigEndian(at + 1, info + 1);
                case 0xA:
                {
                    var (size, start) = Sized(at, info);
                    Check(start, size * (long)_refSize);
                    var list = new List<object?>(size);
                    for (var i = 0; i < size; i++)
                        list.Add(Value(BigEndian(start + i * _refSize, _refSize), depth + 1));
                    return list;
                }
                case 0xD:
                {
                    var (size, start) = Sized(at, info);
                    // All the key references come first and then all the value references, so with
                    // size 2 and refSize 1 the keys sit at start and start+1 and the values at
                    // start+2 and start+3.
                    Check(start, 2L * size * _refSize);
                    var dictionary = new Dictionary<string, object?>(size, StringComparer.Ordinal);
                    for (var i = 0; i < size; i++)
                    {
                        var key = Value(BigEndian(start + i * _refSize, _refSize), depth + 1) as string
                                  ?? throw new FormatException("A property list key is not a string.");
                        // A repeated key keeps the last value read.
                        dictionary[key] = Value(BigEndian(start + (size + i) * _refSize, _refSize), depth + 1);
                    }
                    return dictionary;
                }
                default:
                    // Any kind not handled above, sets among them, throws.
                    throw new FormatException("Unknown object in the property list.");
            }
        }

        private void Check(int at, long size)
        {
            // The size is a long so that at + size cannot overflow.
            if (at < 0 || size < 0 || at + size > _d.Length)
                throw new FormatException("The binary property list ends early.");
        }

        private (int Size, int Start) Sized(int at, int info)
        {
            // A low nibble below 15 is itself the count, and the content starts right after the
            // marker.
            if (info != 0x0F)
                return (info, at + 1);

            Check(at + 1, 1);
            var marker = _d[at + 1];
            // With 15, an integer object follows and carries the count. For example, 0x5F 0x10
            // 0x14 gives a length of 20 with the content starting at at + 3.
            if (marker >> 4 != 0x1)
                throw new FormatException("Bad length in the property list.");
            var size = 1 << (marker & 0x0F);
            var length = BigEndian(at + 2, size);
            if (length is < 0 or > int.MaxValue)
                throw new FormatException("Bad length in the property list.");
            return ((int)length, at + 2 + size);
        }
    }
}
