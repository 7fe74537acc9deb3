/*
 * Keeps an index of VST3 and CLAP plug-in bundles found under the default and user folders, plus
 * macOS Audio Units, and saves it as a JSON cache. ScanAsync walks the folders with
 * FindPluginFiles and reuses cached entries whose Stamp is unchanged. It hands the rest to the
 * PluginScanner with bounded concurrency. Then, under _lock, it replaces _entries, rebuilds the
 * published lists and rewrites the cache file. LoadCache fills the same state from that file, so
 * callers see plug-ins before a scan ends, and Changed tells readers when to reread.
 */
using System.IO.Compression;
using System.Text.Json;
using AlsaFen.Core;

namespace AlsaFen.Core.Plugins;

/// <summary>
/// One bundle path whose scan reported an error, with that error text; Publish builds these from
/// cached entries.
/// </summary>
public sealed record PluginScanFailure(string Path, string Error);

/// <summary>
/// Thread-safe cached plugin index, updated by asynchronous scanner jobs. The UI reads snapshots.
/// </summary>
public sealed class PluginCatalog
{
    /// <summary>
    /// SaveCache writes this number into the cache file; LoadCache ignores a file whose version
    /// differs.
    /// </summary>
    private const int CacheVersion = 1;
    /// <summary>
    /// Upper bound on concurrent scanner calls for bundle files; the Audio Unit scan runs outside
    /// this limit.
    /// </summary>
    private const int Parallelism = 4;

    private readonly string _cachePath;
    private readonly PluginScanner? _scanner;
    /// <summary>
    /// Guards _entries, _audioUnits and the publish-and-save step; the snapshot fields are replaced
    /// by new lists rather than changed in place.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Set to 1 while a scan runs and 0 otherwise; Interlocked.Exchange sets it in ScanAsync and
    /// its finally block clears it.
    /// </summary>
    private int _scanning;

    /// <summary>
    /// Per-bundle scan results keyed by exact path, failed scans included, so a failing bundle is
    /// not rescanned until its stamp changes or a full scan is requested.
    /// </summary>
    private Dictionary<string, CacheEntry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Audio Unit results; they are kept from the cache or an earlier scan whenever a scan does not
    /// produce new ones.
    /// </summary>
    private List<PluginInfo> _audioUnits = [];
    private IReadOnlyList<PluginInfo> _plugins = [];
    private IReadOnlyList<PluginScanFailure> _failures = [];

    public IReadOnlyList<string> ExtraFolders { get; set; } = [];
    public bool IncludeSystemPlugins { get; set; } = true;

    public PluginCatalog(string cachePath, PluginScanner? scanner = null)
    {
        _cachePath = cachePath;
        _scanner = scanner;
    }

    /// <summary>Default catalog under the app data directory.</summary>
    public static PluginCatalog CreateDefault()
    {
        var cachePath = Path.Combine(AppPaths.DataDirectory, "plugins.json");
        // Without a scanner the catalog can only load its cache: CanScan is false and ScanAsync
        // returns at once.
        var scannerPath = PluginScanner.FindScanner();
        var scanner = scannerPath == null
            ? null
            : new PluginScanner(scannerPath, TimeSpan.FromSeconds(60));

        return new PluginCatalog(cachePath, scanner);
    }

    /// <summary>Raised when a scan starts and when it ends.</summary>
    public event EventHandler? Changed;

    /// <summary>Immutable snapshot, sorted by vendor then name.</summary>
    public IReadOnlyList<PluginInfo> Plugins => _plugins;

    public IReadOnlyList<PluginScanFailure> Failures => _failures;

    public bool IsScanning => Volatile.Read(ref _scanning) != 0;

    public bool CanScan => _scanner != null;

    /// <summary>
    /// Linear search over the current snapshot; returns null when no plug-in has this type id.
    /// </summary>
    public PluginInfo? Find(string typeId)
        => _plugins.FirstOrDefault(p => p.TypeId == typeId);

    /// <summary>
    /// Conventional plugin folders. The scan folder rule is allowlist(closed): only these folders and the
    /// custom folders the user adds themselves are scanned.
    /// </summary>
    public static IReadOnlyList<string> DefaultFolders()
    {
        // Folders are returned whether or not they exist; Collect skips missing ones.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        if (OperatingSystem.IsMacOS())
        {
            return
            [
                Path.Combine(home, "Library/Audio/Plug-Ins/VST3"),
                "/Library/Audio/Plug-Ins/VST3",
                Path.Combine(home, "Library/Audio/Plug-Ins/CLAP"),
                "/Library/Audio/Plug-Ins/CLAP",
            ];
        }

        if (OperatingSystem.IsWindows())
        {
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            return
            [
                Path.Combine(programFiles, "VST3"),
                Path.Combine(localAppData, "Programs", "Common", "VST3"),
                Path.Combine(programFiles, "CLAP"),
                Path.Combine(localAppData, "Programs", "Common", "CLAP"),
            ];
        }

        return
        [
            Path.Combine(home, ".vst3"),
            "/usr/lib/vst3",
            "/usr/local/lib/vst3",
            Path.Combine(home, ".clap"),
            "/usr/lib/clap",
            "/usr/local/lib/clap",
        ];
    }

    /// <summary>Recursive scan: plugin bundles are collected, other subfolders are walked.</summary>
    public static IReadOnlyList<string> FindPluginFiles(IEnumerable<string> folders)
    {
        var result = new List<string>();

        // Each distinct folder is walked from depth 0; results keep folder order, then ordinal
        // entry order within each folder.
        foreach (var folder in folders.Distinct())
            Collect(folder, 0, result);

        return result;
    }

    /// <summary>Scans all plugin folders. Unchanged files are taken from the cache.</summary>
    /// <remarks>full = skip the cache and rescan all files.</remarks>
    public async Task ScanAsync(bool full = false, IProgress<string>? progress = null, CancellationToken cancellation = default)
    {
        // Only one scan runs at a time: a concurrent call returns immediately, without waiting and
        // without raising Changed.
        if (_scanner == null || Interlocked.Exchange(ref _scanning, 1) != 0)
            return;

        Changed?.Invoke(this, EventArgs.Empty);

        try
        {
            var folders = IncludeSystemPlugins
                ? DefaultFolders()
                : [];

            // With system plugins excluded, only ExtraFolders are walked.
            var files = FindPluginFiles(folders.Concat(ExtraFolders));

            Dictionary<string, CacheEntry> cache;

            // The scan works on a copy, so the lock is not held during file system access and
            // scanning.
            lock (_lock)
                cache = new Dictionary<string, CacheEntry>(_entries, StringComparer.Ordinal);

            var next = new Dictionary<string, CacheEntry>(StringComparer.Ordinal);
            var toScan = new List<(string Path, long Stamp)>();

            // Only files found now enter next, so bundles that disappeared drop out. A cached
            // entry is reused only when its stamp equals the current one, e.g. stored 250 and
            // current 250; any difference means a rescan.
            foreach (var file in files)
            {
                var stamp = Stamp(file);

                if (!full && cache.TryGetValue(file, out var hit) && hit.Stamp == stamp)
                    next[file] = hit;
                else
                    toScan.Add((file, stamp));
            }

            using var gate = new SemaphoreSlim(Parallelism);

            // ToList starts every task at once; the semaphore then lets at most Parallelism of
            // them call the scanner together.
            var tasks = toScan.Select(async item =>
            {
                // The wait sits outside the try, so a cancelled wait does not release a slot it
                // never took.
                await gate.WaitAsync(cancellation).ConfigureAwait(false);

                try
                {
                    progress?.Report(Path.GetFileName(item.Path));

                    var result = await _scanner.ScanAsync(item.Path, cancellation).ConfigureAwait(false);

                    // Tasks finish concurrently, so writes to the shared dictionary are
                    // serialized.
                    lock (next)
                    {
                        // The error is stored alongside any plugins, so Publish can list the path
                        // under Failures.
                        next[item.Path] = new CacheEntry(item.Stamp, [.. result.Plugins], result.Error);
                    }
                }
                finally
                {
                    gate.Release();
                }
            }).ToList();

            List<PluginInfo>? audioUnits = null;

            // This scan runs while the file tasks are in flight; a failed Audio Unit scan keeps
            // the previous list.
            if (OperatingSystem.IsMacOS() && IncludeSystemPlugins)
            {
                progress?.Report("Audio Units");

                var auResult = await _scanner.ScanAsync("--au", cancellation).ConfigureAwait(false);

                if (auResult.Ok)
                    audioUnits = [.. auResult.Plugins];
            }

            // If cancellation or a scanner exception surfaces here, the block below is skipped and
            // the previous entries and snapshots stay in place.
            await Task.WhenAll(tasks).ConfigureAwait(false);

            lock (_lock)
            {
                _entries = next;

                if (audioUnits != null)
                    _audioUnits = audioUnits;

                // Publish and SaveCache both run under _lock, so a concurrent LoadCache cannot
                // interleave with them.
                Publish();
                SaveCache();
            }
        }
        finally
        {
            // The flag is cleared before the final Changed, so handlers see IsScanning as false.
            Volatile.Write(ref _scanning, 0);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Publish()
    {
        // Duplicate TypeIds keep their first occurrence; bundle plugins come before Audio Units in
        // the sequence, so a bundle plugin wins over an Audio Unit with the same id. Sorting
        // ignores case, first by vendor, then by name.
        _plugins = _entries.Values
            .SelectMany(e => e.Plugins)
            .Concat(_audioUnits)
            .GroupBy(p => p.TypeId)
            .Select(g => g.First())
            .OrderBy(p => p.Vendor, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Lists every cached path with an error, sorted by exact path, whether or not that path
        // also produced plugins.
        _failures = _entries
            .Where(e => e.Value.Error != null)
            .Select(e => new PluginScanFailure(e.Key, e.Value.Error!))
            .OrderBy(f => f.Path, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Fills the catalog from the cache file written by the last scan, so the plug-ins are known
    /// before a new scan finishes. A missing, unreadable or older-version cache leaves it empty.
    /// </summary>
    public void LoadCache()
    {
        PluginCacheDto? dto;
        try
        {
            if (!File.Exists(_cachePath)) return;
            dto = JsonSerializer.Deserialize(File.ReadAllBytes(_cachePath), PluginCacheContext.Default.PluginCacheDto);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return;
        }
        // A null document or a version mismatch returns before taking the lock, so existing state
        // stays and Changed is not raised.
        if (dto is null || dto.Version != CacheVersion) return;
        lock (_lock)
        {
            // Empty paths are dropped, duplicate paths keep their first record, and missing plugin
            // lists become empty.
            _entries = (dto.Files ?? [])
                .Where(f => f.Path.Length > 0)
                .GroupBy(f => f.Path, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => new CacheEntry(g.First().Stamp, g.First().Plugins ?? [], g.First().Error), StringComparer.Ordinal);
            _audioUnits = dto.AudioUnits ?? [];
            Publish();
        }
        // Raised after the lock is released.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// ScanAsync calls this while holding _lock, so _entries and _audioUnits cannot change during
    /// serialization.
    /// </summary>
    private void SaveCache()
    {
        try
        {
            var dto = new PluginCacheDto
            {
                Version = CacheVersion,
                Files = _entries
                    .Select(e => new PluginCacheFileDto { Path = e.Key, Stamp = e.Value.Stamp, Plugins = e.Value.Plugins, Error = e.Value.Error })
                    .ToList(),
                AudioUnits = _audioUnits,
            };

            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);

            // The file is written under a temporary name and then moved over the cache, so an
            // interrupted write leaves the previous cache file in place.
            var tmp = _cachePath + ".tmp";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(dto, PluginCacheContext.Default.PluginCacheDto));
            File.Move(tmp, _cachePath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The cache is only an acceleration. It is simply rescanned next time if it cannot be written.
        }
    }

    private static void Collect(string folder, int depth, List<string> result)
    {
        // Depth counts from 0 at each root folder, so at most seven levels are examined; a missing
        // folder yields nothing.
        if (depth > 6 || !Directory.Exists(folder))
            return;

        IEnumerable<string> entries;

        try
        {
            // ToList forces the listing inside the try, so access errors during enumeration are
            // caught here.
            entries = Directory.EnumerateFileSystemEntries(folder).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return;
        }

        // Ordinal sorting keeps the result order the same from run to run.
        foreach (var entry in entries.Order(StringComparer.Ordinal))
        {
            // A .vst3 or .clap entry, file or directory, is taken as a bundle and not entered;
            // other directories are walked.
            if (entry.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase) ||
                entry.EndsWith(".clap", StringComparison.OrdinalIgnoreCase))
            {
                result.Add(entry);
            }
            else if (Directory.Exists(entry))
            {
                Collect(entry, depth + 1, result);
            }
        }
    }

    /// <summary>Stamp covering the content of the bundle: file time and the time of main plist/moduleinfo.</summary>
    private static long Stamp(string path)
    {
        try
        {
            // A plain file's stamp is just its last write time in UTC ticks.
            if (File.Exists(path))
                return File.GetLastWriteTimeUtc(path).Ticks;

            var stamp = Directory.GetLastWriteTimeUtc(path).Ticks;

            // For a directory bundle the newest time among the bundle and these inner items wins,
            // e.g. bundle 100 and Info.plist 250 give 250; missing items are ignored.
            foreach (var inner in new[] { "Contents", "Contents/Info.plist", "Contents/moduleinfo.json", "Contents/Resources/moduleinfo.json" })
            {
                var innerPath = Path.Combine(path, inner);

                if (File.Exists(innerPath))
                    stamp = Math.Max(stamp, File.GetLastWriteTimeUtc(innerPath).Ticks);
                else if (Directory.Exists(innerPath))
                    stamp = Math.Max(stamp, Directory.GetLastWriteTimeUtc(innerPath).Ticks);
            }

            return stamp;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable bundle gets stamp 0.
            return 0;
        }
    }

    /// <summary>
    /// One bundle's scan outcome as held in memory; its stamp decides whether the next scan can
    /// reuse it.
    /// </summary>
    private sealed record CacheEntry(long Stamp, List<PluginInfo> Plugins, string? Error);
}

/// <summary>
/// Shape of the JSON cache file, serialized through PluginCacheContext.
/// </summary>
internal sealed class PluginCacheDto
{
    public int Version { get; set; }
    public List<PluginCacheFileDto>? Files { get; set; }
    public List<PluginInfo>? AudioUnits { get; set; }
}

internal sealed class PluginCacheFileDto
{
    /// <summary>
    /// Defaults to empty; LoadCache drops records with an empty path.
    /// </summary>
    public string Path { get; set; } = "";
    public long Stamp { get; set; }
    public List<PluginInfo>? Plugins { get; set; }
    public string? Error { get; set; }
}
