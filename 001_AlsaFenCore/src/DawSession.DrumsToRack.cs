using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Drums to Rack ──────────────

    /// <summary>
    /// The level (dB against the piece's usual peak, as the drum analysis measures it) a piece's
    /// loudest hit needs for the piece to count at all: the lowest peak the analysis keeps for any
    /// piece (20·log10 0.12).
    /// </summary>
    private const double MinimumPieceLevelDb = -18.4;

    /// <summary>
    /// The level a piece's loudest hit needs for its hits to become rack notes: the peak the
    /// analysis holds its main pieces to (20·log10 0.3).
    /// </summary>
    private const double MinDrumLevelDb = -10.5;

    /// <summary>How long, in beats, each note made from a drum hit lasts (a 16th).</summary>
    private const double DrumHitNoteBeats = 0.25;

    /// <summary>
    /// Drum hits of an audio clip as notes, one each, in time order: at the hit's beat in the clip
    /// (hits the clip does not play are left out), on the pitch <paramref name="pitchOf"/> gives
    /// its piece, with a velocity from its level against the loudest hit of the same piece.
    /// </summary>
    private static IEnumerable<NoteModel> ExplodeStemHits(AudioClipModel clip, IEnumerable<Stems.DrumHit> hits, double tempo,
        Func<Stems.DrumPiece, int> pitchOf)
    {
        var placed = hits.Select(h => (Hit: h, Beat: ClipBeatAt(clip, h.Seconds, tempo)))
            .Where(p => p.Beat >= 0 && p.Beat < clip.Length).OrderBy(p => p.Beat).ToList();
        var loudest = placed.GroupBy(p => p.Hit.Piece).ToDictionary(g => g.Key, g => g.Max(p => p.Hit.LevelDb));
        return placed.Select((p, i) => new NoteModel(i + 1, pitchOf(p.Hit.Piece), p.Beat,
            DrumHitNoteBeats, DrumVelocity(p.Hit.LevelDb, loudest[p.Hit.Piece])));
    }
}
