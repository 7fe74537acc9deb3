/*
 * Runs one script in a child process built from caller-supplied start info, exchanging one JSON
 * object per line over redirected stdin and stdout. The init object goes first. The worker then
 * sends "read" requests, which the query callback answers, until it sends "done" or "error". A
 * semaphore lets each instance run only one script at a time. One linked cancellation source, with
 * a five-second limit, bounds the whole run and can also be tripped by the stderr drain or the
 * memory monitor. Afterwards the process is killed if it is still alive, the helper tasks are
 * awaited, and any recorded failure is rethrown.
 */
namespace AlsaFen.Core.Scripting;

using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>Runs one script source in an isolated worker over a bounded pipe.</summary>
public sealed class IsolatedScriptProcess(Func<ProcessStartInfo> startInfo)
{
    Func<ProcessStartInfo> _startInfo = startInfo;
    /// <summary>
    /// Has a single slot. WaitAsync(0) below fails at once instead of queuing, so a second
    /// concurrent call throws rather than waits.
    /// </summary>
    readonly SemaphoreSlim _slot = new(1, 1);

    /// <summary>Runs to completion.</summary>
    public async Task<JsonObject> RunAsync(JsonObject init,
        Func<JsonObject, CancellationToken, Task<JsonObject>> query,
        CancellationToken cancellation)
    {
        if (!await _slot.WaitAsync(0, cancellation).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Another isolated script is running.");
        }
        try
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // Everything shares this five-second budget, including time spent inside the query
            // callback. On expiry the pending read or write throws OperationCanceledException,
            // which is recorded as the failure.
            stop.CancelAfter(TimeSpan.FromSeconds(5));
            using var process = new Process();
            process.StartInfo = _startInfo();
            var info = process.StartInfo;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.ArgumentList.Add("--script-worker");
            if (!process.Start())
            {
                throw new InvalidOperationException("Could not start script worker.");
            }
            // Stderr is read concurrently so the pipe keeps emptying. More than 65536 chars of it
            // cancels the run.
            var drain = DrainErrors(process.StandardError, stop);
            var monitor = Monitor(process, stop);
            Exception? failure = null;
            JsonObject? result = null;
            var queries = 0;
            try
            {
                var init_ = init.ToJsonString()!;
                // The cap is in UTF-8 bytes, not chars. For example, 30000 three-byte characters
                // make 90000 bytes and are rejected.
                if (System.Text.Encoding.UTF8.GetByteCount(init_) > 65536)
                {
                    throw new ArgumentException("Script initialization exceeds 64 KiB.");
                }
                await process.StandardInput.WriteLineAsync(init_.AsMemory(), stop.Token).ConfigureAwait(false);
                await process.StandardInput.FlushAsync(stop.Token).ConfigureAwait(false);
                while (true)
                {
                    var line = await ReadLineAsync(process.StandardOutput, stop.Token).ConfigureAwait(false);
                    var reply = JsonNode.Parse(line)!.AsObject();
                    var kind = reply["kind"]?.GetValue<string>();
                    if (kind == "read")
                    {
                        // Because the counter is pre-incremented, 64 requests are answered and the
                        // 65th throws.
                        if (++queries > 64)
                        {
                            throw new ArgumentException("Too many worker queries.");
                        }
                        var answer = (await query(reply, stop.Token).ConfigureAwait(false)).ToJsonString()!;
                        if (System.Text.Encoding.UTF8.GetByteCount(answer) > 65536)
                        {
                            throw new ArgumentException("Script query reply exceeds 64 KiB.");
                        }
                        await process.StandardInput.WriteLineAsync(answer.AsMemory(),
                            stop.Token).ConfigureAwait(false);
                        await process.StandardInput.FlushAsync(stop.Token).ConfigureAwait(false);
                        continue;
                    }
                    if (kind == "error")
                    {
                        throw new ArgumentException((reply["message"]?.GetValue<string>())
                            ?? "Script failed.");
                    }
                    if (kind != "done")
                    {
                        throw new ArgumentException("Invalid script worker message.");
                    }
                    // Closing stdin signals end of input to the worker. This happens only after
                    // "done", and the run succeeds only if the exit code is 0.
                    process.StandardInput.Close();
                    await process.WaitForExitAsync(stop.Token).ConfigureAwait(false);
                    if (process.ExitCode != 0)
                    {
                        throw new InvalidOperationException("Script worker failed.");
                    }
                    result = reply;
                    break;
                }
            }
            catch (Exception ex)
            {
                // The failure is held rather than thrown, so the cleanup below runs on every path.
                failure = ex;
            }
            // Cancels on success too, so the drain and monitor loops end.
            stop.Cancel();
            try
            {
                if (!process.HasExited) process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException) when (process.HasExited)
            {
                // The worker can exit between the HasExited read and the kill.
            }
            // Takes no token, so the wait finishes only once the worker is gone, before the
            // Process is disposed.
            await process.WaitForExitAsync().ConfigureAwait(false);
            try
            {
                await Task.WhenAll(drain, monitor).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected cleanup outcome of the timeout/stop source.
            }
            // ExceptionDispatchInfo rethrows with the original stack trace intact.
            if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            // Reaching this line means no failure was recorded, so the loop left through the
            // "done" branch that sets result.
            return result!;
        }
        finally
        {
            _slot.Release();
        }
    }

    /// <summary>
    /// Reads one char at a time so the 64 KiB cap is enforced while the line grows, rather than
    /// after an unbounded line has been read. The newline is not counted. End of stream before a
    /// newline throws.
    /// </summary>
    static async Task<string> ReadLineAsync(TextReader reader, CancellationToken ct)
    {
        var one = new char[1];
        var line = new StringBuilder();
        var bytes = 0;
        while (await reader.ReadAsync(one.AsMemory(), ct).ConfigureAwait(false) != 0)
        {
            if (one[0] == '\n') return line.ToString();
            line.Append(one[0]);
            bytes += System.Text.Encoding.UTF8.GetByteCount(one);
            if (bytes > 65536) throw new ArgumentException("Script worker frame exceeds 64 KiB.");
        }
        throw new InvalidOperationException("Script worker closed before returning a result.");
    }

    static async Task DrainErrors(TextReader reader, CancellationTokenSource stop)
    {
        var buffer = new char[1024];
        var count = 0;
        // Adds up chars read until end of stream or until the total passes 65536, then stops
        // reading.
        while (await reader.ReadAsync(buffer.AsMemory(), stop.Token).ConfigureAwait(false) is var count_
            && count_ != 0 && (count += count_) <= 65536) { }
        if (count > 65536) stop.Cancel();
    }

    static async Task Monitor(Process process, CancellationTokenSource stop)
    {
        while (!stop.IsCancellationRequested && !process.HasExited)
        {
            process.Refresh();
            // 268_435_456 bytes is 256 MiB; exceeding it cancels the run, which then fails through
            // the cancelled read or write. A process that exits between the checks ends the watch.
            long workingSet;
            try { workingSet = process.WorkingSet64; }
            catch (InvalidOperationException) when (process.HasExited) { return; }
            if (workingSet > 268_435_456)
            {
                stop.Cancel();
                return;
            }
            // When stop is cancelled the delay throws OperationCanceledException, which RunAsync
            // swallows while awaiting the helpers.
            await Task.Delay(50, stop.Token).ConfigureAwait(false);
        }
    }
}
