/*
 * Gathers Auto Mix helpers and group edits for the mix space on the session. AutoMixProblemSpot
 * sums the power of a card's heard stems and finds the loudest four-bar window, and
 * HearAutoMixProblem loops and solos that window, keeping the previous loop in _hearingProblem so
 * a second press can restore it. LogAutoMix appends capped, dated lines to the transport settings
 * and keeps a project state under a line only while the undo history still holds that state. The
 * follow methods copy a leader's place or keyframes onto its followers, using the _following set
 * so nested calls do not run the same leader twice. Group moves, saved selections and follow
 * changes go through undo groups or Update, so each shows as one undo entry.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>Where an Auto Mix card says to look: the loudest span of four bars of its heard tracks (in the
    /// card's own band, or over all bands), starting on a bar line, in beats; null when there is nothing to point at.</summary>
    public (double Start, double End)? AutoMixProblemSpot(string cardId)
    {
        // Returns null when there is no analysis or no finding has this id.
        var analysis = AutoMix;
        var card = analysis?.Findings.FirstOrDefault(f => f.Id == cardId);
        if (analysis == null || card == null)
        {
            return null;
        }

        // Only the card's own tracks count, and silent stems are skipped, so a card about silent
        // tracks has no spot.
        var heard = analysis.Listening.Stems.Where(s => card.Tracks.Contains(s.TrackId) && !s.Features.IsSilent).ToList();
        if (heard.Count == 0)
        {
            return null;
        }

        var step = analysis.Listening.FrameSeconds;
        // The window can only run over frames that every heard stem has in every band. A stem with
        // no bands makes this 0, and the method then returns null.
        var frames = heard.Min(s => s.Features.BandFrames.Length == 0 ? 0 : s.Features.BandFrames.Min(b => b.Length));
        if (frames == 0)
        {
            return null;
        }

        var combined = new double[frames];
        foreach (var s in heard)
        {
            // If the card's band index is valid for this stem, only that band is summed. Any other
            // index, such as a negative one, sums all bands.
            foreach (var band in card.Band >= 0 && card.Band < s.Features.BandFrames.Length ? new[] { s.Features.BandFrames[card.Band] } : s.Features.BandFrames)
            {
                for (var f = 0; f < frames; f++)
                {
                    // Each frame's dB value becomes power before the sum, so tracks add by energy.
                    // For example, two bands at -10 dB give 0.1 + 0.1 = 0.2.
                    combined[f] += Math.Pow(10, band[f] / 10.0);
                }
            }
        }

        // Four bars in beats, with at least one beat per bar. In 4/4 this is 16 beats.
        var bar = Math.Max(1.0, Project.TimeSignature.BeatsPerBar) * 4;
        // Beats become seconds at a tempo clamped to 20–999, then frames, and the result is kept
        // between 1 and the frame count. For example, 16 beats at 120 BPM is 8 s, which is 80
        // frames when each frame is 0.1 s.
        var spanFrames = Math.Clamp((int)Math.Round(bar * 60 / Math.Clamp(Project.Tempo, 20, 999) / step), 1, frames);
        double sum = combined.Take(spanFrames).Sum();
        int best = 0;
        double bestSum = sum;
        for (var f = 1; f + spanFrames <= frames; f++)
        {
            // Sliding window: the sum adds the frame entering the window and drops the one leaving
            // it. Because the test is strict, ties keep the earliest window.
            sum += combined[f + spanFrames - 1] - combined[f - 1];
            if (sum > bestSum)
            {
                (best, bestSum) = (f, sum);
            }
        }

        // The best frame's time in the listening timeline is mapped to song seconds, then to beats
        // through the tempo map.
        var start = Project.TempoMap.BeatAtSeconds(AutoMixSongSeconds(analysis.Listening, best * step), Project.Tempo);
        // Snaps back to a bar line and never goes below 0. For example, beat 37.5 with 4 beats per
        // bar gives 36, and the span then ends at 52.
        start = Math.Max(0, Math.Floor(start / Math.Max(1, Project.TimeSignature.BeatsPerBar)) * Math.Max(1, Project.TimeSignature.BeatsPerBar));
        return (start, start + bar);
    }

    /// <summary>The card whose manual audition is in progress, or none: a second press ends the first.</summary>
    public string? HearingAutoMixProblem => _hearingProblem?.CardId;

    /// <summary>Loops the card's problem spot with its tracks soloed; pressed again, or with no card, the loop and
    /// the solo go back. True when an audition started.</summary>
    public bool HearAutoMixProblem(string? cardId)
    {
        // Any running audition ends first: the solo is cleared, and the saved loop is put back
        // only if the current loop differs from it.
        if (_hearingProblem is { } back)
        {
            _hearingProblem = null;
            SoloMixSpaceArea(null);
            if (Project.Loop != back.Loop)
            {
                SetLoop(back.Loop.Enabled, back.Loop.Start, back.Loop.End);
            }

            // Pressing the same card again, or passing null, only stops the audition. Another card
            // goes on to start its own audition.
            if (cardId == null || cardId == back.CardId)
            {
                RaiseChanged();
                return false;
            }
        }

        if (cardId == null)
        {
            return false;
        }

        // Any null spot lands here, including one for a card id that is not found.
        if (AutoMixProblemSpot(cardId) is not { } spot)
        {
            throw new ArgumentException("That card is not about a heard track.");
        }

        // Safe to dereference, since a spot was found only if AutoMix was set.
        var card = AutoMix!.Findings.First(f => f.Id == cardId);
        // The loop is captured before SetLoop overwrites it, so the next press can restore it.
        var loop = Project.Loop;
        SetLoop(true, spot.Start, spot.End);
        Locate(spot.Start);
        var area = new List<ulong>();
        // Return tracks are left out of the solo, and so are ids with no track.
        area.AddRange(card.Tracks.Where(id => Project.FindTrack(id) is { IsReturn: false }));
        SoloMixSpaceArea([.. area]);
        _hearingProblem = (cardId, loop);
        RaiseChanged();
        return true;
    }

    public void AddAutoMixLogNote(string text)
    {
        // Null counts as empty. Text longer than 200 characters is cut to 200 after trimming.
        text = (text ?? "").Trim();
        if (text.Length == 0)
        {
            throw new ArgumentException("Write something.");
        }

        if (text.Length > 200)
        {
            text = text[..200];
        }

        // No before score is passed. The line shows the current score only when the analysis is
        // not stale.
        LogAutoMix("Note: " + text, null, AutoMix is { Stale: false } a ? a.Score : null);
    }

    /// <summary>Evens out the angles of the chosen placed tracks between the two extremes (the arrangement stays:
    /// the same order left to right), one undo entry; fewer than three is refused. The count of tracks.</summary>
    public int DistributeMixSpace(IReadOnlyCollection<ulong> trackIds)
    {
        // Sorting by the current angle keeps the left-to-right order, and the two outermost tracks
        // stay fixed.
        var ids = MovableMixSpace(trackIds).OrderBy(id => MixSpacePlacementOf(id).Azimuth).ToList();
        if (ids.Count < 3)
        {
            throw new ArgumentException("Choose three placed tracks or more.");
        }

        var first = MixSpacePlacementOf(ids[0]).Azimuth;
        var last = MixSpacePlacementOf(ids[^1]).Azimuth;
        using (BeginUndoGroup(DistributeLabel))
        {
            for (var i = 1; i < ids.Count - 1; i++)
            {
                // Inner tracks are spaced evenly and rounded to 2 decimals. For example, five
                // tracks from -60 to 60 put the inner three at -30, 0 and 30.
                SetMixSpacePosition(ids[i], Math.Round(first + (last - first) * i / (ids.Count - 1), 2), null, null, null);
            }
        }

        return ids.Count;
    }

    /// <summary>Puts the chosen placed tracks at one distance, the geometric mean of theirs, one undo entry;
    /// fewer than two is refused. The distance.</summary>
    public double SameMixSpaceDistance(IReadOnlyCollection<ulong> trackIds)
    {
        var ids = MovableMixSpace(trackIds);
        if (ids.Count < 2)
        {
            throw new ArgumentException("Choose two placed tracks or more.");
        }

        // Geometric mean through the mean of logs, rounded to 3 decimals. For example, distances 1
        // and 4 give 2.
        var distance = Math.Round(Math.Exp(ids.Average(id => Math.Log(MixSpacePlacementOf(id).Distance))), 3);
        using (BeginUndoGroup(SameDistanceLabel))
        {
            foreach (var id in ids)
            {
                SetMixSpacePosition(id, null, distance, null, null);
            }
        }

        return distance;
    }

    public int MoveMixSpaceBy(IReadOnlyCollection<ulong> trackIds, double azimuth = 0, double distance = 1, double height = 0)
    {
        // Azimuth and height are added as offsets, while distance is a multiplier. Non-finite
        // values or values outside these ranges are refused.
        if (!double.IsFinite(azimuth) || !double.IsFinite(distance) || !double.IsFinite(height) || Math.Abs(azimuth) > 180 || distance is < 0.1 or > 10 || Math.Abs(height) > 6)
        {
            throw new ArgumentException("Δazimuth ±180°, distance × 0.1…10, Δheight ±6 m.");
        }

        var movable = MovableMixSpace(trackIds);
        // The using declaration keeps the undo group open until the return, so every move is one
        // entry. With no movable tracks, the method returns 0.
        using var _ = BeginUndoGroup(MoveByLabel);
        foreach (var id in movable)
        {
            var p = MixSpacePlacementOf(id);
            SetMixSpacePosition(id, p.Azimuth + azimuth, p.Distance * distance, p.Height + height, null);
        }

        return movable.Count;
    }

    /// <summary>
    /// A track counts as movable only if it is in the mix space, was requested, is not pinned and
    /// has a mix-space device. The list follows MixSpaceTracks order.
    /// </summary>
    private List<ulong> MovableMixSpace(IReadOnlyCollection<ulong> trackIds) => [.. MixSpaceTracks.Where(t => trackIds.Contains(t.Id) && !t.SpacePinned && MixSpaceDevice(t.Id) is not null).Select(t => t.Id)];

    /// <summary>Auto Mix's findings shared out over the score groups their tracks belong to, with how many
    /// cards touch each group, highest first; the vocal group is left out.</summary>
    public IReadOnlyList<RolePoints> AutoMixScoreByRole()
    {
        if (AutoMix is not { } analysis)
        {
            return [];
        }

        // Checked in order: drum rack, then MIDI, then return track. Anything else, including an
        // unknown id, counts as mix.
        string GroupOf(ulong id) { var t = Project.FindTrack(id); return t is { Instrument.Type: InstrumentModel.DrumRackType } ? "drums" : t is { Type: TrackType.Midi } ? "music" : t is { IsReturn: true } ? "fx" : "mix"; }
        // Every group that GroupOf can return must be a ScoreGroups id, because the indexers below
        // need the key to exist.
        var points = ScoreGroups.ToDictionary(g => g.Id, _ => 0.0);
        var cards = ScoreGroups.ToDictionary(g => g.Id, _ => 0);
        foreach (var f in analysis.Findings)
        {
            var tags = f.Tracks.Select(GroupOf).Distinct().ToList();
            if (tags.Count == 0)
            {
                tags = ["mix"];
            }

            foreach (var id in tags)
            {
                // Each finding is worth Severity × 15, split evenly over its distinct groups, and
                // each group's card count rises by one. For example, severity 2 over drums and
                // music gives 15 points to each.
                points[id] += f.Severity * 15.0 / tags.Count;
                cards[id]++;
            }
        }

        // Vocal is dropped only from the result. Points are rounded to 1 decimal before sorting.
        return [.. ScoreGroups
      .Where(g => g.Id != "vocal")
      .Select(g => new RolePoints(g.Id, g.Label, Math.Round(points[g.Id], 1), cards[g.Id]))
      .OrderByDescending(r => r.Points)];
    }

    /// <summary>The Auto Mix log lines, oldest first.</summary>
    public IReadOnlyList<string> AutoMixLog => _transportSettings.AutoMixLog ?? Array.Empty<string>();

    /// <summary>
    /// Raised after a line is appended and after the log is cleared.
    /// </summary>
    public event Action? AutoMixLogChanged;

    /// <summary>Appends a dated line with the score before and after (the last 200 lines are kept); a given state
    /// is remembered under that line while the undo history still holds it.</summary>
    private void LogAutoMix(string what, int? before, int? after, Project? state = null)
    {
        // Line breaks become spaces so each entry stays one line. Longer text becomes exactly
        // MaxLogChanges characters, ending in "...".
        what = what.ReplaceLineEndings(" ");
        if (what.Length > MaxLogChanges)
        {
            what = what[..(MaxLogChanges - 3)] + "...";
        }

        // Both scores give "b → a", only an after score gives that score alone, and a before score
        // by itself is dropped.
        var change = (before, after) switch
        {
            ({ } b, { } a) => $" · {b} → {a}",
            (_, { } a) => $" · {a}",
            _ => "",
        };
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " · " + what + change;
        // The last 199 lines plus the new one keep the log at 200 lines at most. The settings
        // record is replaced, not changed in place.
        _transportSettings = _transportSettings with { AutoMixLog = [.. AutoMixLog.TakeLast(199), line] };
        if (state != null)
        {
            // States are compared by reference. Entries whose state is no longer in the undo past
            // are pruned before the new one is added.
            var held = _history.PastStates.ToHashSet<object>(ReferenceEqualityComparer.Instance);
            foreach (var key in _logStates.Where(kv => !held.Contains(kv.Value)).Select(kv => kv.Key).ToList())
            {
                _logStates.Remove(key);
            }

            // Keyed by the line text, so two identical lines in the same minute share one entry,
            // and the later state wins.
            _logStates[line] = state;
        }

        AutoMixLogChanged?.Invoke();
    }

    public void ClearAutoMixLog()
    {
        if (AutoMixLog.Count == 0)
        {
            return;
        }

        // Stored as null. The AutoMixLog getter turns null back into an empty list.
        _transportSettings = _transportSettings with { AutoMixLog = null };
        AutoMixLogChanged?.Invoke();
    }

    public string AutoMixLogText() =>
        "Auto Mix log — " + ProjectName + "\n\n" + (AutoMixLog.Count == 0 ? "Nothing yet.\n" : string.Join("\n", AutoMixLog) + "\n");

    /// <summary>The saved selections in name order, each with those of its tracks that still exist.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<ulong>> MixSpaceSelections =>
      Project.MixSpaceSelections.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(kv => kv.Key, IReadOnlyList<ulong> (kv) =>
        {
            var live = new List<ulong>();
            // Ids of tracks that no longer exist are filtered out on each read, while the stored
            // selection keeps them.
            live.AddRange(kv.Value.Where(id => Project.FindTrack(id) is not null));
            return [.. live];
        });

    public void SaveMixSpaceSelection(string name, IReadOnlyCollection<ulong> trackIds)
    {
        name = (name ?? "").Trim();
        if (name.Length is > 40 or 0)
        {
            throw new ArgumentException("A name is 1–40 characters.");
        }

        // Keeps only existing non-return tracks, with each id once.
        var ids = ImmutableList.ToImmutableList(trackIds.Where(id => Project.FindTrack(id) is { IsReturn: false }).Distinct());
        if (ids.Count == 0)
        {
            throw new ArgumentException("Choose some tracks first.");
        }

        // The 64 cap applies only to new names, so an existing name can still be overwritten when
        // the cap is reached.
        if (!Project.MixSpaceSelections.ContainsKey(name) && Project.MixSpaceSelections.Count >= 64)
        {
            throw new ArgumentException($"{64} selections at most.");
        }

        Update(p => p with { MixSpaceSelections = p.MixSpaceSelections.SetItem(name, ids) }, SaveSelectionLabel);
    }

    public void DeleteMixSpaceSelection(string name)
    {
        if (!Project.MixSpaceSelections.ContainsKey(name))
        {
            throw new ArgumentException("No selection '" + name + "'.");
        }

        Update(p => p with { MixSpaceSelections = p.MixSpaceSelections.Remove(name) }, DeleteSelectionLabel);
    }

    /// <summary>Makes a track follow another in the mix space, at an angle offset and a distance ratio (by default
    /// the ones it has now), with a lag in beats; no leader ends the following.</summary>
    public void SetMixSpaceFollow(ulong trackId, ulong? leader, double? azimuthOffset = null, double? distanceRatio = null, double? lag = null)
    {
        RequireMixSpaceTrack(trackId);
        if (leader is not { } leaderId)
        {
            // Stopping a track that follows nothing is a no-op and adds no undo entry.
            if (Project.FindTrack(trackId)!.SpaceFollow == null)
            {
                return;
            }

            // Follow values go back to their neutral settings: no angle offset, ratio 1 and no
            // lag.
            UpdateTrack(trackId, t => t with { SpaceFollow = null, SpaceFollowAzimuth = 0, SpaceFollowDistance = 1, SpaceFollowLag = 0 }, FollowLabel);
            return;
        }

        RequireMixSpaceTrack(leaderId);
        if (leaderId == trackId)
        {
            throw new ArgumentException("A track cannot follow itself.");
        }

        // Walks up the leader's chain. Reaching this track would make a cycle, and the walk stops
        // at a track with no leader or one that is not found.
        ulong? up = leaderId;
        while (up is { } id)
        {
            if (id == trackId)
            {
                throw new ArgumentException("That would go round in a circle: the leader already follows this track.");
            }

            up = Project.FindTrack(id)?.SpaceFollow;
        }

        if (lag is { } l && (!double.IsFinite(l) || l < 0 || l > 8))
        {
            throw new ArgumentException("A lag is 0…8 beats.");
        }

        // A stored lag is kept only when re-pointing at the same leader. A new leader starts at 0
        // unless a lag is given.
        var keepLag = lag ?? (Project.FindTrack(trackId)!.SpaceFollow == leaderId ? Project.FindTrack(trackId)!.SpaceFollowLag : 0);
        foreach (var value in new[] { azimuthOffset, distanceRatio })
        {
            if (value is { } n && !double.IsFinite(n))
            {
                throw new ArgumentException("Follow values must be numbers.");
            }
        }

        var mine = MixSpacePlacementOf(trackId);
        var theirs = MixSpacePlacementOf(leaderId);
        var current = Project.FindTrack(trackId)!.SpaceFollow == leaderId ? Project.FindTrack(trackId) : null;
        // An offset is taken first from the argument, then from the stored value when already
        // following this leader, then from the current gap. For example, 30° against -10° gives
        // 40.
        var offset = Math.Round(Math.Clamp(azimuthOffset ?? current?.SpaceFollowAzimuth ?? mine.Azimuth - theirs.Azimuth, -180, 180), 1);
        // The current ratio is divided by at least 0.5. For example, 3 m behind a leader at 2 m
        // gives 1.5, clamped to 0.25–4.
        var ratio = Math.Round(Math.Clamp(distanceRatio ?? current?.SpaceFollowDistance ?? mine.Distance / Math.Max(0.5, theirs.Distance), 0.25, 4), 3);
        using (BeginUndoGroup(FollowLabel))
        {
            UpdateTrack(trackId, t => t with { SpaceFollow = leaderId, SpaceFollowAzimuth = offset, SpaceFollowDistance = ratio, SpaceFollowLag = Math.Round(keepLag, 3) }, FollowLabel);
            // Followers are placed only when an offset or ratio is given. This moves every
            // follower of the leader, not only this track.
            if (azimuthOffset.HasValue || distanceRatio.HasValue)
            {
                FollowLeader(leaderId);
            }

            // Keyframes are copied only when a lag is given.
            if (lag.HasValue)
            {
                FollowLeaderMotion(leaderId);
            }
        }
    }

    /// <summary>The unpinned tracks that follow the given one.</summary>
    public IReadOnlyList<ulong> MixSpaceFollowersOf(ulong leader) =>
        [.. Project.Tracks.Where(t => t.SpaceFollow == leader && !t.SpacePinned && !t.IsReturn).Select(t => t.Id)];

    /// <summary>
    /// The follower's angle is clamped to ±90, narrower than the ±180 allowed for an offset. For
    /// example, a leader at 70 with offset 40 gives 90.
    /// </summary>
    private (double Azimuth, double Distance) FollowPlace(TrackModel follower, double azimuth, double distance) =>
        (Math.Clamp(Math.Round(azimuth + follower.SpaceFollowAzimuth, 2), -90, 90), Math.Clamp(Math.Round(distance * follower.SpaceFollowDistance, 3), 0.5, 40));

    private void FollowLeader(ulong leader)
    {
        // The leader stays in _following while its followers move. A nested call for the same
        // leader returns at once, and followers already in the set are skipped.
        if (!_following.Add(leader))
        {
            return;
        }

        try
        {
            var place = MixSpacePlacementOf(leader);
            foreach (var id in MixSpaceFollowersOf(leader))
            {
                if (!_following.Contains(id))
                {
                    var (azimuth, distance) = FollowPlace(Project.FindTrack(id)!, place.Azimuth, place.Distance);
                    SetMixSpacePosition(id, azimuth, distance, null, null);
                }
            }
        }
        finally
        {
            // Removed in finally, so the guard is lifted even when a move throws.
            _following.Remove(leader);
        }
    }

    private void FollowLeaderMotion(ulong leader)
    {
        if (_following.Contains(leader))
        {
            return;
        }

        // A leader without keyframes leaves its followers' automation as it is.
        var keys = MixSpaceKeyframesOf(leader);
        if (keys.Count == 0)
        {
            return;
        }

        _following.Add(leader);
        try
        {
            foreach (var id in MixSpaceFollowersOf(leader))
            {
                if (!_following.Contains(id))
                {
                    var follower = Project.FindTrack(id)!;
                    var moved = new List<MixSpaceKeyframe>();
                    moved.AddRange(keys.Select(k =>
                    {
                        // A key that leaves azimuth or distance unset leaves it unset for the follower too.
                        var (azimuth, distance) = FollowPlace(follower, k.Azimuth ?? 0, k.Distance ?? 1);
                        return k with { Azimuth = k.Azimuth is null ? null : azimuth, Distance = k.Distance is null ? null : distance };
                    }));
                    AutomateMixSpacePlace(id, [.. moved], true, null);
                }
            }
        }
        finally
        {
            _following.Remove(leader);
        }
    }

    private static string CsvField(string s) =>
        s.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    /// <summary>The placed tracks as CSV: name, azimuth, distance, height and width in percent.</summary>
    public string ExportMixSpaceCsv()
    {
        var csv = new StringBuilder("Track,Azimuth,Distance,Height,Width\n");
        foreach (var track in MixSpaceTracks.Where(t => MixSpaceDevice(t.Id) is not null))
        {
            var p = MixSpacePlacementOf(track.Id);
            csv.Append(CsvField(track.Name)).Append(',')
               .Append(string.Join(',', new[] { p.Azimuth, p.Distance, p.Height, p.Width * 100 }.Select(v => Math.Round(v, 3).ToString(CultureInfo.InvariantCulture))))
               .Append('\n');
        }

        return csv.ToString();
    }
}
