/*
 * Previews a magic-wand pass over one clip range for up to sixteen seeds from max(2, from),
 * comparing each result with the notes already there.
 */
using System;
using System.Linq;
using AlsaFen.Core;
using AlsaFen.Core.Model;

namespace AlsaFen.App.ViewModels;

/// <summary>Finds the next magic-wand seed whose preview differs from the notes already in the range.</summary>
internal static class MagicWandSeeds
{
    public static int Next(DawSession session, ulong trackId, ulong clipId, double start, double end, int from, double strength = 0.5)
    {
        var track = session.Project.FindTrack(trackId);
        if (track is null) return from;
        var clip = track.FindClip(clipId) ?? track.SessionClips.Values.FirstOrDefault(c => c.Clip.Id == clipId)?.Clip;
        // Notes are keyed by pitch, start rounded to five decimals and velocity; a missing or
        // non-MIDI clip gives an empty set.
        var current = (clip as MidiClipModel)?.Notes
            .Where(n => n.Start >= start - 1e-9 && n.Start < end - 1e-9)
            .Select(n => (n.Pitch, Math.Round(n.Start, 5), n.Velocity))
            .ToHashSet() ?? [];
        var first = Math.Max(2, from);
        for (var seed = first; seed < first + 16; seed++)
        {
            var preview = session.PreviewMagicWandGroup([(trackId, clipId, start, end)], seed, strength, null, false);
            // Pending AI output or a non-"Rules" engine accepts the seed without comparing notes.
            if (preview.AiPending is not null || preview.Engines.Count > 0 && preview.Engines[0] != "Rules") return seed;
            var notes = preview.Notes[0].Select(n => (n.Pitch, Math.Round(n.Start, 5), n.Velocity)).ToHashSet();
            if (!notes.SetEquals(current)) return seed;
        }
        // When all sixteen previews match, the first seed is returned.
        return first;
    }
}
