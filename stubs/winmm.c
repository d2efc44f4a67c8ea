/* Stand-in for the microphone behind winmm.dll's waveIn functions, which these machines lack.
   The sound comes from the file named by MICROPHONE (raw 16 kHz mono 16-bit PCM) in real time,
   then silence once the file is used up. Only the functions that MusicControlHost calls. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define WHDR_DONE 1
#define WHDR_PREPARED 2

/* MusicControlHost's Header: the WAVEHDR layout. Queued headers are chained through next. */
typedef struct WaveHeader { char *data; unsigned length, recorded; void *user; unsigned flags, loops; struct WaveHeader *next; void *reserved; } WaveHeader;
typedef struct {
    FILE *file;
    WaveHeader *queue;
    int stop, started;
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t queued;
} Device;

/* MusicControlHost moves to its own folder first, so a relative name is read from the folder it
   was started in, which the shell leaves in PWD. */
static FILE *Microphone(void) {
    const char *name = getenv("MICROPHONE"), *start = getenv("PWD");
    char path[4096];
    if (!name) return NULL;
    if (name[0] != '/' && start) { snprintf(path, sizeof path, "%s/%s", start, name); name = path; }
    return fopen(name, "rb");
}

unsigned waveInGetNumDevs(void) { FILE *file = Microphone(); if (file) fclose(file); return file != NULL; }

unsigned waveInOpen(Device **handle, unsigned device, const void *format, void *callback, void *instance, unsigned flags) {
    (void)device; (void)format; (void)callback; (void)instance; (void)flags;
    FILE *file = Microphone();
    if (!file) return 2; /* MMSYSERR_BADDEVICEID */
    Device *d = calloc(1, sizeof(Device));
    d->file = file;
    pthread_mutex_init(&d->lock, NULL); pthread_cond_init(&d->queued, NULL);
    *handle = d;
    return 0;
}

unsigned waveInPrepareHeader(Device *d, WaveHeader *h, unsigned size) { (void)d; (void)size; h->flags |= WHDR_PREPARED; return 0; }

unsigned waveInUnprepareHeader(Device *d, WaveHeader *h, unsigned size) { (void)d; (void)size; h->flags &= ~WHDR_PREPARED; return 0; }

unsigned waveInAddBuffer(Device *d, WaveHeader *h, unsigned size) {
    (void)size;
    pthread_mutex_lock(&d->lock);
    h->flags &= ~WHDR_DONE; h->next = NULL;
    WaveHeader **end = &d->queue;
    while (*end) end = &(*end)->next;
    *end = h;
    pthread_cond_signal(&d->queued);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

/* Fills the oldest queued buffer once its length has passed at 32000 bytes a second. */
static void *Record(void *arg) {
    Device *d = arg;
    struct timespec due, now;
    clock_gettime(CLOCK_MONOTONIC, &due);
    pthread_mutex_lock(&d->lock);
    while (!d->stop) {
        if (!d->queue) { pthread_cond_wait(&d->queued, &d->lock); continue; }
        unsigned length = d->queue->length;
        pthread_mutex_unlock(&d->lock);
        /* Time spent with no buffer queued is not made up. */
        clock_gettime(CLOCK_MONOTONIC, &now);
        if (due.tv_sec < now.tv_sec || (due.tv_sec == now.tv_sec && due.tv_nsec < now.tv_nsec)) due = now;
        long long ns = due.tv_nsec + length * 1000000000LL / 32000;
        due.tv_sec += ns / 1000000000; due.tv_nsec = ns % 1000000000;
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &due, NULL);
        pthread_mutex_lock(&d->lock);
        if (d->stop || !d->queue) continue;
        WaveHeader *h = d->queue;
        size_t n = fread(h->data, 1, h->length, d->file);
        memset(h->data + n, 0, h->length - n);
        h->recorded = h->length;
        d->queue = h->next;
        /* The data and count are written before the capture loop can see WHDR_DONE. */
        __sync_synchronize();
        h->flags |= WHDR_DONE;
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

unsigned waveInStart(Device *d) { d->started = pthread_create(&d->thread, NULL, Record, d) == 0; return !d->started; }

unsigned waveInReset(Device *d) {
    pthread_mutex_lock(&d->lock);
    d->stop = 1;
    pthread_cond_signal(&d->queued);
    pthread_mutex_unlock(&d->lock);
    if (d->started) pthread_join(d->thread, NULL);
    d->started = 0; d->stop = 0;
    for (WaveHeader *h = d->queue; h; h = h->next) h->flags |= WHDR_DONE;
    d->queue = NULL;
    return 0;
}

unsigned waveInClose(Device *d) {
    fclose(d->file);
    pthread_mutex_destroy(&d->lock); pthread_cond_destroy(&d->queued);
    free(d);
    return 0;
}
