using System.Text.Json;
using AlsaFen.Core.AutoMix;
using AlsaFen.Core.Interchange;
using AlsaFen.Core.Stems;

namespace AlsaFen.Core;

/// <summary>
/// Orchestration facade for one open DAW project. Components call these methods; the UI only reads
/// the snapshot and issues user actions. Backed by the Core model services and the native engine.
/// </summary>
public sealed partial class DawSession : IDisposable
{
    /// <summary>
    /// One 360° mix-space placement that moved between the two given positions
    /// ("where did my bass drift").
    /// </summary>
    public sealed partial record MixSpaceJump(ulong TrackId, string Track, double From, double To, double Degrees);

    /// <summary>
    /// One track's AutoMix accountability story ready to render as a card: level, spectrum,
    /// stereo shape, space placement, role, and the issue cards still standing — each with
    /// its evidence, reasoning, and whether the human already accepted it.
    /// </summary>
    public sealed record AutoMixTrackStory(ulong TrackId, string Name, AutoMixRole Role,
        bool RoleByUser, string RoleWhy, double LevelLufs, double FaderDb, double[] BandShares,
        double Correlation, MixSpacePlacement Place, bool Locked,
        IReadOnlyList<AutoMixFinding> Cards, IReadOnlyList<AutoMixAccepted> Accepted);

    /// <summary>
    /// One parameter a hand-built <see cref="Modularizer"/> chain exposes under a stable
    /// slot-keyed id — the <c>ModuleAndParam</c> resolver contract
    /// (<see cref="DawSurfaceIndex.ForDescriptor"/>).
    /// </summary>
    public sealed record ModularExposedParam(string ParamId, int Slot, int ModuleId, string Param, string Name);

    /// <summary>
    /// What one motion-analysis pass scans — see <see cref="AnalyzeMotionAsync"/>.
    /// </summary>
    public sealed record AnalysisOptions(double? From = null, double? To = null,
        IReadOnlyCollection<ulong>? TrackIds = null, bool Conflicts = true, bool Sections = true,
        bool Bars = true, bool TrackSpectrum = false);

    /// <summary>
    /// One analysed segment (a whole bar or the whole song).
    /// </summary>
    public sealed partial record AnalysisSegment(string Kind, ulong? MarkerId, string Name, double Start, double End,
        double Lufs, double PeakDb, double MaxShortTermLufs);
}
