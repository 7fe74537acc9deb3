/*
 * alsafen_engine.h - PLAIN STAND-IN of the native AlsaFen engine, NOT the real engine.
 *
 * The real native engine (renderer, device host, plug-in host) is not part of this repository.
 * This stand-in exports every entry point that 003_AlsaFenEngine/src/Interop/NativeMethods*.cs
 * declares, with the same struct layouts, so that the managed engine wrapper, Core, the app and
 * the tests can run. Its behaviour is deliberately plain: it keeps per-engine state, setters store
 * and getters return what was stored, WAV samples are read into memory and the render call mixes
 * the audio clips of the tracks it was given (position, clip gain, fades, track volume, pan, mute
 * and solo), launched clips, playing DJ decks, the test tone and sample preview, and advances the
 * transport while playing. It lists the built-in device types with their parameters (devices.c),
 * the Modular catalogue (modular.c) and one output device with one stereo input carrying
 * silence; it keeps played MIDI, the master capture and recorded takes. There are no real audio
 * or MIDI ports, no plug-ins, no DSP (devices pass audio through) and no analysis.
 *
 * The struct layouts below mirror the C# structs (LP64: x86-64 and arm64); the static asserts
 * check every size and field offset against the managed layout.
 */
#ifndef ALSAFEN_ENGINE_STANDIN_H
#define ALSAFEN_ENGINE_STANDIN_H

#include <stddef.h>
#include <stdint.h>

#define ND_API_VERSION 97u

/* Result codes, as EngineResult in 003_AlsaFenEngine/src/EngineResult.cs. */
enum {
    ND_OK = 0,
    ND_INVALID_ARGUMENT = -1,
    ND_OUT_OF_MEMORY = -2,
    ND_DEVICE = -3,
    ND_STATE = -4,
    ND_UNSUPPORTED = -5,
    ND_INTERNAL = -6,
    ND_STALE = -7,
    ND_MISSING = -8,
};

#if defined(__GNUC__)
#define ND_EXPORT __attribute__((visibility("default")))
#else
#define ND_EXPORT
#endif

#if defined(__GNUC__)
#define ND_HIDDEN __attribute__((visibility("hidden")))
#else
#define ND_HIDDEN
#endif

#define ND_CHECK_SIZE(type, size) _Static_assert(sizeof(type) == (size), "size of " #type)
#define ND_CHECK_OFFSET(type, field, offset) _Static_assert(offsetof(type, field) == (offset), "offset of " #type "." #field)

typedef struct nd_engine nd_engine;

/* ---- Struct layouts shared with the C# side (generated from the managed structs) ---------- */

typedef struct FxMidiEvent FxMidiEvent;
typedef struct NdAudioClip NdAudioClip;
typedef struct NdAudioConfig NdAudioConfig;
typedef struct NdAudioDeviceInfo NdAudioDeviceInfo;
typedef struct NdAudioStatus NdAudioStatus;
typedef struct NdAutomationLane NdAutomationLane;
typedef struct NdAutomationPoint NdAutomationPoint;
typedef struct NdCapturedMidi NdCapturedMidi;
typedef struct NdClipEnvelope NdClipEnvelope;
typedef struct NdClipGainPoint NdClipGainPoint;
typedef struct NdClipPitchPoint NdClipPitchPoint;
typedef struct NdClipSend NdClipSend;
typedef struct NdCvCalibrationStatus NdCvCalibrationStatus;
typedef struct NdCvSampling NdCvSampling;
typedef struct NdDjState NdDjState;
typedef struct NdEditorParamChange NdEditorParamChange;
typedef struct NdEffectDesc NdEffectDesc;
typedef struct NdEngineConfig NdEngineConfig;
typedef struct NdExternalPing NdExternalPing;
typedef struct NdFactoryImpulse NdFactoryImpulse;
typedef struct NdFxProxyFrame NdFxProxyFrame;
typedef struct NdFxProxyStatus NdFxProxyStatus;
typedef struct NdHand NdHand;
typedef struct NdHandFrame NdHandFrame;
typedef struct NdImpulseInfo NdImpulseInfo;
typedef struct NdLauncherClip NdLauncherClip;
typedef struct NdLauncherState NdLauncherState;
typedef struct NdLooperLoop NdLooperLoop;
typedef struct NdMatchEqStatus NdMatchEqStatus;
typedef struct NdMeter NdMeter;
typedef struct NdMidiCaptureState NdMidiCaptureState;
typedef struct NdMidiExtendedMessage NdMidiExtendedMessage;
typedef struct NdMidiInputInfo NdMidiInputInfo;
typedef struct NdMidiMessage NdMidiMessage;
typedef struct NdMidiOutputInfo NdMidiOutputInfo;
typedef struct NdMidiRoute NdMidiRoute;
typedef struct NdMidiSource NdMidiSource;
typedef struct NdMidiSystemMessage NdMidiSystemMessage;
typedef struct NdModulation NdModulation;
typedef struct NdNote NdNote;
typedef struct NdNoteExpression NdNoteExpression;
typedef struct NdParamInfo NdParamInfo;
typedef struct NdRecordedMidi NdRecordedMidi;
typedef struct NdRecordedTake NdRecordedTake;
typedef struct NdRoomEqMeasure NdRoomEqMeasure;
typedef struct NdRoomEqSummary NdRoomEqSummary;
typedef struct NdSampleEdit NdSampleEdit;
typedef struct NdSampleInfo NdSampleInfo;
typedef struct NdSidechain NdSidechain;
typedef struct NdTakeTimePoint NdTakeTimePoint;
typedef struct NdTempoPoint NdTempoPoint;
typedef struct NdTimedMidi NdTimedMidi;
typedef struct NdTrackDesc NdTrackDesc;
typedef struct NdTransportState NdTransportState;
typedef struct NdWarpMarker NdWarpMarker;

struct FxMidiEvent {
    uint32_t Offset;
    uint8_t Status;
    uint8_t Data1;
    uint8_t Data2;
    uint8_t Kind;
    uint32_t Value;
};
ND_CHECK_SIZE(FxMidiEvent, 12);
ND_CHECK_OFFSET(FxMidiEvent, Offset, 0);
ND_CHECK_OFFSET(FxMidiEvent, Status, 4);
ND_CHECK_OFFSET(FxMidiEvent, Data1, 5);
ND_CHECK_OFFSET(FxMidiEvent, Data2, 6);
ND_CHECK_OFFSET(FxMidiEvent, Kind, 7);
ND_CHECK_OFFSET(FxMidiEvent, Value, 8);

struct NdAudioClip {
    uint64_t SampleId;
    double Start;
    double Length;
    double SourceStart;
    double FadeIn;
    double FadeOut;
    float Gain;
    int32_t Reverse;
    int32_t Warp;
    uint32_t WarpMarkerCount;
    intptr_t WarpMarkers;
    uint32_t GainPointCount;
    intptr_t GainPoints;
    double PitchSemitones;
    uint32_t Repitch;
    uint32_t PitchPointCount;
    intptr_t PitchPoints;
    double SourceSpanSeconds;
    uint32_t FadeInShape;
    uint32_t FadeOutShape;
    double FadeInCurve;
    double FadeOutCurve;
    uint32_t Formant;
    uint32_t ReservedFormant;
    double FormantBaseHz;
    uint32_t WarpMode;
    uint32_t BeatsLoop;
    double BeatsPreserve;
    double BeatsEnvelope;
    uint32_t HitpointCount;
    uint32_t ReservedBeats;
    intptr_t Hitpoints;
};
ND_CHECK_SIZE(NdAudioClip, 200);
ND_CHECK_OFFSET(NdAudioClip, SampleId, 0);
ND_CHECK_OFFSET(NdAudioClip, Start, 8);
ND_CHECK_OFFSET(NdAudioClip, Length, 16);
ND_CHECK_OFFSET(NdAudioClip, SourceStart, 24);
ND_CHECK_OFFSET(NdAudioClip, FadeIn, 32);
ND_CHECK_OFFSET(NdAudioClip, FadeOut, 40);
ND_CHECK_OFFSET(NdAudioClip, Gain, 48);
ND_CHECK_OFFSET(NdAudioClip, Reverse, 52);
ND_CHECK_OFFSET(NdAudioClip, Warp, 56);
ND_CHECK_OFFSET(NdAudioClip, WarpMarkerCount, 60);
ND_CHECK_OFFSET(NdAudioClip, WarpMarkers, 64);
ND_CHECK_OFFSET(NdAudioClip, GainPointCount, 72);
ND_CHECK_OFFSET(NdAudioClip, GainPoints, 80);
ND_CHECK_OFFSET(NdAudioClip, PitchSemitones, 88);
ND_CHECK_OFFSET(NdAudioClip, Repitch, 96);
ND_CHECK_OFFSET(NdAudioClip, PitchPointCount, 100);
ND_CHECK_OFFSET(NdAudioClip, PitchPoints, 104);
ND_CHECK_OFFSET(NdAudioClip, SourceSpanSeconds, 112);
ND_CHECK_OFFSET(NdAudioClip, FadeInShape, 120);
ND_CHECK_OFFSET(NdAudioClip, FadeOutShape, 124);
ND_CHECK_OFFSET(NdAudioClip, FadeInCurve, 128);
ND_CHECK_OFFSET(NdAudioClip, FadeOutCurve, 136);
ND_CHECK_OFFSET(NdAudioClip, Formant, 144);
ND_CHECK_OFFSET(NdAudioClip, ReservedFormant, 148);
ND_CHECK_OFFSET(NdAudioClip, FormantBaseHz, 152);
ND_CHECK_OFFSET(NdAudioClip, WarpMode, 160);
ND_CHECK_OFFSET(NdAudioClip, BeatsLoop, 164);
ND_CHECK_OFFSET(NdAudioClip, BeatsPreserve, 168);
ND_CHECK_OFFSET(NdAudioClip, BeatsEnvelope, 176);
ND_CHECK_OFFSET(NdAudioClip, HitpointCount, 184);
ND_CHECK_OFFSET(NdAudioClip, ReservedBeats, 188);
ND_CHECK_OFFSET(NdAudioClip, Hitpoints, 192);

struct NdAudioConfig {
    uint32_t StructSize;
    uint32_t SampleRate;
    uint32_t BufferSize;
    uint32_t InputChannels;
    uint8_t DeviceId[256];
    uint32_t OutputChannels;
};
ND_CHECK_SIZE(NdAudioConfig, 276);
ND_CHECK_OFFSET(NdAudioConfig, StructSize, 0);
ND_CHECK_OFFSET(NdAudioConfig, SampleRate, 4);
ND_CHECK_OFFSET(NdAudioConfig, BufferSize, 8);
ND_CHECK_OFFSET(NdAudioConfig, InputChannels, 12);
ND_CHECK_OFFSET(NdAudioConfig, DeviceId, 16);
ND_CHECK_OFFSET(NdAudioConfig, OutputChannels, 272);

struct NdAudioDeviceInfo {
    uint8_t Id[256];
    uint8_t Name[256];
    uint32_t OutputChannels;
    uint32_t InputChannels;
    uint32_t CurrentSampleRate;
    int32_t IsDefault;
    uint32_t SampleRateCount;
    uint32_t SampleRates[16];
};
ND_CHECK_SIZE(NdAudioDeviceInfo, 596);
ND_CHECK_OFFSET(NdAudioDeviceInfo, Id, 0);
ND_CHECK_OFFSET(NdAudioDeviceInfo, Name, 256);
ND_CHECK_OFFSET(NdAudioDeviceInfo, OutputChannels, 512);
ND_CHECK_OFFSET(NdAudioDeviceInfo, InputChannels, 516);
ND_CHECK_OFFSET(NdAudioDeviceInfo, CurrentSampleRate, 520);
ND_CHECK_OFFSET(NdAudioDeviceInfo, IsDefault, 524);
ND_CHECK_OFFSET(NdAudioDeviceInfo, SampleRateCount, 528);
ND_CHECK_OFFSET(NdAudioDeviceInfo, SampleRates, 532);

struct NdAudioStatus {
    int32_t Running;
    uint32_t SampleRate;
    uint32_t BufferSize;
    uint32_t RequestedBufferSize;
    uint32_t InputChannels;
    uint32_t Latency;
    uint8_t DeviceId[256];
    uint8_t DeviceName[256];
    uint32_t OutputChannels;
};
ND_CHECK_SIZE(NdAudioStatus, 540);
ND_CHECK_OFFSET(NdAudioStatus, Running, 0);
ND_CHECK_OFFSET(NdAudioStatus, SampleRate, 4);
ND_CHECK_OFFSET(NdAudioStatus, BufferSize, 8);
ND_CHECK_OFFSET(NdAudioStatus, RequestedBufferSize, 12);
ND_CHECK_OFFSET(NdAudioStatus, InputChannels, 16);
ND_CHECK_OFFSET(NdAudioStatus, Latency, 20);
ND_CHECK_OFFSET(NdAudioStatus, DeviceId, 24);
ND_CHECK_OFFSET(NdAudioStatus, DeviceName, 280);
ND_CHECK_OFFSET(NdAudioStatus, OutputChannels, 536);

struct NdAutomationLane {
    uint32_t Target;
    uint32_t Param;
    uint64_t Id;
    NdAutomationPoint* Points;
    uint32_t PointCount;
    int32_t Enabled;
};
ND_CHECK_SIZE(NdAutomationLane, 32);
ND_CHECK_OFFSET(NdAutomationLane, Target, 0);
ND_CHECK_OFFSET(NdAutomationLane, Param, 4);
ND_CHECK_OFFSET(NdAutomationLane, Id, 8);
ND_CHECK_OFFSET(NdAutomationLane, Points, 16);
ND_CHECK_OFFSET(NdAutomationLane, PointCount, 24);
ND_CHECK_OFFSET(NdAutomationLane, Enabled, 28);

struct NdAutomationPoint {
    double Beat;
    float Value;
    float Curve;
};
ND_CHECK_SIZE(NdAutomationPoint, 16);
ND_CHECK_OFFSET(NdAutomationPoint, Beat, 0);
ND_CHECK_OFFSET(NdAutomationPoint, Value, 8);
ND_CHECK_OFFSET(NdAutomationPoint, Curve, 12);

struct NdCapturedMidi {
    double Clock;
    double Beat;
    uint64_t TrackId;
    uint64_t Generation;
    uint8_t Status;
    uint8_t Data1;
    uint8_t Data2;
    uint8_t Playing;
    uint32_t Value;
    double Seconds;
    uint8_t Kind;
    uint8_t Reserved[7];
};
ND_CHECK_SIZE(NdCapturedMidi, 56);
ND_CHECK_OFFSET(NdCapturedMidi, Clock, 0);
ND_CHECK_OFFSET(NdCapturedMidi, Beat, 8);
ND_CHECK_OFFSET(NdCapturedMidi, TrackId, 16);
ND_CHECK_OFFSET(NdCapturedMidi, Generation, 24);
ND_CHECK_OFFSET(NdCapturedMidi, Status, 32);
ND_CHECK_OFFSET(NdCapturedMidi, Data1, 33);
ND_CHECK_OFFSET(NdCapturedMidi, Data2, 34);
ND_CHECK_OFFSET(NdCapturedMidi, Playing, 35);
ND_CHECK_OFFSET(NdCapturedMidi, Value, 36);
ND_CHECK_OFFSET(NdCapturedMidi, Seconds, 40);
ND_CHECK_OFFSET(NdCapturedMidi, Kind, 48);
ND_CHECK_OFFSET(NdCapturedMidi, Reserved, 49);

struct NdClipEnvelope {
    double Start;
    double End;
    NdAutomationLane* Lanes;
    uint32_t LaneCount;
};
ND_CHECK_SIZE(NdClipEnvelope, 32);
ND_CHECK_OFFSET(NdClipEnvelope, Start, 0);
ND_CHECK_OFFSET(NdClipEnvelope, End, 8);
ND_CHECK_OFFSET(NdClipEnvelope, Lanes, 16);
ND_CHECK_OFFSET(NdClipEnvelope, LaneCount, 24);

struct NdClipGainPoint {
    double Beat;
    float Gain;
    uint32_t Reserved;
};
ND_CHECK_SIZE(NdClipGainPoint, 16);
ND_CHECK_OFFSET(NdClipGainPoint, Beat, 0);
ND_CHECK_OFFSET(NdClipGainPoint, Gain, 8);
ND_CHECK_OFFSET(NdClipGainPoint, Reserved, 12);

struct NdClipPitchPoint {
    double Beat;
    double Semitones;
    uint32_t Hold;
    uint32_t Reserved;
};
ND_CHECK_SIZE(NdClipPitchPoint, 24);
ND_CHECK_OFFSET(NdClipPitchPoint, Beat, 0);
ND_CHECK_OFFSET(NdClipPitchPoint, Semitones, 8);
ND_CHECK_OFFSET(NdClipPitchPoint, Hold, 16);
ND_CHECK_OFFSET(NdClipPitchPoint, Reserved, 20);

struct NdClipSend {
    uint64_t ReturnId;
    float Level;
    uint32_t Reserved;
};
ND_CHECK_SIZE(NdClipSend, 16);
ND_CHECK_OFFSET(NdClipSend, ReturnId, 0);
ND_CHECK_OFFSET(NdClipSend, Level, 8);
ND_CHECK_OFFSET(NdClipSend, Reserved, 12);

struct NdCvCalibrationStatus {
    int32_t State;
    int32_t Error;
    uint32_t Step;
    uint32_t Steps;
    float Volts[32];
    float Hz[32];
    uint32_t FitCount;
    float FitFrom[32];
    float FitTo[32];
    float TunerHz;
    float Confidence;
    float LevelDb;
};
ND_CHECK_SIZE(NdCvCalibrationStatus, 544);
ND_CHECK_OFFSET(NdCvCalibrationStatus, State, 0);
ND_CHECK_OFFSET(NdCvCalibrationStatus, Error, 4);
ND_CHECK_OFFSET(NdCvCalibrationStatus, Step, 8);
ND_CHECK_OFFSET(NdCvCalibrationStatus, Steps, 12);
ND_CHECK_OFFSET(NdCvCalibrationStatus, Volts, 16);
ND_CHECK_OFFSET(NdCvCalibrationStatus, Hz, 144);
ND_CHECK_OFFSET(NdCvCalibrationStatus, FitCount, 272);
ND_CHECK_OFFSET(NdCvCalibrationStatus, FitFrom, 276);
ND_CHECK_OFFSET(NdCvCalibrationStatus, FitTo, 404);
ND_CHECK_OFFSET(NdCvCalibrationStatus, TunerHz, 532);
ND_CHECK_OFFSET(NdCvCalibrationStatus, Confidence, 536);
ND_CHECK_OFFSET(NdCvCalibrationStatus, LevelDb, 540);

struct NdCvSampling {
    int32_t State;
    int32_t Error;
    uint32_t Recorded;
    uint32_t Total;
    uint32_t Offset;
};
ND_CHECK_SIZE(NdCvSampling, 20);
ND_CHECK_OFFSET(NdCvSampling, State, 0);
ND_CHECK_OFFSET(NdCvSampling, Error, 4);
ND_CHECK_OFFSET(NdCvSampling, Recorded, 8);
ND_CHECK_OFFSET(NdCvSampling, Total, 12);
ND_CHECK_OFFSET(NdCvSampling, Offset, 16);

struct NdDjState {
    double Beat;
    double Length;
    double Tempo;
    double LoopStart;
    double LoopEnd;
    float Peak;
    int32_t Loaded;
    int32_t Playing;
    int32_t LoopEnabled;
    int32_t Cue;
};
ND_CHECK_SIZE(NdDjState, 64);
ND_CHECK_OFFSET(NdDjState, Beat, 0);
ND_CHECK_OFFSET(NdDjState, Length, 8);
ND_CHECK_OFFSET(NdDjState, Tempo, 16);
ND_CHECK_OFFSET(NdDjState, LoopStart, 24);
ND_CHECK_OFFSET(NdDjState, LoopEnd, 32);
ND_CHECK_OFFSET(NdDjState, Peak, 40);
ND_CHECK_OFFSET(NdDjState, Loaded, 44);
ND_CHECK_OFFSET(NdDjState, Playing, 48);
ND_CHECK_OFFSET(NdDjState, LoopEnabled, 52);
ND_CHECK_OFFSET(NdDjState, Cue, 56);

struct NdEditorParamChange {
    uint32_t Index;
    float Value;
};
ND_CHECK_SIZE(NdEditorParamChange, 8);
ND_CHECK_OFFSET(NdEditorParamChange, Index, 0);
ND_CHECK_OFFSET(NdEditorParamChange, Value, 4);

struct NdEffectDesc {
    uint64_t Id;
    uint8_t TypeId[256];
    int32_t Bypass;
    uint32_t Kind;
    uint64_t RackId;
    uint64_t ChainId;
    uint32_t ZoneEnabled;
    uint8_t KeyLow;
    uint8_t KeyHigh;
    uint8_t VelocityLow;
    uint8_t VelocityHigh;
    uint8_t KeyFadeLow;
    uint8_t KeyFadeHigh;
    uint8_t VelocityFadeLow;
    uint8_t VelocityFadeHigh;
    uint32_t ClipSlot;
    uint32_t Reserved;
};
ND_CHECK_SIZE(NdEffectDesc, 312);
ND_CHECK_OFFSET(NdEffectDesc, Id, 0);
ND_CHECK_OFFSET(NdEffectDesc, TypeId, 8);
ND_CHECK_OFFSET(NdEffectDesc, Bypass, 264);
ND_CHECK_OFFSET(NdEffectDesc, Kind, 268);
ND_CHECK_OFFSET(NdEffectDesc, RackId, 272);
ND_CHECK_OFFSET(NdEffectDesc, ChainId, 280);
ND_CHECK_OFFSET(NdEffectDesc, ZoneEnabled, 288);
ND_CHECK_OFFSET(NdEffectDesc, KeyLow, 292);
ND_CHECK_OFFSET(NdEffectDesc, KeyHigh, 293);
ND_CHECK_OFFSET(NdEffectDesc, VelocityLow, 294);
ND_CHECK_OFFSET(NdEffectDesc, VelocityHigh, 295);
ND_CHECK_OFFSET(NdEffectDesc, KeyFadeLow, 296);
ND_CHECK_OFFSET(NdEffectDesc, KeyFadeHigh, 297);
ND_CHECK_OFFSET(NdEffectDesc, VelocityFadeLow, 298);
ND_CHECK_OFFSET(NdEffectDesc, VelocityFadeHigh, 299);
ND_CHECK_OFFSET(NdEffectDesc, ClipSlot, 300);
ND_CHECK_OFFSET(NdEffectDesc, Reserved, 304);

struct NdEngineConfig {
    uint32_t StructSize;
    uint32_t SampleRate;
    uint32_t MaxBlockSize;
    uint32_t OutputChannels;
};
ND_CHECK_SIZE(NdEngineConfig, 16);
ND_CHECK_OFFSET(NdEngineConfig, StructSize, 0);
ND_CHECK_OFFSET(NdEngineConfig, SampleRate, 4);
ND_CHECK_OFFSET(NdEngineConfig, MaxBlockSize, 8);
ND_CHECK_OFFSET(NdEngineConfig, OutputChannels, 12);

struct NdExternalPing {
    int32_t State;
    int32_t Error;
    uint32_t LoopSamples;
    uint32_t DriverSamples;
    float HardwareMs;
    uint32_t MidiDropped;
    uint32_t MidiFailures;
};
ND_CHECK_SIZE(NdExternalPing, 28);
ND_CHECK_OFFSET(NdExternalPing, State, 0);
ND_CHECK_OFFSET(NdExternalPing, Error, 4);
ND_CHECK_OFFSET(NdExternalPing, LoopSamples, 8);
ND_CHECK_OFFSET(NdExternalPing, DriverSamples, 12);
ND_CHECK_OFFSET(NdExternalPing, HardwareMs, 16);
ND_CHECK_OFFSET(NdExternalPing, MidiDropped, 20);
ND_CHECK_OFFSET(NdExternalPing, MidiFailures, 24);

struct NdFactoryImpulse {
    uint8_t Id[64];
    uint8_t Name[64];
    uint8_t Category[32];
    uint32_t Channels;
    float Seconds;
};
ND_CHECK_SIZE(NdFactoryImpulse, 168);
ND_CHECK_OFFSET(NdFactoryImpulse, Id, 0);
ND_CHECK_OFFSET(NdFactoryImpulse, Name, 64);
ND_CHECK_OFFSET(NdFactoryImpulse, Category, 128);
ND_CHECK_OFFSET(NdFactoryImpulse, Channels, 160);
ND_CHECK_OFFSET(NdFactoryImpulse, Seconds, 164);

struct NdFxProxyFrame {
    uint64_t Epoch;
    uint64_t Sequence;
    double Beat;
    double Tempo;
    uint32_t Playing;
    uint32_t ParamCount;
    uint32_t EventCount;
};
ND_CHECK_SIZE(NdFxProxyFrame, 48);
ND_CHECK_OFFSET(NdFxProxyFrame, Epoch, 0);
ND_CHECK_OFFSET(NdFxProxyFrame, Sequence, 8);
ND_CHECK_OFFSET(NdFxProxyFrame, Beat, 16);
ND_CHECK_OFFSET(NdFxProxyFrame, Tempo, 24);
ND_CHECK_OFFSET(NdFxProxyFrame, Playing, 32);
ND_CHECK_OFFSET(NdFxProxyFrame, ParamCount, 36);
ND_CHECK_OFFSET(NdFxProxyFrame, EventCount, 40);

struct NdFxProxyStatus {
    uint64_t Underruns;
    uint64_t Dropped;
    int32_t Failed;
    uint64_t Delivered;
    uint64_t Heartbeat;
};
ND_CHECK_SIZE(NdFxProxyStatus, 40);
ND_CHECK_OFFSET(NdFxProxyStatus, Underruns, 0);
ND_CHECK_OFFSET(NdFxProxyStatus, Dropped, 8);
ND_CHECK_OFFSET(NdFxProxyStatus, Failed, 16);
ND_CHECK_OFFSET(NdFxProxyStatus, Delivered, 24);
ND_CHECK_OFFSET(NdFxProxyStatus, Heartbeat, 32);

struct NdHand {
    float X[21];
    float Y[21];
    float Confidence[21];
    float Score;
    int32_t Chirality;
};
ND_CHECK_SIZE(NdHand, 260);
ND_CHECK_OFFSET(NdHand, X, 0);
ND_CHECK_OFFSET(NdHand, Y, 84);
ND_CHECK_OFFSET(NdHand, Confidence, 168);
ND_CHECK_OFFSET(NdHand, Score, 252);
ND_CHECK_OFFSET(NdHand, Chirality, 256);

struct NdHandFrame {
    uint64_t Sequence;
    double Seconds;
    uint32_t Count;
    NdHand Hand0;
    NdHand Hand1;
};
ND_CHECK_SIZE(NdHandFrame, 544);
ND_CHECK_OFFSET(NdHandFrame, Sequence, 0);
ND_CHECK_OFFSET(NdHandFrame, Seconds, 8);
ND_CHECK_OFFSET(NdHandFrame, Count, 16);
ND_CHECK_OFFSET(NdHandFrame, Hand0, 20);
ND_CHECK_OFFSET(NdHandFrame, Hand1, 280);

struct NdImpulseInfo {
    uint8_t Reference[1024];
    uint8_t Name[256];
    uint8_t Error[256];
    uint32_t Channels;
    uint32_t SourceRate;
    double Seconds;
    int32_t Loaded;
    int32_t Building;
};
ND_CHECK_SIZE(NdImpulseInfo, 1560);
ND_CHECK_OFFSET(NdImpulseInfo, Reference, 0);
ND_CHECK_OFFSET(NdImpulseInfo, Name, 1024);
ND_CHECK_OFFSET(NdImpulseInfo, Error, 1280);
ND_CHECK_OFFSET(NdImpulseInfo, Channels, 1536);
ND_CHECK_OFFSET(NdImpulseInfo, SourceRate, 1540);
ND_CHECK_OFFSET(NdImpulseInfo, Seconds, 1544);
ND_CHECK_OFFSET(NdImpulseInfo, Loaded, 1552);
ND_CHECK_OFFSET(NdImpulseInfo, Building, 1556);

struct NdLauncherClip {
    intptr_t Notes;
    uint32_t NoteCount;
    int32_t IsAudio;
    NdAudioClip Audio;
    double Length;
    int32_t Loop;
    int32_t FollowEnabled;
    double FollowTime;
    uint32_t FollowA;
    uint32_t FollowB;
    float FollowChanceA;
    int32_t FollowJumpA;
    int32_t FollowJumpB;
    uint32_t SendCount;
    intptr_t Sends;
    uint32_t AutomationCount;
    intptr_t Automation;
    intptr_t Messages;
    uint32_t MessageCount;
    uint32_t MessageReserved;
    intptr_t Expression;
    uint32_t ExpressionCount;
    uint32_t ExpressionReserved;
};
ND_CHECK_SIZE(NdLauncherClip, 320);
ND_CHECK_OFFSET(NdLauncherClip, Notes, 0);
ND_CHECK_OFFSET(NdLauncherClip, NoteCount, 8);
ND_CHECK_OFFSET(NdLauncherClip, IsAudio, 12);
ND_CHECK_OFFSET(NdLauncherClip, Audio, 16);
ND_CHECK_OFFSET(NdLauncherClip, Length, 216);
ND_CHECK_OFFSET(NdLauncherClip, Loop, 224);
ND_CHECK_OFFSET(NdLauncherClip, FollowEnabled, 228);
ND_CHECK_OFFSET(NdLauncherClip, FollowTime, 232);
ND_CHECK_OFFSET(NdLauncherClip, FollowA, 240);
ND_CHECK_OFFSET(NdLauncherClip, FollowB, 244);
ND_CHECK_OFFSET(NdLauncherClip, FollowChanceA, 248);
ND_CHECK_OFFSET(NdLauncherClip, FollowJumpA, 252);
ND_CHECK_OFFSET(NdLauncherClip, FollowJumpB, 256);
ND_CHECK_OFFSET(NdLauncherClip, SendCount, 260);
ND_CHECK_OFFSET(NdLauncherClip, Sends, 264);
ND_CHECK_OFFSET(NdLauncherClip, AutomationCount, 272);
ND_CHECK_OFFSET(NdLauncherClip, Automation, 280);
ND_CHECK_OFFSET(NdLauncherClip, Messages, 288);
ND_CHECK_OFFSET(NdLauncherClip, MessageCount, 296);
ND_CHECK_OFFSET(NdLauncherClip, MessageReserved, 300);
ND_CHECK_OFFSET(NdLauncherClip, Expression, 304);
ND_CHECK_OFFSET(NdLauncherClip, ExpressionCount, 312);
ND_CHECK_OFFSET(NdLauncherClip, ExpressionReserved, 316);

struct NdLauncherState {
    int32_t Playing;
    int32_t Queued;
    double Position;
    int32_t Overriding;
};
ND_CHECK_SIZE(NdLauncherState, 24);
ND_CHECK_OFFSET(NdLauncherState, Playing, 0);
ND_CHECK_OFFSET(NdLauncherState, Queued, 4);
ND_CHECK_OFFSET(NdLauncherState, Position, 8);
ND_CHECK_OFFSET(NdLauncherState, Overriding, 16);

struct NdLooperLoop {
    uint32_t Frames;
    double SampleRate;
    double Beats;
    double Tempo;
};
ND_CHECK_SIZE(NdLooperLoop, 32);
ND_CHECK_OFFSET(NdLooperLoop, Frames, 0);
ND_CHECK_OFFSET(NdLooperLoop, SampleRate, 8);
ND_CHECK_OFFSET(NdLooperLoop, Beats, 16);
ND_CHECK_OFFSET(NdLooperLoop, Tempo, 24);

struct NdMatchEqStatus {
    int32_t Running;
    int32_t Sidechain;
    float ReferenceSeconds;
    float InputSeconds;
};
ND_CHECK_SIZE(NdMatchEqStatus, 16);
ND_CHECK_OFFSET(NdMatchEqStatus, Running, 0);
ND_CHECK_OFFSET(NdMatchEqStatus, Sidechain, 4);
ND_CHECK_OFFSET(NdMatchEqStatus, ReferenceSeconds, 8);
ND_CHECK_OFFSET(NdMatchEqStatus, InputSeconds, 12);

struct NdMeter {
    float Peak[2];
    float Rms[2];
    float TruePeak[2];
};
ND_CHECK_SIZE(NdMeter, 24);
ND_CHECK_OFFSET(NdMeter, Peak, 0);
ND_CHECK_OFFSET(NdMeter, Rms, 8);
ND_CHECK_OFFSET(NdMeter, TruePeak, 16);

struct NdMidiCaptureState {
    double Clock;
    uint64_t Generation;
    uint64_t Dropped;
    double Seconds;
};
ND_CHECK_SIZE(NdMidiCaptureState, 32);
ND_CHECK_OFFSET(NdMidiCaptureState, Clock, 0);
ND_CHECK_OFFSET(NdMidiCaptureState, Generation, 8);
ND_CHECK_OFFSET(NdMidiCaptureState, Dropped, 16);
ND_CHECK_OFFSET(NdMidiCaptureState, Seconds, 24);

struct NdMidiExtendedMessage {
    uint64_t Generation;
    double ReceivedSeconds;
    uint32_t Size;
    uint8_t Group;
    uint8_t Kind;
    uint8_t StreamId;
    uint8_t Reserved;
    uint8_t SourceId[256];
    uint8_t Bytes[4096];
};
ND_CHECK_SIZE(NdMidiExtendedMessage, 4376);
ND_CHECK_OFFSET(NdMidiExtendedMessage, Generation, 0);
ND_CHECK_OFFSET(NdMidiExtendedMessage, ReceivedSeconds, 8);
ND_CHECK_OFFSET(NdMidiExtendedMessage, Size, 16);
ND_CHECK_OFFSET(NdMidiExtendedMessage, Group, 20);
ND_CHECK_OFFSET(NdMidiExtendedMessage, Kind, 21);
ND_CHECK_OFFSET(NdMidiExtendedMessage, StreamId, 22);
ND_CHECK_OFFSET(NdMidiExtendedMessage, Reserved, 23);
ND_CHECK_OFFSET(NdMidiExtendedMessage, SourceId, 24);
ND_CHECK_OFFSET(NdMidiExtendedMessage, Bytes, 280);

struct NdMidiInputInfo {
    uint8_t Id[256];
    uint8_t Name[256];
    int32_t Enabled;
    int32_t Connected;
    int32_t Midi2;
};
ND_CHECK_SIZE(NdMidiInputInfo, 524);
ND_CHECK_OFFSET(NdMidiInputInfo, Id, 0);
ND_CHECK_OFFSET(NdMidiInputInfo, Name, 256);
ND_CHECK_OFFSET(NdMidiInputInfo, Enabled, 512);
ND_CHECK_OFFSET(NdMidiInputInfo, Connected, 516);
ND_CHECK_OFFSET(NdMidiInputInfo, Midi2, 520);

struct NdMidiMessage {
    uint8_t Status;
    uint8_t Data1;
    uint8_t Data2;
    uint8_t Kind;
    uint32_t Value;
    uint8_t SourceId[256];
    uint64_t SourceGeneration;
};
ND_CHECK_SIZE(NdMidiMessage, 272);
ND_CHECK_OFFSET(NdMidiMessage, Status, 0);
ND_CHECK_OFFSET(NdMidiMessage, Data1, 1);
ND_CHECK_OFFSET(NdMidiMessage, Data2, 2);
ND_CHECK_OFFSET(NdMidiMessage, Kind, 3);
ND_CHECK_OFFSET(NdMidiMessage, Value, 4);
ND_CHECK_OFFSET(NdMidiMessage, SourceId, 8);
ND_CHECK_OFFSET(NdMidiMessage, SourceGeneration, 264);

struct NdMidiOutputInfo {
    uint8_t Id[256];
    uint8_t Name[256];
    int32_t Midi2;
};
ND_CHECK_SIZE(NdMidiOutputInfo, 516);
ND_CHECK_OFFSET(NdMidiOutputInfo, Id, 0);
ND_CHECK_OFFSET(NdMidiOutputInfo, Name, 256);
ND_CHECK_OFFSET(NdMidiOutputInfo, Midi2, 512);

struct NdMidiRoute {
    uint64_t TargetTrackId;
    uint64_t TargetDeviceId;
    uint64_t SourceTrackId;
};
ND_CHECK_SIZE(NdMidiRoute, 24);
ND_CHECK_OFFSET(NdMidiRoute, TargetTrackId, 0);
ND_CHECK_OFFSET(NdMidiRoute, TargetDeviceId, 8);
ND_CHECK_OFFSET(NdMidiRoute, SourceTrackId, 16);

struct NdMidiSource {
    uint8_t Kind;
    uint8_t Channel;
    uint8_t Number;
    uint8_t Reserved[5];
};
ND_CHECK_SIZE(NdMidiSource, 8);
ND_CHECK_OFFSET(NdMidiSource, Kind, 0);
ND_CHECK_OFFSET(NdMidiSource, Channel, 1);
ND_CHECK_OFFSET(NdMidiSource, Number, 2);
ND_CHECK_OFFSET(NdMidiSource, Reserved, 3);

struct NdMidiSystemMessage {
    uint64_t Generation;
    double ReceivedSeconds;
    uint32_t Size;
    uint8_t Group;
    uint8_t Reserved[3];
    uint8_t SourceId[256];
    uint8_t Bytes[4096];
};
ND_CHECK_SIZE(NdMidiSystemMessage, 4376);
ND_CHECK_OFFSET(NdMidiSystemMessage, Generation, 0);
ND_CHECK_OFFSET(NdMidiSystemMessage, ReceivedSeconds, 8);
ND_CHECK_OFFSET(NdMidiSystemMessage, Size, 16);
ND_CHECK_OFFSET(NdMidiSystemMessage, Group, 20);
ND_CHECK_OFFSET(NdMidiSystemMessage, Reserved, 21);
ND_CHECK_OFFSET(NdMidiSystemMessage, SourceId, 24);
ND_CHECK_OFFSET(NdMidiSystemMessage, Bytes, 280);

struct NdModulation {
    uint64_t Id;
    uint64_t SourceTrackId;
    uint64_t SourceDeviceId;
    uint64_t TargetTrackId;
    uint64_t TargetDeviceId;
    uint32_t Param;
    float Depth;
    uint32_t SourceOutput;
    uint32_t Mode;
    float RangeMin;
    float RangeMax;
};
ND_CHECK_SIZE(NdModulation, 64);
ND_CHECK_OFFSET(NdModulation, Id, 0);
ND_CHECK_OFFSET(NdModulation, SourceTrackId, 8);
ND_CHECK_OFFSET(NdModulation, SourceDeviceId, 16);
ND_CHECK_OFFSET(NdModulation, TargetTrackId, 24);
ND_CHECK_OFFSET(NdModulation, TargetDeviceId, 32);
ND_CHECK_OFFSET(NdModulation, Param, 40);
ND_CHECK_OFFSET(NdModulation, Depth, 44);
ND_CHECK_OFFSET(NdModulation, SourceOutput, 48);
ND_CHECK_OFFSET(NdModulation, Mode, 52);
ND_CHECK_OFFSET(NdModulation, RangeMin, 56);
ND_CHECK_OFFSET(NdModulation, RangeMax, 60);

struct NdNote {
    double Start;
    double Duration;
    uint8_t Pitch;
    uint8_t Velocity;
    uint8_t VelocityRange;
    uint8_t Channel;
    uint16_t Velocity16;
    uint8_t Reserved[2];
    double Chance;
};
ND_CHECK_SIZE(NdNote, 32);
ND_CHECK_OFFSET(NdNote, Start, 0);
ND_CHECK_OFFSET(NdNote, Duration, 8);
ND_CHECK_OFFSET(NdNote, Pitch, 16);
ND_CHECK_OFFSET(NdNote, Velocity, 17);
ND_CHECK_OFFSET(NdNote, VelocityRange, 18);
ND_CHECK_OFFSET(NdNote, Channel, 19);
ND_CHECK_OFFSET(NdNote, Velocity16, 20);
ND_CHECK_OFFSET(NdNote, Reserved, 22);
ND_CHECK_OFFSET(NdNote, Chance, 24);

struct NdNoteExpression {
    uint32_t Note;
    uint8_t Kind;
    uint8_t Reserved[3];
    double Time;
    double Value;
};
ND_CHECK_SIZE(NdNoteExpression, 24);
ND_CHECK_OFFSET(NdNoteExpression, Note, 0);
ND_CHECK_OFFSET(NdNoteExpression, Kind, 4);
ND_CHECK_OFFSET(NdNoteExpression, Reserved, 5);
ND_CHECK_OFFSET(NdNoteExpression, Time, 8);
ND_CHECK_OFFSET(NdNoteExpression, Value, 16);

struct NdParamInfo {
    uint8_t Id[32];
    uint8_t Name[64];
    uint8_t Unit[16];
    float Min;
    float Max;
    float DefaultValue;
    uint32_t Kind;
    int32_t Logarithmic;
    uint32_t EnumCount;
    uint8_t EnumLabels[192];
};
ND_CHECK_SIZE(NdParamInfo, 328);
ND_CHECK_OFFSET(NdParamInfo, Id, 0);
ND_CHECK_OFFSET(NdParamInfo, Name, 32);
ND_CHECK_OFFSET(NdParamInfo, Unit, 96);
ND_CHECK_OFFSET(NdParamInfo, Min, 112);
ND_CHECK_OFFSET(NdParamInfo, Max, 116);
ND_CHECK_OFFSET(NdParamInfo, DefaultValue, 120);
ND_CHECK_OFFSET(NdParamInfo, Kind, 124);
ND_CHECK_OFFSET(NdParamInfo, Logarithmic, 128);
ND_CHECK_OFFSET(NdParamInfo, EnumCount, 132);
ND_CHECK_OFFSET(NdParamInfo, EnumLabels, 136);

struct NdRecordedMidi {
    double Beat;
    uint64_t TrackId;
    uint8_t Status;
    uint8_t Data1;
    uint8_t Data2;
    uint8_t Kind;
    uint32_t Value;
};
ND_CHECK_SIZE(NdRecordedMidi, 24);
ND_CHECK_OFFSET(NdRecordedMidi, Beat, 0);
ND_CHECK_OFFSET(NdRecordedMidi, TrackId, 8);
ND_CHECK_OFFSET(NdRecordedMidi, Status, 16);
ND_CHECK_OFFSET(NdRecordedMidi, Data1, 17);
ND_CHECK_OFFSET(NdRecordedMidi, Data2, 18);
ND_CHECK_OFFSET(NdRecordedMidi, Kind, 19);
ND_CHECK_OFFSET(NdRecordedMidi, Value, 20);

struct NdRecordedTake {
    uint8_t Path[1024];
    double StartBeat;
    uint64_t Frames;
    uint64_t TrackId;
    uint32_t SampleRate;
    uint32_t Channels;
    int32_t Overflow;
    uint32_t TimingIncomplete;
    double EndBeat;
    NdTakeTimePoint* TimingPoints;
    uint32_t TimingPointCount;
    uint32_t TimingReserved;
};
ND_CHECK_SIZE(NdRecordedTake, 1088);
ND_CHECK_OFFSET(NdRecordedTake, Path, 0);
ND_CHECK_OFFSET(NdRecordedTake, StartBeat, 1024);
ND_CHECK_OFFSET(NdRecordedTake, Frames, 1032);
ND_CHECK_OFFSET(NdRecordedTake, TrackId, 1040);
ND_CHECK_OFFSET(NdRecordedTake, SampleRate, 1048);
ND_CHECK_OFFSET(NdRecordedTake, Channels, 1052);
ND_CHECK_OFFSET(NdRecordedTake, Overflow, 1056);
ND_CHECK_OFFSET(NdRecordedTake, TimingIncomplete, 1060);
ND_CHECK_OFFSET(NdRecordedTake, EndBeat, 1064);
ND_CHECK_OFFSET(NdRecordedTake, TimingPoints, 1072);
ND_CHECK_OFFSET(NdRecordedTake, TimingPointCount, 1080);
ND_CHECK_OFFSET(NdRecordedTake, TimingReserved, 1084);

struct NdRoomEqMeasure {
    int32_t State;
    int32_t Error;
    uint32_t Speaker;
    float Progress;
    float InputDb;
    float NoiseDb;
    float PeakDb;
};
ND_CHECK_SIZE(NdRoomEqMeasure, 28);
ND_CHECK_OFFSET(NdRoomEqMeasure, State, 0);
ND_CHECK_OFFSET(NdRoomEqMeasure, Error, 4);
ND_CHECK_OFFSET(NdRoomEqMeasure, Speaker, 8);
ND_CHECK_OFFSET(NdRoomEqMeasure, Progress, 12);
ND_CHECK_OFFSET(NdRoomEqMeasure, InputDb, 16);
ND_CHECK_OFFSET(NdRoomEqMeasure, NoiseDb, 20);
ND_CHECK_OFFSET(NdRoomEqMeasure, PeakDb, 24);

struct NdRoomEqSummary {
    uint32_t Positions;
    uint32_t Bands;
    int32_t Valid;
    float OffsetDb;
    float PreampDb;
    float MaxErrorDb;
    float MaxBoostDb;
    uint32_t Latency;
    uint32_t FirTaps;
};
ND_CHECK_SIZE(NdRoomEqSummary, 36);
ND_CHECK_OFFSET(NdRoomEqSummary, Positions, 0);
ND_CHECK_OFFSET(NdRoomEqSummary, Bands, 4);
ND_CHECK_OFFSET(NdRoomEqSummary, Valid, 8);
ND_CHECK_OFFSET(NdRoomEqSummary, OffsetDb, 12);
ND_CHECK_OFFSET(NdRoomEqSummary, PreampDb, 16);
ND_CHECK_OFFSET(NdRoomEqSummary, MaxErrorDb, 20);
ND_CHECK_OFFSET(NdRoomEqSummary, MaxBoostDb, 24);
ND_CHECK_OFFSET(NdRoomEqSummary, Latency, 28);
ND_CHECK_OFFSET(NdRoomEqSummary, FirTaps, 32);

struct NdSampleEdit {
    uint32_t Channel;
    uint32_t Count;
    uint64_t Frame;
    float* Values;
};
ND_CHECK_SIZE(NdSampleEdit, 24);
ND_CHECK_OFFSET(NdSampleEdit, Channel, 0);
ND_CHECK_OFFSET(NdSampleEdit, Count, 4);
ND_CHECK_OFFSET(NdSampleEdit, Frame, 8);
ND_CHECK_OFFSET(NdSampleEdit, Values, 16);

struct NdSampleInfo {
    uint64_t Frames;
    double Duration;
    uint32_t Channels;
    uint32_t SampleRate;
    uint32_t PeakLevels;
    uint32_t Reserved;
};
ND_CHECK_SIZE(NdSampleInfo, 32);
ND_CHECK_OFFSET(NdSampleInfo, Frames, 0);
ND_CHECK_OFFSET(NdSampleInfo, Duration, 8);
ND_CHECK_OFFSET(NdSampleInfo, Channels, 16);
ND_CHECK_OFFSET(NdSampleInfo, SampleRate, 20);
ND_CHECK_OFFSET(NdSampleInfo, PeakLevels, 24);
ND_CHECK_OFFSET(NdSampleInfo, Reserved, 28);

struct NdSidechain {
    uint64_t TargetTrackId;
    uint64_t TargetDeviceId;
    uint64_t SourceTrackId;
    uint32_t Tap;
    float Gain;
};
ND_CHECK_SIZE(NdSidechain, 32);
ND_CHECK_OFFSET(NdSidechain, TargetTrackId, 0);
ND_CHECK_OFFSET(NdSidechain, TargetDeviceId, 8);
ND_CHECK_OFFSET(NdSidechain, SourceTrackId, 16);
ND_CHECK_OFFSET(NdSidechain, Tap, 24);
ND_CHECK_OFFSET(NdSidechain, Gain, 28);

struct NdTakeTimePoint {
    double Beat;
    double Seconds;
};
ND_CHECK_SIZE(NdTakeTimePoint, 16);
ND_CHECK_OFFSET(NdTakeTimePoint, Beat, 0);
ND_CHECK_OFFSET(NdTakeTimePoint, Seconds, 8);

struct NdTempoPoint {
    double Beat;
    double Bpm;
    uint32_t Shape;
    double Control1X;
    double Control1Bpm;
    double Control2X;
    double Control2Bpm;
};
ND_CHECK_SIZE(NdTempoPoint, 56);
ND_CHECK_OFFSET(NdTempoPoint, Beat, 0);
ND_CHECK_OFFSET(NdTempoPoint, Bpm, 8);
ND_CHECK_OFFSET(NdTempoPoint, Shape, 16);
ND_CHECK_OFFSET(NdTempoPoint, Control1X, 24);
ND_CHECK_OFFSET(NdTempoPoint, Control1Bpm, 32);
ND_CHECK_OFFSET(NdTempoPoint, Control2X, 40);
ND_CHECK_OFFSET(NdTempoPoint, Control2Bpm, 48);

struct NdTimedMidi {
    double Beat;
    uint8_t Status;
    uint8_t Data1;
    uint8_t Data2;
    uint8_t Hires;
    uint32_t Value;
};
ND_CHECK_SIZE(NdTimedMidi, 16);
ND_CHECK_OFFSET(NdTimedMidi, Beat, 0);
ND_CHECK_OFFSET(NdTimedMidi, Status, 8);
ND_CHECK_OFFSET(NdTimedMidi, Data1, 9);
ND_CHECK_OFFSET(NdTimedMidi, Data2, 10);
ND_CHECK_OFFSET(NdTimedMidi, Hires, 11);
ND_CHECK_OFFSET(NdTimedMidi, Value, 12);

struct NdTrackDesc {
    uint64_t Id;
    uint32_t Kind;
    float Volume;
    float Pan;
    int32_t Mute;
    int32_t Solo;
    int32_t Arm;
    uint64_t Output;
};
ND_CHECK_SIZE(NdTrackDesc, 40);
ND_CHECK_OFFSET(NdTrackDesc, Id, 0);
ND_CHECK_OFFSET(NdTrackDesc, Kind, 8);
ND_CHECK_OFFSET(NdTrackDesc, Volume, 12);
ND_CHECK_OFFSET(NdTrackDesc, Pan, 16);
ND_CHECK_OFFSET(NdTrackDesc, Mute, 20);
ND_CHECK_OFFSET(NdTrackDesc, Solo, 24);
ND_CHECK_OFFSET(NdTrackDesc, Arm, 28);
ND_CHECK_OFFSET(NdTrackDesc, Output, 32);

struct NdTransportState {
    double Beat;
    double Seconds;
    double Tempo;
    double LoopStart;
    double LoopEnd;
    double CountInRemaining;
    double MetronomeGain;
    uint64_t SampleTime;
    uint32_t Numerator;
    uint32_t Denominator;
    uint32_t CountInBars;
    int32_t Playing;
    int32_t Recording;
    int32_t CountingIn;
    int32_t LoopEnabled;
    int32_t Metronome;
    int32_t LoopSkip;
    double ClockBeat;
    uint64_t TimelineRevision;
};
ND_CHECK_SIZE(NdTransportState, 120);
ND_CHECK_OFFSET(NdTransportState, Beat, 0);
ND_CHECK_OFFSET(NdTransportState, Seconds, 8);
ND_CHECK_OFFSET(NdTransportState, Tempo, 16);
ND_CHECK_OFFSET(NdTransportState, LoopStart, 24);
ND_CHECK_OFFSET(NdTransportState, LoopEnd, 32);
ND_CHECK_OFFSET(NdTransportState, CountInRemaining, 40);
ND_CHECK_OFFSET(NdTransportState, MetronomeGain, 48);
ND_CHECK_OFFSET(NdTransportState, SampleTime, 56);
ND_CHECK_OFFSET(NdTransportState, Numerator, 64);
ND_CHECK_OFFSET(NdTransportState, Denominator, 68);
ND_CHECK_OFFSET(NdTransportState, CountInBars, 72);
ND_CHECK_OFFSET(NdTransportState, Playing, 76);
ND_CHECK_OFFSET(NdTransportState, Recording, 80);
ND_CHECK_OFFSET(NdTransportState, CountingIn, 84);
ND_CHECK_OFFSET(NdTransportState, LoopEnabled, 88);
ND_CHECK_OFFSET(NdTransportState, Metronome, 92);
ND_CHECK_OFFSET(NdTransportState, LoopSkip, 96);
ND_CHECK_OFFSET(NdTransportState, ClockBeat, 104);
ND_CHECK_OFFSET(NdTransportState, TimelineRevision, 112);

struct NdWarpMarker {
    double Beat;
    double Seconds;
};
ND_CHECK_SIZE(NdWarpMarker, 16);
ND_CHECK_OFFSET(NdWarpMarker, Beat, 0);
ND_CHECK_OFFSET(NdWarpMarker, Seconds, 8);

/* ---- The stand-in's own per-engine state (private to the stand-in) -------------------------- */

#include <pthread.h>

#define ND_MIDI_QUEUE 128
#define ND_MAX_DEVICE_SLOTS 64
#define ND_DJ_DECKS 4
#define ND_MAX_PARAMS 256
#define ND_CAPTURE_QUEUE 1024
#define ND_STANDIN_DEVICE_ID "standin"
#define ND_MASTER_CAPTURE_FRAMES 262144u

/* One parameter of a built-in device type (devices.c); labels are '|'-separated enum labels. */
typedef struct nd_param_def {
    const char *id, *name, *unit;
    float min, max, def;
    uint32_t kind;          /* 0 continuous, 1 integer, 2 enum, 3 toggle */
    int32_t log;
    const char *labels;
} nd_param_def;

/* One built-in device type and its parameters, in engine index order. */
typedef struct nd_type_def {
    const char *id, *name;
    const nd_param_def *params;
    uint32_t count;
} nd_type_def;

ND_HIDDEN extern const nd_type_def nd_device_types[];
ND_HIDDEN extern const uint32_t nd_device_type_total;
/* The built-in type with this id, or NULL. */
ND_HIDDEN const nd_type_def *nd_find_type(const char *id);

/* One loaded sample: interleaved float frames. */
typedef struct nd_sample {
    uint64_t id;
    uint64_t frames;
    uint32_t channels, rate;
    float *data;
} nd_sample;

/* One audio clip of a track, copied out of the caller's NdAudioClip (its pointers live only
   during the call, so the gain envelope is copied too). */
typedef struct nd_clip {
    NdAudioClip clip;
    NdClipGainPoint *gains;
} nd_clip;

/* One stored device of a track chain: slot 0 is the instrument, slot n the effect n - 1. */
typedef struct nd_device {
    int used;
    char type_id[256];
    int bypass;
    uint32_t param_count;
    float params[ND_MAX_PARAMS];
    uint8_t *state;
    uint32_t state_size;
} nd_device;

/* One launcher slot of a track: a copy of its clip (audio clips render like arrangement clips). */
typedef struct nd_slot {
    int used, is_audio, loop;
    double length;
    nd_clip clip;
} nd_slot;

typedef struct nd_track {
    uint64_t id;
    int listed;             /* in the latest nd_engine_set_tracks list */
    NdTrackDesc desc;
    nd_clip *clips;
    uint32_t clip_count;
    nd_device devices[ND_MAX_DEVICE_SLOTS];
    int tone_on;
    float tone_freq, tone_gain;
    double tone_phase;
    int monitor, live_input, midi_channel, analyzer;
    char midi_port[256];
    NdMeter meter;
    NdLauncherState launcher;
    nd_slot *slots;
    uint32_t slot_count;
    int input_first, input_channels;    /* audio input (first channel, -1 none; 1 or 2 channels) */
    int take_open;                      /* recording a take: from take_start, take_frames so far */
    double take_start;
    uint64_t take_frames;
} nd_track;

typedef struct nd_midi_queue {
    NdMidiMessage items[ND_MIDI_QUEUE];
    uint32_t head, count, dropped;
} nd_midi_queue;

struct nd_engine {
    pthread_mutex_t lock;
    uint32_t sample_rate, max_block, channels;
    NdTransportState t;
    NdTempoPoint *tempo_map;
    uint32_t tempo_map_count;
    int tempo_map_enabled;

    nd_track *tracks;
    size_t track_count;

    nd_sample **samples;
    size_t sample_count;
    uint64_t next_sample_id;

    int tone_on;
    float tone_freq, tone_gain;
    double tone_phase;

    int offline, hosted;
    NdAudioConfig audio;
    int audio_running;
    pthread_t audio_thread;
    int audio_thread_started;
    volatile int audio_stop;
    uint32_t audio_threads;
    uint64_t stream_misses;
    uint32_t device_event_generation;
    char record_folder[1024];

    float cv_full_scale;
    int cv_compensate;
    float cv_offset_ms;
    float record_offset_ms;
    int punch_in, punch_out, loop_takes, master_capture;
    double punch_start, punch_end;

    uint64_t preview_id;
    float preview_gain;
    int preview_playing, preview_loop;
    double preview_position;     /* seconds into the sample */

    NdDjState dj[ND_DJ_DECKS];
    nd_clip dj_clip[ND_DJ_DECKS];           /* the loaded clip (beats at dj_source_tempo) */
    double dj_source_tempo[ND_DJ_DECKS];
    float dj_volume[ND_DJ_DECKS], dj_trim_db[ND_DJ_DECKS];
    int dj_enabled;
    float dj_crossfade;                     /* -1 deck A (0) .. 1 deck B (1) */

    nd_midi_queue midi_input, midi_captured;
    NdMidiSystemMessage *system_queue;
    uint32_t system_head, system_count, system_dropped;
    NdMidiExtendedMessage *extended_queue;
    uint32_t extended_head, extended_count, extended_dropped;
    int system_capture, extended_capture, script_capture;
    char clock_output[256];
    uint64_t capture_generation;
    float *master_ring;                     /* stereo frames of the master while capture is on */
    uint32_t master_head, master_count;
    int master_overflow;
    NdRecordedTake *takes;                  /* finished takes not yet read */
    uint32_t take_count, take_serial;
    double clock_beats, clock_seconds;      /* free-running stream clock (advances while rendering) */
    NdCapturedMidi captured[ND_CAPTURE_QUEUE];
    uint32_t captured_head, captured_count;
    uint64_t captured_dropped;
    NdRecordedMidi recorded[ND_CAPTURE_QUEUE];
    uint32_t recorded_head, recorded_count;

    uint64_t next_proxy_token;
    struct nd_fx_proxy **proxies;           /* FX proxies (fxlink.c), by token */
    uint32_t proxy_count;
    const float *input;                     /* the input block of the render under way, or NULL */
    uint32_t input_channels;
    float cv_from[16][32], cv_to[16][32];
    uint32_t cv_points[16];
};

/* Finds a track by id; creates it when create is set (NULL when out of memory or absent). */
ND_HIDDEN nd_track *nd_find_track(nd_engine *e, uint64_t id, int create);
/* Copies a caller's audio clip and its gain points (NULL pointers cleared); 0 when out of memory. */
ND_HIDDEN int nd_copy_clip(nd_clip *out, const NdAudioClip *c);
/* Ends every open take: writes each as a WAV of the input (silence) in the record folder and
   queues it for nd_engine_read_recorded_takes. Called with the engine locked. */
ND_HIDDEN void nd_finish_takes(nd_engine *e);
/* Passes n frames of a track through its FX proxy devices (slot type "fxipc:<token>"). Called
   with the engine locked. */
ND_HIDDEN void nd_fx_proxy_run(nd_engine *e, nd_track *t, float *l, float *r, uint32_t n);
/* The delay in frames of a track's FX proxy devices. Called with the engine locked. */
ND_HIDDEN uint32_t nd_fx_proxy_latency(nd_engine *e, const nd_track *t);
/* Frees every FX proxy of an engine. */
ND_HIDDEN void nd_fx_proxy_free_all(nd_engine *e);
/* Frees every launcher slot of a track. */
ND_HIDDEN void nd_free_slots(nd_track *t);
/* Finds a loaded sample by id, or NULL. */
ND_HIDDEN nd_sample *nd_find_sample(nd_engine *e, uint64_t id);
/* Reads a WAV file (PCM 8/16/24/32-bit, float 32/64-bit, extensible) into a new sample. */
ND_HIDDEN int32_t nd_wav_read(const char *path, nd_sample *out);
/* Writes interleaved float frames as a 32-bit float WAV file. */
ND_HIDDEN int32_t nd_wav_write(const char *path, const float *data, uint64_t frames, uint32_t channels, uint32_t rate);

/* ---- Helpers shared by the stand-in's source files ------------------------------------------ */

/* Sets the calling thread's last error text and returns code. */
ND_HIDDEN int32_t nd_fail(int32_t code, const char *format, ...);
/* Returns ND_INVALID_ARGUMENT from the calling entry point when it was given no engine. */
#define ENGINE_OR_FAIL(e) do { if (!(e)) return nd_fail(ND_INVALID_ARGUMENT, "No engine."); } while (0)
/* Copies text into a fixed zero-terminated UTF-8 field of capacity bytes (cut when longer). */
ND_HIDDEN void nd_copy_text(uint8_t *field, size_t capacity, const char *text);
/* Copies text (with its terminator when it fits) into a caller buffer and reports its size. */
ND_HIDDEN int32_t nd_text_out(const char *text, size_t length, uint8_t *buffer, uint32_t capacity, uint32_t *size);

/* Locks and unlocks one engine's state. */
ND_HIDDEN void nd_lock(nd_engine *e);
ND_HIDDEN void nd_unlock(nd_engine *e);

#endif
