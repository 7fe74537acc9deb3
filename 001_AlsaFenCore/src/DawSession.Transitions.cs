/*
 * Holds the state of one running scene transition and a public status record describing it.
 * TransitionRun gathers the scene, style and timing values together with per-track lists for
 * fills, cuts, gates and swells. Its Shape method packs part of that state into a
 * LiveTransitionShape.
 */
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    private sealed class TransitionRun
    {
        public required ulong SceneId { get; init; }
        public required int SceneIndex { get; init; }
        public required int SceneCount { get; init; }
        public required SceneTransitionStyle Style { get; init; }
        public required double Beats { get; init; }
        public required double Grid { get; init; }
        public required double Start { get; init; }
        public required double Peak { get; init; }
        /// <summary>
        /// End is the only timing value with a setter, so it can change after the run is built,
        /// while Start and Peak are fixed at creation.
        /// </summary>
        public double End { get; set; }
        public double Queued { get; init; }
        public List<(ulong Track, SessionClipModel Clip, int Pad)> Fills { get; } = [];
        public List<ulong> Cuts { get; } = [];
        public List<ulong> Gates { get; } = [];
        public List<(ulong Track, ulong Latch)> Swells { get; } = [];
        public double FillAnchor { get; set; }
        public bool Riser { get; set; }
        public int RiserPitch { get; set; } = 48;
        public string Note { get; set; }
        public int Version { get; set; }
        /// <summary>
        /// Builds a fresh shape on each call from the current field values; the scene fields,
        /// Queued, Fills, FillAnchor, Note and Version are not passed on.
        /// </summary>
        public LiveTransitionShape Shape() => new(
            Style, Start, Peak, End, Beats, Grid, Cuts, Swells, Gates, Riser, RiserPitch);
    }

    public sealed record LiveTransitionStatus(ulong SceneId, string SceneName, SceneTransitionStyle Style,
        double Start, double Boundary, bool Running, bool Held, string Note);
}
