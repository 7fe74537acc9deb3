using System.Security.Cryptography;

namespace AlsaFen.Core.Collaboration;

/// <summary>
/// Maps content hashes to local files and stores incoming chunks.
/// </summary>
public sealed partial class MediaStore : IMediaReferenceMap
{
    /// <summary>The chunk size.</summary>
    public const int ChunkSize = 16 * 1024;

    /// <summary>The largest media file a collaborator can ask for.</summary>
    public const long MaxFileBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>The cache ceiling.</summary>
    public const long DefaultQuotaBytes = 20L * 1024 * 1024 * 1024;

    private static readonly TimeSpan StaleTransfer = TimeSpan.FromMinutes(10);
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by full path; it holds the length, write time and hash of each file that completed
    /// here.
    /// </summary>
    private readonly Dictionary<string, (long Length, DateTime Time, string Hash)> _hashes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _files = new(StringComparer.Ordinal);
    /// <summary>
    /// A hash has an entry here from its first accepted chunk until it completes, fails
    /// verification or is aborted.
    /// </summary>
    private readonly Dictionary<string, (string Path, long Total)> _incoming = new(StringComparer.Ordinal);
    /// <summary>
    /// Time of the last chunk for each incoming hash; transfers idle for longer than StaleTransfer
    /// no longer reserve quota.
    /// </summary>
    private readonly Dictionary<string, DateTime> _active = new(StringComparer.Ordinal);
    private readonly HashSet<string> _wanted = new(StringComparer.Ordinal);

    /// <summary>Creates the map.</summary>
    public MediaStore(string cacheDirectory, long quotaBytes = DefaultQuotaBytes)
    {
        CacheDirectory = Path.GetFullPath(cacheDirectory);
        QuotaBytes = quotaBytes;
    }

    /// <summary>The cache directory.</summary>
    public string CacheDirectory { get; }

    /// <summary>The maximum cache size in bytes.</summary>
    public long QuotaBytes { get; }

    /// <summary>Invoked when a wanted file has arrived and verified.</summary>
    public event Action<string, string>? Completed;

    /// <summary>Checks a hash string.</summary>
    public static bool IsHash(string value) => HashPattern().IsMatch(value);

    [System.Text.RegularExpressions.GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial System.Text.RegularExpressions.Regex HashPattern();

    /// <summary>Creates a stable reference for a local file, hashing it once per size and time.</summary>
    public string ToReference(string localPath)
    {
        var path = Path.GetFullPath(localPath);
        var name = SafeName(Path.GetFileName(path));
        var hash = TryHash(path);
        return hash is null ? $"lost:{name}" : $"cas:{hash}/{name}";
    }

    /// <summary>
    /// The content hash of a local file, or null when it cannot be read. The hash is computed once per length and
    /// write time, and the file is registered so it can be served to collaborators.
    /// </summary>
    private string? TryHash(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            var (length, time) = (info.Length, info.LastWriteTimeUtc);
            lock (_lock)
            {
                if (_hashes.TryGetValue(path, out var known) && known.Length == length && known.Time == time)
                {
                    _files[known.Hash] = path;
                    return known.Hash;
                }
            }

            string hash;
            using (var stream = File.OpenRead(path))
                hash = Convert.ToHexStringLower(SHA256.HashData(stream));
            lock (_lock)
            {
                _hashes[path] = (length, time, hash);
                _files[hash] = path;
            }

            return hash;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Resolves a reference to a local path, registering a wanted hash.</summary>
    public string ToLocalPath(string reference)
    {
        if (!CollabDocument.IsMediaReference(reference))
            throw new CollabProtocolException("invalid_media", "Invalid media reference.");
        if (reference.StartsWith("lost:", StringComparison.Ordinal))
        {
            // A lost reference resolves to a name under the cache's lost folder and is never
            // registered as wanted.
            var lostPath = Path.GetFullPath(Path.Combine(CacheDirectory, "lost", SafeFileName(reference[5..])));
            // SafeFileName removes separators, but this boundary must not depend on that detail.
            if (!lostPath.StartsWith(CacheDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new CollabProtocolException("invalid_media", "Invalid media name.");
            return lostPath;
        }

        // The validated form is "cas:" followed by 64 hex characters, a separator, then the name,
        // so the hash sits at 4..68 and the name starts at 69.
        var hash = reference[4..68];
        var name = reference[69..];
        lock (_lock)
        {
            if (_files.TryGetValue(hash, out var known) && File.Exists(known)) return known;
            var cached = CachePath(hash, name);
            if (File.Exists(cached)) { _files[hash] = cached; return cached; }
            // A missing file is recorded as wanted, and WriteChunk accepts chunks only for wanted
            // hashes.
            _wanted.Add(hash);
            return cached;
        }
    }

    /// <summary>The hash and display name in a reference, when it names an native file.</summary>
    public static (string Hash, string Name)? ParseReference(string reference)
    {
        if (!reference.StartsWith("cas:", StringComparison.Ordinal) || !CollabDocument.IsMediaReference(reference))
            return null;
        return (reference[4..68], reference[69..]);
    }

    /// <summary>The path where a content hash must live in this cache.</summary>
    public string CachePath(string hash, string name)
    {
        if (!IsHash(hash))
            throw new CollabProtocolException("invalid_media", "Invalid media hash.");
        // Files are sharded by the first two hex characters, so a hash starting "ab" is stored
        // under CacheDirectory/ab/<hash>/<name>.
        var path = Path.GetFullPath(Path.Combine(CacheDirectory, hash[..2], hash, SafeFileName(name)));
        // The hash prefix already keeps this inside the cache; keep the invariant explicit.
        if (!path.StartsWith(CacheDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new CollabProtocolException("invalid_media", "Invalid media name.");
        return path;
    }

    private static string SafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Names are cut to 120 characters before trimming, and trailing dots are removed after
        // that.
        var value = new string(name
            .Select(c => invalid.Contains(c) || c is '/' or ':' or '\\' || char.IsControl(c) ? '_' : c)
            .Take(120)
            .ToArray()).Trim().TrimEnd('.');
        if (value.Length == 0 || value.All(c => c == '.')) value = "media";
        // Dot names can hide file extensions in cache listings.
        if (value.StartsWith('.')) value = "_" + value;
        return value;
    }

    private static string SafeName(string name)
    {
        var value = new string(name.Where(c => c is not ('\0' or '/' or '\\') && !char.IsControl(c))
            .Take(200).ToArray());
        return value.Length == 0 ? "file" : value;
    }

    /// <summary>Registers an existing local file.</summary>
    public void Register(string hash, string path)
    {
        lock (_lock) _files[hash] = Path.GetFullPath(path);
    }

    /// <summary>Whether a hash is held.</summary>
    public bool Has(string hash)
    {
        lock (_lock)
            return _files.TryGetValue(hash, out var path) && File.Exists(path);
    }

    /// <summary>The local path of a held file.</summary>
    public string? PathOf(string hash)
    {
        lock (_lock)
            return _files.TryGetValue(hash, out var path) && File.Exists(path) ? path : null;
    }

    /// <summary>Whether a hash is still needed on this client.</summary>
    public bool IsWanted(string hash)
    {
        lock (_lock) return _wanted.Contains(hash) && (!_files.TryGetValue(hash, out var path) || !File.Exists(path));
    }

    /// <summary>Hashes still needed on this client.</summary>
    public IReadOnlyList<string> Wanted()
    {
        lock (_lock) return _wanted.Where(h => !_files.TryGetValue(h, out var p) || !File.Exists(p)).ToList();
    }

    /// <summary>
    /// The partial file sits beside the hash folder, not inside it, so one hash has a single part
    /// file whatever its name.
    /// </summary>
    private string PartPath(string hash) => Path.Combine(CacheDirectory, hash[..2], hash + ".part");

    /// <summary>Bytes already cached for a wanted file.</summary>
    public long PartialLength(string hash)
    {
        if (!IsHash(hash)) return 0;
        var path = PartPath(hash);
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch (IOException) { return 0; }
    }

    /// <summary>Writes a chunk; returns false when the chunk is not wanted right now.</summary>
    public bool WriteChunk(string hash, long offset, long total, ReadOnlySpan<byte> data)
    {
        if (!IsHash(hash))
            throw new CollabProtocolException("invalid_media", "Invalid media hash.");
        if (total < 0 || total > MaxFileBytes)
            throw new CollabProtocolException("too_large", "The media file exceeds the size limit.");
        // The chunk must fit inside the declared total; with total 40000 and a 16384-byte chunk,
        // the largest valid offset is 23616.
        if (data.Length > ChunkSize || offset < 0 || offset + data.Length > total)
            throw new CollabProtocolException("invalid_chunk", "Invalid media chunk.");
        lock (_lock)
        {
            if (!_wanted.Contains(hash))
                throw new CollabProtocolException("unexpected_media", "This media file was not requested.");
            // The first chunk fixes the declared total; a later chunk with a different total is
            // rejected.
            if (_incoming.TryGetValue(hash, out var known) && known.Total != total)
                throw new CollabProtocolException("invalid_chunk", "The media size changed during transfer.");
            if (!_incoming.ContainsKey(hash))
            {
                // Quota is checked only when a transfer starts, so the chunks that follow are not
                // checked again.
                var now = DateTime.UtcNow;
                // Completed parts stay on disk when verification fails; a flood of never-finishing
                // huge offers must not make every peer's cache grow without bound.
                var reserved = _incoming
                    .Where(p => _active.TryGetValue(p.Key, out var t) && now - t < StaleTransfer)
                    .Sum(p => Math.Max(0, p.Value.Total - PartLength(p.Value.Path)));
                if (UsedBytes() + reserved + total > QuotaBytes)
                    throw new CollabProtocolException("quota", "The collaboration media cache is full.");
                _incoming[hash] = (PartPath(hash), total);
            }

            _active[hash] = DateTime.UtcNow;
        }

        var path = PartPath(hash);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // FileShare.None makes a concurrent write to the same part file fail instead of
        // interleaving with this one.
        using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        // A chunk that is already on disk returns false so resends cause no rewrite; chunks must
        // arrive in order because a gap throws.
        if (offset < file.Length) return false;
        if (offset > file.Length) throw new CollabProtocolException("invalid_chunk", "A media chunk is missing.");
        file.Seek(offset, SeekOrigin.Begin);
        file.Write(data);
        return true;
    }

    private static long PartLength(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; } catch (IOException) { return 0; }
    }

    private long UsedBytes()
    {
        try
        {
            return Directory.Exists(CacheDirectory)
                ? new DirectoryInfo(CacheDirectory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                : 0;
        }
        catch (IOException) { return 0; }
    }

    /// <summary>Completes a wanted file once every chunk arrived and the hash matches.</summary>
    public bool TryComplete(string hash, string name, out string? path)
    {
        path = null;
        var part = PartPath(hash);
        long total;
        lock (_lock) { if (!_incoming.TryGetValue(hash, out var info)) return false; total = info.Total; }
        string actual;
        try
        {
            // A short file is not complete yet, so it returns false and keeps the part for later
            // chunks.
            if (new FileInfo(part).Length != total) return false;
            using var stream = File.OpenRead(part);
            actual = Convert.ToHexStringLower(SHA256.HashData(stream));
        }
        catch (IOException) { return false; }

        if (actual != hash)
        {
            // A mismatch deletes the part and forgets the transfer, but the hash stays wanted so
            // it can be fetched again.
            TryDelete(part);
            lock (_lock) { _incoming.Remove(hash); _active.Remove(hash); }
            throw new CollabProtocolException("hash_mismatch", "A received media file did not match its hash.");
        }

        var final = CachePath(hash, name);
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        // The part is moved, not copied, so the verified bytes are never stored twice.
        File.Move(part, final, true);
        lock (_lock)
        {
            _incoming.Remove(hash);
            _active.Remove(hash);
            _wanted.Remove(hash);
            _files[hash] = final;
            _hashes[final] = (total, new FileInfo(final).LastWriteTimeUtc, hash);
        }

        path = final;
        // Completed is raised outside the lock with the final cache path.
        Completed?.Invoke(hash, final);
        return true;
    }

    /// <summary>Drops an unverified partial file.</summary>
    public void Abort(string hash)
    {
        if (!IsHash(hash)) return;
        TryDelete(PartPath(hash));
        lock (_lock) { _incoming.Remove(hash); _active.Remove(hash); }
    }

    /// <summary>Reads one chunk of a held file.</summary>
    public byte[]? ReadChunk(string hash, long offset, out long total)
    {
        total = 0;
        var path = PathOf(hash);
        if (path is null) return null;
        try
        {
            using var file = File.OpenRead(path);
            total = file.Length;
            if (offset < 0 || offset > total) return null;
            file.Seek(offset, SeekOrigin.Begin);
            // An offset equal to the total gives an empty buffer, which marks the end of the file
            // for the reader.
            var buffer = new byte[(int)Math.Min(ChunkSize, total - offset)];
            file.ReadExactly(buffer);
            return buffer;
        }
        catch (IOException) { return null; }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
