/*
 * Nested helper types for DawSession. SegmentListener takes interleaved stereo blocks from mix
 * analysis and measures loudness and sample peak over the whole stream and over each given frame
 * range. UserTouchScope lowers the session's user-touch depth by one when disposed. The remaining
 * records carry state for slot recording, smart macros and stem separation. Only SegmentListener
 * keeps running state across calls, so its blocks must arrive in stream order.
 */
using AlsaFen.Core.Mastering;
using AlsaFen.Core.Model;
using AutomationTarget = AlsaFen.Core.Model.AutomationTarget;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// Segment ranges are half-open and counted in frames from the first block passed to Block.
    /// </summary>
    private sealed class SegmentListener : IMixAnalysisListener
    {
        private readonly IReadOnlyList<(long Start, long End)> _segments;
        private readonly LoudnessMeter[] _meters;
        private readonly double[] _peaks;
        private long _position;

        public SegmentListener(uint rate, IReadOnlyList<(long, long)> segments)
        {
            _segments = segments;
            _meters = segments.Select(_ => new LoudnessMeter(rate, false)).ToArray();
            _peaks = new double[_segments.Count];
            Whole = new LoudnessMeter(rate, false);
        }

        public LoudnessMeter Whole { get; }

        public void Block(ReadOnlySpan<float> stereo)
        {
            var frames = stereo.Length / 2;
            Whole.Process(stereo);
            for (var s = 0; s < _segments.Count; s++)
            {
                var (start, end) = _segments[s];
                // Each block is clipped to the segment. Example: with 1000 frames already seen, a
                // 512-frame block and segment (1200, 5000) give from 1200 and to 1512, so
                // interleaved samples 400 to 1023 feed that segment.
                var from = Math.Max(start, _position);
                var to = Math.Min(end, _position + frames);
                if (to <= from)
                    continue;
                var slice = stereo.Slice((int)(from - _position) * 2, (int)(to - from) * 2);
                _meters[s].Process(slice);
                foreach (var value in slice)
                    _peaks[s] = Math.Max(_peaks[s], Math.Abs(value));
            }
            // The position advances only after every segment is handled, so all overlaps are
            // measured against this block's first frame.
            _position += frames;
        }

        /// <summary>
        /// Spectral frames are ignored.
        /// </summary>
        public void Frame(ReadOnlySpan<double> binPower, double binHz) { }

        /// <summary>
        /// Call once after the last block. A segment that no block overlapped keeps a peak of zero.
        /// </summary>
        public (double Lufs, double TruePeakDb, double ShortTermLufs)[] Finish()
        {
            Whole.Finish();
            return _meters.Select((m, i) =>
            {
                m.Finish();
                return (m.Integrated, LoudnessMeter.ToDb(_peaks[i]), m.MaxShortTerm);
            }).ToArray();
        }
    }

    private sealed class UserTouchScope : IDisposable
    {
        private DawSession _session = null!;
        private bool _disposed;

        public UserTouchScope(DawSession session) { _session = session; }

        /// <summary>
        /// Repeated calls are ignored and the depth is clamped at zero, so a scope lowers the
        /// counter at most once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _session._userTouchDepth = Math.Max(0, _session._userTouchDepth - 1);
        }
    }

    private readonly record struct PitchWritePosition(
        double Beat,
        double ClockBeat,
        ulong Revision,
        ulong? Scene,
        double Length,
        double ClockTolerance);

    /// <summary>
    /// Track, scene, start and grid are fixed at construction, while length, clip and launch flag
    /// can be set afterwards.
    /// </summary>
    private sealed class SlotRecording
    {
        public SlotRecording(ulong trackId, ulong sceneId, double start, double grid)
        {
            TrackId = trackId;
            SceneId = sceneId;
            Start = start;
            Grid = grid;
        }

        public ulong TrackId { get; }
        public ulong SceneId { get; }
        public double Start { get; }
        public double Grid { get; }
        public double? Length { get; set; }
        public ulong? ClipId { get; set; }
        public bool Launch { get; set; }
        public SessionClipModel? PreviousAudioSlot { get; init; }
    }

    private sealed record SmartMacroCandidate(
        int Order,
        ulong DeviceId,
        DeviceParamInfo Info,
        int Touches,
        double Score,
        double Min,
        double Max)
    {
        /// <summary>
        /// Any parameter kind other than Continuous counts as stepped.
        /// </summary>
        public bool Stepped => Info.Kind != DeviceParamKind.Continuous;
    }

    /// <summary>One separated stem with its own track and clip.</summary>
    public sealed record StemTrack(
        string Stem,
        ulong TrackId,
        ulong ClipId,
        string Path);

    /// <summary>
    /// Only the references are fixed; the device list, automated targets, free knobs, replaced
    /// modulations and sounding values are mutable collections.
    /// </summary>
    private sealed record SmartMacroScope(
        ulong? RackId,
        IReadOnlyList<ulong> Group,
        List<ulong> Devices,
        ulong? Owner,
        HashSet<AutomationTarget> Automated,
        List<int> FreeKnobs,
        List<ModulationModel> Replaced,
        Dictionary<(ulong Device, ulong Param, string SelectorText), double> Sounding);

    /// <summary>
    /// Result of separating a source into stems: the source's track and clip, the
    /// group holding the stems, and the stems themselves.
    /// </summary>
    public sealed partial record StemSeparationResult(
        ulong TrackId,
        ulong ClipId,
        ulong GroupId,
        IReadOnlyList<StemTrack> Stems,
        bool Cached,
        double Seconds);
}
