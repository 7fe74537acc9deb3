using System.Text.Json.Nodes;
using AlsaFen.Engine;
using AlsaFen.Engine.Interop;
namespace AlsaFen.Core.Commands;

/// <summary>Registers all DAW commands.</summary>
public static partial class DawCommands
{
    private static void RegisterAudio(CommandRegistry r, DawSession s)
    {
        r.Register(new CommandInfo("audio.setTestTone", "Audio Test Tone", "Enable or disable the 440Hz device test signal.", [Param("enabled", CommandParamType.Boolean, "Test tone enabled.", true)], "null") { AllowInScripts = false }, a =>
        {
            s.Engine.SetTestTone(a.Boolean("enabled"), 440f, 0.25f);
            return null;
        });
        r.Register(new CommandInfo("audio.listDevices", "List Audio Devices", "Available audio output devices.", [], "[{ id, name, outputChannels, currentSampleRate, isDefault, sampleRates }]"), _ =>
        {
            var devices = new JsonArray();
            foreach (var d in AudioEngine.ListOutputDevices())
                devices.Add(new JsonObject
                {
                    ["id"] = d.Id,
                    ["name"] = d.Name,
                    ["outputChannels"] = d.OutputChannels,
                    ["currentSampleRate"] = d.CurrentSampleRate,
                    ["isDefault"] = d.IsDefault,
                    ["sampleRates"] = new JsonArray(d.SampleRates.Select(x => (JsonNode)x).ToArray())
                });
            return devices;
        });
        r.Register(new CommandInfo("audio.status", "Audio Status", "Current audio device state.", [], "{ running, deviceId, deviceName, sampleRate, bufferSize }"), _ =>
        {
            var status = s.Engine.GetAudioStatus();
            return new JsonObject
            {
                ["running"] = status.Running,
                ["deviceId"] = status.DeviceId,
                ["deviceName"] = status.DeviceName,
                ["sampleRate"] = status.SampleRate,
                ["bufferSize"] = status.BufferSize
            };
        });
    }

    private static CommandParameter ClipIdParam
        => Param("clipId", CommandParamType.Integer, "Clip id.", true);

    private static CommandParameter NoteIdsParam(string what = "Notes to change; omit for all notes of the clip.")
        => Param("noteIds", CommandParamType.IntegerList, what);

    private static void RegisterClips(CommandRegistry r, DawSession s)
    {
        r.Register(new CommandInfo("clip.setEnabled", "Activate/Deactivate Clip", "Enable or disable playback of an Arrangement or Session clip.", [TrackIdParam, ClipIdParam, Param("enabled", CommandParamType.Boolean, "Clip active.", true)], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            clip.ClipData.Enabled = a.Boolean("enabled");
            track.RefreshFingerprintsFromHost();
            return null;
        });
        r.Register(new CommandInfo("clip.create", "Insert MIDI Clip", "Create a MIDI clip; overlapped clips are trimmed.", [TrackIdParam, Param("start", CommandParamType.Number, "Start in beats.", true), Param("length", CommandParamType.Number, "Length in beats.", true), Param("name", CommandParamType.String, "Clip name (default: track name).")], "{ clipId }", Undoable: true), a =>
        {
            BasicTrack track = s.Track(a.Integer("trackId"));
            if (track is not IMidiTrack mct)
                throw new InvalidOperationException($"Not a MIDI track: #{track.Id}.");
            var start = Math.Max(0.0, a.Double("start"));
            var length = Math.Max(1.0 / 16.0, a.Double("length"));
            var clip = new MidiClip
            {
                Start = (long)Math.Round(start * s.Song.TicksPerBeat),
                Length = Math.Max(1, (long)Math.Round(length * s.Song.TicksPerBeat)),
                Name = a.String("name") ?? mct.TrackData.Name,
                EditorColor = mct.TrackData.Color
            };
            // Overlapping clips on the track are trimmed before the new clip is added, so the new
            // clip is never trimmed itself.
            s.TrimMidiArrangementOverlaps(mct, clip.Start, clip.TrackEnd);
            mct.TrackData.Clips.Add(clip);
            track.RefreshFingerprintsFromHost();
            return new JsonObject { ["clipId"] = clip.Id };
        });
        r.Register(new CommandInfo("clip.delete", "Delete Clip", "Delete a clip.", [TrackIdParam, ClipIdParam], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            switch (track)
            {
                case IMidiTrack mct:
                    mct.TrackData.Clips.Remove((MidiClip)clip);
                    break;
                case IAudioTrack ait:
                    ait.TrackData.Clips.Remove((DawAudioClip)clip);
                    break;
                default:
                    throw new InvalidOperationException($"Not a clip: #{clip.Id}.");
            }

            s.PruneClipGroups(track);
            track.RefreshFingerprintsFromHost();
            return null;
        });
        r.Register(new CommandInfo("clip.move", "Move Clip", "Move a clip in time and/or to another MIDI track.", [TrackIdParam, ClipIdParam, Param("start", CommandParamType.Number, "New start in beats.", true), Param("toTrackId", CommandParamType.Integer, "Destination track id.")], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            var newStart = (long)Math.Round(Math.Max(0.0, a.Double("start")) * s.Song.TicksPerBeat);
            // Group mates are gathered before the clip is moved, so they are looked up on the
            // source track.
            var moveGroup = s.ClipGroupMates(track, clip);
            // The old start is kept so the group mates can be shifted by the same delta as the
            // clip.
            var oldStart = clip.Start;
            Track? targetHost = null;
            if (a.Integer("toTrackId") is int toTrackId && toTrackId != track.Id)
            {
                var target = s.Track(toTrackId);
                // The track, clip and target types must match. A MIDI clip can only go to a MIDI
                // track and an audio clip only to an audio track; anything else throws before
                // anything is changed.
                switch ((track, clip, target))
                {
                    case (IMidiTrack mct1, MidiClip midiClip1, IMidiTrack mct2):
                        // Trimming runs before the clip is added to the target, so the moved clip
                        // itself is not trimmed.
                        s.TrimMidiArrangementOverlaps(mct2, newStart, newStart + clip.Length);
                        mct1.TrackData.Clips.Remove(midiClip1);
                        clip.Start = newStart;
                        mct2.TrackData.Clips.Add(midiClip1);
                        targetHost = (Track)target;
                        break;
                    case (IAudioTrack ait1, DawAudioClip dawAudioClip, IAudioTrack ait2):
                        s.TrimAudioArrangementOverlaps(ait2, newStart, newStart + clip.Length);
                        ait1.TrackData.Clips.Remove(dawAudioClip);
                        clip.Start = newStart;
                        ait2.TrackData.Clips.Add(dawAudioClip);
                        targetHost = (Track)target;
                        break;
                    default:
                        throw new InvalidOperationException("The clip moves across tracks of the same type (clips.move — atomically).");
                }
            }
            else
            {
                switch (track, clip)
                {
                    case (IMidiTrack mct, MidiClip midiClip):
                        s.TrimMidiArrangementOverlaps(mct, newStart, newStart + clip.Length);
                        break;
                    case (IAudioTrack ait, DawAudioClip dawAudioClip):
                        s.TrimAudioArrangementOverlaps(ait, newStart, newStart + clip.Length);
                        break;
                }

                clip.Start = newStart;
            }

            // Mates keep their distance from the clip but stop at 0. If the clip moves from 480 to
            // 0 ticks, a mate at 240 would reach -240, so it is clamped to 0.
            var trimmedTarget = Math.Max(0l, newStart);
            var deltaTarget = trimmedTarget - oldStart;
            clip.Start = trimmedTarget;
            foreach (var mate in moveGroup)
                if (mate != clip)
                    mate.Start = Math.Max(0l, mate.Start + deltaTarget);
            track.RefreshFingerprintsFromHost();
            // A cross-track move refreshes both the source and the target track.
            if (targetHost != null && !ReferenceEquals(targetHost, track))
                targetHost.RefreshFingerprintsFromHost();
            return null;
        });
        r.Register(new CommandInfo("clips.move", "Move Clips", "Move multiple clips in time and/or across tracks atomically.", [Param("moves", CommandParamType.Json, "Array of { trackId, clipId, start, toTrackId? } objects.", true)], "null", Undoable: true), a =>
        {
            var arr = a.JsonArray("moves");
            // A missing or empty array does nothing.
            if (arr == null || arr.Count == 0)
                return null;
            var touchedHosts = new HashSet<Track>(ReferenceEqualityComparer.Instance);
            var ticksPerBeat = (double)s.Song.TicksPerBeat;
            var clipUsed = new HashSet<DawClip>(ReferenceEqualityComparer.Instance);
            var requestedMoves = new List<(Track Track, DawClip Clip, JsonObject Entry)>();
            foreach (var n in arr)
            {
                // Entries that are not objects are skipped. A missing trackId or clipId throws
                // before any clip is touched.
                if (n is not JsonObject entry) continue;
                var trackId = entry["trackId"]?.GetValue<int>() ?? throw new ArgumentException("Missing trackId.");
                var clipId = entry["clipId"]?.GetValue<int>() ?? throw new ArgumentException("Missing clipId.");
                var (track, clip) = s.FindClip(trackId, clipId);
                // A clip named twice is moved once, using its first entry.
                if (!clipUsed.Add(clip)) continue;
                requestedMoves.Add((track, clip, entry));
            }

            var validMoves = new List<(Track Track, DawClip Clip, JsonObject Entry)>();
            foreach (var item in requestedMoves)
            {
                var (sourceTrack, clip, entry) = item;
                // A missing start means beat 0, and negative starts are clamped to 0.
                var start = Math.Max(0.0d, entry["start"]?.GetValue<double>() ?? 0.0d);
                var newStart = (long)Math.Round(start * ticksPerBeat);
                var toTrackId = entry["toTrackId"]?.GetValue<int?>();
                Track targetTrack = sourceTrack;
                if (toTrackId is int tid && tid != sourceTrack.Id)
                    targetTrack = s.Track(tid);
                // The same track counts as a valid target, so a time-only move also removes the
                // clip and adds it back. A type mismatch throws partway through, after earlier
                // entries have already been moved to their tracks.
                switch (sourceTrack, clip, targetTrack)
                {
                    case (IMidiTrack sourceMct, MidiClip midiClip, IMidiTrack targetMct):
                        s.TrimMidiArrangementOverlaps(targetMct, newStart, newStart + clip.Length);
                        sourceMct.TrackData.Clips.Remove(midiClip);
                        targetMct.TrackData.Clips.Add(midiClip);
                        touchedHosts.Add(sourceMct.AsTrack());
                        touchedHosts.Add(targetMct.AsTrack());
                        validMoves.Add((targetMct.AsTrack(), clip, entry));
                        break;
                    case (IAudioTrack sourceAit, DawAudioClip dawAudioClip, IAudioTrack targetAit):
                        s.TrimAudioArrangementOverlaps(targetAit, newStart, newStart + clip.Length);
                        sourceAit.TrackData.Clips.Remove(dawAudioClip);
                        targetAit.TrackData.Clips.Add(dawAudioClip);
                        touchedHosts.Add(sourceAit.AsTrack());
                        touchedHosts.Add(targetAit.AsTrack());
                        validMoves.Add((targetAit.AsTrack(), clip, entry));
                        break;
                    default:
                        throw new InvalidOperationException($"Incompatible track types. #{clip.Id} cannot move to #{targetTrack.Id}.");
                }
            }

            foreach (var (track, clip, entry) in validMoves)
            {
                // Group mates are looked up on the target track, because this pass runs after
                // every clip has been reattached.
                var moveGroup = s.ClipGroupMates(track, clip);
                var start = Math.Max(0.0d, entry["start"]?.GetValue<double>() ?? 0.0d);
                var newStart = (long)Math.Round(start * ticksPerBeat);
                var targetStart = Math.Max(0l, newStart);
                // The delta is measured from the clip's current start; start is never changed in
                // the second pass, so this is still its original position.
                var delta = targetStart - clip.Start;
                clip.Start = targetStart;
                foreach (var mate in moveGroup)
                    if (mate != clip)
                        mate.Start = Math.Max(0l, mate.Start + delta);
            }

            // Every source and target track is refreshed exactly once. The set compares tracks by
            // reference.
            foreach (var h in touchedHosts)
                h.RefreshFingerprintsFromHost();
            return null;
        });
        r.Register(new CommandInfo("clip.resize", "Resize Clip", "Change the clip length (end edge).", [TrackIdParam, ClipIdParam, Param("length", CommandParamType.Number, "New length in beats.", true)], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            // Length is clamped to at least 1/16 beat and 1 tick. Group mates change by the same
            // tick delta but never drop below 1 tick.
            var length = Math.Max(1.0 / 16.0, a.Double("length"));
            var newLen = Math.Max(1, (long)Math.Round(length * s.Song.TicksPerBeat));
            var deltaLen = newLen - clip.Length;
            clip.Length = newLen;
            foreach (var mate in s.ClipGroupMates(track, clip))
                if (mate != clip)
                    mate.Length = Math.Max(1, mate.Length + deltaLen);
            track.RefreshFingerprintsFromHost();
            return null;
        });
        r.Register(new CommandInfo("clip.trimStart", "Resize Clip", "Move the clip start edge; notes keep their song positions.", [TrackIdParam, ClipIdParam, Param("start", CommandParamType.Number, "New start in beats.", true)], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            // Moves the start edge: MIDI notes shift back by the delta, and audio offset grows by
            // it, so the content stays at the same song position.
            var moveGroup = s.ClipGroupMates(track, clip);
            var newStart = (long)Math.Round(Math.Max(0.0, a.Double("start")) * s.Song.TicksPerBeat);
            // A positive delta means the start edge moved later. With 960 ticks per beat, moving
            // from beat 1 to beat 2 gives a delta of 960, so notes move 960 ticks earlier inside
            // the clip and the length shrinks by 960.
            var delta = newStart - clip.Start;
            switch (track, clip)
            {
                case (IMidiTrack mct, MidiClip midiClip):
                    // While NotesVersion is 0, the note list is replaced with a fresh copy before
                    // notes are shifted.
                    if (midiClip.MidiClipData.NotesVersion == 0) midiClip.MidiClipData.Notes = [.. midiClip.MidiClipData.Notes];
                    midiClip.MidiClipData.Notes.ApplyEach(n => n.StartPosition -= delta);
                    break;
                case (IAudioTrack, DawAudioClip audioClip):
                    audioClip.AudioClipData.Offset += delta;
                    break;
            }

            clip.Start = newStart;
            // The length is kept at 1 tick or more even when the start edge moves past the old
            // end.
            clip.Length = Math.Max(1, clip.Length - delta);
            // Group mates only change length here; their starts stay where they are.
            foreach (var mate in moveGroup)
                if (mate != clip)
                    mate.Length = Math.Max(1, mate.Length - delta);
            track.RefreshFingerprintsFromHost();
            return null;
        });
        CommandParameter[] sliceParams =
        [
            TrackIdParam, ClipIdParam,
            Param("mode", CommandParamType.String, "Where to cut: \"grid\", \"transients\", \"bars\" or \"equal\".", true),
            Param("grid", CommandParamType.Number, "Grid step in beats (grid mode, default 0.25 = 1/16; 1/6 for 1/16 triplets)."),
            Param("sensitivity", CommandParamType.Number, "Transient sensitivity 0..1 (default 0.5)."),
            Param("bars", CommandParamType.Integer, "Bars per slice (bars mode, default 1)."),
            Param("count", CommandParamType.Integer, "Number of equal slices (equal mode, default 8)."),
            Param("order", CommandParamType.String, "How slices move: \"random\" (default), \"none\" (slice only), \"reverse\", \"swapPairs\" or \"rotate\"."),
            Param("amount", CommandParamType.Number, "Share of slices that move 0..1 (default 1)."),
            Param("anchorEvery", CommandParamType.Integer, "Keep slices 0, N, 2N… in place (0 — none)."),
            Param("reverseChance", CommandParamType.Number, "Chance 0..1 that a slice plays backwards."),
            Param("repeatChance", CommandParamType.Number, "Chance 0..1 that the previous slice repeats (stutter)."),
            Param("dropChance", CommandParamType.Number, "Chance 0..1 that a slice is left out (a gap)."),
            Param("pitchChance", CommandParamType.Number, "Chance 0..1 that a slice is pitched."),
            Param("pitchRange", CommandParamType.Number, "Largest pitch change in semitones (default 12)."),
            Param("gainChance", CommandParamType.Number, "Chance 0..1 that a slice is quieter."),
            Param("gainRange", CommandParamType.Number, "Largest cut in dB (default 6)."),
            Param("seed", CommandParamType.Integer, "Random seed for a repeatable result.")
        ];
        r.Register(new CommandInfo("clip.sliceShuffle", "Slice and Shuffle", "Slice an audio clip on the grid, at its transients, by bars or into equal parts, and reorder the slices within the clip (random, reverse, swapped pairs, rotated or not at all) — optionally reversing, repeating, dropping, pitching or turning down slices by chance.", sliceParams, "{ clipIds }", Undoable: true), a =>
        {
            var trackId = a.Integer("trackId");
            if (s.Track(trackId) is not IAudioTrack ait)
                throw new InvalidOperationException("Slice and shuffle works on audio clips only.");
            var clip = ait.TrackData.Clips.FirstOrDefault(c => c.Id == a.Integer("clipId"))
                ?? throw new InvalidOperationException("Clip not found.");
            // The slices are laid out in the arrangement only when the clip is audio and forms its
            // own group, meaning no other clips are grouped with it. Otherwise -1 marks that the
            // source clip is left in place.
            var arrangementStart = clip is DawAudioClip audioClip && s.ClipGroupMates(ait, audioClip).Count == 1
                ? audioClip.Start
                : -1l;
            var newClips = s.SliceAndShuffle(clip, new Editor.Audio.ShuffleOptions
            {
                Mode = Enum.TryParse<TransientCutMode>(a.String("mode"), true, out var mode) ? mode : TransientCutMode.Grid,
                Grid = Math.Max(0.0625, a.Double("grid", 0.25)),
                Sensitivity = a.Double("sensitivity", 0.5),
                Bars = Math.Max(1, a.Integer("bars", 1)),
                Count = Math.Max(2, a.Integer("count", 8)),
                Order = Enum.TryParse<ShuffleOrder>(a.String("order"), true, out var order) ? order : ShuffleOrder.Random,
                Amount = a.Double("amount", 1.0),
                AnchorEvery = Math.Max(0, a.Integer("anchorEvery", 0)),
                ReverseChance = a.Double("reverseChance", 0),
                RepeatChance = a.Double("repeatChance", 0),
                DropChance = a.Double("dropChance", 0),
                PitchChance = a.Double("pitchChance", 0),
                PitchRange = a.Double("pitchRange", 12.0),
                GainChance = a.Double("gainChance", 0),
                GainRange = a.Double("gainRange", 6.0),
                Seed = a.Integer("seed", 0)
            });
            // Logged after the slicing but before the arrangement is changed.
            s.Recording?.LogAudioEdit(clip);
            if (arrangementStart >= 0)
            {
                // Slices are placed end to end from the original start and copy its group ids. For
                // example, slices of 480 and 240 ticks at start 960 land at 960 and 1440.
                var time = clip.Start;
                foreach (var part in newClips)
                {
                    part.GroupIds = [.. clip.GroupIds];
                    part.Start = time;
                    time += part.Length;
                }

                ait.TrackData.Clips.Remove(clip);
                ait.TrackData.Clips.AddRange(newClips);
            }
            s.Track(trackId).RefreshFingerprintsFromHost();
            return new JsonObject { ["clipIds"] = new JsonArray(newClips.Select(c => (JsonNode)JsonValue.Create(c.Id)).ToArray()) };
        });
        r.Register(new CommandInfo("clip.sliceToSampler", "Slice to Sampler", "Cut an audio clip into slices (at most 32) in a Sampler on a new MIDI track, with a MIDI clip that plays them in the given order where the clip was.", sliceParams, "{ trackId, clipId }", Undoable: true), a =>
        {
            var trackId = a.Integer("trackId");
            if (s.Track(trackId) is not IAudioTrack ait)
                throw new InvalidOperationException("Slice to Sampler works on audio clips only.");
            var clip = ait.TrackData.Clips.FirstOrDefault(c => c.Id == a.Integer("clipId"))
                ?? throw new InvalidOperationException("Clip not found.");
            var result = s.SliceToSampler(clip, new Editor.Audio.ShuffleOptions
            {
                Mode = Enum.TryParse<TransientCutMode>(a.String("mode"), true, out var mode) ? mode : TransientCutMode.Grid,
                Grid = Math.Max(0.0625, a.Double("grid", 0.25)),
                Sensitivity = a.Double("sensitivity", 0.5),
                Bars = Math.Max(1, a.Integer("bars", 1)),
                Count = Math.Max(2, a.Integer("count", 8)),
                Order = Enum.TryParse<ShuffleOrder>(a.String("order"), true, out var order) ? order : ShuffleOrder.Random,
                Amount = a.Double("amount", 1.0),
                AnchorEvery = Math.Max(0, a.Integer("anchorEvery", 0)),
                ReverseChance = a.Double("reverseChance", 0),
                RepeatChance = a.Double("repeatChance", 0),
                DropChance = a.Double("dropChance", 0),
                PitchChance = a.Double("pitchChance", 0),
                PitchRange = a.Double("pitchRange", 12.0),
                GainChance = a.Double("gainChance", 0),
                GainRange = a.Double("gainRange", 6.0),
                Seed = a.Integer("seed", 0)
            });
            s.Recording?.LogAudioEdit(clip);
            s.Track(trackId).RefreshFingerprintsFromHost();
            // The returned array holds the result ids, followed by the sampler track id only when
            // the new instrument is a SamplerInstrumentData.
            var sampler = result.MidiTrack.TrackData.Instrument as SamplerInstrumentData;
            var jsonArr = new JsonArray();
            foreach (var id in result.Ids)
                jsonArr.Add(id);
            if (sampler != null)
                jsonArr.Add(JsonValue.Create(sampler.Sampler.TrackData.Id));
            return jsonArr;
        });
        CommandParameter[] stripParams =
        [
            Param("threshold", CommandParamType.Number, "Silence threshold, dBFS peak (−96…0, default −45)."),
            Param("minSilence", CommandParamType.Number, "Shortest silence that is removed, ms (default 250)."),
            Param("minSound", CommandParamType.Number, "Shorter sounds (clicks) are removed too, ms (default 40)."),
            Param("preRoll", CommandParamType.Number, "Audio kept before each sound, ms (default 10)."),
            Param("postRoll", CommandParamType.Number, "Audio kept after each sound, ms (default 80)."),
            Param("fade", CommandParamType.Number, "Fade at the cuts, ms (default 5)."),
            Param("closeGaps", CommandParamType.Boolean, "Move the pieces together so no gaps are left (default false)."),
        ];
        r.Register(new CommandInfo("clip.stripSilence", "Strip Silence", "Cut the silence out of audio clips: quiet parts are removed, the sounding pieces stay in place (or close up with closeGaps) with short fades.", [Param("clips", CommandParamType.Json, "Array of [trackId, clipId]; default — the selected clips."), .. stripParams], "{ clipIds }", Undoable: true), a =>
        {
            var arr = a.JsonArray("clips");
            // With no clips given, or an empty array, the current selection is used. Each element
            // must be a two-element array of [trackId, clipId].
            var targets = arr == null || arr.Count == 0
                ? s.SelectedClipsList()
                : arr.Select(n => s.FindClip(n![0]!.GetValue<int>(), n[1]!.GetValue<int>())).ToList();
            // Times are in milliseconds and the threshold is in dBFS. The defaults here match the
            // parameter descriptions.
            var o = new StripSilenceOptions
            {
                Threshold = a.Double("threshold", -45),
                MinSilence = a.Double("minSilence", 250),
                MinSound = a.Double("minSound", 40),
                PreRoll = a.Double("preRoll", 10),
                PostRoll = a.Double("postRoll", 80),
                Fade = a.Double("fade", 5),
                CloseGaps = a.Boolean("closeGaps", false),
            };
            return new JsonObject
            {
                ["clipIds"] = new JsonArray(s.StripSilence(targets, o).Select(c => (JsonNode)JsonValue.Create(c.Id)).ToArray()),
            };
        });
        r.Register(new CommandInfo("clip.silenceRegions", "Find Silence", "The parts of an audio clip that Strip Silence would keep (song beats), without changing anything.", [TrackIdParam, ClipIdParam, .. stripParams], "{ regions: [[start, end]], keptBeats }"), a =>
        {
            var (_, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            if (clip is not DawAudioClip audio)
                throw new InvalidOperationException("Find silence works on audio clips only.");
            var rms = s.AudioClipRms(clip);
            var o = new StripSilenceOptions
            {
                Threshold = a.Double("threshold", -45),
                MinSilence = a.Double("minSilence", 250),
                MinSound = a.Double("minSound", 40),
                PreRoll = a.Double("preRoll", 10),
                PostRoll = a.Double("postRoll", 80),
                Fade = a.Double("fade", 5),
            };
            return new JsonObject
            {
                ["regions"] = new JsonArray(rms.SoundRegions(o).Select(p =>
                    (JsonNode)new JsonArray(rms.Song(p.Start), rms.Song(p.End))).ToArray()),
                ["keptBeats"] = rms.Song(rms.SoundSamples(o)),
            };
        });
        r.Register(new CommandInfo("clip.slip", "Slip Clip Content", "Move the audio inside an audio clip (the clip stays in place; the file is not changed).", [TrackIdParam, ClipIdParam, Param("beats", CommandParamType.Number, "Shift in beats (positive — later).", true)], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            if (clip is not DawAudioClip audio)
                throw new InvalidOperationException("Content slip works on audio clips only.");
            s.Recording?.LogSlip(audio);
            // The offset moves by whole ticks. A positive beats value adds to the offset.
            audio.AudioClipData.Offset += (long)Math.Round(a.Double("beats") * s.Song.TicksPerBeat);
            track.RefreshFingerprintsFromHost();
            return null;
        });
        r.Register(new CommandInfo("clip.duplicate", "Duplicate Clip", "Place a copy right after the clip.", [TrackIdParam, ClipIdParam], "{ clipId }", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            // The copy starts right at the source's end, and any clips in that span are trimmed
            // first.
            var newStart = clip.Start + clip.Length;
            switch (track, clip)
            {
                case (IMidiTrack mct, MidiClip midiClip):
                    s.TrimMidiArrangementOverlaps(mct, newStart, newStart + clip.Length);
                    var dup = new MidiClip
                    {
                        MidiClipData = midiClip.MidiClipData.DeepClone(), // keeps the notes of the source
                        StartTicks = newStart,
                        LengthTicks = clip.Length,
                        Name = clip.Name,
                        EditorColor = clip.EditorColor
                    };
                    mct.TrackData.Clips.Add(dup);
                    break;
                case (IAudioTrack at, DawAudioClip audio):
                    s.TrimAudioArrangementOverlaps(at, newStart, newStart + clip.Length);
                    var audioDup = new DawAudioClip
                    {
                        AudioClipData = (DawAudioClipData?)audio.AudioClipData.DeepClone(),
                        StartTicks = newStart,
                        LengthTicks = clip.Length,
                        Name = clip.Name,
                        EditorColor = clip.EditorColor
                    };
                    at.TrackData.Clips.Add(audioDup);
                    break;
                default:
                    throw new InvalidOperationException($"Not a clip: #{clip.Id}.");
            }

            track.RefreshFingerprintsFromHost();
            // The returned id is the last clip in the track's list, which is the duplicate just
            // added. An audio track with no clips would report -1.
            return new JsonObject { ["clipId"] = track is IMidiTrack mct2 ? mct2.TrackData.Clips.Last().Id : track is IAudioTrack ait && ait.TrackData.Clips.Count > 0 ? ait.TrackData.Clips.Last().Id : -1 };
        });
        r.Register(new CommandInfo("clip.split", "Split Clip", "Split a clip at a song position.", [TrackIdParam, ClipIdParam, Param("beat", CommandParamType.Number, "Split position in beats.", true)], "{ clipId }", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            var beat = a.Double("beat");
            // A split exactly on the clip's start or end edge throws, so both parts always have at
            // least 1 tick.
            var splitTick = (long)Math.Round(beat * s.Song.TicksPerBeat);
            if (splitTick <= clip.Start || splitTick >= clip.End)
                throw new InvalidOperationException("The split position is outside the clip.");
            switch (track, clip)
            {
                case (IMidiTrack mct, MidiClip midiClip):
                    if (midiClip.MidiClipData.NotesVersion == 0) midiClip.MidiClipData.Notes = [.. midiClip.MidiClipData.Notes];
                    var firstLength = splitTick - clip.Start;
                    var right = new MidiClip
                    {
                        MidiClipData = midiClip.MidiClipData.DeepClone(), // keeps notes of the source
                        StartTicks = splitTick,
                        LengthTicks = clip.End - splitTick,
                        Name = clip.Name,
                        EditorColor = clip.EditorColor
                    };
                    // The right part keeps the full note list, shifted left by the left part's
                    // length. Notes that end up before its start stay in its list.
                    right.MidiClipData.Notes.ApplyEach(n =>
                    {
                        n.StartPosition -= firstLength;
                    });
                    clip.Length = firstLength;
                    // The left part drops notes that start at or after the new length. Notes that
                    // cross the split stay and run past the edge.
                    midiClip.MidiClipData.Notes.RemoveAll(n => n.StartPosition + n.Length <= 0 || n.StartPosition >= clip.Length);
                    mct.TrackData.Clips.Add(right);
                    break;
                case (IAudioTrack ait, DawAudioClip audio):
                    var rightAudio = (DawAudioClip)audio.DeepClone();
                    rightAudio.StartTicks = splitTick;
                    rightAudio.LengthTicks = clip.End - splitTick;
                    // The right audio part begins further into the source: for a split 480 ticks
                    // into the clip, its offset grows by 480.
                    rightAudio.AudioClipData.Offset += splitTick - clip.Start;
                    audio.Length = splitTick - clip.Start;
                    ait.TrackData.Clips.Add(rightAudio);
                    break;
                default:
                    throw new InvalidOperationException("This clip cannot be split.");
            }

            s.PruneClipGroups(track);
            track.RefreshFingerprintsFromHost();
            return null;
        });
        r.Register(new CommandInfo("clip.consolidate", "Consolidate", "Consolidate selected clips or time selection into a new clip (MIDI on MIDI tracks, Audio on Audio tracks, Cmd/Ctrl+J).", [TrackIdParam, Param("from", CommandParamType.Number, "Start beat."), Param("to", CommandParamType.Number, "End beat.")], "{ clipId }", Undoable: true), a =>
        {
            // Splits the clip into up to three parts: a left remainder, the consolidated middle
            // and a right remainder. Missing from/to default to the clip edges, and both are
            // clamped into the clip.
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            var start = a.Double("from", double.NaN);
            var end = a.Double("to", double.NaN);
            var startTick = double.IsNaN(start) ? clip.Start : (long)Math.Round(start * s.Song.TicksPerBeat);
            var endTick = double.IsNaN(end) ? clip.End : (long)Math.Round(end * s.Song.TicksPerBeat);
            startTick = Math.Max(startTick, clip.Start);
            endTick = Math.Min(endTick, clip.End);
            if (endTick <= startTick)
                throw new InvalidOperationException("The time selection is empty.");
            var consolidatedId = clip.Id;
            switch (track, clip)
            {
                case (IMidiTrack mct, MidiClip midiClip):
                    var right = new MidiClip
                    {
                        MidiClipData = midiClip.MidiClipData.DeepClone(),
                        StartTicks = endTick,
                        LengthTicks = clip.End - endTick,
                        Name = clip.Name,
                        EditorColor = clip.EditorColor
                    };
                    // The right remainder's notes are shifted by the distance from the clip start
                    // to the selection end.
                    var rightOffset = endTick - clip.Start;
                    right.MidiClipData.Notes.ApplyEach(n =>
                    {
                        n.StartPosition -= rightOffset;
                    });
                    var consolidated = new MidiClip
                    {
                        MidiClipData = midiClip.MidiClipData.DeepClone(), // keeps notes of the source
                        StartTicks = startTick,
                        LengthTicks = endTick - startTick,
                        Name = clip.Name,
                        EditorColor = clip.EditorColor
                    };
                    var offset = startTick - clip.Start;
                    consolidated.MidiClipData.Notes.ApplyEach(n =>
                    {
                        n.StartPosition -= offset;
                    });
                    // Notes running past the consolidated end are cut at its end, and notes ending
                    // at or before its start are removed.
                    consolidated.MidiClipData.Notes.Where(n => n.StartPosition + n.Length > consolidated.Length).ApplyEach(n =>
                    {
                        n.Length = consolidated.Length - n.StartPosition;
                    });
                    consolidated.MidiClipData.Notes.RemoveAll(n => n.StartPosition + n.Length <= 0);
                    // The original clip becomes the left remainder. When the selection starts at
                    // the clip start, the length is 0 and the clip is removed.
                    clip.Length = offset;
                    midiClip.MidiClipData.Notes.RemoveAll(n => n.StartPosition >= clip.Length);
                    if (offset <= 0)
                        mct.TrackData.Clips.Remove(midiClip);
                    mct.TrackData.Clips.Add(consolidated);
                    // A right remainder is only added when the selection ends before the clip end.
                    if (right.Length > 0)
                        mct.TrackData.Clips.Add(right);
                    consolidatedId = consolidated.Id;
                    break;
                case (IAudioTrack ait, DawAudioClip audio):
                    var rightAudio = (DawAudioClip)audio.DeepClone();
                    rightAudio.StartTicks = endTick;
                    rightAudio.LengthTicks = clip.End - endTick;
                    rightAudio.AudioClipData.Offset += endTick - clip.Start;
                    var consolidatedAudio = (DawAudioClip)audio.DeepClone();
                    consolidatedAudio.StartTicks = startTick;
                    consolidatedAudio.LengthTicks = endTick - startTick;
                    consolidatedAudio.AudioClipData.Offset += startTick - clip.Start;
                    // Same three-way split for audio, where each part's offset moves forward by
                    // its distance from the original start.
                    audio.Length = startTick - clip.Start;
                    if (startTick <= clip.Start)
                        ait.TrackData.Clips.Remove(audio);
                    ait.TrackData.Clips.Add(consolidatedAudio);
                    if (rightAudio.Length > 0)
                        ait.TrackData.Clips.Add(rightAudio);
                    consolidatedId = consolidatedAudio.Id;
                    break;
                default:
                    throw new InvalidOperationException("Consolidate works on MIDI and audio clips only.");
            }

            s.PruneClipGroups(track);
            track.RefreshFingerprintsFromHost();
            return new JsonObject { ["clipId"] = consolidatedId };
        });
        r.Register(new CommandInfo("clip.rename", "Rename Clip", "Rename a clip.", [TrackIdParam, ClipIdParam, Param("name", CommandParamType.String, "New name.", true)], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            var old = clip.Name;
            // An empty name is kept as given. "Clip" is used only when no name is provided.
            clip.Name = a.String("name") ?? "Clip";
            // MIDI clips are marked warp-dirty when renamed.
            if (clip is MidiClip mc) s.MarkWarpDirty(track, mc);
            s.Recording?.LogClipName(clip, old);
            track.RefreshFingerprintsFromHost();
            return null;
        });
        r.Register(new CommandInfo("clip.setColor", "Set Clip Color", "Set a clip color (empty: track color).", [TrackIdParam, ClipIdParam, Param("color", CommandParamType.String, "Color as #RRGGBB, or empty.", true)], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            // An empty or missing color stores 0, which stands for the track color.
            clip.EditorColor = a.String("color") is string color && color.Length > 0 ? ParseColor(color) : 0;
            track.RefreshFingerprintsFromHost();
            return null;
        });
        r.Register(new CommandInfo("audio.import", "Import Audio", "Import an audio file (WAV, AIFF, FLAC, MP3, OGG Vorbis) as a clip; without an audio track id a new track is created.", [Param("path", CommandParamType.String, "Path to the audio file.", true), Param("start", CommandParamType.Number, "Start in beats (default 0)."), Param("trackId", CommandParamType.Integer, "Audio track id.")], "{ trackId, clipId }", Undoable: true), a =>
        {
            var path = a.String("path") ?? throw new ArgumentException("path is required.");
            var audio = AudioFile.Read(path);
            // The file is converted to the engine sample rate before its length is measured.
            var data = AudioTailor.Normalize(audio, s.Engine.SampleRate);
            var start = a.Double("start", 0);
            var startTick = (long)Math.Round(start * s.Song.TicksPerBeat);
            // Length in ticks comes from seconds times beats per second. For example, 96,000
            // frames at 48 kHz is 2 s; at 120 BPM that is 4 beats, or 3840 ticks at 960 per beat.
            var lengthTicks = (long)Math.Round((double)data.FrameCount / s.Engine.SampleRate * s.Song.Tempo / 60.0 * s.Song.TicksPerBeat);
            BasicTrack track;
            // If no trackId is given, a new audio track is created and named after the file.
            switch (a.Integer("trackId"))
            {
                case int id:
                    track = s.Track(id);
                    if (track is not IAudioTrack)
                        throw new InvalidOperationException($"Not an Audio track: #{id}.");
                    break;
                default:
                    var autoStem = Path.GetFileNameWithoutExtension(path);
                    track = CreateAudioTrack(s, autoStem);
                    break;
            }

            var clip = new DawAudioClip
            {
                AudioClipData = new DawAudioClipData
                {
                    Id = s.NextId++,
                    Audio = data.Samples,
                    Offset = 0,
                    Length = lengthTicks,
                    Color = track.TrackData.Color
                },
                StartTicks = startTick,
                LengthTicks = lengthTicks,
                Name = Path.GetFileNameWithoutExtension(path),
                EditorColor = track.TrackData.Color
            };
            ((IAudioTrack)track).TrackData.Clips.Add(clip);
            track.RefreshFingerprintsFromHost();
            return new JsonObject { ["trackId"] = track.Id, ["clipId"] = clip.Id };
        });
        r.Register(new CommandInfo("clip.setGain", "Set Clip Gain", "Set the gain of an audio clip.", [TrackIdParam, ClipIdParam, Param("db", CommandParamType.Number, "Gain in dB, -70 .. +24.", true)], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            if (clip is not DawAudioClip ac)
                throw new InvalidOperationException("Gain applies to audio clips only.");
            // dB is clamped to -70…+24 when stored. The log gets the value before clamping.
            var db = a.Double("db", null) ?? 0;
            s.Recording?.LogClipGain(ac, db);
            ac.AudioClipData.Gain = Math.Clamp(db, -70, 24);
            track.RefreshFingerprintsFromHost();
            return null;
        });
        r.Register(new CommandInfo("clip.setRangeGain", "Set Range Volume", "Change the volume of a range inside an audio clip (as in Cubase): adds dB between two song positions, with 10 ms ramps.", [TrackIdParam, ClipIdParam, Param("from", CommandParamType.Number, "Range start in beats (song).", true), Param("to", CommandParamType.Number, "Range end in beats (song).", true), Param("db", CommandParamType.Number, "Change in dB (negative — quieter).", true)], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            if (clip is not DawAudioClip ac)
                throw new InvalidOperationException("Volume regions apply to audio clips only.");
            // from and to are song beats converted to ticks relative to the clip start, then
            // clamped into the clip. A range fully outside the clip collapses and throws.
            var fromTick = (long)Math.Round((double)a.Double("from", null) * s.Song.TicksPerBeat - ac.Start);
            var toTick = (long)Math.Round((double)a.Double("to", null) * s.Song.TicksPerBeat - ac.Start);
            var length = ac.Length;
            var from = Math.Clamp(fromTick, 0, length);
            var to = Math.Clamp(toTick, 0, length);
            if (to <= from)
                throw new InvalidOperationException("The range is outside the clip.");
            s.Recording?.LogGainRange(ac, a.Double("db"), from, to);
            ac.AddGainRegion(from, to, a.Double("db", null) ?? 0);
            track.RefreshFingerprintsFromHost();
            return null;
        });
        r.Register(new CommandInfo("clip.resetEnvelope", "Reset Clip Volume", "Remove the volume envelope of an audio clip.", [TrackIdParam, ClipIdParam], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            if (clip is not DawAudioClip ac)
                throw new InvalidOperationException("A volume envelope applies to audio clips only.");
            s.Recording?.LogGainReset(ac);
            ac.ResetGainEnvelope();
            track.RefreshFingerprintsFromHost();
            return null;
        });
        r.Register(new CommandInfo("clip.setFades", "Set Fades", "Set fade-in/out lengths of an audio clip (beats); omitted values stay.", [TrackIdParam, ClipIdParam, Param("fadeIn", CommandParamType.Number, "Fade-in length in beats."), Param("fadeOut", CommandParamType.Number, "Fade-out length in beats.")], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            if (clip is not DawAudioClip ac)
                throw new InvalidOperationException("Fades apply to audio clips only.");
            // An omitted fade keeps its current value. Negative fades are stored as 0.
            var fadeIn = a.TryDouble("fadeIn", out var inBeats) ? (long)Math.Round(inBeats * s.Song.TicksPerBeat) : ac.FadeIn;
            var fadeOut = a.TryDouble("fadeOut", out var outBeats) ? (long)Math.Round(outBeats * s.Song.TicksPerBeat) : ac.FadeOut;
            s.Recording?.LogClipFades(ac, fadeIn, fadeOut);
            ac.FadeIn = Math.Max(0, fadeIn);
            ac.FadeOut = Math.Max(0, fadeOut);
            track.RefreshFingerprintsFromHost();
            return null;
        });
        r.Register(new CommandInfo("clip.setReverse", "Reverse Clip", "Play an audio clip backwards.", [TrackIdParam, ClipIdParam, Param("reverse", CommandParamType.Boolean, "Reversed.", true)], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            if (clip is not DawAudioClip ac)
                throw new InvalidOperationException("Reverse applies to audio clips only.");
            s.Recording?.LogClipReverse(ac);
            ac.AudioClipData.Reverse = a.Boolean("reverse", null) ?? false;
            track.RefreshFingerprintsFromHost();
            return null;
        });
        r.Register(new CommandInfo("clip.setWarp", "Warp Clip", "Turn warping (time-stretch following the tempo) on or off for an audio clip.", [TrackIdParam, ClipIdParam, Param("warp", CommandParamType.Boolean, "Warped.", true)], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            if (clip is not DawAudioClip ac)
                throw new InvalidOperationException("Warping applies to audio clips only.");
            var warped = a.Boolean("warp", null) ?? false;
            s.Recording?.LogClipWarp(ac);
            ac.AudioClipData.Warp = warped;
            // Turning warping on builds the warp plan under the clip lock. Turning it off only
            // invalidates the rearrange plan.
            if (warped)
                lock (ac.ClipLock.Sync)
                    ac.EnsureWarpPlan();
            else
                ac.InvalidateRearrangePlan();
            track.RefreshFingerprintsFromHost();
            return null;
        });
        r.Register(new CommandInfo("clip.setWarpMode", "Set Warp Mode", "Warp mode of a warped audio clip: complex (time-stretch, any material) or beats (segments at the clip's hitpoints or at a beat division play at their own speed — drums and loops).", [TrackIdParam, ClipIdParam, Param("mode", CommandParamType.String, "complex | beats.", true)], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            if (clip is not DawAudioClip ac)
                throw new InvalidOperationException("The warp mode applies to audio clips only.");
            // "offline" and "beats" select Beats mode, and any other value, including a missing
            // one, selects Complex.
            var mode = a.String("mode") is "offline" or "beats" ? WarpMode.Beats : WarpMode.Complex;
            s.Recording?.LogClipWarpMode(ac, mode);
            // Mode change, plan invalidation and rebuild happen under one lock, so the plan is
            // never read half-updated.
            lock (ac.ClipLock.Sync)
            {
                ac.ClipData.WarpMode = mode;
                ac.InvalidateRearrangePlan();
                ac.EnsureWarpPlan();
            }

            track.RefreshFingerprintsFromHost();
            return null;
        });
        CommandParameter[] beatsParams =
        [
            TrackIdParam, ClipIdParam,
            Param("preserve", CommandParamType.Number, "0 (transients) or 1/32..16 beats."),
            Param("loop", CommandParamType.String, "off | forward | backForth."),
            Param("envelope", CommandParamType.Number, "0..1.")
        ];
        r.Register(new CommandInfo("clip.setBeatsOptions", "Set Beats Options", "Beats warp mode: preserve (0 — the clip's hitpoints, else a division in beats, e.g. 0.25 = 1/16), what a segment does once its audio runs out (loop: off | forward | backForth) and the transient envelope (0..1, 1 — no decay). Omitted values stay.", beatsParams, "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            if (clip is not DawAudioClip ac)
                throw new InvalidOperationException("Beats warp options apply to audio clips only.");
            s.Recording?.LogBeatsOptions(ac);
            lock (ac.ClipLock.Sync)
            {
                // Unknown or missing loop names keep the current loop style.
                WarpLoopStyle? loop = a.String("loop") switch
                {
                    "off" => WarpLoopStyle.Off,
                    "forward" => WarpLoopStyle.Forward,
                    "backForth" => WarpLoopStyle.BackAndForth,
                    _ => null
                };
                // Preserve is kept at 0 or more, and envelope is clamped to 0..1. Omitted values
                // keep their current settings.
                ac.ClipData.BeatsWarp = ac.ClipData.BeatsWarp with
                {
                    Preserve = a.Double("preserve", null) is double p ? Math.Max(0.0, p) : ac.ClipData.BeatsWarp.Preserve,
                    Loop = loop ?? ac.ClipData.BeatsWarp.Loop,
                    Decay = a.Double("envelope", null) is double d ? Math.Clamp(d, 0.0, 1.0) : ac.ClipData.BeatsWarp.Decay
                };
                ac.InvalidateRearrangePlan();
                ac.EnsureWarpPlan();
            }

            track.RefreshFingerprintsFromHost();
            return null;
        });
        r.Register(new CommandInfo("clip.convertToSampler", "Convert to Sampler", "Convert an audio clip into a new MIDI track with Sampler instrument.", [Param("trackId", CommandParamType.Integer, "Audio track id."), Param("clipId", CommandParamType.Integer, "Audio clip id.")], "{ trackId, clipId }", Undoable: true), a =>
        {
            var trackId = a.Integer("trackId");
            var (_, clip) = s.FindClip(trackId, a.Integer("clipId"));
            if (clip is not DawAudioClip audioClip2)
                throw new InvalidOperationException("Convert to Sampler works on audio clips only.");
            // The new track is named after the audio file stem, or the clip name if the stem is
            // null.
            var midiTrack = CreateMidiTrack(s, (s.AudioFileStem(audioClip2) ?? audioClip2.Name));
            var sampler = new SamplerInstrumentData(midiTrack);
            midiTrack.TrackData.Instrument = sampler;
            // One zone covers every key and velocity with root key 60. A single note at key 60, as
            // long as the clip, plays the sample at its original pitch.
            var zone = new SampleZone
            {
                Audio = s.ViewMono(audioClip2),
                AudioKey = s.AudioClipKey(audioClip2),
                SampleRate = s.Engine.SampleRate,
                LowKey = 0, HighKey = 127, RootKey = 60,
                LowVelocity = 0, HighVelocity = 127,
                LoopMode = SampleLoopMode.NoLoop,
                Name = midiTrack.TrackData.Name
            };
            sampler.Zones.Add(zone);
            var midiClip = new MidiClip
            {
                Start = audioClip2.Start,
                Length = audioClip2.Length,
                Name = midiTrack.TrackData.Name,
                EditorColor = midiTrack.TrackData.Color
            };
            midiClip.MidiClipData.Notes.Add(new MidiNote { Key = 60, StartPosition = 0, Length = audioClip2.Length, Velocity = 0.8 });
            midiTrack.TrackData.Clips.Add(midiClip);
            midiTrack.RefreshFingerprintsFromHost();
            s.Track(trackId).RefreshFingerprintsFromHost();
            return new JsonObject { ["trackId"] = midiTrack.Id, ["clipId"] = midiClip.Id };
        });
        r.Register(new CommandInfo("warp.addMarker", "Add Warp Marker", "Add a warp marker at a beat (from the clip start).", [TrackIdParam, ClipIdParam, Param("beat", CommandParamType.Number, "Position in beats from the clip start.", true)], "{ index }", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            if (clip is not DawAudioClip ac)
                throw new InvalidOperationException("Warp markers apply to audio clips only.");
            // Ticks count from the clip start, not from the song start.
            var ticks = (long)Math.Round(a.Double("beat", null) * s.Song.TicksPerBeat);
            int index;
            // Logging, the marker change and the refresh all happen under the clip lock.
            lock (ac.ClipLock.Sync)
            {
                s.Recording?.LogWarpAdd(ac, ticks);
                index = ac.AddWarpMarker(ticks);
                track.RefreshFingerprintsFromHost();
            }

            return new JsonObject { ["index"] = index };
        });
        r.Register(new CommandInfo("warp.moveMarker", "Move Warp Marker", "Move a warp marker to another beat; its audio position stays.", [TrackIdParam, ClipIdParam, Param("index", CommandParamType.Integer, "Marker index.", true), Param("beat", CommandParamType.Number, "New beat from the clip start.", true)], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            if (clip is not DawAudioClip ac)
                throw new InvalidOperationException("Warp markers apply to audio clips only.");
            var ticks = (long)Math.Round(a.Double("beat", null) * s.Song.TicksPerBeat);
            lock (ac.ClipLock.Sync)
            {
                s.Recording?.LogWarpMove(ac, a.Integer("index", null), ticks);
                ac.MoveWarpMarker(a.Integer("index", null), ticks);
                track.RefreshFingerprintsFromHost();
            }

            return null;
        });
        r.Register(new CommandInfo("warp.removeMarker", "Delete Warp Marker", "Delete a warp marker (at least two remain).", [TrackIdParam, ClipIdParam, Param("index", CommandParamType.Integer, "Marker index.", true)], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            if (clip is not DawAudioClip ac)
                throw new InvalidOperationException("Warp markers apply to audio clips only.");
            var index = a.Integer("index");
            lock (ac.ClipLock.Sync)
            {
                s.Recording?.LogWarpRemove(ac, index);
                ac.RemoveWarpMarker(index);
                track.RefreshFingerprintsFromHost();
            }

            return null;
        });
        r.Register(new CommandInfo("clip.setOriginalTempo", "Set Clip Tempo", "Set the original tempo of a warped clip (Seg. BPM).", [TrackIdParam, ClipIdParam, Param("bpm", CommandParamType.Number, "Original tempo of the audio, BPM.", true)], "null", Undoable: true), a =>
        {
            var (track, clip) = s.FindClip(a.Integer("trackId"), a.Integer("clipId"));
            var bpm = a.Double("bpm");
            lock (clip.ClipLock.Sync)
            {
                s.Recording?.LogClipTempo(clip);
                // Tempo is clamped to 1…999 BPM.
                clip.ClipData.OriginalTempo = Math.Clamp(bpm, 1.0, 999.0);
                track.RefreshFingerprintsFromHost();
            }

            return null;
        });
        r.Register(new CommandInfo("clip.select", "Select Clip", "Show a clip in the detail view; add: true adds it to (or removes it from) the selection.", [TrackIdParam, ClipIdParam, Param("add", CommandParamType.Boolean, "Toggle the clip in the current selection.")], "null"), a =>
        {
            var track = s.Track(a.Integer("trackId"));
            var clip = track.Clips().FirstOrDefault(c => c.Id == a.Integer("clipId"))
                ?? throw new InvalidOperationException($"Clip #{a.Integer("clipId")} not found.");
            // With add, the clip is toggled in the selection. Without it, the selection is
            // replaced by this clip alone.
            if (a.Boolean("add", false))
            {
                if (s.SelectedClips.Contains((track.Id, clip.Id)))
                    s.SelectedClips.Remove((track.Id, clip.Id));
                else
                    s.SelectedClips.Add((track.Id, clip.Id));
            }
            else
            {
                s.SelectedClips.Clear();
                s.SelectedClips.Add((track.Id, clip.Id));
            }
            // Selecting a clip clears the editor cursor.
            s.EditorCursor = null;

            return null;
        });
        r.Register(new CommandInfo("clip.selection", "Clip Selection", "Selected clips (the last one is shown in the detail view).", [], "[{ trackId, clipId }]"), a => new JsonArray(s.SelectedClips.Select(c => (JsonNode)new JsonObject { ["trackId"] = c.TrackId, ["clipId"] = c.ClipId }).ToArray()));
        r.Register(new CommandInfo("clips.setFades", "Set Fades", "Set fade-in/out lengths (beats) of several audio clips at once; omitted values stay per clip.", [Param("clips", CommandParamType.Json, "Array of [trackId, clipId]; default — the selected clips."), Param("fadeIn", CommandParamType.Number, "Fade-in length in beats."), Param("fadeOut", CommandParamType.Number, "Fade-out length in beats.")], "null", Undoable: true), a =>
        {
            var arr = a.JsonArray("clips");
            var targets = arr == null || arr.Count == 0
                ? s.SelectedClipsList()
                : arr.Select(n => s.FindClip(n![0]!.GetValue<int>(), n[1]!.GetValue<int>())).ToList();
            var hasIn = a.TryDouble("fadeIn", out var fadeInBeats);
            var hasOut = a.TryDouble("fadeOut", out var fadeOutBeats);
            // The log gets fade values in ticks, or null for values that were not given.
            s.Recording?.LogClipsFades(targets, hasIn ? (long)Math.Round(fadeInBeats * s.Song.TicksPerBeat) : null, hasOut ? (long)Math.Round(fadeOutBeats * s.Song.TicksPerBeat) : null);
            foreach (var (_, clip) in targets)
            {
                // Non-audio clips in the list are skipped without an error.
                if (clip is not DawAudioClip ac)
                    continue;
                if (hasIn)
                    ac.FadeIn = Math.Max(0, (long)Math.Round(fadeInBeats * s.Song.TicksPerBeat));
                if (hasOut)
                    ac.FadeOut = Math.Max(0, (long)Math.Round(fadeOutBeats * s.Song.TicksPerBeat));
            }

            // Unlike the single-clip command, this one invalidates the timeline caches and raises
            // one event listing every target id, instead of refreshing each track.
            s.InvalidateTimelineCaches();
            s.Raise(a.CommandId, Recording.Senders.Daw, $"{{ \"clipIds\": [{string.Join(", ", targets.Select(c => c.Clip.Id))}] }}");
            return null;
        });
        r.Register(new CommandInfo("clips.delete", "Delete Clips", "Delete several clips at once.", [Param("clips", CommandParamType.Json, "Array of [trackId, clipId]; default — the selected clips.")], "null", Undoable: true), a =>
        {
            var arr = a.JsonArray("clips");
            var targets = arr == null || arr.Count == 0
                ? s.SelectedClipsList()
                : arr.Select(n => s.FindClip(n![0]!.GetValue<int>(), n[1]!.GetValue<int>())).ToList();
            var trackIds = targets.DistinctBy(c => c.Track.Id).Select(c => c.Track.Id);
            s.Recording?.LogClipsDelete(trackIds, targets);
            // Tracks that are not MIDI are cast to audio tracks.
            foreach (var (track, clip) in targets)
                switch (track)
                {
                    case IMidiTrack mct:
                        mct.TrackData.Clips.Remove((MidiClip)clip);
                        break;
                    default:
                        ((IAudioTrack)track).TrackData.Clips.Remove((DawAudioClip)clip);
                        break;
                }

            // Groups are pruned once per affected track, after all deletions are done.
            foreach (var t in targets.Select(x => x.Track).Distinct().ToList())
                s.PruneClipGroups(t);
            s.Notify("arrangement.clips");
            return null;
        });
        r.Register(new CommandInfo("clip.list", "List Clips", "Clips of a track.", [TrackIdParam], "[{ clipId, name, start, length, notes }]"), a =>
        {
            var track = s.Track(a.Integer("trackId"));
            return new JsonArray(track.Clips().Select(c => (JsonNode)new JsonObject
            {
                ["clipId"] = c.Id,
                ["name"] = c.Name,
                ["start"] = s.Song.TicksToBeats(c.Start),
                ["length"] = s.Song.TicksToBeats(c.Length),
                ["notes"] = c is MidiClip mc ? mc.MidiClipData.Notes.Count : (int?)null
            }).ToArray());
        });
    }
}
