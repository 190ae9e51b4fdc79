/* Stand-in for Windows' winmm.dll (built as libwinmm.so): the sound card, for the waveIn calls of
   NativeWaveInput and the waveOut calls of NAudio's WaveOutEvent. It runs in real time at the
   opened format's byte rate (88200 bytes a second for 44.1 kHz 16-bit mono).
   Microphone: the raw PCM file named by AUDIOREC_MICROPHONE, then silence; silence when unset;
   waveInOpen fails when the file can't be read. Speaker: written buffers are appended to the file
   named by AUDIOREC_SPEAKER when set. Headers are written in place (prepared, in queue, done,
   bytes recorded); no event is signalled, as both callers wait with a time-out. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct header {
    char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops;
    struct header *next; uintptr_t reserved;
} header;

typedef struct {
    uint16_t tag, channels; uint32_t rate, bytes; uint16_t align, bits, extra;
} format;

enum { DONE = 1, PREPARED = 2, INQUEUE = 16 };
enum { OK = 0, ERROR = 1, INVALHANDLE = 5, INVALPARAM = 11, STILLPLAYING = 33 };

typedef struct {
    pthread_mutex_t lock; pthread_t thread;
    header *queue[256]; int count;
    int running, started, closing;
    uint32_t rate; uint64_t position;
    FILE *file; int input;
} device;

static double now(void) {
    struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* Hands the oldest queued buffer back, filled from the microphone or played to the speaker, once
   the clock has reached the end of its sound. */
static void *pump(void *argument) {
    device *d = argument;
    double start = now(); uint64_t done = 0;
    for (;;) {
        pthread_mutex_lock(&d->lock);
        if (!d->running) { pthread_mutex_unlock(&d->lock); break; }
        header *h = d->started && d->count > 0 ? d->queue[0] : NULL;
        int handed = h && (now() - start) * d->rate >= done + h->length;
        if (handed) {
            memmove(d->queue, d->queue + 1, --d->count * sizeof(header *));
            if (d->input) {
                size_t got = d->file ? fread(h->data, 1, h->length, d->file) : 0;
                memset(h->data + got, 0, h->length - got);
                h->recorded = h->length;
            } else if (d->file) {
                fwrite(h->data, 1, h->length, d->file); fflush(d->file);
            }
            done += h->length; d->position += h->length;
            h->flags = (h->flags & ~INQUEUE) | DONE;
        } else if (!h) {
            /* An idle device keeps no debt of time: the next buffer starts from now. */
            start = now(); done = 0;
        }
        pthread_mutex_unlock(&d->lock);
        if (!handed) { struct timespec pause = { 0, 2000000 }; nanosleep(&pause, NULL); }
    }
    return NULL;
}

static uint32_t open_device(device **handle, const format *f, int input) {
    const char *name = getenv(input ? "AUDIOREC_MICROPHONE" : "AUDIOREC_SPEAKER");
    FILE *file = NULL;
    if (name && *name) {
        file = fopen(name, input ? "rb" : "ab");
        if (!file) return ERROR;
    }
    device *d = calloc(1, sizeof(device));
    pthread_mutex_init(&d->lock, NULL);
    d->rate = f->bytes ? f->bytes : 88200; d->file = file; d->input = input;
    d->running = 1; d->started = !input;
    pthread_create(&d->thread, NULL, pump, d);
    *handle = d;
    return OK;
}

static uint32_t prepare(device *d, header *h) {
    if (!d || !h) return INVALHANDLE;
    h->flags = (h->flags | PREPARED) & ~(DONE | INQUEUE);
    return OK;
}

static uint32_t enqueue(device *d, header *h) {
    if (!d || !h) return INVALHANDLE;
    if (!(h->flags & PREPARED)) return INVALPARAM;
    pthread_mutex_lock(&d->lock);
    uint32_t result = OK;
    if (d->count == 256) result = ERROR;
    else { h->flags = (h->flags | INQUEUE) & ~DONE; h->recorded = 0; d->queue[d->count++] = h; }
    pthread_mutex_unlock(&d->lock);
    return result;
}

static uint32_t unprepare(device *d, header *h) {
    if (!d || !h) return INVALHANDLE;
    if (h->flags & INQUEUE) return STILLPLAYING;
    h->flags &= ~PREPARED;
    return OK;
}

/* Every queued buffer comes back done at once, with nothing recorded. */
static uint32_t reset(device *d) {
    if (!d) return INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    for (int i = 0; i < d->count; i++) d->queue[i]->flags = (d->queue[i]->flags & ~INQUEUE) | DONE;
    d->count = 0;
    if (d->input) d->started = 0;
    pthread_mutex_unlock(&d->lock);
    return OK;
}

static uint32_t close_device(device *d) {
    if (!d) return INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    int busy = d->count > 0;
    if (!busy) d->running = 0;
    pthread_mutex_unlock(&d->lock);
    if (busy) return STILLPLAYING;
    pthread_join(d->thread, NULL);
    if (d->file) fclose(d->file);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return OK;
}

uint32_t waveInOpen(device **h, uint32_t id, const format *f, uintptr_t signal, uintptr_t instance, uint32_t flags) { return open_device(h, f, 1); }
uint32_t waveInPrepareHeader(device *d, header *h, uint32_t size) { return prepare(d, h); }
uint32_t waveInAddBuffer(device *d, header *h, uint32_t size) { return enqueue(d, h); }
uint32_t waveInUnprepareHeader(device *d, header *h, uint32_t size) { return unprepare(d, h); }
uint32_t waveInReset(device *d) { return reset(d); }
uint32_t waveInClose(device *d) { return close_device(d); }
uint32_t waveInStart(device *d) {
    if (!d) return INVALHANDLE;
    pthread_mutex_lock(&d->lock); d->started = 1; pthread_mutex_unlock(&d->lock);
    return OK;
}

uint32_t waveOutOpen(device **h, uintptr_t id, const format *f, uintptr_t callback, uintptr_t instance, uint32_t flags) { return open_device(h, f, 0); }
uint32_t waveOutPrepareHeader(device *d, header *h, uint32_t size) { return prepare(d, h); }
uint32_t waveOutWrite(device *d, header *h, uint32_t size) { return enqueue(d, h); }
uint32_t waveOutUnprepareHeader(device *d, header *h, uint32_t size) { return unprepare(d, h); }
uint32_t waveOutReset(device *d) { return reset(d); }
uint32_t waveOutClose(device *d) { return close_device(d); }

/* MMTIME asked for in bytes (type 4): the bytes played so far. */
uint32_t waveOutGetPosition(device *d, uint32_t *time, uint32_t size) {
    if (!d) return INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    time[0] = 4; time[1] = (uint32_t)d->position;
    pthread_mutex_unlock(&d->lock);
    return OK;
}
