/*
 * wav.c - PLAIN STAND-IN of the native AlsaFen engine (not the real engine): WAV file reading
 * and writing for nd_sample_load and nd_track_bounce. Reads RIFF/WAVE PCM 8/16/24/32-bit,
 * IEEE float 32/64-bit and WAVE_FORMAT_EXTENSIBLE files into interleaved floats.
 */
#define _POSIX_C_SOURCE 200809L
#include "alsafen_engine.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static uint32_t le16(const uint8_t *p) { return (uint32_t)p[0] | (uint32_t)p[1] << 8; }
static uint32_t le32(const uint8_t *p) { return le16(p) | le16(p + 2) << 16; }

int32_t nd_wav_read(const char *path, nd_sample *out)
{
    memset(out, 0, sizeof *out);
    FILE *f = fopen(path, "rb");
    if (!f) return nd_fail(ND_INVALID_ARGUMENT, "Cannot open audio file: %s", path);
    uint8_t header[12];
    if (fread(header, 1, 12, f) != 12 || memcmp(header, "RIFF", 4) != 0 || memcmp(header + 8, "WAVE", 4) != 0) {
        fclose(f);
        return nd_fail(ND_UNSUPPORTED, "Not a WAV file (the engine stand-in reads WAV only): %s", path);
    }
    uint32_t format = 0, channels = 0, rate = 0, bits = 0;
    int have_format = 0;
    for (;;) {
        uint8_t chunk[8];
        if (fread(chunk, 1, 8, f) != 8) {
            fclose(f);
            return nd_fail(ND_INVALID_ARGUMENT, "WAV file has no data chunk: %s", path);
        }
        uint32_t size = le32(chunk + 4);
        if (memcmp(chunk, "fmt ", 4) == 0) {
            uint8_t fmt[40] = {0};
            size_t want = size < sizeof fmt ? size : sizeof fmt;
            if (size < 16 || fread(fmt, 1, want, f) != want) { fclose(f); return nd_fail(ND_INVALID_ARGUMENT, "Bad WAV format chunk: %s", path); }
            format = le16(fmt);
            channels = le16(fmt + 2);
            rate = le32(fmt + 4);
            bits = le16(fmt + 14);
            /* WAVE_FORMAT_EXTENSIBLE names the real format in the first two bytes of its GUID. */
            if (format == 0xFFFE && size >= 26) format = le16(fmt + 24);
            have_format = 1;
            if (size > want) fseek(f, (long)(size - want), SEEK_CUR);
        } else if (memcmp(chunk, "data", 4) == 0) {
            if (!have_format) { fclose(f); return nd_fail(ND_INVALID_ARGUMENT, "WAV data before its format: %s", path); }
            int pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            int flt = format == 3 && (bits == 32 || bits == 64);
            if ((!pcm && !flt) || channels == 0 || rate == 0) {
                fclose(f);
                return nd_fail(ND_UNSUPPORTED, "Unsupported WAV encoding (format %u, %u bits): %s", format, bits, path);
            }
            uint32_t bytes_per_sample = bits / 8, frame_bytes = bytes_per_sample * channels;
            uint64_t frames = size / frame_bytes;
            uint8_t *raw = malloc(frames * frame_bytes + 1);
            float *data = malloc(frames * channels * sizeof(float) + sizeof(float));
            if (!raw || !data) { free(raw); free(data); fclose(f); return nd_fail(ND_OUT_OF_MEMORY, "Out of memory reading %s", path); }
            /* A truncated file keeps the whole frames it has. */
            frames = fread(raw, 1, frames * frame_bytes, f) / frame_bytes;
            for (uint64_t i = 0; i < frames * channels; i++) {
                const uint8_t *p = raw + i * bytes_per_sample;
                float v;
                if (flt && bits == 32) { float x; memcpy(&x, p, 4); v = x; }
                else if (flt) { double x; memcpy(&x, p, 8); v = (float)x; }
                else if (bits == 8) v = ((int)p[0] - 128) / 128.0f;
                else if (bits == 16) v = (int16_t)le16(p) / 32768.0f;
                else if (bits == 24) v = (int32_t)((uint32_t)p[0] << 8 | (uint32_t)p[1] << 16 | (uint32_t)p[2] << 24) / 2147483648.0f;
                else v = (int32_t)le32(p) / 2147483648.0f;
                data[i] = v;
            }
            free(raw);
            fclose(f);
            out->frames = frames;
            out->channels = channels;
            out->rate = rate;
            out->data = data;
            return ND_OK;
        } else {
            /* Chunks are padded to an even size. */
            if (fseek(f, (long)(size + (size & 1)), SEEK_CUR) != 0) { fclose(f); return nd_fail(ND_INVALID_ARGUMENT, "Truncated WAV file: %s", path); }
        }
    }
}

static void put16(uint8_t *p, uint32_t v) { p[0] = (uint8_t)v; p[1] = (uint8_t)(v >> 8); }
static void put32(uint8_t *p, uint32_t v) { put16(p, v & 0xFFFF); put16(p + 2, v >> 16); }

int32_t nd_wav_write(const char *path, const float *data, uint64_t frames, uint32_t channels, uint32_t rate)
{
    uint64_t bytes = frames * channels * 4;
    if (bytes > 0xFFFFFFFFull - 44) return nd_fail(ND_INVALID_ARGUMENT, "Audio too long for a WAV file.");
    FILE *f = fopen(path, "wb");
    if (!f) return nd_fail(ND_INVALID_ARGUMENT, "Cannot write audio file: %s", path);
    uint8_t h[44];
    memcpy(h, "RIFF", 4); put32(h + 4, (uint32_t)(36 + bytes)); memcpy(h + 8, "WAVE", 4);
    memcpy(h + 12, "fmt ", 4); put32(h + 16, 16); put16(h + 20, 3); put16(h + 22, channels);
    put32(h + 24, rate); put32(h + 28, rate * channels * 4); put16(h + 32, channels * 4); put16(h + 34, 32);
    memcpy(h + 36, "data", 4); put32(h + 40, (uint32_t)bytes);
    int ok = fwrite(h, 1, 44, f) == 44 && fwrite(data, 4, frames * channels, f) == frames * channels;
    ok = fclose(f) == 0 && ok;
    return ok ? ND_OK : nd_fail(ND_DEVICE, "Writing %s failed.", path);
}
