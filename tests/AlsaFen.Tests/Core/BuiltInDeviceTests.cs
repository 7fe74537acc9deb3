/*
 * Each test creates its own Studio, adds tracks and devices through commands or Session calls, and
 * reads results back through Session or the project model. The analysis features (speaker losses,
 * the mastering assistant, Bass to MIDI) are awaited through Commands.ExecuteAsync on imported WAV
 * audio that the tests write themselves.
 */
using AlsaFen.Core;
using AlsaFen.Core.Model;
using Xunit;

namespace AlsaFen.Tests.Core;

/// <summary>The built-in devices over the engine stand-in: parameters by id, kept in the project,
/// and the features that set them (channel strip, Mix Space, Mastering Assistant, Bass to MIDI, CV routes).</summary>
public sealed class BuiltInDeviceTests
{
    [Fact]
    public void AKnobTurnedOnADeviceIsKeptThroughSaveAndOpen()
    {
        using var studio = new Studio();
        var track = studio.NewTrack("audio");
        var delay = (ulong)studio.Run("device.add", new() { ["trackId"] = track, ["type"] = "delay" })!["deviceId"]!;
        studio.Run("device.setParam", new() { ["trackId"] = track, ["deviceId"] = delay, ["param"] = "feedback", ["value"] = 0.62 });
        // The project is saved in the studio's directory and reopened, so the value read
        // afterwards comes from the saved file.
        var path = Path.Combine(studio.Dir, "knob.ndproj");
        studio.Run("project.save", new() { ["path"] = path });

        studio.Run("project.open", new() { ["path"] = path });

        Assert.Equal(0.62, studio.Session.GetDeviceParam(track, delay, "feedback"), 3);
    }

    [Fact]
    public void TheChannelStripHasEveryParameterTheChannelEditorShows()
    {
        using var studio = new Studio();
        var track = studio.NewTrack("audio");
        // The union of parameter ids on the channel's pre device and its strip device.
        var ids = studio.Session.DeviceParameters(track, ChannelModel.PreId).Concat(studio.Session.DeviceParameters(track, ChannelModel.StripId))
            .Select(p => p.Id).ToHashSet();

        // For each module, its listed parameters plus its On switch id, or "gain" when it has
        // none, must exist on one of those devices.
        Assert.All(ChannelStripLayout.Modules.SelectMany(m => m.Params.Append(m.On ?? "gain")), id => Assert.Contains(id, ids));
        // Section "pre" maps to the device at ChannelModel.PreId, which is where the gain is read
        // back.
        studio.Run("channel.setParam", new() { ["trackId"] = track, ["section"] = "pre", ["param"] = "gain", ["value"] = -6 });
        Assert.Equal(-6, studio.Session.GetDeviceParam(track, ChannelModel.PreId, "gain"), 3);
    }

    [Fact]
    public void AMixSpacePositionSetsTheAzimuth()
    {
        using var studio = new Studio();
        var track = studio.NewTrack("audio");

        // The command returns the id of the device it set, and the azimuth is read from that
        // device.
        var placed = studio.Run("mixspace.setPosition", new() { ["trackId"] = track, ["azimuth"] = -40, ["distance"] = 3 })!;

        Assert.Equal(-40, studio.Session.GetDeviceParam(track, (ulong)placed["deviceId"]!, "azimuth"), 3);
    }

    [Fact]
    public async Task ASpeakerListsOnlyTheTracksItTakesMoreFromThanFromTheWholeMix()
    {
        using var studio = new Studio();
        // Four seconds of a 100 Hz sine at half scale: all of it in the band a phone plays 18 dB down.
        var bass = studio.Import(Studio.WriteWav(Path.Combine(studio.Dir, "bass.wav"),
            [.. Enumerable.Range(0, 48000 * 4).Select(i => (short)(16384 * Math.Sin(2 * Math.PI * 100 * i / 48000)))]));
        // Analysis runs again after each import, so the speaker check sees the current set of
        // tracks.
        await studio.Commands.ExecuteAsync("automix.analyze", []);

        // Alone, the bass is the whole mix, and the phone takes no more from it than from the mix.
        Assert.Empty(studio.Run("automix.speaker", new() { ["speaker"] = "phone" })!["losses"]!.AsArray());

        studio.Import(studio.Wav("mid.wav", 48000 * 4));
        await studio.Commands.ExecuteAsync("automix.analyze", []);
        // With a second track in the mix, the bass loses more on the phone than the whole mix
        // does, and it is the only track listed.
        var loss = Assert.Single(studio.Run("automix.speaker", new() { ["speaker"] = "phone" })!["losses"]!.AsArray());
        Assert.Equal(bass, (ulong)loss!["trackId"]!);
    }

    [Fact]
    public async Task TheMasteringAssistantBuildsItsChainOnTheMaster()
    {
        using var studio = new Studio();
        studio.Import(studio.Wav("mix.wav", 48000 * 4));

        await studio.Commands.ExecuteAsync("master.assistant", new());

        var types = studio.Session.Project.Master.Devices.Select(d => d.Type).ToList();
        Assert.Contains("masteringeq", types);
        Assert.Contains("maximizer", types);
    }

    [Fact]
    public async Task BassToMidiWritesNotesForPsyBass()
    {
        using var studio = new Studio();
        // A 110 Hz tone for 8 seconds, written by Sine as half-second notes with half-second
        // rests.
        var source = studio.Import(Sine(studio, "bass.wav", 110, 8));
        var clip = studio.Session.Project.FindTrack(source)!.Clips[0].Id;

        // fromStem is false, so the clip's audio is analysed as it is.
        var result = (await studio.Commands.ExecuteAsync("audio.bassToMidi", new() { ["trackId"] = source, ["clipId"] = clip, ["fromStem"] = false }))!;

        Assert.True((int)result["notes"]! > 0);
        // The notes go to the track whose id the result returns, and that track's instrument is
        // psybass.
        Assert.Equal("psybass", studio.Session.Project.FindTrack((ulong)result["trackId"]!)!.Instrument!.Type);
    }

    [Fact]
    public void ACvOutputPortIsListedInTheCvRoutes()
    {
        using var studio = new Studio();
        var track = studio.NewTrack("audio");
        var cv = studio.Session.AddDevice(track, "cvout");
        // The port is the cvout device's parameter whose unit is "out".
        var port = studio.Session.DeviceParameters(track, cv).First(p => p.Unit == "out");

        studio.Session.SetDeviceParam(track, cv, port.Id, 3);

        // Setting the port to 3 lists an output route (Input is false) on channel 3.
        Assert.Contains(studio.Session.CvRoutes(), r => !r.Input && r.Channel == 3);
    }

    /// <summary>Half-second notes of a sine at <paramref name="hz"/> with half-second rests, 16-bit mono 48 kHz.</summary>
    private static string Sine(Studio studio, string name, double hz, int seconds) =>
        Studio.WriteWav(Path.Combine(studio.Dir, name), Enumerable.Range(0, 48000 * seconds)
            .Select(i => (short)(i % 48000 < 24000 ? 16000 * Math.Sin(2 * Math.PI * hz * i / 48000) : 0)).ToArray());
}
