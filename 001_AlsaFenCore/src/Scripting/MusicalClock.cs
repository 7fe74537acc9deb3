/*
 * Turns successive transport snapshots into the beat ranges that playback crossed, so musical
 * callbacks can fire for each span. Each call compares the new state with the one kept from the
 * previous call and splits the elapsed clock time at loop boundaries. Calls must be made in
 * transport order, because the stored state is replaced on every call.
 */
using AlsaFen.Engine;

namespace AlsaFen.Core.Scripting;

internal readonly record struct BeatRange(double From, double To, double Clock, bool IncludeStart, bool IncludeEnd);

internal sealed class MusicalClock(TransportState initial)
{
    private TransportState _previous = initial;
    internal IReadOnlyList<BeatRange> Advance(TransportState state)
    {
        var old = _previous; _previous = state;
        // Stopped or counting-in transports produce no ranges, but the state is still stored so
        // the next playing call counts as a restart.
        if (!state.Playing || state.CountingIn) return [];
        // A start or timeline change yields one point range at the current beat with both ends
        // included.
        if (!old.Playing || old.CountingIn || old.TimelineRevision != state.TimelineRevision)
            return [new(state.Beat, state.Beat, state.ClockBeat, true, true)];
        var remaining = state.ClockBeat - old.ClockBeat; if (remaining <= 1e-10) return [];
        var beat = old.Beat; var clock = old.ClockBeat; var inclusive = false; var ranges = new List<BeatRange>();
        while (remaining > 1e-10)
        {
            if (ranges.Count >= 256) throw new InvalidOperationException("Musical callback backlog exceeds 256 loop segments.");
            // Without skip, playback wraps at LoopEnd back to LoopStart; with skip, it jumps from
            // LoopStart to LoopEnd. A beat already past the boundary runs unbounded.
            var boundary = !state.LoopEnabled ? double.PositiveInfinity :
                state.LoopSkip ? beat < state.LoopStart ? state.LoopStart : double.PositiveInfinity :
                beat < state.LoopEnd ? state.LoopEnd : double.PositiveInfinity;
            // Example with a 4..8 loop, old beat 7 and 2 clock beats elapsed: range 7..8 with its
            // end excluded, then 4..5 with its start included.
            var step = Math.Min(remaining, boundary - beat); var wraps = double.IsFinite(boundary) && remaining + 1e-10 >= boundary - beat;
            ranges.Add(new(beat, beat + step, clock, inclusive, !wraps));
            clock += step; remaining = Math.Max(0, remaining - step); beat += step;
            if (wraps)
            {
                beat = state.LoopSkip ? state.LoopEnd : state.LoopStart; inclusive = true;
                // When time runs out exactly at the wrap, a point range at the wrap target keeps
                // events on that beat from being skipped.
                if (remaining <= 1e-10) ranges.Add(new(beat, beat, clock, true, true));
            }
            else inclusive = false;
        }
        return ranges;
    }
}
