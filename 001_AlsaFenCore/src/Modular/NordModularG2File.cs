/*
 * Parses a G2 patch or performance file into one combined file object. Parse checks the text
 * header, splits the body into tagged blocks, and hands each block to a Builder. Slot-scoped
 * blocks go to the slot opened by the most recent 0x21 block. The Builder collects modules,
 * cables, parameters, names, knobs and notes in keyed tables, and Build merges every slot that
 * holds modules into one patch. A bit reader decodes the MSB-first fields inside each block.
 */
using System.Text;

namespace AlsaFen.Core.Modular;

/// <summary>
/// Reads Nord Modular G2 patch and performance files. The voice and FX areas
/// of every slot are converted into one patch.
/// </summary>
public static class NordModularG2File
{
    /// <summary>Area marker: 1 voice area, 0 FX area, 2 patch settings.</summary>
    public const int VoiceArea = 1;
    public const int FxArea = 0;
    public const int SettingsArea = 2;

    /// <summary>Module codes per slot: voice area first, the FX area from FxOffset.</summary>
    public const int SlotStride = 1024;

    /// <summary>
    /// An index is read as 8 bits (at most 255), so FxOffset keeps FX codes apart from voice codes
    /// within a slot, and SlotStride keeps slots apart.
    /// </summary>
    public const int FxOffset = 512;

    /// <summary>
    /// Uses the file name without its extension as the fallback patch name.
    /// </summary>
    public static NordModularFile Load(string path) =>
        Parse(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path));

    /// <summary>
    /// Throws FormatException when there is no zero byte, the header text does not match, the body
    /// is under 4 bytes, a block overruns the body, or no 0x21 block is seen.
    /// </summary>
    public static NordModularFile Parse(byte[] data, string name)
    {
        var nul = Array.IndexOf(data, (byte)0);
        if (nul < 0)
            throw new FormatException("Not a Nord Modular G2 file.");
        // The header is the Latin-1 text before the first zero byte; the body starts right after
        // it.
        var header = Encoding.Latin1.GetString(data, 0, nul);
        if (!header.StartsWith("Version=Nord Modular G2 File", StringComparison.Ordinal))
            throw new FormatException("Not a Nord Modular G2 file.");
        var performance = header.Contains("Type=Performance", StringComparison.Ordinal);
        var body = data.AsSpan(nul + 1);
        if (body.Length < 4)
            throw new FormatException("The G2 file is empty.");

        // Split the tag stream; block data are byte-aligned.
        var blocks = new List<(int Tag, byte[] Data)>();
        // Each block is a tag byte and a big-endian 16-bit length, then that many data bytes. For
        // example, 4A 00 10 is a module list of 16 bytes, and the next tag is 19 bytes further on.
        // The first two body bytes are skipped.
        var pos = 2;
        while (pos + 3 <= body.Length - 2) // keep the closing checksum
        {
            var tag = body[pos];
            var length = (body[pos + 1] << 8) | body[pos + 2];
            if (pos + 3 + length > body.Length)
                throw new FormatException("The G2 file is truncated.");
            blocks.Add((tag, body.Slice(pos + 3, length).ToArray()));
            pos += 3 + length;
        }

        var builder = new Builder(name);
        var slot = -1;
        foreach (var (tag, d) in blocks)
        {
            switch (tag)
            {
                // Tags not listed here are ignored. Slot-scoped blocks met before the first 0x21
                // block are dropped.
                case 0x11:
                    builder.Performance(d);
                    break;
                case 0x21:
                    // Every description block opens a new slot, so slots are numbered 0, 1, 2… in
                    // file order.
                    slot++;
                    builder.Description(slot, d);
                    break;
                case 0x4A:
                    if (slot >= 0) builder.ModuleList(slot, d);
                    break;
                case 0x52:
                    if (slot >= 0) builder.CableList(slot, d);
                    break;
                case 0x4D:
                    if (slot >= 0) builder.Parameters(slot, d);
                    break;
                case 0x5A:
                    if (slot >= 0) builder.Names(slot, d);
                    break;
                case 0x62:
                    if (slot >= 0) builder.Knobs(slot, d);
                    break;
                case 0x65:
                    if (slot >= 0) builder.Morphs(d);
                    break;
                case 0x6F:
                    if (slot >= 0) builder.Notes(d);
                    break;
            }
        }
        if (slot < 0)
            throw new FormatException("The G2 file holds no patch.");
        return builder.Build(performance);
    }

    /// <summary>MSB-first bit reader over a block.</summary>
    private ref struct Bits
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _bit;

        public Bits(ReadOnlySpan<byte> data) => _data = data;

        /// <summary>
        /// The number of unread bits. Read itself does not stop at the end.
        /// </summary>
        public readonly int Left => _data.Length * 8 - _bit;

        /// <summary>
        /// Builds the value most significant bit first. For example, byte 0xA0 read with Read(3)
        /// gives binary 101, which is 5. Bits past the end read as 0, so overrunning the block
        /// gives zeros instead of an exception.
        /// </summary>
        public int Read(int count)
        {
            var value = 0;
            for (var i = 0; i < count; i++)
            {
                var b = _bit >> 3 < _data.Length ? _data[_bit >> 3] : 0;
                value = (value << 1) | ((b >> (7 - (_bit & 7))) & 1);
                _bit++;
            }
            return value;
        }
    }

    private sealed class Builder
    {
        private string _fileName;
        private readonly Dictionary<int, Slot> _slots = new();
        /// <summary>
        /// Modules, parameters and names share the key (slot, area, index), so Build can join them.
        /// A later block with the same key overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<(int Slot, int Area, int Index), (int Type, int Col, int Row, int[] Modes)> _modules = new();
        private readonly Dictionary<(int Slot, int Area, int Index), int[]> _params = new();
        private readonly Dictionary<(int Slot, int Area, int Index), string> _names = new();
        /// <summary>
        /// Keyed by the module index alone: settings-area parameters are read per slot but not per
        /// area.
        /// </summary>
        private readonly Dictionary<(int Slot, int Module), int[]> _settings = new(); // SETTINGS area per module
        private readonly List<(int Slot, int Area, int SrcType, NordModularEnd From, NordModularEnd To)> _cables = new();
        private readonly List<(int Slot, int Area, int Module, int Param, int Index)> _knobs = new();
        private readonly List<string> _notes = new();
        private readonly List<string> _warnings = new();
        private double _tempo;
        private string? _performanceName;
        private int _morphs;

        public Builder(string fileName) => _fileName = fileName;

        public void Performance(byte[] data)
        {
            // Any tempo byte outside 24–240 is ignored, and the tempo stays 0.
            if (data.Length > 3 && data[3] is >= 24 and <= 240)
                _tempo = data[3];
            // Name from byte 8 up to its terminating zero.
            var nul = data.Length > 8 ? Array.IndexOf(data, (byte)0, 8) : -1;
            // When there is no zero byte after offset 8, IndexOf returns -1. A zero right at 8
            // means an empty name. Either way, no name is set.
            if (data.Length > 8 && nul > 8)
                _performanceName = Encoding.Latin1.GetString(data, 8, nul - 8).Trim();
        }

        public void Description(int slot, byte[] data)
        {
            // Skips fixed-width fields and keeps three: the voice count (5 bits plus 1, so 1–32),
            // the mode (2 bits) and the saved variation (8 bits).
            var bits = new Bits(data);
            bits.Read(61);
            var voices = bits.Read(5) + 1;
            bits.Read(4 + 10 + 10);
            var mode = bits.Read(2);
            var variation = bits.Read(8);
            _slots[slot] = new Slot(voices, mode, variation);
        }

        public void ModuleList(int slot, byte[] data)
        {
            var bits = new Bits(data);
            var area = bits.Read(2);
            var count = bits.Read(8);
            // Fixed 50-bit records.
            for (var i = 0; i < count && bits.Left >= 50; i++)
            {
                var type = bits.Read(8);
                var module = bits.Read(8);
                var col = bits.Read(7);
                var row = bits.Read(7);
                bits.Read(16);
                var modes = new int[bits.Read(4)];
                for (var j = 0; j < modes.Length; j++)
                    modes[j] = bits.Read(6);
                _modules[(slot, area, module)] = (type, col, row, modes);
            }
        }

        public void CableList(int slot, byte[] data)
        {
            var bits = new Bits(data);
            var area = bits.Read(2);
            // The cable count is 10 bits, after a 12-bit field that is skipped.
            bits.Read(12);
            // Fixed 32-bit records.
            var count = bits.Read(10);
            for (var i = 0; i < count && bits.Left >= 32; i++)
            {
                var srcType = bits.Read(3);
                var srcModule = bits.Read(8);
                var srcConn = bits.Read(6);
                var srcIsOut = bits.Read(1) == 1;
                var dstModule = bits.Read(8);
                var dstConn = bits.Read(6);
                // The destination end is always stored as an input.
                _cables.Add((slot, area, srcType, new NordModularEnd(srcModule, srcConn, srcIsOut), new NordModularEnd(dstModule, dstConn, false)));
            }
        }

        public void Parameters(int slot, byte[] data)
        {
            var bits = new Bits(data);
            var area = bits.Read(2);
            var count = bits.Read(8);
            // An empty list stops before the variation count is read.
            if (count == 0) return;
            var variations = bits.Read(8);
            // Keep the values of the slot's saved variation; without it,
            // the first variation.
            var saved = _slots.TryGetValue(slot, out var s) ? s.Variation : 0;
            // For each module, every variation's values are read to keep the bit position aligned.
            // For example, with 3 variations and a saved variation of 2, the values tagged 2 are
            // kept. When no tag matches, the first set is kept, and with 0 variations an empty
            // array is kept.
            for (var i = 0; i < count && bits.Left >= 15; i++)
            {
                var index = bits.Read(8);
                var bitsEach = bits.Read(7);
                int[]? instance = null, first = null;
                for (var v = 0; v < variations; v++)
                {
                    var variation = bits.Read(8);
                    var values = new int[bitsEach];
                    for (var p = 0; p < bitsEach; p++)
                        values[p] = bits.Read(7);
                    first ??= values;
                    if (variation == saved)
                        instance = values;
                }
                var chosen = instance ?? first ?? Array.Empty<int>();
                // Settings-area values go to their own table, which Build reads through Param.
                if (area == SettingsArea)
                    _settings[(slot, index)] = chosen;
                else
                    _params[(slot, area, index)] = chosen;
            }
        }

        public void Names(int slot, byte[] data)
        {
            var bits = new Bits(data);
            var area = bits.Read(2);
            bits.Read(6);
            var count = bits.Read(8);
            for (var i = 0; i < count && bits.Left >= 16; i++)
            {
                var index = bits.Read(8);
                var text = new StringBuilder();
                // A name is at most 16 bytes and ends early at a zero byte. Only the bytes read
                // are consumed, so records vary in length: "Osc" takes 4 bytes after its index.
                for (var c = 0; c < 16; c++)
                {
                    var ch = bits.Read(8);
                    if (ch == 0) break;
                    text.Append((char)ch);
                }
                _names[(slot, area, index)] = text.ToString();
            }
        }

        public void Knobs(int slot, byte[] data)
        {
            var bits = new Bits(data);
            // The knob count is a 16-bit field. Each knob starts with a flag bit, so an unassigned
            // knob costs only 1 bit and still advances i.
            var count = bits.Read(16);
            for (var i = 0; i < count && bits.Left >= 1; i++)
            {
                if (bits.Read(1) == 0) continue;
                if (bits.Left < 19) break;
                var area = bits.Read(2);
                var module = bits.Read(8);
                bits.Read(2);
                var param = bits.Read(7);
                // Knobs assigned to the settings area are read but not kept.
                if (area is FxArea or VoiceArea)
                    _knobs.Add((slot, area, module, param, i));
            }
        }

        public void Morphs(byte[] data)
        {
            // A morph block that differs from the built-in empty block is counted. Its contents
            // are not converted; Build only reports the count as a warning.
            if (!MemoryExtensions.SequenceEqual((ReadOnlySpan<byte>)data, EmptyMorphs))
                _morphs++;
        }

        public void Notes(byte[] data)
        {
            // Zero padding is stripped, and blank notes are dropped.
            var note = Encoding.Latin1.GetString(data).TrimEnd('\0').Trim();
            if (note.Length > 0)
                _notes.Add(note);
        }

        public NordModularFile Build(bool performance)
        {
            // Slots that hold modules.
            var used = _modules.Keys.Select(k => k.Slot).ToHashSet();
            var mono = used.Where(s => _slots.GetValueOrDefault(s)?.Mono ?? false).ToHashSet();

            // Gives 1 for non-FX areas of a slot whose mode is 0, and 0 for FX-area items or any
            // slot with a nonzero mode.
            int Fx(int slot, int area) => area != FxArea && !mono.Contains(slot) ? 1 : 0;

            // The lowest voice row of each slot. A slot without voice modules gets 0 through
            // GetValueOrDefault.
            var canvases = _modules.Where(m => m.Key.Area == VoiceArea)
                .GroupBy(m => m.Key.Slot)
                .ToDictionary(g => g.Key, g => g.Max(m => m.Value.Row));
            var modules = new List<NordModularModule>();
            // Areas descend, so within each slot settings come first, then voice, then FX, each in
            // index order.
            foreach (var ((slot, area, index), (type, col, row, modes)) in
                _modules.OrderBy(m => m.Key.Slot).ThenByDescending(m => m.Key.Area).ThenBy(m => m.Key.Index))
            {
                // Each slot's FX modules sit below its voice modules.
                var row3 = canvases.GetValueOrDefault(slot);
                // FX rows start 6 rows below the slot's lowest voice row: with a lowest voice row
                // of 10, FX row 2 becomes 18. Columns shift 7 per slot, so slot 2 column 3 becomes
                // 17.
                var row2 = area == FxArea ? row3 + row + 6 : row;
                modules.Add(new NordModularModule(
                    Fx(slot, area),
                    ModuleCode(slot, area, index),
                    type,
                    col + slot * 7,
                    row2,
                    _params.GetValueOrDefault((slot, area, index)) ?? Array.Empty<int>(),
                    _names.GetValueOrDefault((slot, area, index)) ?? "")
                { Modes = modes, Slot = slot, Fx = area == FxArea });
            }

            var cables = _cables
                .Where(c => used.Contains(c.Slot))
                .Select(c =>
                {
                    // Both cable ends are renumbered with the cable's own slot and area. For
                    // example, slot 1 FX module 5 becomes 1024 + 512 + 5 = 1541.
                    var fx = Fx(c.Slot, c.Area);
                    return new NordModularCable(fx,
                        c.SrcType,
                        c.From with { Module = ModuleCode(c.Slot, c.Area, c.From.Module) },
                        c.To with { Module = ModuleCode(c.Slot, c.Area, c.To.Module) });
                })
                .ToList();

            // Knob numbers step 120 per slot: slot 1 knob 5 becomes 125.
            var knobs = _knobs
                .Where(k => used.Contains(k.Slot))
                .Select(k => new NordModularKnob(
                    Fx(k.Slot, k.Area),
                    ModuleCode(k.Slot, k.Area, k.Module),
                    k.Param,
                    k.Slot * 120 + k.Index))
                .ToList();

            // Patch settings come from the first used slot.
            var first = used.Count > 0 ? used.Min() : 0;
            // Reads a value from the first used slot's settings table and returns the fallback
            // when the module or value is missing.
            int Param(int module, int param, int fallback) =>
                _settings.TryGetValue((first, module), out var s) && param < s.Length ? s[param] : fallback;

            // The largest voice count among used slots whose mode is 0, or 1 when none qualify.
            var voices = used.Where(s => !mono.Contains(s)).Select(s => _slots[s].Voices).DefaultIfEmpty(1).Max();
            if (_morphs > 0)
                _warnings.Add($"Morph assignments ({_morphs} patch{(_morphs == 1 ? "" : "es")}) are not converted.");
            if (performance && used.Count > 1)
                _warnings.Add("Performance: slots " + string.Join(", ",
                    used.Order().Select(s => (char)('A' + s))) + " play together in one patch.");
            // A performance keeps its own name unless that name is empty or "No name". A patch
            // always uses the file name.
            return new NordModularFile(
                performance ? _performanceName is { Length: > 0 } n && n != "No name" ? n : _fileName : _fileName,
                "G2",
                voices,
                Param(4, 0, 1) == 1 ? Param(4, 1, 1) + 1 : 0,
                modules,
                cables,
                knobs,
                Array.Empty<NordModularMorph>(),
                [0, 0, 0, 0],
                string.Join("\n\n", _notes))
            {
                Generation = 2,
                Tempo = _tempo,
                OctaveShift = Param(7, 0, 2) - 2,
                Warnings = _warnings,
            };
        }

        /// <summary>
        /// Module code: each slot at its own offset on the stride, the FX
        /// area at FxOffset within it.
        /// </summary>
        internal static int ModuleCode(int slot, int area, int index) =>
            slot * SlotStride + (area == FxArea ? FxOffset : 0) + index;

        /// <summary>
        /// A nonzero mode marks the slot as mono.
        /// </summary>
        private sealed record Slot(int Voices, int Mode, int Variation)
        {
            public bool Mono => Mode != 0;
        }

        private static readonly byte[] EmptyMorphs = Convert.FromHexString(
            "09800000000000000000000000100000000000000000200000000000000000300000000000000000400000000000000000500000000000000000600000000000000000700000000000000000800000000000000000");
    }
}
