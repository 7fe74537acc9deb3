using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Model;
using AutomationPoint = AlsaFen.Core.Model.AutomationPoint;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Closure scopes (fields their members read) ──────────────

    private sealed partial class ClipTransferScope
    {
        public DawSession session;
        public int firstTrack;
        public int firstScene;
        public bool fromArrangement;
        public double[] arrangementStarts = [];
        public double firstBeat;
    }

    private sealed partial class BeatScaleScope
    {
        /// <summary>An automation point moved like the markers and gain points: its beat scaled by the ratio.</summary>
        private AutomationPoint ScaleAutomationPoint(AutomationPoint p) => p with { Beat = p.Beat * ratio };
    }

    private sealed partial class ClipPlacementScope
    {
        public ulong trackId;
        public ulong clipId;
        public ulong nextId;
        public IEnumerable<ClipModel> placed = [];
        public Func<TrackModel, TrackModel>? placeInTrack;
        public Predicate<ClipModel>? isReplaced;
    }

    /// <summary>The listenings being checked and the prints they are checked against.</summary>
    private sealed class ListeningScope
    {
        public DawSession session;
        public Dictionary<ulong, object[]> prints = [];
    }

    private sealed partial class ListeningMatch
    {
        public ListeningScope scope;
        public ulong id;
    }

    /// <summary>One collision walk: this track's stem and the collisions found so far.</summary>
    private sealed class CollisionWalk
    {
        public AutoMixStem mine;
        public List<MixSpaceCollision> found = [];
    }

    /// <summary>The other track a walk compares against.</summary>
    private sealed class CollisionPair
    {
        public CollisionWalk walk;
        public TrackModel other;
    }

    private sealed partial class CollisionBandScope
    {
        public CollisionPair pair;
        public AutoMixStem theirs;
        public double?[] open = new double?[3];
    }

    // ────────────── Closure scopes (members their users read) ──────────────

    private sealed partial class PadClipScope
    {
        /// <summary>A row of the old pattern is kept as a lane while the clip still plays notes on it.</summary>
        internal bool KeepsLane(PatternRow r) => c.Notes.Any(n => n.Pitch == r.Pitch);

        /// <summary>A pad takes over the settings of the old row on its pitch, under the pad's name.</summary>
        internal PatternRow TakeOverOldRow(PatternRow pad) =>
            p.Rows.FirstOrDefault(r => r.Pitch == pad.Pitch) is { } old ? old with { Name = pad.Name } : pad;
    }
}
