using System.Linq;

namespace AlsaFen.Core.AutoMix
{
    /// <summary>
    /// Remove a device from a track.
    /// </summary>
    /// <param name="TrackId">Target track internal ID.</param>
    /// <param name="DeviceId">Target device internal ID.</param>
    public sealed record AutoMixRemoveDevice(ulong TrackId, ulong DeviceId) : AutoMixAction(TrackId);

    /// <summary>
    /// Remove a track from the project.
    /// </summary>
    /// <param name="TrackId">Target track internal ID.</param>
    public sealed record AutoMixRemoveTrack(ulong TrackId) : AutoMixAction(TrackId);

    /// <summary>
    /// Shape the stereo width of a section of the track.
    /// </summary>
    /// <param name="TrackId">Target track internal ID.</param>
    /// <param name="Start">Section start.</param>
    /// <param name="End">Section end.</param>
    /// <param name="Width">Stereo width.</param>
    public sealed record AutoMixSectionWidth(ulong TrackId, double Start, double End, double Width) : AutoMixAction(TrackId);
}
