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
}
