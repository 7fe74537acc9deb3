using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

/// <summary>The offline analysis (meter.analyze): a range of the arrangement rendered on a copy of
/// the project, faster than it plays, measured for the Master, each track, each section and bar.</summary>
public sealed partial class DawSession
{
    /// <summary>Bars measured at most.</summary>
    private const int MaxAnalysisBars = 512;

    private CancellationTokenSource? _offlineAnalysisCancel;

    /// <summary>Stops the running offline analysis, if there is one.</summary>
    public void CancelAnalysis() => _offlineAnalysisCancel?.Cancel();

    /// <summary>Renders [From, To] (default the whole arrangement) on a copy of the project and
    /// measures it; the project does not change. A second analysis cancels the first.</summary>
    public async Task<OfflineAnalysis> AnalyzeOfflineAsync(AnalysisOptions options, IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        double from = options.From ?? 0, to = options.To ?? MasteringEnd;
        if (!double.IsFinite(from) || !double.IsFinite(to) || from < 0 || to <= from)
            throw new ArgumentException(MasteringEnd <= 0 && options.To is null
                ? "The arrangement is empty: there is nothing to analyze."
                : "The range runs from a beat ≥ 0 to a later beat.");
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Interlocked.Exchange(ref _offlineAnalysisCancel, cancel)?.Cancel();
        IsAnalysisRunning = true;
        AnalysisProgress = 0;
        var report = new Progress<double>(v =>
        {
            // The session's progress is written only while an analysis runs; the caller's sink is always told.
            if (IsAnalysisRunning) AnalysisProgress = v;
            progress?.Report(v);
        });
        try
        {
            var project = ForAutoMixRender(Project);
            var (listen, skipped) = AutoMixTracks(project);
            var ids = listen.Where(t => options.TrackIds is null || options.TrackIds.Contains(t.Id)).Select(t => t.Id).ToList();
            uint rate = Engine.SampleRate > 0 ? Engine.SampleRate : 48000u;

            // Beats to frames from the start of the range, along the tempo map.
            double SecondsAt(double beat) => project.TempoMap.SecondsAt(beat, project.Tempo) - project.TempoMap.SecondsAt(from, project.Tempo);
            long FrameAt(double beat) => (long)Math.Round(SecondsAt(beat) * rate);
            double totalSeconds = SecondsAt(to);
            double Fraction(double beat) => totalSeconds > 0 ? SecondsAt(Math.Clamp(beat, from, to)) / totalSeconds : 0;

            var sections = options.Sections ? AnalysisSections(project, from, to) : [];
            var bars = new List<(double Start, double End)>();
            if (options.Bars)
            {
                double barBeats = project.TimeSignature.BeatsPerBar;
                for (double b = Math.Floor(from / barBeats) * barBeats; b < to && bars.Count < MaxAnalysisBars; b += barBeats)
                    bars.Add((Math.Max(b, from), Math.Min(b + barBeats, to)));
            }
            var listener = new OfflineSegments(rate,
                [.. sections.Select(x => (FrameAt(x.Start), FrameAt(x.End))), .. bars.Select(x => (FrameAt(x.Start), FrameAt(x.End)))]);

            var (mix, stems) = await RenderAutoMixAsync(project, ids, report, 0, 1, cancel.Token,
                from, to, tailSeconds: 0, master: listener);

            var energy = options.Sections ? SectionEnergy().ToDictionary(e => e.MarkerId, e => e.Energy) : [];
            AnalysisSegment Segment(string kind, ulong? markerId, string name, double start, double end, int index)
            {
                var meter = listener.Meters[index];
                return new AnalysisSegment(kind, markerId, name, start, end, meter.Integrated,
                    LoudnessMeter.ToDb(meter.SamplePeak), meter.MaxShortTerm)
                {
                    FromFraction = Fraction(start),
                    ToFraction = Fraction(end),
                    Energy = markerId is { } id && energy.TryGetValue(id, out var e) ? e : double.NaN,
                };
            }
            var sectionSegments = WithEnergyNotes([.. sections.Select((x, i) => Segment("section", x.MarkerId, x.Name, x.Start, x.End, i))]);
            var barSegments = bars.Select((x, i) => Segment("bar", null, $"Bar {(int)Math.Floor(x.Start / project.TimeSignature.BeatsPerBar) + 1}",
                x.Start, x.End, sections.Count + i)).ToList();

            var notes = new List<string>();
            if (options.Sections && sections.Count == 0)
                notes.Add("No sections in the range: add markers with a length to see each part's loudness.");
            if (mix.TruePeakDb > -1)
                notes.Add($"The Master's true peak reaches {mix.TruePeakDb:0.0} dBTP: above −1 dBTP it may clip after encoding.");
            if (options.TrackIds is not null && options.TrackIds.Any(id => listen.All(t => t.Id != id)))
                notes.Add("Some of the tracks asked for do not play in the range and were left out.");

            var analysis = new OfflineAnalysis(from, to, mix.Seconds, rate, mix,
                listener.Whole.MaxMomentary, listener.Whole.MaxShortTerm,
                [.. stems.Select(s => new AnalysisTrack(s.TrackId, s.Name ?? project.FindTrack(s.TrackId)?.Name ?? "", s.Audio, s.Features))],
                [.. skipped.Where(k => options.TrackIds is null || options.TrackIds.Contains(k.TrackId))],
                options.Conflicts ? AutoMixConflicts.Find(stems, AutoMixPlaceOf, id => stems.First(s => s.TrackId == id).LevelLufs) : [],
                sectionSegments, barSegments, notes);
            // A run over the whole mix of the whole song is kept as the song measured.
            if (options.TrackIds is null) KeepMeasuredSong(analysis);
            return analysis;
        }
        finally
        {
            if (Interlocked.CompareExchange(ref _offlineAnalysisCancel, null, cancel) == cancel)
            {
                IsAnalysisRunning = false;
                AnalysisProgress = null;
            }
        }
    }

    /// <summary>The sections in a range: the section markers (markers with a length) that
    /// overlap it, each cut to the range.</summary>
    private static List<(ulong MarkerId, string Name, double Start, double End)> AnalysisSections(Project project, double from, double to) =>
        [.. project.Markers.Where(m => m.IsSection && m.Start < to && m.End > from).OrderBy(m => m.Start)
            .Select(m => (m.Id, m.Name, Math.Max(m.Start, from), Math.Min(m.End, to)))];

    /// <summary>A note on each section whose loudness goes against its energy compared with the
    /// section before it (more energy but over 1 LU quieter, or less energy but over 1 LU louder).</summary>
    private static List<AnalysisSegment> WithEnergyNotes(List<AnalysisSegment> sections)
    {
        for (int i = 1; i < sections.Count; i++)
        {
            var (before, now) = (sections[i - 1], sections[i]);
            if (!double.IsFinite(before.Energy) || !double.IsFinite(now.Energy)
                || !double.IsFinite(before.Lufs) || !double.IsFinite(now.Lufs)) continue;
            double lu = now.Lufs - before.Lufs;
            if (now.Energy > before.Energy + 0.05 && lu < -1)
                sections[i] = now with { Note = $"{now.Name} has more energy than {before.Name} but is {-lu:0.0} LU quieter." };
            else if (now.Energy < before.Energy - 0.05 && lu > 1)
                sections[i] = now with { Note = $"{now.Name} has less energy than {before.Name} but is {lu:0.0} LU louder." };
        }
        return sections;
    }

    /// <summary>Compares each analysed section's loudness against the song (LU from the Master's
    /// integrated loudness) with the reference's at the same place of its own length. Delta is
    /// ours minus the reference's, Fraction the section's middle within the range.</summary>
    public static ReferenceComparison CompareSectionsWithReference(OfflineAnalysis analysis, LoudnessCurve reference)
    {
        var sections = new List<(string Name, double Delta, double Fraction)>();
        var ours = new List<double>();
        var theirs = new List<double>();
        var notes = new List<string>();
        foreach (var s in analysis.Sections)
        {
            double ourLu = s.Lufs - analysis.Master.IntegratedLufs;
            double refLu = reference.LufsBetween(s.FromFraction, s.ToFraction) - reference.IntegratedLufs;
            double delta = ourLu - refLu;
            sections.Add((s.Name, delta, (s.FromFraction + s.ToFraction) / 2));
            if (!double.IsFinite(ourLu) || !double.IsFinite(refLu)) continue;
            ours.Add(ourLu);
            theirs.Add(refLu);
            if (Math.Abs(delta) >= 3)
                notes.Add($"{s.Name}: {Math.Abs(delta):0.0} LU {(delta > 0 ? "louder" : "quieter")} against the rest of the song than the reference there.");
        }
        double correlation = double.NaN;
        if (ours.Count >= 2)
        {
            double ma = ours.Average(), mb = theirs.Average();
            double cov = ours.Zip(theirs).Sum(x => (x.First - ma) * (x.Second - mb));
            double va = ours.Sum(x => (x - ma) * (x - ma)), vb = theirs.Sum(x => (x - mb) * (x - mb));
            if (va > 0 && vb > 0) correlation = cov / Math.Sqrt(va * vb);
        }
        if (sections.Count == 0) notes.Add("No sections to compare: add section markers.");
        return new ReferenceComparison(reference.Name, reference.IntegratedLufs, correlation, sections, notes);
    }

    /// <summary>Listens to the rendered Master: one meter for the whole range and one per segment
    /// (frames from the start of the range).</summary>
    private sealed class OfflineSegments : IMixAnalysisListener
    {
        private readonly (long Start, long End)[] _spans;
        private long _position;

        public OfflineSegments(uint rate, IReadOnlyList<(long Start, long End)> spans)
        {
            _spans = [.. spans];
            Whole = new LoudnessMeter(rate, truePeak: false);
            Meters = [.. spans.Select(_ => new LoudnessMeter(rate, truePeak: false))];
        }

        public LoudnessMeter Whole { get; }
        public LoudnessMeter[] Meters { get; }

        public void Block(ReadOnlySpan<float> stereo)
        {
            long frames = stereo.Length / 2;
            Whole.Process(stereo);
            for (int i = 0; i < _spans.Length; i++)
            {
                long start = Math.Max(_spans[i].Start, _position), end = Math.Min(_spans[i].End, _position + frames);
                if (end > start)
                    Meters[i].Process(stereo.Slice((int)(start - _position) * 2, (int)(end - start) * 2));
            }
            _position += frames;
        }

        public void Frame(ReadOnlySpan<double> binPower, double binHz) { }
    }
}
