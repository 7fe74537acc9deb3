/*
 * Runs the automix analysis twice on a Studio harness. A repeated analysis of an unchanged project
 * still keeps a stem and a plan entry for every track. A track that was silent at the first
 * analysis gets a stem once audible audio is imported onto it.
 */
using Xunit;

namespace AlsaFen.Tests.Core.AutoMix;

public sealed class AutoMixAnalyzeAgainTests
{
    [Fact]
    public async Task AnalyzingAnUnchangedProjectAgainStillHearsEveryTrack()
    {
        using var studio = new Studio();
        var a = studio.Import(studio.Wav("a.wav"));
        var b = studio.Import(studio.Wav("b.wav"));
        await studio.Commands.ExecuteAsync("automix.analyze", []);

        // The second listen reuses both stems, as nothing changed; the plan and roles keep them.
        var again = await studio.Commands.ExecuteAsync("automix.analyze", []);
        Assert.Equal([a, b], studio.Session.AutoMix!.Listening.Stems.Select(s => s.TrackId).Order());
        // The plan has one entry for each of the two imported tracks.
        Assert.Equal(2, again!["plan"]!.AsArray().Count);
    }

    [Fact]
    public async Task ATrackSilentAtTheFirstListenIsHeardWhenItSoundsAtTheNext()
    {
        using var studio = new Studio();
        studio.Import(studio.Wav("a.wav"));
        // level: 0 writes a silent file, so the first analysis has nothing to hear on this track.
        var b = studio.Import(Studio.SquareWav(Path.Combine(studio.Dir, "quiet.wav"), level: 0));
        await studio.Commands.ExecuteAsync("automix.analyze", []);

        // Importing onto the existing track id gives that same track audible audio for the second
        // analysis.
        studio.Run("audio.import", new() { ["path"] = studio.Wav("b.wav"), ["start"] = 0, ["trackId"] = b });
        await studio.Commands.ExecuteAsync("automix.analyze", []);
        Assert.Contains(studio.Session.AutoMix!.Listening.Stems, s => s.TrackId == b);
    }
}
