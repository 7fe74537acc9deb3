using System.Buffers.Binary;
using System.Text;
using AlsaFen.Engine.Interop;

namespace AlsaFen.Engine;

/// <summary>
/// One hand's screen-space skeleton: per-landmark coordinates and
/// confidences.
/// </summary>
public sealed record HandPose(float[] X, float[] Y, float[] Confidence, float Score, int Chirality);

/// <summary>
/// One delivered camera frame: every hand found in it, stamped with the
/// frame's capture time.
/// </summary>
public sealed record HandFrame(ulong Sequence, double Seconds, IReadOnlyList<HandPose> Hands) {
    /// <summary>Nothing tracked.</summary>
    public static readonly HandFrame Empty = new(0, 0, Array.Empty<HandPose>());
}

/// <summary>
/// Live hand tracking through the native engine: camera access, start/stop
/// and capture device selection.
/// </summary>
public static class HandTracking {
    public static bool Supported => NativeMethods.HandsSupported() != 0;

    /// <summary>
    /// The raw native value is cast without range checks.
    /// </summary>
    public static CameraAccess Access => (CameraAccess)NativeMethods.HandsCameraAccess();
    public static bool Running => NativeMethods.HandsRunning() != 0;

    /// <summary>Camera permission request.</summary>
    public static void RequestAccess() => NativeMethods.HandsRequestAccess();

    public static void Start() {
        // Any nonzero result is an error, thrown with the engine's last error message.
        int r = NativeMethods.HandsStart();
        if (r != 0) {
            throw new EngineException((EngineResult)r, NativeMethods.PtrToString(NativeMethods.LastError()));
        }
    }

    public static void Stop() => NativeMethods.HandsStop();

    /// <summary>Capture devices the engine can pick from (<see cref="SelectCamera"/>).</summary>
    public sealed record Camera(string Id, string Name);

    public static unsafe IReadOnlyList<Camera> Cameras() {
        // The first call passes no buffer only to learn the byte count; a failure or zero count
        // means no cameras.
        if (NativeMethods.HandsCameras(null, 0, out uint needed) != 0 || needed == 0) {
            return Array.Empty<Camera>();
        }
        byte[] buffer = new byte[needed];
        unsafe {
            fixed (byte* ptr = buffer) {
                // The second call may report a smaller size, so only the rewritten needed bytes
                // are decoded.
                if (NativeMethods.HandsCameras(ptr, needed, out needed) != 0) {
                    return Array.Empty<Camera>();
                }
            }
        }
        // Each camera is one line of id and name separated by the first tab; names may contain
        // further tabs, and lines without a tab are dropped.
        return Encoding.UTF8.GetString(buffer, 0, (int)needed)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\t', 2))
            .Where(parts => parts.Length == 2)
            .Select(parts => new Camera(parts[0], parts[1]))
            .ToList();
    }

    /// <summary>
    /// The latest delivered frame with every tracked hand; <see cref="HandFrame.Empty"/> when
    /// nothing is tracked or the read fails.
    /// </summary>
    public static unsafe HandFrame Read() {
        NdHandFrame frame;
        if (NativeMethods.HandsRead(&frame) != 0 || frame.Count == 0) {
            return HandFrame.Empty;
        }
        var hands = new List<HandPose>();
        // Only Hand0 and Hand1 exist, so a larger count is cut to two.
        for (int i = 0; i < Math.Min(frame.Count, 2u); i++) {
            NdHand* hand = i == 0 ? &frame.Hand0 : &frame.Hand1;
            hands.Add(new HandPose(AudioEngine.CopyF(hand->X, HandJoint.Count), AudioEngine.CopyF(hand->Y, HandJoint.Count),
                AudioEngine.CopyF(hand->Confidence, HandJoint.Count), hand->Score, hand->Chirality));
        }
        return new HandFrame(frame.Sequence, frame.Seconds, hands);
    }

    /// <summary>Selects the capture device.</summary>
    public static void SelectCamera(string id) {
        // A nonzero result throws, so the previous camera selection should be assumed still
        // active.
        int r = NativeMethods.HandsSetCamera(id);
        if (r != 0) {
            throw new EngineException((EngineResult)r, NativeMethods.PtrToString(NativeMethods.LastError()));
        }
    }
}
