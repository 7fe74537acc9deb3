/*
 * Turns the analysis of one audio clip into a group of new tracks in the session.
 * ApplyDeconstruction first adapts the project tempo and key. It then adds drum, bass, lead, chord
 * and stem tracks in that order, each placed just after the one before it through the shared index
 * `next` that the local `Place` function moves forward. Everything it creates is grouped and the
 * source clip is disabled. Section markers are then added from kick counts per bar, and a result
 * record is returned.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using AlsaFen.Core.Editing;
using AlsaFen.Core.Model;
using AlsaFen.Core.Stems;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    // ── DECONSTRUCT AUDIO: the one-button pipeline ───────────────────────

    private DeconstructResult ApplyDeconstruction(
        ulong trackId, ulong clipId, string folder, SmartTempoResult? tempo,
        IReadOnlyList<BassNote> bass, IReadOnlyList<BassNote> lead, DrumPlan? drums,
        IReadOnlyList<ChromaFrame> harmony, (double Vocals, double Drums) levels,
        bool cached, List<string> notes, Stopwatch watch)
    {
        // ── Score: tempo and key ─────────────────────────────────────────
        double? adaptedTempo = null;
        // The project tempo is adapted only for a steady beat with enough confidence; otherwise it
        // is left as it is and a note records why.
        if (tempo is { Varies: false } t && t.Confidence >= SmartTempoMinConfidence)
        {
            AdaptProject(trackId, clipId, t);
            adaptedTempo = Math.Round(Project.Tempo, 2);
        }
        else
        {
            notes.Add("tempo kept (no steady beat found)");
        }

        string? key = null;
        // Bass notes count twice their length in the key vote. Root and scale are set only when
        // confidence is at least 0.5; otherwise `key` stays null.
        if (Key(bass.Select(n => (n.Pitch, weight: (n.End - n.Start) * 2))
            .Concat(lead.Select(n => (n.Pitch, weight: n.End - n.Start)))) is (var root, var minor, var conf)
            && conf >= 0.5)
        {
            SetRootNote(root);
            SetScale(minor ? MusicalScaleKind.Minor : MusicalScaleKind.Major);
            key = FitScoring.PitchClassName(root) + (minor ? " minor" : " major");
        }

        // ── Split stems into instruments ─────────────────────────────────
        var audio = RequireAudioClip(trackId, clipId);
        var trackIds = new List<ulong>();
        var drag = Project;
        var dt = Project.Subtree(trackId);
        // Insertion starts after the last track of the source track's subtree, so the new tracks
        // land below the source and its children.
        int next = drag.IndexOfTrack(dt[^1].Id) + 1;

        DrumRackResult? drumsRack = null;
        if (drums is not null)
        {
            drumsRack = ApplyDrums(trackId, clipId, drums, true, cached, 0, next);
            trackIds.Add(drumsRack.TrackId);
            Place(drumsRack.TrackId);
            if (drumsRack.KickTrackId is { } kickId) { trackIds.Add(kickId); Place(kickId); }
        }

        BassMidiResult? bassMidi = null;
        if (bass.Count > 0)
        {
            try
            {
                // Bass ducks against the kick track when the drum rack made one, otherwise against
                // the rack itself, and against nothing when there are no drums.
                var duck = drumsRack?.KickTrackId ?? drumsRack?.TrackId;
                bassMidi = ApplyBass(trackId, clipId, bass, duck, true, cached, 0, next);
                trackIds.Add(bassMidi.TrackId);
                Place(bassMidi.TrackId);
            }
            catch (ArgumentException e)
            {
                notes.Add(e.Message);
            }
        }

        // Lead melody → a muted synth track, once there are at least eight notes.
        ulong? leadTrackId = null;
        int leadNoteCount = 0;
        var leads = PlaceNotes(audio, lead);
        if (leads.Count >= 8)
        {
            var leadTrack = CreateTrack(TrackType.Midi, next);
            SetInstrument(leadTrack, InstrumentModel.Synth.Type);
            RenameTrack(leadTrack, audio.Name + " Lead");
            var leadNotes = ImmutableList.ToImmutableList(leads.Select((p, i) => new NoteModel(
                Id: i + 1, Pitch: p.Note.Pitch, Start: p.Start,
                Duration: Math.Max(0.0078125, p.End - p.Start),
                Velocity: NoteVelocity(p.Note.LevelDb))));
            PlaceClip(leadTrack, new MidiClipModel(Project.NextClipId, audio.Name + " Lead",
                audio.Start, audio.Length, leadNotes, leadNotes.Count + 1), DeconstructTrackLabel);
            SetTrackMute(leadTrack, true);
            leadTrackId = leadTrack;
            leadNoteCount = leadNotes.Count;
            trackIds.Add(leadTrack);
            Place(leadTrack);
        }

        // Chord progression → a muted MIDI track.
        ulong? chordTrackId = null;
        string? chordProgression = null;
        try
        {
            var chords = ApplyChords(trackId, clipId, harmony, true, cached, 0, next, true);
            chordTrackId = chords.TrackId;
            chordProgression = chords.Progression;
            trackIds.Add(chords.TrackId);
            Place(chords.TrackId);
        }
        catch (ArgumentException e)
        {
            notes.Add(e.Message);
        }

        var stemTracks = new List<(string Stem, ulong TrackId)>();
        foreach (var stem in new[] { "Other", "Vocals" })
        {
            // Vocals are skipped when their level is below -50, or when they sit more than
            // SingingBelowPeakDb under the drums; for example, a vocal level of -60 is skipped.
            if (stem == "Vocals" && (levels.Vocals < -50 || levels.Vocals < levels.Drums - SingingBelowPeakDb)) continue;
            var track = CreateTrack(TrackType.Audio, next);
            RenameTrack(track, stem);
            SetTrackColor(track, StemColor(stem));
            // The stem clip keeps the source clip's position and length but points at the stem
            // file, with its edits, VariAudio data and colour cleared.
            var clip = audio with { Id = Project.NextClipId, Name = audio.Name + " " + stem,
                FilePath = StemFile(folder, stem), Enabled = true,
                SampleEdits = ImmutableList<SampleEdit>.Empty, VariAudio = false,
                VariAudioSegments = ImmutableList<VariAudioSegment>.Empty, Color = null };
            PlaceClip(track, clip, DeconstructTrackLabel);
            stemTracks.Add((stem, track));
            trackIds.Add(track);
            Place(track);
        }

        // Nothing was created, so the method throws before any group is made or the source is
        // disabled.
        if (trackIds.Count == 0)
            throw new ArgumentException($"Nothing to deconstruct in {audio.Name}.");

        // One group for everything the split made.
        var group = GroupTracks(trackIds);
        RenameTrack(group, audio.Name + " Deconstructed");

        // The source clip is disabled so it does not play on top of its own stems.
        SetClipEnabled(trackId, clipId, false);

        // ── Section markers: where the beat changes through the song ─────
        var marked = new List<string>();
        if (drums is not null)
        {
            var sig = Project.TimeSignature;
            var clipNow = RequireAudioClip(trackId, clipId);
            double beat = sig.BeatsPerBar;
            // Only whole bars inside the clip are counted; the epsilon absorbs rounding. With 4
            // beats per bar, a start of 8 and a length of 40, bar0 is 2 and bar1 is 12, giving 10
            // bars, which passes the 8-bar minimum.
            int bar0 = (int)Math.Ceiling(clipNow.Start / beat - 1e-9);
            int bar1 = (int)Math.Floor((clipNow.Start + clipNow.Length) / beat + 1e-9);
            if (bar1 - bar0 >= 8)
            {
                var kickBars = new int[bar1 - bar0];
                foreach (var h in drums.Analysis.Hits.Where(h => h.Piece == DrumPiece.Kick))
                {
                    // The hit time in seconds becomes a beat position in the project and then a
                    // bar index relative to bar0; hits outside the range are dropped.
                    int b = (int)Math.Floor((clipNow.Start + ClipBeatAt(clipNow, h.Seconds, Project.Tempo)) / beat) - bar0;
                    if (b >= 0 && b < kickBars.Length) kickBars[b]++;
                }
                foreach (var (name, b0, bars) in Sections(kickBars, (int)Math.Round(beat)))
                {
                    AddMarker(name, (bar0 + b0) * beat, bars * beat);
                    marked.Add($"{name} {bars}");
                }
            }
        }

        SelectTrack(group);
        return new DeconstructResult(group, adaptedTempo, key, drumsRack, bassMidi, leadTrackId, leadNoteCount,
            stemTracks, marked, cached, watch.Elapsed.TotalSeconds, notes, chordTrackId, chordProgression);

        // Each created track moves `next` past itself, so the following track is inserted after it
        // and creation order is kept.
        void Place(ulong id) => next = Project.IndexOfTrack(id) + 1;
    }
}
