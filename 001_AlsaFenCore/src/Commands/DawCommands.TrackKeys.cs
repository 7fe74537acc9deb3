/*
 * Declares three private structs of identical shape, each pairing a track and an id as two ulongs;
 * distinct types keep one kind from passing as another.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Core.Commands;

public static partial class DawCommands
{
    [StructLayout(LayoutKind.Auto)]
    private struct TrackClipKey
    {
        public ulong track;
        public ulong id;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct TrackRegionKey
    {
        public ulong track;
        public ulong id;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct TrackMarkerKey
    {
        public ulong track;
        public ulong id;
    }
}
