using System.Collections.Immutable;
using System.Globalization;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;

namespace AlsaFen.Core;

/// <summary>
///     Opt-in scene changes: a live move between Scenes may get one short
///     transition that only changes how the very next Scene starts. Off is the
///     default. The affected volume / device / Send automation is written to
///     ordinary lanes, and a Riser adds one fixed riser track for its span.
/// </summary>
public static class LiveTransitions
{
    /// <summary>Length limits, in bars.</summary>
    public const double MinBars = 1.0 / 8.0;
    public const double MaxBars = 16;

    /// <summary>
    ///     A transition's writes are restored this many beats before the span's
    ///     end, so the new Scene starts at its own levels.
    /// </summary>
    public const double RestoreLead = 1.0 / 32.0;

    /// <summary>The one riser track this feature may create.</summary>
    public const ulong RiserTrackId = ulong.MaxValue - 20;

    public const ulong RiserClipId = ulong.MaxValue - 20;
    public const string RiserTrackName = "Live Transition Riser";
    public const double RiserVolumeDb = -6;

    /// <summary>Styles the inspector / CLI offer, Off first.</summary>
    public static readonly IReadOnlyList<SceneTransitionStyle> Styles =
        Enum.GetValues<SceneTransitionStyle>();

    /// <summary>Lower-case name, for CLI values.</summary>
    public static string Name(SceneTransitionStyle style) => style.ToString().ToLowerInvariant();

    /// <summary>Title-case name, for the inspector.</summary>
    public static string Title(SceneTransitionStyle style) => style.ToString();

    public static SceneTransitionStyle Parse(string text)
    {
        // Enum.IsDefined rejects numeric text such as an out-of-range number, which TryParse alone
        // would accept.
        if (!Enum.TryParse<SceneTransitionStyle>(text.Trim(), true, out var style) ||
            !Enum.IsDefined(style))
            throw new ArgumentException("Transition style must be off, fill, riser, cut or swell.");
        return style;
    }

    /// <summary>
    ///     The choice stored on the target Scene, or null when there is none,
    ///     carrying the explicit length only when it is a valid override.
    ///     Null length means the style's default.
    /// </summary>
    internal static SceneTransition? Read(string? style, double? bars)
    {
        // A stored choice that is missing or unknown reads as no transition. A stored length that
        // is out of range or not finite reads as the style's default instead of failing.
        if (string.IsNullOrWhiteSpace(style) ||
            !Enum.TryParse<SceneTransitionStyle>(style, true, out var choice) ||
            !Enum.IsDefined(choice))
            return null;
        return new SceneTransition(choice,
            bars is { } value && double.IsFinite(value) && value is >= MinBars and <= MaxBars
                ? value
                : null);
    }

    public static void Validate(SceneTransition transition)
    {
        if (!Enum.IsDefined(transition.Style))
            throw new ArgumentException("Unknown transition style.");
        // A length is optional, but when it is given it must be finite and within MinBars…MaxBars
        // inclusive.
        if (transition.Bars is { } value &&
            (!double.IsFinite(value) || value is < MinBars or > MaxBars))
            throw new ArgumentException(
                $"Transition length must be {MinBars.ToString(CultureInfo.InvariantCulture)}…{MaxBars.ToString(CultureInfo.InvariantCulture)} bars.");
    }

    /// <summary>
    ///     Every style has a sensible default length, so the choice alone is enough:
    ///     a Fill is one bar, a Riser builds four, a Cut is a single beat, and a
    ///     Swell fades over two bars.
    /// </summary>
    public static double DefaultBars(SceneTransitionStyle style, double beatsPerBar) =>
        style switch
        {
            SceneTransitionStyle.Fill => 1,
            SceneTransitionStyle.Riser => 4,
            SceneTransitionStyle.Swell => 2,
            SceneTransitionStyle.Cut => 1 / Math.Max(1e-9, beatsPerBar),
            _ => 0
        };

    /// <summary>A transition's span: the Scene's own length, or the style default.</summary>
    public static double Bars(SceneTransition transition, double beatsPerBar) =>
        transition.Bars ?? DefaultBars(transition.Style, beatsPerBar);

    /// <summary>The span in beats, for scheduling and automation.</summary>
    public static double Beats(SceneTransition transition, double beatsPerBar) =>
        Bars(transition, beatsPerBar) * beatsPerBar;

    /// <summary>
    ///     Musically useful lengths for the chain buttons: from a single beat up to
    ///     eight bars, so a Fill can breathe and a Cut can snap inside one bar.
    /// </summary>
    public static IReadOnlyList<double> LengthChoices(SceneTransitionStyle style, double beatsPerBar) =>
        style switch
        {
            SceneTransitionStyle.Fill => [1.0 / 2, 1, 2],
            SceneTransitionStyle.Riser => [2, 4, 8],
            SceneTransitionStyle.Swell => [1, 2, 4],
            SceneTransitionStyle.Cut => [1 / beatsPerBar, 2 / beatsPerBar, 1],
            _ => []
        };

    /// <summary>A length in bars, in a form that reads well at either grid resolution.</summary>
    public static string LengthText(double bars, double beatsPerBar)
    {
        var beats = bars * beatsPerBar;
        // Lengths under one bar are shown in beats and the rest in bars. In 4/4, 0.5 bars reads "2
        // beats" and 2 bars reads "2 bars". The small tolerance lets a computed 0.9999999999 still
        // count as one bar.
        return bars < 0.999999999
            ? beats.ToString("0.##", CultureInfo.InvariantCulture) +
              (Math.Abs(beats - 1) < 1e-9 ? " beat" : " beats")
            : bars.ToString("0.##", CultureInfo.InvariantCulture) +
              (Math.Abs(bars - 1) < 1e-9 ? " bar" : " bars");
    }

    public static string Describe(SceneTransition transition, double beatsPerBar) =>
        transition.Style == SceneTransitionStyle.Off
            ? "Off"
            : Title(transition.Style) + " · " + LengthText(Bars(transition, beatsPerBar), beatsPerBar);

    // -----------------------------------------------------------------
    // What a transition acts on
    // -----------------------------------------------------------------

    /// <summary>The four ways a track may take part in a transition.</summary>
    public enum Part
    {
        Kick,
        Drums,
        Bass,
        Melodic
    }

    public static Part PartOf(AutoMixRole role) => role switch
    {
        AutoMixRole.Kick => Part.Kick,
        AutoMixRole.Snare or AutoMixRole.Hats or AutoMixRole.Percussion or AutoMixRole.Drums => Part.Drums,
        AutoMixRole.Bass => Part.Bass,
        _ => Part.Melodic
    };

    public static Part PartOf(TrackRole role) => role switch
    {
        TrackRole.Kick => Part.Kick,
        TrackRole.Bass => Part.Bass,
        _ when DawSession.IsFillRole(role) => Part.Drums,
        _ => Part.Melodic
    };

    /// <summary>A return with a space device — the things a Swell swells.</summary>
    public static bool IsSpaceReturn(TrackModel track) =>
        track.IsReturn && track.Devices.Any(d => !d.Bypass && d.Type is
            "reverb" or "hybridreverb" or "convolution" or "delay" or "echo" or "multitap" or "graindelay");

    // -----------------------------------------------------------------
    // Building the shape into the live set
    // -----------------------------------------------------------------

    public static Project Apply(Project project, LiveTransitionShape shape)
    {
        // Automation is restored RestoreLead beats before the span's end. When the span is no
        // longer than that, there is no room for any window, so the project is returned unchanged.
        var restore = shape.End - RestoreLead;
        if (restore <= shape.Start) return project;
        var tracks = project.Tracks;
        var changed = false;
        var builder = tracks.ToBuilder();
        for (var i = 0; i < builder.Count; i++)
        {
            var track = builder[i];
            var lanes = track.Automation;
            if (shape.Cuts.Contains(track.Id) && track.HasClips)
                lanes = WithCut(lanes, track.VolumeDb, Math.Max(shape.Start, shape.End - shape.Beats), restore);
            if (shape.Gates.Contains(track.Id) && track.HasClips)
                lanes = WithGate(lanes, track.VolumeDb, shape.Peak - shape.Beats,
                    Math.Max(shape.Start, shape.Peak - shape.Beats), restore, shape.Beats);
            // A Send is only swelled when its target still exists and is a return track.
            foreach (var (fromId, toId) in shape.Swells)
                if (fromId == track.Id && project.FindTrack(toId) is { IsReturn: true })
                    lanes = WithSwell(lanes, toId, track.SendDb(toId), shape.Start,
                        shape.Peak - RestoreLead, restore);
            // WithWindow hands back the same list when it writes nothing. Only tracks that really
            // changed are rebuilt, and an untouched project keeps its identity.
            if (!ReferenceEquals(lanes, track.Automation))
            {
                builder[i] = track with { Automation = lanes };
                changed = true;
            }
        }

        // The riser track is appended after all existing tracks, and only when the shape asks for
        // it and a riser can be built.
        if (shape.Riser && RiserTrack(project, shape) is { } riser)
        {
            builder.Add(riser);
            changed = true;
        }

        // Returning the original instance when nothing changed lets callers detect a no-op by
        // reference.
        return changed ? project with { Tracks = builder.ToImmutable() } : project;
    }

    /// <summary>
    ///     Replaces a lane's points inside the span with the span's window, keeping
    ///     those outside it, and creates the lane when there is none. A disabled
    ///     lane is left alone.
    /// </summary>
    private static ImmutableList<AutomationLane> WithWindow(ImmutableList<AutomationLane> lanes,
        AutomationTarget target, double rest, double from, double to,
        Func<double, double, IEnumerable<AutomationPoint>> window)
    {
        var existing = lanes.FirstOrDefault(l => l.Target.Equals(target));
        // A disabled lane is respected and left alone. An empty or inverted span writes nothing.
        if (existing is { Enabled: false } || to <= from) return lanes;
        // The window starts from the lane's own value at `from`, falling back to the track's
        // resting level when the lane is empty or has no value there.
        var start = existing is { Points.Count: > 0 } lane
            ? lane.ValueAt(from) ?? rest
            : rest;
        var end = existing is { Points.Count: > 0 } lane2
            ? lane2.ValueAt(to) ?? rest
            : rest;
        // Stay outside the span, so an older automation point does not fight
        // the window while the cut, the gate or the swell is still in effect.
        IEnumerable<AutomationPoint> existingPoints = existing is null
            ? []
            : existing.Points.Where(p =>
                p.Beat < from - 1e-9 || p.Beat > to + 1e-9);
        // Kept points and window points are merged and re-sorted, so the window may emit points in
        // any order.
        var points = existingPoints.Concat(window(start, end));
        var lane3 = new AutomationLane(target, AutomationLane.Sort(points));
        // The lane is replaced in place so its position in the list is kept, and appended only
        // when it is new.
        return existing is not null ? lanes.Replace(existing, lane3) : lanes.Add(lane3);
    }

    /// <summary>
    ///     A Cut: mute the track and return it at <paramref name="to" /> — just
    ///     before the new Scene, so the change does not touch a clip.
    /// </summary>
    private static ImmutableList<AutomationLane> WithCut(ImmutableList<AutomationLane> lanes,
        double rest, double from, double to) =>
        WithWindow(lanes, AutomationTarget.Volume, rest, from, to, (first, last) =>
            [
                new AutomationPoint(from, first),
                new AutomationPoint(Math.Min(from + RestoreLead, (from + to) / 2), Decibels.MinDb),
                new AutomationPoint(to, Decibels.MinDb),
                new AutomationPoint(to, last)
            ]);

    /// <summary>
    ///     How loud a swell's Send peaks: six dB above its level, capped at 0 dB,
    ///     and at least -8 dB so even a quiet Send is heard.
    /// </summary>
    internal static double SwellPeak(double rest) =>
        Math.Max(-8, Math.Min(rest + 6, 0));

    /// <summary>
    ///     A Swell: the Send rises from the transition's start to its peak and
    ///     drops back at the end, so the old Scene's top end lands in the return's
    ///     space tail. The peak is held — the return's own reverb or echo supplies
    ///     the fade, the way a dub send works.
    /// </summary>
    private static ImmutableList<AutomationLane> WithSwell(ImmutableList<AutomationLane> lanes, ulong returnId,
        double rest, double start, double peak, double to) =>
        WithWindow(lanes, AutomationTarget.Send(returnId), rest, start, to, (first, last) =>
            [
                new AutomationPoint(start, first, 0.5),
                new AutomationPoint(Math.Clamp(peak, start, to), SwellPeak(first)),
                new AutomationPoint(to, SwellPeak(first)),
                new AutomationPoint(to, last)
            ]);

    /// <summary>
    ///     A Fill's drum gate: from <paramref name="from" /> the track stutters
    ///     open and shut, the ratchets doubling in speed over the second half of
    ///     each step, and it is restored at <paramref name="to" />.
    /// </summary>
    private static ImmutableList<AutomationLane> WithGate(ImmutableList<AutomationLane> lanes,
        double rest, double origin, double from, double to, double beats)
    {
        return WithWindow(lanes, AutomationTarget.Volume, rest, from, to, (first, last) =>
        {
            var points = new List<AutomationPoint> { new(from, first) };
            // The step is the transition length in beats, never shorter than a quarter beat.
            var step = Math.Max(1.0 / 4, beats); // a quarter beat is the step's floor
            var t = origin;
            while (t < to - 1e-9)
            {
                // Each ratchet is open for half its gap; in the second half of
                // a step the gaps halve, so the stutter speeds up.
                var gap = (t - origin) % step < step / 2 - 1e-9 ? 0.5 : 0.25;
                var unmuted = t + gap / 2;
                // Only ratchets that start inside the window and reopen before `to` are written.
                // The closing silence is clipped at `to`.
                if (t >= from - 1e-9 && unmuted < to - 1e-9)
                {
                    points.Add(new(t, first));
                    points.Add(new(unmuted, first));
                    points.Add(new(unmuted, Decibels.MinDb));
                    points.Add(new(Math.Min(t + gap, to), Decibels.MinDb));
                }

                t += gap;
            }

            // The final point returns the lane to the value it had at `to`, after the last
            // silenced ratchet.
            points.Add(new(to, last));
            return points;
        });
    }

    /// <summary>
    ///     A fresh riser track the feature owns: a noise riser ending on the
    ///     peak, then repeated hits on the grid until the new Scene. The track
    ///     plays at <see cref="RiserVolumeDb" /> dB and is silenced at the end of
    ///     the span.
    /// </summary>
    private static TrackModel? RiserTrack(Project project, LiveTransitionShape shape)
    {
        var preset = FactoryPresets.For(RiserLayout.Type)
            .FirstOrDefault(p => p.Id == TransitionFx.PresetId(TransitionFx.Kind.NoiseRiser));
        // Nothing is built without the noise-riser preset, or when the rise from Start to Peak is
        // shorter than 1/16 beat.
        if (preset is null || shape.Peak - shape.Start < 1.0 / 16) return null;
        // This holds beats per bar and is used to turn beat spans into bars.
        var ppq = project.TimeSignature.BeatsPerBar;
        // The rise length and grid are passed to the preset in bars and clamped to 1/4…32 bars.
        var bars = Math.Clamp((shape.Peak - shape.Start) / ppq, 1.0 / 4, 32);
        var grid = Math.Clamp(shape.Grid / ppq, 1.0 / 4, 32);
        var @params = preset.Params
            .SetItem("sync", 1).SetItem("bars", bars).SetItem("oneshot", 1);
        var notes = ImmutableList.CreateBuilder<NoteModel>();
        // Note times are relative to the clip, which begins at shape.Start. The first note covers
        // the whole rise up to the peak.
        notes.Add(new NoteModel(1, shape.RiserPitch, 0, shape.Peak - shape.Start, 100));
        // After the peak the riser repeats on the grid until the span ends. The last hit is
        // shortened so it does not run past End.
        for (var beat = shape.Peak; beat < shape.End - 1e-9; beat += shape.Grid)
            notes.Add(new NoteModel(notes.Count + 1, shape.RiserPitch,
                beat - shape.Start, Math.Min(shape.Grid, shape.End - beat), 100));
        var restore = shape.End - RestoreLead;
        var lanes = ImmutableList.CreateBuilder<AutomationLane>();
        // The riser plays at RiserVolumeDb and drops to silence at the restore point, so it does
        // not sound into the new Scene.
        lanes.Add(new AutomationLane(AutomationTarget.Volume,
        [
            new AutomationPoint(shape.Start, RiserVolumeDb),
            new AutomationPoint(restore, RiserVolumeDb),
            new AutomationPoint(restore, Decibels.MinDb)
        ]));
        // The device jumps are written only when there is a tail after the peak. Without one, the
        // preset settings stay fixed for the whole clip.
        if (shape.End > shape.Peak + 1e-9)
        {
            // Each jump switches just before the peak: the riser length becomes the grid, the
            // noise sweep jumps to its end value, and fade goes to 0, so the hits after the peak
            // sound at full brightness.
            var at = shape.Peak - RestoreLead;
            AutomationLane Jump(string id, double from, double to) => new(
                AutomationTarget.Device(0, id),
                [
                    new AutomationPoint(shape.Start, from),
                    new AutomationPoint(at, from),
                    new AutomationPoint(at, to)
                ]);
            lanes.Add(Jump("bars", bars, grid));
            lanes.Add(Jump("noise_from", @params.GetValueOrDefault("noise_from", 300),
                @params.GetValueOrDefault("noise_to", 14000)));
            lanes.Add(Jump("fade", @params.GetValueOrDefault("fade", 0.8), 0));
        }

        var clip = new MidiClipModel(RiserClipId, RiserTrackName, shape.Start,
            shape.End - shape.Start, notes.ToImmutable(), notes.Count + 1);
        return new TrackModel(RiserTrackId, TrackType.Midi, RiserTrackName, "#9aa0a6",
            RiserVolumeDb, 0, false, false, false)
        {
            Instrument = new InstrumentModel(RiserLayout.Type, @params),
            Clips = ImmutableList.Create<ClipModel>(clip),
            Automation = lanes.ToImmutable()
        };
    }
}
