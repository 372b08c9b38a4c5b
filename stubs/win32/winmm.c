/* Stand-in for Windows' winmm.dll on Linux (built as winmm.dll.so, loaded by .NET for
 * DllImport("winmm.dll")). Only what the program's sound calls: the waveOut functions NAudio's
 * WaveOutEvent uses (src/Voice/Audio/AudioOut.cs) and PlaySoundW with SND_MEMORY
 * (src/Voice/Earcon.cs).
 * One "speaker" mixes every open waveOut stream and the current PlaySound sound in real time,
 * 44,100 frames a second, into the WAV file that FE3H_WAVE_OUT names (stereo 32-bit float, from
 * the first open or PlaySound to the process's end; silence where nothing plays; the header is
 * rewritten after each 10 ms so the file is whole at any moment). Without FE3H_WAVE_OUT the sound
 * is consumed and dropped.
 * A waveOutWrite copies its buffer into the stream's queue and returns it done at once; it waits
 * while the queue holds more than the stream's prepared buffers and two more, so the queue never
 * runs dry between WaveOutEvent's wakes. The CALLBACK_EVENT handle is not signalled: on Linux
 * .NET's event handle is no kernel object, and WaveOutEvent wakes on its wait's timeout
 * (DesiredLatency) and finds the buffers done by their flags. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef int BOOL;
typedef UINT MMRESULT;

#define MMSYSERR_NOERROR 0
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_UNPREPARED 34
#define WAVE_FORMAT_QUERY 0x1
#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2
#define WHDR_INQUEUE 0x10
#define TIME_MS 1
#define TIME_SAMPLES 2
#define TIME_BYTES 4
#define SND_ASYNC 0x1
#define SND_MEMORY 0x4

#define RATE 44100
#define CHUNK_MS 10
#define MAX_OUT 8

typedef struct {
    uint16_t wFormatTag, nChannels;
    DWORD nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} __attribute__((packed)) WAVEFORMATEX;

typedef struct wavehdr {
    char *lpData;
    DWORD dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    DWORD dwFlags, dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    UINT wType;
    DWORD u[2];
} MMTIME;

/* A source: float stereo frames at its own rate, read at RATE by stepping. */
typedef struct {
    float *buf;          /* ring of frames, 2 floats each */
    size_t cap, head, count;
    unsigned rate;
    unsigned step;       /* accumulates rate per output frame */
} source;

typedef struct {
    int used, paused;
    int bits, isfloat, channels, block;
    source src;
    size_t prepared_frames, largest_frames;
    uint64_t played_frames;
    float vol_l, vol_r;
} waveout;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t drained = PTHREAD_COND_INITIALIZER;
static pthread_once_t started = PTHREAD_ONCE_INIT;
static waveout outs[MAX_OUT];
static source shot;      /* the current PlaySound sound; a new one replaces it */
static FILE *file;
static uint64_t file_frames;
static struct timespec mixed_at;   /* when the speaker last mixed */

static int push(source *s, const float *frames, size_t n)
{
    if (s->count + n > s->cap) {
        size_t cap = s->cap ? s->cap : 4096;
        while (cap < s->count + n) cap *= 2;
        float *b = malloc(cap * 2 * sizeof(float));
        if (!b) return 0;
        for (size_t i = 0; i < s->count; i++) {
            size_t j = (s->head + i) % s->cap;
            b[2 * i] = s->buf[2 * j];
            b[2 * i + 1] = s->buf[2 * j + 1];
        }
        free(s->buf);
        s->buf = b; s->cap = cap; s->head = 0;
    }
    for (size_t i = 0; i < n; i++) {
        size_t j = (s->head + s->count + i) % s->cap;
        s->buf[2 * j] = frames[2 * i];
        s->buf[2 * j + 1] = frames[2 * i + 1];
    }
    s->count += n;
    return 1;
}

/* One output frame from a source, holding each source frame for RATE/rate output frames.
 * Returns the source frames used up. */
static unsigned pull(source *s, float *l, float *r)
{
    if (!s->count) return 0;
    *l += s->buf[2 * s->head];
    *r += s->buf[2 * s->head + 1];
    unsigned used = 0;
    s->step += s->rate;
    while (s->step >= RATE && s->count) {
        s->step -= RATE;
        s->head = (s->head + 1) % s->cap;
        s->count--;
        used++;
    }
    return used;
}

static void header(void)
{
    uint32_t data = (uint32_t)(file_frames * 8), riff = 36 + data;
    unsigned char h[44];
    memcpy(h, "RIFF", 4); memcpy(h + 4, &riff, 4); memcpy(h + 8, "WAVEfmt ", 8);
    uint32_t fmt = 16, rate = RATE, bytes = RATE * 8;
    uint16_t tag = 3, ch = 2, align = 8, bits = 32;
    memcpy(h + 16, &fmt, 4); memcpy(h + 20, &tag, 2); memcpy(h + 22, &ch, 2);
    memcpy(h + 24, &rate, 4); memcpy(h + 28, &bytes, 4); memcpy(h + 32, &align, 2);
    memcpy(h + 34, &bits, 2); memcpy(h + 36, "data", 4); memcpy(h + 40, &data, 4);
    fseek(file, 0, SEEK_SET);
    fwrite(h, 1, 44, file);
    fseek(file, 0, SEEK_END);
    fflush(file);
}

static void *speaker(void *arg)
{
    (void)arg;
    struct timespec t0, next;
    clock_gettime(CLOCK_MONOTONIC, &t0);
    next = t0;
    uint64_t done = 0;
    float *mix = NULL;
    size_t mixcap = 0;
    for (;;) {
        next.tv_nsec += CHUNK_MS * 1000000L;
        if (next.tv_nsec >= 1000000000L) { next.tv_nsec -= 1000000000L; next.tv_sec++; }
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        uint64_t ns = (uint64_t)(now.tv_sec - t0.tv_sec) * 1000000000ULL + now.tv_nsec - t0.tv_nsec;
        uint64_t due = ns * RATE / 1000000000ULL;
        size_t n = (size_t)(due - done);
        if (!n) continue;
        if (n > mixcap) { free(mix); mixcap = n * 2; mix = malloc(mixcap * 2 * sizeof(float)); }
        pthread_mutex_lock(&mu);
        for (size_t i = 0; i < n; i++) {
            float l = 0, r = 0;
            for (int k = 0; k < MAX_OUT; k++) {
                waveout *w = &outs[k];
                if (!w->used || w->paused) continue;
                float a = 0, b = 0;
                w->played_frames += pull(&w->src, &a, &b);
                l += a * w->vol_l; r += b * w->vol_r;
            }
            pull(&shot, &l, &r);
            mix[2 * i] = l; mix[2 * i + 1] = r;
        }
        mixed_at = now;
        pthread_cond_broadcast(&drained);
        pthread_mutex_unlock(&mu);
        done = due;
        if (file) {
            fwrite(mix, sizeof(float) * 2, n, file);
            file_frames += n;
            header();
        }
    }
    return NULL;
}

static void start(void)
{
    const char *path = getenv("FE3H_WAVE_OUT");
    if (path && *path && (file = fopen(path, "w+b"))) header();
    pthread_t t;
    pthread_attr_t a;
    pthread_attr_init(&a);
    pthread_attr_setdetachstate(&a, PTHREAD_CREATE_DETACHED);
    pthread_create(&t, &a, speaker, NULL);
}

/* PCM 8/16/24/32-bit or IEEE float 32-bit, 1 or 2 channels (WAVE_FORMAT_EXTENSIBLE by its subformat). */
static int format(const WAVEFORMATEX *f, int *isfloat)
{
    uint16_t tag = f->wFormatTag;
    if (tag == 0xFFFE && f->cbSize >= 22) tag = *(const uint16_t *)((const char *)f + 24);
    *isfloat = tag == 3;
    if (tag == 3) return f->wBitsPerSample == 32 && f->nChannels >= 1 && f->nChannels <= 2;
    if (tag == 1) return (f->wBitsPerSample == 8 || f->wBitsPerSample == 16 || f->wBitsPerSample == 24
                          || f->wBitsPerSample == 32) && f->nChannels >= 1 && f->nChannels <= 2;
    return 0;
}

static float sample(const unsigned char *p, int bits, int isfloat)
{
    if (isfloat) { float v; memcpy(&v, p, 4); return v; }
    switch (bits) {
    case 8: return (p[0] - 128) / 128.0f;
    case 16: { int16_t v; memcpy(&v, p, 2); return v / 32768.0f; }
    case 24: return (int32_t)((uint32_t)p[0] << 8 | (uint32_t)p[1] << 16 | (uint32_t)p[2] << 24) / 2147483648.0f;
    default: { int32_t v; memcpy(&v, p, 4); return v / 2147483648.0f; }
    }
}

/* Bytes of the given format into float stereo frames (malloc'd); *n gets the frame count. */
static float *frames_of(const unsigned char *data, size_t bytes, int bits, int isfloat, int channels, size_t *n)
{
    int width = bits / 8, block = width * channels;
    *n = bytes / block;
    float *f = malloc((*n ? *n : 1) * 2 * sizeof(float));
    if (!f) return NULL;
    for (size_t i = 0; i < *n; i++) {
        const unsigned char *p = data + i * block;
        f[2 * i] = sample(p, bits, isfloat);
        f[2 * i + 1] = channels == 2 ? sample(p + width, bits, isfloat) : f[2 * i];
    }
    return f;
}

static waveout *get(void *h)
{
    uintptr_t k = (uintptr_t)h;
    return k >= 1 && k <= MAX_OUT && outs[k - 1].used ? &outs[k - 1] : NULL;
}

UINT waveOutGetNumDevs(void) { return 1; }

MMRESULT waveOutOpen(void **phwo, UINT device, const WAVEFORMATEX *fmt, uintptr_t callback,
                     uintptr_t instance, DWORD flags)
{
    (void)device; (void)callback; (void)instance;
    int isfloat;
    if (!fmt || !format(fmt, &isfloat)) return WAVERR_BADFORMAT;
    if (flags & WAVE_FORMAT_QUERY) return MMSYSERR_NOERROR;
    if (!phwo) return MMSYSERR_INVALPARAM;
    pthread_once(&started, start);
    pthread_mutex_lock(&mu);
    int k = 0;
    while (k < MAX_OUT && outs[k].used) k++;
    if (k == MAX_OUT) { pthread_mutex_unlock(&mu); return MMSYSERR_NOMEM; }
    waveout *w = &outs[k];
    free(w->src.buf);
    memset(w, 0, sizeof *w);
    w->used = 1;
    w->bits = fmt->wBitsPerSample; w->isfloat = isfloat; w->channels = fmt->nChannels;
    w->block = fmt->wBitsPerSample / 8 * fmt->nChannels;
    w->src.rate = fmt->nSamplesPerSec;
    w->vol_l = w->vol_r = 1;
    pthread_mutex_unlock(&mu);
    *phwo = (void *)(uintptr_t)(k + 1);
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutPrepareHeader(void *h, WAVEHDR *hdr, UINT size)
{
    (void)size;
    pthread_mutex_lock(&mu);
    waveout *w = get(h);
    if (!w || !hdr) { pthread_mutex_unlock(&mu); return w ? MMSYSERR_INVALPARAM : MMSYSERR_INVALHANDLE; }
    if (!(hdr->dwFlags & WHDR_PREPARED)) {
        size_t n = hdr->dwBufferLength / w->block;
        w->prepared_frames += n;
        if (n > w->largest_frames) w->largest_frames = n;
        hdr->dwFlags = WHDR_PREPARED;
    }
    pthread_mutex_unlock(&mu);
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutUnprepareHeader(void *h, WAVEHDR *hdr, UINT size)
{
    (void)size;
    pthread_mutex_lock(&mu);
    waveout *w = get(h);
    if (w && hdr && (hdr->dwFlags & WHDR_PREPARED)) {
        size_t n = hdr->dwBufferLength / w->block;
        w->prepared_frames -= n < w->prepared_frames ? n : w->prepared_frames;
        hdr->dwFlags &= ~WHDR_PREPARED;
    }
    pthread_mutex_unlock(&mu);
    return w ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
}

MMRESULT waveOutWrite(void *h, WAVEHDR *hdr, UINT size)
{
    (void)size;
    pthread_mutex_lock(&mu);
    waveout *w = get(h);
    if (!w || !hdr) { pthread_mutex_unlock(&mu); return w ? MMSYSERR_INVALPARAM : MMSYSERR_INVALHANDLE; }
    if (!(hdr->dwFlags & WHDR_PREPARED)) { pthread_mutex_unlock(&mu); return WAVERR_UNPREPARED; }
    hdr->dwFlags = (hdr->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    /* Wait for room: the queue may hold the prepared buffers and two more. A paused stream
     * does not drain, so it takes the buffer without waiting. */
    size_t room = w->prepared_frames + 2 * w->largest_frames;
    uintptr_t k = (uintptr_t)h;
    while (outs[k - 1].used && !w->paused && w->src.count > room)
        pthread_cond_wait(&drained, &mu);
    size_t n;
    float *f = frames_of((const unsigned char *)hdr->lpData, hdr->dwBufferLength, w->bits, w->isfloat, w->channels, &n);
    int ok = f && w->used && push(&w->src, f, n);
    free(f);
    hdr->dwFlags = (hdr->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    pthread_mutex_unlock(&mu);
    return ok ? MMSYSERR_NOERROR : MMSYSERR_NOMEM;
}

MMRESULT waveOutPause(void *h)
{
    pthread_mutex_lock(&mu);
    waveout *w = get(h);
    if (w) w->paused = 1;
    pthread_mutex_unlock(&mu);
    return w ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
}

MMRESULT waveOutRestart(void *h)
{
    pthread_mutex_lock(&mu);
    waveout *w = get(h);
    if (w) w->paused = 0;
    pthread_mutex_unlock(&mu);
    return w ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
}

/* Drops what is queued and starts the position again from zero. */
MMRESULT waveOutReset(void *h)
{
    pthread_mutex_lock(&mu);
    waveout *w = get(h);
    if (w) {
        w->src.count = w->src.head = 0;
        w->src.step = 0;
        w->played_frames = 0;
        w->paused = 0;
        pthread_cond_broadcast(&drained);
    }
    pthread_mutex_unlock(&mu);
    return w ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
}

MMRESULT waveOutClose(void *h)
{
    pthread_mutex_lock(&mu);
    waveout *w = get(h);
    if (w) {
        w->used = 0;
        w->src.count = 0;
        pthread_cond_broadcast(&drained);
    }
    pthread_mutex_unlock(&mu);
    return w ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
}

/* The frames heard since the open or the last reset, as bytes, samples or milliseconds: those
 * mixed, and those queued that the time since the last mix has reached. */
MMRESULT waveOutGetPosition(void *h, MMTIME *t, UINT size)
{
    (void)size;
    pthread_mutex_lock(&mu);
    waveout *w = get(h);
    if (w && t) {
        uint64_t f = w->played_frames;
        if (!w->paused) {
            struct timespec now;
            clock_gettime(CLOCK_MONOTONIC, &now);
            int64_t ns = (int64_t)(now.tv_sec - mixed_at.tv_sec) * 1000000000LL + now.tv_nsec - mixed_at.tv_nsec;
            uint64_t more = ns > 0 ? (uint64_t)ns * w->src.rate / 1000000000ULL : 0;
            f += more < w->src.count ? more : w->src.count;
        }
        if (t->wType == TIME_SAMPLES) t->u[0] = (DWORD)f;
        else if (t->wType == TIME_MS) t->u[0] = (DWORD)(f * 1000 / w->src.rate);
        else { t->wType = TIME_BYTES; t->u[0] = (DWORD)(f * w->block); }
    }
    pthread_mutex_unlock(&mu);
    return w ? (t ? MMSYSERR_NOERROR : MMSYSERR_INVALPARAM) : MMSYSERR_INVALHANDLE;
}

/* Low word the left channel, high word the right, 0xFFFF full. */
MMRESULT waveOutSetVolume(void *h, DWORD volume)
{
    pthread_mutex_lock(&mu);
    waveout *w = get(h);
    if (w) {
        w->vol_l = (volume & 0xFFFF) / 65535.0f;
        w->vol_r = (volume >> 16) / 65535.0f;
    }
    pthread_mutex_unlock(&mu);
    return w ? MMSYSERR_NOERROR : MMSYSERR_INVALHANDLE;
}

MMRESULT waveOutGetVolume(void *h, DWORD *volume)
{
    pthread_mutex_lock(&mu);
    waveout *w = get(h);
    if (w && volume)
        *volume = (DWORD)(w->vol_l * 65535 + 0.5f) | (DWORD)(w->vol_r * 65535 + 0.5f) << 16;
    pthread_mutex_unlock(&mu);
    return w ? (volume ? MMSYSERR_NOERROR : MMSYSERR_INVALPARAM) : MMSYSERR_INVALHANDLE;
}

/* A whole WAV image in memory (SND_MEMORY) replaces the sound playing; NULL stops it. Without
 * SND_ASYNC the call returns when the sound has played. Sound names and files are not served. */
BOOL PlaySoundW(const void *sound, void *module, DWORD flags)
{
    (void)module;
    pthread_once(&started, start);
    if (!sound) {
        pthread_mutex_lock(&mu);
        shot.count = 0;
        pthread_mutex_unlock(&mu);
        return 1;
    }
    if (!(flags & SND_MEMORY)) return 0;
    const unsigned char *p = sound;
    if (memcmp(p, "RIFF", 4) || memcmp(p + 8, "WAVE", 4)) return 0;
    uint32_t riff;
    memcpy(&riff, p + 4, 4);
    const WAVEFORMATEX *fmt = NULL;
    const unsigned char *data = NULL;
    uint32_t bytes = 0;
    for (uint32_t at = 12; at + 8 <= riff + 8;) {
        uint32_t len;
        memcpy(&len, p + at + 4, 4);
        if (!memcmp(p + at, "fmt ", 4)) fmt = (const WAVEFORMATEX *)(p + at + 8);
        else if (!memcmp(p + at, "data", 4)) { data = p + at + 8; bytes = len; }
        at += 8 + len + (len & 1);
    }
    int isfloat;
    if (!fmt || !data || !format(fmt, &isfloat)) return 0;
    size_t n;
    float *f = frames_of(data, bytes, fmt->wBitsPerSample, isfloat, fmt->nChannels, &n);
    if (!f) return 0;
    pthread_mutex_lock(&mu);
    shot.count = shot.head = 0;
    shot.step = 0;
    shot.rate = fmt->nSamplesPerSec;
    int ok = push(&shot, f, n);
    if (ok && !(flags & SND_ASYNC))
        while (shot.count) pthread_cond_wait(&drained, &mu);
    pthread_mutex_unlock(&mu);
    free(f);
    return ok;
}
