/*
 * Declares the entry points into the native library named by Library, using source-generated
 * LibraryImport stubs grouped into engine lifetime and render, audio device, transport, tracks and
 * devices, MIDI ports and DJ decks. Most of them return an int that the AudioEngine wrappers pass
 * to Check as a status code. A few instead return a value directly or return nothing. Every call
 * except the device-type queries, FxLinkOpen, HandsSetCamera and EngineConfigInit takes the
 * EngineHandle of one engine. Overloads that take raw pointers are unsafe, and the caller must
 * keep the memory pinned until the call returns.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

/// <summary>
/// Engine lifetime, render, transport, MIDI port, device-type, sample and DJ entry points. Every
/// string argument crosses as zero-terminated UTF-8.
/// </summary>
internal static partial class NativeMethods
{
    // --- Engine lifetime and render ------------------------------------------
    /// <summary>
    /// Fills config with the native defaults, StructSize included.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_config_init")]
    internal static partial void EngineConfigInit(out NdEngineConfig config);

    /// <summary>
    /// The config goes in by read-only reference, and the new engine comes back through the out
    /// handle.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_create")]
    internal static partial int EngineCreate(in NdEngineConfig config, out EngineHandle engine);

    /// <summary>
    /// Returns the channel count directly rather than a status; EngineRender and EngineRenderTrack
    /// size their buffers from it.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_output_channels")]
    internal static partial uint EngineOutputChannels(EngineHandle engine);

    /// <summary>
    /// Returns the rate directly, with no status to check.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_sample_rate")]
    internal static partial uint EngineSampleRate(EngineHandle engine);

    /// <summary>
    /// Flags cross as int rather than bool throughout this class, because LibraryImport does not
    /// marshal bool without an explicit attribute.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_set_offline_rendering")]
    internal static partial int EngineSetOfflineRendering(EngineHandle engine, int offline);

    /// <summary>
    /// The tone's frequency in Hz and its gain go across as floats.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_set_test_tone")]
    internal static partial int EngineSetTestTone(EngineHandle engine, int enabled, float frequencyHz, float gain);

    /// <summary>
    /// output holds frames times the engine's output channel count floats, interleaved.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_render")]
    internal static unsafe partial int EngineRender(EngineHandle engine, float* output, uint frames);

    /// <summary>
    /// master holds frames times the output channel count floats; stereo holds frames times two.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_render_track")]
    internal static unsafe partial int EngineRenderTrack(EngineHandle engine, ulong trackId, float* master, float* stereo, uint frames);

    /// <summary>
    /// stems[i] is the stereo block (frames times two floats) of trackIds[i].
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_render_stems")]
    internal static unsafe partial int EngineRenderStems(EngineHandle engine, ulong* trackIds, float** stems, uint count, int postFader, float* master, uint frames);

    /// <summary>
    /// Returns nothing, so there is no status to check.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_idle")]
    internal static partial void EngineIdle(EngineHandle engine);

    /// <summary>
    /// The generated stub copies the path into a temporary UTF-8 buffer that lives only for the
    /// call.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_set_record_folder", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int EngineSetRecordFolder(EngineHandle engine, string path);

    // --- Audio device -----------------------------------------------------------
    [LibraryImport(Library, EntryPoint = "nd_engine_audio_start")]
    internal static partial int EngineAudioStart(EngineHandle engine);

    /// <summary>
    /// Stopping takes no arguments beyond the engine.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_audio_stop")]
    internal static partial int EngineAudioStop(EngineHandle engine);

    /// <summary>
    /// The running state comes back as an int rather than a bool, for the marshalling reason given
    /// above.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_audio_is_running")]
    internal static partial int EngineAudioIsRunning(EngineHandle engine);

    /// <summary>
    /// The worker count crosses as uint, so the caller must convert and range-check it first.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_set_audio_threads")]
    internal static partial int EngineSetAudioThreads(EngineHandle engine, uint workers);

    /// <summary>
    /// Returns the current worker count directly.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_get_audio_threads")]
    internal static partial uint EngineGetAudioThreads(EngineHandle engine);

    /// <summary>
    /// Returns the miss counter directly as a 64-bit value.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_get_stream_misses")]
    internal static partial ulong EngineGetStreamMisses(EngineHandle engine);

    /// <summary>
    /// Returns the device-event generation; deviceEvent is the latest AudioDeviceEvent value.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_engine_audio_device_events")]
    internal static partial uint EngineAudioDeviceEvents(EngineHandle engine, out int deviceEvent);

    // --- Transport --------------------------------------------------------------
    [LibraryImport(Library, EntryPoint = "nd_transport_play")]
    internal static partial int TransportPlay(EngineHandle engine);

    /// <summary>
    /// Stop takes no position; locating is a separate call.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_transport_stop")]
    internal static partial int TransportStop(EngineHandle engine);

    /// <summary>
    /// The position is given in beats as a double.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_transport_locate")]
    internal static partial int TransportLocate(EngineHandle engine, double beat);

    /// <summary>
    /// The tempo goes across as beats per minute in a double.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_transport_set_tempo")]
    internal static partial int TransportSetTempo(EngineHandle engine, double bpm);

    /// <summary>
    /// Both parts of the signature cross as uint, so negative values must be handled by the caller.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_transport_set_time_signature")]
    internal static partial int TransportSetTimeSignature(EngineHandle engine, uint numerator, uint denominator);

    /// <summary>
    /// The start and end beats go across even when enabled is 0.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_transport_set_loop")]
    internal static partial int TransportSetLoop(EngineHandle engine, int enabled, double start, double end);

    /// <summary>
    /// The skip flag is an int, like the other flags here.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_transport_set_loop_skip")]
    internal static partial int TransportSetLoopSkip(EngineHandle engine, int skip);

    /// <summary>
    /// The enabled flag is an int.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_transport_set_record")]
    internal static partial int TransportSetRecord(EngineHandle engine, int enabled);

    /// <summary>
    /// Count-in length in bars, as uint.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_transport_set_count_in")]
    internal static partial int TransportSetCountIn(EngineHandle engine, uint bars);

    // --- Tracks, samples and devices ---------------------------------------------
    [LibraryImport(Library, EntryPoint = "nd_track_set_instrument", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int TrackSetInstrument(EngineHandle engine, ulong trackId, string typeId);

    /// <summary>
    /// sourceId names a MIDI input port, in the same form as the Id field of the listed inputs.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_track_set_midi_input_port", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int TrackSetMidiInputPort(EngineHandle engine, ulong trackId, string sourceId);

    /// <summary>
    /// Renders the range from startBeat to endBeat, plus tailSeconds of tail, to the file at path.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_track_bounce", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int TrackBounce(EngineHandle engine, ulong trackId, double startBeat, double endBeat, double tailSeconds, string path);

    /// <summary>
    /// The new sample's ID comes back through sampleId.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_sample_load", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int SampleLoad(EngineHandle engine, string path, out ulong sampleId);

    /// <summary>
    /// Loads into the track's sampler by path, with no slot index.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_sampler_load_file", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int SamplerLoadFile(EngineHandle engine, ulong trackId, string path);

    /// <summary>
    /// pad crosses as uint, so callers must convert and check it first.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_drum_rack_load_pad", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int DrumRackLoadPad(EngineHandle engine, ulong trackId, uint pad, string path);

    /// <summary>
    /// slot is the track's effect slot as a uint, as in the checked conversions the AudioEngine
    /// wrappers make.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_device_load_sample", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int DeviceLoadSample(EngineHandle engine, ulong trackId, uint slot, string path);

    /// <summary>
    /// Needs both the slot and the pad.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_device_load_pad_sample", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int DeviceLoadPadSample(EngineHandle engine, ulong trackId, uint slot, uint pad, string path);

    /// <summary>
    /// Takes no engine handle: the question is asked of the type ID alone.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_device_type_accepts_sidechain", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int DeviceTypeAcceptsSidechain(string typeId);

    /// <summary>
    /// The count comes back through out, and the int is the status.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_device_type_param_count", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int DeviceTypeParamCount(string typeId, out uint count);

    /// <summary>
    /// Fetches one parameter's description by index into an NdParamInfo.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_device_type_param_info", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int DeviceTypeParamInfo(string typeId, uint index, out NdParamInfo info);

    /// <summary>
    /// A null label buffer with zero capacity asks only for the label count.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_device_type_param_enum_label", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int DeviceTypeParamEnumLabel(string typeId, uint param, uint index, byte* label, uint capacity, out uint count);

    /// <summary>
    /// The native window handle comes back as an nint through window.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_editor_window_open", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int EditorWindowOpen(EngineHandle engine, ulong trackId, uint slot, string title, out nint window);

    /// <summary>
    /// Same signature as EditorWindowOpen, so the two can be used interchangeably.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_editor_window_open_hidden", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int EditorWindowOpenHidden(EngineHandle engine, ulong trackId, uint slot, string title, out nint window);

    /// <summary>
    /// parameters describe the proxy's controls for the call only; linkPath is null for an
    /// in-process proxy.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_fx_proxy_create", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int FxProxyCreate(EngineHandle engine, string typeId, NdParamInfo* parameters, uint count,
        uint workerLatency, string? linkPath, int instrument, uint quantum, uint pipeline, out ulong token);

    /// <summary>
    /// Needs no engine. The negotiated quantum and the link handle both come back through out
    /// parameters.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_fx_link_open", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int FxLinkOpen(string path, uint parameterCount, double sampleRate, out uint quantum, out nint link);

    /// <summary>
    /// Takes no engine handle, only the camera ID.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_hands_set_camera", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int HandsSetCamera(string id);

    // --- MIDI ports -------------------------------------------------------------
    [LibraryImport(Library, EntryPoint = "nd_midi_inject_ump", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int MidiInjectUmp(EngineHandle engine, string sourceId, uint* words, uint count);

    /// <summary>
    /// Injects one short message as a status byte and two data bytes, tagged with sourceId.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_midi_inject_from", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int MidiInjectFrom(EngineHandle engine, string sourceId, byte status, byte data1, byte data2);

    /// <summary>
    /// The bytes must stay pinned for the call, and count is their length.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_midi_inject_system", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int MidiInjectSystem(EngineHandle engine, string sourceId, byte group, byte* bytes, uint count);

    /// <summary>
    /// Carries kind, group and streamId alongside the payload, matching the fields of the extended
    /// input messages.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_midi_inject_extended", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int MidiInjectExtended(EngineHandle engine, string sourceId, byte kind, byte group, byte streamId, byte* bytes, uint count);

    /// <summary>
    /// destinationId picks the output port, and bytes and count give the message.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_midi_send_sysex", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int MidiSendSysEx(EngineHandle engine, string destinationId, byte* bytes, uint count);

    /// <summary>
    /// Adds a group and a stream ID to the payload, unlike MidiSendSysEx.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_midi_send_sysex8", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int MidiSendSysEx8(EngineHandle engine, string outputId, byte group, byte streamId, byte* bytes, uint count);

    /// <summary>
    /// Sends raw short-message bytes, with count giving their length.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_midi_send_short", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int MidiSendShort(EngineHandle engine, string destinationId, byte* bytes, uint count);

    /// <summary>
    /// words holds 32-bit Universal MIDI Packet words, and count counts words, not bytes.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_midi_send_midi2", StringMarshalling = StringMarshalling.Utf8)]
    internal static unsafe partial int MidiSendMidi2(EngineHandle engine, string outputId, uint* words, uint count);

    /// <summary>
    /// An empty destination turns the beat clock off.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_midi_set_clock_output", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int MidiSetClockOutput(EngineHandle engine, string destinationId);

    /// <summary>
    /// Enabling crosses as an int flag, per port.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_midi_set_input_enabled", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int MidiSetInputEnabled(EngineHandle engine, string sourceId, int enabled);

    /// <summary>
    /// Isolation is also set per source ID.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_midi_set_input_isolated", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int MidiSetInputIsolated(EngineHandle engine, string sourceId, int isolated);

    /// <summary>
    /// An empty source ID releases every source.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_midi_release_input_source", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int MidiReleaseInputSource(EngineHandle engine, string sourceId);

    /// <summary>
    /// Sets the connected state of the port named by sourceId.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_midi_set_virtual_input_connected", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int MidiSetVirtualInputConnected(EngineHandle engine, string sourceId, int connected);

    // --- DJ decks -----------------------------------------------------------------
    [LibraryImport(Library, EntryPoint = "nd_dj_seek")]
    internal static partial int DjSeek(EngineHandle engine, uint deck, double beat);

    /// <summary>
    /// The loop start and end beats go across even when enabled is 0.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_dj_loop")]
    internal static partial int DjLoop(EngineHandle engine, uint deck, int enabled, double start, double end);

    /// <summary>
    /// Like DjLoop, plus an int flag for quantizing.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_dj_loop_quantized")]
    internal static partial int DjLoopQuantized(EngineHandle engine, uint deck, int enabled, double start, double end, int quantized);

    /// <summary>
    /// Sets one deck's volume, trim and three EQ bands as floats; cue is an int flag.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_dj_mix")]
    internal static partial int DjMix(EngineHandle engine, uint deck, float volume, float trim, float low, float mid, float high, int cue);

    /// <summary>
    /// Applies to the whole mixer, so no deck is given.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_dj_crossfade")]
    internal static partial int DjCrossfade(EngineHandle engine, float value);

    /// <summary>
    /// Headphone mix and gain, with no deck index.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_dj_phones")]
    internal static partial int DjPhones(EngineHandle engine, float mix, float gain);

    /// <summary>
    /// Jumps to the beat given, quantized when the flag is nonzero.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_dj_jump")]
    internal static partial int DjJump(EngineHandle engine, uint deck, double beat, int quantized);

    /// <summary>
    /// markers holds count (time, bpm) pairs, interleaved.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_dj_grid_markers")]
    internal static unsafe partial int DjGridMarkers(EngineHandle engine, uint deck, double* markers, uint count);

    /// <summary>
    /// Sets the filter position for one deck.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_dj_filter")]
    internal static partial int DjFilter(EngineHandle engine, uint deck, float position);

    /// <summary>
    /// The effect type crosses as a plain int.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_dj_fx")]
    internal static partial int DjFx(EngineHandle engine, uint deck, int type, float wet, float amount);

    /// <summary>
    /// The deck's state is copied out into an NdDjState struct.
    /// </summary>
    [LibraryImport(Library, EntryPoint = "nd_dj_state")]
    internal static partial int DjState(EngineHandle engine, uint deck, out NdDjState state);
}
