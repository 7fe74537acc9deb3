using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>Adapter onto <see cref="IProgress{T}"/> for when an API insists on one.</summary>
    private sealed class Progress(Action<double> report) : IProgress<double>
    {
        /// <summary>
        /// Forwards each value straight to the delegate on the calling thread, with no captured
        /// synchronization context and no queuing, so reports arrive in order and before the call
        /// returns. Within this class the name hides the framework's Progress&lt;T&gt;, which posts
        /// reports through the context captured at construction; callers here get the direct
        /// behaviour instead. Any exception the delegate throws reaches the code calling Report.
        /// </summary>
        public void Report(double value) => report(value);
    }

    /// <summary>A take being auditioned on a track, and the span it covers.</summary>
    public sealed record TakeAuditionInfo(ulong TrackId, ulong TakeId, double Start, double End);

    /// <summary>An audition in progress: the take lane it came from, the clips it
    /// replaced and the clips it plays in their place.</summary>
    private sealed record TakeAuditionPlayback(
        TakeAuditionInfo Info,
        TakeLaneModel Source,
        ImmutableList<ClipModel> BaseClips,
        ImmutableList<ClipModel> Clips,
        bool OwnsPlayback,
        double PreviousBeat);

    /// <summary>Where a transition audition stands, as reported to the host.</summary>
    public sealed record TransitionAuditionStatus(
        TransitionAuditionMode Mode,
        int Bars,
        int Index,
        int Count,
        TransitionJoint Joint,
        double From,
        double To);

    /// <summary>A transition audition being stepped through.</summary>
    private sealed record TransitionAuditionRun(
        TransitionAuditionMode Mode,
        int Bars,
        IReadOnlyList<TransitionAuditionStep> Steps,
        int Index,
        double PreviousBeat,
        bool Settling,
        int SettlePolls);
}
