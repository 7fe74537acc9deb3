using System.Runtime.InteropServices;

namespace AlsaFen.Engine.Interop;

internal static partial class NativeMethods
{
    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_refresh_inputs")]
    internal static partial int MidiRefreshInputs(EngineHandle engine);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_read_input")]
    internal static unsafe partial int MidiReadInput(EngineHandle engine, NdMidiMessage* messages, uint capacity, out uint count);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_set_system_capture")]
    internal static partial int MidiSetSystemCapture(EngineHandle engine, int enabled);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_clear_system_input")]
    internal static partial int MidiClearSystemInput(EngineHandle engine);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_take_system_overflow")]
    internal static unsafe partial int MidiTakeSystemOverflow(EngineHandle engine, out uint dropped);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_read_system_input")]
    internal static unsafe partial int MidiReadSystemInput(EngineHandle engine, NdMidiSystemMessage* messages, uint capacity, out uint count);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_set_mapped")]
    internal static unsafe partial int MidiSetMapped(EngineHandle engine, NdMidiSource* sources, uint count);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_drum_synth_preview")]
    internal static unsafe partial int DrumSynthPreview(uint model, float transpose, float decay, float color, float amount, double sampleRate, [Out] float[] samples, uint frames);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_preview_start")]
    internal static partial int PreviewStart(EngineHandle engine, ulong sampleId, float gain);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_preview_stop")]
    internal static partial int PreviewStop(EngineHandle engine);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_preview_set_loop")]
    internal static partial int PreviewSetLoop(EngineHandle engine, int loop);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_preview_playing")]
    internal static unsafe partial int PreviewPlaying(EngineHandle engine, out int playing);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_preview_start_at")]
    internal static partial int PreviewStartAt(EngineHandle engine, ulong sampleId, float gain, double startSeconds);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_get_cv_volts")]
    internal static unsafe partial int GetCvVolts(EngineHandle engine, float* outputs, uint outputCapacity, out uint outputCount, float* inputs, uint inputCapacity, out uint inputCount);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_preview_position")]
    internal static unsafe partial int PreviewPosition(EngineHandle engine, out double position);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_midi_inject")]
    internal static partial int MidiInject(EngineHandle engine, byte status, byte data1, byte data2);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_sample_create_edited")]
    internal static unsafe partial int SampleCreateEdited(EngineHandle engine, ulong baseSampleId, NdSampleEdit* edits, uint count, out ulong sampleId);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_sample_release")]
    internal static partial int SampleRelease(EngineHandle engine, ulong sampleId);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_sample_get_info")]
    internal static unsafe partial int SampleGetInfo(EngineHandle engine, ulong sampleId, out NdSampleInfo info);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_sample_peak_level")]
    internal static unsafe partial int SamplePeakLevel(EngineHandle engine, ulong sampleId, uint level, out uint blockSize, out ulong blockCount);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_sample_read_peaks")]
    internal static unsafe partial int SampleReadPeaks(EngineHandle engine, ulong sampleId, uint channel, uint level, ulong start, uint count, float* min, float* max, float* rms, out uint read);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_sample_read_frames")]
    internal static unsafe partial int SampleReadFrames(EngineHandle engine, ulong sampleId, uint channel, ulong start, uint count, float* output, out uint read);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_audio_clips")]
    internal static unsafe partial int TrackSetAudioClips(EngineHandle engine, ulong trackId, NdAudioClip* clips, uint count);
    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_render_input")]
    internal static unsafe partial int EngineRenderInput(EngineHandle engine, float* input, uint inputChannels, float* output, uint frames);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_audio_input")]
    internal static partial int TrackSetAudioInput(EngineHandle engine, ulong trackId, int firstChannel, int channels);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_set_tuning")]
    internal static unsafe partial int EngineSetTuning(EngineHandle engine, double* pitches, uint count);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_tuning_retune")]
    internal static partial int TrackSetTuningRetune(EngineHandle engine, ulong trackId, int mode, double bendRange);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_track_set_monitor")]
    internal static partial int TrackSetMonitor(EngineHandle engine, ulong trackId, int mode);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_modular_read_levels")]
    internal static unsafe partial int ModularReadLevels(EngineHandle engine, ulong trackId, uint slot, uint* ids, uint* ports, float* levels, uint capacity, out uint count);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_modular_catalog")]
    internal static unsafe partial int ModularCatalog(byte* buffer, uint capacity, out uint size);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_set_punch")]
    internal static partial int EngineSetPunch(EngineHandle engine, int punchIn, int punchOut, double start, double end);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_set_loop_take_recording")]
    internal static partial int EngineSetLoopTakeRecording(EngineHandle engine, int enabled);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_read_recorded_takes")]
    internal static unsafe partial int EngineReadRecordedTakes(EngineHandle engine, NdRecordedTake* takes, uint capacity, out uint count);

    [LibraryImport("alsafen_engine", EntryPoint = "nd_engine_pending_takes")]
    internal static unsafe partial int EnginePendingTakes(EngineHandle engine, out uint count);
}
