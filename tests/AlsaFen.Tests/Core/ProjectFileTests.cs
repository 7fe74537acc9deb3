/*
 * Round-trips projects through ProjectFile bundles and through the session's project.save and
 * project.open commands, checking what survives and what loading changes. Loading is expected to
 * drop MIDI mappings onto missing tracks, clamp mix-space scene places, split an overlapped clip
 * under a fresh clip id, and refuse a manifest whose version is newer than FormatVersion while
 * leaving the open project in place. The last test round-trips AppSettings through SettingsStore
 * and builds a factory preset table. Each test gets its own temporary directory, deleted with its
 * contents on dispose.
 */
using System.Collections.Immutable;
using AlsaFen.Core;
using AlsaFen.Core.Model;
using AlsaFen.Core.Persistence;
using Xunit;

namespace AlsaFen.Tests.Core;

public sealed class ProjectFileTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so every test has its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("alsafen-persist-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void SaveThenLoadKeepsNotesMappingsAndScenes()
    {
        var project = Project.CreateDefault();
        var midi = project.Tracks[0];
        var note = new NoteModel(1, 60, 0.5, 1, 100) { Chance = 0.5 };
        var clip = new MidiClipModel(7, "Clip", 0, 4, [note], 2, null);
        // The mapping built on this target is the one expected to survive loading, with its
        // 60..180 range.
        var volume = MidiMapTarget.TryParse("tempo")!;
        project = project with
        {
            Tracks = project.Tracks.SetItem(0, midi with { Clips = [clip] }),
            NextClipId = 8,
            // The tempo control's range is its natural 20..999 BPM, not a 0..1 position.
            MidiMappings = [new MidiMapping(MidiSource.ControlChange(0, 74), 0, volume, 60, 180),
                // a mapping onto a track that is not there is dropped on load
                new MidiMapping(MidiSource.ControlChange(0, 75), 99, MidiMapTarget.TryParse("mute")!, 0, 1)],
            MixSpaceScenes = [new MixSpaceScene("Verse", ImmutableDictionary<ulong, MixSpaceScenePlace>.Empty
                .Add(1, new MixSpaceScenePlace(120, 0.1, 0, 1)))],
            Scale = MusicalScaleKind.Dorian,
        };
        // BundleExtension is added so the path names a project bundle.
        var bundle = Path.Combine(_dir, "Song" + ProjectFile.BundleExtension);

        // Transport settings are saved with the project; Metronome true is read back at the end.
        ProjectFile.Save(bundle, project, new TransportSettings(Metronome: true));
        var loaded = ProjectFile.Load(bundle);

        var back = Assert.IsType<MidiClipModel>(Assert.Single(loaded.Project.Tracks[0].Clips));
        Assert.Equal((60, 0.5, 100, 0.5), (back.Notes[0].Pitch, back.Notes[0].Start, back.Notes[0].Velocity, back.Notes[0].Chance));
        var mapping = Assert.Single(loaded.Project.MidiMappings);
        Assert.Equal((60.0, 180.0), (mapping.Min, mapping.Max));
        // Places are clamped into the room on load.
        Assert.Equal(new MixSpaceScenePlace(90, 0.5, 0, 1), loaded.Project.MixSpaceScenes[0].Places[1]);
        Assert.Equal(MusicalScaleKind.Dorian, loaded.Project.Scale);
        Assert.True(loaded.Transport.Metronome);
    }

    [Fact]
    public void TheSessionSavesAndOpensAProjectAndRefusesANewerFormat()
    {
        using var a = new Studio();
        // An imported audio clip and a MIDI clip with one note give both clip kinds something to
        // come back.
        var audio = a.Import(a.Wav("loop.wav"));
        var midi = a.NewTrack();
        var clip = (ulong)a.Run("clip.create", new() { ["trackId"] = midi, ["start"] = 0, ["length"] = 4, ["name"] = "Riff" })!["clipId"]!;
        a.Run("note.add", new() { ["trackId"] = midi, ["clipId"] = clip, ["pitch"] = 67, ["start"] = 2, ["duration"] = 1 });
        var bundle = Path.Combine(_dir, "Song" + ProjectFile.BundleExtension);
        a.Run("project.save", new() { ["path"] = bundle });
        // Saving clears the dirty flag.
        Assert.False(a.Session.IsDirty);

        using var b = new Studio();
        b.Run("project.open", new() { ["path"] = bundle });
        // Track ids and names must match exactly after the bundle is opened in a second studio.
        Assert.Equal(a.Session.Project.Tracks.Select(t => (t.Id, t.Name)), b.Session.Project.Tracks.Select(t => (t.Id, t.Name)));
        var note = Assert.Single(Assert.IsType<MidiClipModel>(Assert.Single(b.Session.Project.FindTrack(midi).Clips)).Notes);
        Assert.Equal((67, 2.0), (note.Pitch, note.Start));
        Assert.Single(b.Session.Project.FindTrack(audio).Clips);
        // A freshly opened project starts clean.
        Assert.False(b.Session.IsDirty);

        var manifest = ProjectFile.ManifestPath(bundle);
        // The version is raised by text replacement, which depends on the manifest writing
        // "version": followed by one space and the number.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace(
            $"\"version\": {ProjectFile.FormatVersion}", $"\"version\": {ProjectFile.FormatVersion + 1}"));
        using var c = new Studio();
        var before = c.Session.Project;
        var error = Assert.Throws<AlsaFen.Core.Commands.CommandException>(() => c.Run("project.open", new() { ["path"] = bundle }));
        Assert.Contains("newer version", error.Message);
        // The refused open must leave the very same Project instance in place.
        Assert.Same(before, c.Session.Project);
    }

    [Fact]
    public void AClipSplitOnLoadTakesNoIdOfALaterTrack()
    {
        var project = Project.CreateDefault();
        // Clip 2 sits inside clip 1, so loading splits clip 1 and the tail needs a new id; the
        // next track already uses id 3.
        project = project with
        {
            Tracks = project.Tracks
                .SetItem(0, project.Tracks[0] with { Clips = [new MidiClipModel(1, "Long", 0, 8, [], 1, null), new MidiClipModel(2, "Inside", 2, 2, [], 1, null)] })
                .SetItem(1, project.Tracks[1] with { Clips = [new MidiClipModel(3, "Later", 0, 4, [], 1, null)] }),
            NextClipId = 4,
        };
        var bundle = Path.Combine(_dir, "Split" + ProjectFile.BundleExtension);

        ProjectFile.Save(bundle, project, new TransportSettings());
        var loaded = ProjectFile.Load(bundle).Project;

        // Clip 1 is split and its tail takes id 4, not 3, which the later track already uses, so
        // NextClipId moves on to 5.
        Assert.Equal([1UL, 2UL, 4UL], loaded.Tracks[0].Clips.Select(c => c.Id).Order());
        Assert.Equal(3UL, Assert.Single(loaded.Tracks[1].Clips).Id);
        Assert.Equal(5UL, loaded.NextClipId);
    }

    [Fact]
    public void SettingsRoundTripAndFactoryPresetsBuild()
    {
        // The settings file is created in the test's temporary directory.
        var store = new SettingsStore(Path.Combine(_dir, "settings.json"));
        var settings = new AppSettings { SliceShuffle = new SliceShuffleOptions { Mode = SliceMode.Transients, Order = ShuffleOrder.Rotate } };
        // Visibility is stored per control key; hiding fold is read back after loading.
        settings.SetTrackControlVisible("fold", false);
        store.Save(settings);

        var read = store.Load();
        Assert.Equal((SliceMode.Transients, ShuffleOrder.Rotate), (read.SliceShuffle.Mode, read.SliceShuffle.Order));
        Assert.False(read.TrackControlVisible("fold"));
        // Building the whole factory table throws on a duplicate preset id or an unknown drum model.
        Assert.NotEmpty(FactoryPresets.For("maximizer"));
    }
}
