/*
 * One clip send: target return, level, and padding up to 16 bytes.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

[StructLayout(LayoutKind.Sequential)] internal struct NdClipSend { public ulong ReturnId; public float Level; public uint Reserved; }
