/*
 * engine.c - PLAIN STAND-IN of the native AlsaFen engine (not the real engine): engine lifetime,
 * errors, transport, tracks, audio clips, samples, the render calls (arrangement clips, launched
 * clips, DJ decks), the master capture, audio takes recorded from the silent input and the
 * (device-less) audio stream. See alsafen_engine.h for what the stand-in does and does not do.
 */
#define _POSIX_C_SOURCE 200809L
#include "alsafen_engine.h"

#include <math.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <errno.h>
#include <sys/stat.h>

#define PI 3.14159265358979323846
#define NO_OUTPUT UINT64_MAX
#define CHUNK 256
#define PEAK_LEVELS 4u

/* ---- Errors and strings ------------------------------------------------------------------ */

static _Thread_local char last_error[1024];

int32_t nd_fail(int32_t code, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(last_error, sizeof last_error, format, args);
    va_end(args);
    return code;
}

void nd_copy_text(uint8_t *field, size_t capacity, const char *text)
{
    if (capacity == 0) return;
    size_t n = text ? strlen(text) : 0;
    if (n >= capacity) n = capacity - 1;
    if (n) memcpy(field, text, n);
    field[n] = 0;
}

ND_EXPORT uint32_t nd_api_version(void) { return ND_API_VERSION; }

ND_EXPORT intptr_t nd_version_string(void)
{
    return (intptr_t)"0.97-standin (plain stand-in of alsafen_engine, not the real engine)";
}

ND_EXPORT intptr_t nd_last_error(void) { return (intptr_t)last_error; }

ND_EXPORT intptr_t nd_result_string(int32_t result)
{
    switch (result) {
    case ND_OK: return (intptr_t)"Ok";
    case ND_INVALID_ARGUMENT: return (intptr_t)"InvalidArgument";
    case ND_OUT_OF_MEMORY: return (intptr_t)"OutOfMemory";
    case ND_DEVICE: return (intptr_t)"Device";
    case ND_STATE: return (intptr_t)"State";
    case ND_UNSUPPORTED: return (intptr_t)"Unsupported";
    case ND_INTERNAL: return (intptr_t)"Internal";
    case ND_STALE: return (intptr_t)"Stale";
    case ND_MISSING: return (intptr_t)"Missing";
    default: return (intptr_t)"Unknown";
    }
}

void nd_lock(nd_engine *e) { pthread_mutex_lock(&e->lock); }
void nd_unlock(nd_engine *e) { pthread_mutex_unlock(&e->lock); }

/* ---- Lookups ------------------------------------------------------------------------------- */

nd_track *nd_find_track(nd_engine *e, uint64_t id, int create)
{
    for (size_t i = 0; i < e->track_count; i++)
        if (e->tracks[i].id == id) return &e->tracks[i];
    if (!create) return NULL;
    nd_track *grown = realloc(e->tracks, (e->track_count + 1) * sizeof *grown);
    if (!grown) return NULL;
    e->tracks = grown;
    nd_track *t = &e->tracks[e->track_count++];
    memset(t, 0, sizeof *t);
    t->id = id;
    t->desc.Id = id;
    t->desc.Volume = 1.0f;
    t->midi_channel = -1;
    t->launcher.Playing = t->launcher.Queued = -1;
    t->input_channels = 2;
    return t;
}

nd_sample *nd_find_sample(nd_engine *e, uint64_t id)
{
    for (size_t i = 0; i < e->sample_count; i++)
        if (e->samples[i]->id == id) return e->samples[i];
    return NULL;
}

static void free_clips(nd_track *t)
{
    for (uint32_t i = 0; i < t->clip_count; i++) free(t->clips[i].gains);
    free(t->clips);
    t->clips = NULL;
    t->clip_count = 0;
}

void nd_free_slots(nd_track *t)
{
    for (uint32_t i = 0; i < t->slot_count; i++) free(t->slots[i].clip.gains);
    free(t->slots);
    t->slots = NULL;
    t->slot_count = 0;
}

int nd_copy_clip(nd_clip *out, const NdAudioClip *c)
{
    memset(out, 0, sizeof *out);
    out->clip = *c;
    out->clip.WarpMarkers = out->clip.PitchPoints = out->clip.Hitpoints = 0;
    out->clip.GainPoints = 0;
    out->clip.GainPointCount = 0;
    if (c->GainPointCount && c->GainPoints) {
        out->gains = malloc(c->GainPointCount * sizeof(NdClipGainPoint));
        if (!out->gains) return 0;
        memcpy(out->gains, (const void *)c->GainPoints, c->GainPointCount * sizeof(NdClipGainPoint));
        out->clip.GainPointCount = c->GainPointCount;
    }
    return 1;
}

static void free_devices(nd_track *t)
{
    for (int i = 0; i < ND_MAX_DEVICE_SLOTS; i++) free(t->devices[i].state);
    memset(t->devices, 0, sizeof t->devices);
}

/* ---- Lifetime ------------------------------------------------------------------------------ */

ND_EXPORT void nd_engine_config_init(NdEngineConfig *config)
{
    if (!config) return;
    memset(config, 0, sizeof *config);
    config->StructSize = sizeof *config;
    config->SampleRate = 48000;
    config->MaxBlockSize = 512;
    config->OutputChannels = 2;
}

ND_EXPORT void nd_audio_config_init(NdAudioConfig *config)
{
    if (!config) return;
    memset(config, 0, sizeof *config);
    config->StructSize = sizeof *config;
    config->SampleRate = 0;
    config->BufferSize = 256;
}

ND_EXPORT int32_t nd_engine_create(const NdEngineConfig *config, nd_engine **out)
{
    if (!out) return nd_fail(ND_INVALID_ARGUMENT, "No engine out pointer.");
    *out = NULL;
    if (!config || config->StructSize != sizeof *config)
        return nd_fail(ND_INVALID_ARGUMENT, "Engine config has the wrong StructSize (call nd_engine_config_init).");
    if (config->SampleRate < 8000 || config->SampleRate > 768000 || config->MaxBlockSize == 0
        || config->OutputChannels == 0 || config->OutputChannels > 64)
        return nd_fail(ND_INVALID_ARGUMENT, "Engine config out of range (rate %u, block %u, channels %u).",
                       config->SampleRate, config->MaxBlockSize, config->OutputChannels);
    nd_engine *e = calloc(1, sizeof *e);
    if (!e) return nd_fail(ND_OUT_OF_MEMORY, "Out of memory.");
    pthread_mutex_init(&e->lock, NULL);
    e->sample_rate = config->SampleRate;
    e->max_block = config->MaxBlockSize;
    e->channels = config->OutputChannels;
    e->t.Tempo = 120.0;
    e->t.Numerator = 4;
    e->t.Denominator = 4;
    e->t.MetronomeGain = 1.0;
    e->t.LoopEnd = 4.0;
    e->next_sample_id = 1;
    e->next_proxy_token = 1;
    e->tone_freq = 440.0f;
    e->tone_gain = 0.25f;
    e->cv_full_scale = 10.0f;
    e->dj_crossfade = 0.0f;
    e->audio_threads = 0;
    nd_audio_config_init(&e->audio);
    for (int d = 0; d < ND_DJ_DECKS; d++) { e->dj[d].Tempo = 120.0; e->dj_volume[d] = 1.0f; }
    e->system_queue = calloc(ND_MIDI_QUEUE, sizeof *e->system_queue);
    e->extended_queue = calloc(ND_MIDI_QUEUE, sizeof *e->extended_queue);
    if (!e->system_queue || !e->extended_queue) {
        free(e->system_queue); free(e->extended_queue); free(e);
        return nd_fail(ND_OUT_OF_MEMORY, "Out of memory.");
    }
    *out = e;
    return ND_OK;
}

static void stop_audio_thread(nd_engine *e);

ND_EXPORT void nd_engine_destroy(intptr_t handle)
{
    nd_engine *e = (nd_engine *)handle;
    if (!e) return;
    stop_audio_thread(e);
    for (size_t i = 0; i < e->track_count; i++) { free_clips(&e->tracks[i]); free_devices(&e->tracks[i]); nd_free_slots(&e->tracks[i]); }
    free(e->tracks);
    for (size_t i = 0; i < e->sample_count; i++) { free(e->samples[i]->data); free(e->samples[i]); }
    free(e->samples);
    free(e->tempo_map);
    free(e->system_queue);
    free(e->extended_queue);
    free(e->master_ring);
    free(e->takes);
    nd_fx_proxy_free_all(e);
    for (int d = 0; d < ND_DJ_DECKS; d++) free(e->dj_clip[d].gains);
    pthread_mutex_destroy(&e->lock);
    free(e);
}

ND_EXPORT uint32_t nd_engine_output_channels(nd_engine *e) { return e ? e->channels : 0; }

ND_EXPORT uint32_t nd_engine_sample_rate(nd_engine *e)
{
    if (!e) return 0;
    nd_lock(e);
    uint32_t rate = e->sample_rate;
    nd_unlock(e);
    return rate;
}

ND_EXPORT void nd_engine_idle(nd_engine *e) { (void)e; }

ND_EXPORT int32_t nd_engine_set_offline_rendering(nd_engine *e, int32_t offline)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e); e->offline = offline != 0; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_set_hosted_render(nd_engine *e, int32_t enabled)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e); e->hosted = enabled != 0; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_set_test_tone(nd_engine *e, int32_t enabled, float frequencyHz, float gain)
{
    ENGINE_OR_FAIL(e);
    if (!(frequencyHz > 0) || frequencyHz >= e->sample_rate / 2.0f || !(gain >= 0) || gain > 1)
        return nd_fail(ND_INVALID_ARGUMENT, "Test tone needs 0 < frequency < Nyquist and a gain of 0..1.");
    nd_lock(e);
    e->tone_on = enabled != 0;
    e->tone_freq = frequencyHz;
    e->tone_gain = gain;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_track_set_test_tone(nd_engine *e, uint64_t trackId, int32_t enabled, float frequencyHz, float gain)
{
    ENGINE_OR_FAIL(e);
    if (!(frequencyHz > 0) || frequencyHz >= e->sample_rate / 2.0f || !(gain >= 0) || gain > 1)
        return nd_fail(ND_INVALID_ARGUMENT, "Test tone needs 0 < frequency < Nyquist and a gain of 0..1.");
    nd_lock(e);
    nd_track *t = nd_find_track(e, trackId, 1);
    if (t) { t->tone_on = enabled != 0; t->tone_freq = frequencyHz; t->tone_gain = gain; }
    nd_unlock(e);
    return t ? ND_OK : nd_fail(ND_OUT_OF_MEMORY, "Out of memory.");
}

ND_EXPORT int32_t nd_engine_set_record_folder(nd_engine *e, const char *path)
{
    ENGINE_OR_FAIL(e);
    if (!path) return nd_fail(ND_INVALID_ARGUMENT, "No record folder.");
    nd_lock(e); nd_copy_text((uint8_t *)e->record_folder, sizeof e->record_folder, path); nd_unlock(e);
    return ND_OK;
}

/* ---- Transport ----------------------------------------------------------------------------- */

static void sync_seconds(nd_engine *e)
{
    e->t.Seconds = e->t.Beat * 60.0 / e->t.Tempo;
    e->t.ClockBeat = e->t.Beat;
}

ND_EXPORT int32_t nd_transport_play(nd_engine *e)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e);
    e->t.Playing = 1;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_transport_stop(nd_engine *e)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e);
    nd_finish_takes(e);
    e->t.Playing = 0;
    e->t.Recording = 0;
    e->t.CountingIn = 0;
    e->t.CountInRemaining = 0;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_transport_locate(nd_engine *e, double beat)
{
    ENGINE_OR_FAIL(e);
    if (!isfinite(beat)) return nd_fail(ND_INVALID_ARGUMENT, "Locate needs a finite beat.");
    nd_lock(e);
    e->t.Beat = beat;
    sync_seconds(e);
    e->t.SampleTime = beat > 0 ? (uint64_t)llround(e->t.Seconds * e->sample_rate) : 0;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_transport_set_tempo(nd_engine *e, double bpm)
{
    ENGINE_OR_FAIL(e);
    if (!(bpm >= 1.0 && bpm <= 999.0)) return nd_fail(ND_INVALID_ARGUMENT, "Tempo must be 1..999 BPM.");
    nd_lock(e); e->t.Tempo = bpm; sync_seconds(e); nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_transport_set_time_signature(nd_engine *e, uint32_t numerator, uint32_t denominator)
{
    ENGINE_OR_FAIL(e);
    if (numerator == 0 || numerator > 64 || denominator == 0 || (denominator & (denominator - 1)) != 0 || denominator > 64)
        return nd_fail(ND_INVALID_ARGUMENT, "Time signature %u/%u is not valid.", numerator, denominator);
    nd_lock(e); e->t.Numerator = numerator; e->t.Denominator = denominator; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_transport_set_loop(nd_engine *e, int32_t enabled, double start, double end)
{
    ENGINE_OR_FAIL(e);
    if (!isfinite(start) || !isfinite(end) || (enabled && end <= start))
        return nd_fail(ND_INVALID_ARGUMENT, "A loop needs finite start < end.");
    nd_lock(e); e->t.LoopEnabled = enabled != 0; e->t.LoopStart = start; e->t.LoopEnd = end; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_transport_set_loop_skip(nd_engine *e, int32_t skip)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e); e->t.LoopSkip = skip != 0; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_transport_set_record(nd_engine *e, int32_t enabled)
{
    ENGINE_OR_FAIL(e);
    /* Record from stop rolls the transport. */
    nd_lock(e);
    if (!enabled) nd_finish_takes(e);
    e->t.Recording = enabled != 0;
    if (enabled) e->t.Playing = 1;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_transport_set_count_in(nd_engine *e, uint32_t bars)
{
    ENGINE_OR_FAIL(e);
    if (bars > 16) return nd_fail(ND_INVALID_ARGUMENT, "Count-in is 0..16 bars.");
    nd_lock(e); e->t.CountInBars = bars; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_metronome_set(nd_engine *e, int32_t enabled, float gain)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e); e->t.Metronome = enabled != 0; e->t.MetronomeGain = gain; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_transport_set_tempo_map(nd_engine *e, NdTempoPoint *points, uint32_t count, int32_t enabled)
{
    ENGINE_OR_FAIL(e);
    if (count && !points) return nd_fail(ND_INVALID_ARGUMENT, "No tempo points.");
    NdTempoPoint *copy = NULL;
    if (count) {
        copy = malloc(count * sizeof *copy);
        if (!copy) return nd_fail(ND_OUT_OF_MEMORY, "Out of memory.");
        memcpy(copy, points, count * sizeof *copy);
    }
    nd_lock(e);
    free(e->tempo_map);
    e->tempo_map = copy;
    e->tempo_map_count = count;
    e->tempo_map_enabled = enabled != 0;
    e->t.TimelineRevision++;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_transport_get_state(nd_engine *e, NdTransportState *state)
{
    ENGINE_OR_FAIL(e);
    if (!state) return nd_fail(ND_INVALID_ARGUMENT, "No state out pointer.");
    nd_lock(e); *state = e->t; nd_unlock(e);
    return ND_OK;
}

/* ---- Tracks and clips ---------------------------------------------------------------------- */

ND_EXPORT int32_t nd_engine_set_tracks(nd_engine *e, NdTrackDesc *tracks, uint32_t count)
{
    ENGINE_OR_FAIL(e);
    if (count && !tracks) return nd_fail(ND_INVALID_ARGUMENT, "No tracks.");
    nd_lock(e);
    for (size_t i = 0; i < e->track_count; i++) e->tracks[i].listed = 0;
    for (uint32_t i = 0; i < count; i++) {
        nd_track *t = nd_find_track(e, tracks[i].Id, 1);
        if (!t) { nd_unlock(e); return nd_fail(ND_OUT_OF_MEMORY, "Out of memory."); }
        t->desc = tracks[i];
        t->listed = 1;
    }
    e->t.TimelineRevision++;
    nd_unlock(e);
    return ND_OK;
}

/* Applies one field change to a track, creating its state on first use. */
#define TRACK_SETTER(name, type, apply)                                                        \
    ND_EXPORT int32_t name(nd_engine *e, uint64_t trackId, type value)                        \
    {                                                                                          \
        ENGINE_OR_FAIL(e);                                                                     \
        nd_lock(e);                                                                            \
        nd_track *t = nd_find_track(e, trackId, 1);                                            \
        if (t) { apply; }                                                                      \
        nd_unlock(e);                                                                          \
        return t ? ND_OK : nd_fail(ND_OUT_OF_MEMORY, "Out of memory.");                        \
    }

TRACK_SETTER(nd_track_set_volume, float, t->desc.Volume = value)
TRACK_SETTER(nd_track_set_pan, float, t->desc.Pan = value < -1 ? -1 : value > 1 ? 1 : value)
TRACK_SETTER(nd_track_set_mute, int32_t, t->desc.Mute = value != 0)
TRACK_SETTER(nd_track_set_solo, int32_t, t->desc.Solo = value != 0)
TRACK_SETTER(nd_track_set_arm, int32_t, t->desc.Arm = value != 0)
TRACK_SETTER(nd_track_set_monitor, int32_t, t->monitor = value)
TRACK_SETTER(nd_track_set_live_input, int32_t, t->live_input = value != 0)
TRACK_SETTER(nd_track_set_midi_input_channel, int32_t, t->midi_channel = value)
TRACK_SETTER(nd_track_set_analyzer, int32_t, t->analyzer = value != 0)

ND_EXPORT int32_t nd_track_set_audio_clips(nd_engine *e, uint64_t trackId, NdAudioClip *clips, uint32_t count)
{
    ENGINE_OR_FAIL(e);
    if (count && !clips) return nd_fail(ND_INVALID_ARGUMENT, "No clips.");
    /* The caller's pointers live only during the call: copy the clips and their gain points. */
    nd_clip *copy = count ? calloc(count, sizeof *copy) : NULL;
    if (count && !copy) return nd_fail(ND_OUT_OF_MEMORY, "Out of memory.");
    for (uint32_t i = 0; i < count; i++) {
        const NdAudioClip *c = &clips[i];
        if (!isfinite(c->Start) || !isfinite(c->Length) || c->Length < 0 || !isfinite(c->SourceStart)) {
            for (uint32_t j = 0; j < i; j++) free(copy[j].gains);
            free(copy);
            return nd_fail(ND_INVALID_ARGUMENT, "Clip %u has a bad position or length.", i);
        }
        nd_copy_clip(&copy[i], c);
    }
    nd_lock(e);
    nd_track *t = nd_find_track(e, trackId, 1);
    if (!t) {
        nd_unlock(e);
        for (uint32_t j = 0; j < count; j++) free(copy[j].gains);
        free(copy);
        return nd_fail(ND_OUT_OF_MEMORY, "Out of memory.");
    }
    free_clips(t);
    t->clips = copy;
    t->clip_count = count;
    e->t.TimelineRevision++;
    nd_unlock(e);
    return ND_OK;
}

/* ---- Samples ------------------------------------------------------------------------------- */

static int32_t add_sample(nd_engine *e, nd_sample *s, uint64_t *id)
{
    nd_sample *heap = malloc(sizeof *heap);
    nd_sample **grown = realloc(e->samples, (e->sample_count + 1) * sizeof *grown);
    if (!heap || !grown) { free(heap); if (grown) e->samples = grown; free(s->data); return nd_fail(ND_OUT_OF_MEMORY, "Out of memory."); }
    e->samples = grown;
    *heap = *s;
    heap->id = e->next_sample_id++;
    e->samples[e->sample_count++] = heap;
    *id = heap->id;
    return ND_OK;
}

ND_EXPORT int32_t nd_sample_load(nd_engine *e, const char *path, uint64_t *sampleId)
{
    ENGINE_OR_FAIL(e);
    if (!path || !sampleId) return nd_fail(ND_INVALID_ARGUMENT, "Sample load needs a path.");
    *sampleId = 0;
    nd_sample s;
    int32_t r = nd_wav_read(path, &s);
    if (r != ND_OK) return r;
    nd_lock(e);
    r = add_sample(e, &s, sampleId);
    nd_unlock(e);
    return r;
}

ND_EXPORT int32_t nd_sample_release(nd_engine *e, uint64_t sampleId)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e);
    for (size_t i = 0; i < e->sample_count; i++) {
        if (e->samples[i]->id != sampleId) continue;
        free(e->samples[i]->data);
        free(e->samples[i]);
        e->samples[i] = e->samples[--e->sample_count];
        if (e->preview_id == sampleId) e->preview_playing = 0;
        nd_unlock(e);
        return ND_OK;
    }
    nd_unlock(e);
    return nd_fail(ND_MISSING, "No sample %llu.", (unsigned long long)sampleId);
}

ND_EXPORT int32_t nd_sample_get_info(nd_engine *e, uint64_t sampleId, NdSampleInfo *info)
{
    ENGINE_OR_FAIL(e);
    if (!info) return nd_fail(ND_INVALID_ARGUMENT, "No info out pointer.");
    memset(info, 0, sizeof *info);
    nd_lock(e);
    nd_sample *s = nd_find_sample(e, sampleId);
    if (s) {
        info->Frames = s->frames;
        info->Duration = (double)s->frames / s->rate;
        info->Channels = s->channels;
        info->SampleRate = s->rate;
        info->PeakLevels = PEAK_LEVELS;
    }
    nd_unlock(e);
    return s ? ND_OK : nd_fail(ND_MISSING, "No sample %llu.", (unsigned long long)sampleId);
}

/* Peak level n summarises blocks of 64 * 4^n frames: 64, 256, 1024, 4096. */
static uint32_t peak_block(uint32_t level) { return 64u << (2 * level); }

ND_EXPORT int32_t nd_sample_peak_level(nd_engine *e, uint64_t sampleId, uint32_t level, uint32_t *blockSize, uint64_t *blockCount)
{
    ENGINE_OR_FAIL(e);
    if (!blockSize || !blockCount || level >= PEAK_LEVELS) return nd_fail(ND_INVALID_ARGUMENT, "Peak level %u does not exist.", level);
    nd_lock(e);
    nd_sample *s = nd_find_sample(e, sampleId);
    if (s) { *blockSize = peak_block(level); *blockCount = (s->frames + *blockSize - 1) / *blockSize; }
    nd_unlock(e);
    return s ? ND_OK : nd_fail(ND_MISSING, "No sample %llu.", (unsigned long long)sampleId);
}

ND_EXPORT int32_t nd_sample_read_peaks(nd_engine *e, uint64_t sampleId, uint32_t channel, uint32_t level, uint64_t start,
                                       uint32_t count, float *min, float *max, float *rms, uint32_t *read)
{
    ENGINE_OR_FAIL(e);
    if (!read || level >= PEAK_LEVELS || (count && (!min || !max || !rms))) return nd_fail(ND_INVALID_ARGUMENT, "Bad peak read.");
    *read = 0;
    nd_lock(e);
    nd_sample *s = nd_find_sample(e, sampleId);
    if (!s || channel >= s->channels) { nd_unlock(e); return nd_fail(s ? ND_INVALID_ARGUMENT : ND_MISSING, "No such sample or channel."); }
    uint64_t block = peak_block(level), blocks = (s->frames + block - 1) / block;
    uint32_t n = 0;
    for (uint64_t b = start; b < blocks && n < count; b++, n++) {
        float lo = 0, hi = 0;
        double sum = 0;
        uint64_t from = b * block, to = from + block > s->frames ? s->frames : from + block;
        for (uint64_t f = from; f < to; f++) {
            float v = s->data[f * s->channels + channel];
            if (f == from || v < lo) lo = v;
            if (f == from || v > hi) hi = v;
            sum += (double)v * v;
        }
        min[n] = lo; max[n] = hi; rms[n] = to > from ? (float)sqrt(sum / (double)(to - from)) : 0;
    }
    *read = n;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_sample_read_frames(nd_engine *e, uint64_t sampleId, uint32_t channel, uint64_t start, uint32_t count,
                                        float *output, uint32_t *read)
{
    ENGINE_OR_FAIL(e);
    if (!read || (count && !output)) return nd_fail(ND_INVALID_ARGUMENT, "Bad frame read.");
    *read = 0;
    nd_lock(e);
    nd_sample *s = nd_find_sample(e, sampleId);
    if (!s || channel >= s->channels) { nd_unlock(e); return nd_fail(s ? ND_INVALID_ARGUMENT : ND_MISSING, "No such sample or channel."); }
    uint32_t n = 0;
    for (uint64_t f = start; f < s->frames && n < count; f++, n++) output[n] = s->data[f * s->channels + channel];
    *read = n;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_sample_create_edited(nd_engine *e, uint64_t baseSampleId, NdSampleEdit *edits, uint32_t count, uint64_t *sampleId)
{
    ENGINE_OR_FAIL(e);
    if (!sampleId || (count && !edits)) return nd_fail(ND_INVALID_ARGUMENT, "Bad sample edit.");
    *sampleId = 0;
    nd_lock(e);
    nd_sample *base = nd_find_sample(e, baseSampleId);
    if (!base) { nd_unlock(e); return nd_fail(ND_MISSING, "No sample %llu.", (unsigned long long)baseSampleId); }
    nd_sample s = *base;
    s.data = malloc(base->frames * base->channels * sizeof(float) + sizeof(float));
    if (!s.data) { nd_unlock(e); return nd_fail(ND_OUT_OF_MEMORY, "Out of memory."); }
    memcpy(s.data, base->data, base->frames * base->channels * sizeof(float));
    /* Each edit overwrites Count values of one channel from Frame on. */
    for (uint32_t i = 0; i < count; i++) {
        const NdSampleEdit *ed = &edits[i];
        if (ed->Channel >= s.channels || !ed->Values) continue;
        for (uint32_t k = 0; k < ed->Count && ed->Frame + k < s.frames; k++)
            s.data[(ed->Frame + k) * s.channels + ed->Channel] = ed->Values[k];
    }
    int32_t r = add_sample(e, &s, sampleId);
    nd_unlock(e);
    return r;
}

/* Plain linear resampling to exactly outFrames frames. Unlike the real engine this changes pitch
   with length: the stand-in has no time-stretcher. */
ND_EXPORT int32_t nd_stretch_exact(float *input, uint32_t channels, uint64_t inFrames, double sampleRate, float *output, uint64_t outFrames)
{
    (void)sampleRate;
    if (channels == 0 || (inFrames && !input) || (outFrames && !output)) return nd_fail(ND_INVALID_ARGUMENT, "Bad stretch buffers.");
    for (uint64_t o = 0; o < outFrames; o++) {
        double pos = outFrames > 1 && inFrames > 1 ? (double)o * (double)(inFrames - 1) / (double)(outFrames - 1) : 0;
        uint64_t i0 = (uint64_t)pos;
        double frac = pos - (double)i0;
        for (uint32_t c = 0; c < channels; c++) {
            if (inFrames == 0) { output[o * channels + c] = 0; continue; }
            uint64_t i1 = i0 + 1 < inFrames ? i0 + 1 : i0;
            output[o * channels + c] = (float)(input[i0 * channels + c] * (1 - frac) + input[i1 * channels + c] * frac);
        }
    }
    return ND_OK;
}

/* ---- Preview --------------------------------------------------------------------------------- */

static int32_t preview_start(nd_engine *e, uint64_t sampleId, float gain, double startSeconds)
{
    ENGINE_OR_FAIL(e);
    if (!isfinite(startSeconds) || startSeconds < 0) return nd_fail(ND_INVALID_ARGUMENT, "Preview start must be >= 0 s.");
    nd_lock(e);
    nd_sample *s = nd_find_sample(e, sampleId);
    if (s) { e->preview_id = sampleId; e->preview_gain = gain; e->preview_position = startSeconds; e->preview_playing = 1; }
    nd_unlock(e);
    return s ? ND_OK : nd_fail(ND_MISSING, "No sample %llu.", (unsigned long long)sampleId);
}

ND_EXPORT int32_t nd_preview_start(nd_engine *e, uint64_t sampleId, float gain) { return preview_start(e, sampleId, gain, 0); }
ND_EXPORT int32_t nd_preview_start_at(nd_engine *e, uint64_t sampleId, float gain, double startSeconds) { return preview_start(e, sampleId, gain, startSeconds); }

ND_EXPORT int32_t nd_preview_stop(nd_engine *e)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e); e->preview_playing = 0; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_preview_set_loop(nd_engine *e, int32_t loop)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e); e->preview_loop = loop != 0; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_preview_playing(nd_engine *e, int32_t *playing)
{
    ENGINE_OR_FAIL(e);
    if (!playing) return nd_fail(ND_INVALID_ARGUMENT, "No out pointer.");
    nd_lock(e); *playing = e->preview_playing; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_preview_position(nd_engine *e, double *position)
{
    ENGINE_OR_FAIL(e);
    if (!position) return nd_fail(ND_INVALID_ARGUMENT, "No out pointer.");
    nd_lock(e); *position = e->preview_position; nd_unlock(e);
    return ND_OK;
}

/* ---- Render ---------------------------------------------------------------------------------- */

static float fade_shape(uint32_t shape, double x)
{
    if (x <= 0) return 0;
    if (x >= 1) return 1;
    if (shape == 1) return (float)sin(x * PI / 2);       /* equal power */
    if (shape == 2) return (float)((1 - cos(x * PI)) / 2); /* S-curve */
    return (float)x;
}

/* Gain envelope of a clip at a clip-relative beat: linear between points, held at the ends. */
static float envelope_at(const nd_clip *c, double rel)
{
    uint32_t n = c->clip.GainPointCount;
    if (n == 0 || !c->gains) return 1.0f;
    if (rel <= c->gains[0].Beat) return c->gains[0].Gain;
    for (uint32_t i = 1; i < n; i++) {
        if (rel < c->gains[i].Beat) {
            double span = c->gains[i].Beat - c->gains[i - 1].Beat;
            double x = span > 0 ? (rel - c->gains[i - 1].Beat) / span : 1;
            return (float)(c->gains[i - 1].Gain + (c->gains[i].Gain - c->gains[i - 1].Gain) * x);
        }
    }
    return c->gains[n - 1].Gain;
}

/* Adds one clip's sound at timeline beat b (tempo in BPM) to l and r. */
static void clip_at(nd_engine *e, const nd_clip *c, double b, double tempo, float *l, float *r)
{
    const NdAudioClip *a = &c->clip;
    if (b < a->Start || b >= a->Start + a->Length) return;
    nd_sample *s = nd_find_sample(e, a->SampleId);
    if (!s || s->frames == 0) return;
    double rel = b - a->Start;
    double rate = a->Repitch ? pow(2.0, a->PitchSemitones / 12.0) : 1.0;
    double elapsed = rel * 60.0 / tempo * rate;
    double source;
    if (a->Reverse) {
        double span = a->SourceSpanSeconds > 0 ? a->SourceSpanSeconds : a->Length * 60.0 / tempo * rate;
        source = a->SourceStart + span - elapsed;
    } else {
        source = a->SourceStart + elapsed;
    }
    double pos = source * s->rate;
    if (pos < 0 || pos >= (double)s->frames) return;
    uint64_t i0 = (uint64_t)pos, i1 = i0 + 1 < s->frames ? i0 + 1 : i0;
    float frac = (float)(pos - (double)i0);
    float g = a->Gain * envelope_at(c, rel);
    if (a->FadeIn > 0 && rel < a->FadeIn) g *= fade_shape(a->FadeInShape, rel / a->FadeIn);
    if (a->FadeOut > 0 && a->Length - rel < a->FadeOut) g *= fade_shape(a->FadeOutShape, (a->Length - rel) / a->FadeOut);
    const float *f0 = s->data + i0 * s->channels, *f1 = s->data + i1 * s->channels;
    float vl = f0[0] + (f1[0] - f0[0]) * frac;
    float vr = s->channels > 1 ? f0[1] + (f1[1] - f0[1]) * frac : vl;
    *l += vl * g;
    *r += vr * g;
}

/* While recording, each armed audio track with an input takes n more frames of its input (the
   stand-in's one stereo input carries silence); a take opens at the beat it starts on. */
static void record_block(nd_engine *e, double beat, uint32_t n)
{
    for (size_t i = 0; i < e->track_count; i++) {
        nd_track *t = &e->tracks[i];
        if (!t->listed || !t->desc.Arm || t->desc.Kind != 0 || t->input_first < 0) continue;
        if (!t->take_open) { t->take_open = 1; t->take_start = beat; t->take_frames = 0; }
        t->take_frames += n;
    }
}

/* Creates a folder and its missing parents. */
static void make_folders(const char *path)
{
    char buffer[1024];
    nd_copy_text((uint8_t *)buffer, sizeof buffer, path);
    for (char *p = buffer + 1; *p; p++)
        if (*p == '/') { *p = 0; if (mkdir(buffer, 0777) != 0 && errno != EEXIST) return; *p = '/'; }
    mkdir(buffer, 0777);
}

void nd_finish_takes(nd_engine *e)
{
    for (size_t i = 0; i < e->track_count; i++) {
        nd_track *t = &e->tracks[i];
        if (!t->take_open) continue;
        t->take_open = 0;
        if (e->record_folder[0]) make_folders(e->record_folder);
        uint32_t channels = t->input_channels == 1 ? 1 : 2;
        NdRecordedTake take;
        memset(&take, 0, sizeof take);
        snprintf((char *)take.Path, sizeof take.Path, "%s/Take %llu-%u.wav", e->record_folder[0] ? e->record_folder : ".",
                 (unsigned long long)t->id, ++e->take_serial);
        float *silence = calloc((size_t)t->take_frames * channels + 1, sizeof(float));
        if (!silence || nd_wav_write((const char *)take.Path, silence, t->take_frames, channels, e->sample_rate) != ND_OK) { free(silence); continue; }
        free(silence);
        take.StartBeat = t->take_start;
        take.EndBeat = e->t.Beat;
        take.Frames = t->take_frames;
        take.TrackId = t->id;
        take.SampleRate = e->sample_rate;
        take.Channels = channels;
        NdRecordedTake *grown = realloc(e->takes, (e->take_count + 1) * sizeof *grown);
        if (!grown) continue;
        e->takes = grown;
        e->takes[e->take_count++] = take;
    }
}

/* Plays the track's launched slot for n frames from its launcher position (in place of its
   arrangement clips), looping or ending at the clip length. */
static void launcher_block(nd_engine *e, nd_track *t, uint32_t n, double step, double tempo, float *l, float *r)
{
    int32_t index = t->launcher.Playing;
    nd_slot *slot = (uint32_t)index < t->slot_count && t->slots[index].used ? &t->slots[index] : NULL;
    for (uint32_t i = 0; i < n && slot; i++) {
        double length = slot->length > 0 ? slot->length : slot->clip.clip.Length;
        if (t->launcher.Position >= length) {
            if (!slot->loop || length <= 0) { t->launcher.Playing = -1; t->launcher.Overriding = 0; t->launcher.Position = 0; return; }
            t->launcher.Position = fmod(t->launcher.Position, length);
        }
        if (slot->is_audio) clip_at(e, &slot->clip, slot->clip.clip.Start + t->launcher.Position, tempo, &l[i], &r[i]);
        t->launcher.Position += step;
    }
}

/* Mixes the playing DJ decks into n master frames: each from its position at its tempo, by its
   volume, trim and the crossfader (decks 0 and 2 on side A, 1 and 3 on side B); advances the
   positions and keeps each deck's peak. */
static void dj_block(nd_engine *e, float *master, uint32_t off, uint32_t n)
{
    uint32_t ch = e->channels;
    for (int d = 0; d < ND_DJ_DECKS; d++) {
        NdDjState *st = &e->dj[d];
        float peak = 0;
        if (st->Loaded && st->Playing) {
            float x = e->dj_crossfade < -1 ? -1 : e->dj_crossfade > 1 ? 1 : e->dj_crossfade;
            float side = d % 2 == 0 ? (x > 0 ? 1 - x : 1) : (x < 0 ? 1 + x : 1);
            float gain = e->dj_volume[d] * (float)pow(10.0, e->dj_trim_db[d] / 20.0) * side;
            double step = st->Tempo / 60.0 / e->sample_rate;
            for (uint32_t i = 0; i < n; i++) {
                if (st->LoopEnabled && st->LoopEnd > st->LoopStart && st->Beat >= st->LoopEnd)
                    st->Beat = st->LoopStart + fmod(st->Beat - st->LoopStart, st->LoopEnd - st->LoopStart);
                if (st->Beat >= st->Length) { st->Beat = st->Length; st->Playing = 0; break; }
                float l = 0, r = 0;
                clip_at(e, &e->dj_clip[d], e->dj_clip[d].clip.Start + st->Beat, e->dj_source_tempo[d], &l, &r);
                l *= gain; r *= gain;
                if (fabsf(l) > peak) peak = fabsf(l);
                if (fabsf(r) > peak) peak = fabsf(r);
                master[(off + i) * ch] += l;
                if (ch > 1) master[(off + i) * ch + 1] += r;
                st->Beat += step;
            }
        }
        st->Peak = peak;
    }
}

/* Post-fader gains of a track into the master: its own volume and pan, then those of the group
   or return tracks it is routed through. Returns 0 when it does not reach the master. */
static int route_gains(nd_engine *e, const nd_track *t, int any_solo, float *gl, float *gr)
{
    if (t->desc.Mute || (any_solo && !t->desc.Solo)) return 0;
    float l = 1, r = 1;
    const nd_track *cur = t;
    for (int depth = 0; depth < 16; depth++) {
        if (cur->desc.Mute && cur != t) return 0;
        float pan = cur->desc.Pan;
        /* Balance pan: centre keeps both sides at unity. */
        l *= cur->desc.Volume * (pan > 0 ? 1 - pan : 1);
        r *= cur->desc.Volume * (pan < 0 ? 1 + pan : 1);
        if (cur->desc.Output == NO_OUTPUT) return 0;
        if (cur->desc.Output == 0) break;
        const nd_track *next = nd_find_track(e, cur->desc.Output, 0);
        if (!next || !next->listed || next == cur) break;
        cur = next;
    }
    *gl = l;
    *gr = r;
    return 1;
}

/* Renders frames into master (channels interleaved, may be NULL), optionally into per-track
   stereo stems, and advances the transport. Called with the engine locked. */
static void render_locked(nd_engine *e, float *master, uint32_t frames, const uint64_t *ids, float **stems,
                          uint32_t stem_count, int post_fader)
{
    uint32_t ch = e->channels;
    if (master) memset(master, 0, (size_t)frames * ch * sizeof(float));
    for (uint32_t i = 0; i < stem_count; i++)
        if (stems[i]) memset(stems[i], 0, (size_t)frames * 2 * sizeof(float));
    int any_solo = 0;
    for (size_t i = 0; i < e->track_count; i++)
        if (e->tracks[i].listed && e->tracks[i].desc.Solo) any_solo = 1;
    double beats[CHUNK];
    float l[CHUNK], r[CHUNK];
    double master_peak[2] = {0, 0}, master_sum[2] = {0, 0};
    for (uint32_t off = 0; off < frames; off += CHUNK) {
        uint32_t n = frames - off < CHUNK ? frames - off : CHUNK;
        int playing = e->t.Playing != 0;
        double tempo = e->t.Tempo;
        double step = tempo / 60.0 / e->sample_rate;
        for (uint32_t i = 0; i < n; i++) {
            beats[i] = e->t.Beat;
            if (!playing) continue;
            e->t.Beat += step;
            if (e->t.LoopEnabled && e->t.LoopEnd > e->t.LoopStart && e->t.Beat >= e->t.LoopEnd)
                e->t.Beat = e->t.LoopStart + (e->t.Beat - e->t.LoopEnd);
        }
        if (playing && e->t.Recording) record_block(e, beats[0], n);
        if (playing) { e->t.SampleTime += n; sync_seconds(e); }
        e->clock_beats += n * step;
        e->clock_seconds += (double)n / e->sample_rate;
        for (size_t ti = 0; ti < e->track_count; ti++) {
            nd_track *t = &e->tracks[ti];
            if (!t->listed) continue;
            memset(l, 0, sizeof l);
            memset(r, 0, sizeof r);
            if (playing && t->launcher.Playing >= 0)
                launcher_block(e, t, n, step, tempo, l, r);
            else if (playing)
                for (uint32_t i = 0; i < n; i++)
                    for (uint32_t c = 0; c < t->clip_count; c++) clip_at(e, &t->clips[c], beats[i], tempo, &l[i], &r[i]);
            if (t->tone_on) {
                for (uint32_t i = 0; i < n; i++) {
                    float v = (float)sin(t->tone_phase) * t->tone_gain;
                    l[i] += v; r[i] += v;
                    t->tone_phase = fmod(t->tone_phase + 2 * PI * t->tone_freq / e->sample_rate, 2 * PI);
                }
            }
            /* A track monitoring its input (MonitorMode.In) takes its input channels of the block. */
            if (e->input && t->monitor == 2 && t->input_first >= 0 && (uint32_t)t->input_first < e->input_channels) {
                uint32_t ic = e->input_channels, a = (uint32_t)t->input_first;
                uint32_t b = t->input_channels == 2 && a + 1 < ic ? a + 1 : a;
                for (uint32_t i = 0; i < n; i++) { l[i] += e->input[(off + i) * ic + a]; r[i] += e->input[(off + i) * ic + b]; }
            }
            if (e->proxy_count) nd_fx_proxy_run(e, t, l, r, n);
            float gl = 0, gr = 0;
            int audible = route_gains(e, t, any_solo, &gl, &gr);
            /* The track's own fader (volume, pan, mute), without its routing. */
            float fl = t->desc.Mute ? 0 : t->desc.Volume * (t->desc.Pan > 0 ? 1 - t->desc.Pan : 1);
            float fr = t->desc.Mute ? 0 : t->desc.Volume * (t->desc.Pan < 0 ? 1 + t->desc.Pan : 1);
            for (uint32_t si = 0; si < stem_count; si++) {
                if (ids[si] != t->id || !stems[si]) continue;
                for (uint32_t i = 0; i < n; i++) {
                    stems[si][(off + i) * 2] = post_fader ? l[i] * fl : l[i];
                    stems[si][(off + i) * 2 + 1] = post_fader ? r[i] * fr : r[i];
                }
            }
            float peak_l = 0, peak_r = 0;
            double sum_l = 0, sum_r = 0;
            for (uint32_t i = 0; i < n; i++) {
                float ml = l[i] * fl, mr = r[i] * fr;
                if (fabsf(ml) > peak_l) peak_l = fabsf(ml);
                if (fabsf(mr) > peak_r) peak_r = fabsf(mr);
                sum_l += (double)ml * ml; sum_r += (double)mr * mr;
                if (audible && master) {
                    master[(off + i) * ch] += l[i] * gl;
                    if (ch > 1) master[(off + i) * ch + 1] += r[i] * gr;
                }
            }
            t->meter.Peak[0] = t->meter.TruePeak[0] = peak_l;
            t->meter.Peak[1] = t->meter.TruePeak[1] = peak_r;
            t->meter.Rms[0] = (float)sqrt(sum_l / n);
            t->meter.Rms[1] = (float)sqrt(sum_r / n);
        }
        if (!master) continue;
        if (e->dj_enabled) dj_block(e, master, off, n);
        if (e->preview_playing) {
            nd_sample *s = nd_find_sample(e, e->preview_id);
            for (uint32_t i = 0; i < n && s && e->preview_playing; i++) {
                uint64_t f = (uint64_t)(e->preview_position * s->rate);
                if (f >= s->frames) {
                    if (e->preview_loop && s->frames) { e->preview_position = 0; f = 0; }
                    else { e->preview_playing = 0; break; }
                }
                float vl = s->data[f * s->channels], vr = s->channels > 1 ? s->data[f * s->channels + 1] : vl;
                master[(off + i) * ch] += vl * e->preview_gain;
                if (ch > 1) master[(off + i) * ch + 1] += vr * e->preview_gain;
                e->preview_position += 1.0 / e->sample_rate;
            }
            if (!s) e->preview_playing = 0;
        }
        if (e->tone_on) {
            for (uint32_t i = 0; i < n; i++) {
                float v = (float)sin(e->tone_phase) * e->tone_gain;
                for (uint32_t c = 0; c < ch; c++) master[(off + i) * ch + c] += v;
                e->tone_phase = fmod(e->tone_phase + 2 * PI * e->tone_freq / e->sample_rate, 2 * PI);
            }
        }
        for (uint32_t i = 0; i < n; i++)
            for (uint32_t c = 0; c < 2 && c < ch; c++) {
                double v = master[(off + i) * ch + c];
                if (fabs(v) > master_peak[c]) master_peak[c] = fabs(v);
                master_sum[c] += v * v;
            }
    }
    nd_track *m = master && frames ? nd_find_track(e, 0, 1) : NULL;
    if (m) {
        for (int c = 0; c < 2; c++) {
            m->meter.Peak[c] = m->meter.TruePeak[c] = (float)master_peak[c];
            m->meter.Rms[c] = (float)sqrt(master_sum[c] / frames);
        }
        if (ch == 1) m->meter.Peak[1] = m->meter.TruePeak[1] = m->meter.Peak[0], m->meter.Rms[1] = m->meter.Rms[0];
    }
}

/* While master capture is on, queues the rendered master (its first two channels) for
   nd_engine_read_master_capture; a full queue drops its oldest frames and reports the gap. */
static void capture_master(nd_engine *e, const float *master, uint32_t frames)
{
    if (!e->master_capture || !e->master_ring) return;
    uint32_t ch = e->channels;
    for (uint32_t i = 0; i < frames; i++) {
        if (e->master_count == ND_MASTER_CAPTURE_FRAMES) {
            e->master_head = (e->master_head + 1) % ND_MASTER_CAPTURE_FRAMES;
            e->master_count--;
            e->master_overflow = 1;
        }
        uint32_t at = (e->master_head + e->master_count++) % ND_MASTER_CAPTURE_FRAMES;
        e->master_ring[at * 2] = master[(size_t)i * ch];
        e->master_ring[at * 2 + 1] = master[(size_t)i * ch + (ch > 1)];
    }
}

ND_EXPORT int32_t nd_engine_set_master_capture(nd_engine *e, int32_t enabled)
{
    ENGINE_OR_FAIL(e);
    float *ring = enabled ? calloc((size_t)ND_MASTER_CAPTURE_FRAMES * 2, sizeof(float)) : NULL;
    if (enabled && !ring) return nd_fail(ND_OUT_OF_MEMORY, "Out of memory.");
    nd_lock(e);
    e->master_capture = enabled != 0;
    if (enabled && !e->master_ring) { e->master_ring = ring; ring = NULL; }
    nd_unlock(e);
    free(ring);
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_read_master_capture(nd_engine *e, float *stereo, uint32_t frames, uint32_t *count, int32_t *overflow)
{
    ENGINE_OR_FAIL(e);
    if (!count || !overflow || (frames && !stereo)) return nd_fail(ND_INVALID_ARGUMENT, "Bad master capture read.");
    nd_lock(e);
    uint32_t n = 0;
    while (n < frames && e->master_count) {
        stereo[n * 2] = e->master_ring[e->master_head * 2];
        stereo[n * 2 + 1] = e->master_ring[e->master_head * 2 + 1];
        e->master_head = (e->master_head + 1) % ND_MASTER_CAPTURE_FRAMES;
        e->master_count--;
        n++;
    }
    *count = n;
    *overflow = e->master_overflow;
    e->master_overflow = 0;
    nd_unlock(e);
    return ND_OK;
}

/* Renders with an input block (inputChannels interleaved): tracks monitoring their input hear it. */
ND_EXPORT int32_t nd_engine_render_input(nd_engine *e, float *input, uint32_t inputChannels, float *output, uint32_t frames)
{
    ENGINE_OR_FAIL(e);
    if (frames && !output) return nd_fail(ND_INVALID_ARGUMENT, "No output buffer.");
    nd_lock(e);
    e->input = inputChannels ? input : NULL;
    e->input_channels = inputChannels;
    render_locked(e, output, frames, NULL, NULL, 0, 1);
    e->input = NULL;
    capture_master(e, output, frames);
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_render(nd_engine *e, float *output, uint32_t frames)
{
    return nd_engine_render_input(e, NULL, 0, output, frames);
}

ND_EXPORT int32_t nd_engine_render_hosted(nd_engine *e, float *input, uint32_t inputChannels, float *output, uint32_t frames)
{
    (void)input; (void)inputChannels;
    return nd_engine_render(e, output, frames);
}

ND_EXPORT int32_t nd_engine_render_track(nd_engine *e, uint64_t trackId, float *master, float *stereo, uint32_t frames)
{
    ENGINE_OR_FAIL(e);
    if (frames && (!master || !stereo)) return nd_fail(ND_INVALID_ARGUMENT, "No output buffers.");
    nd_lock(e);
    nd_track *t = nd_find_track(e, trackId, 0);
    if (!t || !t->listed) { nd_unlock(e); return nd_fail(ND_MISSING, "No track %llu.", (unsigned long long)trackId); }
    /* Render only this track: the others sit out for the block. */
    int *was = calloc(e->track_count, sizeof *was);
    if (!was) { nd_unlock(e); return nd_fail(ND_OUT_OF_MEMORY, "Out of memory."); }
    for (size_t i = 0; i < e->track_count; i++) { was[i] = e->tracks[i].listed; if (e->tracks[i].id != trackId) e->tracks[i].listed = 0; }
    uint64_t id = trackId;
    int tone = e->tone_on, preview = e->preview_playing, dj = e->dj_enabled;
    e->tone_on = 0; e->preview_playing = 0; e->dj_enabled = 0;
    render_locked(e, master, frames, &id, &stereo, 1, 1);
    e->tone_on = tone; e->preview_playing = preview; e->dj_enabled = dj;
    for (size_t i = 0; i < e->track_count; i++) e->tracks[i].listed = was[i];
    free(was);
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_render_stems(nd_engine *e, uint64_t *trackIds, float **stems, uint32_t count, int32_t postFader,
                                         float *master, uint32_t frames)
{
    ENGINE_OR_FAIL(e);
    if ((count && (!trackIds || !stems)) || (frames && !master)) return nd_fail(ND_INVALID_ARGUMENT, "No stem buffers.");
    nd_lock(e);
    render_locked(e, master, frames, trackIds, stems, count, postFader != 0);
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_track_read_meter(nd_engine *e, uint64_t trackId, NdMeter *meter)
{
    ENGINE_OR_FAIL(e);
    if (!meter) return nd_fail(ND_INVALID_ARGUMENT, "No meter out pointer.");
    nd_lock(e);
    nd_track *t = nd_find_track(e, trackId, 0);
    if (t) *meter = t->meter; else memset(meter, 0, sizeof *meter);
    nd_unlock(e);
    return ND_OK;
}

/* Renders a track range offline (other tracks silent) and writes it as a float WAV file. */
ND_EXPORT int32_t nd_track_bounce(nd_engine *e, uint64_t trackId, double startBeat, double endBeat, double tailSeconds, const char *path)
{
    ENGINE_OR_FAIL(e);
    if (!path || !isfinite(startBeat) || !(endBeat > startBeat) || !(tailSeconds >= 0))
        return nd_fail(ND_INVALID_ARGUMENT, "Bounce needs a path and start < end.");
    nd_lock(e);
    nd_track *t = nd_find_track(e, trackId, 0);
    if (!t || !t->listed) { nd_unlock(e); return nd_fail(ND_MISSING, "No track %llu.", (unsigned long long)trackId); }
    NdTransportState saved = e->t;
    double seconds = (endBeat - startBeat) * 60.0 / e->t.Tempo + tailSeconds;
    uint64_t frames = (uint64_t)ceil(seconds * e->sample_rate);
    float *out = malloc(frames * 2 * sizeof(float) + sizeof(float));
    float *scratch = malloc((size_t)e->max_block * e->channels * sizeof(float) + sizeof(float));
    int *was = calloc(e->track_count + 1, sizeof *was);
    if (!out || !scratch || !was) { free(out); free(scratch); free(was); nd_unlock(e); return nd_fail(ND_OUT_OF_MEMORY, "Out of memory."); }
    for (size_t i = 0; i < e->track_count; i++) { was[i] = e->tracks[i].listed; if (e->tracks[i].id != trackId) e->tracks[i].listed = 0; }
    int tone = e->tone_on, preview = e->preview_playing, dj = e->dj_enabled;
    e->tone_on = 0; e->preview_playing = 0; e->dj_enabled = 0;
    e->t.Beat = startBeat; e->t.Playing = 1; e->t.LoopEnabled = 0;
    uint64_t id = trackId;
    for (uint64_t done = 0; done < frames;) {
        uint32_t n = frames - done < e->max_block ? (uint32_t)(frames - done) : e->max_block;
        float *stem = out + done * 2;
        render_locked(e, scratch, n, &id, &stem, 1, 1);
        done += n;
    }
    e->tone_on = tone; e->preview_playing = preview; e->dj_enabled = dj;
    for (size_t i = 0; i < e->track_count; i++) e->tracks[i].listed = was[i];
    e->t = saved;
    nd_unlock(e);
    int32_t r = nd_wav_write(path, out, frames, 2, e->sample_rate);
    free(out); free(scratch); free(was);
    return r;
}

/* ---- The device-less audio stream ------------------------------------------------------------ */

/* With no audio device, a started stream renders blocks in real time into a discarded buffer,
   so the transport moves as it would with a device. Offline rendering pauses it. */
static void *audio_loop(void *arg)
{
    nd_engine *e = arg;
    uint32_t block = e->audio.BufferSize ? e->audio.BufferSize : e->max_block;
    if (block > e->max_block) block = e->max_block;
    float *scratch = malloc((size_t)block * e->channels * sizeof(float));
    while (!e->audio_stop && scratch) {
        nd_lock(e);
        if (!e->offline) { render_locked(e, scratch, block, NULL, NULL, 0, 1); capture_master(e, scratch, block); }
        double seconds = (double)block / e->sample_rate;
        nd_unlock(e);
        struct timespec ts = { (time_t)seconds, (long)((seconds - (double)(time_t)seconds) * 1e9) };
        nanosleep(&ts, NULL);
    }
    free(scratch);
    return NULL;
}

static void stop_audio_thread(nd_engine *e)
{
    if (!e->audio_thread_started) return;
    e->audio_stop = 1;
    pthread_join(e->audio_thread, NULL);
    e->audio_thread_started = 0;
    e->audio_stop = 0;
}

ND_EXPORT int32_t nd_engine_audio_start(nd_engine *e)
{
    ENGINE_OR_FAIL(e);
    if (e->audio_thread_started) return ND_OK;
    e->audio_stop = 0;
    if (pthread_create(&e->audio_thread, NULL, audio_loop, e) != 0) return nd_fail(ND_DEVICE, "Could not start the audio stream.");
    e->audio_thread_started = 1;
    nd_lock(e); e->audio_running = 1; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_audio_stop(nd_engine *e)
{
    ENGINE_OR_FAIL(e);
    stop_audio_thread(e);
    nd_lock(e); e->audio_running = 0; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_audio_is_running(nd_engine *e)
{
    if (!e) return 0;
    nd_lock(e);
    int running = e->audio_running;
    nd_unlock(e);
    return running;
}

ND_EXPORT int32_t nd_engine_audio_configure(nd_engine *e, const NdAudioConfig *config)
{
    ENGINE_OR_FAIL(e);
    if (!config || config->StructSize != sizeof *config)
        return nd_fail(ND_INVALID_ARGUMENT, "Audio config has the wrong StructSize (call nd_audio_config_init).");
    if (config->SampleRate != 0 && (config->SampleRate < 8000 || config->SampleRate > 768000))
        return nd_fail(ND_INVALID_ARGUMENT, "Sample rate %u is out of range.", config->SampleRate);
    nd_lock(e);
    e->audio = *config;
    if (config->SampleRate) e->sample_rate = config->SampleRate;
    e->device_event_generation++;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_audio_get_status(nd_engine *e, NdAudioStatus *status)
{
    ENGINE_OR_FAIL(e);
    if (!status) return nd_fail(ND_INVALID_ARGUMENT, "No status out pointer.");
    memset(status, 0, sizeof *status);
    nd_lock(e);
    status->Running = e->audio_running;
    status->SampleRate = e->sample_rate;
    status->RequestedBufferSize = e->audio.BufferSize;
    status->BufferSize = e->audio.BufferSize ? e->audio.BufferSize : e->max_block;
    status->InputChannels = e->audio.InputChannels < 2 ? e->audio.InputChannels : 2;   /* one stereo input */
    status->Latency = 0;
    memcpy(status->DeviceId, e->audio.DeviceId, sizeof status->DeviceId);
    status->DeviceId[sizeof status->DeviceId - 1] = 0;
    nd_copy_text(status->DeviceName, sizeof status->DeviceName, "No audio device (engine stand-in)");
    status->OutputChannels = e->channels;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT uint32_t nd_engine_audio_device_events(nd_engine *e, int32_t *deviceEvent)
{
    if (deviceEvent) *deviceEvent = 0;
    if (!e) return 0;
    nd_lock(e);
    uint32_t generation = e->device_event_generation;
    nd_unlock(e);
    return generation;
}

ND_EXPORT int32_t nd_engine_set_audio_threads(nd_engine *e, uint32_t workers)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e); e->audio_threads = workers; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT uint32_t nd_engine_get_audio_threads(nd_engine *e)
{
    if (!e) return 0;
    nd_lock(e);
    uint32_t n = e->audio_threads;
    nd_unlock(e);
    return n;
}

ND_EXPORT uint64_t nd_engine_get_stream_misses(nd_engine *e)
{
    if (!e) return 0;
    nd_lock(e);
    uint64_t n = e->stream_misses;
    nd_unlock(e);
    return n;
}

ND_EXPORT float nd_engine_get_cpu_load(nd_engine *e) { (void)e; return 0.0f; }
ND_EXPORT float nd_track_get_cpu_load(nd_engine *e, uint64_t trackId) { (void)e; (void)trackId; return 0.0f; }

ND_EXPORT int32_t nd_engine_get_latency(nd_engine *e, uint32_t *samples)
{
    ENGINE_OR_FAIL(e);
    if (!samples) return nd_fail(ND_INVALID_ARGUMENT, "No out pointer.");
    *samples = 0;
    return ND_OK;
}
