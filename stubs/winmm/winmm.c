/* Stand-in for the sound card behind Windows' winmm.dll (built as libwinmm.so, which Mono
 * loads for "winmm.dll"). It offers the wave-out calls that NAudio's WaveOut makes, with two
 * devices (or as many as $WINMM_DEVICES says): each written buffer is "played" from the
 * device's own thread at the real rate of its format, appended to the file $WINMM_OUT.<device>
 * (nothing is written without WINMM_OUT), then marked done and reported through the function
 * callback (WOM_DONE).
 * Once waveOutReset or waveOutClose has returned, no callback comes for a queued buffer. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

#define DEVICES 2
#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE 0x10
#define WOM_DONE 0x3BD
#define QUEUE 64

typedef struct {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    void *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct __attribute__((packed)) {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef void (*WaveCallback)(void *hwo, uint32_t msg, uintptr_t instance, WAVEHDR *hdr, uintptr_t reserved);

typedef struct {
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    WAVEHDR *queue[QUEUE];
    int head, count, paused, closed;
    uint32_t bytes_per_sec;
    WaveCallback callback;
    uintptr_t instance;
    FILE *out;
} Device;

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void *play(void *arg)
{
    Device *d = arg;
    double due = 0;
    pthread_mutex_lock(&d->lock);
    while (!d->closed) {
        if (d->count == 0 || d->paused) {
            pthread_cond_wait(&d->wake, &d->lock);
            due = 0;
            continue;
        }
        WAVEHDR *h = d->queue[d->head];
        if (d->out) {
            fwrite(h->lpData, 1, h->dwBufferLength, d->out);
            fflush(d->out);
        }
        if (due == 0)
            due = now();
        due += (double)h->dwBufferLength / d->bytes_per_sec;
        pthread_mutex_unlock(&d->lock);
        struct timespec until = { (time_t)due, (long)((due - (time_t)due) * 1e9) };
        while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &until, NULL) == EINTR)
            ; /* Mono's signals wake sleepers early */
        pthread_mutex_lock(&d->lock);
        if (d->closed || d->count == 0 || d->queue[d->head] != h)
            continue; /* reset or closed meanwhile: the buffer is no longer ours to report */
        d->head = (d->head + 1) % QUEUE;
        d->count--;
        h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        pthread_mutex_unlock(&d->lock);
        if (d->callback)
            d->callback(d, WOM_DONE, d->instance, h, 0);
        pthread_mutex_lock(&d->lock);
    }
    pthread_mutex_unlock(&d->lock);
    if (d->out)
        fclose(d->out);
    pthread_mutex_destroy(&d->lock);
    pthread_cond_destroy(&d->wake);
    free(d);
    return NULL;
}

uint32_t waveOutGetNumDevs(void)
{
    /* WINMM_DEVICES=0 stands for a machine without an output device */
    const char *devices = getenv("WINMM_DEVICES");
    return devices ? (uint32_t)atoi(devices) : DEVICES;
}

uint32_t waveOutOpen(Device **phwo, uintptr_t device, const WAVEFORMATEX *format,
                     WaveCallback callback, uintptr_t instance, uint32_t flags)
{
    (void)flags;
    if (device >= DEVICES)
        return MMSYSERR_BADDEVICEID;
    Device *d = calloc(1, sizeof *d);
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, NULL);
    d->bytes_per_sec = format->nAvgBytesPerSec ? format->nAvgBytesPerSec : 1;
    d->callback = callback;
    d->instance = instance;
    const char *out = getenv("WINMM_OUT");
    if (out) {
        char path[4096];
        snprintf(path, sizeof path, "%s.%u", out, (unsigned)device);
        d->out = fopen(path, "ab");
    }
    pthread_create(&d->thread, NULL, play, d);
    pthread_detach(d->thread);
    *phwo = d;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(Device *d, WAVEHDR *h, uint32_t size)
{
    (void)d; (void)size;
    h->dwFlags = (h->dwFlags | WHDR_PREPARED) & ~WHDR_DONE;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutUnprepareHeader(Device *d, WAVEHDR *h, uint32_t size)
{
    (void)d; (void)size;
    h->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutWrite(Device *d, WAVEHDR *h, uint32_t size)
{
    (void)size;
    if (!d)
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    d->queue[(d->head + d->count) % QUEUE] = h;
    d->count++;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

static uint32_t set_state(Device *d, int paused, int reset, int closed)
{
    if (!d)
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    for (; reset && d->count > 0; d->count--, d->head = (d->head + 1) % QUEUE)
        d->queue[d->head]->dwFlags = (d->queue[d->head]->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    d->paused = paused;
    d->closed = closed;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPause(Device *d) { return set_state(d, 1, 0, 0); }
uint32_t waveOutRestart(Device *d) { return set_state(d, 0, 0, 0); }
uint32_t waveOutReset(Device *d) { return set_state(d, 0, 1, 0); }
uint32_t waveOutClose(Device *d) { return set_state(d, 0, 1, 1); }
