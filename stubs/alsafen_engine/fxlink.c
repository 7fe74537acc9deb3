/*
 * fxlink.c - PLAIN STAND-IN of the native AlsaFen engine (not the real engine): the FX proxy
 * and FX link of isolated plug-in hosting. A proxy is an engine device (type "fxipc:<token>")
 * that sends its track's audio, in fixed quanta, to a plug-in worker process through a link
 * file both map, and plays what the worker returns behind a pipeline of silence. The worker
 * side (nd_fx_link_*) takes each quantum, renders it and writes it back. Counters: quanta
 * delivered back, frames played with nothing returned (underruns), quanta or frames with no
 * room (dropped), the worker's heartbeat, and a failed flag set by nd_fx_proxy_fail.
 */
#define _POSIX_C_SOURCE 200809L
#include "alsafen_engine.h"

#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define FX_MAGIC 0x4b4e4c46u   /* "FLNK" */
#define FX_SLOTS 8u            /* quanta each way the link holds */

/* The link's shared header; the input blocks, output blocks and parameter values follow it.
   Counters are written by one side each (in_written by the engine, in_taken, out_written and
   heartbeat by the worker) and read by the other with acquire/release ordering. */
typedef struct fx_shared {
    uint32_t magic, quantum, param_count, slots;
    uint64_t epoch;
    uint64_t in_written, in_taken, out_written, heartbeat;
    struct { double beat, tempo; uint32_t playing, pad; } meta[FX_SLOTS];
} fx_shared;

typedef struct nd_fx_proxy {
    uint64_t token;
    fx_shared *shm;
    size_t size;
    int mapped;                          /* 1 mmap of the link file, 0 in-process memory */
    uint32_t quantum, latency, param_count;
    float *pending;                      /* input frames waiting for a whole quantum */
    uint32_t pending_frames;
    float *fifo;                         /* returned frames waiting to play (a ring) */
    uint32_t fifo_capacity, fifo_head, fifo_count;
    uint64_t out_read;
    uint64_t underruns, dropped, delivered;
    int failed;
} nd_fx_proxy;

typedef struct nd_fx_link { fx_shared *shm; size_t size; } nd_fx_link;

static uint64_t link_bytes;

static size_t shared_size(uint32_t quantum, uint32_t params)
{
    return sizeof(fx_shared) + ((size_t)FX_SLOTS * quantum * 2 * 2 + params) * sizeof(float);
}

static float *in_block(fx_shared *s, uint64_t n) { return (float *)(s + 1) + (n % s->slots) * s->quantum * 2; }
static float *out_block(fx_shared *s, uint64_t n) { return (float *)(s + 1) + (s->slots + n % s->slots) * (size_t)s->quantum * 2; }
static float *param_block(fx_shared *s) { return (float *)(s + 1) + (size_t)s->slots * s->quantum * 4; }

/* Worker side of a link: takes the next input quantum, its frame and the parameter values. */
static void link_take(fx_shared *s, NdFxProxyFrame *frame, float *pcm, uint32_t capacity, float *params,
                      uint32_t param_capacity, int32_t *available)
{
    if (frame) memset(frame, 0, sizeof *frame);
    if (available) *available = 0;
    uint64_t taken = __atomic_load_n(&s->in_taken, __ATOMIC_RELAXED);
    if (taken >= __atomic_load_n(&s->in_written, __ATOMIC_ACQUIRE)) return;
    uint32_t samples = s->quantum * 2;
    if (pcm) memcpy(pcm, in_block(s, taken), (capacity < samples ? capacity : samples) * sizeof(float));
    uint32_t np = s->param_count < param_capacity ? s->param_count : param_capacity;
    if (params && np) memcpy(params, param_block(s), np * sizeof(float));
    if (frame) {
        frame->Epoch = s->epoch;
        frame->Sequence = taken + 1;
        frame->Beat = s->meta[taken % s->slots].beat;
        frame->Tempo = s->meta[taken % s->slots].tempo;
        frame->Playing = s->meta[taken % s->slots].playing;
        frame->ParamCount = s->param_count;
    }
    __atomic_store_n(&s->in_taken, taken + 1, __ATOMIC_RELEASE);
    if (available) *available = 1;
}

/* Worker side: hands back the rendered quantum of a sequence; accepted when it is the next one. */
static void link_give(fx_shared *s, uint64_t epoch, uint64_t sequence, const float *pcm, uint32_t samples, int32_t *accepted)
{
    int ok = pcm && epoch == s->epoch && sequence == __atomic_load_n(&s->out_written, __ATOMIC_RELAXED) + 1
             && sequence <= __atomic_load_n(&s->in_taken, __ATOMIC_RELAXED);
    if (ok) {
        float *out = out_block(s, sequence - 1);
        uint32_t want = s->quantum * 2;
        memcpy(out, pcm, (samples < want ? samples : want) * sizeof(float));
        if (samples < want) memset(out + samples, 0, (want - samples) * sizeof(float));
        __atomic_store_n(&s->out_written, sequence, __ATOMIC_RELEASE);
    }
    if (accepted) *accepted = ok;
}

static nd_fx_proxy *find_proxy(nd_engine *e, uint64_t token)
{
    for (uint32_t i = 0; i < e->proxy_count; i++)
        if (e->proxies[i]->token == token) return e->proxies[i];
    return NULL;
}

static void free_proxy(nd_fx_proxy *p)
{
    if (p->mapped) munmap(p->shm, p->size); else free(p->shm);
    free(p->pending);
    free(p->fifo);
    free(p);
}

void nd_fx_proxy_free_all(nd_engine *e)
{
    for (uint32_t i = 0; i < e->proxy_count; i++) free_proxy(e->proxies[i]);
    free(e->proxies);
    e->proxies = NULL;
    e->proxy_count = 0;
}

/* Moves the quanta the worker returned into the play-out ring; what the ring cannot hold is dropped. */
static void collect(nd_fx_proxy *p)
{
    fx_shared *s = p->shm;
    uint64_t written = __atomic_load_n(&s->out_written, __ATOMIC_ACQUIRE);
    for (; p->out_read < written; p->out_read++) {
        const float *block = out_block(s, p->out_read);
        for (uint32_t i = 0; i < p->quantum; i++) {
            if (p->fifo_count == p->fifo_capacity) {
                p->fifo_head = (p->fifo_head + 1) % p->fifo_capacity;
                p->fifo_count--;
                p->dropped++;
            }
            uint32_t at = (p->fifo_head + p->fifo_count++) % p->fifo_capacity;
            p->fifo[at * 2] = block[i * 2];
            p->fifo[at * 2 + 1] = block[i * 2 + 1];
        }
        p->delivered++;
    }
}

/* Sends the pending quantum to the worker with the transport and the proxy device's values;
   dropped when the worker has not yet taken or returned the quanta already in the link. */
static void submit(nd_engine *e, nd_fx_proxy *p, const float *params, uint32_t param_count)
{
    fx_shared *s = p->shm;
    collect(p);
    uint64_t written = s->in_written;
    if (written - __atomic_load_n(&s->in_taken, __ATOMIC_ACQUIRE) >= s->slots || written - p->out_read >= s->slots) {
        p->dropped++;
        return;
    }
    memcpy(in_block(s, written), p->pending, (size_t)p->quantum * 2 * sizeof(float));
    uint32_t np = param_count < p->param_count ? param_count : p->param_count;
    if (np) memcpy(param_block(s), params, np * sizeof(float));
    s->meta[written % s->slots].beat = e->t.Beat;
    s->meta[written % s->slots].tempo = e->t.Tempo;
    s->meta[written % s->slots].playing = e->t.Playing != 0;
    __atomic_store_n(&s->in_written, written + 1, __ATOMIC_RELEASE);
}

/* Passes n frames of a track through each of its proxy devices, in slot order. */
void nd_fx_proxy_run(nd_engine *e, nd_track *t, float *l, float *r, uint32_t n)
{
    for (uint32_t slot = 0; slot < ND_MAX_DEVICE_SLOTS; slot++) {
        nd_device *d = &t->devices[slot];
        if (!d->used || d->bypass || strncmp(d->type_id, "fxipc:", 6) != 0) continue;
        nd_fx_proxy *p = find_proxy(e, strtoull(d->type_id + 6, NULL, 10));
        if (!p) continue;
        collect(p);
        for (uint32_t i = 0; i < n; i++) {
            p->pending[p->pending_frames * 2] = l[i];
            p->pending[p->pending_frames * 2 + 1] = r[i];
            if (++p->pending_frames == p->quantum) {
                submit(e, p, d->params, d->param_count);
                p->pending_frames = 0;
            }
            if (p->fifo_count == 0) { l[i] = r[i] = 0; p->underruns++; continue; }
            l[i] = p->fifo[p->fifo_head * 2];
            r[i] = p->fifo[p->fifo_head * 2 + 1];
            p->fifo_head = (p->fifo_head + 1) % p->fifo_capacity;
            p->fifo_count--;
        }
    }
}

/* The delay of a track's proxy devices: each worker's latency plus its pipeline. */
uint32_t nd_fx_proxy_latency(nd_engine *e, const nd_track *t)
{
    uint32_t total = 0;
    for (uint32_t slot = 0; slot < ND_MAX_DEVICE_SLOTS; slot++) {
        const nd_device *d = &t->devices[slot];
        if (!d->used || strncmp(d->type_id, "fxipc:", 6) != 0) continue;
        nd_fx_proxy *p = find_proxy(e, strtoull(d->type_id + 6, NULL, 10));
        if (p) total += p->latency;
    }
    return total;
}

ND_EXPORT int32_t nd_fx_proxy_create(nd_engine *e, const char *typeId, NdParamInfo *parameters, uint32_t count, uint32_t workerLatency,
                                     const char *linkPath, int32_t instrument, uint32_t quantum, uint32_t pipeline, uint64_t *token)
{
    ENGINE_OR_FAIL(e);
    (void)instrument;
    if (token) *token = 0;
    if (!typeId || !token || (count && !parameters)) return nd_fail(ND_INVALID_ARGUMENT, "Bad FX proxy arguments.");
    if (quantum < 16 || quantum > 4096 || pipeline < quantum || pipeline > 65536 || count > 4096)
        return nd_fail(ND_INVALID_ARGUMENT, "Bad FX proxy quantum %u, pipeline %u or parameter count %u.", quantum, pipeline, count);
    size_t size = shared_size(quantum, count);
    nd_fx_proxy *p = calloc(1, sizeof *p);
    if (!p) return nd_fail(ND_OUT_OF_MEMORY, "Out of memory.");
    p->size = size;
    if (linkPath) {
        int fd = open(linkPath, O_RDWR | O_CREAT | O_TRUNC, 0600);
        if (fd < 0) { free(p); return nd_fail(ND_DEVICE, "Cannot create the FX link %s.", linkPath); }
        void *m = ftruncate(fd, (off_t)size) == 0 ? mmap(NULL, size, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0) : MAP_FAILED;
        close(fd);
        if (m == MAP_FAILED) { free(p); return nd_fail(ND_DEVICE, "Cannot map the FX link %s.", linkPath); }
        p->shm = m;
        p->mapped = 1;
    } else {
        p->shm = calloc(1, size);
    }
    p->fifo_capacity = pipeline + quantum;
    p->pending = calloc((size_t)quantum * 2, sizeof(float));
    p->fifo = calloc((size_t)p->fifo_capacity * 2, sizeof(float));
    if (!p->shm || !p->pending || !p->fifo) { free_proxy(p); return nd_fail(ND_OUT_OF_MEMORY, "Out of memory."); }
    p->quantum = quantum;
    p->latency = workerLatency + pipeline;
    p->param_count = count;
    p->fifo_count = pipeline;   /* the pipeline starts as silence */
    fx_shared *s = p->shm;
    s->quantum = quantum;
    s->param_count = count;
    s->slots = FX_SLOTS;
    s->epoch = 1;
    for (uint32_t i = 0; i < count; i++) param_block(s)[i] = parameters[i].DefaultValue;
    __atomic_store_n(&s->magic, FX_MAGIC, __ATOMIC_RELEASE);
    /* The list grows under the lock: the audio thread reads it while rendering. */
    nd_lock(e);
    nd_fx_proxy **grown = realloc(e->proxies, (e->proxy_count + 1) * sizeof *grown);
    if (!grown) { nd_unlock(e); free_proxy(p); return nd_fail(ND_OUT_OF_MEMORY, "Out of memory."); }
    e->proxies = grown;
    p->token = ++e->next_proxy_token;
    e->proxies[e->proxy_count++] = p;
    nd_unlock(e);
    *token = p->token;
    return ND_OK;
}

ND_EXPORT int32_t nd_fx_proxy_release(nd_engine *e, uint64_t token)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e);
    for (uint32_t i = 0; i < e->proxy_count; i++)
        if (e->proxies[i]->token == token) {
            free_proxy(e->proxies[i]);
            e->proxies[i] = e->proxies[--e->proxy_count];
            nd_unlock(e);
            return ND_OK;
        }
    nd_unlock(e);
    return nd_fail(ND_MISSING, "No FX proxy %llu.", (unsigned long long)token);
}

ND_EXPORT int32_t nd_fx_proxy_fail(nd_engine *e, uint64_t token)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e);
    nd_fx_proxy *p = find_proxy(e, token);
    if (p) p->failed = 1;
    nd_unlock(e);
    return p ? ND_OK : nd_fail(ND_MISSING, "No FX proxy %llu.", (unsigned long long)token);
}

ND_EXPORT int32_t nd_fx_proxy_get_status(nd_engine *e, uint64_t token, NdFxProxyStatus *status)
{
    ENGINE_OR_FAIL(e);
    if (!status) return nd_fail(ND_INVALID_ARGUMENT, "No status out pointer.");
    memset(status, 0, sizeof *status);
    nd_lock(e);
    nd_fx_proxy *p = find_proxy(e, token);
    if (p) {
        status->Underruns = p->underruns;
        status->Dropped = p->dropped;
        status->Failed = p->failed;
        status->Delivered = p->delivered;
        status->Heartbeat = __atomic_load_n(&p->shm->heartbeat, __ATOMIC_ACQUIRE);
    }
    nd_unlock(e);
    return p ? ND_OK : nd_fail(ND_MISSING, "No FX proxy %llu.", (unsigned long long)token);
}

/* An in-process proxy (no link file): the caller takes and returns the quanta itself. */
ND_EXPORT int32_t nd_fx_proxy_read(nd_engine *e, uint64_t token, NdFxProxyFrame *frame, float *pcm, uint32_t capacity,
                                   float *parameters, uint32_t parameterCapacity, int32_t *available)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e);
    nd_fx_proxy *p = find_proxy(e, token);
    if (p) link_take(p->shm, frame, pcm, capacity, parameters, parameterCapacity, available);
    nd_unlock(e);
    return p ? ND_OK : nd_fail(ND_MISSING, "No FX proxy %llu.", (unsigned long long)token);
}

ND_EXPORT int32_t nd_fx_proxy_submit(nd_engine *e, uint64_t token, uint64_t epoch, uint64_t sequence, float *pcm, uint32_t samples, int32_t *accepted)
{
    ENGINE_OR_FAIL(e);
    nd_lock(e);
    nd_fx_proxy *p = find_proxy(e, token);
    if (p) link_give(p->shm, epoch, sequence, pcm, samples, accepted);
    nd_unlock(e);
    return p ? ND_OK : nd_fail(ND_MISSING, "No FX proxy %llu.", (unsigned long long)token);
}

/* Worker side: maps the link file the engine's proxy created. */
ND_EXPORT int32_t nd_fx_link_open(const char *path, uint32_t parameterCount, double sampleRate, uint32_t *quantum, intptr_t *link)
{
    (void)sampleRate;
    if (quantum) *quantum = 0;
    if (link) *link = 0;
    if (!path || !quantum || !link) return nd_fail(ND_INVALID_ARGUMENT, "Bad FX link arguments.");
    int fd = open(path, O_RDWR);
    if (fd < 0) return nd_fail(ND_MISSING, "No FX link at %s.", path);
    struct stat st;
    void *m = fstat(fd, &st) == 0 && (size_t)st.st_size >= sizeof(fx_shared)
        ? mmap(NULL, (size_t)st.st_size, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0) : MAP_FAILED;
    close(fd);
    if (m == MAP_FAILED) return nd_fail(ND_DEVICE, "Cannot map the FX link %s.", path);
    fx_shared *s = m;
    if (__atomic_load_n(&s->magic, __ATOMIC_ACQUIRE) != FX_MAGIC || s->param_count != parameterCount
        || shared_size(s->quantum, s->param_count) != (size_t)st.st_size) {
        munmap(m, (size_t)st.st_size);
        return nd_fail(ND_STATE, "The FX link %s does not match (%u parameters expected).", path, parameterCount);
    }
    nd_fx_link *l = malloc(sizeof *l);
    if (!l) { munmap(m, (size_t)st.st_size); return nd_fail(ND_OUT_OF_MEMORY, "Out of memory."); }
    l->shm = s;
    l->size = (size_t)st.st_size;
    __atomic_add_fetch(&link_bytes, l->size, __ATOMIC_RELAXED);
    *quantum = s->quantum;
    *link = (intptr_t)l;
    return ND_OK;
}

ND_EXPORT void nd_fx_link_close(intptr_t link)
{
    nd_fx_link *l = (nd_fx_link *)link;
    if (!l) return;
    __atomic_sub_fetch(&link_bytes, l->size, __ATOMIC_RELAXED);
    munmap(l->shm, l->size);
    free(l);
}

ND_EXPORT uint64_t nd_fx_link_bytes(void) { return __atomic_load_n(&link_bytes, __ATOMIC_RELAXED); }

ND_EXPORT void nd_fx_link_beat(intptr_t link)
{
    nd_fx_link *l = (nd_fx_link *)link;
    if (l) __atomic_add_fetch(&l->shm->heartbeat, 1, __ATOMIC_RELEASE);
}

ND_EXPORT int32_t nd_fx_link_read(intptr_t link, NdFxProxyFrame *frame, float *pcm, uint32_t capacity, float *parameters,
                                  uint32_t parameterCapacity, FxMidiEvent *events, uint32_t eventCapacity, int32_t *available)
{
    (void)events; (void)eventCapacity;
    nd_fx_link *l = (nd_fx_link *)link;
    if (!l) return nd_fail(ND_INVALID_ARGUMENT, "No FX link.");
    link_take(l->shm, frame, pcm, capacity, parameters, parameterCapacity, available);
    if (available && *available) nd_fx_link_beat(link);
    return ND_OK;
}

ND_EXPORT int32_t nd_fx_link_write(intptr_t link, uint64_t epoch, uint64_t sequence, float *pcm, uint32_t samples, int32_t *accepted)
{
    nd_fx_link *l = (nd_fx_link *)link;
    if (!l) return nd_fail(ND_INVALID_ARGUMENT, "No FX link.");
    link_give(l->shm, epoch, sequence, pcm, samples, accepted);
    return ND_OK;
}

/* Editor changes of the worker's plug-in are not carried back: the stand-in's plug-ins have no
   parameters, so none is accepted. */
ND_EXPORT int32_t nd_fx_link_push_editor_change(intptr_t link, uint32_t index, float value, int32_t *accepted)
{
    (void)link; (void)index; (void)value;
    if (accepted) *accepted = 0;
    return ND_OK;
}
