using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace AlsaFen.Core.Plugins;

/// <summary>Runs the out-of-process plugin scanner (`nd_plugin_scan …`) and decodes its result
/// line.  The host owns timeout and kill policy so one broken plugin bundle cannot hang the UI.</summary>
public sealed class PluginScanner
{
    public const string AudioUnitsArgument = "--au";

    public PluginScanner(string scannerPath, TimeSpan timeout)
    {
        ScannerPath = scannerPath;
        Timeout = timeout;
    }

    public string ScannerPath { get; }
    public TimeSpan Timeout { get; }

    /// <summary>Find the scanner helper installed beside the app executable.</summary>
    public static string? FindScanner()
    {
        var platformName = OperatingSystem.IsWindows() ? "nd_plugin_scan.exe" : "nd_plugin_scan";
        var appHelper = Path.Combine(AppContext.BaseDirectory, platformName);
        return File.Exists(appHelper) ? appHelper : null;
    }

    /// <summary>Run the scanner with the given argument (a scan directory or `--au`).  The
    /// cancellation token lets the caller get its thread back when the user gives up waiting.
    ///
    /// Never marshals back to its caller's context: safe from any thread. Continuations happen on a
    /// pool thread.</summary>
    public async Task<PluginScanResult> ScanAsync(string argument, CancellationToken cancellation = default)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo(ScannerPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        process.StartInfo.ArgumentList.Add(argument);
        try
        {
            // Start failures come back as an empty result with a message rather than an exception,
            // so a missing or non-executable helper reads like any other failed scan.
            process.Start();
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            return new PluginScanResult([], $"scanner could not be started: {exception.Message}");
        }

        // Linked to the caller's token, so this source fires for either the caller giving up or
        // the timeout; the catch below tells the two apart by checking the caller's token alone.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeoutSource.CancelAfter(Timeout);
        // Drain both streams concurrently (a full buffer on the failure pipe would wedge the child)
        // and await the exit INSIDE the try: the child finishing is the expected outcome, and the
        // token makes it an ordinary await rather than a thread parked on a kernel wait.
        Task<string> output = process.StandardOutput.ReadToEndAsync(timeoutSource.Token);
        Task<string> errors = process.StandardError.ReadToEndAsync(timeoutSource.Token);
        try
        {
            await process.WaitForExitAsync(timeoutSource.Token).ConfigureAwait(false);
            await Task.WhenAll(output, errors).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The child is killed before anything else happens, in both the timeout and the
            // caller-cancel case, so no scanner outlives this call.
            Kill(process);
            // When the caller cancelled, the cancellation propagates as an exception; only a
            // timeout becomes an ordinary failed result.
            cancellation.ThrowIfCancellationRequested();
            return new PluginScanResult([], $"timed out after {Timeout.TotalSeconds:0} s");
        }
        // The output task has already completed here, so this await only unwraps it; ExitCode is
        // valid because the exit was awaited first.
        return Parse(await output.ConfigureAwait(false), process.ExitCode);
    }

    /// <summary>Pure decoding of the scanner's result line, factored out so the contract can be
    /// tested without spawning anything. The result is the output's LAST `NDSCAN ` line: a
    /// plugin that logs to the scanner's output can interleave extra lines, and an earlier echo
    /// must not stand in for the current result.</summary>
    internal static PluginScanResult Parse(string output, int exitCode)
    {
        // Splitting on '\n' and trimming '\r' accepts both Unix and Windows line endings; a bare
        // '\r' separator would not split.
        var resultLine = output.Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .LastOrDefault(l => l.StartsWith("NDSCAN ", StringComparison.Ordinal));
        if (resultLine is null)
        {
            // No result line: a nonzero exit code is reported as a crash, since "no result"
            // would hide the crash reason from anyone debugging a broken bundle.
            return new PluginScanResult([],
                exitCode == 0 ? "scanner printed no result" : $"scanner crashed (exit code {exitCode})");
        }

        try
        {
            // Everything after the seven-character prefix is JSON, for example "NDSCAN []" decodes
            // to an empty plugin list.
            using var doc = JsonDocument.Parse(resultLine["NDSCAN ".Length..]);
            var root = doc.RootElement;
            // An object is the scanner's error shape; an error object without a string "error"
            // member still reports the generic text "error".
            if (root.ValueKind == JsonValueKind.Object)
            {
                return new PluginScanResult([], root.TryGetProperty("error", out var e) ? e.GetString() ?? "error" : "error");
            }
            var plugins = new List<PluginInfo>();
            // Any other root kind that is not an array makes EnumerateArray throw
            // InvalidOperationException, which the JsonException catch does not handle.
            foreach (var element in root.EnumerateArray())
            {
                plugins.Add(new PluginInfo(
                    Str(element, "format"),
                    Str(element, "id"),
                    Str(element, "name"),
                    Str(element, "vendor"),
                    Str(element, "version"),
                    Str(element, "path"),
                    element.TryGetProperty("instrument", out var instrument) && instrument.ValueKind == JsonValueKind.True,
                    Str(element, "typeId"),
                    element.TryGetProperty("features", out var features) && features.ValueKind == JsonValueKind.Array
                        ? features.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : []));
            }
            return new PluginScanResult(plugins, null);
        }
        catch (JsonException exception)
        {
            return new PluginScanResult([], $"invalid scanner output: {exception.Message}");
        }
    }

    /// <summary>
    /// A missing member, a null or a non-string value all read as "", so one malformed plugin entry
    /// never fails the whole scan.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static void Kill(Process process)
    {
        try
        {
            // The whole tree is killed, so helpers the scanner spawned do not keep the pipes open
            // after the timeout.
            process.Kill(entireProcessTree: true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            // The process can exit between the timeout and kill.
        }
    }
}

/// <summary>The crash policy for out-of-process plugin workers.  A scan or render worker that
/// takes a fault after publishing its result must not block on crash dialogs or CRT abort reports.</summary>
internal static class WorkerCrashMode
{
    private const uint SemFailCriticalErrors = 0x0001;
    private const uint SemNoGpFaultErrorBox = 0x0002;
    private const uint SemNoOpenFileErrorBox = 0x8000;
    private const uint WriteAbortMessage = 0x0001;
    private const uint CallReportFault = 0x0002;

    [DllImport("kernel32.dll")]
    private static extern uint SetErrorMode(uint mode);

    [DllImport("ucrtbase.dll", EntryPoint = "_set_abort_behavior", CallingConvention = CallingConvention.Cdecl)]
    private static extern uint SetAbortBehavior(uint flags, uint mask);

    /// <summary>Suppress Windows crash UI and disable the debug CRT abort dialog/report path.
    /// Does nothing off Windows.</summary>
    public static void ExitImmediately()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        // This replaces the process error mode outright rather than adding to the previous flags.
        SetErrorMode(SemFailCriticalErrors | SemNoGpFaultErrorBox | SemNoOpenFileErrorBox);
        try
        {
            // A mask with a zero value clears both abort flags, so abort neither prints its
            // message nor calls the fault reporter.
            _ = SetAbortBehavior(0, WriteAbortMessage | CallReportFault);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Static Microsoft runtimes do not export this debug CRT helper;
            // SetErrorMode still provides the crash UI suppression.
        }
    }
}
