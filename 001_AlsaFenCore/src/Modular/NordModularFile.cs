/*
 * Reads patch text into an immutable record of modules, cables, knob assignments, morph
 * assignments, morph values and notes. Parse normalizes line endings and takes the version from
 * the version line. It sends versions starting with 2 to ParseOld, an INI-style reader of
 * [Section] key=value blocks, and all others to ParseDumps, which reads paired [Name]...[/Name]
 * blocks of whitespace-separated integers. ParseOld also passes each module's parameters through
 * Upgrade, which reshapes them by module type using the Old, Flag and P helpers.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace AlsaFen.Core.Modular;

public sealed record NordModularFile(
    string Name,
    string Version,
    int Voices,
    int BendRange,
    IReadOnlyList<NordModularModule> Modules,
    IReadOnlyList<NordModularCable> Cables,
    IReadOnlyList<NordModularKnob> Knobs,
    IReadOnlyList<NordModularMorph> Morphs,
    IReadOnlyList<int> MorphValues,
    string Notes)
{
    /// <summary>
    /// The backreference makes each block end at a closing tag with the same name, and the lazy
    /// Singleline body stops at the first one; the opening tag must be followed directly by a
    /// newline, which the normalization in Parse provides for CRLF and CR files.
    /// </summary>
    private static readonly Regex Section = new(
        @"\[(\w+)\]\n(.*?)\[/\1\]",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// ParseOld gives area 1 to everything it creates, while ParseDumps takes the area from the
    /// number that opens each dump block.
    /// </summary>
    public const int PolyArea = 1;
    public const int CommonArea = 0;
    /// <summary>
    /// Neither parser sets these init-only properties, so a parsed file has Generation 1, Tempo 0,
    /// OctaveShift 0 and no warnings.
    /// </summary>
    public int Generation { get; init; } = 1;
    public double Tempo { get; init; }
    public int OctaveShift { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>
    /// Latin-1 maps each byte to one char, so decoding accepts any byte; the file name without
    /// extension is the default name, which ParseOld replaces when the Header has a Name key.
    /// </summary>
    public static NordModularFile Load(string path) => Parse(File.ReadAllText(path, System.Text.Encoding.Latin1), Path.GetFileNameWithoutExtension(path));

    public static NordModularFile Parse(string text, string name)
    {
        // CRLF is replaced before lone CR so each pair becomes one newline rather than two.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        // Without a version line the group value is empty and the next line throws.
        var version = Regex.Match(text, @"Version=Nord Modular patch ([0-9.]+)").Groups[1].Value;
        if (version.Length == 0) throw new FormatException("Not a Nord Modular patch file.");
        // For example "2.10" goes to ParseOld and "3.03" to ParseDumps.
        return version.StartsWith('2') ? ParseOld(text, name, version) : ParseDumps(text, name, version);
    }

    /// <summary>
    /// Any token that is not an integer makes the whole line yield an empty array rather than null,
    /// so "3 x 5" contributes nothing and callers only need length checks.
    /// </summary>
    private static int[] Numbers(string line)
    {
        var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        var numbers = new int[parts.Length];
        for (var index = 0; index < parts.Length; index++)
            if (!int.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out numbers[index]))
                return [];
        return numbers;
    }

    private static NordModularFile ParseDumps(string text, string name, string version)
    {
        // Module type and position, parameters and names arrive in separate blocks, so each is
        // keyed by (area, index) and joined after all blocks are read.
        var modTypes = new Dictionary<(int Area, int Index), (int Type, int Col, int Row)>();
        var modParams = new Dictionary<(int Area, int Index), int[]>();
        var modNames = new Dictionary<(int Area, int Index), string>();
        var cables = new List<NordModularCable>();
        var knobs = new List<NordModularKnob>();
        var morphs = new List<NordModularMorph>();
        // Defaults kept when blocks are missing: four zero morph values, 1 voice, bend range 2.
        var values = new int[4];
        var voices = 1;
        var bendRange = 2;
        var notes = "";
        foreach (Match match in Section.Matches(text))
        {
            var body = match.Groups[2].Value;
            var lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            switch (match.Groups[1].Value)
            {
                case "Header":
                    foreach (var line in lines)
                    {
                        var numbers = Numbers(line);
                        // Each header line with at least eight numbers overwrites both values, so
                        // the last such line wins.
                        if (numbers is { Length: > 7 }) (bendRange, voices) = (numbers[4], numbers[7]);
                    }
                    continue;
                case "Notes":
                    notes = body.Trim();
                    continue;
                case "KnobMapDump":
                    foreach (var line in lines)
                    {
                        var numbers = Numbers(line);
                        if (numbers != null && numbers.Length >= 4) knobs.Add(new(numbers[0], numbers[1], numbers[2], numbers[3]));
                    }
                    continue;
                case "MorphMapDump":
                    if (lines.Length > 0)
                    {
                        var header = Numbers(lines[0]);
                        // Only the first four numbers of the first line become morph values; a
                        // shorter first line keeps the zero defaults.
                        if (header != null && header.Length >= 4) values = header[..4];
                    }
                    // The remaining lines are flattened into one stream and cut into groups of
                    // five, so a group may span lines and a short tail is dropped: with 12
                    // numbers, groups start at 0 and 5 and the last two are ignored.
                    var numbers2 = lines.Skip(1).SelectMany(Numbers).ToArray();
                    for (var cursor = 0; cursor + 4 < numbers2.Length; cursor += 5)
                        morphs.Add(new(numbers2[cursor], numbers2[cursor + 1], numbers2[cursor + 2], numbers2[cursor + 3], numbers2[cursor + 4]));
                    continue;
            }
            // Every other block, including unknown names, opens with an area number; unknown names
            // then match no case below.
            if (lines.Length == 0) continue;
            var first = lines[0].Split([' ', '\t'], 2, StringSplitOptions.RemoveEmptyEntries);
            if (first.Length == 0 || !int.TryParse(first[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var area)) continue;
            // Text after the area on the first line is the first item, so a first line "1 0 Osc"
            // yields area 1 and item "0 Osc".
            var items = first.Length > 1 ? new[] { first[1].Trim() }.Concat(lines.Skip(1)) : lines.Skip(1);
            foreach (var item in items)
            {
                // Names may contain spaces, so only the first space splits index from name instead
                // of Numbers.
                if (match.Groups[1].Value == "NameDump")
                {
                    var space = item.IndexOf(' ');
                    if (space > 0 && int.TryParse(item[..space], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
                        modNames[(area, index)] = item[(space + 1)..].Trim();
                    continue;
                }
                var numbers = Numbers(item);
                switch (match.Groups[1].Value)
                {
                    // A later entry with the same (area, index) replaces the earlier one.
                    case "ModuleDump" when numbers.Length >= 4:
                        modTypes[(area, numbers[0])] = (numbers[1], numbers[2], numbers[3]);
                        break;
                    case "ParameterDump" when numbers.Length >= 3:
                        // numbers[2] is how many parameters follow the first three numbers; Take
                        // stops early on a shorter line, and numbers[1] is unused.
                        modParams[(area, numbers[0])] = [.. numbers.Skip(3).Take(numbers[2])];
                        break;
                    case "CableDump" when numbers.Length >= 7:
                        // Endpoints are built as in ParseOld, three values each, with the flag
                        // true only when the third value is exactly 1.
                        cables.Add(new(area, numbers[0], new(numbers[1], numbers[2], numbers[3] == 1), new(numbers[4], numbers[5], numbers[6] == 1)));
                        break;
                }
            }
        }
        // Only modules with a ModuleDump entry appear; one without parameters or a name gets an
        // empty list or empty string, and results sort by area, then index.
        var modules = modTypes.Select(e => new NordModularModule(
            e.Key.Area, e.Key.Index, e.Value.Type, e.Value.Col, e.Value.Row,
            modParams.TryGetValue(e.Key, out var p) ? p : [],
            modNames.TryGetValue(e.Key, out var n) ? n : "")).OrderBy(x => x.Area).ThenBy(x => x.Index).ToList();
        return new(name, version, voices, bendRange, modules, cables, knobs, morphs, values, notes);
    }

    /// <summary>
    /// Each length-checked case acts only on the exact old length it expects, while the Flag cases
    /// toggle one entry at any length; unlisted types pass through. Type 106 with 19 entries keeps
    /// 18 and adds six zeros, 24 in all.
    /// </summary>
    static int[] Upgrade(int type, int[] p)
    {
        if (type is 4 or 5)
            return p.Length == 2 ? Old(1, [], ref p) : p;
        if (type == 7)
            return p.Length == 9 ? Old(4, [], ref p) : p;
        if (type == 8)
            return p.Length == 8 ? Old(3, [], ref p) : p;
        if (type == 15)
            return p.Length == 18 ? (int[])[.. p, 0, 0, 0] : p;
        if (type == 14)
            return p.Length == 4 ? Old(2, [], ref p) : p;
        if (type == 24)
            return p.Length == 7 ? Old(2, [], ref p) : p;
        if (type == 26)
            return p.Length == 5 ? Old(2, [], ref p) : p;
        if (type == 51)
            return p.Length == 9 ? Old(0, [], ref p) : p;
        if (type == 80)
            return p.Length == 4 ? Old(2, [], ref p) : p;
        if (type == 85)
            return Flag(4, ref p);
        if (type == 88)
            return p.Length == 2 ? Old(0, [], ref p) : p;
        if (type == 92)
            return p.Length == 6 ? Old(5, [], ref p) : p;
        if (type == 79)
            return p.Length == 5 ? Old(0, [], ref p) : p;
        if (type == 90 || type == 91)
            return p.Length == 18 ? (int[])[.. p, 0, 0, 0] : p;
        if (type == 107)
            return p.Length == 9 ? (int[])[.. p, 0] : p;
        if (type == 9)
            return Flag(5, ref p);
        if (type == 10)
            return Flag(4, ref p);
        if (type is >= 11 and <= 13)
            return Flag(3, ref p);
        if (type == 106)
            return p.Length == 19 ? (int[])[.. p.Take(18), 0, 0, 0, 0, 0, 0] : p;
        return p;
    }

    /// <summary>
    /// The array is passed by ref but only read.
    /// </summary>
    private static int P(int i, ref int[] p) => i < p.Length ? p[i] : 0;          // missing ⇒ 0

    /// <summary>
    /// Lowers the entry at 'at' by one, not below 0, appends rest, then appends 1 if the original
    /// entry was 0 and 0 otherwise: at 1, [5,3] becomes [5,2,0] and [5,0] becomes [5,0,1]. A
    /// shorter list is first padded with 1s, but P reads the missing slot as 0, so it ends 0 with a
    /// 1 appended.
    /// </summary>
    private static int[] Old(int at, int[] rest, ref int[] p)
    {
        var list = p.ToList();
        while (list.Count <= at) list.Add(1);
        list[at] = Math.Max(0, P(at, ref p) - 1);
        list.AddRange(rest);
        list.Add(P(at, ref p) == 0 ? 1 : 0);
        return list.ToArray();
    }

    /// <summary>
    /// Works on a copy; the entry becomes 1 if it was 0 and 0 for any other value, so 2 becomes 0,
    /// and an index past the end changes nothing.
    /// </summary>
    private static int[] Flag(int at, ref int[] p)
    {
        var q = (int[])p.Clone();
        if (at < q.Length) q[at] = q[at] == 0 ? 1 : 0;
        return q;
    }

    private static NordModularFile ParseOld(string text, string name, string version)
    {
        // Sections keep file order, and duplicate section names remain separate entries.
        var sections = new List<(string Name, Dictionary<string, string> Keys)>();
        Dictionary<string, string>? current = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Lines before the first header are ignored, as are lines without '=' or starting with
            // it; a repeated key keeps its last value.
            if (line.StartsWith('[') && line.EndsWith(']'))
                sections.Add((line[1..^1], current = new Dictionary<string, string>(StringComparer.Ordinal)));
            else if (current != null && line.IndexOf('=') is var split and > 0)
                current[line[..split]] = line[(split + 1)..];
        }
        // A missing Header yields a default tuple with null Keys, replaced by an empty dictionary
        // so lookups fall back.
        var header = sections.FirstOrDefault(s => s.Name == "Header").Keys ?? new Dictionary<string, string>();
        var modules = new List<NordModularModule>();
        var cables = new List<NordModularCable>();
        var knobs = new List<NordModularKnob>();
        var morphs = new List<NordModularMorph>();
        var values = new int[4];
        // Knob slots 0 to 31 with an M key become knobs, with P defaulting to 0.
        foreach (var (sectionName, keys) in sections)
        {
            if (sectionName.StartsWith("Module ", StringComparison.Ordinal) && int.TryParse(sectionName[7..], CultureInfo.InvariantCulture, out var index))
            {
                // Reads P0 up to the count of P-digit keys, so gaps shift the range: keys P0 and
                // P2 give [P0, 0] and P2 is not read.
                var paramCount = keys.Keys.Count(k => k.StartsWith('P') && k.Length > 1 && char.IsDigit(k[1]));
                var param = Enumerable.Range(0, paramCount).Select(i => Val(keys, $"P{i}")).ToArray();
                // A type 6 section is not a module; its first four parameters become the morph
                // values, and a later one overwrites them.
                if (Val(keys, "Type") == 6) { for (var j = 0; j < Math.Min(4, param.Length); j++) values[j] = param[j]; continue; }
                // BP0's 32 bits are appended least significant first, giving 36 parameters: BP0=5
                // appends 1,0,1 then 29 zeros.
                if (Val(keys, "Type") == 17 && param.Length == 4 && keys.ContainsKey("BP0"))
                {
                    var bits = (uint)Val(keys, "BP0");
                    var note = new List<int>(param);
                    note.AddRange(Enumerable.Range(0, 32).Select(k => (int)((bits >> k) & 1)));
                    param = note.ToArray();
                }
                modules.Add(new(1, index, Val(keys, "Type"), Val(keys, "Col"), Val(keys, "Row"), Upgrade(Val(keys, "Type"), param), keys.GetValueOrDefault("Name", "")));
                // A cable is made only when the matching Ih value is a non-negative integer; this
                // module and the Im suffix form the second endpoint.
                foreach (var key in keys.Keys.Where(k => k.StartsWith("Im", StringComparison.Ordinal)))
                    if (int.TryParse(key[2..], CultureInfo.InvariantCulture, out var connector))
                    {
                        // Ih's low six bits and a flag for values of 0x40 or more go to the first
                        // endpoint, so 0x45 gives 5 with the flag set.
                        var end2 = Val(keys, $"Ih{connector}", -1);
                        if (end2 >= 0)
                            cables.Add(new(1, Val(keys, $"Ic{connector}"), new(Val(keys, key), end2 & 0x3F, end2 >= 0x40), new(index, connector, false)));
                    }
            }
            else if (sectionName == "Knobs")
                for (var knob = 0; knob < 32; knob++)
                    if (keys.ContainsKey($"M{knob}")) knobs.Add(new(1, Val(keys, $"M{knob}"), Val(keys, $"P{knob}"), knob));
            if (sectionName == "Morphs")
                for (var slot = 0; slot < 64; slot++)
                    if (keys.ContainsKey($"M{slot}"))
                    {
                        // D is read as an unsigned byte and mapped to a signed delta, so 200
                        // becomes -56 and 127 stays 127.
                        var delta = Val(keys, $"D{slot}");
                        morphs.Add(new(1, Val(keys, $"M{slot}"), Val(keys, $"P{slot}"), Val(keys, $"G{slot}"), delta > 127 ? delta - 256 : delta));
                    }
        }
        var notesSection = sections.FirstOrDefault(s => s.Name == "Notes").Keys;
        // Note lines L0 to L(Count-1) are joined, with missing lines empty and a missing Count
        // giving no text.
        var noteText = notesSection == null ? "" : string.Join('\n', Enumerable.Range(0, Val(notesSection, "Count"))
            .Select(i => notesSection.GetValueOrDefault($"L{i}", "")));
        // Modules sort by index alone because all share area 1.
        return new(header.GetValueOrDefault("Name", name), version, Val(header, "Voices", 1), Val(header, "BendRange", 2),
            modules.OrderBy(m => m.Index).ToList(), cables, knobs, morphs, values, noteText.Trim());
    }

    /// <summary>
    /// An absent key and a non-integer value both give the fallback.
    /// </summary>
    internal static int Val(Dictionary<string, string> keys, string key, int fallback = 0) =>
        keys.TryGetValue(key, out var value) && int.TryParse(value, CultureInfo.InvariantCulture, out var n) ? n : fallback;
}
