using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>The Auto Mix stem export automix.exportStems calls.</summary>
public sealed partial class DawSession
{
    /// <summary>The role stems automix.exportStems writes, in order, with the roles each gathers.</summary>
    public static readonly IReadOnlyList<(string Name, AutoMixRole[] Roles)> AutoMixStemGroups =
    [
        ("Drums", [AutoMixRole.Kick, AutoMixRole.Snare, AutoMixRole.Hats, AutoMixRole.Percussion, AutoMixRole.Drums]),
        ("Bass", [AutoMixRole.Bass]),
        ("Music", [AutoMixRole.Music, AutoMixRole.Pad, AutoMixRole.Lead, AutoMixRole.Atmos, AutoMixRole.Other]),
        ("Vocals", [AutoMixRole.Vocal]),
        ("FX", [AutoMixRole.FX]),
    ];

    /// <summary>
    /// Renders the mix as stems by the analysis' roles into <paramref name="folder"/>: one
    /// Master render per role with every other analysed track and the returns muted (Drums.wav,
    /// Bass.wav, Music.wav, Vocals.wav, FX.wav; a role without tracks is left out), then the
    /// returns as heard in the full mix (Returns.wav, or "Returns - name.wav" each when there are
    /// several). 32-bit float WAVs over the same range, so every file starts at the same frame.
    /// Returns the written paths.
    /// </summary>
    public async Task<IReadOnlyList<string>> ExportAutoMixStemsAsync(string? folder, IProgress<double>? progress = null,
        CancellationToken cancel = default)
    {
        if (string.IsNullOrWhiteSpace(folder))
            throw new ArgumentException("Choose a folder to export into.");
        var analysis = AutoMix ?? throw new InvalidOperationException("Analyze the arrangement first.");
        folder = Path.GetFullPath(folder);
        using var run = BeginAutoMixRun(progress, cancel, out var report, out var token);
        CapturePluginStates();
        var project = ForAutoMixRender(Project);
        var rate = Engine.SampleRate > 0 ? Engine.SampleRate : 48000u;
        var options = new AudioExportOptions(AutoMixRangeStart, AutoMixRangeEnd ?? MasteringEnd, rate, AudioExportFormat.Wav,
            AudioExportEncoding.Float32, false, 1, false, AudioNormalization.None, -14, -1, false);
        var moves = analysis.Plan.Moves;
        var groups = AutoMixStemGroups
            .Select(g => (g.Name, Tracks: moves.Where(m => g.Roles.Contains(m.Role)).Select(m => m.TrackId).ToHashSet()))
            .Where(g => g.Tracks.Count > 0).ToList();
        var returns = project.Tracks.Where(t => t.IsReturn && !t.Mute).ToList();
        int total = groups.Count + (returns.Count > 0 ? 1 : 0), done = 0;
        Directory.CreateDirectory(folder);
        var files = new List<string>();

        async Task Render(Project view, IReadOnlyList<RenderOutput> outputs)
        {
            int i = done;
            await AudioExport.RenderOutputsAsync(view, outputs, options, StemTap.PostFader,
                new Progress<double>(v => report.Report((i + Math.Clamp(v, 0, 1)) / total)), token, AudioExportIsolation);
            done++;
            files.AddRange(outputs.Select(o => o.Path));
        }

        foreach (var (name, tracks) in groups)
        {
            var view = project with
            {
                Tracks = [.. project.Tracks.Select(t =>
                    t.IsReturn || moves.Any(m => m.TrackId == t.Id) && !tracks.Contains(t.Id) ? t with { Mute = true } : t)],
            };
            await Render(view, [new RenderOutput(null, Path.Combine(folder, name + ".wav"))]);
        }
        if (returns.Count > 0)
        {
            string Safe(string s) => string.Concat(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
            await Render(project, [.. returns.Select(r => new RenderOutput(r.Id, Path.Combine(folder,
                returns.Count == 1 ? "Returns.wav" : $"Returns - {Safe(r.Name)}.wav")))]);
        }
        report.Report(1);
        return files;
    }
}
