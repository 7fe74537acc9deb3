/*
 * Turns a managed launcher clip description into the native NdLauncherClip layout and hands it to
 * the engine for one slot of a track. Each managed collection is first copied into an array of its
 * native struct, with null collections becoming empty arrays. All of those arrays are then pinned
 * together, and the struct stores raw pointers into them, so the native call has to run inside the
 * fixed block. Automation lanes share one flat point array, and each lane points at its own run
 * within it.
 */
using AlsaFen.Engine.Interop;

namespace AlsaFen.Engine;

public sealed partial class AudioEngine
{
    /// <summary>
    /// Publish one launcher slot of a track as a snapshot; a null clip clears the slot.
    /// </summary>
    public unsafe void SetLauncherClip(ulong trackId, int slot, LauncherClipDescriptor? clip)
    {
        // The checked cast makes a negative slot throw OverflowException instead of wrapping to a
        // huge uint.
        var nativeSlot = checked((uint)slot);
        if (clip is null)
        {
            // A null struct pointer is what tells native code to clear the slot.
            Check(NativeMethods.LauncherSetClip(Handle, trackId, nativeSlot, null));
            return;
        }
        // Empty arrays pin to null pointers, and their counts go out as zero.
        var notes = (clip.Notes ?? []).Select(ToNative).ToArray();
        var midi = (clip.Messages ?? []).Select(ToNative).ToArray();
        var express = (clip.Expression ?? []).Select(ToNative).ToArray();
        // Sends go out in the dictionary's enumeration order.
        var sends = (clip.Sends ?? new Dictionary<ulong, float>())
            .Select(s => new NdClipSend { ReturnId = s.Key, Level = s.Value }).ToArray();
        var lanes = clip.Automation ?? [];
        // Sized to the total point count of all lanes: lanes of 3 and 2 points give 5 slots, the
        // first lane taking 0–2 and the second 3–4.
        var points = new NdAutomationPoint[lanes.Sum(l => l.Points.Count)];
        var laneRaws = new NdAutomationLane[lanes.Count];
        // As in SetTrackAudioClips, warp markers only go with a warped clip.
        var audio = clip.Audio;
        // A clip that is not audio, or not warped, sends no markers, even if the list holds some.
        var markers = (audio is { Warp: true } ? audio.Value.WarpMarkers ?? [] : [])
            .Select(m => new NdWarpMarker { Beat = m.Beat, Seconds = m.Seconds }).ToArray();
        var gains = (audio?.GainEnvelope ?? []).Select(g => new NdClipGainPoint { Beat = g.Beat, Gain = g.Gain }).ToArray();
        var pitches = (audio?.PitchEnvelope ?? [])
            .Select(p => new NdClipPitchPoint { Beat = p.Beat, Semitones = p.Semitones, Hold = p.Hold ? 1u : 0 }).ToArray();
        // Copied to an array so that it can be pinned with the rest.
        var hitpoints = (audio?.Hitpoints ?? []).ToArray();
        // Every pointer in the struct aims into these arrays, so the native call stays inside the
        // fixed block.
        fixed (NdNote* np = notes) fixed (NdTimedMidi* mp = midi) fixed (NdNoteExpression* ep = express)
        fixed (NdClipSend* sp = sends) fixed (NdAutomationPoint* pp = points) fixed (NdAutomationLane* lp = laneRaws)
        fixed (NdWarpMarker* wp = markers) fixed (NdClipGainPoint* gp = gains) fixed (NdClipPitchPoint* tp = pitches)
        fixed (double* hp = hitpoints)
        {
            // k is the index in the flat array where the current lane's first point goes.
            int k = 0;
            for (int i = 0; i < lanes.Count; i++)
            {
                var l = lanes[i];
                for (int j = 0; j < l.Points.Count; j++)
                    points[k + j] = new NdAutomationPoint { Beat = l.Points[j].Beat, Value = l.Points[j].Value, Curve = l.Points[j].Curve };
                // Points is a pointer into the pinned flat array, so with lanes of 3 and 2 points
                // the second lane gets pp + 3 and a count of 2. A negative Param throws.
                laneRaws[i] = new NdAutomationLane { Target = (uint)l.Target, Param = checked((uint)l.Param), Id = l.Id, Points = pp + k, PointCount = (uint)l.Points.Count, Enabled = l.Enabled ? 1 : 0 };
                k += l.Points.Count;
            }
            // Audio stays at its default unless the clip has audio; IsAudio tells native code
            // which case applies.
            var raw = new NdLauncherClip
            {
                Notes = (nint)np, NoteCount = (uint)notes.Length,
                IsAudio = audio is null ? 0 : 1,
                Length = clip.Length, Loop = clip.Loop ? 1 : 0,
                SendCount = (uint)sends.Length, Sends = (nint)sp,
                AutomationCount = (uint)laneRaws.Length, Automation = (nint)lp,
                Messages = (nint)mp, MessageCount = (uint)midi.Length,
                Expression = (nint)ep, ExpressionCount = (uint)express.Length,
            };
            // SourceSpanSeconds is clamped: a negative value becomes 0, 0 becomes double.Epsilon,
            // and a positive value such as 2.5 passes through unchanged.
            if (audio is { } a)
                raw.Audio = new NdAudioClip { SampleId = a.SampleId, Start = a.Start, Length = a.Length,
                    SourceStart = a.SourceStart, FadeIn = a.FadeIn, FadeOut = a.FadeOut,
                    FadeInShape = (uint)a.FadeInShape, FadeOutShape = (uint)a.FadeOutShape,
                    FadeInCurve = a.FadeInCurve, FadeOutCurve = a.FadeOutCurve, Gain = a.Gain,
                    Reverse = a.Reverse ? 1 : 0, Warp = a.Warp ? 1 : 0,
                    WarpMarkerCount = (uint)markers.Length, WarpMarkers = (nint)wp,
                    GainPointCount = (uint)gains.Length, GainPoints = (nint)gp,
                    PitchSemitones = a.PitchSemitones, Repitch = a.Repitch ? 1u : 0,
                    PitchPointCount = (uint)pitches.Length, PitchPoints = (nint)tp,
                    SourceSpanSeconds = a.SourceSpanSeconds < 0 ? 0 : Math.Max(double.Epsilon, a.SourceSpanSeconds),
                    Formant = a.Formant ? 1u : 0, FormantBaseHz = a.FormantBaseHz,
                    WarpMode = (uint)a.WarpMode, BeatsLoop = (uint)a.BeatsLoop,
                    BeatsPreserve = a.BeatsPreserve, BeatsEnvelope = a.BeatsEnvelope,
                    HitpointCount = (uint)hitpoints.Length, Hitpoints = (nint)hp };
            // Without a follow action the Follow fields keep their zero defaults, so FollowEnabled
            // stays 0.
            if (clip.Follow is { } f)
            {
                raw.FollowEnabled = 1;
                raw.FollowTime = f.Time;
                raw.FollowA = (uint)f.A;
                raw.FollowB = (uint)f.B;
                raw.FollowChanceA = (float)f.ChanceA;
                raw.FollowJumpA = f.JumpA;
                raw.FollowJumpB = f.JumpB;
            }
            // &raw points at a local that lives only for this call.
            Check(NativeMethods.LauncherSetClip(Handle, trackId, nativeSlot, &raw));
        }
    }
}
