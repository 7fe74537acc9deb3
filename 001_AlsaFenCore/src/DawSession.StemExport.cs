using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>Renders the given tracks as stems (and the Master when asked) in one pass of the
    /// graph, every file straight into <paramref name="folder"/>, planned like a render-queue
    /// job; returns the written paths.</summary>
    public async Task<IReadOnlyList<string>> ExportStemsAsync(string folder, ImmutableList<ulong>? trackIds,
        bool stems, bool master, StemTap tap, RenderRangeKind range, double start, double end, ulong sectionId,
        ImmutableList<ulong>? muted, AudioExportFormat format, AudioExportEncoding encoding, uint sampleRate,
        double tailSeconds, bool dither, bool realtime, AudioNormalization normalize, double target, double ceiling)
    {
        if (string.IsNullOrWhiteSpace(folder)) throw new ArgumentException("Choose a folder to export into.");
        folder = Path.GetFullPath(folder);
        // Stems are what this export is for: a job asking for neither stems nor the Master
        // still renders its stems.
        var job = new RenderJob(Path.GetFileName(folder))
        {
            StemTrackIds = trackIds, Stems = stems || !master, Master = master, Tap = tap, Range = range, Start = start,
            End = end, SectionId = sectionId, Muted = muted, Format = format, Encoding = encoding,
            SampleRate = sampleRate, TailSeconds = tailSeconds, Dither = dither, Realtime = realtime,
            Normalize = normalize, Target = target, Ceiling = ceiling,
        };
        var plan = PlanRender(Project, job, folder, ProjectName);
        // The plan names a sub-folder after the project and job; the files go into the folder given.
        plan = plan with { Outputs = [.. plan.Outputs.Select(o => o with { Path = Path.Combine(folder, Path.GetFileName(o.Path)) })] };
        Directory.CreateDirectory(folder);
        await ExportPlanAsync(plan);
        return [.. plan.Outputs.Select(o => o.Path)];
    }
}
