/*
 * Declares the managed bindings into the native alsafen_engine library for the looper, match EQ,
 * room EQ, camera listing, hosted rendering, FX link and proxy, and DJ deck calls. Every binding
 * returns an int result, so callers inspect it instead of catching exceptions. Engine-bound calls
 * take an EngineHandle plus track and slot numbers to address one processor. Variable-length
 * results come back through caller-owned raw pointers sized by a capacity argument, with the
 * written length returned through an out parameter, so callers must pin or stack-allocate those
 * buffers for the whole call.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace AlsaFen.Engine.Interop;

/// <summary>
/// P/Invoke declarations for the C ABI.
/// </summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// The slot selects a processor on the given track, and the action is passed as a bare uint
    /// code.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_looper_action")]
    internal static partial int LooperAction(
        EngineHandle engine, ulong trackId, uint slot, uint action);

    /// <summary>
    /// A single capacity covers both the left and right pointers, so both channel buffers should
    /// hold at least that many floats; loop details arrive separately in the out struct.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_looper_read")]
    internal static unsafe partial int LooperRead(
        EngineHandle engine, ulong trackId, uint slot,
        float* left, float* right, uint capacity,
        out NdLooperLoop loop);

    // --- Match EQ ------------------------------------------------------------

    [LibraryImport("alsafen_engine", EntryPoint = "nd_matcheq_capture_start")]
    internal static partial int MatchEqCaptureStart(
        EngineHandle engine, ulong trackId, uint slot, uint targets);

    /// <summary>
    /// Start and stop both take a targets value, while the take call below selects a single target,
    /// so one capture can feed several later takes.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_matcheq_capture_stop")]
    internal static partial int MatchEqCaptureStop(
        EngineHandle engine, ulong trackId, uint slot, uint targets);

    /// <summary>
    /// The status struct is filled in place, so the call can be repeated to poll progress without
    /// allocating.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_matcheq_capture_status")]
    internal static unsafe partial int MatchEqCaptureStatus(
        EngineHandle engine, ulong trackId, uint slot, out NdMatchEqStatus status);

    /// <summary>
    /// Two caller buffers are passed, label and buffer, but only one capacity and one out size,
    /// which describe the buffer bytes.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_matcheq_capture_take")]
    internal static unsafe partial int MatchEqCaptureTake(
        EngineHandle engine, ulong trackId, uint slot, uint target,
        byte* label, byte* buffer, uint capacity, out uint size);

    /// <summary>
    /// No engine handle is passed, so a file can be analysed without any engine or track.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_matcheq_analyse_file")]
    internal static unsafe partial int MatchEqAnalyseFile(
        byte* path, byte* buffer, uint capacity, out uint size);

    /// <summary>
    /// Fills up to capacity frequency points and reports the count through the out parameter, and
    /// that count is the natural length for arrays passed to the curve call.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_matcheq_grid")]
    internal static unsafe partial int MatchEqGrid(
        float* hz, uint capacity, out uint count);

    /// <summary>
    /// Unlike the grid call, count is an input here, so the caller supplies the length of db and
    /// the native side writes that many values.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_matcheq_curve")]
    internal static unsafe partial int MatchEqCurve(
        EngineHandle engine, ulong trackId, uint slot,
        uint kind, uint pair, float* db, uint count);

    // --- Room EQ -------------------------------------------------------------
    [LibraryImport("alsafen_engine", EntryPoint = "nd_roomeq_measure_start")]
    internal static partial int RoomEqMeasureStart(
        EngineHandle engine, ulong trackId, uint slot, uint speaker);

    /// <summary>
    /// Cancel takes no speaker argument, so it acts on whatever measurement the slot has running.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_roomeq_measure_cancel")]
    internal static partial int RoomEqMeasureCancel(
        EngineHandle engine, ulong trackId, uint slot);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_roomeq_measure_status")]
    internal static unsafe partial int RoomEqMeasureStatus(
        EngineHandle engine, ulong trackId, uint slot, out NdRoomEqMeasure status);

    /// <summary>
    /// Returns the measurement as an opaque byte blob in the caller's buffer, with its length in
    /// size.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_roomeq_measure_take")]
    internal static unsafe partial int RoomEqMeasureTake(
        EngineHandle engine, ulong trackId, uint slot,
        byte* buffer, uint capacity, out uint size);

    /// <summary>
    /// Takes a state blob as bytes plus its size and needs no engine handle, so processing can run
    /// apart from the live engine; its result goes into a second caller buffer.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_roomeq_process")]
    internal static unsafe partial int RoomEqProcess(
        byte* state, uint size, double sampleRate, int fit,
        byte* buffer, uint capacity, out uint outSize);

    /// <summary>
    /// Same capacity and out count shape as the match EQ grid, but for the room EQ frequency
    /// points.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_roomeq_grid")]
    internal static unsafe partial int RoomEqGrid(
        float* hz, uint capacity, out uint count);

    /// <summary>
    /// Reads a state blob and sample rate like the process call, but returns a fixed summary struct
    /// for one channel instead of a buffer.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_roomeq_summary_of")]
    internal static unsafe partial int RoomEqSummary(
        byte* state, uint size, double sampleRate, uint channel,
        out NdRoomEqSummary summary);

    /// <summary>
    /// The calibration text is passed as raw bytes with an explicit size, so it needs no
    /// terminator.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_roomeq_parse_calibration")]
    internal static unsafe partial int RoomEqParseCalibration(
        byte* text, uint size, byte* buffer, uint capacity, out uint outSize);

    // --- Hands Off (Camera Mixer) -------------------------------------------
    [LibraryImport("alsafen_engine", EntryPoint = "nd_hands_cameras")]
    internal static unsafe partial int HandsCameras(
        byte* buffer, uint capacity, out uint size);

    // --- Hosted processor render ---------------------------------------------
    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_set_hosted_render")]
    internal static partial int EngineSetHostedRender(EngineHandle engine, int enabled);

    /// <summary>
    /// The input buffer is described by a channel count and the output by a frame count.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_render_hosted")]
    internal static unsafe partial int EngineRenderHosted(
        EngineHandle engine, float* input, uint inputChannels,
        float* output, uint frames);

    // --- FX Link hosted-FX link ---------------------------------------------
    [LibraryImport("alsafen_engine", EntryPoint = "nd_fx_link_read")]
    internal static unsafe partial int FxLinkRead(
        nint link, out NdFxProxyFrame frame,
        float* pcm, uint capacity, float* parameters, uint parameterCapacity,
        FxMidiEvent* events, uint eventCapacity, out int available);

    /// <summary>
    /// Accepted is an out flag, so callers can tell when the native side rejected the editor
    /// change.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_fx_link_push_editor_change")]
    internal static unsafe partial int FxLinkPushEditorChange(
        nint link, uint index, float value, out int accepted);

    /// <summary>
    /// Takes a raw window pointer rather than an EngineHandle and returns the native view pointer,
    /// its kind and its size in one call.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_editor_window_native_view")]
    internal static unsafe partial int EditorWindowNativeView(
        nint window, out nint view, out int kind, out double width, out double height);

    /// <summary>
    /// Each written block carries an epoch and a sequence number, and accepted reports whether the
    /// native side took it.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_fx_link_write")]
    internal static unsafe partial int FxLinkWrite(
        nint link, ulong epoch, ulong sequence,
        float* pcm, uint samples, out int accepted);

    // --- In-process hosted FX proxy (bridge-in-process provider) -------------
    [LibraryImport("alsafen_engine", EntryPoint = "nd_fx_proxy_release")]
    internal static partial int FxProxyRelease(EngineHandle engine, ulong token);

    /// <summary>
    /// Proxies are addressed by a token on the engine, unlike the link calls above, which take a
    /// raw link pointer.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_fx_proxy_fail")]
    internal static partial int FxProxyFail(EngineHandle engine, ulong token);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_fx_proxy_get_status")]
    internal static unsafe partial int FxProxyGetStatus(
        EngineHandle engine, ulong token, out NdFxProxyStatus status);

    /// <summary>
    /// Mirrors the link read but without MIDI events, with available reported through the out
    /// parameter.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_fx_proxy_read")]
    internal static unsafe partial int FxProxyRead(
        EngineHandle engine, ulong token, out NdFxProxyFrame frame,
        float* pcm, uint capacity,
        float* parameters, uint parameterCapacity, out int available);

    /// <summary>
    /// Uses the same epoch, sequence and accepted pattern as the link write, but routed through the
    /// engine by token.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_fx_proxy_submit")]
    internal static unsafe partial int FxProxySubmit(
        EngineHandle engine, ulong token, ulong epoch, ulong sequence,
        float* pcm, uint samples, out int accepted);

    /// <summary>
    /// The clip is passed by reference through in, so the struct itself is not copied into the
    /// argument list.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_dj_load")]
    internal static unsafe partial int DjLoad(
        EngineHandle e, uint deck, in NdAudioClip clip, double tempo, int loop);

    /// <summary>
    /// Clear and enable take only the engine, so they act on the DJ section as a whole rather than
    /// on one deck.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_dj_clear")]
    internal static partial int DjClear(EngineHandle e);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_dj_enable")]
    internal static partial int DjEnable(EngineHandle e, int enabled);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_dj_play")]
    internal static partial int DjPlay(EngineHandle e, uint deck, int playing);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_dj_tempo")]
    internal static partial int DjTempo(EngineHandle e, uint deck, double bpm);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_dj_keylock")]
    internal static partial int DjKeylock(EngineHandle e, uint deck, int enabled);

    /// <summary>
    /// The offset is a double that is set per deck.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_dj_grid")]
    internal static partial int DjGrid(EngineHandle e, uint deck, double offset);

    /// <summary>
    /// Takes only a deck index, so any reference it syncs to is chosen on the native side.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_dj_sync")]
    internal static partial int DjSync(EngineHandle e, uint deck);
}
