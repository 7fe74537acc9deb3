/*
 * modular.c - PLAIN STAND-IN of the native AlsaFen engine (not the real engine): the Modular
 * catalogue, the module types the program names (001_AlsaFenCore ModularGenerator, the factory
 * patches and the Nord Modular G1/G2 converter tables) with their ports, what their outputs carry
 * and their parameters, served as the JSON nd_modular_catalog hands out. The stand-in renders no
 * modules: a Modular device passes its input through like every device.
 */
#define _POSIX_C_SOURCE 200809L
#include "alsafen_engine.h"

#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct nd_module_param {
    const char *id, *name;
    double min, max, def;
    const char *unit;
    int log;
} nd_module_param;

/* Ports, output signals ("audio", "control" or "gate") are '|'-separated lists. */
typedef struct nd_module_def {
    const char *type, *name, *category, *inputs, *outputs, *signals;
    const nd_module_param *params;
    uint32_t count;
} nd_module_def;

static const nd_module_param MP_knob[] = {
    {"value", "Value", 0.0, 1.0, 0.0, "", 0},
};
static const nd_module_param MP_macro[] = {
    {"index", "Index", 1.0, 8.0, 1.0, "", 0},
};
static const nd_module_param MP_out[] = {
    {"level", "Level", 0.0, 1.0, 1.0, "", 0},
};
static const nd_module_param MP_sample[] = {
    {"gain", "Gain", 0.0, 1.0, 1.0, "", 0},
    {"tune", "Tune", -48.0, 48.0, 0.0, "st", 0},
    {"loop", "Loop", 0.0, 1.0, 0.0, "", 0},
};
static const nd_module_param MP_drumsynth[] = {
    {"level1", "Level1", 0.0, 1.0, 1.0, "", 0},
    {"level2", "Level2", 0.0, 1.0, 1.0, "", 0},
    {"noiseres", "Noiseres", 0.0, 1.0, 0.0, "", 0},
    {"noisesweep", "Noisesweep", 0.0, 1.0, 0.0, "", 0},
    {"bend", "Bend", -48.0, 48.0, 0.0, "st", 0},
    {"click", "Click", 0.0, 1.0, 0.0, "", 0},
    {"noise", "Noise", 0.0, 1.0, 0.0, "", 0},
    {"level", "Level", 0.0, 1.0, 1.0, "", 0},
    {"tune", "Tune", -48.0, 48.0, 0.0, "st", 0},
    {"decay1", "Decay1", 0.0, 10.0, 0.1, "s", 0},
};
static const nd_module_param MP_fmop[] = {
    {"ratio", "Ratio", 0.125, 16.0, 1.0, "", 0},
    {"level", "Level", 0.0, 1.0, 0.8, "", 0},
    {"feedback", "Feedback", 0.0, 1.0, 0.0, "", 0},
    {"fine", "Fine", -100.0, 100.0, 0.0, "ct", 0},
};
static const nd_module_param MP_karplus[] = {
    {"decay", "Decay", 0.0, 10.0, 0.1, "s", 0},
    {"damping", "Damping", 0.0, 1.0, 0.0, "", 0},
    {"level", "Level", 0.0, 1.0, 0.8, "", 0},
};
static const nd_module_param MP_kick[] = {
    {"pitch", "Pitch", 20.0, 2000.0, 50.0, "Hz", 1},
    {"sweep", "Sweep", 0.0, 60.0, 24.0, "st", 0},
    {"click", "Click", 0.0, 1.0, 0.0, "", 0},
    {"level", "Level", 0.0, 1.0, 1.0, "", 0},
    {"sweeptime", "Sweeptime", 0.002, 0.5, 0.05, "s", 1},
    {"decay", "Decay", 0.02, 3.0, 0.4, "s", 1},
};
static const nd_module_param MP_metalnoise[] = {
    {"detune", "Detune", 0.0, 1.0, 0.0, "", 0},
    {"level", "Level", 0.0, 1.0, 1.0, "", 0},
    {"freq", "Freq", 20.0, 20000.0, 1000.0, "Hz", 1},
};
static const nd_module_param MP_noise[] = {
    {"color", "Color", 0.0, 1.0, 1.0, "", 0},
    {"level", "Level", 0.0, 1.0, 0.7, "", 0},
};
static const nd_module_param MP_osc[] = {
    {"wave", "Wave", 0.0, 7.0, 2.0, "", 0},
    {"pw", "Pw", 0.0, 1.0, 0.5, "", 0},
    {"level", "Level", 0.0, 1.0, 0.6, "", 0},
    {"tune", "Tune", -48.0, 48.0, 12.0, "st", 0},
    {"fine", "Fine", -100.0, 100.0, 0.0, "ct", 0},
    {"unison", "Unison", 0.0, 7.0, 0.0, "", 0},
    {"spread", "Spread", 0.0, 1.0, 0.0, "", 0},
};
static const nd_module_param MP_partials[] = {
    {"range", "Range", 0.0, 1.0, 0.0, "", 0},
};
static const nd_module_param MP_seq[] = {
    {"length", "Length", 1.0, 16.0, 16.0, "", 0},
    {"step1", "Step1", -24.0, 24.0, 0.0, "", 0},
    {"step2", "Step2", -24.0, 24.0, 0.0, "", 0},
    {"step3", "Step3", -24.0, 24.0, 0.0, "", 0},
    {"step4", "Step4", -24.0, 24.0, 0.0, "", 0},
    {"step5", "Step5", -24.0, 24.0, 0.0, "", 0},
    {"step6", "Step6", -24.0, 24.0, 0.0, "", 0},
    {"step7", "Step7", -24.0, 24.0, 0.0, "", 0},
    {"step8", "Step8", -24.0, 24.0, 0.0, "", 0},
    {"step9", "Step9", -24.0, 24.0, 0.0, "", 0},
    {"step10", "Step10", -24.0, 24.0, 0.0, "", 0},
    {"step11", "Step11", -24.0, 24.0, 0.0, "", 0},
    {"step12", "Step12", -24.0, 24.0, 0.0, "", 0},
    {"step13", "Step13", -24.0, 24.0, 0.0, "", 0},
    {"step14", "Step14", -24.0, 24.0, 0.0, "", 0},
    {"step15", "Step15", -24.0, 24.0, 0.0, "", 0},
    {"step16", "Step16", -24.0, 24.0, 0.0, "", 0},
};
static const nd_module_param MP_subosc[] = {
    {"octave", "Octave", -4.0, 4.0, 1.0, "", 0},
    {"wave", "Wave", 0.0, 7.0, 1.0, "", 0},
    {"level", "Level", 0.0, 1.0, 0.4, "", 0},
};
static const nd_module_param MP_supersaw[] = {
    {"detune", "Detune", 0.0, 1.0, 0.0, "", 0},
    {"mix", "Mix", 0.0, 1.0, 0.5, "", 0},
    {"level", "Level", 0.0, 1.0, 0.6, "", 0},
};
static const nd_module_param MP_bell[] = {
    {"q", "Q", 0.0, 1.0, 0.7, "", 0},
    {"freq", "Freq", 20.0, 20000.0, 1000.0, "Hz", 1},
    {"gain", "Gain", 0.0, 1.0, 1.0, "", 0},
};
static const nd_module_param MP_comb[] = {
    {"feedback", "Feedback", 0.0, 1.0, 0.0, "", 0},
    {"damping", "Damping", 0.0, 1.0, 0.1, "", 0},
    {"track", "Track", 0.0, 1.0, 0.0, "", 0},
};
static const nd_module_param MP_eq3[] = {
    {"mid", "Mid", 0.0, 1.0, 0.0, "", 0},
    {"lowfreq", "Lowfreq", 20.0, 20000.0, 120.0, "Hz", 1},
    {"highfreq", "Highfreq", 20.0, 20000.0, 8000.0, "Hz", 1},
    {"low", "Low", 0.0, 1.0, 0.0, "", 0},
    {"high", "High", 0.0, 1.0, 0.0, "", 0},
};
static const nd_module_param MP_filter[] = {
    {"cutoff", "Cutoff", 20.0, 20000.0, 1000.0, "Hz", 1},
    {"res", "Res", 0.0, 1.0, 0.1, "", 0},
    {"type", "Type", 0.0, 7.0, 0.0, "", 0},
};
static const nd_module_param MP_filterbank[] = {
    {"band1", "Band1", -60.0, 0.0, 0.0, "dB", 0},
    {"band2", "Band2", -60.0, 0.0, 0.0, "dB", 0},
    {"band3", "Band3", -60.0, 0.0, 0.0, "dB", 0},
    {"band4", "Band4", -60.0, 0.0, 0.0, "dB", 0},
    {"band5", "Band5", -60.0, 0.0, 0.0, "dB", 0},
    {"band6", "Band6", -60.0, 0.0, 0.0, "dB", 0},
    {"band7", "Band7", -60.0, 0.0, 0.0, "dB", 0},
    {"band8", "Band8", -60.0, 0.0, 0.0, "dB", 0},
    {"band9", "Band9", -60.0, 0.0, 0.0, "dB", 0},
    {"band10", "Band10", -60.0, 0.0, 0.0, "dB", 0},
    {"band11", "Band11", -60.0, 0.0, 0.0, "dB", 0},
    {"band12", "Band12", -60.0, 0.0, 0.0, "dB", 0},
    {"band13", "Band13", -60.0, 0.0, 0.0, "dB", 0},
    {"band14", "Band14", -60.0, 0.0, 0.0, "dB", 0},
};
static const nd_module_param MP_formant[] = {
    {"res", "Res", 0.0, 1.0, 0.0, "", 0},
    {"vowel", "Vowel", 0.0, 8.0, 0.0, "", 0},
    {"shift", "Shift", -12.0, 12.0, 0.0, "st", 0},
};
static const nd_module_param MP_ladder[] = {
    {"cutoff", "Cutoff", 20.0, 20000.0, 1000.0, "Hz", 1},
    {"res", "Res", 0.0, 1.0, 0.0, "", 0},
    {"drive", "Drive", 0.0, 1.0, 0.0, "", 0},
};
static const nd_module_param MP_onepole[] = {
    {"cutoff", "Cutoff", 20.0, 20000.0, 1000.0, "Hz", 1},
};
static const nd_module_param MP_tilt[] = {
    {"low", "Low", 0.0, 1.0, 0.0, "", 0},
    {"high", "High", 0.0, 1.0, 0.0, "", 0},
    {"freq", "Freq", 20.0, 20000.0, 1000.0, "Hz", 1},
};
static const nd_module_param MP_vocoder[] = {
    {"gain", "Gain", -24.0, 24.0, 0.0, "dB", 0},
    {"emphasis", "Emphasis", 0.0, 1.0, 0.0, "", 0},
    {"monitor", "Monitor", 0.0, 1.0, 0.0, "", 0},
    {"route1", "Route1", 0.0, 15.0, 0.0, "", 0},
    {"route2", "Route2", 0.0, 15.0, 0.0, "", 0},
    {"route3", "Route3", 0.0, 15.0, 0.0, "", 0},
    {"route4", "Route4", 0.0, 15.0, 0.0, "", 0},
    {"route5", "Route5", 0.0, 15.0, 0.0, "", 0},
    {"route6", "Route6", 0.0, 15.0, 0.0, "", 0},
    {"route7", "Route7", 0.0, 15.0, 0.0, "", 0},
    {"route8", "Route8", 0.0, 15.0, 0.0, "", 0},
    {"route9", "Route9", 0.0, 15.0, 0.0, "", 0},
    {"route10", "Route10", 0.0, 15.0, 0.0, "", 0},
    {"route11", "Route11", 0.0, 15.0, 0.0, "", 0},
    {"route12", "Route12", 0.0, 15.0, 0.0, "", 0},
    {"route13", "Route13", 0.0, 15.0, 0.0, "", 0},
    {"route14", "Route14", 0.0, 15.0, 0.0, "", 0},
    {"route15", "Route15", 0.0, 15.0, 0.0, "", 0},
    {"route16", "Route16", 0.0, 15.0, 0.0, "", 0},
};
static const nd_module_param MP_adsr[] = {
    {"attack", "Attack", 0.0, 10.0, 0.001, "s", 0},
    {"decay", "Decay", 0.0, 10.0, 0.3, "s", 0},
    {"sustain", "Sustain", 0.0, 1.0, 0.0, "", 0},
    {"release", "Release", 0.0, 10.0, 0.08, "s", 0},
};
static const nd_module_param MP_clock[] = {
    {"sync", "Sync", 0.0, 1.0, 1.0, "", 0},
    {"division", "Division", 0.0, 7.0, 4.0, "", 0},
    {"width", "Width", 0.0, 1.0, 0.5, "", 0},
    {"rate", "Rate", 20.0, 300.0, 48.0, "BPM", 0},
};
static const nd_module_param MP_envfollow[] = {
    {"gain", "Gain", 0.0, 1.0, 1.0, "", 0},
    {"attack", "Attack", 0.0, 10.0, 0.1, "s", 0},
    {"release", "Release", 0.0, 10.0, 0.1, "s", 0},
};
static const nd_module_param MP_keyscale[] = {
    {"velsens", "Velsens", 0.0, 1.0, 0.0, "", 0},
    {"low", "Low", 0.0, 1.0, 0.0, "", 0},
    {"break", "Break", 0.0, 1.0, 0.0, "", 0},
    {"high", "High", 0.0, 1.0, 0.0, "", 0},
};
static const nd_module_param MP_lfo[] = {
    {"rate", "Rate", 0.01, 50.0, 50.0, "Hz", 1},
    {"wave", "Wave", 0.0, 7.0, 0.0, "", 0},
    {"retrig", "Retrig", 0.0, 1.0, 0.0, "", 0},
    {"unipolar", "Unipolar", 0.0, 1.0, 0.0, "", 0},
};
static const nd_module_param MP_menv[] = {
    {"l1", "L1", 0.0, 1.0, 1.0, "", 0},
    {"l2", "L2", 0.0, 1.0, 0.0, "", 0},
    {"t1", "T1", 0.0, 10.0, 0.0005, "s", 0},
    {"t3", "T3", 0.0, 10.0, 0.0005, "s", 0},
    {"t4", "T4", 0.0, 10.0, 0.0005, "s", 0},
    {"t5", "T5", 0.0, 10.0, 0.0005, "s", 0},
    {"sustain", "Sustain", 0.0, 7.0, 0.0, "", 0},
    {"shape", "Shape", 0.0, 7.0, 1.0, "", 0},
    {"t2", "T2", 0.0, 10.0, 0.1, "s", 0},
    {"l3", "L3", 0.0, 1.0, 0.0, "", 0},
    {"l4", "L4", 0.0, 1.0, 0.0, "", 0},
};
static const nd_module_param MP_random[] = {
    {"rate", "Rate", 0.01, 50.0, 50.0, "Hz", 1},
    {"smooth", "Smooth", 0.0, 10.0, 0.0, "s", 0},
    {"unipolar", "Unipolar", 0.0, 1.0, 1.0, "", 0},
};
static const nd_module_param MP_slew[] = {
    {"rise", "Rise", 0.0, 10.0, 0.1, "s", 0},
    {"fall", "Fall", 0.0, 10.0, 0.1, "s", 0},
};
static const nd_module_param MP_slope[] = {
    {"rise", "Rise", 0.0, 10.0, 0.001, "s", 0},
    {"fall", "Fall", 0.0, 10.0, 0.05, "s", 0},
    {"shape", "Shape", 0.0, 1.0, 0.3, "", 0},
    {"cycle", "Cycle", 0.0, 1.0, 1.0, "", 0},
};
static const nd_module_param MP_compare[] = {
    {"threshold", "Threshold", 0.0, 1.0, 0.5, "", 0},
    {"hysteresis", "Hysteresis", 0.0, 1.0, 0.0, "", 0},
};
static const nd_module_param MP_crossfade[] = {
    {"mix", "Mix", 0.0, 1.0, 0.5, "", 0},
};
static const nd_module_param MP_divider[] = {
    {"divide", "Divide", 0.0, 7.0, 0.0, "", 0},
};
static const nd_module_param MP_logic[] = {
    {"op", "Op", 0.0, 7.0, 0.0, "", 0},
};
static const nd_module_param MP_math[] = {
    {"op", "Op", 0.0, 7.0, 1.0, "", 0},
    {"b", "B", 0.0, 1.0, 0.0, "", 0},
};
static const nd_module_param MP_mixer[] = {
    {"level1", "Level1", 0.0, 1.0, 1.0, "", 0},
    {"level2", "Level2", 0.0, 1.0, 1.0, "", 0},
    {"level3", "Level3", 0.0, 1.0, 1.0, "", 0},
    {"level4", "Level4", 0.0, 1.0, 0.0, "", 0},
};
static const nd_module_param MP_pan[] = {
    {"pan", "Pan", 0.0, 1.0, 0.0, "", 0},
};
static const nd_module_param MP_pulse[] = {
    {"length", "Length", 0.0, 10.0, 0.1, "s", 0},
};
static const nd_module_param MP_quantize[] = {
    {"scale", "Scale", 0.0, 7.0, 0.0, "", 0},
};
static const nd_module_param MP_scale[] = {
    {"offset", "Offset", 0.0, 1.0, 0.0, "", 0},
    {"scale", "Scale", -1.0, 1.0, -1.0, "", 0},
};
static const nd_module_param MP_switch[] = {
    {"select", "Select", 0.0, 7.0, 0.0, "", 0},
};
static const nd_module_param MP_transpose[] = {
    {"fine", "Fine", -100.0, 100.0, 0.0, "ct", 0},
    {"octave", "Octave", -4.0, 4.0, 0.0, "", 0},
    {"semi", "Semi", -48.0, 48.0, 0.0, "st", 0},
};
static const nd_module_param MP_vca[] = {
    {"gain", "Gain", 0.0, 2.0, 1.4, "", 0},
};
static const nd_module_param MP_bitcrush[] = {
    {"downsample", "Downsample", 0.0, 7.0, 0.0, "", 0},
    {"mix", "Mix", 0.0, 1.0, 1.0, "", 0},
    {"bits", "Bits", 0.0, 7.0, 0.0, "", 0},
};
static const nd_module_param MP_chorus[] = {
    {"rate", "Rate", 0.01, 50.0, 0.5, "Hz", 1},
    {"depth", "Depth", 0.0, 3.0, 3.0, "", 0},
    {"mix", "Mix", 0.0, 1.0, 0.4, "", 0},
    {"delay", "Delay", 0.0, 15.0, 12.0, "", 0},
};
static const nd_module_param MP_clip[] = {
    {"mode", "Mode", 0.0, 7.0, 0.0, "", 0},
    {"ceiling", "Ceiling", 0.01, 1.0, 1.0, "", 0},
};
static const nd_module_param MP_compressor[] = {
    {"threshold", "Threshold", -60.0, 0.0, -60.0, "dB", 0},
    {"ratio", "Ratio", 1.0, 20.0, 1.0, "", 0},
    {"knee", "Knee", 0.0, 3.0, 3.0, "", 0},
    {"attack", "Attack", 0.0, 10.0, 0.1, "s", 0},
    {"release", "Release", 0.0, 10.0, 0.1, "s", 0},
    {"makeup", "Makeup", 0.0, 24.0, 0.0, "dB", 0},
};
static const nd_module_param MP_delay[] = {
    {"time", "Time", 1.0, 2000.0, 375.0, "ms", 0},
    {"feedback", "Feedback", 0.0, 1.0, 0.0, "", 0},
    {"mix", "Mix", 0.0, 1.0, 1.0, "", 0},
};
static const nd_module_param MP_drive[] = {
    {"drive", "Drive", 0.0, 1.0, 0.0, "", 0},
    {"mix", "Mix", 0.0, 1.0, 1.0, "", 0},
};
static const nd_module_param MP_freqshift[] = {
    {"mix", "Mix", 0.0, 1.0, 1.0, "", 0},
    {"shift", "Shift", -5000.0, 5000.0, 0.0, "Hz", 0},
};
static const nd_module_param MP_gate[] = {
    {"threshold", "Threshold", -60.0, 0.0, -60.0, "dB", 0},
    {"floor", "Floor", -60.0, 0.0, -60.0, "dB", 0},
    {"attack", "Attack", 0.0, 10.0, 0.1, "s", 0},
    {"hold", "Hold", 0.0, 1.0, 0.0, "s", 0},
    {"release", "Release", 0.0, 10.0, 0.1, "s", 0},
};
static const nd_module_param MP_phaser[] = {
    {"depth", "Depth", 0.0, 1.0, 0.0, "", 0},
    {"mix", "Mix", 0.0, 1.0, 0.5, "", 0},
    {"rate", "Rate", 0.01, 50.0, 50.0, "Hz", 1},
    {"center", "Center", 100.0, 16000.0, 1000.0, "Hz", 1},
    {"feedback", "Feedback", -1.0, 1.0, 0.0, "", 0},
    {"stages", "Stages", 2.0, 8.0, 4.0, "", 0},
};
static const nd_module_param MP_reverb[] = {
    {"size", "Size", 0.0, 1.0, 0.5, "", 0},
    {"damping", "Damping", 0.0, 1.0, 0.5, "", 0},
    {"mix", "Mix", 0.0, 1.0, 0.25, "", 0},
};
static const nd_module_param MP_ringmod[] = {
    {"mix", "Mix", 0.0, 1.0, 0.5, "", 0},
    {"track", "Track", 0.0, 1.0, 0.0, "", 0},
};
static const nd_module_param MP_tremolo[] = {
    {"rate", "Rate", 0.01, 50.0, 50.0, "Hz", 1},
    {"depth", "Depth", 0.0, 1.0, 0.0, "", 0},
};
static const nd_module_param MP_wavefold[] = {
    {"fold", "Fold", 0.0, 1.0, 0.0, "", 0},
    {"symmetry", "Symmetry", 0.0, 1.0, 0.0, "", 0},
    {"mix", "Mix", 0.0, 1.0, 1.0, "", 0},
};

static const nd_module_def modules[] = {
    {"audioin", "Audio In", "InputOutput", "", "Left|Right", "audio|audio", NULL, 0},
    {"knob", "Knob", "InputOutput", "", "Out", "control", MP_knob, sizeof MP_knob / sizeof MP_knob[0]},
    {"macro", "Macro", "InputOutput", "", "Out", "control", MP_macro, sizeof MP_macro / sizeof MP_macro[0]},
    {"note", "Note", "InputOutput", "", "Pitch|Gate|Velocity|Aftertouch", "control|gate|control|control", NULL, 0},
    {"out", "Out", "InputOutput", "Left|Right", "", "", MP_out, sizeof MP_out / sizeof MP_out[0]},
    {"sample", "Sample", "InputOutput", "Gate|Pitch", "Left|Right", "audio|audio", MP_sample, sizeof MP_sample / sizeof MP_sample[0]},
    {"transport", "Transport", "InputOutput", "", "Clock|Reset|Run", "gate|gate|gate", NULL, 0},
    {"voice", "Voice", "InputOutput", "", "Pitch|Gate|Velocity", "control|gate|control", NULL, 0},
    {"voicemix", "Voice Mix", "InputOutput", "In|In 2", "Out", "audio", NULL, 0},
    {"drumsynth", "Drum Synth", "Source", "In|In 2|In 3", "Out", "audio", MP_drumsynth, sizeof MP_drumsynth / sizeof MP_drumsynth[0]},
    {"fmop", "FM Operator", "Source", "Pitch|FM|Level", "Out", "audio", MP_fmop, sizeof MP_fmop / sizeof MP_fmop[0]},
    {"karplus", "Karplus String", "Source", "Pitch|Gate", "Out", "audio", MP_karplus, sizeof MP_karplus / sizeof MP_karplus[0]},
    {"kick", "Kick", "Source", "In", "Out", "audio", MP_kick, sizeof MP_kick / sizeof MP_kick[0]},
    {"metalnoise", "Metal Noise", "Source", "In|In 2", "Out", "audio", MP_metalnoise, sizeof MP_metalnoise / sizeof MP_metalnoise[0]},
    {"noise", "Noise", "Source", "", "Out", "audio", MP_noise, sizeof MP_noise / sizeof MP_noise[0]},
    {"osc", "Oscillator", "Source", "Pitch|FM|PW|Sync|Level", "Out", "audio", MP_osc, sizeof MP_osc / sizeof MP_osc[0]},
    {"partials", "Partials", "Source", "In", "Out", "audio", MP_partials, sizeof MP_partials / sizeof MP_partials[0]},
    {"seq", "Sequencer", "Source", "Clock|Reset|Length", "Pitch|Gate", "control|gate", MP_seq, sizeof MP_seq / sizeof MP_seq[0]},
    {"subosc", "Sub Oscillator", "Source", "Pitch", "Out", "audio", MP_subosc, sizeof MP_subosc / sizeof MP_subosc[0]},
    {"supersaw", "Supersaw", "Source", "Pitch|Detune", "Out", "audio", MP_supersaw, sizeof MP_supersaw / sizeof MP_supersaw[0]},
    {"bell", "Bell", "Filter", "In", "Out", "audio", MP_bell, sizeof MP_bell / sizeof MP_bell[0]},
    {"comb", "Comb", "Filter", "In|In 2", "Out", "audio", MP_comb, sizeof MP_comb / sizeof MP_comb[0]},
    {"eq3", "3-Band EQ", "Filter", "In", "Out", "audio", MP_eq3, sizeof MP_eq3 / sizeof MP_eq3[0]},
    {"filter", "Filter", "Filter", "In|Cutoff|Res", "Low|High|Band", "audio|audio|audio", MP_filter, sizeof MP_filter / sizeof MP_filter[0]},
    {"filterbank", "Filter Bank", "Filter", "In", "Out", "audio", MP_filterbank, sizeof MP_filterbank / sizeof MP_filterbank[0]},
    {"formant", "Formant", "Filter", "In|In 2", "Out", "audio", MP_formant, sizeof MP_formant / sizeof MP_formant[0]},
    {"ladder", "Ladder", "Filter", "In|Cutoff|Res", "Out", "audio", MP_ladder, sizeof MP_ladder / sizeof MP_ladder[0]},
    {"onepole", "One-Pole Filter", "Filter", "In|Cutoff", "Low|High", "audio|audio", MP_onepole, sizeof MP_onepole / sizeof MP_onepole[0]},
    {"tilt", "Tilt", "Filter", "In", "Out", "audio", MP_tilt, sizeof MP_tilt / sizeof MP_tilt[0]},
    {"vocoder", "Vocoder", "Filter", "Carrier|Modulator|Shift", "Out", "audio", MP_vocoder, sizeof MP_vocoder / sizeof MP_vocoder[0]},
    {"adsr", "ADSR", "Modulation", "Gate|Retrig", "Env", "control", MP_adsr, sizeof MP_adsr / sizeof MP_adsr[0]},
    {"clock", "Clock", "Modulation", "Reset|Rate", "Clock|Reset|Run", "gate|gate|gate", MP_clock, sizeof MP_clock / sizeof MP_clock[0]},
    {"envfollow", "Envelope Follower", "Modulation", "In", "Out", "control", MP_envfollow, sizeof MP_envfollow / sizeof MP_envfollow[0]},
    {"keyscale", "Key Scale", "Modulation", "In|In 2", "Out", "control", MP_keyscale, sizeof MP_keyscale / sizeof MP_keyscale[0]},
    {"lfo", "LFO", "Modulation", "Rate|Reset", "Out", "control", MP_lfo, sizeof MP_lfo / sizeof MP_lfo[0]},
    {"menv", "Multi Envelope", "Modulation", "In|In 2|In 3", "Out|Out 2", "control|control", MP_menv, sizeof MP_menv / sizeof MP_menv[0]},
    {"random", "Random", "Modulation", "", "Out", "control", MP_random, sizeof MP_random / sizeof MP_random[0]},
    {"sh", "Sample & Hold", "Modulation", "In|Trigger", "Out", "control", NULL, 0},
    {"slew", "Slew", "Modulation", "In", "Out", "control", MP_slew, sizeof MP_slew / sizeof MP_slew[0]},
    {"slope", "Slope", "Modulation", "", "Out", "control", MP_slope, sizeof MP_slope / sizeof MP_slope[0]},
    {"compare", "Compare", "Utility", "A|B", "Out|Inverse", "gate|gate", MP_compare, sizeof MP_compare / sizeof MP_compare[0]},
    {"crossfade", "Crossfade", "Utility", "A|B|Mix", "Out", "audio", MP_crossfade, sizeof MP_crossfade / sizeof MP_crossfade[0]},
    {"divider", "Divider", "Utility", "In|In 2", "Out", "gate", MP_divider, sizeof MP_divider / sizeof MP_divider[0]},
    {"logic", "Logic", "Utility", "A|B", "Out", "gate", MP_logic, sizeof MP_logic / sizeof MP_logic[0]},
    {"math", "Math", "Utility", "A|B", "Out", "control", MP_math, sizeof MP_math / sizeof MP_math[0]},
    {"mixer", "Mixer", "Utility", "In 1|In 2|In 3|In 4", "Out", "audio", MP_mixer, sizeof MP_mixer / sizeof MP_mixer[0]},
    {"pan", "Pan", "Utility", "In|Pan|In 2", "Left|Right", "audio|audio", MP_pan, sizeof MP_pan / sizeof MP_pan[0]},
    {"pulse", "Pulse", "Utility", "In", "Out|Out 2", "gate|gate", MP_pulse, sizeof MP_pulse / sizeof MP_pulse[0]},
    {"quantize", "Quantize", "Utility", "In", "Out", "control", MP_quantize, sizeof MP_quantize / sizeof MP_quantize[0]},
    {"scale", "Scale", "Utility", "In", "Out", "control", MP_scale, sizeof MP_scale / sizeof MP_scale[0]},
    {"switch", "Switch", "Utility", "In", "Out", "control", MP_switch, sizeof MP_switch / sizeof MP_switch[0]},
    {"transpose", "Transpose", "Utility", "In", "Out", "control", MP_transpose, sizeof MP_transpose / sizeof MP_transpose[0]},
    {"vca", "VCA", "Utility", "In|CV", "Out", "audio", MP_vca, sizeof MP_vca / sizeof MP_vca[0]},
    {"bitcrush", "Bitcrusher", "Effect", "In", "Out", "audio", MP_bitcrush, sizeof MP_bitcrush / sizeof MP_bitcrush[0]},
    {"chorus", "Chorus", "Effect", "In|Rate", "Out", "audio", MP_chorus, sizeof MP_chorus / sizeof MP_chorus[0]},
    {"clip", "Clip", "Effect", "In", "Out", "audio", MP_clip, sizeof MP_clip / sizeof MP_clip[0]},
    {"compressor", "Compressor", "Effect", "In|In 2", "Out", "audio", MP_compressor, sizeof MP_compressor / sizeof MP_compressor[0]},
    {"delay", "Delay", "Effect", "In|Time|Feedback", "Out", "audio", MP_delay, sizeof MP_delay / sizeof MP_delay[0]},
    {"drive", "Drive", "Effect", "In", "Out", "audio", MP_drive, sizeof MP_drive / sizeof MP_drive[0]},
    {"freqshift", "Frequency Shifter", "Effect", "In|In 2", "Out|Out 2", "audio|audio", MP_freqshift, sizeof MP_freqshift / sizeof MP_freqshift[0]},
    {"gate", "Gate", "Effect", "In|In 2", "Out", "audio", MP_gate, sizeof MP_gate / sizeof MP_gate[0]},
    {"phaser", "Phaser", "Effect", "In", "Out", "audio", MP_phaser, sizeof MP_phaser / sizeof MP_phaser[0]},
    {"reverb", "Reverb", "Effect", "In|Size", "Out", "audio", MP_reverb, sizeof MP_reverb / sizeof MP_reverb[0]},
    {"ringmod", "Ring Modulator", "Effect", "In|In 2", "Out", "audio", MP_ringmod, sizeof MP_ringmod / sizeof MP_ringmod[0]},
    {"tremolo", "Tremolo", "Effect", "In", "Out", "audio", MP_tremolo, sizeof MP_tremolo / sizeof MP_tremolo[0]},
    {"wavefold", "Wavefolder", "Effect", "In|In 2", "Out", "audio", MP_wavefold, sizeof MP_wavefold / sizeof MP_wavefold[0]},
};

static char *catalog;
static size_t catalog_length;
static pthread_once_t catalog_once = PTHREAD_ONCE_INIT;

/* Appends formatted text to the growing catalogue (dropped when out of memory). */
static void put(const char *format, ...) __attribute__((format(printf, 1, 2)));
static void put(const char *format, ...)
{
    static size_t capacity;
    va_list args;
    va_start(args, format);
    char piece[512];
    int n = vsnprintf(piece, sizeof piece, format, args);
    va_end(args);
    if (n < 0) return;
    if (catalog_length + (size_t)n + 1 > capacity) {
        size_t grown_capacity = capacity ? capacity * 2 : 65536;
        while (grown_capacity < catalog_length + (size_t)n + 1) grown_capacity *= 2;
        char *grown = realloc(catalog, grown_capacity);
        if (!grown) return;
        catalog = grown;
        capacity = grown_capacity;
    }
    memcpy(catalog + catalog_length, piece, (size_t)n + 1);
    catalog_length += (size_t)n;
}

/* A '|'-separated list as a JSON array of strings. */
static void put_list(const char *key, const char *list)
{
    put("\"%s\":[", key);
    for (const char *p = list; *p;) {
        const char *end = strchr(p, '|');
        size_t n = end ? (size_t)(end - p) : strlen(p);
        put("%s\"%.*s\"", p == list ? "" : ",", (int)n, p);
        p += n + (end != NULL);
    }
    put("]");
}

static void build_catalog(void)
{
    put("[");
    for (size_t i = 0; i < sizeof modules / sizeof modules[0]; i++) {
        const nd_module_def *m = &modules[i];
        put("%s{\"type\":\"%s\",\"name\":\"%s\",\"category\":\"%s\",", i ? "," : "", m->type, m->name, m->category);
        put_list("inputs", m->inputs);
        put(",");
        put_list("outputs", m->outputs);
        put(",");
        put_list("signals", m->signals);
        put(",\"params\":[");
        for (uint32_t j = 0; j < m->count; j++) {
            const nd_module_param *p = &m->params[j];
            put("%s{\"id\":\"%s\",\"name\":\"%s\",\"min\":%.17g,\"max\":%.17g,\"default\":%.17g,\"unit\":\"%s\",\"log\":%s}",
                j ? "," : "", p->id, p->name, p->min, p->max, p->def, p->unit, p->log ? "true" : "false");
        }
        put("]}");
    }
    put("]");
}

ND_EXPORT int32_t nd_modular_catalog(uint8_t *buffer, uint32_t capacity, uint32_t *size)
{
    if (!size) return nd_fail(ND_INVALID_ARGUMENT, "No size out pointer.");
    pthread_once(&catalog_once, build_catalog);
    if (!catalog) return nd_fail(ND_OUT_OF_MEMORY, "Out of memory.");
    return nd_text_out(catalog, catalog_length, buffer, capacity, size);
}
