using System.Text.Json.Nodes;
using Xunit;

namespace AlsaFen.Tests.Core.AutoMix;

public sealed class AutoMixBuildTests
{
    [Fact]
    public async Task BuildMovesThePlannedFadersTowardTheirTargets()
    {
        using var studio = new Studio();
        studio.Import(studio.Wav("a.wav"));
        studio.Import(studio.Wav("b.wav"));
        await studio.Commands.ExecuteAsync("automix.analyze", []);
        var moves = studio.Session.AutoMix!.Plan.Moves.Where(m => m.Fader is not null).ToList();
        Assert.NotEmpty(moves);

        // As the window's Build button sends it: levels and places on every track of the plan.
        await studio.Commands.ExecuteAsync("automix.apply", new JsonObject
        {
            ["levels"] = true, ["space"] = true,
            ["trackIds"] = new JsonArray([.. moves.Select(m => (JsonNode)m.TrackId)]),
        });
        // The renders refine the fader, so it lands nearer the plan's target than where it was.
        foreach (var move in moves)
        {
            var track = studio.Session.Project.FindTrack(move.TrackId)!;
            Assert.True(Math.Abs(track.VolumeDb - move.Fader!.Value) < Math.Abs(track.VolumeDb - move.FaderNow),
                $"{move.Name}: {track.VolumeDb:0.0} dB, planned {move.FaderNow:0.0} → {move.Fader:0.0} dB");
            Assert.Contains(track.Devices, d => d.Type == "mixspace");
        }
    }
}
