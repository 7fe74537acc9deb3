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
        // At 120 BPM notes played half a second apart and held a quarter second are a beat apart
        // and half a beat long.
        (double, double)[] Notes(AlsaFen.Core.MidiCaptureResult r) =>
            ((MidiClipModel)studio.Session.Project.FindTrack(track)!.Clips.First(c => c.Id == r.Clips.Single().ClipId)).Notes
                .OrderBy(n => n.Start).Select(n => (Math.Round(n.Start, 6), Math.Round(n.Duration, 6))).ToArray();

        // During playback the phrase keeps its place in the bar: song beat 10.5 is 2.5 into the clip at 8.
        studio.Run("transport.play");
        var block = new float[12000 * 2];
        for (var i = 0; i < 21; i++) studio.Session.Engine.Render(block);
        Play(studio, 60, 64);
        var played = studio.Session.CaptureMidi(track);
        Assert.Equal(8, played.Start);
        Assert.Equal([(2.5, 0.5), (3.5, 0.5)], Notes(played));

        studio.Run("transport.stop");
        studio.Session.ClearCapturedMidi();
        Play(studio, 60, 62, 64, 65, 67);
        var stopped = studio.Session.CaptureMidi(track);
        (double, double)[] beats = [(0, 0.5), (1, 0.5), (2, 0.5), (3, 0.5), (4, 0.5)];
        Assert.Equal(8d, stopped.Length);
        Assert.Equal(beats, Notes(stopped));

        // Detect Tempo in an empty stopped project at 100 BPM: the phrase is at 120 BPM, which the
        // project takes, and its notes sit a beat apart at it.
        using var empty = new Studio();
        track = empty.NewTrack("midi");
        empty.Session.SetTempo(100);
        Play(empty, 60, 62, 64, 65, 67);
        var phrase = empty.Session.CaptureMidi(track, detectTempo: true);
        Assert.Equal((120d, true, 120d, 8d), (phrase.DetectedTempo, phrase.TempoApplied, empty.Session.Project.Tempo, phrase.Length));
        Assert.Equal(beats, ((MidiClipModel)empty.Session.Project.FindTrack(track)!.Clips.Single()).Notes
            .OrderBy(n => n.Start).Select(n => (Math.Round(n.Start, 6), Math.Round(n.Duration, 6))));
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
