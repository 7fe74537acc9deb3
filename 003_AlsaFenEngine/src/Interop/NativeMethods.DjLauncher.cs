/*
 * Native layouts for a DJ deck's playback state, and for a session launcher clip and its play
 * state. A launcher clip carries a note pointer and an inline NdAudioClip, with IsAudio as the
 * flag. It also holds follow-action settings and several arrays passed as pointer and count pairs.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

[StructLayout(LayoutKind.Sequential)]
internal struct NdDjState {
    public double Beat, Length, Tempo, LoopStart, LoopEnd;
    public float Peak;
    public int Loaded, Playing, LoopEnabled, Cue;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NdLauncherClip {
    /// <summary>
    /// Pointer fields are plain nint, so the struct stays blittable and any copy refers to the same
    /// memory.
    /// </summary>
    public nint Notes;
    public uint NoteCount;
    public int IsAudio;
    public NdAudioClip Audio;
    public double Length;
    public int Loop, FollowEnabled;
    public double FollowTime;
    public uint FollowA, FollowB;
    public float FollowChanceA;
    public int FollowJumpA, FollowJumpB;
    public uint SendCount;
    public nint Sends;
    public uint AutomationCount;
    public nint Automation;
    public nint Messages;
    public uint MessageCount, MessageReserved;
    public nint Expression;
    public uint ExpressionCount, ExpressionReserved;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NdLauncherState {
    public int Playing, Queued;
    public double Position;
    public int Overriding;
}
