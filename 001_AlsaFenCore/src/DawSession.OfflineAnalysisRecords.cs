/*
 * Defines the immutable records that DawSession uses to report offline analysis. OfflineAnalysis
 * collects the master MixAnalysis, one AnalysisTrack per track, skipped and conflicting auto-mix
 * entries, AnalysisSegment lists for sections and bars, and notes. ReferenceComparison holds
 * per-section deltas against a named reference.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Mastering;
using AlsaFen.Engine;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    public sealed partial record AnalysisSegment
    {
        /// <summary>
        /// A field initializer cannot read an instance property, so PeakDb here is the constructor
        /// parameter. Because the record declares its own PeakDb property, that value reaches the
        /// property only through this field, and an init can later overwrite it.
        /// </summary>
        private double _peakDb = PeakDb;
        private double _maxShortTermLufs = MaxShortTermLufs;
        private double _fromFraction;
        private double _toFraction;
        private double _energy;
        /// <summary>
        /// Starts as an empty string rather than null, so Note is never null unless an init sets it
        /// to null.
        /// </summary>
        private string _note = "";

        public double PeakDb { get => _peakDb; init => _peakDb = value; }

        public double MaxShortTermLufs { get => _maxShortTermLufs; init => _maxShortTermLufs = value; }

        public double FromFraction { get => _fromFraction; init => _fromFraction = value; }

        public double ToFraction { get => _toFraction; init => _toFraction = value; }

        public double Energy { get => _energy; init => _energy = value; }

        public string Note { get => _note; init => _note = value; }
    }

    public sealed record ReferenceComparison(
        string Name,
        double ReferenceLufs,
        double Correlation,
        IReadOnlyList<(string Name, double Delta, double Fraction)> Sections,
        IReadOnlyList<string> Notes);

    public sealed record AnalysisTrack(
        ulong TrackId,
        string Name,
        MixAnalysis Audio,
        StemFeatures Features);

    /// <summary>
    /// Record equality compares these lists by reference, so two analyses whose lists hold equal
    /// items in different instances are not equal.
    /// </summary>
    public sealed record OfflineAnalysis(
        double From,
        double To,
        double Seconds,
        uint SampleRate,
        MixAnalysis Master,
        double MaxMomentaryLufs,
        double MaxShortTermLufs,
        IReadOnlyList<AnalysisTrack> Tracks,
        IReadOnlyList<AutoMixSkipped> Skipped,
        IReadOnlyList<AutoMixConflict> Conflicts,
        IReadOnlyList<AnalysisSegment> Sections,
        IReadOnlyList<AnalysisSegment> Bars,
        IReadOnlyList<string> Notes);
}
