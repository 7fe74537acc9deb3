/*
 * Declares the native entry points of the alsafen_engine library through source-generated
 * LibraryImport stubs, so the marshalling code is built at compile time. Native objects cross the
 * boundary as opaque nint handles. Strings come back as raw pointers, and buffers are passed as
 * unsafe pointers the caller allocates and keeps fixed during the call. Several calls return an
 * int status, and ResultString takes such an int and returns a native string pointer.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

internal static partial class NativeMethods
{
    /// <summary>
    /// The runtime adds the platform's library prefix and extension when probing, so this bare name
    /// can resolve on each OS; every import below binds to it.
    /// </summary>
    private const string Library = "alsafen_engine";

    internal const int AudioStringSize = 256;

    /// <summary>
    /// Writes one value per point into db, so db must hold at least count floats; state and size
    /// pass a caller-owned byte buffer and its length. index picks one measured position, -1 the
    /// combined measurement.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_roomeq_curve")]
    internal static unsafe partial int RoomEqCurve(
        byte* state,
        uint size,
        double sampleRate,
        uint channel,
        uint kind,
        int index,
        float* db,
        uint count);

    [LibraryImport(Library, EntryPoint = "nd_api_version")]
    internal static partial uint ApiVersion();

    [LibraryImport(Library, EntryPoint = "nd_hands_supported")]
    internal static partial int HandsSupported();

    [LibraryImport(Library, EntryPoint = "nd_hands_camera_access")]
    internal static partial int HandsCameraAccess();

    [LibraryImport(Library, EntryPoint = "nd_hands_request_access")]
    internal static partial void HandsRequestAccess();

    [LibraryImport(Library, EntryPoint = "nd_hands_start")]
    internal static partial int HandsStart();

    [LibraryImport(Library, EntryPoint = "nd_hands_stop")]
    internal static partial void HandsStop();

    [LibraryImport(Library, EntryPoint = "nd_hands_running")]
    internal static partial int HandsRunning();

    /// <summary>
    /// NdHandFrame must be an unmanaged type to be used through a pointer; the caller supplies the
    /// frame's storage and the native side fills it.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_hands_read")]
    internal static unsafe partial int HandsRead(NdHandFrame* frame);

    [LibraryImport(Library, EntryPoint = "nd_fx_link_bytes")]
    internal static partial ulong FxLinkBytes();

    /// <summary>
    /// Handles are nint so they pass as plain pointer-sized values; nothing on the managed side
    /// tracks their lifetime.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_fx_link_close")]
    internal static partial void FxLinkClose(nint link);

    [LibraryImport(Library, EntryPoint = "nd_editor_window_poll")]
    internal static partial int EditorWindowPoll(nint window);

    [LibraryImport(Library, EntryPoint = "nd_editor_window_raise")]
    internal static partial void EditorWindowRaise(nint window);

    [LibraryImport(Library, EntryPoint = "nd_editor_window_close")]
    internal static partial void EditorWindowClose(nint window);

    [LibraryImport(Library, EntryPoint = "nd_ui_pump_events")]
    internal static partial void UiPumpEvents();

    [LibraryImport(Library, EntryPoint = "nd_fx_link_beat")]
    internal static partial void FxLinkBeat(nint link);

    /// <summary>
    /// Returned as a raw pointer, so the generated stub neither converts nor frees the string;
    /// callers turn it into a managed string themselves.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_version_string")]
    internal static partial nint VersionString();

    [LibraryImport(Library, EntryPoint = "nd_result_string")]
    internal static partial nint ResultString(int result);

    [LibraryImport(Library, EntryPoint = "nd_last_error")]
    internal static partial nint LastError();

    [LibraryImport(Library, EntryPoint = "nd_engine_destroy")]
    internal static partial void EngineDestroy(nint engine);

    [LibraryImport(Library, EntryPoint = "nd_device_type_count")]
    internal static partial uint DeviceTypeCount();

    /// <summary>
    /// id and name are caller-owned byte buffers, and their lengths are passed alongside them in
    /// idCapacity and nameCapacity.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_device_type_info")]
    internal static unsafe partial int DeviceTypeInfo(uint index, byte* id, uint idCapacity, byte* name, uint nameCapacity);

    /// <summary>
    /// input and output are raw float buffers, and inFrames and outFrames are separate counts, so
    /// the output length is set by the caller rather than derived here.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_stretch_exact")]
    internal static unsafe partial int StretchExact(float* input, uint channels, ulong inFrames, double sampleRate, float* output, ulong outFrames);

    [LibraryImport(Library, EntryPoint = "nd_convolution_factory_count")]
    internal static partial uint ConvolutionFactoryCount();
}
