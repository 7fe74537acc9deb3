/*
 * Runs a stem separation job in a child process from supplied start info. The job is sent as one
 * JSON line, and stdout is read for reports. Only stdout lines that carry a random per-run token
 * prefix count as reports, so any other output is ignored. Three background tasks share one lock.
 * The reader records progress, completion and the first error, and stamps activity. The stderr
 * drain keeps a short tail. The monitor cancels the shared stop source on a stall or excess
 * memory. RunAsync awaits exit and then each task, and turns a recorded error or a missing "done"
 * into an exception.
 */
namespace AlsaFen.Core.Stems;

using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Runs a separation in a new worker by JSON-lines.</summary>
public sealed class IsolatedStemSeparation(Func<ProcessStartInfo> start) : IStemRunner
{
    Func<ProcessStartInfo> _start = start;
    /// <summary>Declares the process stalled when output stops changing.</summary>
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromMinutes(3);
    /// <summary>Maximum working set before the whole process is killed, bytes.</summary>
    public long MaxWorkingSetBytes { get; init; } = 8L << 30;
    /// <summary>Runs one job and reports progress while enforcing all limits.</summary>
    public async Task RunAsync(StemJob job, IProgress<double>? progress, CancellationToken cancel)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        using var process = new Process();
        process.StartInfo = _start();
        var startInfo = process.StartInfo;
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardInput = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        // The worker's switch; the job goes in as one line on stdin, and the worker frames its
        // reports as "NDSTEM <token> {json}". Stdin stays open: the worker exits when it closes.
        startInfo.ArgumentList.Add(StemWorker.Argument);
        // 16 random bytes give 32 lowercase hex chars, so a report line must begin with "NDSTEM ",
        // the token, then a space.
        var token = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        var prefix = "NDSTEM " + token + " ";
        if (!process.Start())
        {
            throw new InvalidOperationException("Could not start the separator.");
        }
        await process.StandardInput.WriteLineAsync(new JsonObject
        {
            ["protocol"] = StemWorker.Protocol, ["token"] = token, ["input"] = job.Input,
            ["output"] = job.OutputDirectory, ["model"] = job.Model, ["threads"] = job.Threads,
        }.ToJsonString().AsMemory(), cancel).ConfigureAwait(false);
        await process.StandardInput.FlushAsync(cancel).ConfigureAwait(false);
        var gate = new object();
        // The stall clock starts once the job is written, so a worker that never reports also
        // times out.
        var activity = Stopwatch.GetTimestamp();
        var done = false;
        string? error = null;
        var diagnostic = new StringBuilder();
        var reader = Task.Run(async () =>
        {
            // ReadLineAsync returns null at end of stream, which ends the loop.
            while (await process.StandardOutput.ReadLineAsync(stop.Token).ConfigureAwait(false) is { } line)
            {
                if (!line.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }
                JsonObject report;
                try
                {
                    report = JsonNode.Parse(line[prefix.Length..])!.AsObject();
                }
                catch (System.Text.Json.JsonException)
                {
                    // Malformed JSON after a valid prefix is skipped and does not refresh
                    // activity, because the timestamp is set only after a successful parse.
                    continue;
                }
                lock (gate) activity = Stopwatch.GetTimestamp();
                switch (report["kind"]?.GetValue<string>())
                {
                    case "progress":
                        progress?.Report(Math.Clamp(report["value"]?.GetValue<double>() ?? 0, 0, 1));
                        break;
                    case "done":
                        lock (gate) done = true;
                        break;
                    case "error":
                        // ??= keeps the first message, so a later stall or memory error does not
                        // overwrite it.
                        lock (gate) error ??= report["message"]?.GetValue<string>() ?? "The separation failed.";
                        break;
                }
            }
        }, stop.Token);
        var drain = Task.Run(async () =>
        {
            while (await process.StandardError.ReadLineAsync(stop.Token).ConfigureAwait(false) is { } line)
            {
                lock (gate)
                {
                    diagnostic.AppendLine(line);
                    // Trims from the front, so only the most recent 4096 chars remain.
                    if (diagnostic.Length > 4096) diagnostic.Remove(0, diagnostic.Length - 4096);
                }
            }
        }, stop.Token);
        var monitor = Task.Run(async () =>
        {
            while (!process.HasExited && !stop.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(200), stop.Token).ConfigureAwait(false);
                lock (gate)
                {
                    // Checked every 200 ms. With the default three minutes, a worker silent for
                    // just over 180 s is stopped.
                    if (Stopwatch.GetElapsedTime(activity) > StallTimeout)
                    {
                        error ??= "The separation stopped responding.";
                        stop.Cancel();
                    }
                }
                process.Refresh();
                if (MaxWorkingSetBytes > 0 && !process.HasExited && process.WorkingSet64 > MaxWorkingSetBytes)
                {
                    lock (gate)
                    {
                        error ??= "The separation took too much memory.";
                        stop.Cancel();
                    }
                }
            }
        }, stop.Token);
        try
        {
            // On a normal exit the reader reaches end of stream. A recorded error then wins over
            // "done".
            await process.WaitForExitAsync(stop.Token).ConfigureAwait(false);
            await reader.ConfigureAwait(false);
            await drain.ConfigureAwait(false);
            await monitor.ConfigureAwait(false);
            if (error != null) throw new InvalidOperationException(error);
            if (!done) throw new InvalidOperationException("The separator ended before finishing.");
        }
        catch (OperationCanceledException)
        {
            // A stall or memory stop cancels the wait above and lands here, and the whole process
            // tree is killed.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            string? reason;
            lock (gate) reason = error;
            // If the caller cancelled, the original OperationCanceledException is rethrown even
            // when an error was recorded. Otherwise the recorded reason becomes an
            // InvalidOperationException.
            if (reason != null && !cancel.IsCancellationRequested) throw new InvalidOperationException(reason);
            throw;
        }
    }
}
