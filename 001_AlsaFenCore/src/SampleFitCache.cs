/*
 * Keeps per-file sample analysis results in a JSON file, keyed by full path and valid only while
 * the file's size and modification ticks still match. The entry table loads lazily on first use,
 * under a lock. TryGet and Put stamp each entry they touch with a rising clock, so Put can evict
 * the least recently used entries once the cap is passed. Save serializes a snapshot under the
 * main lock, then writes it to disk under a separate lock, so lookups are not held up by the
 * write.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace AlsaFen.Core;

public sealed class SampleFitCache {
    public const int FormatVersion = 1;
    public const int DefaultMaxEntries = 20_000;

    private readonly string _path;
    private readonly int _maxEntries;
    private Dictionary<string, Entry>? _entries;
    /// <summary>
    /// The last stamp handed out. On load it is restored from the highest stored Used, so new
    /// stamps sort after every loaded entry.
    /// </summary>
    private long _clock;
    private bool _dirty;
    private int _hits;
    private int _misses;
    private readonly object _lock = new();
    private readonly object _saveLock = new();

    public SampleFitCache(string path, int maxEntries = DefaultMaxEntries) {
        _path = path;
        // A zero or negative cap becomes 1.
        _maxEntries = Math.Max(1, maxEntries);
    }

    public string FilePath => _path;

    public int MaxEntries => _maxEntries;

    public int Hits => Volatile.Read(ref _hits);

    public int Misses => Volatile.Read(ref _misses);

    public int Count {
        get { lock (_lock) return Entries().Count; }
    }

    /// <summary>
    /// Callers must hold _lock. A missing or unreadable file, another format version or a null
    /// table all yield an empty table instead of an error.
    /// </summary>
    private Dictionary<string, Entry> Entries() {
        if (_entries is not null)
            return _entries;
        _entries = new(StringComparer.Ordinal);
        try {
            if (_path is not null && File.Exists(_path)) {
                Document? doc = JsonSerializer.Deserialize<Document>(File.ReadAllText(_path));
                if (doc is not null && doc.Version == FormatVersion && doc.Files is not null) {
                    foreach (KeyValuePair<string, Entry> pair in doc.Files)
                        if (pair.Value is not null)
                            _entries[pair.Key] = pair.Value;
                }
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) {
            // Drops anything already copied, so a failed load leaves an empty table rather than a
            // partial one.
            _entries.Clear();
        }
        // Example: loaded Used values 3, 7 and 12 give a clock of 12, so the next stamp is 13.
        _clock = _entries.Count == 0 ? 0 : _entries.Values.Max(e => e.Used);
        return _entries;
    }

    public SampleFitAnalysis? TryGet(string fullPath, long size, DateTime modifiedUtc) {
        lock (_lock) {
            // A file whose size or timestamp changed misses here. Its stale entry stays until Put
            // replaces it or eviction removes it.
            if (Entries().TryGetValue(fullPath, out Entry? entry)
                && entry.Size == size
                && entry.Modified == modifiedUtc.Ticks) {
                // An entry that fails to decode counts as a miss and is left in the table.
                SampleFitAnalysis? analysis = Decode(entry);
                if (analysis is not null) {
                    entry.Used = ++_clock;
                    _hits++;
                    return analysis;
                }
            }
            _misses++;
            return null;
        }
    }

    public void Put(string fullPath, long size, DateTime modifiedUtc, SampleFitAnalysis analysis) {
        // Analyses whose IsValid is false are never stored.
        if (!analysis.IsValid)
            return;
        lock (_lock) {
            Dictionary<string, Entry> entries = Entries();
            // The embedding is stored as its raw float bytes in Base64, in the machine's byte
            // order.
            entries[fullPath] = new Entry {
                Size = size,
                Modified = modifiedUtc.Ticks,
                Used = ++_clock,
                E = Convert.ToBase64String(MemoryMarshal.AsBytes(analysis.Embedding.AsSpan())),
                Bands = analysis.BandShares,
                Note = analysis.MidiNote,
                Confidence = analysis.PitchConfidence,
                Tail = analysis.TailNote,
                Seconds = analysis.Seconds,
                Beat = analysis.BeatBpm,
            };
            // Example: with a cap of 20,000 and 20,001 entries, the single entry with the smallest
            // Used is removed.
            if (entries.Count > _maxEntries) {
                foreach (string stale in entries.OrderBy(e => e.Value.Used).Take(entries.Count - _maxEntries).Select(e => e.Key).ToList())
                    entries.Remove(stale);
            }
            _dirty = true;
        }
    }

    private static SampleFitAnalysis? Decode(Entry entry) {
        try {
            byte[] bytes = Convert.FromBase64String(entry.E);
            // 256 bytes are 64 floats. Any other length, or a band count other than 6, is treated
            // as a miss.
            if (bytes.Length != 256
                || entry.Bands is null || entry.Bands.Length != 6)
                return null;
            // Reinterprets the bytes as floats in the machine's byte order, then copies them into
            // a new array.
            float[] values = MemoryMarshal.Cast<byte, float>(bytes).ToArray();
            if (values.Any(v => !float.IsFinite(v))
                || entry.Bands.Any(v => !double.IsFinite(v))
                || !double.IsFinite(entry.Seconds))
                return null;
            return new SampleFitAnalysis(values, entry.Bands, entry.Note, entry.Confidence, entry.Tail, entry.Seconds, entry.Beat);
        } catch (FormatException) {
            return null;
        }
    }

    public void Save() {
        if (_path is null)
            return;
        string json;
        lock (_lock) {
            if (!_dirty)
                return;
            // Serializing inside the lock keeps Put from changing the live dictionary mid-write.
            json = JsonSerializer.Serialize(new Document { Version = FormatVersion, Files = Entries() });
            // The dirty flag is cleared before the disk write, so a Put during the write sets it
            // again and the next Save writes the new entries.
            _dirty = false;
        }
        lock (_saveLock)
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Writing to a temp file and then moving it over the target means the cache file
                // is replaced whole rather than left half written.
                string temp = _path + ".tmp";
                File.WriteAllText(temp, json);
                File.Move(temp, _path, true);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                lock (_lock) _dirty = true; // write failed: retry on the next save
            }
    }

    /// <summary>Saves off the audio path's critical path: a decode can insert a hundred entries the moment its
    /// last worker finishes, and that moment was the import UI's collection pass waiting on the disk write.</summary>
    public Task SaveAsync() => Task.Run(Save);

    private sealed class Document {
        public int Version { get; set; }
        public Dictionary<string, Entry> Files { get; set; } = new();
    }

    private sealed class Entry {
        public long Size { get; set; }
        public long Modified { get; set; }
        /// <summary>
        /// The recency stamp that eviction sorts on.
        /// </summary>
        public long Used { get; set; }
        public string E { get; set; } = "";
        public double[] Bands { get; set; } = Array.Empty<double>();
        public int? Note { get; set; }
        public double Confidence { get; set; }
        public int? Tail { get; set; }
        public double Seconds { get; set; }
        public double? Beat { get; set; }
    }

    /// <summary>The app-wide cache, stored as <c>SampleFit.json</c> under <see cref="AppPaths.DataDirectory"/>.</summary>
    public static SampleFitCache Default { get; } =
        new(Path.Combine(AppPaths.DataDirectory, "SampleFit.json"));
}
