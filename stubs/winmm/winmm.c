/* Stand-in for the Windows sound device: winmm.dll's waveOut calls, for Linux.
 * Each opened device plays its written buffers in real time, at the format's byte rate, on a thread
 * of its own, then sets WHDR_DONE in the buffer's header. What it plays goes into a WAV file per
 * device in the folder that the WAVEOUT_CAPTURE environment variable names (made if it is missing);
 * without it the sound goes nowhere. Callbacks and events are not raised: the callers poll the done flag. */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    int16_t wFormatTag, nChannels;
    int32_t nSamplesPerSec, nAvgBytesPerSec;
    int16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct wavehdr {
    char *lpData;
    int32_t dwBufferLength, dwBytesRecorded;
    void *dwUser;
    int32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;
    void *reserved;
} WAVEHDR;

enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10 };
enum { MMSYSERR_NOERROR = 0, MMSYSERR_ERROR = 1, MMSYSERR_NOMEM = 7, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34 };

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    WAVEFORMATEX fmt;
    FILE *file;
    uint32_t written;
    WAVEHDR *head, *tail;
    int32_t pos;        /* bytes of the head buffer played so far */
    unsigned resets;    /* counts waveOutReset, so the thread knows its buffer was taken back */
    int paused, quit;
} Device;

static int opened;

static void set_flags(WAVEHDR *h, int32_t set, int32_t clear)
{
    __atomic_store_n(&h->dwFlags, (h->dwFlags | set) & ~clear, __ATOMIC_SEQ_CST);
}

/* The RIFF header with the sizes so far, so the file is a whole WAV at any moment. */
static void write_header(Device *d)
{
    struct __attribute__((packed)) {
        char riff[4]; uint32_t size; char wave[4], fmt[4]; uint32_t fmt_size;
        int16_t tag, channels; int32_t rate, byte_rate; int16_t align, bits; char data[4]; uint32_t data_size;
    } h = { "RIFF", 36 + d->written, "WAVE", "fmt ", 16, d->fmt.wFormatTag, d->fmt.nChannels, d->fmt.nSamplesPerSec,
            d->fmt.nAvgBytesPerSec, d->fmt.nBlockAlign, d->fmt.wBitsPerSample, "data", d->written };
    fseek(d->file, 0, SEEK_SET);
    fwrite(&h, sizeof h, 1, d->file);
    fseek(d->file, 0, SEEK_END);
    fflush(d->file);
}

static void add_ns(struct timespec *t, long ns)
{
    t->tv_nsec += ns;
    t->tv_sec += t->tv_nsec / 1000000000L;
    t->tv_nsec %= 1000000000L;
}

/* Plays the queue in slices of about 10 ms, keeping to the clock. */
static void *play(void *arg)
{
    Device *d = arg;
    int32_t rate = d->fmt.nAvgBytesPerSec > 0 ? d->fmt.nAvgBytesPerSec : 1;
    int32_t align = d->fmt.nBlockAlign > 0 ? d->fmt.nBlockAlign : 1;
    int32_t slice = rate / 100 / align * align;
    struct timespec next;
    if (slice <= 0) slice = align;
    clock_gettime(CLOCK_MONOTONIC, &next);
    pthread_mutex_lock(&d->lock);
    while (!d->quit) {
        if (!d->head || d->paused) {
            pthread_cond_wait(&d->wake, &d->lock);
            clock_gettime(CLOCK_MONOTONIC, &next);
            continue;
        }
        WAVEHDR *h = d->head;
        unsigned resets = d->resets;
        int32_t n = h->dwBufferLength - d->pos;
        if (n > slice) n = slice;
        if (n > 0 && d->file) {
            fwrite(h->lpData + d->pos, 1, n, d->file);
            d->written += n;
            write_header(d);
        }
        d->pos += n;
        add_ns(&next, (long)((double)n / rate * 1e9));
        pthread_mutex_unlock(&d->lock);
        while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL) == EINTR) {}
        pthread_mutex_lock(&d->lock);
        if (resets != d->resets || d->head != h || d->pos < h->dwBufferLength) continue;
        d->head = h->lpNext;
        if (!d->head) d->tail = NULL;
        d->pos = 0;
        set_flags(h, WHDR_DONE, WHDR_INQUEUE);
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

int waveOutOpen(Device **handle, int deviceId, const WAVEFORMATEX *format, void *callback, void *instance, int flags)
{
    Device *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_NOMEM;
    d->fmt = *format;
    const char *folder = getenv("WAVEOUT_CAPTURE");
    if (folder && *folder) {
        char path[4096];
        mkdir(folder, 0777);
        snprintf(path, sizeof path, "%s/waveout-%d-%03d.wav", folder, (int)getpid(), __atomic_add_fetch(&opened, 1, __ATOMIC_SEQ_CST));
        if (!(d->file = fopen(path, "wb"))) { free(d); return MMSYSERR_ERROR; }
        write_header(d);
    }
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, NULL);
    pthread_create(&d->thread, NULL, play, d);
    *handle = d;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(Device *d, WAVEHDR *h, int size)
{
    set_flags(h, WHDR_PREPARED, 0);
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(Device *d, WAVEHDR *h, int size)
{
    if (h->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    set_flags(h, 0, WHDR_PREPARED);
    return MMSYSERR_NOERROR;
}

int waveOutWrite(Device *d, WAVEHDR *h, int size)
{
    if (!(h->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&d->lock);
    h->lpNext = NULL;
    set_flags(h, WHDR_INQUEUE, WHDR_DONE);
    if (d->tail) d->tail->lpNext = h; else d->head = h;
    d->tail = h;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

static int set_paused(Device *d, int paused)
{
    pthread_mutex_lock(&d->lock);
    d->paused = paused;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveOutPause(Device *d) { return set_paused(d, 1); }
int waveOutRestart(Device *d) { return set_paused(d, 0); }

/* Every queued buffer is handed back at once, marked done. */
int waveOutReset(Device *d)
{
    pthread_mutex_lock(&d->lock);
    for (WAVEHDR *h = d->head; h; h = h->lpNext) set_flags(h, WHDR_DONE, WHDR_INQUEUE);
    d->head = d->tail = NULL;
    d->pos = 0;
    d->resets++;
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveOutClose(Device *d)
{
    pthread_mutex_lock(&d->lock);
    if (d->head) { pthread_mutex_unlock(&d->lock); return WAVERR_STILLPLAYING; }
    d->quit = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    if (d->file) fclose(d->file);
    pthread_mutex_destroy(&d->lock);
    pthread_cond_destroy(&d->wake);
    free(d);
    return MMSYSERR_NOERROR;
}
