/*
 * Declares the entry points of the native library "alsafen_engine" for master capture and loudness
 * readout, track effect chains, latency queries and offsets, scale setting, CV calibration and
 * sampling, external pings, device parameters and state, convolution impulses and device editors.
 * Each is a LibraryImport partial method, so its marshalling stub is generated at compile time.
 * Every method takes an EngineHandle except ConvolutionFactoryGet, which takes only an index.
 * Results come back through int returns and out parameters, except EngineGetCvDelay, which returns
 * a uint directly.
 */
using System;
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

internal static partial class NativeMethods
{
    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_set_master_capture")]
    internal static partial int EngineSetMasterCapture(EngineHandle engine, int enabled);

    /// <summary>
    /// The energies pointer must address at least capacity floats. Because cursor is passed by ref,
    /// the native side reads the caller's current value, and any change it makes stays in the
    /// caller's variable for the next call. count and lost are written as out values.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_master_read_loudness")]
    internal static unsafe partial int MasterReadLoudness(EngineHandle engine, float* energies, uint capacity, ref ulong cursor, out uint count, out int lost);

    /// <summary>
    /// stereo is a raw pointer, so the buffer behind it must stay valid and fixed in memory for the
    /// whole call, sized for the frames value passed with it.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_read_master_capture")]
    internal static unsafe partial int EngineReadMasterCapture(EngineHandle engine, float* stereo, uint frames, out uint count, out int overflow);

    /// <summary>
    /// effects points to count NdEffectDesc values laid out one after another. Native code reads
    /// them through the pointer, so the managed struct layout has to match what it expects.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_effects")]
    internal static unsafe partial int TrackSetEffects(EngineHandle engine, ulong trackId, NdEffectDesc* effects, uint count);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_get_latency")]
    internal static unsafe partial int TrackGetLatency(EngineHandle engine, ulong trackId, out uint samples);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_get_path_latency")]
    internal static unsafe partial int TrackGetPathLatency(EngineHandle engine, ulong trackId, out uint samples);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_get_latency")]
    internal static unsafe partial int EngineGetLatency(EngineHandle engine, out uint samples);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_set_cv_timing")]
    internal static partial int EngineSetCvTiming(EngineHandle engine, int compensate, float offsetMs);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_set_record_offset")]
    internal static partial int EngineSetRecordOffset(EngineHandle engine, float offsetMs);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_get_cv_delay")]
    internal static partial uint EngineGetCvDelay(EngineHandle engine);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_set_scale")]
    internal static partial int EngineSetScale(EngineHandle engine, uint root, uint mask);

    /// <summary>
    /// from and to are marshalled as input arrays. count is passed separately from their lengths,
    /// so it should not exceed the length of either array.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_cv_set_calibration")]
    internal static unsafe partial int CvSetCalibration(
        EngineHandle engine, uint output, float[] from, float[] to, uint count);

    /// <summary>
    /// [Out] makes the generated stub carry native writes back into the caller's arrays, so both
    /// must be allocated before the call. count comes back as an out value.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_cv_get_calibration")]
    internal static unsafe partial int CvGetCalibration(
        EngineHandle engine, uint output, [Out] float[] from, [Out] float[] to, out uint count);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_cv_calibration_start")]
    internal static partial int CvCalibrationStart(EngineHandle engine, ulong trackId, uint slot);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_cv_calibration_cancel")]
    internal static partial int CvCalibrationCancel(EngineHandle engine, ulong trackId, uint slot);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_cv_calibration_status_get")]
    internal static unsafe partial int CvCalibrationStatus(
        EngineHandle engine, ulong trackId, uint slot, out NdCvCalibrationStatus status);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_external_ping_start")]
    internal static partial int ExternalPingStart(EngineHandle engine, ulong trackId, uint slot);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_external_ping_status")]
    internal static unsafe partial int ExternalPingStatus(
        EngineHandle engine, ulong trackId, uint slot, out NdExternalPing status);

    /// <summary>
    /// notes and velocities are passed as input byte arrays alongside count. noteFrames and
    /// slotFrames are handed to native code unchanged.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_cv_sampling_start")]
    internal static unsafe partial int CvSamplingStart(
        EngineHandle engine, ulong trackId, uint slot,
        byte[] notes, byte[] velocities, uint count, uint noteFrames, uint slotFrames);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_cv_sampling_status")]
    internal static unsafe partial int CvSamplingStatus(EngineHandle engine, ulong trackId, uint slot, out NdCvSampling status);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_cv_sampling_cancel")]
    internal static partial int CvSamplingCancel(EngineHandle engine, ulong trackId, uint slot);

    /// <summary>
    /// left and right are [Out] arrays that receive data for the requested frames. Each should
    /// therefore hold at least frames elements.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_cv_sampling_read")]
    internal static unsafe partial int CvSamplingRead(EngineHandle engine, ulong trackId, uint slot,
        [Out] float[] left, [Out] float[] right, uint frames);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_param_count")]
    internal static unsafe partial int DeviceParamCount(EngineHandle engine, ulong trackId, uint slot, out uint count);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_param_info")]
    internal static unsafe partial int DeviceParamInfo(EngineHandle engine, ulong trackId, uint slot, uint index, out NdParamInfo info);

    /// <summary>
    /// The caller owns buffer and states its size in capacity. size is returned separately as an
    /// out value.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_save_state")]
    internal static unsafe partial int DeviceSaveState(
        EngineHandle engine, ulong trackId, uint slot, byte* buffer, uint capacity, out uint size);

    /// <summary>
    /// data must point to at least size readable bytes for the duration of the call.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_load_state")]
    internal static unsafe partial int DeviceLoadState(EngineHandle engine, ulong trackId, uint slot, byte* data, uint size);

    /// <summary>
    /// envelope must address at least points floats. info is filled as an out struct in the same
    /// call.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_convolution_get_impulse")]
    internal static unsafe partial int ConvolutionGetImpulse(
        EngineHandle engine, ulong trackId, uint slot, out NdImpulseInfo info, float* envelope, uint points);

    /// <summary>
    /// Because no EngineHandle is passed, this call can be made without an engine instance.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_convolution_factory_get")]
    internal static unsafe partial int ConvolutionFactoryGet(uint index, out NdFactoryImpulse info);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_has_editor")]
    internal static partial int DeviceHasEditor(EngineHandle engine, ulong trackId, uint slot);

    /// <summary>
    /// parent is a native-sized integer passed through unchanged. width and height come back as out
    /// values.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_open_editor")]
    internal static unsafe partial int DeviceOpenEditor(
        EngineHandle engine, ulong trackId, uint slot, nint parent, out uint width, out uint height);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_close_editor")]
    internal static partial int DeviceCloseEditor(EngineHandle engine, ulong trackId, uint slot);
}
