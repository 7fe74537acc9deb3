using System.Runtime.CompilerServices;
using AlsaFen.Core.AutoMix;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// One masking stretch on the mix: the other track (id and name), the band, and where the
    /// stretch starts and ends.
    /// </summary>
    public sealed partial record MixSpaceMaskingStretch
    {
    }

    /// <summary>
    /// The comparison of two auto-mix candidates: each heard candidate with its score and its card
    /// count. Null = the candidate had no data — never zero.
    /// </summary>
    public sealed record AutoMixComparison(
        AutoMixHeard? A,
        AutoMixHeard? B,
        int? ScoreA,
        int? ScoreB,
        int? CardsA,
        int? CardsB);

    /// <summary>
    /// Compares (stem, stem, overlap) keys by the reference identity of both stems and the overlap.
    /// </summary>
    private sealed class SameStems : IEqualityComparer<(StemFeatures A, StemFeatures B, int Overlap)>
    {
        /// <summary>
        /// Stems are matched by instance, not by value, so two equal-looking feature objects from
        /// different stems stay separate keys.
        /// </summary>
        public bool Equals((StemFeatures A, StemFeatures B, int Overlap) x, (StemFeatures A, StemFeatures B, int Overlap) y)
            => ReferenceEquals(x.A, y.A) && ReferenceEquals(x.B, y.B) && x.Overlap == y.Overlap;

        /// <summary>
        /// RuntimeHelpers.GetHashCode gives the identity hash, which keeps the hash consistent with
        /// the ReferenceEquals test even if StemFeatures overrides GetHashCode.
        /// </summary>
        public int GetHashCode((StemFeatures A, StemFeatures B, int Overlap) k)
            => HashCode.Combine(RuntimeHelpers.GetHashCode(k.A), RuntimeHelpers.GetHashCode(k.B), k.Overlap);
    }

    /// <summary>The running auto-mix: disposing it clears the running flag, the progress and the
    /// cancellation source.</summary>
    private sealed class AutoMixRun(DawSession session, CancellationTokenSource source) : IDisposable
    {
        public void Dispose()
        {
            // The running flag, progress and cancellation source are cleared before the source is
            // disposed, so no session state still refers to a disposed source.
            session.IsAutoMixRunning = false;
            session.AutoMixProgress = null;
            session._autoMixCancel = null;
            // This run owns the cancellation source; the session field is only cleared, never
            // disposed through it.
            source.Dispose();
        }
    }

    /// <summary>
    /// Bass MIDI of a render: the new track and clip, the notes kept and found, the pattern and its
    /// share, the kick track it followed, whether it came from a stem or the cache, the seconds it
    /// took, and the range.
    /// </summary>
    public sealed record BassMidiResult(
        ulong TrackId,
        ulong ClipId,
        int Notes,
        int Found,
        string Pattern,
        double PatternShare,
        ulong? KickTrackId,
        bool FromStem,
        bool Cached,
        double Seconds,
        string Range);

    /// <summary>
    /// Chord detection over a render or a stem: the chord track and clip, the number of chords,
    /// the progression, whether it came from a stem or the cache, and the seconds it took.
    /// </summary>
    public sealed record ChordsResult(
        ulong TrackId,
        ulong ClipId,
        int Chords,
        string Progression,
        bool FromStem,
        bool Cached,
        double Seconds);

    /// <summary>
    /// The result of a deconstruct: the undo group, the detected tempo and key, the drum and bass
    /// parts, the lead track, the audio tracks by role, the sections, and the chord track.
    /// </summary>
    public sealed partial record DeconstructResult(
        ulong GroupId,
        double? Bpm,
        string? Key,
        DrumRackResult Drums,
        BassMidiResult Bass,
        ulong? LeadTrackId,
        int LeadNotes,
        IReadOnlyList<(string Role, ulong TrackId)> AudioTracks,
        IReadOnlyList<string> Sections,
        bool Cached,
        double Seconds,
        IReadOnlyList<string> Notes,
        ulong? ChordsTrackId = null,
        string? Progression = null);

    /// <summary>
    /// An undo group opened around a named action: its steps become one undo. Dispose closes it.
    /// </summary>
    private sealed class UndoGroupScope(DawSession session, IDisposable inner, long generation) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // Dispose can be called more than once; only the first call closes the inner scope, so
            // a second call cannot end an enclosing group.
            if (_disposed) return;
            _disposed = true;
            // STALE-SCOPE GUARD: a scope still live when a project was loaded must not close
            // whatever group the fresh history has open. The generation this scope captured at
            // creation says whether a swap happened; a stale scope is a no-op.
            if (generation != session.ProjectGeneration)
                return;
            inner.Dispose();
            // Closing the inner scope may leave an outer group still open; the change is raised
            // only once the outermost group has closed, so nested actions notify once.
            if (!session._history.InGroup)
                session.RaiseChanged();
        }
    }
}
