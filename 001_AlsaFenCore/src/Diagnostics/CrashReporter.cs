using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.Licensing;

namespace AlsaFen.Core.Diagnostics;

/// <summary>
/// Collects reports of abnormal exits in a folder and sends them on request.
///
/// A session marker is written at start and removed at a normal exit; a marker left behind by an
/// earlier run that recorded no exception becomes an "abnormal exit" report. Exceptions are
/// written at once, one file each. Nothing leaves the machine unless <see cref="SendAsync"/> is
/// called for a report.
/// </summary>
public sealed class CrashReporter
{
    private const string Extension = ".crash.json";
    private const string MarkerName = "session.json";
    /// <summary>Reports kept in the folder; older ones are dropped when a new one is written.</summary>
    private const int MaxReports = 20;
    /// <summary>Cap on the text of one report.</summary>
    private const int MaxTextChars = 64 * 1024;

    private readonly string _folder;
    private readonly string _version;
    private readonly string _platform;
    private readonly Lock _lock = new();
    private bool _recordedThisSession;

    /// <summary>Creates the folder; throws IOException/UnauthorizedAccessException when it can't.</summary>
    public CrashReporter(string folder, string version, string platform)
    {
        _folder = folder;
        _version = version;
        _platform = platform;
        Directory.CreateDirectory(folder);
    }

    /// <summary>The lower-case platform name the server knows: macos, windows or linux.</summary>
    public static string PlatformName() =>
        OperatingSystem.IsMacOS() ? "macos"
        : OperatingSystem.IsWindows() ? "windows"
        : OperatingSystem.IsLinux() ? "linux"
        : RuntimeInformation.OSDescription.Split(' ', 2)[0].ToLowerInvariant();

    /// <summary>The process architecture: x64, arm64, ...</summary>
    public static string ArchitectureName() =>
        RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    /// <summary>One line naming the system a report comes from.</summary>
    public static string PlatformSource() =>
        $"{PlatformName()} {ArchitectureName()}; {RuntimeInformation.OSDescription}; .NET {Environment.Version}";

    private string MarkerPath => Path.Combine(_folder, MarkerName);

    /// <summary>
    /// Marks this run as started. A marker left by a run that did not end normally becomes a
    /// report, unless that run already recorded its exception.
    /// </summary>
    public void BeginSession()
    {
        lock (_lock)
        {
            if (File.Exists(MarkerPath))
            {
                try
                {
                    var old = JsonNode.Parse(File.ReadAllText(MarkerPath)) as JsonObject;
                    bool recorded = old?["recorded"]?.GetValue<bool>() ?? false;
                    if (!recorded)
                    {
                        var started = old?["started"]?.GetValue<string>() ?? "?";
                        var version = old?["version"]?.GetValue<string>() ?? _version;
                        Write(version, $"Abnormal exit: the session started {started} (process {old?["pid"]}) did not end normally.\n"
                            + "No exception was recorded; the process was killed, ran out of memory or crashed in native code.");
                    }
                }
                catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
                {
                    Write(_version, "Abnormal exit: an earlier session did not end normally.");
                }
            }
            _recordedThisSession = false;
            WriteMarker();
        }
    }

    /// <summary>Removes the session marker: the run ended normally.</summary>
    public void EndSession()
    {
        lock (_lock)
        {
            try { File.Delete(MarkerPath); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Trace.WriteLine($"Crash reports: {e.Message}"); }
        }
    }

    /// <summary>Writes a report for an exception at once; never throws.</summary>
    public void RecordException(Exception exception, string source)
    {
        try
        {
            lock (_lock)
            {
                Write(_version, $"Unhandled exception ({source}):\n{exception}");
                _recordedThisSession = true;
                if (File.Exists(MarkerPath)) WriteMarker();
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Trace.WriteLine($"Crash reports: {e.Message}");
        }
    }

    /// <summary>Reports waiting to be sent, newest first.</summary>
    public IReadOnlyList<CrashReport> Pending()
    {
        lock (_lock)
        {
            var reports = new List<CrashReport>();
            foreach (var file in Directory.EnumerateFiles(_folder, "*" + Extension))
                if (Read(file) is { } report) reports.Add(report);
            return [.. reports.OrderByDescending(r => r.TimeUtc).ThenByDescending(r => r.Id, StringComparer.Ordinal)];
        }
    }

    /// <summary>Deletes a report without sending it.</summary>
    public void Discard(string id)
    {
        var report = Find(id);
        lock (_lock) File.Delete(report.Path);
    }

    /// <summary>
    /// Sends one report to <c>{server}/api/v1/crashes</c> and deletes it once the server accepted
    /// it. Only https, or http on a loopback address, is used.
    /// </summary>
    public async Task SendAsync(string id, string server, HttpMessageHandler? handler = null, CancellationToken ct = default)
    {
        var report = Find(id);
        if (!LicenseKeyring.IsAcceptableServer(server))
            throw new InvalidOperationException("The crash report server must use https.");
        var body = new JsonObject
        {
            ["id"] = report.Id,
            ["time"] = report.TimeUtc.ToString("O", CultureInfo.InvariantCulture),
            ["version"] = report.Version,
            ["platform"] = PlatformName(),
            ["architecture"] = ArchitectureName(),
            ["system"] = _platform,
            ["text"] = report.Text,
        };
        using var http = new HttpClient(handler ?? new HttpClientHandler(), handler is null) { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"DradaZa/{_version}");
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsJsonAsync(server.TrimEnd('/') + "/api/v1/crashes", body, ct);
        }
        catch (HttpRequestException e)
        {
            throw new IOException("The crash report server is unreachable: " + e.Message, e);
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new IOException("The crash report server did not answer in time.", e);
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new IOException($"The crash report server refused the report ({(int)response.StatusCode} {response.ReasonPhrase}).");
        }
        lock (_lock)
        {
            if (File.Exists(report.Path)) File.Delete(report.Path);
        }
    }

    private CrashReport Find(string id) =>
        Pending().FirstOrDefault(r => r.Id == id)
        ?? throw new ArgumentException($"No crash report '{id}'.");

    private void WriteMarker()
    {
        var marker = new JsonObject
        {
            ["pid"] = Environment.ProcessId,
            ["started"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ["version"] = _version,
            ["recorded"] = _recordedThisSession,
        };
        File.WriteAllText(MarkerPath, marker.ToJsonString());
    }

    private void Write(string version, string text)
    {
        var time = DateTime.UtcNow;
        var id = time.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..8];
        if (text.Length > MaxTextChars) text = text[..MaxTextChars];
        var body = new JsonObject
        {
            ["id"] = id,
            ["time"] = time.ToString("O", CultureInfo.InvariantCulture),
            ["version"] = version,
            ["platform"] = _platform,
            ["text"] = text,
        };
        var path = Path.Combine(_folder, id + Extension);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, body.ToJsonString(), Encoding.UTF8);
        File.Move(tmp, path, overwrite: true);
        // Keep the folder bounded: the oldest reports go first.
        var files = Directory.GetFiles(_folder, "*" + Extension);
        if (files.Length > MaxReports)
            foreach (var old in files.OrderBy(File.GetLastWriteTimeUtc).Take(files.Length - MaxReports))
                File.Delete(old);
    }

    private static CrashReport? Read(string path)
    {
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject o) return null;
            var time = DateTime.Parse(o["time"]?.GetValue<string>() ?? "", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return new CrashReport(
                o["id"]?.GetValue<string>() ?? Path.GetFileName(path)[..^Extension.Length],
                time.ToUniversalTime(),
                o["version"]?.GetValue<string>() ?? "",
                o["text"]?.GetValue<string>() ?? "",
                path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }
}
