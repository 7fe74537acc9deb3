using System.Collections.Immutable;

using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>One CSV row split at the separator: a quoted cell may hold the separator
    /// and doubled quotes; every cell comes back trimmed.</summary>
    private static List<string> CsvRow(string line, char separator)
    {
        var cells = new List<string>();
        var cell = new System.Text.StringBuilder();
        var quoted = false;
        var atStart = true;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote is one literal quote. Both characters are
                // consumed.
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else cell.Append(ch);
            }
            else if (ch == '"' && atStart && cell.ToString().Trim().Length == 0)
            {
                cell.Clear();
                quoted = true;
            }
            else if (ch == separator)
            {
                cells.Add(cell.ToString().Trim());
                cell.Clear();
                atStart = true;
                continue;
            }
            else cell.Append(ch);
            // atStart stays true across leading whitespace, so a quote after spaces still opens a
            // quoted cell.
            if (!char.IsWhiteSpace(ch)) atStart = false;
        }
        cells.Add(cell.ToString().Trim());
        return cells;
    }

    /// <summary>
    /// Reads a CSV table in: a first row naming the columns (Track, Azimuth, Distance,
    /// Height, Width), then one line per Mix Space track. A value that does not parse
    /// comes through as no value; names that match no track come back as Unknown. All
    /// placements are one Undo step.
    /// </summary>
    public (int Tracks, IReadOnlyList<string> Unknown) ImportMixSpaceCsv(string csv)
    {
        var lines = csv.ReplaceLineEndings("\n").Split('\n').Where(l => l.Trim().Length > 0).ToList();
        if (lines.Count == 0) throw new ArgumentException("The table is empty.");

        // The separator of the file itself — whichever the first row is most divided by.
        var separator = new[] { ',', ';', '\t' }.MaxBy(c => CsvRow(lines[0], c).Count);
        // Header names are matched after trimming and lower-casing, so "Track" and " TRACK " both
        // find the column. Any other column is ignored.
        var header = CsvRow(lines[0], separator).Select(h => h.ToLowerInvariant()).ToList();
        int C(string name) => header.IndexOf(name);
        var (t, az, d, h, width) = (C("track"), C("azimuth"), C("distance"), C("height"), C("width"));
        if (t < 0) throw new ArgumentException("The first row names the columns: Track, Azimuth, Distance, Height, Width.");

        // Track names are matched ignoring case and outer spaces. When two tracks share a name,
        // the first one's Id receives the row.
        var ids = MixSpaceTracks.GroupBy(t => t.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        var sets = new List<(ulong Id, double? Angle, double? Distance, double? Height, double? Width)>();
        var unknown = new List<string>();
        // At most 1000 data rows are read. Rows past that are not counted as placed or as unknown.
        foreach (var line in lines.Skip(1).Take(1000))
        {
            var row = CsvRow(line, separator);
            string Cell(int i) => i < 0 || i >= row.Count ? "" : row[i];
            double? Num(int i)
            {
                var s = Cell(i);
                // Trailing %, ° and m are stripped before parsing, and numbers are read with the
                // invariant culture, so "45°" parses and "1,5" does not.
                return s.Length > 0 && double.TryParse(s.TrimEnd('%', '°', 'm'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var v) && double.IsFinite(v)
                    ? v : null;
            }
            var name = Cell(t);
            if (name.Length == 0) continue;
            if (!ids.TryGetValue(name, out var id)) { unknown.Add(name); continue; }
            // Width in the table is a percentage, so 50 becomes 0.5. A missing value stays null
            // and is passed on as null.
            sets.Add((id, Num(az), Num(d), Num(h), Num(width) is { } w ? w / 100 : null));
        }
        // Nothing is placed and no Undo group is opened when no row named a known track.
        if (sets.Count > 0) using (BeginUndoGroup(ImportPlacesLabel))
                foreach (var (id, angle, dist, height, spread) in sets)
                    SetMixSpacePosition(id, angle, dist, height, spread);
        return (sets.Count, unknown);
    }

    /// <summary>The tilt the engineer's hand put on one group, dB.</summary>
    public double AutoMixTilt(string group) => Project.MixTilt.GetValueOrDefault(group);

    /// <summary>Rides one group up or down a handful of dB. One step, one Undo.</summary>
    public void SetAutoMixTilt(string group, double db)
    {
        if (!TiltGroups.ContainsKey(group))
            throw new ArgumentException($"Unknown group '{group}': {string.Join(", ", TiltGroups.Keys)}.");
        if (!double.IsFinite(db) || Math.Abs(db) > 3)
            throw new ArgumentException("A knob is −3…3 dB.");
        // Tilts are kept to 0.1 dB, so 1.26 is stored as 1.3. The comparison below is made against
        // the rounded value.
        db = Math.Round(db, 1);
        if (Math.Abs(AutoMixTilt(group) - db) < 1e-9) return;   // nothing moved: no step in the history
        // A zero tilt removes the group's entry rather than storing 0, which keeps MixTilt empty
        // when no knob is off centre.
        Update(p => p with { MixTilt = Math.Abs(db) < 1e-9 ? p.MixTilt.Remove(group) : p.MixTilt.SetItem(group, db) }, TiltLabel);
    }

    private AlsaFen.Core.AutoMix.AutoMixTemplate WithTilt(AlsaFen.Core.AutoMix.AutoMixTemplate template)
    {
        if (Project.MixTilt.Count == 0) return template;
        var roles = template.Roles.ToDictionary(
            kv => kv.Key,
            kv =>
            {
                // A role that appears in several groups takes the first group that lists it. A
                // role in no group keeps its level.
                var group = TiltGroups.FirstOrDefault(g => g.Value.Contains(kv.Key)).Key;
                return group != null && Project.MixTilt.TryGetValue(group, out var db)
                    ? kv.Value with { Level = kv.Value.Level + db }
                    : kv.Value;
            });
        return template with { Roles = roles };
    }

    /// <summary>Where the verdicts are kept: Preferences when the app brought them
    /// (across projects), the project when it did not. A dictionary, not array clones —
    /// every listen and every learned-filter read came here, and an array is a fresh
    /// array and a scan each time.</summary>
    private Dictionary<string, int[]> Choices => Preferences?.AutoMixChoices ?? _ownChoices;

    public IReadOnlyList<AutoMixFindingKind> AutoMixLearnedKinds =>
        [.. Choices.Where(kv => kv.Value.Length == 2 && kv.Value[1] >= 3
                                && kv.Value[1] >= LearnShare * (kv.Value[0] + kv.Value[1]))
            .Select(kv => Enum.TryParse<AutoMixFindingKind>(kv.Key, true, out var k) ? k : (AutoMixFindingKind?)null)
            .OfType<AutoMixFindingKind>()];

    public void ResetAutoMixLearning()
    {
        // This clears the shared store when Preferences supplied it, not just this project's copy.
        // That is why the listeners are told.
        Choices.Clear();
        PreferencesChanged?.Invoke();
        _autoMixCache = null;
        RaiseChanged();
    }

    private IEnumerable<AutoMixFinding> Learned(IReadOnlyList<AutoMixFinding> findings)
    {
        var learned = AutoMixLearnedKinds;
        if (learned.Count == 0) return findings;
        // Severity is all the sort goes by and all the learning changes.
        return findings.Select(f => learned.Contains(f.Kind) ? f with { Severity = Math.Round(f.Severity * 0.5, 3) } : f)
            .OrderByDescending(f => f.Severity);
    }

    /// <summary>For later, not now: the suggestion stays out until it is louder than when
    /// it was put away, or the project changes.</summary>
    public void SnoozeAutoMixFinding(string id)
    {
        var f = AutoMix?.Findings.FirstOrDefault(x => x.Id == id)
            ?? throw new ArgumentException($"No such suggestion: {id}.");
        // Snoozes belong to one project generation, and the first snooze after a change clears the
        // old ones.
        if (_snoozedGeneration != ProjectGeneration) { _snoozed.Clear(); _snoozedGeneration = ProjectGeneration; }
        _snoozed[id] = f.Severity;       // putting it off again: asked at again once it is too loud
        _autoMixCache = null;
        RaiseChanged();
    }

    public int AutoMixSnoozedCount => _snoozedGeneration == ProjectGeneration ? _snoozed.Count : 0;

    private bool IsSnoozed(AutoMixFinding f) =>
        _snoozedGeneration == ProjectGeneration && _snoozed.TryGetValue(f.Id, out var safe)
        && f.Severity < safe + 0.1;

    /// <summary>
    /// How loud the mix is around a beat: the mix's LUFS, shifted by how much more or less
    /// energy the stems' band frames hold within MaxStrength seconds either side than on
    /// average. None without an analysis or a time the listening covers.
    /// </summary>
    public double? AutoMixHeardAt(double beat)
    {
        if (this.AutoMix is not { } analysis) return null;
        var listening = analysis.Listening;
        if (AutoMixHeardSeconds(listening, Project.TempoMap.SecondsAt(beat, Project.Tempo)) is not { } at) return null;
        // The frames within MaxStrength seconds either side of the time heard.
        var hi = (int)Math.Ceiling((at + MaxStrength) / listening.FrameSeconds);
        // The window runs from the floor of the lower edge to the ceiling of the upper edge, so it
        // always covers the full MaxStrength on each side. n is at least 1, so the division below
        // cannot be by zero.
        var lo = (int)Math.Floor((at - MaxStrength) / listening.FrameSeconds);
        var from = lo;
        var n = Math.Max(1, hi - from);

        var total = 0.0;
        foreach (var stem in listening.Stems)
        {
            var frames = stem.Features.BandFrames;
            var have = frames.Length == 0 ? 0 : frames.Min(b => b.Length);
            // Each stem is read only up to its shortest band, so every band has a value at index
            // i. Frames before 0 or past the end add nothing, but n still counts them.
            for (var i = Math.Max(0, from); i < Math.Min(have, hi); i++)
                total += frames.Sum(b => Math.Pow(10, b[i] / 10.0));
        }
        if (total <= 0) return null;

        // This sums the power of every frame of every stem. Dividing it by hop, the longest stem's
        // frame count, gives the average power per frame that the window is compared against.
        var made = listening.Stems.Sum(s => { var b = s.Features.BandFrames; var h0 = b.Length == 0 ? 0 : b.Min(x => x.Length);
                                              return Enumerable.Range(0, h0).Sum(i => b.Sum(x => Math.Pow(10, x[i] / 10.0))); });
        var hop = listening.Stems.Max(s => s.Features.BandFrames.Length == 0 ? 0 : s.Features.BandFrames.Min(b => b.Length));
        if (made <= 0 || hop == 0 || !double.IsFinite(listening.Mix.Lufs)) return null;
        // If the window holds twice the average power per frame, the result is the mix LUFS plus
        // 10·log10(2) ≈ 3.0 dB. Half the average gives about −3.0 dB.
        return Math.Round(listening.Mix.Lufs + 10 * Math.Log10(total / n / (made / hop)), 1);
    }

    /// <summary>
    /// What the loudness of the whole mix is held to — the current template's.
    /// </summary>
    public double AutoMixTargetLufs => CurrentAutoMixTemplate.MixLufs;

    /// <summary>
    /// The arrangement section by section: 100 less the findings' severities, each weighted
    /// by how much of it falls inside the section, times SingingBelowPeakDb; with the title
    /// of the finding that weighs most there. Empty with no analysis, a stale one, or no sections.
    /// </summary>
    public IReadOnlyList<SectionScore> AutoMixSectionScores()
    {
        var analysis = this.AutoMix;
        if (analysis == null || analysis.Stale) return [];

        var sections = AutoMixSectionsOf(Project);
        if (sections.Length == 0) return [];
        // Composed from each finding's stretches right here: a finding inside a section
        // is not in it whole.
        var stretches = analysis.Findings.ToDictionary(f => f.Id, AutoMixFindingStretches);

        return sections.Select(s =>
        {
            var weighted = analysis.Findings.Select(f =>
            {
                var parts = stretches[f.Id];
                // A finding with no stretches counts as lying wholly in every section. Otherwise
                // only the overlap counts: a 2 s stretch inside a 4 s section gives a weight of
                // 0.5. The 1e-9 keeps a zero-length section from dividing by zero.
                var weight = parts.Count == 0 ? 1.0
                    : parts.Sum(p => Math.Max(0, Math.Min(p.End, s.End) - Math.Max(p.Start, s.Start)))
                      / Math.Max(1e-9, s.End - s.Start);
                return (Finding: f, Weighted: f.Severity * Math.Clamp(weight, 0, 1));
            }).ToList();
            // The score is clamped to 0…100 before rounding, so heavy findings bottom out at 0 and
            // never go negative.
            var score = (int)Math.Round(Math.Clamp(100 - weighted.Sum(w => w.Weighted) * SingingBelowPeakDb, 0, 100));
            return new SectionScore(s.Name, s.Start, s.End, score,
                weighted.Where(w => w.Weighted > 0).OrderByDescending(w => w.Weighted).Select(w => w.Finding.Title).FirstOrDefault());
        }).ToList();
    }

    /// <summary>Keeps each finding's severity per listening, for the card history.</summary>
    private void RememberSeverities(AlsaFen.Core.AutoMix.AutoMixListening listening, IReadOnlyList<AutoMixFinding> findings) =>
        _autoMixSeverities.TryAdd(listening, findings.ToDictionary(f => f.Id, f => f.Severity));

    /// <summary>Each listening so far, in order, with the card's severity in it — none
    /// where the card was not there.</summary>
    public IReadOnlyList<(int Listening, double? Severity)> AutoMixCardHistory(string id) =>
        _autoMixGeneration == ProjectGeneration
            ? [.. _autoMixListenings.Select((l, i) =>
                (i, _autoMixSeverities.TryGetValue(l, out var sev) && sev.TryGetValue(id, out var s) ? s : (double?)null))]
            : [];
}
