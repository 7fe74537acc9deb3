namespace AlsaFen.Core.Interchange;

/// <summary>
/// A reference inside an archive: objects repeat as an index into a table that resets per archive,
/// and a nested archive restarts at 1.
/// </summary>
internal readonly record struct BitwigRef(uint Index);

/// <summary>An object plus the port it sits at.</summary>
internal sealed record BitwigLink(object? Target, string Port);

/// <summary>
/// One object: a class number and an ordered list of numbered fields. A body can repeat a field id
/// and sometimes plainly relies on order, so lookups return the first occurrence and <see cref="Fields"/>
/// keeps the whole list for anything that wants to see it.
/// </summary>
internal sealed class BitwigObject(uint classId, List<BitwigObject> table)
{
    public uint Class { get; } = classId;

    public List<(uint Field, object? Value)> Fields { get; } = [];

    public object? Raw(uint field)
    {
        foreach (var (f, value) in Fields)
            if (f == field) return value;
        // Returns null for an absent field, which cannot be told apart from a field stored as
        // null.
        return default;
    }

    public BitwigObject? Resolve(object? value) => value switch
    {
        BitwigObject o                          => o,
        BitwigRef r when r.Index is >= 1 and var i && i <= table.Count => table[(int)i - 1],
        BitwigLink l                            => Resolve(l.Target),
        _                                       => null,
    };

    public BitwigObject? Obj(uint field) => Resolve(Raw(field));
    public string? Str(uint field)         => Raw(field) as string;
    public bool? Bool(uint field)          => Raw(field) as bool?;
    /// <summary>
    /// NaN and infinities come back as null. Integer fields are widened, so type 1, 2 and 3 values
    /// also count as numbers.
    /// </summary>
    public double? Num(uint field)         => Raw(field) switch { double d and var _ when double.IsFinite(d) => d, int i => i, _ => null };
    public int? Int(uint field)            => Raw(field) is int i ? i : null;
    /// <summary>
    /// Reinterprets the bits, so a stored -1 comes back as 0xFFFFFFFF.
    /// </summary>
    public uint? Hex(uint field)           => Raw(field) is int i ? (uint)i : null;

    public float[]? Color(uint field) => Raw(field) as float[];

    /// <summary>A stream: each element is an object; absent slots are skipped.</summary>
    public IEnumerable<BitwigObject> List(uint field)
    {
        // A field of any other shape yields nothing rather than throwing.
        if (Raw(field) is not List<object?> stream) yield break;
        foreach (var value in stream)
            if (Resolve(value) is { } resolved) yield return resolved;
    }

    /// <summary>The ordered key–value pairs of a dictionary field, values already resolved.</summary>
    public IEnumerable<(string Key, BitwigObject Value)> Map(uint field)
    {
        if (Raw(field) is not List<KeyValuePair<string, object?>> entries) yield break;
        foreach (var (key, value) in entries)
            if (Resolve(value) is { } resolved) yield return (key, resolved);
    }

    /// <summary>Every object this one refers to, by whatever route the encoding uses.</summary>
    public IEnumerable<BitwigObject> Children()
    {
        foreach (var (_, value) in Fields)
            switch (value)
            {
                case BitwigObject o: yield return o; break;
                case BitwigLink l when l.Target is BitwigObject o: yield return o; break;
                // Only inline objects are yielded; references are not followed, so each object
                // appears where it is written in the file.
                case List<object?> items: foreach (var i in items.OfType<BitwigObject>()) yield return i; break;
                case List<KeyValuePair<string, object?>> map: foreach (var i in map.Select(p => p.Value).OfType<BitwigObject>()) yield return i; break;
            }
    }
}
