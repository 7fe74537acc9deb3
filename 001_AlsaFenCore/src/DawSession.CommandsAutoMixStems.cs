using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Stems;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>The Auto Mix stem export and reference-stem compare (automix.exportStems, automix.compareStems).</summary>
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

    /// <summary>
    /// Compares the mix with the reference stem by stem. The reference (the first Loudness Meter
    /// carrying one) is split by the stem model into Drums, Bass, Other and Vocals (kept in the
    /// stem cache); the project is rendered once whole and once per group of
    /// <see cref="AutoMixReferenceStems.Groups"/> (every other analysed track muted; the returns
    /// stay, so a group carries its own reverb like the reference stem does); each side is
    /// measured against its own mix and paired. The comparison is kept for the suggestions; the
    /// project does not change.
    /// </summary>
    public async Task<AutoMixStemComparison> CompareAutoMixStemsAsync(IProgress<double>? progress = null,
        CancellationToken cancel = default)
    {
        var analysis = AutoMix ?? throw new InvalidOperationException("Analyze the arrangement first.");
        if (analysis.Stale)
            throw new InvalidOperationException("The project has changed since the analysis: analyze again.");
        var (meterTrack, meterId) = AutoMixReferenceMeter()
            ?? throw new InvalidOperationException("Load a reference track into a Loudness Meter of the project first.");
        var reference = LoudnessReference(meterTrack, meterId);

        using var run = BeginAutoMixRun(progress, cancel, out var report, out var token);
        // The split is the long part: the first half of the bar.
        var (stemFolder, _) = await EnsureFileStemsAsync(reference, new Progress<double>(v => report.Report(0.5 * Math.Clamp(v, 0, 1))), token);
        var stemFiles = StemFiles(stemFolder);
        var samples = Samples;
        static AutoMixStemMeasure Measure(MixAnalysis audio, StemFeatures features) =>
            new(audio.IntegratedLufs, features.BandShares, audio.Correlation);
        var theirMix = await Task.Run(() => AnalyzeFile(samples, reference, token).Analysis.IntegratedLufs, token);

        CapturePluginStates();
        var project = ForAutoMixRender(Project);
        var rate = Engine.SampleRate > 0 ? Engine.SampleRate : 48000u;
        var options = new AudioExportOptions(AutoMixRangeStart, AutoMixRangeEnd ?? MasteringEnd, rate, AudioExportFormat.Wav,
            AudioExportEncoding.Float32, false, 1, false, AudioNormalization.None, -14, -1, false);
        var moves = analysis.Plan.Moves;
        var groups = AutoMixReferenceStems.Groups
            .Select(g => (g.Group, g.Name, Tracks: moves.Where(m => g.Roles.Contains(m.Role)).Select(m => m.TrackId).ToList()))
            .ToList();
        int total = 1 + groups.Count(g => g.Tracks.Count > 0), done = 0;
        var folder = Path.Combine(Path.GetTempPath(), $"gas-refstems-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        try
        {
            async Task<(MixAnalysis Audio, StemFeatures Features)> Render(Project view, string name)
            {
                int i = done;
                var path = Path.Combine(folder, name + ".wav");
                await AudioExport.RenderOutputsAsync(view, [new RenderOutput(null, path)], options, StemTap.PostFader,
                    new Progress<double>(v => report.Report(0.5 + 0.5 * (i + Math.Clamp(v, 0, 1)) / total)), token, AudioExportIsolation);
                done++;
                return await Task.Run(() => StemFeatures.FromWav(path, rate, token), token);
            }

            var ourMix = (await Render(project, "mix")).Audio.IntegratedLufs;
            var pairs = new List<AutoMixStemPair>();
            foreach (var (group, name, tracks) in groups)
            {
                int index = StemSplitter.Names.ToList().IndexOf(group);
                if (index < 0 || index >= stemFiles.Count || !File.Exists(stemFiles[index])) continue;
                var (theirAudio, theirFeatures, _) = await Task.Run(() => AnalyzeFile(samples, stemFiles[index], token), token);
                AutoMixStemMeasure? mine = null;
                if (tracks.Count > 0)
                {
                    var view = project with
                    {
                        Tracks = [.. project.Tracks.Select(t =>
                            moves.Any(m => m.TrackId == t.Id) && !tracks.Contains(t.Id) ? t with { Mute = true } : t)],
                    };
                    var (audio, features) = await Render(view, group);
                    mine = Measure(audio, features);
                }
                pairs.Add(AutoMixReferenceStems.Pair(group, name, tracks, mine!, ourMix, Measure(theirAudio, theirFeatures), theirMix));
            }
            var comparison = new AutoMixStemComparison(Path.GetFileNameWithoutExtension(reference), reference, ourMix, theirMix, pairs, null);
            _autoMixStemComparison = comparison;
            report.Report(1);
            RaiseChanged();
            return comparison;
        }
        finally
        {
            try { Directory.Delete(folder, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
