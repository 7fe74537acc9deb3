/*
 * Exercises the command layer through a Studio. It checks that a command is one undo step, that
 * refused calls change nothing, and that unused tracks are pruned. It also checks that song
 * structures insert as sections, and that a DAWproject export reads back into a fresh studio with
 * its tempo, notes and dirty state.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Commands;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class CommandTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    [Fact]
    public void ACommandRunsAsOneUndoStep()
    {
        int before = _s.Session.Project.Tracks.Count;
        var id = _s.NewTrack("audio");
        Assert.Contains(_s.Session.Project.Tracks, t => t.Id == id);

        // Undo and redo report success in their result objects, and the track count returns to
        // what it was before.
        Assert.True((bool)_s.Run("edit.undo")!["undone"]!);
        Assert.Equal(before, _s.Session.Project.Tracks.Count);
        Assert.True((bool)_s.Run("edit.redo")!["redone"]!);
        Assert.Contains(_s.Session.Project.Tracks, t => t.Id == id);
    }

    [Fact]
    public void BadCallsAreRefusedAndLeaveNoHistory()
    {
        var project = _s.Session.Project;
        Assert.Throws<CommandException>(() => _s.Run("no.such.command"));
        // An unknown value fails inside the handler; an unknown key and a missing required one before it.
        Assert.Throws<CommandException>(() => _s.Run("track.create", new() { ["type"] = "Audio" }));
        Assert.Throws<CommandException>(() => _s.Run("track.create", new() { ["type"] = "audio", ["colour"] = 1 }));
        Assert.Throws<CommandException>(() => _s.Run("track.create"));
        // The same project object and an empty undo history show that none of the refused calls
        // touched the session.
        Assert.Same(project, _s.Session.Project);
        Assert.False(_s.Session.CanUndo);
    }

    [Fact]
    public void DeleteUnusedTracksKeepsTracksWithAnInstrumentOrDevices()
    {
        var empty = _s.NewTrack("audio");
        var synth = _s.NewTrack();
        _s.Run("instrument.set", new() { ["trackId"] = synth, ["type"] = "modular" });
        var effect = _s.NewTrack("audio");
        _s.Run("device.add", new() { ["trackId"] = effect, ["type"] = "utility" });

        // Only the audio track with neither an instrument nor devices is deleted.
        _s.Run("track.deleteUnused");
        Assert.Null(_s.Session.Project.FindTrack(empty));
        Assert.NotNull(_s.Session.Project.FindTrack(synth));
        Assert.NotNull(_s.Session.Project.FindTrack(effect));
    }

    [Fact]
    public void SongStructureIsInsertedAsSectionsInOneStep()
    {
        // Takes whichever structure is listed first, so the test does not depend on a particular
        // one.
        var id = (string)_s.Run("structure.list")!.AsArray()[0]!["id"]!;
        var ids = _s.Run("structure.apply", new() { ["id"] = id })!["sectionIds"]!.AsArray();

        var sections = _s.Session.Project.Markers.Where(m => m.IsSection).ToList();
        Assert.Equal(ids.Count, sections.Count);
        Assert.True(sections.Count > 1);
        // Laid end to end from beat 0.
        Assert.Equal(0, sections[0].Start);
        Assert.Equal(sections[0].Start + sections[0].Length, sections[1].Start);

        // An unknown structure id is refused. The undo then removes every section from the earlier
        // apply, showing they were one step.
        Assert.Throws<CommandException>(() => _s.Run("structure.apply", new() { ["id"] = "nope" }));
        _s.Run("edit.undo");
        Assert.DoesNotContain(_s.Session.Project.Markers, m => m.IsSection);
    }

    [Fact]
    public void DawProjectExportImportsBack()
    {
        var track = _s.NewTrack();
        var clip = (ulong)_s.Run("clip.create", new() { ["trackId"] = track, ["start"] = 4, ["length"] = 8, ["name"] = "Riff" })!["clipId"]!;
        _s.Run("note.add", new() { ["trackId"] = track, ["clipId"] = clip, ["pitch"] = 64, ["start"] = 1, ["duration"] = 0.5, ["velocity"] = 90 });
        // Tempo 133 and the clip start of beat 4 are the values checked after import.
        _s.Run("song.setTempo", new() { ["bpm"] = 133 });
        // A sampler that also holds pad samples exports too.
        _s.Run("instrument.loadSample", new() { ["trackId"] = track, ["path"] = _s.Wav("one.wav") });
        _s.Run("drumrack.loadPad", new() { ["trackId"] = track, ["pad"] = 0, ["path"] = _s.Wav("kick.wav") });
        var file = Path.Combine(_s.Dir, "Song");

        // The result's path is what the import reads, and the file on disk gains the .dawproject
        // extension.
        var written = _s.Run("project.exportDawProject", new() { ["path"] = file })!;
        Assert.True(File.Exists(file + ".dawproject"));

        using var other = new Studio();
        var report = other.Run("project.importDawProject", new() { ["path"] = (string)written["path"]! })!;
        Assert.Equal(133, other.Session.Project.Tempo, 3);
        // Only one MIDI clip carries notes. Its start of 4, and its note at pitch 64, beat 1,
        // length 0.5, must survive the round trip.
        var notes = other.Session.Project.Tracks.SelectMany(t => t.Clips).OfType<AlsaFen.Core.Model.MidiClipModel>().Single(c => c.Notes.Count > 0);
        Assert.Equal(4, notes.Start, 6);
        Assert.Equal((64, 1.0, 0.5), (notes.Notes[0].Pitch, notes.Notes[0].Start, notes.Notes[0].Duration));
        // An imported project counts as unsaved.
        Assert.True(other.Session.IsDirty);
        // A path with no file behind it is a command error.
        Assert.Throws<CommandException>(() => other.Run("project.importDawProject", new() { ["path"] = Path.Combine(_s.Dir, "missing.dawproject") }));
    }
}
