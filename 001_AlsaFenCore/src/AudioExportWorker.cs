using System.Text.Json;
using System.Text.Json.Nodes;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using AlsaFen.Core.Plugins;

namespace AlsaFen.Core;

/// <summary>
/// Local safeguards applied while an export worker is prepared and rendered.
/// The working-set cap defaults to eight gibibytes.
/// </summary>
public sealed record AudioExportWorkerLimits(
    TimeSpan PreparationTimeout,
    TimeSpan RenderStallTimeout,
    long MaxWorkingSetBytes = 8L * 1024 * 1024 * 1024)
{
    /// <summary>
    /// Five minutes for preparation and thirty seconds without render progress.
    /// </summary>
    public static AudioExportWorkerLimits Default { get; } = new(
        TimeSpan.FromMinutes(5),
        TimeSpan.FromSeconds(30));

    internal void Validate()
    {
        // A working-set cap of zero passes validation. Only negative caps and non-positive
        // timeouts are rejected.
        if (PreparationTimeout <= TimeSpan.Zero ||
            RenderStallTimeout <= TimeSpan.Zero ||
            MaxWorkingSetBytes < 0)
        {
            throw new ArgumentException("Invalid export worker limits.");
        }
    }
}

/// <summary>An isolated renderer ended before successfully writing its job file.</summary>
public sealed class AudioExportWorkerException : InvalidOperationException
{
    /// <summary>Preparation, native rendering, or a stall exceeded a process bound.</summary>
    public string Stage { get; }

    /// <summary>The exit code when the worker returned one before the wrapper faulted.</summary>
    public int? ExitCode { get; }

    public AudioExportWorkerException(string stage, string message, int? exitCode = null, Exception? inner = null)
        : base(message, inner) { Stage = stage; ExitCode = exitCode; }
}

/// <summary>
/// Private handoff contract for one render job. Protocol one renders the
/// complete master mixdown, protocol two the single track or stem given by
/// <paramref name="TrackId"/>, and protocol three the master together with the
/// stems listed in <paramref name="Outputs"/>.
/// </summary>
internal sealed record AudioRenderRequest(
    int Protocol,
    string Token,
    string Manifest,
    string Output,
    AudioExportOptions Options,
    ulong? TrackId = null,
    ulong?[]? Outputs = null,
    bool PostFader = true)
{
    /// <summary>Protocol three returns the master followed by the exact stems.</summary>
    internal const int MultiOutput = 3;

    /// <summary>
    /// Outputs takes precedence over TrackId, so a request with both set expects protocol three.
    /// </summary>
    internal int ExpectedProtocol => Outputs is not null
        ? MultiOutput
        : TrackId is null ? 1 : 2;

    /// <summary>
    /// Only the master gets the fixed name. Every stem is named by its position in the output list,
    /// not by its track id.
    /// </summary>
    internal static string OutputFile(string work, ulong? trackId, int index) =>
        Path.Combine(work, trackId is null ? "rendered.audio" : $"stem-{index}.audio");

    /// <summary>The single request line the host writes to the worker's stdin.</summary>
    internal string Serialize() => JsonSerializer.Serialize(this, AudioRenderJsonContext.Default.AudioRenderRequest);
}

/// <summary>
/// The child side of <see cref="IsolatedAudioExport"/> (<c>--audio-export-worker</c>): reads one
/// <see cref="AudioRenderRequest"/> line, renders it in this process and answers with
/// <c>NDRENDER &lt;token&gt; {json}</c> frames: stage, progress, done (with the frame count) or error.
/// </summary>
public static class AudioRenderWorker
{
    public const string Argument = "--audio-export-worker";

    public static int Run(TextReader input, TextWriter output)
    {
        WorkerCrashMode.ExitImmediately();
        AudioRenderRequest? request = null;
        var gate = new object();
        void Frame(JsonObject frame)
        {
            lock (gate)
            {
                frame["protocol"] = request!.Protocol;
                // A leading newline ends any partial line native code may have written.
                output.WriteLine();
                output.WriteLine("NDRENDER " + request.Token + " " + frame.ToJsonString());
                output.Flush();
            }
        }
        try
        {
            var line = input.ReadLine() ?? throw new InvalidDataException("Missing render request.");
            if (line.Length > IsolatedAudioExport.MaxRequestChars) throw new InvalidDataException("Render request too large.");
            var parsed = JsonSerializer.Deserialize(line, AudioRenderJsonContext.Default.AudioRenderRequest)
                ?? throw new InvalidDataException("Missing render request.");
            if (parsed.Token is not { Length: 32 } || parsed.Token.Any(c => !char.IsAsciiHexDigit(c)))
                throw new InvalidDataException("Invalid render token.");
            request = parsed;
            if (request.Protocol != request.ExpectedProtocol || request.Options is null)
                throw new InvalidDataException("Wrong export protocol.");
            var project = ProjectFile.LoadManifest(request.Manifest).Project;
            long frames = request.Options.FrameCount(project);
            var progress = new FrameProgress(v => Frame(new JsonObject { ["kind"] = "progress", ["value"] = v }));
            void Phase(string stage) => Frame(new JsonObject { ["kind"] = "stage", ["stage"] = stage });
            if (request.Outputs is { } ids)
            {
                string work = Path.GetDirectoryName(request.Output)!;
                RenderOutput[] outputs = [.. ids.Select((id, i) => new RenderOutput(id, AudioRenderRequest.OutputFile(work, id, i)))];
                AudioExport.RenderOutputsLocalAsync(project, outputs, request.Options,
                    request.PostFader ? StemTap.PostFader : StemTap.PreFader, progress, default, Phase).GetAwaiter().GetResult();
            }
            else
                AudioExport.RenderLocalAsync(project, request.Output, request.Options, progress, default, Phase,
                    trackId: request.TrackId).GetAwaiter().GetResult();
            Frame(new JsonObject { ["kind"] = "done", ["frames"] = frames });
            return 0;
        }
        catch (Exception e)
        {
            // Without a valid token an error frame could not be matched, so only the exit code and
            // stderr report it.
            if (request is null) Console.Error.WriteLine(e.Message);
            else Frame(new JsonObject { ["kind"] = "error", ["message"] = e.Message.Length <= 1024 ? e.Message : e.Message[..1024] });
            return 1;
        }
    }

    /// <summary>Reports on the rendering thread, so frames keep their order.</summary>
    private sealed class FrameProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
