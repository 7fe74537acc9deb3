/*
 * Immutable records that DawSession keeps for mix snapshots, with a comparer for automation lanes.
 * A snapshot holds each track's mix state, keyed by track id, along with the master, a generation
 * number and a loudness value. Other records carry scene moves, snapshot differences and points
 * for a space plot.
 */
using System.Collections.Immutable;
using AlsaFen.Core.Model;

namespace AlsaFen.Core;

public sealed partial class DawSession : IDisposable
{
    public sealed partial record SceneMove(ulong TrackId, string Track,
        double Azimuth, double Distance, double Height, double Width,
        string Missing);

    private sealed record MixSnapshot(string Name,
        ImmutableDictionary<ulong, MixState> Tracks, MasterModel Master,
        long Generation, double Lufs);

    /// <summary>The per-track mix, as last applied.</summary>
    private sealed record MixState(double VolumeDb, double Pan,
        ImmutableDictionary<ulong, double> Sends,
        ImmutableList<DeviceModel> Devices, ImmutableList<DeviceRackModel> Racks,
        ChannelModel Channel,
        ImmutableList<AutomationLane> Automation,
        bool Mute, bool Solo);


    private sealed partial class AutomationComparer
        : System.Collections.Generic.IEqualityComparer<AutomationLane>
    {
        /// <summary>
        /// Two nulls compare unequal here. Points must match element by element in order, so the
        /// same points reordered make the lanes differ.
        /// </summary>
        public bool Equals(AutomationLane? a, AutomationLane? b)
            => a is not null && b is not null
               && a.Target == b.Target
               && a.Enabled == b.Enabled
               && a.Points.SequenceEqual(b.Points);

        /// <summary>
        /// Hashing only the target agrees with Equals, because equal lanes always share a target.
        /// </summary>
        public int GetHashCode(AutomationLane lane)
            => lane.Target.GetHashCode();
    }

    public sealed record MixSnapshotDifference(ulong TrackId, string Track, string What, string From, string To);

    public sealed record MixSpaceDot(ulong TrackId, string Name, string Color, double X, double Y);
}
