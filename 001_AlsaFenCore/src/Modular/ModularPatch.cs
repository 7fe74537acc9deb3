using System.Collections.Immutable;
using System.Globalization;
using System.Text;

namespace AlsaFen.Core.Modular;

/// <summary>
/// Describes a small instrument: modules, knobs, cables, sample files, and macro
/// assignments. A patch is data, not presentation — the device only needs this to build and run
/// the graph, so kits and generated instruments are just patches.
/// </summary>
public sealed record ModularPatch(
    ImmutableList<ModularModule> Modules,
    ImmutableList<ModularCable> Cables)
{
    /// <summary>Maximum modules a patch may hold.</summary>
    public const int MaxModules = 256;

    /// <summary>Maximum device parameter slots a patch may expose.</summary>
    public const int MaxExposed = 64;

    public static readonly ModularPatch Empty = new([], []);

    public ImmutableList<ModularAssign> Assigns { init; get; } = [];
    public ImmutableList<ModularExposed> Exposed { init; get; } = [];

    /// <summary>The slot a module parameter is exposed at, or <c>null</c>.</summary>
    public ModularExposed? FindExposed(int module, string param) =>
        Exposed.FirstOrDefault(e => e.Module == module && e.Param == param);

    /// <summary>
    /// Ids are never reused while a higher id exists: removing the top module frees its id, but
    /// removing a lower one leaves a gap. For ids {1, 4, 7} the next id is 8.
    /// </summary>
    public int NextId => Modules.Count == 0 ? 1 : Modules.Max(m => m.Id) + 1;
    public ModularModule? Find(int id) => Modules.FirstOrDefault(m => m.Id == id);

    /// <summary>
    /// The text form of the patch. One line per item. Values are written in the invariant
    /// culture and round-trip.
    /// </summary>
    public string ToText()
    {
        var b = new StringBuilder();
        foreach (var m in Modules)
        {
            // Positions keep at most two decimals, so 12.345 is saved as 12.35 and does not
            // round-trip exactly, unlike params, cables and assigns, which use "R".
            b.Append(CultureInfo.InvariantCulture, $"m {m.Id} {m.Type} {m.X:0.##} {m.Y:0.##}");
            // Params are written in ordinal key order so equal patches give identical text, which
            // ContentEquals depends on.
            foreach (var (param, value) in m.Params.OrderBy(p => p.Key, StringComparer.Ordinal))
                b.Append(CultureInfo.InvariantCulture, $" {param}={value:R}");
            // The file is percent-escaped so a path holding spaces or '=' stays one token; Parse
            // splits lines on spaces and keys on the first '='.
            if (m.File is { Length: > 0 } file)
                b.Append(" file=").Append(Uri.EscapeDataString(file));
            if (m.Post) b.Append(" post=1");
            b.Append('\n');
        }
        foreach (var c in Cables)
            b.Append(CultureInfo.InvariantCulture, $"c {c.From} {c.Output} {c.To} {c.Input} {c.Amount:R}\n");
        foreach (var a in Assigns)
            b.Append(CultureInfo.InvariantCulture, $"a {a.Macro} {a.Module} {a.Param} {a.Min:R} {a.Max:R} {AssignSpec(a).Curve}\n");
        // Exposed slots are written in slot order, not list order, so two patches that exposed
        // knobs in a different sequence still compare equal.
        foreach (var e in Exposed.OrderBy(e => e.Slot))
            b.Append(CultureInfo.InvariantCulture, $"x {e.Slot} {e.Module} {e.Param} {ExposedSpec(e).Curve}\n");
        return b.ToString();
    }

    public byte[]? ToState() => System.Text.Encoding.UTF8.GetBytes(ToText());

    public static ModularPatch FromState(byte[]? state) =>
        state is null ? Empty : Parse(System.Text.Encoding.UTF8.GetString(state));

    public static ModularPatch Parse(string text)
    {
        static double Number(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        var modules = ImmutableList.CreateBuilder<ModularModule>();
        var cables = ImmutableList.CreateBuilder<ModularCable>();
        var assigns = ImmutableList.CreateBuilder<ModularAssign>();
        var exposed = ImmutableList.CreateBuilder<ModularExposed>();
        // Lines are split on '\n' only; Trim removes a trailing '\r', so CRLF text also parses.
        foreach (var raw in text.Split('\n'))
        {
            var p = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with '#' are skipped. Any other line that is not a
            // known tag with enough fields throws.
            if (p.Length == 0 || p[0].StartsWith('#')) continue;
            if (p[0] == "m" && p.Length >= 5)
            {
                // A module of a type the catalog does not know fails the whole load rather than
                // being dropped.
                var spec = ModularCatalog.Find(p[2])
                           ?? throw new FormatException($"Unknown module type {p[2]}.");
                var builder = ImmutableDictionary.CreateBuilder<string, double>();
                string? file = null;
                var post = false;
                foreach (var kv in p.Skip(5))
                {
                    var eq = kv.IndexOf('=');
                    // A token with no '=' or starting with '=' throws, so a stray word after the
                    // position is an error.
                    if (eq <= 0) throw new FormatException($"Bad parameter {kv}.");
                    var key = kv[..eq];
                    if (key == "file") { file = Uri.UnescapeDataString(kv[(eq + 1)..]); continue; }
                    // Any post value other than "0" counts as on.
                    if (key == "post") { post = kv[(eq + 1)..] != "0"; continue; }
                    var param = spec.Params.FirstOrDefault(q => q.Id == key);
                    // Parameters the module type does not declare are dropped silently, and stored
                    // values are clamped to the declared range, so out-of-range text loads as the
                    // nearest bound.
                    if (param is null) continue;
                    builder[key] = Math.Clamp(Number(kv[(eq + 1)..]), param.Min, param.Max);
                }
                modules.Add(new ModularModule(int.Parse(p[1], CultureInfo.InvariantCulture),
                    spec.Type, Number(p[3]), Number(p[4])) { Params = builder.ToImmutable(), File = file, Post = post });
            }
            else if (p[0] == "a" && p.Length >= 6)
                assigns.Add(new ModularAssign(int.Parse(p[1], CultureInfo.InvariantCulture),
                    int.Parse(p[2], CultureInfo.InvariantCulture), p[3], Number(p[4]), Number(p[5])));
            else if (p[0] == "x" && p.Length >= 5)
                exposed.Add(new ModularExposed(int.Parse(p[1], CultureInfo.InvariantCulture),
                    int.Parse(p[2], CultureInfo.InvariantCulture), p[3]));
            else if (p[0] == "c" && p.Length >= 6)
                cables.Add(new ModularCable(int.Parse(p[1], CultureInfo.InvariantCulture),
                    int.Parse(p[2], CultureInfo.InvariantCulture), int.Parse(p[3], CultureInfo.InvariantCulture),
                    int.Parse(p[4], CultureInfo.InvariantCulture), Number(p[5])));
            else
                throw new FormatException($"Bad patch line: {raw}");
        }
        // Everything parsed is checked once at the end, so references may appear in any line
        // order; a cable line may come before its modules.
        return new ModularPatch(modules.ToImmutable(), cables.ToImmutable())
            { Assigns = assigns.ToImmutable(), Exposed = exposed.ToImmutable() }.Validated();
    }

    /// <summary>The knob a macro drives.</summary>
    public ModularParamSpec AssignSpec(ModularAssign a) =>
        (Find(a.Module) ?? throw new ArgumentException($"Macro assignment to missing module {a.Module}."))
            .Spec.Params.FirstOrDefault(p => p.Id == a.Param)
        ?? throw new ArgumentException($"Macro assignment to missing parameter {a.Param}.");

    /// <summary>The module knob an exposed slot drives.</summary>
    public ModularParamSpec ExposedSpec(ModularExposed e) =>
        (Find(e.Module) ?? throw new ArgumentException($"Exposed knob of missing module {e.Module}."))
            .Spec.Params.FirstOrDefault(p => p.Id == e.Param)
        ?? throw new ArgumentException($"Exposed knob {e.Param} does not exist.");

    public ModularPatch Validated()
    {
        if (Modules.Count > MaxModules)
            throw new ArgumentException($"A patch holds at most {MaxModules} modules.");
        // Ids must be positive because Paste and NextId count upward from 1.
        if (Modules.Select(m => m.Id).Distinct().Count() != Modules.Count || Modules.Any(m => m.Id <= 0))
            throw new ArgumentException("Module ids must be unique and positive.");
        foreach (var cable in Cables)
        {
            var from = Find(cable.From) ?? throw new ArgumentException($"Cable from missing module {cable.From}.");
            var to = Find(cable.To) ?? throw new ArgumentException($"Cable to missing module {cable.To}.");
            if (cable.Output < 0 || cable.Output >= from.Spec.Outputs.Count ||
                cable.Input < 0 || cable.Input >= to.Spec.Inputs.Count)
                throw new ArgumentException("Cable port does not exist.");
            // The bound also rejects NaN and infinities, which Abs alone would let through.
            if (!double.IsFinite(cable.Amount) || Math.Abs(cable.Amount) > 1000)
                throw new ArgumentException("Cable amount must be within ±1000.");
        }
        foreach (var a in Assigns)
        {
            _ = Find(a.Module) ?? throw new ArgumentException($"Macro assignment to missing module {a.Module}.");
            // Macros are numbered 1 to 8. Min and Max are not checked against each other or the
            // parameter range here; AssignMacro clamps them, but parsed text is not clamped.
            if (a.Macro is < 1 or > 8 || Find(a.Module)!.Spec.Params.All(p => p.Id != a.Param) ||
                !double.IsFinite(a.Min) || !double.IsFinite(a.Max))
                throw new ArgumentException("Invalid macro assignment.");
        }
        // Slots run 1..MaxExposed, each slot and each (module, param) pair appears at most once.
        if (Exposed.Any(e => e.Slot is < 1 or > MaxExposed)
            || Exposed.Select(e => e.Slot).Distinct().Count() != Exposed.Count
            || Exposed.Select(e => (e.Module, e.Param)).Distinct().Count() != Exposed.Count)
            throw new ArgumentException("Invalid exposed knob.");
        foreach (var e in Exposed)
        {
            // Called only for its throw when the module or parameter does not exist.
            ExposedSpec(e);
            // A knob may be exposed or macro-assigned, never both, so its value has a single
            // owner.
            if (Assigns.Any(a => a.Module == e.Module && a.Param == e.Param))
                throw new ArgumentException("A knob follows either a macro or its device parameter.");
        }
        return this;
    }

    public ModularPatch AddModule(string type, double x, double y, out int id)
    {
        var spec = ModularCatalog.Find(type) ?? throw new ArgumentException($"Unknown module type {type}.");
        id = NextId;
        // Validation here enforces MaxModules; the 257th add throws.
        return (this with { Modules = Modules.Add(new ModularModule(id, spec.Type, x, y)) }).Validated();
    }

    /// <summary>
    /// Removes everything that references the module, so the result stays valid without a Validated
    /// call.
    /// </summary>
    public ModularPatch RemoveModule(int id) => this with
    {
        Modules = Modules.RemoveAll(m => m.Id == id),
        Cables = Cables.RemoveAll(c => c.From == id || c.To == id),
        Assigns = Assigns.RemoveAll(a => a.Module == id),
        Exposed = Exposed.RemoveAll(e => e.Module == id)
    };

    /// <summary>
    /// Gives a module parameter a device slot, so the host shows and automates it directly.
    /// Exposing an already-exposed knob is a no-op returning its slot; a knob driven by a macro
    /// must be freed first, so its parameter keeps one live owner — the same invariant the macro
    /// mapping API relies on.
    /// </summary>
    public ModularPatch Expose(int module, string param, out int slot)
    {
        var target = Find(module) ?? throw new ArgumentException($"No module {module}.");
        var spec = target.Spec.Params.FirstOrDefault(p => p.Id == param)
                   ?? throw new ArgumentException($"{target.Spec.Name} has no parameter {param}.");
        // Returns before the macro check, so an existing slot is reported even though validation
        // already forbids the combination.
        if (FindExposed(module, param) is { } existing) { slot = existing.Slot; return this; }

        var owner = Assigns.FirstOrDefault(a => a.Module == module && a.Param == param);
        if (owner is not null)
            throw new ArgumentException($"{target.Spec.Name} · {spec.Name} follows Macro {owner.Macro}; " +
                                        "automate or map the macro instead.");
        var used = Exposed.Select(e => e.Slot).ToHashSet();
        // The lowest free slot is taken. 0 cannot be a real slot, so it signals that all 64 are
        // used.
        slot = Enumerable.Range(1, MaxExposed).FirstOrDefault(s => !used.Contains(s));
        if (slot == 0) throw new ArgumentException($"All {MaxExposed} device parameters are in use; free one first.");
        return (this with { Exposed = Exposed.Add(new ModularExposed(slot, module, param)) }).Validated();
    }

    /// <summary>Frees a module parameter's device slot.</summary>
    public ModularPatch Unexpose(int module, string param) =>
        this with { Exposed = Exposed.RemoveAll(e => e.Module == module && e.Param == param) };

    /// <summary>Maps a device macro knob onto a module parameter; the range defaults to the parameter's.</summary>
    public ModularPatch AssignMacro(int macro, int module, string param, double? min = null, double? max = null)
    {
        var target = Find(module) ?? throw new ArgumentException($"No module {module}.");
        var spec = target.Spec.Params.FirstOrDefault(p => p.Id == param)
                   ?? throw new ArgumentException($"No parameter {param}.");
        // One live owner per knob: a host endpoint follows the macro permanently,
        // so a second mapping to the same parameter would be overwritten every block.
        if (FindExposed(module, param) is { } exposed)
            throw new ArgumentException($"{spec.Name} is device parameter {exposed.ParamId}; map that parameter with Macro Rack instead.");
        return (this with
        {
            Assigns = Assigns.RemoveAll(a => a.Module == module && a.Param == param)
                .Add(new ModularAssign(macro, module, param,
                    Math.Clamp(min ?? spec.Min, spec.Min, spec.Max), Math.Clamp(max ?? spec.Max, spec.Min, spec.Max)))
        }).Validated();
    }

    public ModularPatch UnassignMacro(int module, string param) =>
        this with { Assigns = Assigns.RemoveAll(a => a.Module == module && a.Param == param) };

    /// <summary>Sets a sample module's file.</summary>
    public ModularPatch SetFile(int id, string path) => Replace(id, m =>
        m.Type != "sample"
            ? throw new ArgumentException("Only Sample modules take a file.")
            : m with { File = path });

    /// <summary>
    /// Duplicates the selected modules (and every cable wholly inside the selection, plus macro
    /// assignments) as a pasted copy offset by (dx, dy). The new ids are returned so the UI
    /// can select the copy.
    /// </summary>
    public ModularPatch Duplicate(IReadOnlyCollection<int> ids, double dx, double dy, out IReadOnlyList<int> created) =>
        Paste(Extract(ids), dx, dy, out created);

    /// <summary>
    /// Pastes a self-contained clipboard: ids are remapped fresh, positions offset, cables and
    /// assignments inside the clipboard preserved.
    /// </summary>
    public ModularPatch Paste(ModularPatch clip, double dx, double dy, out IReadOnlyList<int> created)
    {
        var map = new Dictionary<int, int>();
        var next = NextId;
        // Adds one at a time to an immutable list; despite the name, each Add returns a new list.
        var moduleBuilder = Modules;
        foreach (var m in clip.Modules)
        {
            // Keys are clip ids, so clip ids must be unique, or later modules overwrite the
            // mapping of earlier ones.
            map[m.Id] = next;
            // Ids are assigned consecutively from NextId, so no pasted id collides with an
            // existing one. Offsets are floored at 0 so a copy never lands at a negative position.
            moduleBuilder = moduleBuilder.Add(m with { Id = next++, X = Math.Max(0, m.X + dx), Y = Math.Max(0, m.Y + dy) });
        }
        // Cables touching a module outside the clipboard are dropped, since their endpoints have
        // no new id.
        var cables = Cables.AddRange(clip.Cables.Where(c => map.ContainsKey(c.From) && map.ContainsKey(c.To))
            .Select(c => c with { From = map[c.From], To = map[c.To] }));
        // Exposed slots are not copied: a pasted knob starts unexposed, since slots must stay
        // unique.
        var assigns = Assigns.AddRange(clip.Assigns.Where(a => map.ContainsKey(a.Module))
            .Select(a => a with { Module = map[a.Module] }));
        // Dictionary value order is not guaranteed by the API to match paste order.
        created = [.. map.Values];
        // Validation rejects the paste if it would exceed MaxModules, leaving this patch
        // unchanged.
        return (this with { Modules = moduleBuilder, Cables = cables, Assigns = assigns }).Validated();
    }

    /// <summary>
    /// The clipboard form of a selection: the modules, cables strictly between them, and the
    /// macro assignments that drive them. A copied subgraph stands alone.
    /// </summary>
    public ModularPatch Extract(IReadOnlyCollection<int> ids) => new(
        Modules.Where(m => ids.Contains(m.Id)).ToImmutableList(),
        Cables.Where(c => ids.Contains(c.From) && ids.Contains(c.To)).ToImmutableList())
    { Assigns = Assigns.Where(a => ids.Contains(a.Module)).ToImmutableList() };

    /// <summary>Every file a sample module references, in patch order.</summary>
    public IEnumerable<string> Files => Modules.Select(m => m.File).OfType<string>().Where(f => f.Length > 0);

    /// <summary>A copy with every sample path rewritten.</summary>
    public ModularPatch RemapFiles(Func<string, string> map) => this with
    {
        Modules = Modules.Select(m => m.File is { Length: > 0 } f ? m with { File = map(f) } : m).ToImmutableList()
    };

    /// <summary>
    /// Move, SetPost and SetFile skip validation; only the id must exist. Negative coordinates are
    /// accepted here, unlike in Paste.
    /// </summary>
    public ModularPatch MoveModule(int id, double x, double y) => Replace(id, m => m with { X = x, Y = y });
    public ModularPatch SetPost(int id, bool post) => Replace(id, m => m with { Post = post });

    public ModularPatch SetParam(int id, string param, double value)
    {
        var m = Find(id) ?? throw new ArgumentException($"No module {id}.");
        var spec = m.Spec.Params.FirstOrDefault(p => p.Id == param)
                   ?? throw new ArgumentException($"{m.Spec.Name} has no parameter {param}.");
        // NaN must be rejected before Clamp, which would pass it through unchanged.
        if (!double.IsFinite(value)) throw new ArgumentException("Parameter value must be finite.");
        return Replace(id, current => current with
        {
            Params = current.Params.SetItem(param, Math.Clamp(value, spec.Min, spec.Max))
        });
    }

    /// <summary>
    /// Connecting the same ports again replaces the cable, so only the amount changes. Validation
    /// checks both modules, the port indices and the amount.
    /// </summary>
    public ModularPatch Connect(int from, int output, int to, int input, double amount = 1) =>
        (this with
        {
            Cables = Cables.RemoveAll(c => c.From == from && c.Output == output && c.To == to && c.Input == input)
                .Add(new ModularCable(from, output, to, input, amount))
        }).Validated();

    public ModularPatch Disconnect(int from, int output, int to, int input) => this with
    {
        Cables = Cables.RemoveAll(c => c.From == from && c.Output == output && c.To == to && c.Input == input)
    };

    private ModularPatch Replace(int id, Func<ModularModule, ModularModule> change)
    {
        // Throws before mapping, so an unknown id is an error instead of a silent no-op.
        if (Find(id) is null) throw new ArgumentException($"No module {id}.");
        return this with { Modules = Modules.Select(m => m.Id == id ? change(m) : m).ToImmutableList() };
    }

    /// <summary>True when two patches have the same text form.</summary>
    public bool ContentEquals(ModularPatch other) =>
        ToText() == other.ToText();
}
