/*
 * Hand-tracking layouts. Each hand stores X, Y and confidence per joint in arrays sized by
 * HandJoint.Count, and a frame carries up to two hands inline.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdHand
{
    public fixed float X[HandJoint.Count], Y[HandJoint.Count], Confidence[HandJoint.Count];
    public float Score;
    public int Chirality;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NdHandFrame
{
    public ulong Sequence;
    public double Seconds;
    public uint Count;
    public NdHand Hand0, Hand1;
}
