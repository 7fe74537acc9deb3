using System.Collections.Immutable;
using System.Text.Json;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AlsaFen.Engine;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;

namespace AlsaFen.Core.Persistence;

// The .alsafen file format
// -----------------------
//   A project is a FOLDER bundle whose name ends in ".alsafen": the project document inside plus the
//   audio files it references, and plugin state blobs under their own subfolder.
//   Clip files are stored bundle-relative when they are inside the bundle, so a project can be zipped
//   up and moved; paths that cannot be made relative stay absolute.
/// <summary>Reads and writes project bundles. A bundle is a directory — see the format notes above.
/// Failure modes are specific on purpose: a half-saved or hand-edited bundle is the common case,
/// and "invalid bundle" tells the user nothing they can act on.</summary>
public static partial class ProjectFile
{
    /// <summary>One clip as its DTO. MIDI clips store their notes and a routing; audio clips name their
    /// file — relative to the bundle when the file is inside it, absolute otherwise. Automation rides
    /// along on every clip, like a ClipModel's own field.</summary>
    private static ClipDto ToClipDto(ClipModel clip, string? bundlePath)
    {
        var dto = new ClipDto { Id = clip.Id, Name = clip.Name, Start = clip.Start, Length = clip.Length,
                         Color = clip.Color, Enabled = clip.Enabled,
                         Envelopes = AutomationDtos(clip.Envelopes) };
        switch (clip)
        {
            case MidiClipModel midi:
                // A MIDI clip with a pattern is written as kind "pattern", otherwise "midi"; the
                // pattern itself rides along either way.
                dto.Kind = midi.Pattern == null ? "midi" : "pattern";
                dto.Pattern = midi.Pattern;
                dto.GrooveId = midi.GrooveId;
                // An empty message list is written as null rather than an empty array.
                dto.Messages = midi.Messages.Count > 0 ? midi.Messages.ToList() : null;
                // Notes are sorted by start, then pitch, so the same clip always serialises to the
                // same order whatever order edits left them in.
                dto.Notes = midi.Notes.OrderBy(n => n.Start).ThenBy(n => n.Pitch)
                            .Select(NoteToDto).ToList();
                break;
            case AudioClipModel audio:
                dto.Kind = "audio";
                dto.File = RelativeIfInside(audio.FilePath, bundlePath);
                dto.SourceStart = audio.SourceStart;
                dto.PitchSemitones = audio.PitchSemitones;
                dto.Repitch = audio.Repitch;
                // Each pitch point is a triple of beat, semitones and hold as 1 or 0.
                dto.PitchEnvelope = audio.PitchEnvelope.Count > 0
                    ? audio.PitchEnvelope.Select(p => new double[] { p.Beat, p.Semitones, p.Hold ? 1 : 0 }).ToList()
                    : null;
                // the source-pitch curve round-trips too, or a save/reload flattens a curved clip
                dto.PitchSourceEnvelope = audio.PitchSourceEnvelope.Count > 0
                    ? audio.PitchSourceEnvelope.Select(p => new double[] { p.Beat, p.Semitones, p.Hold ? 1 : 0 }).ToList()
                    : null;
                // the repitch curve's enable switch is independent of whether repitch is on, so it
                // has to round-trip like the semitone toggle
                dto.PitchEnvelopeEnabled = audio.PitchEnvelopeEnabled;
                dto.RepitchSourceSpanSeconds = audio.RepitchSourceSpanSeconds;
                dto.Stretch = audio.Stretch;
                dto.Formant = audio.Formant;
                dto.GainDb = audio.GainDb;
                dto.GainEnvelope = audio.GainEnvelope.Count > 0
                    ? audio.GainEnvelope.Select(p => new double[] { p.Beat, p.Db }).ToList()
                    : null;
                dto.FadeIn = audio.FadeIn;
                dto.FadeOut = audio.FadeOut;
                dto.FadeInShape = audio.FadeInShape;
                dto.FadeOutShape = audio.FadeOutShape;
                dto.FadeInCurve = audio.FadeInCurve;
                dto.FadeOutCurve = audio.FadeOutCurve;
                dto.Reverse = audio.Reverse;
                dto.Warp = audio.Warp;
                // Warp markers are written only while warp is on, so markers on an unwarped clip
                // are not saved.
                dto.WarpMarkers = audio.Warp ? audio.WarpMarkers.Select(m => new WarpMarkerDto { Beat = m.Beat, Seconds = m.Seconds }).ToList() : null;
                // Beats mode, zero preserve, loop off and an envelope of 1 or more are the
                // defaults and are left out; BeatsEnvelope below 1 is the only value written.
                dto.WarpMode = audio.WarpMode != WarpMode.Beats ? (int)audio.WarpMode : null;
                dto.BeatsPreserve = audio.BeatsPreserve > 0 ? audio.BeatsPreserve : null;
                dto.BeatsLoop = audio.BeatsLoop != BeatsLoop.Off ? (int)audio.BeatsLoop : null;
                dto.BeatsEnvelope = audio.BeatsEnvelope < 1 ? audio.BeatsEnvelope : null;
                // drawn samples are kept with the project rather than rewriting the source file:
                // the source is shared and an edit must survive relocating it. Base64 of the float32s.
                dto.SampleEdits = audio.SampleEdits.Count > 0
                    ? audio.SampleEdits.Select(e => new SampleEditDto
                        { Channel = e.Channel, Frame = e.Frame,
                          Values = Convert.ToBase64String(
                              System.Runtime.InteropServices.MemoryMarshal.AsBytes(e.Values.AsSpan())) }).ToList()
                    : null;
                // 0.5 and off are the defaults: omitting them keeps ordinary projects byte-for-byte what
                // an older build writes
                dto.HitpointSensitivity = audio.HitpointSensitivity != 0.5 ? audio.HitpointSensitivity : null;
                // A grid of 0 or less is left out as the default.
                dto.HitpointGrid = audio.HitpointGrid > 0 ? audio.HitpointGrid : null;
                dto.HitpointsAdded = audio.HitpointsAdded.Count > 0 ? audio.HitpointsAdded.ToList() : null;
                dto.HitpointsRemoved = audio.HitpointsRemoved.Count > 0 ? audio.HitpointsRemoved.ToList() : null;
                dto.VariAudio = audio.VariAudio;
                dto.VariAudioSegments = audio.VariAudioSegments.Count > 0
                    ? audio.VariAudioSegments.Select(s =>
                    {
                        var d = new VariAudioSegmentDto
                        {
                            Id = s.Id,
                            StartBeat = s.StartBeat,
                            LengthBeats = s.LengthBeats,
                            DetectedPitch = s.DetectedPitch,
                            PitchOffset = s.PitchOffset,
                            Straighten = s.Straighten,
                            MicroPitch = s.MicroPitch?.ToList(),
                        };
                        // a pitch curve's rate is written only beside a curve
                        d.MicroPitchHopSeconds = s.MicroPitch is { Count: > 0 } ? s.MicroPitchHopSeconds : null;
                        // A segment with no curve or an empty one carries no hop size.
                        return d;
                    }).ToList()
                    : null;
                break;
        }
        return dto;
    }

    private static ImmutableList<SampleEdit> ReadSampleEdits(List<SampleEditDto>? edits)
    {
        var result = ImmutableList<SampleEdit>.Empty;
        // A missing list reads as no edits.
        foreach (var dto in edits ?? [])
        {
            try
            {
                var bytes = Convert.FromBase64String(dto.Values ?? "");
                // An empty blob or one whose length is not a whole number of float32s cannot be a
                // sample run, so it is turned into the same damaged-samples error.
                if (bytes.Length == 0 || bytes.Length % sizeof(float) != 0)
                    throw new FormatException();
                var values = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(bytes).ToArray();
                for (var i = 0; i < values.Length; i++)
                    values[i] = float.IsFinite(values[i]) ? Math.Clamp(values[i], -4f, 4f) : 0f;
                // Edits are folded in file order through SampleEditing.Apply, so a later edit
                // meets the result of the earlier ones.
                result = SampleEditing.Apply(result,
                    new SampleEdit(dto.Channel, dto.Frame, values.ToImmutableArray()));
            }
            catch (Exception error) when (error is FormatException or ArgumentException)
            {
                // Both the Base64 failure and any argument error from Apply surface as one format
                // error; the inner cause is not passed on.
                throw new ProjectFormatException("Drawn audio samples in the project are damaged.", null);
            }
        }
        return result;
    }

    /// <summary>A device's sidechain from its DTO. An off switch — no track, or a reference to track 0,
    /// which no track carries — is no reference at all, and neither is one on a device that accepts
    /// no sidechain.</summary>
    private static SidechainModel? ReadSidechain(string type, ulong? track, string? point, double? gain)
    {
        // Id 0 counts as off, and a device kind that takes no sidechain drops any reference. An
        // unparsable point falls back to Pre, and gain defaults to 0 dB, clamped to ±24.
        if (track is not { } id || id == 0 || !DeviceTypes.AcceptsSidechain(type)) return null;
        return new SidechainModel(id,
            Enum.TryParse<SidechainPoint>(point, out var p) ? p : SidechainPoint.PreFx,
            double.IsFinite(gain ?? 0) ? Math.Clamp(gain ?? 0, -24, 24) : 0);
    }

    /// <summary>Devices from their DTOs. The id counter gets at least one past the highest id in the
    /// file, as clips' do — two devices must never answer to one id. Entries without an id or a kind,
    /// and duplicate ids, are dropped on load (see <see cref="Devices"/>).</summary>
    private static ImmutableList<DeviceModel> ReadDevices(
        List<DeviceDto>? dtos, string? bundlePath, out ulong nextId)
    {
        var ids = new HashSet<ulong>();
        var result = Devices(dtos, ids, bundlePath);
        // The counter starts at 1 on an empty list; ids holds every id seen in the file, so it is
        // one past the highest.
        nextId = ids.Count == 0 ? 1UL : ids.Max() + 1UL;
        return result;
    }

    /// <summary>Automation lanes as their wire form — null when there are none, so the commonest file
    /// does not carry an empty array.</summary>
    private static List<AutomationDto>? AutomationDtos(IReadOnlyList<AutomationLane> lanes) =>
        lanes.Count == 0 ? null : lanes.Select(l => new AutomationDto
        {
            Target = l.Target.ToString(),
            Enabled = l.Enabled,
            // the curve rides as an optional third element, left out when it is zero
            Points = l.Points.Select(p => p.Curve == 0
                ? new[] { p.Beat, p.Value }
                : new[] { p.Beat, p.Value, p.Curve }).ToList(),
        }).ToList();

    /// <summary>Automation lanes from their wire form. A lane whose target this build does not know is
    /// dropped, as is any point that is malformed, not all finite or before the start — a file from an
    /// older build must load, not throw — and a lane that loses every point with it is dropped too.
    /// Two lanes for one target collapse to one, first wins.</summary>
    private static ImmutableList<AutomationLane> ReadAutomation(List<AutomationDto>? dtos)
    {
        var builder = ImmutableList.CreateBuilder<AutomationLane>();
        foreach (var dto in dtos ?? [])
        {
            if (dto is null) continue;
            var target = AutomationTarget.TryParse(dto.Target);
            // The duplicate check scans lanes already kept, so the first lane for a target wins
            // and later ones are ignored.
            if (target is null || builder.Any(l => l.Target == target)) continue;
            // A point needs two or three finite values and a beat of at least 0; the optional
            // curve is clamped to -1 to 1, e.g. [4, 0.5, 3] loads as beat 4, value 0.5, curve 1.
            var points = AutomationLane.Sort((dto.Points ?? [])
                .Where(p => p != null && p.Length is >= 2 and <= 3
                            && p.All(double.IsFinite) && p[0] >= 0)
                .Select(p => new AutomationPoint(p[0], p[1], p.Length > 2 ? Math.Clamp(p[2], -1, 1) : 0)));
            // A lane left with no valid points is dropped rather than kept empty.
            if (points.Count > 0)
                builder.Add(new AutomationLane(target, points) { Enabled = dto.Enabled });
        }
        return builder.ToImmutable();
    }

    /// <summary>Where a device's engine-owned private state lives: recorded under the bundle-relative
    /// path its file will have, for the save step to archive. Like audio clips, the state is
    /// referenced rather than carried inline.</summary>
    private static string? StateFile(byte[]? state, string name, Dictionary<string, byte[]>? states)
    {
        // Without a states dictionary nothing is archived, so no file name is written either.
        if (state == null || states == null) return null;
        // The key is always forward-slash joined, matching the portable form used for clip paths,
        // so the archive entry and the reload path agree; e.g. owner "track3" and id 7 give
        // PluginStateFolder + "/track3-7.state".
        var file = PluginStateFolder + "/" + name + ".state";
        states[file] = state;
        return file;
    }

    /// <summary>A device's private state back: inline data first, then the named file — refused unless
    /// it resolves inside the bundle's plugin state folder. The containment check is the one that
    /// matters: without it a crafted project names "../../secrets" and hands its contents to a plugin,
    /// which loads them. A symbolic link is refused as well, and so is a file larger than
    /// <see cref="MaxStateBytes"/>.</summary>
    private static byte[]? ReadState(string? file, string? data, string? bundlePath)
    {
        try
        {
            // Inline data wins over a named file when both are present; a bad Base64 string lands
            // in the FormatException catch and gives null.
            if (data is { Length: > 0 }) return Convert.FromBase64String(data);
            if (file is { Length: > 0 } && bundlePath != null && !Path.IsPathRooted(file))
            {
                var base_ = Path.GetFullPath(Path.Combine(bundlePath, PluginStateFolder)) + Path.DirectorySeparatorChar;
                var candidate = Path.GetFullPath(Path.Combine(bundlePath, file));
                // The trailing separator on the base makes a sibling such as "PluginStateX/..."
                // fail the prefix test; GetFullPath has already folded any ".." segments, so the
                // check sees the real target.
                if (!candidate.StartsWith(base_, StringComparison.Ordinal)) return null;
                var info = new FileInfo(candidate);
                // Only a plain file that exists and is at most MaxStateBytes is read; anything
                // else yields null, so the plugin starts from its own state.
                return info is { Exists: true, LinkTarget: null } and { Length: <= MaxStateBytes }
                    ? File.ReadAllBytes(candidate) : null;
            }
        }
        // a state blob is opaque to this layer; when one will not read, the plugin restarts on its
        // own chosen state rather than the project refusing to open over it
        catch (FormatException) { }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>A path made relative to the bundle when it lives inside it — what keeps a bundle
    /// relocatable — and left absolute when it cannot be.</summary>
    private static string RelativeIfInside(string path, string? bundlePath)
    {
        // With no bundle there is nothing to be relative to, so the path is written as given.
        if (bundlePath == null) return path;
        // GetRelativePath returns the input unchanged when no relative form exists, such as a
        // different drive, which the rooted test below catches.
        var relative = Path.GetRelativePath(bundlePath, path);
        // "..", "../x" — both mean outside the bundle
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            return path;
        // Portable form always: zip readers do no separator translation, and a backslash-joined
        // entry name never resolves in them.
        return Path.DirectorySeparatorChar == '/' ? relative : relative.Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>A project from its DTO, with relative audio references resolved against the bundle.</summary>
    internal static LoadedProject FromDto(ProjectDto dto, string? bundlePath)
        => FromDto(dto, bundlePath, null);

    /// <summary>The overload that also carries the outer-returns set into the read; any error a
    /// damaged document causes surfaces as a <see cref="ProjectFormatException"/>.</summary>
    private static LoadedProject FromDto(ProjectDto dto, string? bundlePath, IReadOnlySet<ulong>? outerReturns)
    {
        try
        {
            return ReadDto(dto, bundlePath, outerReturns);
        }
        catch (Exception ex) when (ex is NullReferenceException or ArgumentException
                                   or InvalidOperationException or FormatException
                                   or OverflowException or InvalidCastException)
        {
            // Errors a malformed document raises while being read are reported as one format error
            // carrying the underlying message.
            throw new ProjectFormatException("Project file is damaged: " + ex.Message, ex);
        }
    }
}
