using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlsaFen.Core.Interchange;

/// <summary>
/// Parse of Logic's binary project data: a 24-byte header that starts at the magic
/// (version u16 at 4, declared length u64 at 16), followed by a run of chunks.
/// <code>
/// chunk = tag (4 bytes, reversed) · class u16 at 6 · id u32 at 10 · index u32 at 14 · u32 at 18 · size u64 at 28 · data at 36
/// </code>
/// A declared length or chunk size that runs past the file marks the data as damaged.
/// Channel and plug-in chunks are grouped by id; the id with the most channel chunks wins.
/// </summary>
internal sealed class LogicProjectData
{
    public LogicProjectData() { }

    public static bool HasMagic(ReadOnlySpan<byte> data) =>
        data.Length >= 4 && data[..4].SequenceEqual((byte[]) [0x23, 0x47, 0xC0, 0xAB]); // "#G"

    public const int RegionClass = 0x17;

    public int Version { get; private set; }
    public bool Damaged { get; private set; }

    public static LogicProjectData Parse(byte[] d)
    {
        LogicProjectData r = new();
        if (d.Length < 24)
        {
            r.Damaged = true;
            return r;
        }
        r.Version = U16(d, 4);
        ulong length = U64(d, 16);
        // The declared length is clamped to the file: when it runs past the end, parsing still
        // walks the bytes that are present. The comparison stays in ulong so a huge length cannot
        // overflow the int cast.
        int end = length > (ulong) (d.Length - 24) ? d.Length : 24 + (int) length;
        // Computed separately from the clamp above, so a truncated file still reports damage even
        // though its chunks are read.
        r.Damaged = 24 + length > (ulong) d.Length;

        Dictionary<uint, Dictionary<uint, byte[]>> channelChunks = [];
        Dictionary<uint, Dictionary<uint, List<(uint Index, byte[] Payload)>>> pluginChunks = [];
        // Track and event chunks attach to the most recent sequence chunk; ones seen before any
        // sequence are dropped.
        LogicSequence? owner = null;

        int body = 24;
        while (body + 36 <= end)
        {
            ulong size = U64(d, body + 28);
            // Compared against the bytes left after the 36-byte chunk header; a size that does not
            // fit stops the walk rather than reading past the declared end.
            if (size > (ulong) (end - body - 36))
            {
                r.Damaged = true;
                break;
            }
            Span<byte> payload = d.AsSpan(body + 36, (int) size);
            ushort tag = U16(d, body + 6);
            uint id = U32(d, body + 10);
            uint index = U32(d, body + 14);

            switch (Encoding.Latin1.GetString(d, body, 4))
            {
                case "gnoS":
                    r.Song = payload.ToArray();
                    break;
                case "qeSM":
                    // A later sequence with the same class and id replaces the earlier one in the
                    // map.
                    owner = new LogicSequence(tag, id, payload.ToArray());
                    r.Sequences[(tag, id)] = owner;
                    break;
                case "karT":
                    // Empty track chunks are skipped, so Tracks.Count counts only tracks with
                    // data.
                    if (owner != null && size > 0) owner.Tracks.Add(payload.ToArray());
                    break;
                case "qSvE":
                    // Each event chunk overwrites the last, so a sequence keeps only its final
                    // event stream.
                    if (owner != null) owner.Events = payload.ToArray();
                    break;
                case "ivnE":
                    r.Environment[id] = payload.ToArray();
                    break;
                case "OCuA":
                    Dictionary<uint, byte[]> channel;
                    if (!channelChunks.TryGetValue(id, out channel!))
                    {
                        channel = channelChunks[id] = [];
                    }
                    // A repeated index for the same id keeps the later payload.
                    channel[index] = payload.ToArray();
                    break;
                case "UCuA":
                    {
                        Dictionary<uint, List<(uint Index, byte[] Payload)>> plugins;
                        if (!pluginChunks.TryGetValue(id, out plugins!))
                        {
                            plugins = pluginChunks[id] = [];
                        }
                        List<(uint Index, byte[] Payload)> stream;
                        if (!plugins.TryGetValue(index, out stream!))
                        {
                            stream = plugins[index] = [];
                        }
                        // Plug-in chunks are kept in file order per index, each with the u32 at
                        // offset 18 beside it, since several may share one index.
                        stream.Add((U32(d, body + 18), payload.ToArray()));
                        break;
                    }
                case "lFuA":
                    r.AudioFiles[id] = payload.ToArray();
                    break;
                case "gRuA":
                    r.AudioRegions[((uint, uint)) (id, index)] = payload.ToArray();
                    break;
                case "qSxT":
                    r.Texts[id] = payload.ToArray();
                    break;
            }

            // Advances past the header and payload; the size check above keeps this within end.
            body += 36 + (int) size;
        }

        if (end - body is > 0 and < 36) r.Damaged = true; // a trailing fragment of the last chunk

        if (channelChunks.Count > 0)
        {
            // With a tie on chunk count, MaxBy keeps the first id seen.
            uint node = channelChunks.MaxBy(kv => kv.Value.Count).Key;
            r.Channels = channelChunks[node];
            if (pluginChunks.TryGetValue(node, out var plugins))
            {
                // Copies the outer map so the result does not share it with the local grouping;
                // the inner lists are the same instances.
                r.Plugins = plugins.ToDictionary(kv => kv.Key, kv => kv.Value);
            }
        }

        return r;
    }

    public byte[] Song { get; private set; } = [];
    public Dictionary<(int Class, uint Id), LogicSequence> Sequences { get; } = [];
    public Dictionary<uint, byte[]> Environment { get; } = []; // 'Envi' on disk
    public Dictionary<uint, byte[]> Channels { get; private set; } = [];
    public Dictionary<uint, List<(uint Index, byte[] Payload)>> Plugins { get; private set; } = [];
    public Dictionary<uint, byte[]> AudioFiles { get; } = [];
    public Dictionary<(uint Region, uint Index), byte[]> AudioRegions { get; } = [];
    public Dictionary<uint, byte[]> Texts { get; } = [];

    public LogicSequence? Root
    {
        get
        {
            // Class 0x17 with id 4 is preferred when it has tracks; otherwise the region-class
            // sequence with the most tracks, or null when none has any.
            if (Sequences.TryGetValue((RegionClass, 4), out LogicSequence? main) && main.Tracks.Count > 0) return main;
            return Sequences.Values.Where(s => s.Class == RegionClass && s.Tracks.Count > 0).MaxBy(s => s.Tracks.Count);
        }
    }

    /// <summary>
    /// These readers return zero for any offset that would run off the array, so short payloads
    /// yield zeros instead of throwing.
    /// </summary>
    public static ushort U16(byte[] b, int at) => at >= 0 && at + 2 <= b.Length ? BitConverter.ToUInt16(b, at) : (ushort) 0;
    public static uint U32(byte[] b, int at) => at >= 0 && at + 4 <= b.Length ? BitConverter.ToUInt32(b, at) : 0;
    public static ulong U64(byte[] b, int at) => at >= 0 && at + 8 <= b.Length ? BitConverter.ToUInt64(b, at) : 0;
    public static byte U8(byte[] b, int at) => at >= 0 && at < b.Length ? b[at] : (byte) 0;
    public static string Text(byte[] b, int at, int length)
    {
        if (at < 0 || at >= b.Length || length <= 0) return "";
        int n = Math.Min(length, b.Length - at);
        // The text stops at the first NUL inside the window; without one it takes all n bytes.
        int nul = Array.IndexOf(b, (byte) 0, at, n);
        return Encoding.UTF8.GetString(b, at, nul >= 0 ? nul - at : n);
    }
}

internal sealed class LogicSequence(int @class, uint id, byte[] raw)
{
    public int Class { get; } = @class;
    public uint Id { get; } = id;
    public byte[] Raw { get; } = raw;
    /// <summary>Each track is kept as its own raw bytes (<c>karT</c>).</summary>
    public List<byte[]> Tracks { get; } = [];

    /// The event stream of the sequence (<c>qSvE</c>), from the last such chunk.
    public byte[] Events { get; set; } = [];

    /// Lengths: the name carries its own two-byte size.
    public int NameLength => LogicProjectData.U16(Raw, 16);
    public string Name => LogicProjectData.Text(Raw, 18, NameLength);

    /// <summary>
    /// The name is padded to an even length, so a 5-byte name occupies 6 bytes: 18 + 6 + 60 = 84.
    /// </summary>
    public long Length => LogicProjectData.U32(Raw, 18 + (NameLength + 1) / 2 * 2 + 60);

    /// Splits the stream into events of 16-byte rows: a row whose byte 7 is below
    /// <c>0x80</c> opens a new event, the rows after it continue the event in progress.
    public IEnumerable<LogicEvent> Parsed()
    {
        int first = -1;
        // A trailing partial row shorter than 16 bytes is ignored.
        int count = Events.Length / 16;
        for (int i = 0; i < count; i++)
        {
            // The first row always opens an event, even when its byte 7 is 0x80 or above.
            if (Events[i * 16 + 7] < 0x80 || first < 0)
            {
                if (first >= 0) yield return new LogicEvent(Events, first, i - first);
                first = i;
            }
        }
        // Flushes the last event, which runs to the final full row.
        if (first >= 0) yield return new LogicEvent(Events, first, count - first);
    }
}

/// <summary>One event as a slice of the stream: every row is 16 bytes.</summary>
internal readonly record struct LogicEvent(byte[] Data, int First, int Rows)
{
    public const byte End = 0xF1;

    public byte Type => Data[First * 16];
    public uint Position => U32(0, 4);

    /// <summary>
    /// The position plus the 24-bit fraction held in bytes 1 to 3 of the first row.
    /// </summary>
    public double Ticks => Position + (U8(0, 1) | U8(0, 2) << 8 | U8(0, 3) << 16) / 16777216.0;

    // Rows past the ones this slice carries read as zero.
    public byte U8(int row, int at) => row < Rows ? Data[(First + row) * 16 + at] : (byte) 0;
    public ushort U16(int row, int at) => row < Rows ? BitConverter.ToUInt16(Data, (First + row) * 16 + at) : (ushort) 0;
    public uint U32(int row, int at) => row < Rows ? BitConverter.ToUInt32(Data, (First + row) * 16 + at) : 0;
}

/// <summary>
/// One alternative of a project: its folder, name and save time.
/// </summary>
public sealed record LogicAlternative(string Folder, string Name, DateTime SavedUtc);
