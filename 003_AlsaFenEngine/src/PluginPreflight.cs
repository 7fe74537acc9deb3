/*
 * Checks plug-ins in a separate helper process before a create or load commits, and caches each
 * outcome by type ID, sample rate, file fingerprint and saved-state hash. ValidateAsync and
 * ValidateStateAsync both lead to CheckAsync. CheckAsync builds the key, trims the cache and
 * stores a Lazy task, so concurrent callers with the same key share one RunAsync. RunAsync starts
 * the helper, can write saved state to a private temp folder, and drains both output streams into
 * a Capture under a timeout. Parse then turns the captured stage and JSON line into a result.
 * Changed is raised after every run and every clear.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlsaFen.Engine;

/// Runs latent plug-in failures in a disposable process before a create/load
/// commits. Check results are cached until cleared.
public sealed class PluginPreflight {
   /// <summary>
   /// Shared instance that uses the helper binary beside the application and allows 15 seconds per
   /// check.
   /// </summary>
   public static PluginPreflight Default { get; } = new(
      Path.Combine(AppContext.BaseDirectory,
         OperatingSystem.IsWindows() ? "nd_plugin_scan.exe" : "nd_plugin_scan"),
      TimeSpan.FromSeconds(15), null, false);

   /// <summary>
   /// Disabled instance: validation returns a successful "complete" result without starting the
   /// helper, and the 1 second timeout only has to pass the constructor's range check.
   /// </summary>
   public static PluginPreflight None { get; } = new(
      Path.Combine(AppContext.BaseDirectory,
         OperatingSystem.IsWindows() ? "nd_plugin_scan.exe" : "nd_plugin_scan"),
      TimeSpan.FromSeconds(1), null, true);

   /// <summary>
   /// 64 MiB, or 67,108,864 bytes, is the largest saved state ValidateStateAsync accepts.
   /// </summary>
   public const int MaxStateBytes = 64 * 1024 * 1024;
   public event EventHandler? Changed;
   private readonly bool _disabled;
   public bool IsDisabled => _disabled;
   /// <summary>
   /// ExecutionAndPublication makes each stored Lazy start its check at most once, even when
   /// several callers read Value together.
   /// </summary>
   private readonly ConcurrentDictionary<Key, Lazy<Task<PluginValidationResult>>>
      _checks = new();

   /// <summary>
   /// Reads Value only when IsValueCreated is true, so listing results never starts a check;
   /// running, faulted and cancelled tasks are left out, and only the newest 256 by CheckedAt are
   /// kept.
   /// </summary>
   public IReadOnlyList<PluginValidationResult> Results => _checks.Values
      .Where(v => v.IsValueCreated && v.Value.IsCompletedSuccessfully)
      .Select(v => v.Value.Result)
      .OrderByDescending(r => r.CheckedAt)
      .Take(256)
      .ToArray();

   public PluginPreflight(string helperPath, TimeSpan timeout,
      string? tempRoot = null, bool disabled = false) {
      HelperPath = Path.GetFullPath(helperPath);
      // Timeout must be greater than zero and at most two minutes.
      if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(2))
         throw new ArgumentOutOfRangeException(nameof(timeout));
      Timeout = timeout;
      TempRoot = Path.GetFullPath(tempRoot ?? Path.GetTempPath());
      _disabled = disabled;
   }

   public string HelperPath { get; }
   public TimeSpan Timeout { get; }
   public string TempRoot { get; }

   /// <summary>
   /// The prefix match is ordinal and case-sensitive, so "CLAP:..." is not treated as a plug-in.
   /// </summary>
   public static bool IsPlugin(string? typeId) => typeId is not null
      && (typeId.StartsWith("clap:", StringComparison.Ordinal)
         || typeId.StartsWith("vst3:", StringComparison.Ordinal)
         || typeId.StartsWith("au:", StringComparison.Ordinal));

   /// <summary>
   /// When fresh is true, every cached entry for this type ID is dropped before the check, whatever
   /// its rate or state.
   /// </summary>
   public Task<PluginValidationResult> ValidateAsync(string typeId,
      uint sampleRate = 48_000, bool fresh = false) => _disabled
      ? Task.FromResult(new PluginValidationResult(typeId, true, "complete", null,
         DateTimeOffset.UtcNow, false, "load"))
      : CheckAsync(typeId, sampleRate, ReadOnlyMemory<byte>.Empty, fresh);

   /// <summary>
   /// The size check runs only when enabled and throws at the call itself rather than inside a
   /// task; a disabled instance accepts any state.
   /// </summary>
   public Task<PluginValidationResult> ValidateStateAsync(string typeId,
      ReadOnlyMemory<byte> state, uint sampleRate = 48_000) => _disabled
      ? Task.FromResult(new PluginValidationResult(typeId, true, "complete", null,
         DateTimeOffset.UtcNow, false, "load"))
      : state.Length is <= 0 or > MaxStateBytes
         ? throw new ArgumentException("Invalid saved plug-in state size.", nameof(state))
         : CheckAsync(typeId, sampleRate, state, false);

   /// <summary>
   /// A null or empty typeId clears everything, and Changed is raised even if nothing was removed.
   /// </summary>
   public void Clear(string? typeId = null) {
      foreach (var key in _checks.Keys)
         if (string.IsNullOrEmpty(typeId) || key.TypeId == typeId)
            _checks.TryRemove(key, out _);
      Changed?.Invoke(this, EventArgs.Empty);
   }

   /// <summary>
   /// Removes only completed checks whose result is not Ok; in-flight and faulted entries stay.
   /// </summary>
   public void ClearFailures() {
      foreach (var (key, value) in _checks)
         if (value.IsValueCreated && value.Value.IsCompletedSuccessfully
            && !value.Value.Result.Ok)
            _checks.TryRemove(key, out _);
      Changed?.Invoke(this, EventArgs.Empty);
   }

   private async Task<PluginValidationResult> CheckAsync(string typeId, uint rate,
      ReadOnlyMemory<byte> state, bool fresh) {
      // Needs at least one character between the colon and the first '|', and must not end in '|';
      // "clap:/x.clap|id" passes (':' at 4, '|' at 12 ≥ 6), while an ID without '|' gives -1 and
      // is rejected.
      if (!IsPlugin(typeId) || typeId.Length > 4096
         || typeId.IndexOf('|') < typeId.IndexOf(':') + 2 || typeId.EndsWith('|'))
         throw new ArgumentException("A complete plug-in type ID is required.",
            nameof(typeId));
      if (rate is < 8_000 or > 768_000) throw new ArgumentOutOfRangeException(nameof(rate));
      // A change to the helper binary or to the plug-in files yields a new key, so older results
      // stop matching; they stay cached until cleared or evicted.
      var fingerprint = FileStamp(HelperPath) + ":" + PluginStamp(typeId);
      // Load checks use an empty hash, so they never share a key with a state check.
      var stateHash = state.IsEmpty ? ""
         : Convert.ToHexString(SHA256.HashData(state.Span));
      var key = new Key(typeId, rate, fingerprint, stateHash);
      if (fresh) foreach (var old in _checks.Keys.Where(k => k.TypeId == typeId))
         _checks.TryRemove(old, out _);
      // Bound the number of cached checks.
      if (_checks.Count >= 512) foreach (var old in _checks.Keys.Take(128))
         _checks.TryRemove(old, out _);
      // Each call makes a new Lazy, but only the one GetOrAdd stores ever has Value read, so a
      // losing Lazy never starts RunAsync.
      var lazy = new Lazy<Task<PluginValidationResult>>(
         () => RunAsync(typeId, rate, state), LazyThreadSafetyMode.ExecutionAndPublication);
      var entry = _checks.GetOrAdd(key, lazy);
      var result = await entry.Value.ConfigureAwait(false);
      // A result taken from an entry added by another call is marked Cached; failed results are
      // cached as well.
      return ReferenceEquals(lazy, entry) ? result : result with { Cached = true };
   }

   private static string FileStamp(string path) {
      var i = new FileInfo(path);
      // The stamp is "length:ticks" of the last write, or "missing" if the file does not exist.
      return i.Exists ? $"{i.Length}:{i.LastWriteTimeUtc.Ticks}" : "missing";
   }

   private static string PluginStamp(string typeId) {
      // The path lies between the first ':' and the last '|'; "vst3:/p/A.vst3|x" gives
      // "/p/A.vst3".
      int start = typeId.IndexOf(':') + 1, end = typeId.LastIndexOf('|');
      var path = typeId[start..end];
      if (File.Exists(path)) return FileStamp(path);
      // When the path is neither a file nor a directory, only the OS version string is stamped, so
      // only a change to it invalidates the entry.
      if (!Directory.Exists(path)) return "system:" + Environment.OSVersion.VersionString;
      var parts = new List<string> {
         Directory.GetLastWriteTimeUtc(path).Ticks.ToString(CultureInfo.InvariantCulture),
      };
      // For bundle directories, up to 64 files from each known binary folder are stamped in
      // ordinal order, so the string stays stable between calls.
      foreach (var relative in new[] {
         "Contents/MacOS", "Contents/x86_64-win", "Contents/arm64-win",
         "Contents/x86_64-linux", "Contents/aarch64-linux",
      }) {
         var directory = Path.Combine(path, relative);
         if (Directory.Exists(directory))
            parts.AddRange(Directory.EnumerateFiles(directory)
               .Order(StringComparer.Ordinal).Take(64)
               .Select(p => p + ":" + FileStamp(p)));
      }
      return string.Join(';', parts);
   }

   private async Task<PluginValidationResult> RunAsync(
      string typeId, uint rate, ReadOnlyMemory<byte> state) {
      var scope = state.IsEmpty ? "load" : "state";
      string? stateFolder = null;
      // The token makes both the output prefix and the temp folder name unique to this run; helper
      // lines without "NDPROBE <token> " are ignored.
      var token = Guid.NewGuid().ToString("N");
      var capture = new Capture("NDPROBE " + token + " ");
      try {
         using var process = new Process {
            StartInfo = new ProcessStartInfo(HelperPath) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            }
         };
         // Arguments in order: --probe, type ID, rate, 512, token, and the state file path when
         // there is one.
         foreach (var a in new[] { "--probe", typeId,
            rate.ToString(CultureInfo.InvariantCulture), "512", token })
            process.StartInfo.ArgumentList.Add(a);
         if (!state.IsEmpty) {
            // Private folder with a unique random name.
            stateFolder = Path.Combine(TempRoot, "vibedaw-probe-" + token);
            Directory.CreateDirectory(stateFolder);
            // On Unix the folder and the file are limited to the owner's permission bits.
            if (!OperatingSystem.IsWindows())
               File.SetUnixFileMode(stateFolder, UnixFileMode.UserRead
                  | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var stateFile = Path.Combine(stateFolder, "state.bin");
            await File.WriteAllBytesAsync(stateFile, state.ToArray()).ConfigureAwait(false);
            if (!OperatingSystem.IsWindows())
               File.SetUnixFileMode(stateFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            process.StartInfo.ArgumentList.Add(stateFile);
            state = ReadOnlyMemory<byte>.Empty;
         }
         process.Start();
         // The deadline starts after the process starts and covers both waiting for exit and
         // finishing the drains.
         using var deadline = new CancellationTokenSource(Timeout);
         try {
            // Both streams are drained at once so neither pipe fills and blocks the helper; stderr
            // text is read and thrown away.
            var output = DrainAsync(process.StandardOutput, capture, deadline.Token);
            var errors = DrainAsync(process.StandardError, null, deadline.Token);
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            await Task.WhenAll(output, errors).ConfigureAwait(false);
         } catch (OperationCanceledException) {
            // The whole tree is killed because the plug-in may start children; the timeout message
            // names the last phase the helper reported.
            Kill(process);
            try { process.WaitForExit(1000); } catch (InvalidOperationException) { }
            return Fail($"Plug-in check timed out after {Timeout.TotalSeconds:0.#} s during {capture.Stage}.");
         }
         return Parse(typeId, capture, process.ExitCode, scope);
      } catch (Exception e) when (e is IOException or UnauthorizedAccessException
         or InvalidOperationException or System.ComponentModel.Win32Exception) {
         // These start-up and I/O errors become a failed result instead of an exception, and that
         // result is cached like any other.
         return Fail("Plug-in check could not run: " + e.Message);
      } finally {
         // The state folder is deleted whether the check succeeded or not; errors during deletion
         // are ignored.
         if (stateFolder is not null) try {
            Directory.Delete(stateFolder, true);
         } catch (IOException) { } catch (UnauthorizedAccessException) { }
         Changed?.Invoke(this, EventArgs.Empty);
      }

      PluginValidationResult Fail(string message) => new(
         typeId, false, capture.Stage, message, DateTimeOffset.UtcNow, false, scope);
   }

   /// <summary>
   /// On Windows, negative exit codes are shown as unsigned hex, so -1 becomes 0xFFFFFFFF.
   /// </summary>
   private static string ExitCodeText(int code) => OperatingSystem.IsWindows() && code < 0
      ? "0x" + ((uint)code).ToString("X8", CultureInfo.InvariantCulture)
      : code.ToString(CultureInfo.InvariantCulture);

   private static PluginValidationResult Parse(string typeId, Capture capture,
      int exitCode, string scope) {
      PluginValidationResult Fail(string message) => new(
         typeId, false, capture.Stage, message,
         DateTimeOffset.UtcNow, false, scope);
      // A nonzero exit with no JSON line is reported as a crash at the last reported phase.
      if (exitCode != 0 && capture.Json is null)
         return Fail($"Plug-in check crashed during {capture.Stage} (exit code {ExitCodeText(exitCode)}).");
      try {
         if (capture.Json is null)
            return Fail($"Plug-in checker ended during {capture.Stage} without a complete result (exit code {exitCode}).");
         // A missing property or a wrong value type throws, and the catch below turns that into an
         // "Invalid plug-in check result" failure.
         using var doc = JsonDocument.Parse(capture.Json);
         var root = doc.RootElement;
         if (root.GetProperty("protocol").GetInt32() != 1
            || root.GetProperty("typeId").GetString() != typeId)
            return Fail("Plug-in checker protocol/result does not match the request.");
         // A nonzero exit fails even when the JSON says ok; the helper's error string is used when
         // it is a string.
         if (exitCode != 0 || root.GetProperty("ok").ValueKind != JsonValueKind.True)
            return Fail(root.TryGetProperty("error", out var err)
               && err.ValueKind == JsonValueKind.String
               ? err.GetString()! : $"Plug-in checker exited with code {exitCode} during {capture.Stage}.");
         var stage = root.GetProperty("stage").GetString();
         return stage == "complete"
            ? new(typeId, true, "complete", null, DateTimeOffset.UtcNow, false, scope)
            : Fail("Incomplete plug-in check result.");
      } catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) {
         return Fail("Invalid plug-in check result: " + e.Message);
      }
   }

   /// <summary>
   /// Keeps only lines with this run's prefix: "phase X" sets Stage and a body starting with '{'
   /// replaces Json, so the last JSON line wins. Stage is volatile because the timeout path reads
   /// it while a drain task may be writing it.
   /// </summary>
   private sealed class Capture(string prefix) {
      private volatile string _stage = "start";
      public string Stage => _stage;
      public string? Json { get; private set; }
      public void Line(string line) {
         if (!line.StartsWith(prefix, StringComparison.Ordinal)) return;
         var body = line[prefix.Length..];
         if (body.StartsWith("phase ", StringComparison.Ordinal)) _stage = body[6..];
         else if (body.StartsWith('{')) Json = body;
      }
   }

   /// <summary>
   /// Record equality compares all four fields, which is what lets GetOrAdd find an earlier check.
   /// </summary>
   private sealed record Key(string TypeId, uint Rate, string Fingerprint, string StateHash);

   /// <summary>
   /// Splits on '\n' and trims a trailing '\r'. A line longer than 16 KiB is dropped up to its next
   /// newline, and without a capture nothing is buffered. Read errors are swallowed only after the
   /// deadline has fired; any others propagate.
   /// </summary>
   private static async Task DrainAsync(StreamReader reader,
      Capture? capture, CancellationToken cancellation) {
      var buffer = new char[2048];
      var current = new StringBuilder();
      bool discarding = false;
      try {
         while (await reader.ReadAsync(buffer.AsMemory(), cancellation)
            .ConfigureAwait(false) is var n and > 0)
            for (int i = 0; i < n; ++i) {
               // Normal helper lines are small, but a third-party plug-in also
               // writes directly to this descendant process' standard streams.
               // Never retain that entire backlog only to inspect a few markers;
               // even large logs must keep flowing or WaitForExitAsync can hang.
               if (buffer[i] == '\n') {
                  if (!discarding) capture?.Line(current.ToString().TrimEnd('\r'));
                  current.Clear(); discarding = false;
               } else if (!discarding && capture is not null) {
                  if (current.Length >= 16 * 1024) { discarding = true; current.Clear(); }
                  else current.Append(buffer[i]);
               }
            }
         // A final line with no newline is still delivered at end of stream, without '\r'
         // trimming.
         if (!discarding && current.Length > 0) capture?.Line(current.ToString());
      } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
      } catch (IOException) when (cancellation.IsCancellationRequested) {
      } catch (ObjectDisposedException) when (cancellation.IsCancellationRequested) {
      }
   }

   private static void Kill(Process process) {
      // Errors from a process that has already exited or cannot be killed are ignored.
      try { process.Kill(entireProcessTree: true); }
      catch (InvalidOperationException) { }
      catch (System.ComponentModel.Win32Exception) { }
   }
}
