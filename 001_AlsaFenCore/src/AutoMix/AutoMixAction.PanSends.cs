using System.Linq;

namespace AlsaFen.Core.AutoMix
{
    /// <summary>
    /// Bypass a device on a track.
    /// </summary>
    /// <param name="TrackId">Target track internal ID.</param>
    /// <param name="DeviceId">Target device internal ID.</param>
    public sealed record AutoMixBypassDevice(ulong TrackId, ulong DeviceId) : AutoMixAction(TrackId);

    /// <summary>
    /// Set pan (-1 left .. +1 right).
    /// </summary>
    /// <param name="TrackId">Target track internal ID.</param>
    /// <param name="Pan">Pan position.</param>
    public sealed record AutoMixSetPan(ulong TrackId, double Pan) : AutoMixAction(TrackId);

    /// <summary>
    /// Set a sidechain compressor's control point.
    /// </summary>
    /// <param name="TrackId">Target track internal ID.</param>
    /// <param name="DeviceId">Target device internal ID.</param>
    /// <param name="Point">Sidechain control point to change.</param>
    public sealed record AutoMixSetSidechainPoint(ulong TrackId, ulong DeviceId, Model.SidechainPoint Point) : AutoMixAction(TrackId);

    /// <summary>
    /// Route part of a track into a return (send level, dB).
    /// </summary>
    /// <param name="TrackId">Target track internal ID.</param>
    /// <param name="ReturnId">Target return track internal ID.</param>
    /// <param name="Db">Send level in dB.</param>
    public sealed record AutoMixSetSend(ulong TrackId, ulong ReturnId, double Db) : AutoMixAction(TrackId);

    /// <summary>
    /// Set whether a track's send routing is pre-fader.
    /// </summary>
    /// <param name="TrackId">Target track internal ID.</param>
    /// <param name="PreFader">True to enable.</param>
    public sealed record AutoMixSetPreFader(ulong TrackId, bool PreFader) : AutoMixAction(TrackId);

    /// <summary>
    /// Ungroup a track from any group it belongs to.
    /// </summary>
    /// <param name="TrackId">Target track internal ID.</param>
    public sealed record AutoMixUngroup(ulong TrackId) : AutoMixAction(TrackId);
}
