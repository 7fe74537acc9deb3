/*
 * Declares the managed entry points into the native engine library alsafen_engine, one static
 * method per exported C symbol named in EntryPoint, with marshalling code produced by the
 * LibraryImport source generator at build time. AudioListOutputDevices and AudioConfigInit are the
 * only calls here that take no EngineHandle. All other calls need an engine first. The setters
 * return an int from the native side, while the CPU-load, CV-scale and CV-output getters return
 * their value directly. Array-taking methods pass a raw pointer plus an element count, so callers
 * must pin or stack-allocate the buffer and keep it valid for the duration of the call.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

/// <summary>Source-generated P/Invoke over the native engine C ABI.</summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// Flags such as enabled, mute, solo and arm cross the boundary as int rather than bool, so the
    /// generator needs no bool marshalling rule. Callers convert themselves, for example enabled ?
    /// 1 : 0.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_metronome_set")]
    internal static partial int MetronomeSet(EngineHandle engine, int enabled, float gain);

    /// <summary>
    /// The out parameter makes the generator pass the address of a caller-owned NdTransportState
    /// for native code to fill. Its layout must match the C struct field for field.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_transport_get_state")]
    internal static partial int TransportGetState(EngineHandle engine, out NdTransportState state);

    /// <summary>
    /// The count is in NdTrackDesc elements, not bytes, so a span of 4 descriptors passes 4.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_set_tracks")]
    internal static unsafe partial int EngineSetTracks(EngineHandle engine, NdTrackDesc* tracks, uint count);

    /// <summary>
    /// The source and destination are identified by the two ulong ids. The float level and the int
    /// preFader flag are forwarded unchanged.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_send")]
    internal static partial int TrackSetSend(
        EngineHandle engine,
        ulong trackId,
        ulong returnId,
        float level,
        int preFader);

    /// <summary>
    /// The lanes pointer and count follow the same element-count rule as EngineSetTracks, scoped to
    /// a single trackId.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_automation")]
    internal static unsafe partial int TrackSetAutomation(
        EngineHandle engine,
        ulong trackId,
        NdAutomationLane* lanes,
        uint count);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_clip_envelopes")]
    internal static unsafe partial int TrackSetClipEnvelopes(
        EngineHandle engine,
        ulong trackId,
        NdClipEnvelope* envelopes,
        uint count);

    /// <summary>
    /// A single automation entry is addressed by target, id and param together rather than by array
    /// position.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_automation_enabled")]
    internal static partial int TrackSetAutomationEnabled(
        EngineHandle engine,
        ulong trackId,
        uint target,
        ulong id,
        uint param,
        int enabled);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_analyzer")]
    internal static partial int TrackSetAnalyzer(EngineHandle engine, ulong trackId, int enabled);

    /// <summary>
    /// Both left and right must point at buffers of at least capacity floats. Read only the first
    /// count entries that come back.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_read_signal")]
    internal static unsafe partial int TrackReadSignal(
        EngineHandle engine,
        ulong trackId,
        float* left,
        float* right,
        uint capacity,
        out uint count);

    /// <summary>
    /// This is marked unsafe although it takes no pointer. The meter arrives through the out
    /// struct.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_read_meter")]
    internal static unsafe partial int TrackReadMeter(EngineHandle engine, ulong trackId, out NdMeter meter);

    /// <summary>
    /// The load comes back as a raw float with no separate status code, unlike the int-returning
    /// calls.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_get_cpu_load")]
    internal static partial float TrackGetCpuLoad(EngineHandle engine, ulong trackId);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_volume")]
    internal static partial int TrackSetVolume(EngineHandle engine, ulong trackId, float volume);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_pan")]
    internal static partial int TrackSetPan(EngineHandle engine, ulong trackId, float pan);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_mute")]
    internal static partial int TrackSetMute(EngineHandle engine, ulong trackId, int mute);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_solo")]
    internal static partial int TrackSetSolo(EngineHandle engine, ulong trackId, int solo);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_arm")]
    internal static partial int TrackSetArm(EngineHandle engine, ulong trackId, int arm);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_test_tone")]
    internal static partial int TrackSetTestTone(
        EngineHandle engine,
        ulong trackId,
        int enabled,
        float frequencyHz,
        float gain);

    /// <summary>
    /// No engine is needed to call this. It uses the same capacity-in, count-out pattern as
    /// TrackReadSignal, over an NdAudioDeviceInfo array.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_audio_list_output_devices")]
    internal static unsafe partial int AudioListOutputDevices(
        NdAudioDeviceInfo* devices,
        uint capacity,
        out uint count);

    /// <summary>
    /// This fills config in place without an engine handle, so a config can be prepared here and
    /// then handed to EngineAudioConfigure.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_audio_config_init")]
    internal static unsafe partial void AudioConfigInit(out NdAudioConfig config);

    /// <summary>
    /// Here in passes config by read-only reference, so native code receives a pointer to the
    /// caller's struct instead of a copy on the stack.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_audio_configure")]
    internal static unsafe partial int EngineAudioConfigure(
        EngineHandle engine,
        in NdAudioConfig config);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_audio_get_status")]
    internal static unsafe partial int EngineAudioGetStatus(
        EngineHandle engine,
        out NdAudioStatus status);

    /// <summary>
    /// The volts value is paired with EngineGetCvFullScale below, which reads the setting back as a
    /// plain float.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_set_cv_full_scale")]
    internal static partial int EngineSetCvFullScale(EngineHandle engine, float volts);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_get_cv_full_scale")]
    internal static partial float EngineGetCvFullScale(EngineHandle engine);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_get_cpu_load")]
    internal static partial float EngineGetCpuLoad(EngineHandle engine);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_cv_outputs")]
    internal static partial uint EngineCvOutputs(EngineHandle engine);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_notes")]
    internal static unsafe partial int TrackSetNotes(EngineHandle engine, ulong trackId, NdNote* notes, uint count);

    /// <summary>
    /// Notes and timed messages travel as two independent pointer/count pairs, and each count
    /// describes only its own array.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_midi")]
    internal static unsafe partial int TrackSetMidi(
        EngineHandle engine,
        ulong trackId,
        NdNote* notes,
        uint count,
        NdTimedMidi* messages,
        uint messageCount);

    /// <summary>
    /// This extends TrackSetMidi with a third pointer/count pair for NdNoteExpression entries.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_midi2")]
    internal static unsafe partial int TrackSetMidi2(
        EngineHandle engine,
        ulong trackId,
        NdNote* notes,
        uint count,
        NdTimedMidi* messages,
        uint messageCount,
        NdNoteExpression* expression,
        uint expressionCount);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_live_input")]
    internal static partial int TrackSetLiveInput(EngineHandle engine, ulong trackId, int enabled);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_midi_input_channel")]
    internal static partial int TrackSetMidiInputChannel(EngineHandle engine, ulong trackId, int channel);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_set_script_capture")]
    internal static partial int MidiSetScriptCapture(EngineHandle engine, int enabled);

    /// <summary>
    /// The status, data1 and data2 bytes follow the three-byte MIDI 1.0 channel message layout.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_forward_script")]
    internal static partial int MidiForwardScript(
        EngineHandle engine,
        byte status,
        byte data1,
        byte data2);

    /// <summary>
    /// This takes a pointer to one NdMidiMessage rather than separate bytes.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_forward_script_event")]
    internal static unsafe partial int MidiForwardScriptEvent(
        EngineHandle engine,
        NdMidiMessage* message);

    /// <summary>
    /// The number dropped is reported through the out uint.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_take_capture_overflow")]
    internal static unsafe partial int MidiTakeCaptureOverflow(
        EngineHandle engine,
        out uint dropped);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_send")]
    internal static partial int MidiSend(EngineHandle engine, byte status, byte data1, byte data2);

    /// <summary>
    /// This adds a kind byte and a 32-bit value alongside the three MIDI bytes that MidiSend
    /// carries.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_send_event")]
    internal static partial int MidiSendEvent(
        EngineHandle engine,
        byte kind,
        byte status,
        byte data1,
        byte data2,
        uint value);
}
