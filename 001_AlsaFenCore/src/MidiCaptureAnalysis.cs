namespace AlsaFen.Core;

/// <summary>
/// Analysis of captured MIDI notes: isolates the most recent phrase and estimates its tempo.
/// </summary>
internal static class MidiCaptureAnalysis
{
    /// <summary>
    /// Given a note history, isolates the most recent phrase. A new phrase begins after a gap of at least
    /// one bar at the reference tempo (clamped to 2..8 seconds) or when the playing state changes.
    /// Once the phrase is no longer playing, its tempo is estimated.
    /// </summary>
    internal static Result Analyze(IReadOnlyList<MidiCaptureBuffer.Note> history, double referenceTempo, double beatsPerBar)
    {
        var noteList = history
            .Where(n => !n.Truncated)
            .OrderBy(n => n.StartSeconds)
            .ThenBy(n => n.TrackId)
            .ToArray();

        if (noteList.Length == 0) return new Result([], null, 0);

        // Find the start of the most recent phrase
        var timeWindow = Math.Clamp(beatsPerBar * 60 / referenceTempo, 2, 8);
        var lastEnd = noteList[0].EndSeconds;
        var isPlaying = noteList[0].Playing;
        var auditionStart = 0;
        for (int i = 1; i < noteList.Length; i++)
        {
            if (noteList[i].Playing != isPlaying || noteList[i].StartSeconds - lastEnd >= timeWindow)
            {
                auditionStart = i;
                lastEnd = noteList[i].EndSeconds;
                isPlaying = noteList[i].Playing;
            }
            else lastEnd = Math.Max(lastEnd, noteList[i].EndSeconds);
        }
        var notes = noteList[auditionStart..];
        // A phrase still being played gets no tempo.
        if (isPlaying) return new Result(notes, null, 0);

        // Note-start times (merged at same time)
        var starts = new List<double>();
        foreach (var n in notes)
        {
            // Onsets closer than 30 ms to the previous kept onset count as one chord.
            if (starts.Count == 0 || n.StartSeconds - starts[^1] >= 0.03) starts.Add(n.StartSeconds);
        }
        var times = starts.TakeLast(512).ToArray();
        // At least five onsets spanning one second are needed for a fit.
        if (times.Length < 5 || times[^1] - times[0] < 1) return new Result(notes, null, 0);

        // Tempo candidates from inter-onset intervals, refined by a straight-line fit
        var periods = times.Zip(times.Skip(1)).Select(p => p.Second - p.First).ToArray();
        // The mean interval over the whole phrase is added as a seed, and each interval is read as
        // a half, whole or double beat.
        var candidates = periods.Append((times[^1] - times[0]) / (times.Length - 1))
            .SelectMany(dt => new[] { 30 / dt, 60 / dt, 120 / dt })
            .Where(bpm => bpm is >= 60 and <= 180)
            .Select(bpm => Math.Round(bpm, 2))
            .Distinct().Order().ToArray();

        double? tempo = null; var bestScore = double.PositiveInfinity; double confidence = 0;
        foreach (var seed in candidates)
        {
            var bpm = seed;
            // Each onset is snapped to the nearest half beat at the seed tempo, so pulses are in
            // beats; e.g. at 120 bpm, 0.74 s gives round(2.96)/2 = 1.5.
            var pulses = times.Select(t => Math.Round((t - times[0]) * bpm / 30) / 2).ToArray();
            var meanPulse = pulses.Average(); var meanTime = times.Average();
            var denom = pulses.Sum(p => (p - meanPulse) * (p - meanPulse));
            if (denom == 0) continue;
            // Least-squares slope of time against beat index is seconds per beat, so 60 / slope is
            // the refined tempo.
            var slope = times.Select((t, i) => (pulses[i] - meanPulse) * (t - meanTime)).Sum() / denom;
            if (slope <= 0) continue;
            bpm = Math.Round(60 / slope, 2);
            if (bpm is < 60 or > 180) continue;
            var phase = meanTime - meanPulse * slope;
            var errors = times.Select(t => { var pos = (t - phase) * bpm / 60; return Math.Abs(pos - Math.Round(pos * 2) / 2); }).ToArray();
            var rmse = Math.Sqrt(errors.Average(e => e * e));
            // A candidate is kept only if at least 90% of onsets lie within 0.075 beat of the
            // half-beat grid and the RMS error is at most 0.035 beat.
            if ((double)errors.Count(e => e <= 0.075) / errors.Length < 0.9 || rmse > 0.035) continue;
            // The log2 term penalises octave errors evenly: double or half the reference tempo
            // adds 0.015, the same as 0.015 beat of RMS error.
            var score = rmse + 0.015 * Math.Abs(Math.Log2(bpm / referenceTempo));
            // Confidence falls linearly with RMS error, reaching 0 at 0.12 beat; e.g. an RMS of
            // 0.03 gives 0.75.
            if (score < bestScore) { tempo = bpm; bestScore = score; confidence = Math.Clamp(1 - rmse / 0.12, 0, 1); }
        }
        return new Result(notes, tempo, confidence);
    }

    internal sealed record Result(IReadOnlyList<MidiCaptureBuffer.Note> Notes, double? Tempo, double Confidence);
}
