/*
 * Runs commands through a shared Studio with only some of their arguments and checks that the rest
 * fall back to usable defaults. xUnit builds a new instance of the class for each test, so every
 * test gets its own Studio, and Dispose releases it afterwards. Each test creates its own tracks
 * and clips before it calls the commands under test. Results come back as JSON objects, and ids
 * are read from them as ulong.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace AlsaFen.Tests.Core;

/// <summary>Commands called with only the arguments the program's own menus and windows pass.</summary>
public sealed class OptionalParameterTests : IDisposable
{
    private readonly Studio _s = new();
    public void Dispose() => _s.Dispose();

    /// <summary>
    /// Creates a four-beat clip at the given beat with clip.create and returns the clipId that the
    /// command reports.
    /// </summary>
    private ulong MidiClip(ulong track, double start = 0) =>
        (ulong)_s.Run("clip.create", new() { ["trackId"] = track, ["start"] = start, ["length"] = 4 })!["clipId"]!;

    [Fact]
    public void ClipsAreDrawnSelectedMovedAndConsolidatedFromTheLanes()
    {
        var track = _s.NewTrack();
        var clip = MidiClip(track);
        var second = MidiClip(track, 8);
        // The clip is created without a name, so it must take its track's name.
        Assert.Equal(_s.Session.Project.FindTrack(track)!.Name, _s.Session.Project.FindTrack(track)!.FindClip(clip)!.Name);

        _s.Run("clip.select", new() { ["trackId"] = track, ["clipId"] = clip });
        _s.Run("clip.select", new() { ["trackId"] = track, ["clipId"] = second, ["add"] = true });
        // With add set, the second select extends the selection to both clips. The select after it
        // has no add, so it replaces the selection and leaves one clip.
        Assert.Equal(2, _s.Session.SelectedClips.Count);
        _s.Run("clip.select", new() { ["trackId"] = track, ["clipId"] = second });
        Assert.Single(_s.Session.SelectedClips);

        // Moving the second clip from beat 8 to beat 4 makes it touch the first clip, which covers
        // beats 0 to 4. Together they then cover beats 0 to 8 with no gap.
        _s.Run("clip.move", new() { ["trackId"] = track, ["clipId"] = second, ["start"] = 4 });
        Assert.Equal(4, _s.Session.Project.FindTrack(track)!.FindClip(second)!.Start);

        // Consolidate gets no clip ids, only the track, so the first clip is added back to the
        // selection before it runs. The joined clip then spans beats 0 to 8, a length of 8.
        _s.Run("clip.select", new() { ["trackId"] = track, ["clipId"] = clip, ["add"] = true });
        var joined = (ulong)_s.Run("clip.consolidate", new() { ["trackId"] = track })!["clipId"]!;
        Assert.Equal(8, _s.Session.Project.FindTrack(track)!.FindClip(joined)!.Length);
    }

    [Fact]
    public void APatternClipIsInsertedAtTheSelection()
    {
        var track = _s.NewTrack();
        var clip = (ulong)_s.Run("pattern.create", new() { ["trackId"] = track, ["start"] = 4, ["length"] = 8 })!["clipId"]!;
        Assert.Equal(4, _s.Session.Project.FindTrack(track)!.FindClip(clip)!.Start);
    }

    [Fact]
    public void TempoPointsAreAddedAndMovedFromTheTempoMap()
    {
        // Each move passes only bpm or only beat, so the value that is left out must stay
        // unchanged. The point ends at beat 16 with 150 BPM.
        var id = (ulong)_s.Run("tempo.addPoint", new() { ["beat"] = 8, ["bpm"] = 140 })!["id"]!;
        _s.Run("tempo.movePoint", new() { ["id"] = id, ["bpm"] = 150 });
        _s.Run("tempo.movePoint", new() { ["id"] = id, ["beat"] = 16 });
        var point = Assert.Single(_s.Session.Project.TempoMap.Points, p => p.Id == id);
        Assert.Equal((16d, 150d), (point.Beat, point.Bpm));
    }

    [Fact]
    public void TemplatesAndTakesAreSavedWithTheirOptionsLeftOut()
    {
        var track = _s.NewTrack();
        MidiClip(track);
        // Each save or capture passes only its listed options, and each must still return an id.
        Assert.NotNull(_s.Run("template.saveProject", new() { ["name"] = "Mine", ["makeDefault"] = false })!["id"]);
        Assert.NotNull(_s.Run("template.saveTracks", new() { ["name"] = "Lead", ["trackIds"] = new JsonArray((int)track), ["includeClips"] = true })!["id"]);
        Assert.NotNull(_s.Run("takes.capture", new() { ["trackId"] = track })!["id"]);
    }

    [Fact]
    public void SliceAndStripRunWithTheirSettingsLeftAtDefault()
    {
        var track = _s.Import(_s.Wav("loop.wav", 96000));
        var clip = _s.Session.Project.FindTrack(track)!.Clips[0].Id;
        // Equal mode with a count of 4 splits the imported clip into four slices and returns their
        // ids. The silence scan then runs on the first slice with its thresholds left out.
        var slices = _s.Run("clip.sliceShuffle", new() { ["trackId"] = track, ["clipId"] = clip, ["mode"] = "equal", ["count"] = 4 })!["clipIds"]!.AsArray();
        Assert.Equal(4, slices.Count);
        Assert.NotNull(_s.Run("clip.silenceRegions", new() { ["trackId"] = track, ["clipId"] = (ulong)slices[0]! })!["regions"]);
    }

    [Fact]
    public void AGrooveIsExtractedFromAClip()
    {
        var track = _s.NewTrack();
        var clip = MidiClip(track);
        // The four notes land 0.02, 0.03, 0.01 and 0.04 beats after each beat, which gives the
        // extractor timing offsets to measure.
        foreach (var start in new[] { 0.02, 1.03, 2.01, 3.04 })
            _s.Run("note.add", new() { ["trackId"] = track, ["clipId"] = clip, ["pitch"] = 36, ["start"] = start, ["duration"] = 0.25 });
        Assert.NotNull(_s.Run("groove.extract", new() { ["trackId"] = track, ["clipId"] = clip })!["id"]);
    }

    [Fact]
    public void MixSpaceIsExportedAsAnImageOfTheDefaultSize()
    {
        // Only a path is given, so the image must use the default size of 840 by 480.
        var path = Path.Combine(_s.Dir, "space.svg");
        _s.Run("mixspace.exportImage", new() { ["path"] = path });
        Assert.Contains("width=\"840\" height=\"480\"", File.ReadAllText(path));
    }

    [Fact]
    public void RoomCorrectionTakesOneSettingAtATime()
    {
        var track = _s.NewTrack("audio");
        var device = (ulong)_s.Run("device.add", new() { ["trackId"] = track, ["type"] = "roomcorrection" })!["deviceId"]!;
        JsonObject At() => new() { ["trackId"] = track, ["deviceId"] = device };
        // Only bands is set, so smoothing stays at 12. Clearing the measurements afterwards must
        // leave both settings unchanged.
        _s.Run("roomcorrection.setSettings", new() { ["trackId"] = track, ["deviceId"] = device, ["bands"] = 6 });
        _s.Run("roomcorrection.clearMeasurements", At());
        var settings = _s.Run("roomcorrection.state", At())!["settings"]!;
        Assert.Equal((6, 12), ((int)settings["bands"]!, (int)settings["smoothing"]!));
    }

    [Fact]
    public void AutoMixBypassIsClearedWithNoTrack()
    {
        var track = _s.NewTrack("audio");
        // Passing a track bypasses it and echoes back its id. Calling the command with no
        // arguments clears the bypass and reports null.
        Assert.Equal(track, (ulong)_s.Run("automix.bypassTrack", new() { ["trackId"] = track })!["bypassed"]!);
        Assert.Null(_s.Run("automix.bypassTrack")!["bypassed"]);
    }

    [Fact]
    public void AutoArrangeAndAdviceRunWithTheirDefaults()
    {
        // A 16-beat clip gives the plan a source that ends at beat 16. With no structure named,
        // the plan uses the factory psytrance structure, and the advice profile defaults to off.
        _s.Run("clip.create", new() { ["trackId"] = _s.NewTrack(), ["start"] = 0, ["length"] = 16 });
        var plan = _s.Run("arrangement.autoArrangePlan")!;
        Assert.Equal(("factory:psytrance", 16d), ((string)plan["structureId"]!, (double)plan["sourceTo"]!));
        Assert.Equal("off", (string)_s.Run("arrangement.advice")!["profile"]!);
    }
}
