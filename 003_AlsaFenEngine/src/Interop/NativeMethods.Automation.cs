/*
 * Blittable layouts for automation: points form lanes, and lanes form a clip envelope from Start
 * to End, each linked by a pointer and count pair.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

[StructLayout(LayoutKind.Sequential)]
internal struct NdAutomationPoint { public double Beat; public float Value; public float Curve; }

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdAutomationLane { public uint Target, Param; public ulong Id; public NdAutomationPoint* Points; public uint PointCount; public int Enabled; }

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct NdClipEnvelope { public double Start, End; public NdAutomationLane* Lanes; public uint LaneCount; }
