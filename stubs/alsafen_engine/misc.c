/*
 * misc.c - PLAIN STAND-IN of the native AlsaFen engine (not the real engine): devices (the
 * built-in types of devices.c, values kept per slot, audio passed through), MIDI ports and
 * queues, notes played into the engine (capture history, recording on armed tracks), DJ deck
 * controls, the clip launcher, recorded takes, CV, hands and the analysis entry points.
 * A plug-in device passes audio through and its editor is a blank surface. There are no plug-in
 * binaries, MIDI ports or analysers: those listings are empty and measurement or analysis calls
 * report Unsupported.
 */
#define _POSIX_C_SOURCE 200809L
#include "alsafen_engine.h"

#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static int32_t unsupported(const char *what)
{
    return nd_fail(ND_UNSUPPORTED, "%s is not available in the engine stand-in (no audio hardware, plug-in binaries or analysers).", what);
}

int32_t nd_text_out(const char *text, size_t length, uint8_t *buffer, uint32_t capacity, uint32_t *size)
{
    if (!size) return nd_fail(ND_INVALID_ARGUMENT, "No size out pointer.");
    *size = (uint32_t)length;
    if (!buffer || capacity == 0) return ND_OK;
    if (length > capacity) return nd_fail(ND_INVALID_ARGUMENT, "Buffer too small: %u bytes needed.", (unsigned)length);
    memcpy(buffer, text, length);
    if (length < capacity) buffer[length] = 0;
    return ND_OK;
}

/* ---- Device types and devices ---------------------------------------------------------------- */

ND_EXPORT uint32_t nd_device_type_count(void) { return nd_device_type_total; }

ND_EXPORT int32_t nd_device_type_info(uint32_t index, uint8_t *id, uint32_t idCapacity, uint8_t *name, uint32_t nameCapacity)
{
    if (index >= nd_device_type_total) return nd_fail(ND_MISSING, "No device type %u.", index);
    if (id) nd_copy_text(id, idCapacity, nd_device_types[index].id);
    if (name) nd_copy_text(name, nameCapacity, nd_device_types[index].name);
    return ND_OK;
}

/* The built-in types that take a sidechain input (as 001_AlsaFenCore DeviceTypes.AcceptsSidechain). */
static const char *const sidechain_types[] = {
    "compressor", "autofilter", "phasealign", "gate", "glue", "multiband", "envfollow", "dynamiceq", "envfilter",
    "vocoder", "kbcheck", "matcheq", "psybass", "spacer", "volumeshaper", "masteringeq", "vintagecomp",
};

ND_EXPORT int32_t nd_device_type_accepts_sidechain(const char *typeId)
{
    for (size_t i = 0; typeId && i < sizeof sidechain_types / sizeof sidechain_types[0]; i++)
        if (strcmp(sidechain_types[i], typeId) == 0) return 1;
    return 0;
}

ND_EXPORT int32_t nd_device_type_param_count(const char *typeId, uint32_t *count)
{
    if (!typeId || !count) return nd_fail(ND_INVALID_ARGUMENT, "Bad parameter count request.");
    const nd_type_def *t = nd_find_type(typeId);
    *count = t ? t->count : 0;
    return ND_OK;
}

/* The n-th '|'-separated label of a list: its start and length, or NULL past the end. */
static const char *label_at(const char *labels, uint32_t n, size_t *length)
{
    const char *p = labels;
    if (!p || !*p) return NULL;
    for (uint32_t i = 0; i < n; i++) {
        p = strchr(p, '|');
        if (!p) return NULL;
        p++;
    }
    const char *end = strchr(p, '|');
    *length = end ? (size_t)(end - p) : strlen(p);
    return p;
}

static uint32_t label_count(const char *labels)
{
    size_t length;
    uint32_t n = 0;
    while (label_at(labels, n, &length)) n++;
    return n;
}

/* Fills a parameter description; up to 8 labels sit inline in 24-byte strides (the caller
   fetches longer lists one label at a time). */
static void fill_info(const nd_param_def *d, NdParamInfo *info)
{
    memset(info, 0, sizeof *info);
    nd_copy_text(info->Id, sizeof info->Id, d->id);
    nd_copy_text(info->Name, sizeof info->Name, d->name);
    nd_copy_text(info->Unit, sizeof info->Unit, d->unit);
    info->Min = d->min;
    info->Max = d->max;
    info->DefaultValue = d->def;
    info->Kind = d->kind;
    info->Logarithmic = d->log;
    uint32_t n = label_count(d->labels);
    info->EnumCount = n < 8 ? n : 8;
    for (uint32_t i = 0; i < info->EnumCount; i++) {
        size_t length;
        const char *label = label_at(d->labels, i, &length);
        if (length > 23) length = 23;
        memcpy(info->EnumLabels + i * 24, label, length);
    }
}

static const nd_param_def *type_param(const char *typeId, uint32_t index)
{
    const nd_type_def *t = nd_find_type(typeId);
    return t && index < t->count ? &t->params[index] : NULL;
}

ND_EXPORT int32_t nd_device_type_param_info(const char *typeId, uint32_t index, NdParamInfo *info)
{
    const nd_param_def *d = type_param(typeId, index);
    if (!info) return nd_fail(ND_INVALID_ARGUMENT, "No info out pointer.");
    if (!d) { memset(info, 0, sizeof *info); return nd_fail(ND_INVALID_ARGUMENT, "Device type %s has no parameter %u.", typeId ? typeId : "", index); }
    fill_info(d, info);
    return ND_OK;
}

ND_EXPORT int32_t nd_device_type_param_enum_label(const char *typeId, uint32_t param, uint32_t index, uint8_t *label, uint32_t capacity, uint32_t *count)
{
    if (!count) return nd_fail(ND_INVALID_ARGUMENT, "No count out pointer.");
    const nd_param_def *d = type_param(typeId, param);
    *count = d ? label_count(d->labels) : 0;
    if (label && capacity) label[0] = 0;
    size_t length;
    const char *text = d ? label_at(d->labels, index, &length) : NULL;
    if (text && label && capacity) {
        if (length >= capacity) length = capacity - 1;
        memcpy(label, text, length);
        label[length] = 0;
    }
    return ND_OK;
}

/* Gives a device slot a type: its parameters start at the type's defaults. */
static void init_device(nd_device *d, const char *typeId)
{
    free(d->state);
    memset(d, 0, sizeof *d);
    d->used = typeId[0] != 0;
    nd_copy_text((uint8_t *)d->type_id, sizeof d->type_id, typeId);
    const nd_type_def *t = nd_find_type(d->type_id);
    d->param_count = t ? (t->count < ND_MAX_PARAMS ? t->count : ND_MAX_PARAMS) : 0;
    for (uint32_t i = 0; i < d->param_count; i++) d->params[i] = t->params[i].def;
}

/* The device stored in a track's slot (0 the instrument, n the effect n - 1), or NULL. */
static nd_device *device_at(nd_engine *e, uint64_t trackId, uint32_t slot, int create)
{
    if (slot >= ND_MAX_DEVICE_SLOTS) return NULL;
    nd_track *t = nd_find_track(e, trackId, create);
    if (!t) return NULL;
    nd_device *d = &t->devices[slot];
    if (!d->used && !create) return NULL;
    d->used = 1;
    return d;
}

static int32_t no_device(uint64_t trackId, uint32_t slot)
{
    return nd_fail(ND_MISSING, "No device in slot %u of track %llu.", slot, (unsigned long long)trackId);
}

ND_EXPORT int32_t nd_track_set_instrument(nd_engine *e, uint64_t trackId, const char *typeId)
{
    ENGINE_OR_FAIL(e);
    if (!typeId) return nd_fail(ND_INVALID_ARGUMENT, "No instrument type.");
    nd_lock(e);
    nd_track *t = nd_find_track(e, trackId, 1);
    if (t) init_device(&t->devices[0], typeId);
    nd_unlock(e);
    return t ? ND_OK : nd_fail(ND_OUT_OF_MEMORY, "Out of memory.");
}

ND_EXPORT int32_t nd_track_set_effects(nd_engine *e, uint64_t trackId, NdEffectDesc *effects, uint32_t count)
{
    ENGINE_OR_FAIL(e);
    if ((count && !effects) || count >= ND_MAX_DEVICE_SLOTS) return nd_fail(ND_INVALID_ARGUMENT, "Bad effect chain (%u effects).", count);
    nd_lock(e);
    nd_track *t = nd_find_track(e, trackId, 1);
    if (!t) { nd_unlock(e); return nd_fail(ND_OUT_OF_MEMORY, "Out of memory."); }
    for (uint32_t slot = 1; slot < ND_MAX_DEVICE_SLOTS; slot++) {
        nd_device *d = &t->devices[slot];
        const NdEffectDesc *fx = slot - 1 < count ? &effects[slot - 1] : NULL;
        /* A slot keeping the same type keeps its parameters and state. */
        if (fx && d->used && strncmp(d->type_id, (const char *)fx->TypeId, sizeof d->type_id) == 0) { d->bypass = fx->Bypass; continue; }
        if (!fx) { free(d->state); memset(d, 0, sizeof *d); continue; }
        char type[sizeof d->type_id];
        memcpy(type, fx->TypeId, sizeof type);
        type[sizeof type - 1] = 0;
        init_device(d, type);
        d->used = 1;
        d->bypass = fx->Bypass;
    }
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_device_set_bypass(nd_engine *e, uint64_t trackId, uint32_t slot, int32_t bypass)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e);
    nd_device *d = device_at(e, trackId, slot, 0);
    if (d) d->bypass = bypass != 0;
    nd_unlock(e);
    return d ? ND_OK : no_device(trackId, slot);
}

ND_EXPORT int32_t nd_device_set_param(nd_engine *e, uint64_t trackId, uint32_t slot, uint32_t index, float value)
{
    ENGINE_OR_FAIL(e);
    if (index >= ND_MAX_PARAMS) return nd_fail(ND_INVALID_ARGUMENT, "Parameter %u is out of range.", index);
    nd_lock(e);
    nd_device *d = device_at(e, trackId, slot, 0);
    if (d) d->params[index] = value;
    nd_unlock(e);
    return d ? ND_OK : no_device(trackId, slot);
}

ND_EXPORT int32_t nd_device_get_param(nd_engine *e, uint64_t trackId, uint32_t slot, uint32_t index, float *value)
{
    ENGINE_OR_FAIL(e);
    if (!value || index >= ND_MAX_PARAMS) return nd_fail(ND_INVALID_ARGUMENT, "Parameter %u is out of range.", index);
    *value = 0;
    nd_lock(e);
    nd_device *d = device_at(e, trackId, slot, 0);
    if (d) *value = d->params[index];
    nd_unlock(e);
    return d ? ND_OK : no_device(trackId, slot);
}

/* The stand-in has no modulation: the modulated value is the stored one. */
ND_EXPORT int32_t nd_device_get_modulated_param(nd_engine *e, uint64_t trackId, uint32_t slot, uint32_t index, float *value)
{
    return nd_device_get_param(e, trackId, slot, index, value);
}

ND_EXPORT int32_t nd_device_is_instrument(nd_engine *e, uint64_t trackId, uint32_t slot, int32_t *instrument)
{
    ENGINE_OR_FAIL(e);
    if (!instrument) return nd_fail(ND_INVALID_ARGUMENT, "No out pointer.");
    nd_lock(e);
    nd_device *d = device_at(e, trackId, slot, 0);
    *instrument = d && slot == 0;
    nd_unlock(e);
    return d ? ND_OK : no_device(trackId, slot);
}

ND_EXPORT int32_t nd_device_param_count(nd_engine *e, uint64_t trackId, uint32_t slot, uint32_t *count)
{
    ENGINE_OR_FAIL(e);
    if (!count) return nd_fail(ND_INVALID_ARGUMENT, "No out pointer.");
    *count = 0;
    nd_lock(e);
    nd_device *d = device_at(e, trackId, slot, 0);
    if (d) *count = d->param_count;
    nd_unlock(e);
    return d ? ND_OK : no_device(trackId, slot);
}

ND_EXPORT int32_t nd_device_param_info(nd_engine *e, uint64_t trackId, uint32_t slot, uint32_t index, NdParamInfo *info)
{
    ENGINE_OR_FAIL(e);
    if (!info) return nd_fail(ND_INVALID_ARGUMENT, "No info out pointer.");
    memset(info, 0, sizeof *info);
    nd_lock(e);
    nd_device *d = device_at(e, trackId, slot, 0);
    const nd_param_def *p = d && index < d->param_count ? type_param(d->type_id, index) : NULL;
    if (p) fill_info(p, info);
    nd_unlock(e);
    if (!d) return no_device(trackId, slot);
    return p ? ND_OK : nd_fail(ND_INVALID_ARGUMENT, "The device has no parameter %u.", index);
}

ND_EXPORT int32_t nd_device_load_state(nd_engine *e, uint64_t trackId, uint32_t slot, uint8_t *data, uint32_t size)
{
    ENGINE_OR_FAIL(e);
    if (size && !data) return nd_fail(ND_INVALID_ARGUMENT, "No state bytes.");
    uint8_t *copy = size ? malloc(size) : NULL;
    if (size && !copy) return nd_fail(ND_OUT_OF_MEMORY, "Out of memory.");
    if (size) memcpy(copy, data, size);
    nd_lock(e);
    nd_device *d = device_at(e, trackId, slot, 0);
    if (d) { free(d->state); d->state = copy; d->state_size = size; }
    nd_unlock(e);
    if (!d) { free(copy); return no_device(trackId, slot); }
    return ND_OK;
}

ND_EXPORT int32_t nd_device_save_state(nd_engine *e, uint64_t trackId, uint32_t slot, uint8_t *buffer, uint32_t capacity, uint32_t *size)
{
    ENGINE_OR_FAIL(e);
    if (!size) return nd_fail(ND_INVALID_ARGUMENT, "No size out pointer.");
    *size = 0;
    nd_lock(e);
    nd_device *d = device_at(e, trackId, slot, 0);
    int32_t r = d ? ND_OK : no_device(trackId, slot);
    if (d) {
        *size = d->state_size;
        if (buffer && capacity) {
            if (capacity < d->state_size) r = nd_fail(ND_INVALID_ARGUMENT, "State buffer too small.");
            else if (d->state_size) memcpy(buffer, d->state, d->state_size);
        }
    }
    nd_unlock(e);
    return r;
}

/* Sample-loading devices: the stand-in checks that the file reads as audio and keeps nothing. */
static int32_t check_audio_file(nd_engine *e, const char *path)
{
    ENGINE_OR_FAIL(e);
    if (!path) return nd_fail(ND_INVALID_ARGUMENT, "No sample path.");
    nd_sample s;
    int32_t r = nd_wav_read(path, &s);
    if (r == ND_OK) free(s.data);
    return r;
}

ND_EXPORT int32_t nd_sampler_load_file(nd_engine *e, uint64_t trackId, const char *path) { (void)trackId; return check_audio_file(e, path); }
ND_EXPORT int32_t nd_drum_rack_load_pad(nd_engine *e, uint64_t trackId, uint32_t pad, const char *path) { (void)trackId; (void)pad; return check_audio_file(e, path); }
ND_EXPORT int32_t nd_device_load_sample(nd_engine *e, uint64_t trackId, uint32_t slot, const char *path) { (void)trackId; (void)slot; return check_audio_file(e, path); }
ND_EXPORT int32_t nd_device_load_pad_sample(nd_engine *e, uint64_t trackId, uint32_t slot, uint32_t pad, const char *path) { (void)trackId; (void)slot; (void)pad; return check_audio_file(e, path); }

/* A plug-in device's editor is a blank surface of ND_EDITOR_WIDTH by ND_EDITOR_HEIGHT: the stand-in
   draws nothing into the parent view, so the host window shows its own empty area. */
#define ND_EDITOR_WIDTH 480u
#define ND_EDITOR_HEIGHT 320u

/* A plug-in type as DeviceTypes.IsPlugin reads it: its format, a colon, and a '|' in the id. */
static int is_plugin_type(const char *type)
{
    return (strncmp(type, "clap:", 5) == 0 || strncmp(type, "vst3:", 5) == 0 || strncmp(type, "au:", 3) == 0)
        && strchr(type, '|') != NULL;
}

ND_EXPORT int32_t nd_device_has_editor(nd_engine *e, uint64_t trackId, uint32_t slot)
{
    if (!e) return 0;
    nd_lock(e);
    nd_device *d = device_at(e, trackId, slot, 0);
    int has = d && is_plugin_type(d->type_id);
    nd_unlock(e);
    return has;
}

ND_EXPORT int32_t nd_device_open_editor(nd_engine *e, uint64_t trackId, uint32_t slot, intptr_t parent, uint32_t *width, uint32_t *height)
{
    ENGINE_OR_FAIL(e);
    (void)parent;
    if (width) *width = 0;
    if (height) *height = 0;
    nd_lock(e);
    nd_device *d = device_at(e, trackId, slot, 0);
    int plugin = d && is_plugin_type(d->type_id);
    nd_unlock(e);
    if (!d) return no_device(trackId, slot);
    if (!plugin) return nd_fail(ND_UNSUPPORTED, "The device in slot %u of track %llu has no editor.", slot, (unsigned long long)trackId);
    if (width) *width = ND_EDITOR_WIDTH;
    if (height) *height = ND_EDITOR_HEIGHT;
    return ND_OK;
}

ND_EXPORT int32_t nd_device_close_editor(nd_engine *e, uint64_t trackId, uint32_t slot)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e);
    nd_device *d = device_at(e, trackId, slot, 0);
    nd_unlock(e);
    return d ? ND_OK : no_device(trackId, slot);
}

ND_EXPORT int32_t nd_editor_window_open(nd_engine *e, uint64_t trackId, uint32_t slot, const char *title, intptr_t *window)
{
    (void)e; (void)trackId; (void)slot; (void)title;
    if (window) *window = 0;
    return unsupported("A plug-in editor window");
}

ND_EXPORT int32_t nd_editor_window_open_hidden(nd_engine *e, uint64_t trackId, uint32_t slot, const char *title, intptr_t *window)
{
    return nd_editor_window_open(e, trackId, slot, title, window);
}

ND_EXPORT int32_t nd_editor_window_native_view(intptr_t window, intptr_t *view, int32_t *kind, double *width, double *height)
{
    (void)window;
    if (view) *view = 0;
    if (kind) *kind = 0;
    if (width) *width = 0;
    if (height) *height = 0;
    return unsupported("A plug-in editor window");
}

/* ---- MIDI queues ------------------------------------------------------------------------------ */

static void queue_push(nd_midi_queue *q, const NdMidiMessage *m)
{
    if (q->count == ND_MIDI_QUEUE) { q->head = (q->head + 1) % ND_MIDI_QUEUE; q->count--; q->dropped++; }
    q->items[(q->head + q->count++) % ND_MIDI_QUEUE] = *m;
}

static int32_t inject(nd_engine *e, const char *sourceId, uint8_t status, uint8_t data1, uint8_t data2)
{
    ENGINE_OR_FAIL(e);
    NdMidiMessage m;
    memset(&m, 0, sizeof m);
    m.Status = status; m.Data1 = data1; m.Data2 = data2;
    nd_copy_text(m.SourceId, sizeof m.SourceId, sourceId && sourceId[0] ? sourceId : "virtual");
    nd_lock(e);
    queue_push(&e->midi_input, &m);
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_inject(nd_engine *e, uint8_t status, uint8_t data1, uint8_t data2) { return inject(e, "virtual", status, data1, data2); }
ND_EXPORT int32_t nd_midi_inject_from(nd_engine *e, const char *sourceId, uint8_t status, uint8_t data1, uint8_t data2) { return inject(e, sourceId, status, data1, data2); }

ND_EXPORT int32_t nd_midi_read_input(nd_engine *e, NdMidiMessage *messages, uint32_t capacity, uint32_t *count)
{
    ENGINE_OR_FAIL(e);
    if (!count || (capacity && !messages)) return nd_fail(ND_INVALID_ARGUMENT, "Bad MIDI read.");
    nd_lock(e);
    uint32_t n = 0;
    nd_midi_queue *q = &e->midi_input;
    while (n < capacity && q->count) { messages[n++] = q->items[q->head]; q->head = (q->head + 1) % ND_MIDI_QUEUE; q->count--; }
    *count = n;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_take_capture_overflow(nd_engine *e, uint32_t *dropped)
{
    ENGINE_OR_FAIL(e);
    if (!dropped) return nd_fail(ND_INVALID_ARGUMENT, "No out pointer.");
    nd_lock(e); *dropped = e->midi_input.dropped; e->midi_input.dropped = 0; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_inject_system(nd_engine *e, const char *sourceId, uint8_t group, uint8_t *bytes, uint32_t count)
{
    ENGINE_OR_FAIL(e);
    if (!bytes || count == 0 || count > 4096 || group > 15) return nd_fail(ND_INVALID_ARGUMENT, "System messages are 1..4096 bytes, group 0..15.");
    nd_lock(e);
    if (e->system_count == ND_MIDI_QUEUE) { e->system_head = (e->system_head + 1) % ND_MIDI_QUEUE; e->system_count--; e->system_dropped++; }
    NdMidiSystemMessage *m = &e->system_queue[(e->system_head + e->system_count++) % ND_MIDI_QUEUE];
    memset(m, 0, sizeof *m);
    m->ReceivedSeconds = e->t.Seconds;
    m->Size = count;
    m->Group = group;
    nd_copy_text(m->SourceId, sizeof m->SourceId, sourceId && sourceId[0] ? sourceId : "virtual");
    memcpy(m->Bytes, bytes, count);
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_read_system_input(nd_engine *e, NdMidiSystemMessage *messages, uint32_t capacity, uint32_t *count)
{
    ENGINE_OR_FAIL(e);
    if (!count || (capacity && !messages)) return nd_fail(ND_INVALID_ARGUMENT, "Bad MIDI read.");
    nd_lock(e);
    uint32_t n = 0;
    while (n < capacity && e->system_count) { messages[n++] = e->system_queue[e->system_head]; e->system_head = (e->system_head + 1) % ND_MIDI_QUEUE; e->system_count--; }
    *count = n;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_clear_system_input(nd_engine *e)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e); e->system_head = e->system_count = 0; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_take_system_overflow(nd_engine *e, uint32_t *dropped)
{
    ENGINE_OR_FAIL(e);
    if (!dropped) return nd_fail(ND_INVALID_ARGUMENT, "No out pointer.");
    nd_lock(e); *dropped = e->system_dropped; e->system_dropped = 0; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_inject_extended(nd_engine *e, const char *sourceId, uint8_t kind, uint8_t group, uint8_t streamId, uint8_t *bytes, uint32_t count)
{
    ENGINE_OR_FAIL(e);
    if ((count && !bytes) || count > 4096 || group > 15) return nd_fail(ND_INVALID_ARGUMENT, "Extended messages are 0..4096 bytes, group 0..15.");
    nd_lock(e);
    if (e->extended_count == ND_MIDI_QUEUE) { e->extended_head = (e->extended_head + 1) % ND_MIDI_QUEUE; e->extended_count--; e->extended_dropped++; }
    NdMidiExtendedMessage *m = &e->extended_queue[(e->extended_head + e->extended_count++) % ND_MIDI_QUEUE];
    memset(m, 0, sizeof *m);
    m->ReceivedSeconds = e->t.Seconds;
    m->Size = count;
    m->Group = group;
    m->Kind = kind;
    m->StreamId = streamId;
    nd_copy_text(m->SourceId, sizeof m->SourceId, sourceId && sourceId[0] ? sourceId : "virtual");
    if (count) memcpy(m->Bytes, bytes, count);
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_read_extended_input(nd_engine *e, NdMidiExtendedMessage *messages, uint32_t capacity, uint32_t *count)
{
    ENGINE_OR_FAIL(e);
    if (!count || (capacity && !messages)) return nd_fail(ND_INVALID_ARGUMENT, "Bad MIDI read.");
    nd_lock(e);
    uint32_t n = 0;
    while (n < capacity && e->extended_count) { messages[n++] = e->extended_queue[e->extended_head]; e->extended_head = (e->extended_head + 1) % ND_MIDI_QUEUE; e->extended_count--; }
    *count = n;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_clear_extended_input(nd_engine *e)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e); e->extended_head = e->extended_count = 0; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_take_extended_overflow(nd_engine *e, uint32_t *dropped)
{
    ENGINE_OR_FAIL(e);
    if (!dropped) return nd_fail(ND_INVALID_ARGUMENT, "No out pointer.");
    nd_lock(e); *dropped = e->extended_dropped; e->extended_dropped = 0; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_set_system_capture(nd_engine *e, int32_t enabled)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e); e->system_capture = enabled != 0; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_set_extended_capture(nd_engine *e, int32_t enabled)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e); e->extended_capture = enabled != 0; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_set_script_capture(nd_engine *e, int32_t enabled)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e); e->script_capture = enabled != 0; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_set_clock_output(nd_engine *e, const char *destinationId)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e); nd_copy_text((uint8_t *)e->clock_output, sizeof e->clock_output, destinationId); nd_unlock(e);
    return ND_OK;
}

/* There are no MIDI outputs: every named destination is missing. */
static int32_t no_output(const char *id)
{
    return nd_fail(ND_MISSING, "MIDI output %s is not available (the engine stand-in has no MIDI ports).", id ? id : "");
}

ND_EXPORT int32_t nd_midi_send_sysex(nd_engine *e, const char *destinationId, uint8_t *bytes, uint32_t count) { (void)e; (void)bytes; (void)count; return no_output(destinationId); }
ND_EXPORT int32_t nd_midi_send_sysex8(nd_engine *e, const char *outputId, uint8_t group, uint8_t streamId, uint8_t *bytes, uint32_t count) { (void)e; (void)group; (void)streamId; (void)bytes; (void)count; return no_output(outputId); }
ND_EXPORT int32_t nd_midi_send_short(nd_engine *e, const char *destinationId, uint8_t *bytes, uint32_t count) { (void)e; (void)bytes; (void)count; return no_output(destinationId); }
ND_EXPORT int32_t nd_midi_send_midi2(nd_engine *e, const char *outputId, uint32_t *words, uint32_t count) { (void)e; (void)words; (void)count; return no_output(outputId); }

/* A message played into the engine (the computer keyboard, scripts): each track taking the live
   input hears it; it joins the capture history and, while recording, the armed tracks' takes. */
static int32_t play_message(nd_engine *e, uint8_t kind, uint8_t status, uint8_t data1, uint8_t data2, uint32_t value)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e);
    for (size_t i = 0; i < e->track_count; i++) {
        nd_track *t = &e->tracks[i];
        if (!t->listed || !t->live_input) continue;
        if (e->captured_count == ND_CAPTURE_QUEUE) { e->captured_head = (e->captured_head + 1) % ND_CAPTURE_QUEUE; e->captured_count--; e->captured_dropped++; }
        NdCapturedMidi *c = &e->captured[(e->captured_head + e->captured_count++) % ND_CAPTURE_QUEUE];
        memset(c, 0, sizeof *c);
        c->Clock = e->clock_beats;
        c->Beat = e->t.Beat;
        c->TrackId = t->id;
        c->Generation = e->capture_generation;
        c->Status = status; c->Data1 = data1; c->Data2 = data2; c->Kind = kind; c->Value = value;
        c->Playing = e->t.Playing != 0;
        c->Seconds = e->clock_seconds;
        if (!(e->t.Recording && e->t.Playing && t->desc.Arm)) continue;
        if (e->recorded_count == ND_CAPTURE_QUEUE) { e->recorded_head = (e->recorded_head + 1) % ND_CAPTURE_QUEUE; e->recorded_count--; }
        NdRecordedMidi *r = &e->recorded[(e->recorded_head + e->recorded_count++) % ND_CAPTURE_QUEUE];
        memset(r, 0, sizeof *r);
        r->Beat = e->t.Beat;
        r->TrackId = t->id;
        r->Status = status; r->Data1 = data1; r->Data2 = data2; r->Kind = kind; r->Value = value;
    }
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_send(nd_engine *e, uint8_t status, uint8_t data1, uint8_t data2) { return play_message(e, 0, status, data1, data2, 0); }

ND_EXPORT int32_t nd_midi_send_event(nd_engine *e, uint8_t kind, uint8_t status, uint8_t data1, uint8_t data2, uint32_t value)
{
    return play_message(e, kind, status, data1, data2, value);
}

ND_EXPORT int32_t nd_engine_read_captured_midi(nd_engine *e, NdCapturedMidi *events, uint32_t capacity, uint32_t *count, NdMidiCaptureState *state)
{
    ENGINE_OR_FAIL(e);
    if (!count || !state || (capacity && !events)) return nd_fail(ND_INVALID_ARGUMENT, "Bad capture read.");
    memset(state, 0, sizeof *state);
    nd_lock(e);
    uint32_t n = 0;
    while (n < capacity && e->captured_count) {
        events[n++] = e->captured[e->captured_head];
        e->captured_head = (e->captured_head + 1) % ND_CAPTURE_QUEUE;
        e->captured_count--;
    }
    *count = n;
    state->Clock = e->clock_beats;
    state->Seconds = e->clock_seconds;
    state->Generation = e->capture_generation;
    state->Dropped = e->captured_dropped;
    e->captured_dropped = 0;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_read_recorded_midi(nd_engine *e, NdRecordedMidi *events, uint32_t capacity, uint32_t *count)
{
    ENGINE_OR_FAIL(e);
    if (!count || (capacity && !events)) return nd_fail(ND_INVALID_ARGUMENT, "Bad recorded MIDI read.");
    nd_lock(e);
    uint32_t n = 0;
    while (n < capacity && e->recorded_count) {
        events[n++] = e->recorded[e->recorded_head];
        e->recorded_head = (e->recorded_head + 1) % ND_CAPTURE_QUEUE;
        e->recorded_count--;
    }
    *count = n;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_clear_captured_midi(nd_engine *e, uint64_t *generation)
{
    ENGINE_OR_FAIL(e);
    if (!generation) return nd_fail(ND_INVALID_ARGUMENT, "No out pointer.");
    nd_lock(e); *generation = ++e->capture_generation; nd_unlock(e);
    return ND_OK;
}

/* ---- DJ decks ---------------------------------------------------------------------------------- */

#define DECK_OR_FAIL(e, deck) do { ENGINE_OR_FAIL(e); if ((deck) >= ND_DJ_DECKS) return nd_fail(ND_INVALID_ARGUMENT, "No deck %u.", (deck)); } while (0)

ND_EXPORT int32_t nd_dj_load(nd_engine *e, uint32_t deck, const NdAudioClip *clip, double tempo, int32_t loop)
{
    DECK_OR_FAIL(e, deck);
    if (!clip || !(tempo > 0)) return nd_fail(ND_INVALID_ARGUMENT, "A deck needs a clip and a tempo.");
    nd_clip copy;
    if (!nd_copy_clip(&copy, clip)) return nd_fail(ND_OUT_OF_MEMORY, "Out of memory.");
    nd_lock(e);
    NdDjState *d = &e->dj[deck];
    memset(d, 0, sizeof *d);
    d->Loaded = nd_find_sample(e, clip->SampleId) != NULL;
    d->Length = clip->Length;
    d->Tempo = tempo;
    d->LoopEnabled = loop != 0;
    d->LoopEnd = clip->Length;
    free(e->dj_clip[deck].gains);
    e->dj_clip[deck] = copy;
    e->dj_source_tempo[deck] = tempo;
    nd_unlock(e);
    return d->Loaded ? ND_OK : nd_fail(ND_MISSING, "No sample %llu.", (unsigned long long)clip->SampleId);
}

ND_EXPORT int32_t nd_dj_clear(nd_engine *e)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e);
    memset(e->dj, 0, sizeof e->dj);
    for (int d = 0; d < ND_DJ_DECKS; d++) {
        e->dj[d].Tempo = 120.0;
        free(e->dj_clip[d].gains);
        memset(&e->dj_clip[d], 0, sizeof e->dj_clip[d]);
    }
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_dj_enable(nd_engine *e, int32_t enabled) { ENGINE_OR_FAIL(e); nd_lock(e); e->dj_enabled = enabled != 0; nd_unlock(e); return ND_OK; }
ND_EXPORT int32_t nd_dj_crossfade(nd_engine *e, float value) { ENGINE_OR_FAIL(e); nd_lock(e); e->dj_crossfade = value; nd_unlock(e); return ND_OK; }
ND_EXPORT int32_t nd_dj_play(nd_engine *e, uint32_t deck, int32_t playing) { DECK_OR_FAIL(e, deck); nd_lock(e); e->dj[deck].Playing = playing != 0 && e->dj[deck].Loaded; nd_unlock(e); return ND_OK; }
ND_EXPORT int32_t nd_dj_seek(nd_engine *e, uint32_t deck, double beat) { DECK_OR_FAIL(e, deck); nd_lock(e); e->dj[deck].Beat = beat; nd_unlock(e); return ND_OK; }
ND_EXPORT int32_t nd_dj_jump(nd_engine *e, uint32_t deck, double beat, int32_t quantized) { (void)quantized; return nd_dj_seek(e, deck, beat); }

ND_EXPORT int32_t nd_dj_tempo(nd_engine *e, uint32_t deck, double bpm)
{
    DECK_OR_FAIL(e, deck);
    if (!(bpm > 0)) return nd_fail(ND_INVALID_ARGUMENT, "Tempo must be positive.");
    nd_lock(e); e->dj[deck].Tempo = bpm; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_dj_sync(nd_engine *e, uint32_t deck)
{
    DECK_OR_FAIL(e, deck);
    nd_lock(e); e->dj[deck].Tempo = e->t.Tempo; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_dj_loop(nd_engine *e, uint32_t deck, int32_t enabled, double start, double end)
{
    DECK_OR_FAIL(e, deck);
    if (enabled && !(end > start)) return nd_fail(ND_INVALID_ARGUMENT, "A loop needs start < end.");
    nd_lock(e); e->dj[deck].LoopEnabled = enabled != 0; e->dj[deck].LoopStart = start; e->dj[deck].LoopEnd = end; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_dj_loop_quantized(nd_engine *e, uint32_t deck, int32_t enabled, double start, double end, int32_t quantized)
{
    (void)quantized;
    return nd_dj_loop(e, deck, enabled, start, end);
}

ND_EXPORT int32_t nd_dj_mix(nd_engine *e, uint32_t deck, float volume, float trim, float low, float mid, float high, int32_t cue)
{
    DECK_OR_FAIL(e, deck);
    (void)low; (void)mid; (void)high;
    nd_lock(e); e->dj[deck].Cue = cue != 0; e->dj_volume[deck] = volume; e->dj_trim_db[deck] = trim; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_dj_state(nd_engine *e, uint32_t deck, NdDjState *state)
{
    DECK_OR_FAIL(e, deck);
    if (!state) return nd_fail(ND_INVALID_ARGUMENT, "No state out pointer.");
    nd_lock(e); *state = e->dj[deck]; nd_unlock(e);
    return ND_OK;
}

/* ---- Recorded takes and audio inputs ------------------------------------------------------------ */

ND_EXPORT int32_t nd_track_set_audio_input(nd_engine *e, uint64_t trackId, int32_t firstChannel, int32_t channels)
{
    ENGINE_OR_FAIL(e);
    if (channels < 1 || channels > 2) return nd_fail(ND_INVALID_ARGUMENT, "A track input is 1 or 2 channels.");
    nd_lock(e);
    nd_track *t = nd_find_track(e, trackId, 1);
    if (t) { t->input_first = firstChannel < 0 ? -1 : firstChannel; t->input_channels = channels; }
    nd_unlock(e);
    return t ? ND_OK : nd_fail(ND_OUT_OF_MEMORY, "Out of memory.");
}

/* Takes still being recorded. */
ND_EXPORT int32_t nd_engine_pending_takes(nd_engine *e, uint32_t *count)
{
    ENGINE_OR_FAIL(e);
    if (!count) return nd_fail(ND_INVALID_ARGUMENT, "No count out pointer.");
    nd_lock(e);
    uint32_t n = 0;
    for (size_t i = 0; i < e->track_count; i++) n += e->tracks[i].take_open != 0;
    *count = n;
    nd_unlock(e);
    return ND_OK;
}

/* Hands out finished takes, oldest first. */
ND_EXPORT int32_t nd_engine_read_recorded_takes(nd_engine *e, NdRecordedTake *takes, uint32_t capacity, uint32_t *count)
{
    ENGINE_OR_FAIL(e);
    if (!count || (capacity && !takes)) return nd_fail(ND_INVALID_ARGUMENT, "Bad take read.");
    nd_lock(e);
    uint32_t n = capacity < e->take_count ? capacity : e->take_count;
    if (n) {
        memcpy(takes, e->takes, n * sizeof *takes);
        memmove(e->takes, e->takes + n, (e->take_count - n) * sizeof *e->takes);
        e->take_count -= n;
    }
    *count = n;
    nd_unlock(e);
    return ND_OK;
}

/* ---- Clip launcher ------------------------------------------------------------------------------ */

/* Keeps a copy of one launcher slot's clip (NULL clears the slot). */
ND_EXPORT int32_t nd_launcher_set_clip(nd_engine *e, uint64_t trackId, uint32_t slot, NdLauncherClip *clip)
{
    ENGINE_OR_FAIL(e);
    if (slot >= 4096) return nd_fail(ND_INVALID_ARGUMENT, "Launcher slot %u is out of range.", slot);
    if (clip && (!isfinite(clip->Length) || clip->Length < 0)) return nd_fail(ND_INVALID_ARGUMENT, "A launcher clip needs a length >= 0.");
    nd_slot copy;
    memset(&copy, 0, sizeof copy);
    if (clip) {
        copy.used = 1;
        copy.is_audio = clip->IsAudio != 0;
        copy.loop = clip->Loop != 0;
        copy.length = clip->Length;
        if (copy.is_audio && !nd_copy_clip(&copy.clip, &clip->Audio)) return nd_fail(ND_OUT_OF_MEMORY, "Out of memory.");
    }
    nd_lock(e);
    nd_track *t = nd_find_track(e, trackId, 1);
    if (t && slot >= t->slot_count) {
        nd_slot *grown = realloc(t->slots, (slot + 1) * sizeof *grown);
        if (grown) {
            memset(grown + t->slot_count, 0, (slot + 1 - t->slot_count) * sizeof *grown);
            t->slots = grown;
            t->slot_count = slot + 1;
        }
    }
    int ok = t && slot < t->slot_count;
    if (ok) { free(t->slots[slot].clip.gains); t->slots[slot] = copy; }
    nd_unlock(e);
    if (!ok) { free(copy.clip.gains); return nd_fail(ND_OUT_OF_MEMORY, "Out of memory."); }
    return ND_OK;
}

ND_EXPORT int32_t nd_launcher_launch(nd_engine *e, uint64_t trackId, int32_t slot, double quantizeBeats)
{
    ENGINE_OR_FAIL(e);
    (void)quantizeBeats;
    nd_lock(e);
    nd_track *t = nd_find_track(e, trackId, 1);
    /* Launches take effect at once; with a slot playing nothing is queued (-2), since Queued -1
       beside a playing slot marks a queued stop. */
    if (t) { t->launcher.Playing = slot < 0 ? -1 : slot; t->launcher.Queued = slot < 0 ? -1 : -2; t->launcher.Position = 0; t->launcher.Overriding = slot >= 0; }
    nd_unlock(e);
    return t ? ND_OK : nd_fail(ND_OUT_OF_MEMORY, "Out of memory.");
}

ND_EXPORT int32_t nd_launcher_launch_at(nd_engine *e, uint64_t trackId, int32_t slot, double beat)
{
    (void)beat;
    return nd_launcher_launch(e, trackId, slot, 0);
}

ND_EXPORT int32_t nd_launcher_launch_scene(nd_engine *e, int32_t slot, double quantizeBeats)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e);
    size_t n = e->track_count;
    nd_unlock(e);
    for (size_t i = 0; i < n; i++) {
        nd_lock(e);
        uint64_t id = i < e->track_count ? e->tracks[i].id : 0;
        int listed = i < e->track_count && e->tracks[i].listed;
        nd_unlock(e);
        if (listed) nd_launcher_launch(e, id, slot, quantizeBeats);
    }
    return ND_OK;
}

ND_EXPORT int32_t nd_launcher_back_to_arrangement(nd_engine *e, uint64_t trackId)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e);
    nd_track *t = nd_find_track(e, trackId, 0);
    if (t) { t->launcher.Playing = -1; t->launcher.Queued = -1; t->launcher.Overriding = 0; }
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_launcher_get_state(nd_engine *e, uint64_t trackId, NdLauncherState *state)
{
    ENGINE_OR_FAIL(e);
    if (!state) return nd_fail(ND_INVALID_ARGUMENT, "No state out pointer.");
    nd_lock(e);
    nd_track *t = nd_find_track(e, trackId, 0);
    if (t) *state = t->launcher;
    else { memset(state, 0, sizeof *state); state->Playing = -1; state->Queued = -1; }
    nd_unlock(e);
    return ND_OK;
}

/* ---- CV --------------------------------------------------------------------------------------- */

ND_EXPORT float nd_engine_get_cv_full_scale(nd_engine *e)
{
    if (!e) return 0;
    nd_lock(e);
    float v = e->cv_full_scale;
    nd_unlock(e);
    return v;
}

ND_EXPORT int32_t nd_engine_set_cv_full_scale(nd_engine *e, float volts)
{
    ENGINE_OR_FAIL(e);
    if (!(volts > 0) || volts > 20) return nd_fail(ND_INVALID_ARGUMENT, "CV full scale must be 0..20 V.");
    nd_lock(e); e->cv_full_scale = volts; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_set_cv_timing(nd_engine *e, int32_t compensate, float offsetMs)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e); e->cv_compensate = compensate != 0; e->cv_offset_ms = offsetMs; nd_unlock(e);
    return ND_OK;
}

ND_EXPORT uint32_t nd_engine_get_cv_delay(nd_engine *e)
{
    if (!e) return 0;
    nd_lock(e);
    float ms = e->cv_compensate && e->cv_offset_ms > 0 ? e->cv_offset_ms : 0;
    uint32_t frames = (uint32_t)lround(ms * e->sample_rate / 1000.0);
    nd_unlock(e);
    return frames;
}

ND_EXPORT int32_t nd_cv_set_calibration(nd_engine *e, uint32_t output, float *from, float *to, uint32_t count)
{
    ENGINE_OR_FAIL(e);
    if (output >= 16 || count > 32 || (count && (!from || !to))) return nd_fail(ND_INVALID_ARGUMENT, "Calibration is up to 32 points on outputs 0..15.");
    nd_lock(e);
    if (count) { memcpy(e->cv_from[output], from, count * sizeof(float)); memcpy(e->cv_to[output], to, count * sizeof(float)); }
    e->cv_points[output] = count;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_cv_get_calibration(nd_engine *e, uint32_t output, float *from, float *to, uint32_t *count)
{
    ENGINE_OR_FAIL(e);
    if (output >= 16 || !count) return nd_fail(ND_INVALID_ARGUMENT, "No calibration on output %u.", output);
    nd_lock(e);
    uint32_t n = e->cv_points[output];
    if (from && to) { memcpy(from, e->cv_from[output], n * sizeof(float)); memcpy(to, e->cv_to[output], n * sizeof(float)); }
    *count = n;
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_cv_calibration_start(nd_engine *e, uint64_t trackId, uint32_t slot) { (void)e; (void)trackId; (void)slot; return unsupported("CV calibration"); }
ND_EXPORT int32_t nd_cv_sampling_start(nd_engine *e, uint64_t trackId, uint32_t slot, uint8_t *notes, uint8_t *velocities, uint32_t count, uint32_t noteFrames, uint32_t slotFrames)
{
    (void)e; (void)trackId; (void)slot; (void)notes; (void)velocities; (void)count; (void)noteFrames; (void)slotFrames;
    return unsupported("The CV auto sampler");
}

ND_EXPORT int32_t nd_cv_sampling_read(nd_engine *e, uint64_t trackId, uint32_t slot, float *left, float *right, uint32_t frames)
{
    ENGINE_OR_FAIL(e);
    (void)trackId; (void)slot;
    if (frames && (!left || !right)) return nd_fail(ND_INVALID_ARGUMENT, "No buffers.");
    if (frames) { memset(left, 0, frames * sizeof(float)); memset(right, 0, frames * sizeof(float)); }
    return ND_OK;
}

ND_EXPORT int32_t nd_external_ping_start(nd_engine *e, uint64_t trackId, uint32_t slot) { (void)e; (void)trackId; (void)slot; return unsupported("External ping"); }
ND_EXPORT int32_t nd_roomeq_measure_start(nd_engine *e, uint64_t trackId, uint32_t slot, uint32_t speaker) { (void)e; (void)trackId; (void)slot; (void)speaker; return unsupported("Room measurement"); }
ND_EXPORT int32_t nd_roomeq_measure_take(nd_engine *e, uint64_t trackId, uint32_t slot, uint8_t *buffer, uint32_t capacity, uint32_t *size)
{
    (void)e; (void)trackId; (void)slot; (void)buffer; (void)capacity;
    if (size) *size = 0;
    return unsupported("Room measurement");
}

/* ---- Analysis grids and curves ----------------------------------------------------------------- */

#define GRID_POINTS 96u

/* A log-spaced grid from 20 Hz to 20 kHz. */
static int32_t grid(float *hz, uint32_t capacity, uint32_t *count)
{
    if (!count) return nd_fail(ND_INVALID_ARGUMENT, "No count out pointer.");
    *count = GRID_POINTS;
    if (!hz) return ND_OK;
    for (uint32_t i = 0; i < GRID_POINTS && i < capacity; i++) hz[i] = (float)(20.0 * pow(1000.0, (double)i / (GRID_POINTS - 1)));
    if (capacity < GRID_POINTS) *count = capacity;
    return ND_OK;
}

ND_EXPORT int32_t nd_matcheq_grid(float *hz, uint32_t capacity, uint32_t *count) { return grid(hz, capacity, count); }
ND_EXPORT int32_t nd_roomeq_grid(float *hz, uint32_t capacity, uint32_t *count) { return grid(hz, capacity, count); }

/* No analysis: every room curve is flat (0 dB). */
ND_EXPORT int32_t nd_roomeq_curve(uint8_t *state, uint32_t size, double sampleRate, uint32_t channel, uint32_t kind, int32_t index, float *db, uint32_t count)
{
    (void)state; (void)size; (void)sampleRate; (void)channel; (void)kind; (void)index;
    if (count && !db) return nd_fail(ND_INVALID_ARGUMENT, "No curve buffer.");
    if (count) memset(db, 0, count * sizeof(float));
    return ND_OK;
}

/* No fitting: the state comes back as it went in. */
ND_EXPORT int32_t nd_roomeq_process(uint8_t *state, uint32_t size, double sampleRate, int32_t fit, uint8_t *buffer, uint32_t capacity, uint32_t *outSize)
{
    (void)sampleRate; (void)fit;
    if (size && !state) return nd_fail(ND_INVALID_ARGUMENT, "No state.");
    return nd_text_out((const char *)state, size, buffer, capacity, outSize);
}

/* A microphone calibration file: each line that starts with two numbers, "Hz dB" (spaces, tabs,
 * commas or semicolons between them; further columns ignored), becomes a "cal Hz dB" line of the
 * room correction state. Header and other lines are skipped; a text with no such line is refused. */
ND_EXPORT int32_t nd_roomeq_parse_calibration(uint8_t *text, uint32_t size, uint8_t *buffer, uint32_t capacity, uint32_t *outSize)
{
    if (size && !text) return nd_fail(ND_INVALID_ARGUMENT, "No text.");
    /* A point line of at least 4 bytes ("1 1\n") writes at most 40 ("cal " and two %.9g numbers). */
    char *in = malloc((size_t)size + 1), *out = malloc((size_t)size * 10 + 64);
    if (!in || !out) { free(in); free(out); return nd_fail(ND_OUT_OF_MEMORY, "Out of memory."); }
    if (size) memcpy(in, text, size);
    in[size] = 0;
    size_t length = 0;
    for (char *line = in, *next; line; line = next)
    {
        next = strchr(line, '\n');
        if (next) *next++ = 0;
        char *end;
        double hz = strtod(line, &end);
        if (end == line) continue;
        line = end + strspn(end, " \t,;");
        double db = strtod(line, &end);
        if (end == line || !isfinite(hz) || !isfinite(db)) continue;
        length += (size_t)sprintf(out + length, "cal %.9g %.9g\n", hz, db);
    }
    free(in);
    int32_t result = length ? nd_text_out(out, length, buffer, capacity, outSize)
                            : nd_fail(ND_INVALID_ARGUMENT, "No \"Hz dB\" lines in the calibration file.");
    free(out);
    return result;
}

ND_EXPORT int32_t nd_matcheq_curve(nd_engine *e, uint64_t trackId, uint32_t slot, uint32_t kind, uint32_t pair, float *db, uint32_t count)
{
    (void)e; (void)trackId; (void)slot; (void)kind; (void)pair; (void)db; (void)count;
    return nd_fail(ND_STALE, "No match curve captured.");
}

ND_EXPORT int32_t nd_matcheq_capture_start(nd_engine *e, uint64_t trackId, uint32_t slot, uint32_t targets) { (void)e; (void)trackId; (void)slot; (void)targets; return unsupported("Match EQ capture"); }
ND_EXPORT int32_t nd_matcheq_capture_take(nd_engine *e, uint64_t trackId, uint32_t slot, uint32_t target, uint8_t *label, uint8_t *buffer, uint32_t capacity, uint32_t *size)
{
    (void)e; (void)trackId; (void)slot; (void)target; (void)label; (void)buffer; (void)capacity;
    if (size) *size = 0;
    return unsupported("Match EQ capture");
}

ND_EXPORT int32_t nd_matcheq_analyse_file(uint8_t *path, uint8_t *buffer, uint32_t capacity, uint32_t *size)
{
    (void)path; (void)buffer; (void)capacity;
    if (size) *size = 0;
    return unsupported("Match EQ file analysis");
}

ND_EXPORT int32_t nd_convolution_factory_get(uint32_t index, NdFactoryImpulse *info)
{
    if (info) memset(info, 0, sizeof *info);
    return nd_fail(ND_MISSING, "No factory impulse %u.", index);
}

ND_EXPORT int32_t nd_convolution_get_impulse(nd_engine *e, uint64_t trackId, uint32_t slot, NdImpulseInfo *info, float *envelope, uint32_t points)
{
    (void)e; (void)envelope; (void)points;
    if (info) memset(info, 0, sizeof *info);
    return no_device(trackId, slot);
}

ND_EXPORT int32_t nd_drum_synth_preview(uint32_t model, float transpose, float decay, float color, float amount, double sampleRate, float *samples, uint32_t frames)
{
    (void)model; (void)transpose; (void)decay; (void)color; (void)amount; (void)sampleRate;
    if (frames && samples) memset(samples, 0, frames * sizeof(float));
    return unsupported("The drum synth preview");
}

/* ---- Hands ---------------------------------------------------------------------------------- */

ND_EXPORT int32_t nd_hands_start(void) { return unsupported("Hand tracking"); }
ND_EXPORT int32_t nd_hands_set_camera(const char *id) { return nd_fail(ND_MISSING, "No camera %s.", id ? id : ""); }

ND_EXPORT int32_t nd_hands_read(NdHandFrame *frame)
{
    if (!frame) return nd_fail(ND_INVALID_ARGUMENT, "No frame out pointer.");
    memset(frame, 0, sizeof *frame);
    return ND_OK;
}


/* ---- Everything else: accepted and forgotten, with empty results ---------------------------- */
/* Listings report zero entries, status reads report an idle zeroed state, and the remaining
   setters (routing, modulation, tuning, sends, automation, MIDI clips and the like) are
   accepted and leave what the stand-in renders unchanged. */

/* One output device: the stand-in's own stream (stereo out, one stereo input carrying silence). */
ND_EXPORT int32_t nd_audio_list_output_devices(NdAudioDeviceInfo* devices, uint32_t capacity, uint32_t* count)
{
    if (!count || (capacity && !devices)) return nd_fail(ND_INVALID_ARGUMENT, "Bad device list.");
    *count = 1;
    if (capacity == 0) return ND_OK;
    NdAudioDeviceInfo *d = &devices[0];
    memset(d, 0, sizeof *d);
    nd_copy_text(d->Id, sizeof d->Id, ND_STANDIN_DEVICE_ID);
    nd_copy_text(d->Name, sizeof d->Name, "Stand-in Output (no sound)");
    d->OutputChannels = 2;
    d->InputChannels = 2;
    d->CurrentSampleRate = 48000;
    d->IsDefault = 1;
    static const uint32_t rates[] = { 44100, 48000, 88200, 96000 };
    d->SampleRateCount = 4;
    memcpy(d->SampleRates, rates, sizeof rates);
    return ND_OK;
}

ND_EXPORT uint32_t nd_convolution_factory_count(void)
{
    return 0;
}

ND_EXPORT int32_t nd_cv_calibration_cancel(nd_engine* e, uint64_t trackId, uint32_t slot)
{
    ENGINE_OR_FAIL(e);
    (void)trackId; (void)slot;
    return ND_OK;
}

ND_EXPORT int32_t nd_cv_calibration_status_get(nd_engine* e, uint64_t trackId, uint32_t slot, NdCvCalibrationStatus* status)
{
    ENGINE_OR_FAIL(e);
    if (status) memset(status, 0, sizeof *status);
    (void)trackId; (void)slot;
    return ND_OK;
}

ND_EXPORT int32_t nd_cv_sampling_cancel(nd_engine* e, uint64_t trackId, uint32_t slot)
{
    ENGINE_OR_FAIL(e);
    (void)trackId; (void)slot;
    return ND_OK;
}

ND_EXPORT int32_t nd_cv_sampling_status(nd_engine* e, uint64_t trackId, uint32_t slot, NdCvSampling* status)
{
    ENGINE_OR_FAIL(e);
    if (status) memset(status, 0, sizeof *status);
    (void)trackId; (void)slot;
    return ND_OK;
}

ND_EXPORT int32_t nd_device_discard_editor_changes(nd_engine* e, uint64_t trackId, uint32_t slot)
{
    ENGINE_OR_FAIL(e);
    (void)trackId; (void)slot;
    return ND_OK;
}

ND_EXPORT int32_t nd_device_editor_resize_request(nd_engine* e, uint64_t trackId, uint32_t slot, int32_t* requested, uint32_t* width, uint32_t* height)
{
    ENGINE_OR_FAIL(e);
    if (requested) memset(requested, 0, sizeof *requested);
    if (width) memset(width, 0, sizeof *width);
    if (height) memset(height, 0, sizeof *height);
    (void)trackId; (void)slot;
    return ND_OK;
}

ND_EXPORT int32_t nd_device_get_modulation(nd_engine* e, uint64_t trackId, uint32_t slot, float* value)
{
    ENGINE_OR_FAIL(e);
    if (value) memset(value, 0, sizeof *value);
    (void)trackId; (void)slot;
    return ND_OK;
}

ND_EXPORT int32_t nd_device_get_modulation_output(nd_engine* e, uint64_t trackId, uint32_t slot, uint32_t output, float* value)
{
    ENGINE_OR_FAIL(e);
    if (value) memset(value, 0, sizeof *value);
    (void)trackId; (void)slot; (void)output;
    return ND_OK;
}

ND_EXPORT int32_t nd_device_get_modulator_phase(nd_engine* e, uint64_t trackId, uint32_t slot, float* value)
{
    ENGINE_OR_FAIL(e);
    if (value) memset(value, 0, sizeof *value);
    (void)trackId; (void)slot;
    return ND_OK;
}

ND_EXPORT int32_t nd_device_read_editor_changes(nd_engine* e, uint64_t trackId, uint32_t slot, NdEditorParamChange* changes, uint32_t capacity, uint32_t* count)
{
    ENGINE_OR_FAIL(e);
    if (count) memset(count, 0, sizeof *count);
    (void)trackId; (void)slot; (void)changes; (void)capacity;
    return ND_OK;
}

ND_EXPORT int32_t nd_dj_filter(nd_engine* e, uint32_t deck, float position)
{
    ENGINE_OR_FAIL(e);
    (void)deck; (void)position;
    return ND_OK;
}

ND_EXPORT int32_t nd_dj_fx(nd_engine* e, uint32_t deck, int32_t type, float wet, float amount)
{
    ENGINE_OR_FAIL(e);
    (void)deck; (void)type; (void)wet; (void)amount;
    return ND_OK;
}

ND_EXPORT int32_t nd_dj_grid(nd_engine* e, uint32_t deck, double offset)
{
    ENGINE_OR_FAIL(e);
    (void)deck; (void)offset;
    return ND_OK;
}

ND_EXPORT int32_t nd_dj_grid_markers(nd_engine* e, uint32_t deck, double* markers, uint32_t count)
{
    ENGINE_OR_FAIL(e);
    (void)deck; (void)markers; (void)count;
    return ND_OK;
}

ND_EXPORT int32_t nd_dj_keylock(nd_engine* e, uint32_t deck, int32_t enabled)
{
    ENGINE_OR_FAIL(e);
    (void)deck; (void)enabled;
    return ND_OK;
}

ND_EXPORT int32_t nd_dj_phones(nd_engine* e, float mix, float gain)
{
    ENGINE_OR_FAIL(e);
    (void)mix; (void)gain;
    return ND_OK;
}

ND_EXPORT void nd_editor_window_close(intptr_t window)
{
    (void)window;
}

ND_EXPORT int32_t nd_editor_window_poll(intptr_t window)
{
    (void)window;
    return ND_OK;
}

ND_EXPORT void nd_editor_window_raise(intptr_t window)
{
    (void)window;
}

ND_EXPORT uint32_t nd_engine_cv_outputs(nd_engine* e)
{
    (void)e;
    return 0;
}

ND_EXPORT int32_t nd_engine_get_cv_volts(nd_engine* e, float* outputs, uint32_t outputCapacity, uint32_t* outputCount, float* inputs, uint32_t inputCapacity, uint32_t* inputCount)
{
    ENGINE_OR_FAIL(e);
    if (outputCount) memset(outputCount, 0, sizeof *outputCount);
    if (inputCount) memset(inputCount, 0, sizeof *inputCount);
    (void)outputs; (void)outputCapacity; (void)inputs; (void)inputCapacity;
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_panic(nd_engine* e)
{
    ENGINE_OR_FAIL(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_set_loop_take_recording(nd_engine* e, int32_t enabled)
{
    ENGINE_OR_FAIL(e);
    (void)enabled;
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_set_macro_range(nd_engine* e, uint64_t id, float min, float max)
{
    ENGINE_OR_FAIL(e);
    (void)id; (void)min; (void)max;
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_set_midi_routes(nd_engine* e, NdMidiRoute* routes, uint32_t count)
{
    ENGINE_OR_FAIL(e);
    (void)routes; (void)count;
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_set_modulation_depth(nd_engine* e, uint64_t id, float depth)
{
    ENGINE_OR_FAIL(e);
    (void)id; (void)depth;
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_set_modulations(nd_engine* e, NdModulation* modulations, uint32_t count)
{
    ENGINE_OR_FAIL(e);
    (void)modulations; (void)count;
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_set_punch(nd_engine* e, int32_t punchIn, int32_t punchOut, double start, double end)
{
    ENGINE_OR_FAIL(e);
    (void)punchIn; (void)punchOut; (void)start; (void)end;
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_set_record_offset(nd_engine* e, float offsetMs)
{
    ENGINE_OR_FAIL(e);
    (void)offsetMs;
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_set_scale(nd_engine* e, uint32_t root, uint32_t mask)
{
    ENGINE_OR_FAIL(e);
    (void)root; (void)mask;
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_set_sidechains(nd_engine* e, NdSidechain* sidechains, uint32_t count)
{
    ENGINE_OR_FAIL(e);
    (void)sidechains; (void)count;
    return ND_OK;
}

ND_EXPORT int32_t nd_engine_set_tuning(nd_engine* e, double* pitches, uint32_t count)
{
    ENGINE_OR_FAIL(e);
    (void)pitches; (void)count;
    return ND_OK;
}

ND_EXPORT int32_t nd_external_ping_status(nd_engine* e, uint64_t trackId, uint32_t slot, NdExternalPing* status)
{
    ENGINE_OR_FAIL(e);
    if (status) memset(status, 0, sizeof *status);
    (void)trackId; (void)slot;
    return ND_OK;
}

ND_EXPORT int32_t nd_hands_camera_access(void)
{
    return ND_OK;
}

ND_EXPORT int32_t nd_hands_cameras(uint8_t* buffer, uint32_t capacity, uint32_t* size)
{
    if (size) memset(size, 0, sizeof *size);
    (void)buffer; (void)capacity;
    return ND_OK;
}

ND_EXPORT void nd_hands_request_access(void)
{
}

ND_EXPORT int32_t nd_hands_running(void)
{
    return ND_OK;
}

ND_EXPORT void nd_hands_stop(void)
{
}

ND_EXPORT int32_t nd_hands_supported(void)
{
    return ND_OK;
}

ND_EXPORT int32_t nd_looper_action(nd_engine* e, uint64_t trackId, uint32_t slot, uint32_t action)
{
    ENGINE_OR_FAIL(e);
    (void)trackId; (void)slot; (void)action;
    return ND_OK;
}

ND_EXPORT int32_t nd_looper_read(nd_engine* e, uint64_t trackId, uint32_t slot, float* left, float* right, uint32_t capacity, NdLooperLoop* loop)
{
    ENGINE_OR_FAIL(e);
    if (loop) memset(loop, 0, sizeof *loop);
    (void)trackId; (void)slot; (void)left; (void)right; (void)capacity;
    return ND_OK;
}

ND_EXPORT int32_t nd_master_read_loudness(nd_engine* e, float* energies, uint32_t capacity, uint64_t* cursor, uint32_t* count, int32_t* lost)
{
    ENGINE_OR_FAIL(e);
    if (count) memset(count, 0, sizeof *count);
    if (lost) memset(lost, 0, sizeof *lost);
    (void)energies; (void)capacity; (void)cursor;
    return ND_OK;
}

ND_EXPORT int32_t nd_matcheq_capture_status(nd_engine* e, uint64_t trackId, uint32_t slot, NdMatchEqStatus* status)
{
    ENGINE_OR_FAIL(e);
    if (status) memset(status, 0, sizeof *status);
    (void)trackId; (void)slot;
    return ND_OK;
}

ND_EXPORT int32_t nd_matcheq_capture_stop(nd_engine* e, uint64_t trackId, uint32_t slot, uint32_t targets)
{
    ENGINE_OR_FAIL(e);
    (void)trackId; (void)slot; (void)targets;
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_close_outputs(nd_engine* e)
{
    ENGINE_OR_FAIL(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_forward_script(nd_engine* e, uint8_t status, uint8_t data1, uint8_t data2)
{
    ENGINE_OR_FAIL(e);
    (void)status; (void)data1; (void)data2;
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_forward_script_event(nd_engine* e, NdMidiMessage* message)
{
    ENGINE_OR_FAIL(e);
    (void)message;
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_inject_ump(nd_engine* e, const char* sourceId, uint32_t* words, uint32_t count)
{
    ENGINE_OR_FAIL(e);
    (void)sourceId; (void)words; (void)count;
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_list_inputs(nd_engine* e, NdMidiInputInfo* inputs, uint32_t capacity, uint32_t* count)
{
    ENGINE_OR_FAIL(e);
    if (count) memset(count, 0, sizeof *count);
    (void)inputs; (void)capacity;
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_list_outputs(nd_engine* e, NdMidiOutputInfo* outputs, uint32_t capacity, uint32_t* count)
{
    ENGINE_OR_FAIL(e);
    if (count) memset(count, 0, sizeof *count);
    (void)outputs; (void)capacity;
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_refresh_inputs(nd_engine* e)
{
    ENGINE_OR_FAIL(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_release_input_source(nd_engine* e, const char* sourceId)
{
    ENGINE_OR_FAIL(e);
    (void)sourceId;
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_set_input_enabled(nd_engine* e, const char* sourceId, int32_t enabled)
{
    ENGINE_OR_FAIL(e);
    (void)sourceId; (void)enabled;
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_set_input_isolated(nd_engine* e, const char* sourceId, int32_t isolated)
{
    ENGINE_OR_FAIL(e);
    (void)sourceId; (void)isolated;
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_set_mapped(nd_engine* e, NdMidiSource* sources, uint32_t count)
{
    ENGINE_OR_FAIL(e);
    (void)sources; (void)count;
    return ND_OK;
}

ND_EXPORT int32_t nd_midi_set_virtual_input_connected(nd_engine* e, const char* sourceId, int32_t connected)
{
    ENGINE_OR_FAIL(e);
    (void)sourceId; (void)connected;
    return ND_OK;
}

ND_EXPORT int32_t nd_modular_read_levels(nd_engine* e, uint64_t trackId, uint32_t slot, uint32_t* ids, uint32_t* ports, float* levels, uint32_t capacity, uint32_t* count)
{
    ENGINE_OR_FAIL(e);
    if (count) memset(count, 0, sizeof *count);
    (void)trackId; (void)slot; (void)ids; (void)ports; (void)levels; (void)capacity;
    return ND_OK;
}

ND_EXPORT int32_t nd_roomeq_measure_cancel(nd_engine* e, uint64_t trackId, uint32_t slot)
{
    ENGINE_OR_FAIL(e);
    (void)trackId; (void)slot;
    return ND_OK;
}

ND_EXPORT int32_t nd_roomeq_measure_status(nd_engine* e, uint64_t trackId, uint32_t slot, NdRoomEqMeasure* status)
{
    ENGINE_OR_FAIL(e);
    if (status) memset(status, 0, sizeof *status);
    (void)trackId; (void)slot;
    return ND_OK;
}

ND_EXPORT int32_t nd_roomeq_summary_of(uint8_t* state, uint32_t size, double sampleRate, uint32_t channel, NdRoomEqSummary* summary)
{
    if (summary) memset(summary, 0, sizeof *summary);
    (void)state; (void)size; (void)sampleRate; (void)channel;
    return ND_OK;
}

/* A track's latency is that of its FX proxy devices (fxlink.c); other devices add none. */
ND_EXPORT int32_t nd_track_get_latency(nd_engine* e, uint64_t trackId, uint32_t* samples)
{
    ENGINE_OR_FAIL(e);
    if (samples) memset(samples, 0, sizeof *samples);
    nd_lock(e);
    nd_track *t = nd_find_track(e, trackId, 0);
    if (t && samples) *samples = nd_fx_proxy_latency(e, t);
    nd_unlock(e);
    return ND_OK;
}

ND_EXPORT int32_t nd_track_get_path_latency(nd_engine* e, uint64_t trackId, uint32_t* samples)
{
    ENGINE_OR_FAIL(e);
    if (samples) memset(samples, 0, sizeof *samples);
    (void)trackId;
    return ND_OK;
}

ND_EXPORT int32_t nd_track_read_signal(nd_engine* e, uint64_t trackId, float* left, float* right, uint32_t capacity, uint32_t* count)
{
    ENGINE_OR_FAIL(e);
    if (count) memset(count, 0, sizeof *count);
    (void)trackId; (void)left; (void)right; (void)capacity;
    return ND_OK;
}

ND_EXPORT int32_t nd_track_set_automation(nd_engine* e, uint64_t trackId, NdAutomationLane* lanes, uint32_t count)
{
    ENGINE_OR_FAIL(e);
    (void)trackId; (void)lanes; (void)count;
    return ND_OK;
}

ND_EXPORT int32_t nd_track_set_automation_enabled(nd_engine* e, uint64_t trackId, uint32_t target, uint64_t id, uint32_t param, int32_t enabled)
{
    ENGINE_OR_FAIL(e);
    (void)trackId; (void)target; (void)id; (void)param; (void)enabled;
    return ND_OK;
}

ND_EXPORT int32_t nd_track_set_clip_envelopes(nd_engine* e, uint64_t trackId, NdClipEnvelope* envelopes, uint32_t count)
{
    ENGINE_OR_FAIL(e);
    (void)trackId; (void)envelopes; (void)count;
    return ND_OK;
}

ND_EXPORT int32_t nd_track_set_midi(nd_engine* e, uint64_t trackId, NdNote* notes, uint32_t count, NdTimedMidi* messages, uint32_t messageCount)
{
    ENGINE_OR_FAIL(e);
    (void)trackId; (void)notes; (void)count; (void)messages; (void)messageCount;
    return ND_OK;
}

ND_EXPORT int32_t nd_track_set_midi_input_port(nd_engine* e, uint64_t trackId, const char* sourceId)
{
    ENGINE_OR_FAIL(e);
    (void)trackId; (void)sourceId;
    return ND_OK;
}

ND_EXPORT int32_t nd_track_set_midi2(nd_engine* e, uint64_t trackId, NdNote* notes, uint32_t count, NdTimedMidi* messages, uint32_t messageCount, NdNoteExpression* expression, uint32_t expressionCount)
{
    ENGINE_OR_FAIL(e);
    (void)trackId; (void)notes; (void)count; (void)messages; (void)messageCount; (void)expression; (void)expressionCount;
    return ND_OK;
}

ND_EXPORT int32_t nd_track_set_notes(nd_engine* e, uint64_t trackId, NdNote* notes, uint32_t count)
{
    ENGINE_OR_FAIL(e);
    (void)trackId; (void)notes; (void)count;
    return ND_OK;
}

ND_EXPORT int32_t nd_track_set_send(nd_engine* e, uint64_t trackId, uint64_t returnId, float level, int32_t preFader)
{
    ENGINE_OR_FAIL(e);
    (void)trackId; (void)returnId; (void)level; (void)preFader;
    return ND_OK;
}

ND_EXPORT int32_t nd_track_set_tuning_retune(nd_engine* e, uint64_t trackId, int32_t mode, double bendRange)
{
    ENGINE_OR_FAIL(e);
    (void)trackId; (void)mode; (void)bendRange;
    return ND_OK;
}

ND_EXPORT void nd_ui_pump_events(void)
{
}
