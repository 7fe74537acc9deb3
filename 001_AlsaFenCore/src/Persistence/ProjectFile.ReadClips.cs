/*
 * Converts one track's deserialised clip records into model clips, replacing non-finite or
 * out-of-range values with defaults or clamped values, then lays the clips out in start order
 * through ClipEditing.Place. Inside ReadClips, entries are filtered by kind for the track type,
 * built as MIDI or audio models, given automation lanes, and then placed. The caller-supplied
 * clipIds set is state shared across tracks: it rejects reused ids and also receives the ids
 * issued to split pieces. Small helpers resolve relative paths, substitute fallbacks for
 * non-finite numbers, parse enums and dates, and clamp device parameters against the engine
 * schema.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Text.Json;
using AlsaFen.Core.Model;

namespace AlsaFen.Core.Persistence;

public static partial class ProjectFile
{
    /// <summary>
    /// clipIds must already hold ids claimed by earlier tracks, because the duplicate check and the
    /// split-id counter both read it.
    /// </summary>
    private static ImmutableList<ClipModel> ReadClips(List<ClipDto> clips, HashSet<ulong> clipIds, TrackType type,
        string? bundlePath, double tempo, bool preserveCrossfades = false, ulong firstSplitId = 1)
    {
        var b = ImmutableList.CreateBuilder<ClipModel>();
        foreach (var x in clips ?? [])
        {
            // A MIDI track accepts "midi" and "pattern" entries and an audio track accepts only
            // "audio". Any other entry is skipped before the id check, so its id is never
            // registered.
            var want = type == TrackType.Midi ? "midi" : "audio";
            if (x.Kind != want && !(type == TrackType.Midi && x.Kind == "pattern")) continue;
            // HashSet.Add returns false for an id already present, so a clash with any clip read
            // earlier, on any track, throws, as does an id of 0.
            if (x.Id == 0 || !clipIds.Add(x.Id))
                throw new ProjectFormatException($"Invalid or duplicate clip id {x.Id}.");
            // Start falls back to 0 and cannot go negative. Length falls back to 4 with a floor of
            // 1/16, so NaN becomes 4 and 0 becomes 0.0625.
            var start = Math.Max(0, Finite(x.Start, 0));
            var len = Math.Max(1.0 / 16, Finite(x.Length, 4));
            // Only the length and the leading '#' are checked; the other six characters pass
            // unchecked.
            var color = x.Color is { Length: 7 } c && c[0] == '#' ? c : null;
            if (type == TrackType.Midi)
            {
                // Notes with an invalid pitch, a negative or non-finite start, or a non-positive
                // duration are dropped. The survivors are numbered 1..n, and n+1 is handed to the
                // model as the next note id.
                var notes = (x.Notes ?? [])
                    .Where(n => NoteModel.IsValidPitch(n.Pitch) && double.IsFinite(n.Start) && n.Start >= 0
                             && double.IsFinite(n.Duration) && n.Duration > 0)
                    .Select((n, i) => NoteFromDto(n, i + 1)).ToImmutableList();
                var midi = new MidiClipModel(x.Id, x.Name, start, len, notes, notes.Count + 1, color)
                {
                    Enabled = x.Enabled,
                    Messages = MidiClipMessages.Normalize(x.Messages ?? []),
                    GrooveId = x.GrooveId,
                };
                if (x.Kind == "pattern")
                {
                    // The pattern is attached before Validate because validation reads the clip.
                    // Its ArgumentException is rethrown so callers only ever see
                    // ProjectFormatException.
                    if (x.Pattern is null) throw new ProjectFormatException("Pattern clip is missing its cycle and rows.");
                    midi = midi with { Pattern = x.Pattern };
                    try { x.Pattern.Validate(midi); }
                    catch (ArgumentException ex) { throw new ProjectFormatException(ex.Message); }
                }
                b.Add(midi);
            }
            else if (x.File is { Length: > 0 } file)
            {
                // Fade-in is capped at the clip length and fade-out at what remains, so with
                // length 4 and fade-in 3, a fade-out of 2 becomes 1.
                var fadeIn = Math.Clamp(Finite(x.FadeIn, 0), 0, len);
                // Markers are sorted by beat, and the stable sort keeps the earliest file entry
                // for each beat. Warp stays on only with at least two markers; otherwise the
                // markers are discarded.
                var markers = (x.WarpMarkers ?? [])
                    .Where(m => double.IsFinite(m.Beat) && double.IsFinite(m.Seconds))
                    .OrderBy(m => m.Beat).Select(m => new WarpMarker(m.Beat, m.Seconds))
                    .DistinctBy(m => m.Beat).ToImmutableList();
                var clip = new AudioClipModel(x.Id, x.Name, start, len, ResolvePath(file, bundlePath),
                    Math.Max(0, Finite(x.SourceStart, 0)), Math.Clamp(Finite(x.GainDb, 0), -70, 24),
                    fadeIn, Math.Clamp(Finite(x.FadeOut, 0), 0, len - fadeIn), x.Reverse, color)
                {
                    // Envelope points are [beat, semitones] with an optional third element equal
                    // to 1 as a flag. Points are sorted, the first per beat is kept, and 16,384 is
                    // the cap. Stretch is forced off whenever Repitch is set. Out-of-range
                    // BeatsPreserve and HitpointGrid values become 0.
                    Enabled = x.Enabled,
                    FadeInShape = Enum.IsDefined(x.FadeInShape) ? x.FadeInShape : default,
                    FadeOutShape = Enum.IsDefined(x.FadeOutShape) ? x.FadeOutShape : default,
                    FadeInCurve = Math.Clamp(Finite(x.FadeInCurve, 0), -1, 1),
                    FadeOutCurve = Math.Clamp(Finite(x.FadeOutCurve, 0), -1, 1),
                    Warp = x.Warp && markers.Count >= 2,
                    PitchSemitones = Math.Clamp(Finite(x.PitchSemitones, 0), -24, 24),
                    Repitch = x.Repitch,
                    PitchEnvelope = (x.PitchEnvelope ?? [])
                        .Where(p => p is { Length: 2 or 3 } && double.IsFinite(p[0]) && p[0] >= 0 && double.IsFinite(p[1]))
                        .Select(p => new ClipPitchPoint(p[0], Math.Clamp(p[1], -24, 24), p.Length == 3 && p[2] == 1))
                        .OrderBy(p => p.Beat).DistinctBy(p => p.Beat).Take(16_384)
                        .ToImmutableList(),
                    PitchEnvelopeEnabled = x.PitchEnvelopeEnabled,
                    PitchSourceEnvelope = (x.PitchSourceEnvelope ?? [])
                        .Where(p => p is { Length: 2 or 3 } && double.IsFinite(p[0])
                             && Math.Abs(p[0]) <= 1e9 && double.IsFinite(p[1]))
                        .Select(p => new ClipPitchPoint(p[0], Math.Clamp(p[1], -24, 24), p.Length == 3 && p[2] == 1))
                        .OrderBy(p => p.Beat).DistinctBy(p => p.Beat).Take(16_384)
                        .ToImmutableList(),
                    RepitchSourceSpanSeconds = Math.Max(-1, Finite(x.RepitchSourceSpanSeconds, -1)),
                    Stretch = x.Stretch && !x.Repitch,
                    Formant = x.Formant,
                    WarpMarkers = x.Warp && markers.Count >= 2 ? markers : [],
                    WarpMode = x.WarpMode is { } wm && Enum.IsDefined((Engine.WarpMode)wm) ? (Engine.WarpMode)wm : Engine.WarpMode.Beats,
                    BeatsPreserve = x.BeatsPreserve is { } bp && double.IsFinite(bp) && bp >= 1 / 32.0 && bp <= 16
                        ? bp : 0,
                    BeatsLoop = x.BeatsLoop is >= 0 and <= 2 ? (Engine.BeatsLoop)x.BeatsLoop : Engine.BeatsLoop.None,
                    BeatsEnvelope = Math.Clamp(Finite(x.BeatsEnvelope ?? 1, 1), 0, 1),
                    SampleEdits = ReadSampleEdits(x.SampleEdits),
                    HitpointSensitivity = Math.Clamp(Finite(x.HitpointSensitivity ?? 0.5, 0.5), 0, 1),
                    HitpointGrid = x.HitpointGrid is { } hg && double.IsFinite(hg) && hg >= 1 / 32.0 && hg <= 4 ? hg : 0,
                    HitpointsAdded = [.. (x.HitpointsAdded ?? []).Where(s => double.IsFinite(s) && s >= 0).Distinct().Order().Take(65_536)],
                    HitpointsRemoved = [.. (x.HitpointsRemoved ?? []).Where(s => double.IsFinite(s) && s >= 0).Distinct().Order().Take(65_536)],
                    VariAudio = x.VariAudio,
                    VariAudioSegments = (x.VariAudioSegments ?? [])
                        .Where(s => s.Id > 0 && double.IsFinite(s.StartBeat) && double.IsFinite(s.LengthBeats) && s.LengthBeats > 0)
                        .Select(s => new Editing.VariAudioSegment(
                            s.Id, Math.Max(0, s.StartBeat), Math.Max(0.01, s.LengthBeats),
                            Math.Clamp(s.DetectedPitch, 0, 127), Math.Clamp(s.PitchOffset, -48, 48),
                            Math.Clamp(s.Straighten, 0, 1),
                            s.MicroPitch?.Where(double.IsFinite).ToImmutableList(),
                            (s.MicroPitchHopSeconds is { } hopRaw && double.IsFinite(hopRaw) && hopRaw is > 0 and < 1 ? hopRaw : 0.01)))
                        .OrderBy(s => s.StartBeat).ToImmutableList(),
                    GainEnvelope = (x.GainEnvelope ?? [])
                        .Where(p => p is { Length: 2 } && double.IsFinite(p[0]) && double.IsFinite(p[1]))
                        .Select(p => new ClipGainPoint(Math.Max(0, p[0]), Math.Clamp(p[1], -70, 24))).OrderBy(p => p.Beat).ToImmutableList(),
                }.NormalizePitchSourceWindow();
                b.Add(clip);
            }
        }
        var result = b.ToImmutable();
        // Lanes come from the first raw entry for each id and attach only to clips that survived
        // filtering.
        var automation = (clips ?? []).Where(c => c?.Envelopes is { Count: > 0 }).GroupBy(c => c.Id)
            .ToDictionary(g => g.Key, g => ReadAutomation(g.First().Envelopes));
        result = result.Select(c => automation.TryGetValue(c.Id, out var lanes) ? c with { Envelopes = lanes } : c).ToImmutableList();
        var preserved = ImmutableList<ClipModel>.Empty;
        // Split ids start above every id already claimed in this file, including clips of other
        // tracks sharing clipIds, and at firstSplitId at the least, so pieces created by overlap
        // placement cannot collide with clips read later either. With ids 3, 7 and 12 registered,
        // the first split gets 13; each one issued is added to clipIds as well.
        var nextSplit = Math.Max(firstSplitId, clipIds.Count == 0 ? 1UL : clipIds.Max() + 1);
        // Placing in start order means each clip only has to be reconciled with clips that start
        // no later than it does.
        foreach (var clip in result.OrderBy(c => c.Start))
        {
            var deserialised = clip;
            // With preserveCrossfades, an audio clip is appended untouched, bypassing Place, when
            // all of these hold: AudioCrossfade.Between accepts it against the last preserved
            // audio clip, and every earlier clip ends by its start within 1e-8.
            if (preserveCrossfades && deserialised is AudioClipModel right && preserved.LastOrDefault() is AudioClipModel left
                && AudioCrossfade.Between(left, right) is not null
                && preserved.Take(preserved.Count - 1).All(c => c.End <= right.Start + 1e-8))
            {
                preserved = preserved.Add(deserialised);
                continue;
            }
            // The callback records each issued id in clipIds before returning it and then advances
            // the counter.
            preserved = ClipEditing.Place(preserved, deserialised,
                () => { clipIds.Add(nextSplit); return nextSplit++; }, tempo);
        }
        return preserved;
    }
    /// <summary>
    /// A relative path is joined to the bundle directory and normalised. Rooted paths are returned
    /// unchanged, as is any path when there is no bundle.
    /// </summary>
    private static string ResolvePath(string path, string? bundlePath) =>
        Path.IsPathRooted(path) || bundlePath is null ? path : Path.GetFullPath(Path.Combine(bundlePath, path));
    /// <summary>
    /// Both infinities and NaN take the fallback.
    /// </summary>
    private static double Finite(double value, double fallback) => double.IsFinite(value) ? value : fallback;
    /// <summary>
    /// Only IO and permission errors are swallowed; any other exception still propagates.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    /// <summary>
    /// Returns null when there is no expression or the chosen lane is empty; otherwise returns one
    /// [time, value] pair per point.
    /// </summary>
    internal static List<double[]>? ExpressionToDto(NoteExpression? e, Engine.NoteExpressionKind kind)
        => e is { } x && !x[kind].IsEmpty
            ? [.. x[kind].Select(p => new[] { p.Time, p.Value })] : null;
    /// <summary>
    /// Enum.TryParse also accepts numeric text, so IsDefined is what rejects numbers such as "99"
    /// that name no member.
    /// </summary>
    internal static T ParseEnum<T>(string value, T fallback) where T : struct, Enum =>
        Enum.TryParse<T>(value, out var parsed) && Enum.IsDefined(parsed) ? parsed : fallback;
    /// <summary>
    /// Accepts only exact yyyy-MM-dd in the invariant culture; null or any other format yields
    /// null.
    /// </summary>
    internal static DateOnly? ParseDate(string? text) =>
        DateOnly.TryParseExact(text ?? "", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsed) ? parsed : null;
    /// <summary>
    /// A non-finite value becomes the fallback before clamping, so the fallback itself is also
    /// clamped into range.
    /// </summary>
    internal static double ClampFinite(double v, double min, double max, double fallback)
        => Math.Clamp(Finite(v, fallback), min, max);
    internal static ImmutableDictionary<string, double> SanitizeParameters(Dictionary<string, double> values, string type)
    {
        // Parameter ids absent from the engine schema for this device type are dropped silently.
        var schema = EngineSync.Parameters(type);
        var accepted = ImmutableDictionary.CreateBuilder<string, double>();
        foreach (var (id, value) in values ?? [])
        {
            if (!double.IsFinite(value)) continue;
            var definition = schema.FirstOrDefault(p => p.Id == id);
            if (definition is not null)
                accepted[id] = definition.Kind == Engine.DeviceParamKind.Continuous
                    ? Math.Clamp(value, definition.Min, definition.Max)
                    : Math.Round(Math.Clamp(value, definition.Min, definition.Max));
        }
        return accepted.ToImmutable();
    }
}
