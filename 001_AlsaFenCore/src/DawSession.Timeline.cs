using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession
{
    // ────────────── Timeline ──────────────

    /// <summary>Tempo map splicing for inserted time.</summary>
    private static class TempoSplice
    {
        /// <summary>The map with every point at or after <paramref name="at"/> moved later by <paramref name="length"/> beats.</summary>
        public static TempoMapModel Move(TempoMapModel map, double tempo, double at, double length) =>
            map.Points.Count == 0 ? map : map with
            {
                Points = map.Points.Select(p => p.Beat >= at - 1e-9 ? p with { Beat = p.Beat + length } : p).ToImmutableList(),
            };
    }

    /// <summary>
    /// The song's timeline with <paramref name="length"/> beats inserted at <paramref name="at"/>:
    /// tempo points, chords and markers from there on move later, and a section running across
    /// the point grows by the inserted length.
    /// </summary>
    private static Project InsertTimeline(Project project, double at, double length) => project with
    {
        TempoMap = TempoSplice.Move(project.TempoMap, project.Tempo, at, length),
        Chords = project.Chords.Select(c => c.Start >= at - 1e-9 ? c with { Start = c.Start + length } : c).ToImmutableList(),
        Markers = project.Markers.Select(m =>
            m.Start >= at - 1e-9 ? m with { Start = m.Start + length }
            : m.IsSection && m.End > at + 1e-9 ? m with { Length = m.Length + length }
            : m).ToImmutableList(),
    };
}
