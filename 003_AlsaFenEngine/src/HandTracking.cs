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
