using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// The report lines back as structured changes: from the state kept for one step
    /// (<paramref name="from"/>) to a later one (<paramref name="to"/>), or to the project now
    /// when omitted. Both steps must still be in the Undo history. At most
    /// <see cref="MaxLogChanges"/> come back, in report order.
    /// </summary>
    public IReadOnlyList<LogChange> AutoMixLogChanges(int from, int? to = null)
    {
        if (!HasAutoMixLogState(from))
            throw new ArgumentException("That step's state is no longer kept: only steps still in the Undo history can be compared.");
        // A later step must come strictly after the first one. Comparing a step with itself or an
        // earlier step is refused.
        if (to is int mend && (mend <= from || !HasAutoMixLogState(mend)))
            throw new ArgumentException("Compare with a later step that is still in the Undo history, or with now.");
        var before = _logStates[AutoMixLog[from]];
        // Without a later step, the saved state is compared with the live project.
        var end = to is int m ? _logStates[AutoMixLog[m]] : Project;
        return ProjectChanges(before, end);
    }

    /// <summary>The differences between two projects, as report changes (<see cref="AutoMixLogChanges"/>).</summary>
    internal static IReadOnlyList<LogChange> ProjectChanges(Project a, Project b)
    {
        // Levels to a tenth of a decibel; −70 dB and below read as silence.
        string Db(double v) => v <= -69.99 ? "−inf" : v.ToString("+0.0;−0.0;0.0", System.Globalization.CultureInfo.InvariantCulture) + " dB";
        var rows = new List<LogChange>();
        // A row only where the two sides read differently.
        void Change(string track, string what, string from, string to)
        {
            if (!string.Equals(from, to, StringComparison.Ordinal)) rows.Add(new LogChange(track, what, from, to));
        }
        // Devices added, removed, switched on or off, and parameters moved, by device id.
        void Devices(string track, System.Collections.Immutable.ImmutableList<DeviceModel> was, System.Collections.Immutable.ImmutableList<DeviceModel> now)
        {
            string Value(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            var before = was.ToDictionary(d => d.Id);
            foreach (var device in now)
            {
                if (!before.TryGetValue(device.Id, out var old)) { rows.Add(new LogChange(track, device.Name, "—", "added")); continue; }
                Change(track, device.Name, old.Bypass ? "off" : "on", device.Bypass ? "off" : "on");
                foreach (var key in old.Params.Keys.Union(device.Params.Keys).Order(StringComparer.Ordinal))
                    Change(track, $"{device.Name} {key}",
                        old.Params.TryGetValue(key, out double from) ? Value(from) : "—",
                        device.Params.TryGetValue(key, out double to) ? Value(to) : "—");
            }
            var kept = now.Select(d => d.Id).ToHashSet();
            foreach (var old in was)
                if (!kept.Contains(old.Id)) rows.Add(new LogChange(track, old.Name, "on the track", "removed"));
        }
        var had = a.Tracks.ToDictionary(t => t.Id);
        foreach (var t in b.Tracks)
            if (!had.TryGetValue(t.Id, out var old)) rows.Add(new LogChange(t.Name, "track", "—", "added"));
            else
            {
                Change(t.Name, "fader", Db(old.VolumeDb), Db(t.VolumeDb));
                Change(t.Name, "pan", FormatPan(old.Pan), FormatPan(t.Pan));
                Change(t.Name, "mute", old.Mute ? "on" : "off", t.Mute ? "on" : "off");
                Change(t.Name, "output", TrackText(a, old.Output), TrackText(b, t.Output));
                // Sends are walked in id order over the union of both sides, so a send that was
                // added or removed shows "none" on one side.
                foreach (var id in old.Sends.Keys.Union(t.Sends.Keys).Order())
                    Change(t.Name, $"send to {TrackText(b.FindTrack(id) is null ? a : b, id)}",
                        old.Sends.TryGetValue(id, out double wasDb) ? Db(wasDb) : "none",
                        t.Sends.TryGetValue(id, out double nowDb) ? Db(nowDb) : "none");
                Devices(t.Name, old.Devices, t.Devices);
            }
        // Tracks that are no longer there.
        var unchanged = b.Tracks.Select(t => t.Id).ToHashSet();
        // Tracks come first in report order: added and changed ones in the later project's order,
        // then removed ones, then the Master.
        foreach (var old in a.Tracks) if (!unchanged.Contains(old.Id))
                rows.Add(new LogChange(old.Name, "track", "in the project", "removed"));
        Change("Master", "fader", Db(a.Master.VolumeDb), Db(b.Master.VolumeDb));
        Change("Master", "pan", FormatPan(a.Master.Pan), FormatPan(b.Master.Pan));
        Devices("Master", a.Master.Devices, b.Master.Devices);
        // Rows past the limit are dropped from the end, so Master changes are the first to be lost
        // when tracks change a lot.
        if (rows.Count <= MaxLogChanges) return rows;
        return rows.Take(MaxLogChanges).ToList();
    }

    /// <summary>The card kind of a card identifier: everything before the colon ("snare:clean" → "snare").</summary>
    public static string AutoMixCardKind(string cardId)
    {
        var colon = cardId.IndexOf(':');
        // A colon at the very start, or no colon at all, leaves the whole identifier as the kind.
        return colon > 0 ? cardId[..colon] : cardId;
    }

    /// <summary>
    /// Every finding of the same card kind — its identifier up to the colon — that carries a
    /// fix with this identifier (the card's first fix when omitted), the given card first.
    /// Nothing without a current analysis, or when the card has no such fix.
    /// </summary>
    public IReadOnlyList<AutoMixFinding> AutoMixCardsLike(string cardId, string? fixId = null)
    {
        var analysis = AutoMix;
        // A stale analysis counts as none, so its cards are never offered for grouping.
        if (analysis is null || analysis.Stale || analysis.Findings.FirstOrDefault(f => f.Id == cardId) is not { } first)
            return [];
        var fix = fixId ?? first.Fixes.FirstOrDefault()?.Id;
        if (fix is null) return [];
        var kind = AutoMixCardKind(cardId);
        var result = new List<AutoMixFinding>();
        result.AddRange(analysis.Findings.Where(f => AutoMixCardKind(f.Id) == kind
            && f.Fixes.Any(x => x.Id == fix)).OrderBy(f => f.Id == cardId ? 0 : 1));
        return result;
    }

    /// <summary>
    /// Accepts the same fix on every card of one kind (<see cref="AutoMixCardsLike"/>) together,
    /// through <c>AcceptAutoMixFindingsAsync</c>: the fix given by <paramref name="fixId"/>, or the
    /// first card's first fix.
    /// </summary>
    public async Task<IReadOnlyList<AutoMixAccepted>> AcceptAutoMixLikeAsync(string cardId,
        string? fixId = null, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        var cards = AutoMixCardsLike(cardId, fixId);
        if (cards.Count == 0) throw new ArgumentException("No such card with a fix on the list.");
        // AutoMixCardsLike returned only cards that carry this fix, so every card here holds it.
        // When no fix is given, the first card is the given card, and its first fix is the one
        // used.
        var fix = fixId ?? cards[0].Fixes[0].Id;
        var accept = new List<(string, string)>();
        accept.AddRange(cards.Select(f => (f.Id, fix)));
        return await AcceptAutoMixFindingsAsync(accept, progress, cancel);
    }

    /// <summary>
    /// Aligns the picked tracks’ positions with the reference track’s (<paramref name="axis"/>:
    /// “azimuth”, “distance”, “height” or “width”), in one undo step. Pinned tracks and the
    /// reference itself are left alone; the reference must be placed in Mix Space.
    /// </summary>
    /// <returns>How many placements changed.</returns>
    public int AlignMixSpace(IReadOnlyCollection<ulong> trackIds, ulong referenceId, string axis)
    {
        if (MixSpaceDevice(referenceId) is null)
            throw new ArgumentException("The reference track is not placed in Mix Space.");
        if (axis is not ("azimuth" or "distance" or "height" or "width"))
            throw new ArgumentException("An axis: azimuth, distance, height or width.");
        var target = MixSpacePlacementOf(referenceId);
        // The reference is removed from the picked list even when it is picked itself, so it never
        // moves onto its own position.
        var done = MovableMixSpace(trackIds).Where(id => id != referenceId).ToList();
        if (done.Count == 0)
            throw new ArgumentException("Choose placed tracks besides the reference that are not pinned.");
        using (BeginUndoGroup(AlignLabel))
            foreach (var id in done)
                switch (axis)
                {
                    case "azimuth": SetMixSpacePosition(id, target.Azimuth, null, null, null); break;
                    case "distance": SetMixSpacePosition(id, null, target.Distance, null, null); break;
                    case "height": SetMixSpacePosition(id, null, null, target.Height, null); break;
                    default: SetMixSpacePosition(id, null, null, null, target.Width); break;
                }
        return done.Count;
    }

    /// <summary>
    /// Sets the picked placed tracks’ heights to their own average, in one undo step (pinned
    /// tracks left alone): the new height, two or more tracks needed.
    /// </summary>
    public double SameMixSpaceHeight(IReadOnlyCollection<ulong> trackIds)
    {
        var done = MovableMixSpace(trackIds);
        if (done.Count < 2) throw new ArgumentException("Choose two placed tracks or more.");
        // The average is rounded to two decimals, and every track gets that rounded value. For
        // example, heights 1, 2 and 2 give 1.67.
        var height = Math.Round(done.Average(id => MixSpacePlacementOf(id).Height), 2);
        using (BeginUndoGroup(SameHeightLabel))
            foreach (var id in done) SetMixSpacePosition(id, null, null, height, null);
        return height;
    }

    /// <summary>
    /// Sets the picked placed tracks’ widths to their own average, in one undo step (pinned
    /// tracks left alone): the new width, two or more tracks needed.
    /// </summary>
    public double SameMixSpaceWidth(IReadOnlyCollection<ulong> trackIds)
    {
        var done = MovableMixSpace(trackIds);
        if (done.Count < 2) throw new ArgumentException("Choose two placed tracks or more.");
        var width = Math.Round(done.Average(id => MixSpacePlacementOf(id).Width), 2);
        using (BeginUndoGroup(SameWidthLabel))
            foreach (var id in done) SetMixSpacePosition(id, null, null, null, width);
        return width;
    }

    /// <summary>The placed tracks of one colour, in track order.</summary>
    public IReadOnlyList<ulong> MixSpaceTracksOfColor(string color)
    {
        // A null colour counts as empty and is refused, the same as one that is only spaces.
        color = (color ?? "").Trim();
        if (color.Length == 0) throw new ArgumentException("A colour.");
        var result = new List<ulong>();
        result.AddRange(MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null
            && string.Equals(t.Color, color, StringComparison.OrdinalIgnoreCase)).Select(t => t.Id));
        return result;
    }

    /// <summary>The placed tracks routed into a group track.</summary>
    public IReadOnlyList<ulong> MixSpaceTracksInGroup(ulong groupId)
    {
        var group = Project.FindTrack(groupId);
        if (group is null || !group.IsGroup) throw new ArgumentException("That is not a group track.");
        bool InGroup(TrackModel t)
        {
            // The walk is bounded by the track count plus one, so an output loop among tracks ends
            // in false instead of spinning forever.
            for (var steps = 0; steps <= Project.Tracks.Count; steps++)
            {
                if (t.Output == groupId) return true;
                // The Master (output 0) feeds no group, and no output reaches nothing, so either
                // ends the chain outside the group.
                if (t.Output is TrackModel.MasterOutput or TrackModel.NoOutput) return false;
                // The walk steps to the track this one feeds, and stops when it no longer exists.
                if (Project.FindTrack(t.Output) is { } via) t = via;
                else return false;
            }
            return false;
        }
        var result = new List<ulong>();
        result.AddRange(MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null && InGroup(t)).Select(t => t.Id));
        return result;
    }

    /// <summary>Every colour the project’s placed tracks wear (one each, in encounter order).</summary>
    public IReadOnlyList<string> MixSpaceColors
    {
        get
        {
            var result = new List<string>();
            result.AddRange(MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null)
                .Select(t => t.Color).Distinct(StringComparer.OrdinalIgnoreCase));
            return result;
        }
    }

    /// <summary>Every group track of the project with placed tracks in it, in track order, with its name.</summary>
    public IReadOnlyList<(ulong Id, string Name)> MixSpaceGroups
    {
        get
        {
            var result = new List<(ulong Id, string Name)>();
            result.AddRange(Project.Tracks.Where(t => t.IsGroup).Select(g => (g.Id, g.Name))
                .Where(g => MixSpaceTracksInGroup(g.Id).Count > 0));
            return result;
        }
    }

    /// <summary>
    /// The side each of two tracks plays according to the current AutoMix analysis; null
    /// without an analysis, or when either track has no side.
    /// </summary>
    public (TrackSide TrackA, TrackSide TrackB)? CompareAutoMixTracks(ulong a, ulong b)
    {
        if (AutoMix is null) return null;
        // A track's side is its stem as the analysis heard it; a track the analysis did not hear
        // has none.
        static TrackSide? Side(ulong id, AutoMixAnalysis analysis)
            => analysis.Listening.Stems.FirstOrDefault(s => s.TrackId == id) is { } s
                ? new TrackSide(id, s.Name ?? "", s.LevelLufs, s.Features.PeakDb, s.Features.CrestDb,
                    s.Audio.LoudnessRange, s.Audio.Correlation, s.Features.BandShares)
                : null;
        return Side(a, AutoMix) is { } sa && Side(b, AutoMix) is { } sb ? (sa, sb) : null;
    }

    /// <summary>
    /// The part the AutoMix Check first plays: the best-ranked section of the project, or up to
    /// 32 seconds around the middle of the song when there are no sections; never longer than
    /// 32 seconds, and at least four where the song allows.
    /// </summary>
    public (double Start, double End) AutoMixQuickRange()
    {
        var end = MasteringEnd;
        // A song of four seconds or less plays from zero for at least four seconds, even past its
        // end.
        if (end <= 4) return (0, Math.Max(4, end));
        var sections = AutoMixSectionsOf(Project);
        double rangeStart, rangeEnd;
        if (sections.Length == 0)
        {
            // Without sections the range is centred on the middle. In a 100-second song that gives
            // 34…66, and in a 20-second song it gives 0…20.
            rangeStart = Math.Max(0, end / 2 - 16);
            rangeEnd = Math.Min(end, end / 2 + 16);
        }
        else
        {
            // The best section is taken by score, and the longer section wins a tie in score.
            var longest = sections.Select(s => (s.Start, s.End))
                .MaxBy(s => (QuickRangeScore(s.Start, s.End), s.End - s.Start));
            rangeStart = longest.Start;
            rangeEnd = longest.End;
        }
        // Any section longer than 32 seconds is cut to its first 32 seconds.
        rangeEnd = Math.Min(rangeEnd, rangeStart + 32);
        // A range under four seconds is widened to four, but not past the song's end. For example,
        // a 2-second section starting at 58 in a 60-second song stays 58…60.
        if (rangeEnd - rangeStart < 4) rangeEnd = Math.Min(end, rangeStart + 4);
        return (rangeStart, rangeEnd);
    }

    /// <summary>
    /// Analyzes only the project’s Quick Check part (<see cref="AutoMixQuickRange"/>).
    /// </summary>
    public Task<AutoMixAnalysis> AnalyzeAutoMixQuickAsync(IProgress<double>? progress = null,
        CancellationToken cancel = default) => AnalyzeAutoMixAsync(null, progress, cancel, AutoMixQuickRange());

    [System.Text.RegularExpressions.GeneratedRegex("^(\\d+[-\\s]?(MIDI|Audio)|Audio\\s*\\d*|MIDI\\s*\\d*|Track\\s*\\d*|Group\\s*\\d*)$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex DefaultName();

    /// <summary>
    /// The tracks whose name is still a plain default — “42-Audio”, “12-MIDI”, “Audio 3”,
    /// “Track 4”, “Group 2”… — each with the name of the role the analysis gives them, numbered
    /// past names already taken. Returns are left out; empty without an analysis. Applied with
    /// <see cref="ApplyAutoMixRoleNames"/>.
    /// </summary>
    public IReadOnlyList<(ulong TrackId, string Name, string Suggestion)> AutoMixRoleNames()
    {
        var analysis = AutoMix;
        if (analysis is null) return [];
        // Names already taken count as their own: a suggestion never collides with one, and
        // never with another.
        var taken = Project.Tracks.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = new List<(ulong, string, string)>();
        foreach (var t in Project.Tracks)
        {
            // Returns keep their names.
            if (t.IsReturn || !DefaultName().IsMatch(t.Name.Trim())) continue;
            // Tracks the analysis gave no role keep their names and take no number.
            if (!analysis.Roles.TryGetValue(t.Id, out var role)) continue;
            var name = AutoMixRoles.Name(role);
            var candidate = name;
            // A taken role name gets numbered from 2 upward, so one "Bass" already present makes
            // the next "Bass 2".
            for (int v = 2; taken.Contains(candidate); v++) candidate = name + " " + v;
            // The suggestion is reserved at once, so two tracks of one role never get the same
            // name.
            taken.Add(candidate);
            result.Add((t.Id, t.Name, candidate));
        }
        return result;
    }

    /// <summary>
    /// Applies the suggested names (<see cref="AutoMixRoleNames"/>, for the given <paramref name="trackIds"/>
    /// or every suggestion) in one undo step.
    /// </summary>
    /// <returns>How many tracks were named.</returns>
    public int ApplyAutoMixRoleNames(IReadOnlyCollection<ulong>? trackIds = null)
    {
        var suggestions = AutoMixRoleNames()
            .Where(p => (trackIds is null || trackIds.Contains(p.TrackId))).ToList();
        using (BeginUndoGroup(RoleNamesLabel))
            foreach (var (id, _, name) in suggestions)
                RenameTrack(id, name);
        return suggestions.Count;
    }

    /// <summary>
    /// Sets the Auto Mix Check’s score goal for the project (<see cref="Project.MixGoal"/>), 1…100;
    /// null clears it. An undoable change; nothing happens when the goal is already set.
    /// </summary>
    public void SetAutoMixGoal(int? goal)
    {
        if (goal is { } g && (g < 1 || g > 100)) throw new ArgumentException("A goal is 1…100.");
        // Setting the same goal again writes no undo step.
        if (Project.MixGoal == goal) return;
        Update(p => p with { MixGoal = goal }, GoalLabel);
    }

    /// <summary>
    /// Writes a pan course from the track's own notes. The starts of the track's notes from
    /// <paramref name="from"/> to <paramref name="to"/> (the start and the project's end when
    /// omitted) each get a keyframe — at most 512, the highest pitch where notes start together —
    /// whose azimuth runs with pitch from <paramref name="left"/> (the lowest) to
    /// <paramref name="right"/> (the highest). Distance, height and width are held from where the
    /// track stands at each keyframe. Written in one undo step.
    /// </summary>
    public IReadOnlyList<MixSpaceKeyframe> WriteMixSpacePanFromNotes(ulong trackId, double left = -45,
        double right = 45, double? from = null, double? to = null)
    {
        var track = RequireMixSpaceTrack(trackId);
        if (!double.IsFinite(left) || !double.IsFinite(right)
            || Math.Abs(left) > JumpDegrees || Math.Abs(right) > JumpDegrees || Math.Abs(left - right) < 1)
            throw new ArgumentException("Two different azimuths within ±90°.");
        var first = from ?? 0;
        // A negative song end is clamped to zero for the default range end.
        var until = to ?? Math.Max(MasteringEnd, 0);
        var notes = System.Linq.Enumerable.OfType<MidiClipModel>(track.Clips)
                .Where(c => c.Enabled)
                .SelectMany(c => c.Notes.Where(n => n.Start >= 0 && n.Start < c.Length)
                    .Select(n => (Beat: c.Start + n.Start, n.Pitch)))
                .Where(n => n.Beat >= first && n.Beat <= until)
                .OrderBy(n => n.Beat).ToList();
        if (notes.Count == 0) throw new ArgumentException("The track plays no notes there: pan from notes needs a MIDI part.");
        // Notes that start within a ten-thousandth of a beat are grouped as one keyframe, and the
        // highest pitch among them wins. The 512 cap is applied after grouping, and the notes are
        // already in beat order, so the earliest 512 onsets are kept.
        var heard = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(System.Linq.Enumerable.Select(System.Linq.Enumerable.GroupBy(notes, n => Math.Round(n.Beat, 4)),
            g => (Beat: g.Key, Pitch: g.Max(n => n.Pitch))), 512));
        var lowest = heard.Min(n => n.Pitch);
        var highest = heard.Max(n => n.Pitch);
        var keyframes = new List<MixSpaceKeyframe>(System.Linq.Enumerable.Select(heard, n =>
        {
            var held = MixSpacePlacementAt(trackId, n.Beat);
            // When every kept onset has one pitch, the keyframes sit midway between left and
            // right. For example, left −45 and right 45 give 0°. Otherwise pitch maps linearly:
            // with left −45, right 45 and pitches 48…72, pitch 60 lands at 0°.
            var azimuth = highest == lowest
                ? (left + right) / 2
                : left + (right - left) * (n.Pitch - lowest) / (highest - lowest);
            return new MixSpaceKeyframe(n.Beat, Math.Round(azimuth, 1), held.Distance, held.Height, held.Width, "smooth");
        }));
        using (BeginUndoGroup(PanFromNotesLabel))
            return AutomateMixSpacePlace(trackId, keyframes, false, Math.Max(0, keyframes[0].Beat - TransitionBeatTolerance));
    }
}
