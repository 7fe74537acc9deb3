using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.Plugins;

namespace AlsaFen.Core.Stems;

/// <summary>One separation job.</summary>
public sealed record StemJob(string Input, string OutputDirectory, string Model, int Threads);

/// <summary>A job that failed and says why.</summary>
public sealed class StemSeparationException(string message, Exception? inner = null) : InvalidOperationException(message, inner);

/// <summary>
/// Separation outside the host's address space. ONNX Runtime's memory is native and
/// cannot be unloaded, so each run gets a child process.
/// </summary>
public static class StemWorker
{
    /// <summary>The program's entry argument for this worker.</summary>
    public const string Argument = "--stem-worker";
    internal const int Protocol = 1;

    /// <summary>The child's entry point: reads one job line and reports progress, completion or failure as frames.</summary>
    public static int Run(TextReader input, TextWriter output)
    {
        // The host program runs a plugin host under the same process-level entry dispatch;
        // a child holding the wrong entry mode must not execute the wrong role.
        if (!Environment.GetCommandLineArgs().Contains(Argument, StringComparer.Ordinal))
            throw new InvalidOperationException("StemWorker must run in its dedicated child process.");
        // This is called before any job is read, so a crash in native code cannot fall through to
        // the host's crash handling.
        WorkerCrashMode.ExitImmediately();
        string? token = null;
        var gate = new object();
        void Frame(JsonObject frame)
        {
            lock (gate)
            {
                // The leading blank line ends any partial line that native code may have written
                // to stdout, so every frame starts on a fresh line.
                output.WriteLine();
                // Each frame is prefixed with the job's token, so the host can tell protocol
                // frames apart from other output on the same stream.
                output.WriteLine("NDSTEM " + token + " " + frame.ToJsonString());
                output.Flush();
            }
        }

        try
        {
            var line = input.ReadLine() is { } l ? l : throw new InvalidDataException("Missing stem job.");
            if (line.Length > 64 * 1024) throw new InvalidDataException("Stem job too large.");
            var message = JsonNode.Parse(line)!.AsObject();
            token = message["token"]?.GetValue<string>();
            if (message["protocol"]?.GetValue<int>() != Protocol ||
                token is not { Length: 32 } || token.Any(c => !char.IsAsciiHexDigit(c)))
                throw new InvalidDataException("Invalid stem worker protocol/token.");
            var job = new StemJob(
                message["input"]!.GetValue<string>(),
                message["output"]!.GetValue<string>(),
                message["model"]!.GetValue<string>(),
                message["threads"]?.GetValue<int>() ?? 0);

            // Orphan watchdog: a host that dies leaves its child running. When the command
            // pipe reaches end-of-file, the worker exits rather than lingering until the
            // whole separation has finished.
            _ = Task.Run(() =>
            {
                // This thread owns the input reader from here on. Nothing else reads from input
                // after the job line.
                try { while (input.Read() >= 0) { } }
                catch (IOException) { }
                // Exit code 2 separates an orphaned exit from a completed run (0) and a failed one
                // (1).
                Environment.Exit(2);
            });

            // If no thread count is given (0 or less), half the cores are used, and always at
            // least one.
            var threads = job.Threads > 0 ? job.Threads : Math.Max(1, Environment.ProcessorCount / 2);
            Execute(job, () => new OnnxStemModel(job.Model, threads), value =>
                Frame(new JsonObject { ["kind"] = "progress", ["value"] = Math.Round(value, 4) }));
            Frame(new JsonObject { ["kind"] = "done" });
            return 0;
        }
        catch (Exception e)
        {
            // Without a token, an error frame could not be matched to the job, so only the exit
            // code reports the failure.
            if (token != null)
            {
                // Native library loading can fail with messages that name this computer;
                // a fixed sentence crosses instead.
                var message = e is TypeInitializationException or DllNotFoundException or EntryPointNotFoundException
                    ? "The separation runtime is not available on this computer."
                    : e.Message;
                Frame(new JsonObject
                {
                    ["kind"] = "error",
                    ["message"] = message.Length <= 1024 ? message : message[..1024],
                });
            }
            return 1;
        }
    }

    /// <summary>
    /// Separates and writes the four stems; the model is the expensive, replaceable half
    /// (loaded from <paramref name="createModel"/> by the caller's choosing).
    /// </summary>
    public static void Execute(
        StemJob job,
        Func<IStemModel> createModel,
        Action<double>? progress = null,
        CancellationToken cancel = default)
    {
        Directory.CreateDirectory(job.OutputDirectory);
        using var reader = new FloatWavReader(job.Input);
        // A file whose data chunk is empty or truncated to nothing is rejected here, before the
        // model is loaded.
        if (reader.Frames == 0) throw new StemSeparationException("The audio is empty.");

        Action<long, Span<float>, Span<float>> read = reader.Read;
        var frames = reader.Frames;
        if (reader.SampleRate != StemSplitter.SampleRate)
        {
            // Other rates are converted to the model's rate first.
            var resampler = new SincResampler(reader.Read, reader.Frames, reader.SampleRate, StemSplitter.SampleRate);
            read = resampler.Read;
            frames = resampler.Frames;
        }

        using var model = createModel();
        if (model.StemCount != StemSplitter.Names.Count)
            throw new StemSeparationException($"The model gives {model.StemCount} stems, not {StemSplitter.Names.Count}.");
        // Output file names follow the model's stem order from Names, for example "drums.wav".
        var final = StemSplitter.Names.Select(n => Path.Combine(job.OutputDirectory, n.ToLowerInvariant() + ".wav")).ToArray();
        // Stems are written to .part files first, so a failed or cancelled run never replaces a
        // finished stem.
        var writers = final.Select(n => new FloatWavWriter(n + ".part", StemSplitter.SampleRate)).ToArray();
        try
        {
            StemSplitter.Split(model, frames, read, (stem, l, r) => writers[stem].Write(l, r), progress, cancel);
        }
        finally
        {
            // Disposing the writers completes each WAV header even when Split throws. The renames
            // below are skipped in that case.
            foreach (var w in writers) w.Dispose();
        }

        // Files are renamed one at a time, so a failure partway through can leave a mix of new and
        // old stems.
        for (var i = 0; i < final.Length; i++) File.Move(final[i] + ".part", final[i], overwrite: true);
    }
}
