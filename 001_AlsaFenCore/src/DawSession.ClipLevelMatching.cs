/*
 * Turns a Match Clip Levels command into a list of clips, runs level matching on them, and returns
 * the report as JSON. The clips come from trackId first, then the clips array, then the current
 * selection. Max gain defaults to 12 dB, and dB figures are rounded to one decimal place.
 */
using System.Text.Json.Nodes;
using AlsaFen.Core.Editing;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    /// <summary>
    /// Match Clip Levels as the command asks for it: a track's Arrangement (or Session) clips, a
    /// list of [trackId, clipId] pairs, or else the selected clips; answers with the report as JSON.
    /// </summary>
    public async Task<JsonNode> MatchClipLevelsAsync(ulong? trackId, bool session, JsonNode? clips, double? target, double? maxGain)
    {
        // When trackId is given, clips is ignored. Each entry of clips must be a two-element
        // array, or the whole request is refused.
        IReadOnlyList<(ulong TrackId, ulong ClipId)> picked = trackId is { } track
            ? ClipLevelTargets(track, session)
            : clips is JsonArray pairs
                ? [.. pairs.Select(p => p is JsonArray { Count: 2 } pair
                    ? (pair[0]!.GetValue<ulong>(), pair[1]!.GetValue<ulong>())
                    : throw new ArgumentException("clips is an array of [trackId, clipId]."))]
                : [.. SelectedClips.Select(c => (c.Track, c.Clip))];
        // An empty choice is refused before any matching runs, whichever source it came from.
        if (picked.Count == 0) throw new ArgumentException("Select audio clips, or give trackId or clips.");
        var options = new ClipLevelOptions { TargetDb = target, MaxGainDb = maxGain ?? 12 };
        ClipLevelReport report = await MatchClipLevelsAsync(options, picked);
        // "changed" counts the report's changed clips. Missing dB values become JSON null, and a
        // before level of -18.26 is shown as -18.3.
        return new JsonObject
        {
            ["changed"] = report.Changed.Count(),
            ["target"] = report.TargetDb is { } db ? Math.Round(db, 1) : null,
            ["summary"] = report.Summary,
            ["clips"] = new JsonArray([.. report.Clips.Select(c => (JsonNode?)new JsonObject
            {
                // The status is the enum member's name in lower case.
                ["trackId"] = c.TrackId,
                ["clipId"] = c.ClipId,
                ["name"] = c.Name,
                ["status"] = c.Status.ToString().ToLowerInvariant(),
                ["beforeDb"] = c.BeforeDb is { } before ? Math.Round(before, 1) : null,
                ["afterDb"] = c.AfterDb is { } after ? Math.Round(after, 1) : null,
                ["changeDb"] = Math.Round(c.ChangeDb, 1),
                ["gainDb"] = c.GainDb is { } gain ? Math.Round(gain, 1) : null,
            })]),
        };
    }
}
