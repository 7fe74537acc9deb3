/*
 * Declares the managed entry points into the alsafen_engine native library for tempo maps, MIDI
 * capture and recording, device parameters and editor changes, clip launching, modulation,
 * sidechain and MIDI routing, and MIDI port listing. Each method is a LibraryImport partial whose
 * marshalling stub is produced at build time, so a call goes straight to the named export. Every
 * call takes the EngineHandle first and returns an int from the native side, which callers must
 * interpret. Bulk calls take a raw pointer plus a count or capacity, so the caller owns that
 * memory and must keep it pinned, or on the stack, until the call returns.
 */
using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

internal static unsafe partial class NativeMethods
{
    /// <summary>
    /// The points go across as a pointer and count, not an array, so the caller pins them with
    /// fixed or stackalloc. The enabled flag is an int because LibraryImport won't marshal bool
    /// without an explicit MarshalAs, so pass 0 or 1.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_transport_set_tempo_map")]
    internal static partial int TransportSetTempoMap(EngineHandle engine, NdTempoPoint* points, uint count, int enabled);

    /// <summary>
    /// The caller allocates capacity NdCapturedMidi slots at events, and the native side reports
    /// how many it wrote through count. For example, a 256-slot buffer means passing capacity 256
    /// and then reading only the first count entries. The capture state comes back in the same
    /// call.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_read_captured_midi")]
    internal static partial int EngineReadCapturedMidi(
        EngineHandle engine,
        NdCapturedMidi* events,
        uint capacity,
        out uint count,
        out NdMidiCaptureState state
    );

    /// <summary>
    /// The generation value comes back through the out parameter, separately from the int status.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_clear_captured_midi")]
    internal static partial int EngineClearCapturedMidi(EngineHandle engine, out ulong generation);

    /// <summary>
    /// Uses the same capacity and count fill as the captured-MIDI read, but with NdRecordedMidi
    /// entries and no state output.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_read_recorded_midi")]
    internal static partial int EngineReadRecordedMidi(
        EngineHandle engine,
        NdRecordedMidi* events,
        uint capacity,
        out uint count
    );

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_panic")]
    internal static partial int EnginePanic(EngineHandle engine);

    /// <summary>
    /// bypass is an int flag for the same marshalling reason as the tempo-map enable flag.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_set_bypass")]
    internal static partial int DeviceSetBypass(EngineHandle engine, ulong trackId, uint slot, int bypass);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_set_param")]
    internal static partial int DeviceSetParam(EngineHandle engine, ulong trackId, uint slot, uint index, float value);

    /// <summary>
    /// The instrument answer arrives in the out int, separately from the returned status, so both
    /// need checking.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_is_instrument")]
    internal static partial int DeviceIsInstrument(EngineHandle engine, ulong trackId, uint slot, out int instrument);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_get_param")]
    internal static partial int DeviceGetParam(EngineHandle engine, ulong trackId, uint slot, uint index, out float value);

    /// <summary>
    /// Uses the capacity and count fill again, addressed by track id and slot.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_read_editor_changes")]
    internal static partial int DeviceReadEditorChanges(EngineHandle engine, ulong trackId, uint slot, NdEditorParamChange* changes, uint capacity, out uint count);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_discard_editor_changes")]
    internal static partial int DeviceDiscardEditorChanges(EngineHandle engine, ulong trackId, uint slot);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_launcher_set_clip")]
    internal static partial int LauncherSetClip(EngineHandle engine, ulong trackId, uint slot, NdLauncherClip* clip);

    /// <summary>
    /// Unlike LauncherSetClip, slot here is a signed int, so the signature lets negative values
    /// through to the native side.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_launcher_launch")]
    internal static partial int LauncherLaunch(EngineHandle engine, ulong trackId, int slot, double quantizeBeats);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_launcher_launch_scene")]
    internal static partial int LauncherLaunchScene(EngineHandle engine, int slot, double quantizeBeats);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_launcher_launch_at")]
    internal static partial int LauncherLaunchAt(EngineHandle engine, ulong trackId, int slot, double beat);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_launcher_back_to_arrangement")]
    internal static partial int LauncherBackToArrangement(EngineHandle engine, ulong trackId);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_launcher_get_state")]
    internal static partial int LauncherGetState(EngineHandle engine, ulong trackId, out NdLauncherState state);

    /// <summary>
    /// The whole modulation list is passed as a pointer and count. The sidechain and MIDI-route
    /// setters below use the same shape.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_set_modulations")]
    internal static partial int EngineSetModulations(EngineHandle engine, NdModulation* modulations, uint count);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_set_sidechains")]
    internal static partial int EngineSetSidechains(EngineHandle engine, NdSidechain* sidechains, uint count);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_set_midi_routes")]
    internal static partial int EngineSetMidiRoutes(EngineHandle engine, NdMidiRoute* routes, uint count);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_set_modulation_depth")]
    internal static partial int EngineSetModulationDepth(EngineHandle engine, ulong id, float depth);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_get_modulation")]
    internal static partial int DeviceGetModulation(EngineHandle engine, ulong trackId, uint slot, out float value);

    /// <summary>
    /// Differs from DeviceGetModulation only by the extra output index.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_get_modulation_output")]
    internal static partial int DeviceGetModulationOutput(EngineHandle engine, ulong trackId, uint slot, uint output, out float value);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_set_macro_range")]
    internal static partial int EngineSetMacroRange(EngineHandle engine, ulong id, float min, float max);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_get_modulator_phase")]
    internal static partial int DeviceGetModulatorPhase(EngineHandle engine, ulong trackId, uint slot, out float value);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_device_get_modulated_param")]
    internal static partial int DeviceGetModulatedParam(EngineHandle engine, ulong trackId, uint slot, uint index, out float value);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_close_outputs")]
    internal static partial int MidiCloseOutputs(EngineHandle engine);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_set_extended_capture")]
    internal static partial int MidiSetExtendedCapture(EngineHandle engine, int enabled);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_clear_extended_input")]
    internal static partial int MidiClearExtendedInput(EngineHandle engine);

    /// <summary>
    /// The dropped count is returned through out, apart from the status.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_take_extended_overflow")]
    internal static partial int MidiTakeExtendedOverflow(EngineHandle engine, out uint dropped);

    /// <summary>
    /// Reads into a caller buffer of capacity NdMidiExtendedMessage entries, and only the first
    /// count entries are valid afterwards.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_read_extended_input")]
    internal static partial int MidiReadExtendedInput(
        EngineHandle engine,
        NdMidiExtendedMessage* messages,
        uint capacity,
        out uint count);

    /// <summary>
    /// Output ports are listed with the capacity and count fill, and the inputs listing below
    /// follows the same pattern.
    /// </summary>
    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_list_outputs")]
    internal static partial int MidiListOutputs(
        EngineHandle engine,
        NdMidiOutputInfo* outputs,
        uint capacity,
        out uint count);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_list_inputs")]
    internal static partial int MidiListInputs(
        EngineHandle engine,
        NdMidiInputInfo* inputs,
        uint capacity,
        out uint count);
}
