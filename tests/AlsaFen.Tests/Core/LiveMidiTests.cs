using AlsaFen.Core.Model;
using AlsaFen.Engine;
using Xunit;

namespace AlsaFen.Tests.Core;

/// <summary>Notes played from the computer keyboard over the engine stand-in: captured afterwards,
/// recorded on an armed MIDI track; Record from stop rolls; the output device is listed.</summary>
public sealed class LiveMidiTests
{
    /// <summary>Plays a phrase of notes, a quarter second each, rendering the stream between them.</summary>
    private static void Play(Studio studio, params int[] pitches)
    {
        var block = new float[12000 * 2];
        foreach (var pitch in pitches)
        {
            studio.Session.SendNote(pitch, 100);
            studio.Session.Engine.Render(block);
            studio.Session.SendNote(pitch, 0);
            studio.Session.Engine.Render(block);
            studio.Session.PollRecording();
        }
    }

    [Fact]
    public void APlayedPhraseIsCapturedAfterwards()
    {
        using var studio = new Studio();
        var track = studio.NewTrack("midi");
        studio.Run("track.setArm", new() { ["trackId"] = track, ["arm"] = true });

        Play(studio, 60, 64, 67);
        var clip = studio.Session.CaptureMidi(track).Clips.Single().ClipId;

        var notes = ((MidiClipModel)studio.Session.Project.FindTrack(track)!.Clips.First(c => c.Id == clip)).Notes;
        Assert.Equal([60, 64, 67], notes.OrderBy(n => n.Start).Select(n => n.Pitch));
    }

    [Fact]
    public void APhrasePlayedAfterTheStreamRanIsCapturedIntoABarAndAgainBesideIt()
    {
        using var studio = new Studio();
        var track = studio.NewTrack("midi");
        studio.Run("track.setArm", new() { ["trackId"] = track, ["arm"] = true });
        // Ten seconds of stream put the phrase 20 beats into the capture clock, as in the program.
        var block = new float[12000 * 2];
        for (var i = 0; i < 40; i++) studio.Session.Engine.Render(block);

        Play(studio, 60, 64);
        var first = studio.Session.CaptureMidi(track);
        var second = studio.Session.CaptureMidi(track);

        Assert.Equal([(0d, 4d), (4d, 4d)], new[] { first, second }.Select(c => (c.Start, c.Length)));
    }

    [Fact]
    public void RecordFromStopRollsAndRecordsThePhraseOnTheArmedTrack()
    {
        using var studio = new Studio();
        var track = studio.NewTrack("midi");
        studio.Run("track.setArm", new() { ["trackId"] = track, ["arm"] = true });

        studio.Run("transport.toggleRecord");
        Assert.True(studio.Session.Engine.GetTransportState().Playing);
        Play(studio, 62, 65);
        studio.Run("transport.stop");
        studio.Session.PollRecording();

        var notes = studio.Session.Project.FindTrack(track)!.Clips.OfType<MidiClipModel>().SelectMany(c => c.Notes).ToList();
        Assert.Equal([62, 65], notes.OrderBy(n => n.Start).Select(n => n.Pitch));
    }

    [Fact]
    public void OneOutputDeviceIsListed()
    {
        var device = Assert.Single(AudioEngine.ListOutputDevices());
        Assert.Equal(2, device.OutputChannels);
    }
}
