using System.Text;
using System.Collections.Immutable;
using AlsaFen.Core.Model;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// The annotations of the project, filtered by status, label, track and time range,
    /// ordered by their start (notes without a time last), then by id.
    /// </summary>
    public IReadOnlyList<Annotation> Annotations(
        AnnotationStatus? status = null, AnnotationLabel? label = null,
        ulong? trackId = null, double? from = null, double? to = null) =>
        Project.Annotations
               .Where(a =>
                   (status is null || a.Status == status) &&
                   (label is null || a.Label == label) &&
                   (trackId is null || a.TrackId == trackId) &&
                   (from is null && to is null || a.Start is { } b &&
                       b + a.Length >= (from ?? 0) - 1e-9 && b < (to ?? double.MaxValue) - 1e-9))
               .OrderBy(a => a.Start ?? double.MaxValue).ThenBy(a => a.Id).ToList();

    /// <summary>
    /// Check a note and clean its text: text and author are bounded, label, status and origin
    /// are known values, a note is a range or a moment, and the anchored track and device exist.
    /// </summary>
    private Annotation Validated(Annotation note)
    {
        // The length limits are checked on the raw text before cleaning, so an oversize input is
        // rejected rather than silently cut.
        if ((note.Text ?? "").Length > 2000 || (note.Author ?? "").Length > 60)
            throw new ArgumentException("A note's text is up to 2000 characters, its author up to 60.");
        var text = CleanText(note.Text, 2000);
        // Text made only of whitespace or control characters is refused; an author that is empty
        // after cleaning becomes "me".
        if (text.Trim().Length == 0)
            throw new ArgumentException("A note needs text (up to 2000 characters).");
        var author = CleanText(note.Author, 60).Trim();
        note = note with { Text = text, Author = author.Length == 0 ? "me" : author };
        if (!Enum.IsDefined(note.Label) || !Enum.IsDefined(note.Status) || !Enum.IsDefined(note.Origin))
            throw new ArgumentException("Unknown label, status or origin.");
        // The sum is checked too, because two finite values can still overflow to infinity.
        if (note.Start is { } at && (!double.IsFinite(at) || at < 0 || !double.IsFinite(note.Length) || note.Length < 0 ||
                                     !double.IsFinite(at + note.Length)))
            throw new ArgumentException("A note's time is a beat >= 0 and a length >= 0.");
        if (note.Start is null && note.Length != 0) throw new ArgumentException("A length needs a start.");
        if (note.DeviceId is not null && note.TrackId is null)
            throw new ArgumentException("A device of a note belongs to a track: give the track too.");
        if (note.TrackId is { } t && !AnnotationTrackExists(Project, t)) throw new ArgumentException($"Unknown track id {t}.");
        if (note.TrackId is { } track && note.DeviceId is { } d && !AnnotationDeviceExists(Project, track, d))
            throw new ArgumentException($"Device {d} is not on track {track}.");
        if (note.Fix is { } fix && (fix.Operation.Length == 0 || fix.Title.Trim().Length == 0 ||
                                    fix.Title.Length > 80 ||
                                    fix.Arguments.Length > 16384))
            throw new ArgumentException("A Fix needs an operation, a title of up to 80 characters and arguments of up to 16 KiB.");
        return note with { Fix = note.Fix is { } f ? f with { Title = CleanText(f.Title, 80).Trim() } : null };
    }

    /// <summary>Drop control characters other than tab and line feed, and cut the text to its maximum length.</summary>
    internal static string CleanText(string text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(Math.Min(text.Length, max));
        foreach (var c in text)
        {
            if (!char.IsControl(c) || c is '\t' or '\n') sb.Append(c);
        }
        // Max bounds the kept characters, not the input; removed control characters do not count
        // against it.
        return sb.Length <= max ? sb.ToString() : sb.ToString(0, max);
    }

    /// <summary>The track an annotation is on (0 = the master, which has no id; the TRACK itself must exist).</summary>
    internal static bool AnnotationTrackExists(Project p, ulong track) => track == 0 || p.FindTrack(track) is not null;

    /// <summary>The device of an annotation's track: its instrument (device 0), one of its devices, or the master's.</summary>
    internal static bool AnnotationDeviceExists(Project p, ulong track, ulong device)
    {
        if (track == 0) return p.Master.FindDevice(device) is not null;
        var owner = p.FindTrack(track);
        // A null owner falls to the second branch, whose null-conditional check then gives false.
        return owner is not null && device == 0
            ? owner.Instrument is not null
            : owner?.FindDevice(device) is not null;
    }

    /// <summary>
    /// Bring the notes in line with an edit that changed the tracks, the master or the notes;
    /// the project is returned unchanged when no note needed it.
    /// </summary>
    private static Project PruneAnnotations(Project before, Project next)
    {
        // Nothing to do when there are no notes, or when tracks, master and notes are unchanged by
        // reference, so ordinary edits skip the scan.
        if (next.Annotations.Count == 0 || (object.ReferenceEquals(next.Tracks, before.Tracks) &&
            next.Master == before.Master && object.ReferenceEquals(next.Annotations, before.Annotations)))
            return next;
        var changed = false;
        var annotations = next.Annotations.Select(note =>
        {
            if (note.DeviceId is not { } device || note.TrackId is not { } track) return note;
            var owner = next.FindTrack(track);
            // Track 0 is the master, whose devices are looked up on the master; elsewhere device 0
            // counts as present only while the track has an instrument. A note whose device is
            // gone keeps its text, prefixed with the old device id, and loses only the DeviceId.
            if (track == 0 ? next.Master.FindDevice(device) is not null
                : device == 0 ? owner?.Instrument is not null : owner?.FindDevice(device) is not null) return note;
            changed = true;
            return note with { DeviceId = null, Text = $"[deleted device: {note.DeviceId}] {note.Text}" };
        }).ToImmutableList();
        return changed ? next with { Annotations = annotations } : next;
    }

    /// <summary>Push every annotation at or after a point later, by a time (an insert); a range across the point grows.</summary>
    private static ImmutableList<Annotation> InsertAnnotations(
        ImmutableList<Annotation> notes, double at, double length) => notes.Count == 0 ? notes : notes.Select(a =>
        {
            if (a.Start is not { } s) return a;
            // The 1e-9 tolerance treats a note starting on the insert point as after it, so it
            // moves instead of growing.
            if (s >= at - 1e-9) return a with { Start = s + length };
            // Only a range that runs past the point grows; a moment before the point stays where
            // it is.
            return a.IsRange && s + a.Length > at + 1e-9 ? a with { Length = a.Length + length } : a;
        }).ToImmutableList();

    /// <summary>
    /// Cut a range out of the annotations: the cut gives each timed note its new place and
    /// length, or nothing when the note goes. Notes without a time stay.
    /// </summary>
    private static ImmutableList<Annotation> DeleteAnnotations(
        ImmutableList<Annotation> notes, Func<double, double, bool, (double At, double Length)?> cut)
    {
        if (notes.Count == 0) return notes;
        var result = ImmutableList.CreateBuilder<Annotation>();
        foreach (var a in notes)
        {
            if (a.Start is not { } s) { result.Add(a); continue; }
            if (cut(s, a.Length, a.IsRange) is { } survives) result.Add(a with { Start = survives.At, Length = survives.Length });
        }
        return result.ToImmutable();
    }

    /// <summary>A marker needs a name, a start beat, and a length 0 for a moment or >= 1/64 note for a section.</summary>
    private static void ValidateMarker(string name, double start, double length)
    {
        // A length of 0 is a moment; any positive length must be at least 0.0625 beats.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 200 ||
            !double.IsFinite(start) || start < 0 || !double.IsFinite(length) || length < 0 ||
            length > 0 && length < 0.0625 || !double.IsFinite(start + length))
            throw new ArgumentException("A marker needs a name and nonnegative position; a section must be at least 1/64 note long.");
    }

    /// <summary>Add a marker at <paramref name="start"/>: a section if <paramref name="length"/> is given, a moment if not.</summary>
    public ulong AddMarker(string name, double start, double length = 0)
    {
        ValidateMarker(name, start, length);
        var id = Project.NextMarkerId;
        Update(p => p with
        {
            Markers = p.Markers.Add(new(id, name.Trim(), start, length)).OrderBy(m => m.Start).ToImmutableList(),
            NextMarkerId = id + 1
        }, "Add Marker");
        return id;
    }

    /// <summary>Rename a marker and/or move it (changing the length makes a moment a section or the reverse); a marker that is no longer a section leaves the arranger chain. Moving never moves the audio.</summary>
    public void EditMarker(ulong id, string? name = null, double? start = null, double? length = null)
    {
        var marker = Project.Markers.FirstOrDefault(m => m.Id == id) ?? throw new ArgumentException("Unknown marker.");
        var next = marker with
        {
            Name = name?.Trim() ?? marker.Name,
            Start = start ?? marker.Start,
            Length = length ?? marker.Length
        };
        ValidateMarker(next.Name, next.Start, next.Length);
        Update(p => p with
        {
            Markers = p.Markers.Replace(marker, next).OrderBy(m => m.Start).ToImmutableList(),
            ArrangerChain = next.IsSection ? p.ArrangerChain : p.ArrangerChain.RemoveAll(e => e.SectionId == id)
        }, "Edit Marker");
    }

    /// <summary>Remove a marker from the arrangement and its chain. The audio and notes stay what they are.</summary>
    public void DeleteMarker(ulong id)
    {
        if (!Project.Markers.Any(m => m.Id == id)) throw new ArgumentException("Unknown marker.");
        Update(p => p with
        {
            Markers = p.Markers.RemoveAll(m => m.Id == id),
            ArrangerChain = p.ArrangerChain.RemoveAll(e => e.SectionId == id)
        }, "Delete Marker");
    }

    /// <summary>Set the arrangement chain: an ordered list of sections, each with its repeat count (>= 1); order and repeats are independent of where the sections themselves are.</summary>
    public void SetArrangerChain(IEnumerable<ArrangerEntry> entries)
    {
        var chain = entries.ToImmutableList();
        if (chain.Count > 1024 || chain.Any(e => e.Repeats is < 1 or > 128 ||
                !Project.Markers.Any(m => m.Id == e.SectionId && m.IsSection)))
            throw new ArgumentException("Choose existing sections and 1..128 repeats, up to 1024 entries.");
        // An identical chain makes no undo step.
        if (Project.ArrangerChain.SequenceEqual(chain)) return;
        Update(p => p with { ArrangerChain = chain }, "Set Arranger Chain");
    }

    /// <summary>Make the audible song the chain: every section's notes, clips and automation repeated at its chained turns, the result an ordinary arrangement. Destructive, so an undo step restores the whole song.</summary>
    public void ApplyArrangerChain()
    {
        if (_recordingActive || _slotRecording is not null)
            throw new ArgumentException("Stop recording before applying the arranger chain.");
        if (Project.ArrangerChain.Count == 0) throw new ArgumentException("Add sections to the arranger chain first.");
        var source = Project;
        var segments = new List<(ArrangementMarker Section, double At)>();
        var at = 0.0;
        foreach (var entry in source.ArrangerChain)
        {
            // Single holds because SetArrangerChain and the marker edits only ever leave chained
            // ids that are existing sections.
            var section = source.Markers.Single(m => m.Id == entry.SectionId && m.IsSection);
            for (var i = 0; i < entry.Repeats; i++) { segments.Add((section, at)); at += section.Length; }
        }
        // Both limits are checked before anything is built: the summed length must stay finite and
        // at most 16384 section turns are laid out.
        if (!double.IsFinite(at) || segments.Count > 16384)
            throw new ArgumentException("Arranger chain is too long.");
        var nextClip = source.NextClipId;
        var nextMarker = source.NextMarkerId;
        var ranges = segments.Select(s => (s.Section.Start, s.Section.End, s.At)).ToList();
        var tracks = source.Tracks.Select(track =>
        {
            var model = track with { Clips = [] };
            // Each clip's part inside a section is cut as it stands and placed at every turn of
            // that section, at the same place relative to the section start.
            foreach (var clip in track.Clips)
            foreach (var (section, offset) in segments)
                if (clip.Slice(section.Start, section.End, source.Tempo, source.TempoMap) is { } part)
                    model = model with { Clips = model.Clips.Add(part with { Id = nextClip++, Start = offset + part.Start - section.Start }) };
            return model with { Automation = TiledAutomation(source, track.Id, track.Automation, model, ranges) };
        }).ToImmutableList();
        var master = source.Master with { Automation = TiledAutomation(source, 0, source.Master.Automation, null, ranges) };
        var builder = ImmutableList.CreateBuilder<ArrangementMarker>();
        foreach (var (section, offset) in segments)
        {
            builder.Add(section with { Id = nextMarker++, Start = offset });
            foreach (var m in source.Markers.Where(m => !m.IsSection && m.Start >= section.Start && m.Start < section.End))
                builder.Add(m with { Id = nextMarker++, Start = offset + m.Start - section.Start });
        }
        // Playback stops before the song is replaced, and Locate(0) follows because the old play
        // position has no meaning in the new arrangement.
        Stop();
        Update(p => p with
        {
            Tracks = tracks,
            Markers = builder.ToImmutable(),
            NextClipId = nextClip,
            NextMarkerId = nextMarker,
            ArrangerChain = [],
            Master = master
        }, "Apply Arranger Chain");
        Locate(0);
    }

    /// <summary>
    /// Re-lays each automation lane along the chain: for every (Start, End, At) range the lane's
    /// slice is shifted so Start lands on At. Example: a range 8..16 placed at 32 moves a point at
    /// beat 10 to beat 34.
    /// </summary>
    private ImmutableList<AutomationLane> TiledAutomation(Project source, ulong track,
        ImmutableList<AutomationLane> originals, TrackModel? model, IReadOnlyList<(double Start, double End, double At)> ranges) =>
        originals.Select(lane =>
        {
            DeviceParamInfo? parameter = null;
            if (lane.Target.Kind == AutomationKind.DeviceParam)
            {
                // Device 0 is the track's instrument, any other id a device on it; with no model
                // (the master) the type stays null.
                var type = lane.Target.Id == 0 ? model?.Instrument?.Type : model?.FindDevice(lane.Target.Id)?.Type;
                // Without a known built-in type the parameter list comes from DeviceParameters,
                // but only when the model is the project's own track apart from its clips; for any
                // other track the list is empty, so the lane is sliced as continuous and linear.
                IReadOnlyList<DeviceParamInfo> parameters = type is null || DeviceTypes.IsPlugin(type)
                    ? model is not null && source.FindTrack(track) with { Clips = model.Clips } != model
                        ? Array.Empty<DeviceParamInfo>() : DeviceParameters(track, lane.Target.Id)
                    : EngineSync.Parameters(type);
                parameter = parameters.FirstOrDefault(p => p.Id == lane.Target.Param);
            }
            var points = new List<AutomationPoint>();
            foreach (var (start, end, at) in ranges)
                points.AddRange(SliceAutomation(lane, start, end, parameter is { Kind: not DeviceParamKind.Continuous }, parameter?.Logarithmic ?? false)
                    .Select(p => p with { Beat = at + p.Beat - start }));
            return lane with { Points = AutomationLane.Sort(points) };
        }).ToImmutableList();

    private static IEnumerable<AutomationPoint> SliceAutomation(AutomationLane lane, double start, double end, bool stepped, bool logarithmic)
    {
        if (lane.Points.Count == 0) return [];
        // Each slice starts with a point holding the lane's value at start, so a repeat does not
        // inherit the value where the previous slice ended.
        var points = new List<AutomationPoint> { new(start, lane.ValueAt(start, stepped, logarithmic)!.Value, 0) };
        points.AddRange(lane.Points.Where(p => p.Beat > start && p.Beat < end));
        // The end point takes the value just before end, by one representable double, so a point
        // sitting exactly on end, which belongs to the next range, is not read.
        points.Add(new(end, lane.ValueAt(Math.BitDecrement(end), stepped, logarithmic)!.Value, 0));
        // A curve belongs to the span between two original points; a slice that cuts that span
        // keeps the curve scaled by the share it covers. Example: curve 0.8 over beats 0..8, a
        // slice point at 2 followed by one at 4, gets 0.8 * 2 / 8 = 0.2.
        for (int i = 0; i < points.Count - 1; i++)
        {
            var before = lane.Points.LastOrDefault(p => p.Beat <= points[i].Beat);
            var after = lane.Points.FirstOrDefault(p => p.Beat > points[i].Beat);
            if (before is not null && after is not null)
                points[i] = points[i] with { Curve = before.Curve * (points[i + 1].Beat - points[i].Beat) / (after.Beat - before.Beat) };
        }
        return points;
    }

    /// <summary>
    /// Trim one audio clip to a range of itself as one undoable edit; a session clip starts
    /// at 0 afterwards and keeps its automation for that range.
    /// </summary>
    public void TrimAudioRange(ulong trackId, ulong clipId, double from, double to)
    {
        var source = RequireAudioClip(trackId, clipId);
        ValidateAudioRange(source, from, to);
        // from and to are offsets into the clip, so the slice is taken at source.Start plus each.
        var piece = ClampAudioFades((AudioClipModel)source.Slice(source.Start + from, source.Start + to, Project.Tempo, Project.TempoMap));
        if (Project.FindTrack(trackId)!.SessionClips.FirstOrDefault(kv => kv.Value.Clip.Id == clipId) is { Value: { } scene } session)
        {
            UpdateSessionClip(trackId, session.Key,
                scene with { Clip = piece with { Start = 0 }, Automation = scene.Automation.Select(l => SliceAutomation(trackId, l, from, to)).ToImmutableList() },
                "Trim Audio Selection");
        }
        else UpdateClip(trackId, clipId, _ => piece, "Trim Audio Selection");
    }
}
