/*
 * Stand-in for the AirPlay receiver engine "fg2" and a sender phone, for local runs and CI only.
 *
 * Without FG2_REPLAY_DIR the receiver just waits: no sender comes. With FG2_REPLAY_DIR naming a
 * folder of 16-bit PCM WAV files it acts as one sender: pairing, connected, then per file (name
 * order) a DMAP metadata item, the cover (same-named .jpg or .png), progress about once a second
 * and the audio in 352-frame chunks at real time (FG2_REPLAY_SPEED multiplies the pace), then
 * disconnected. Like a real engine, whose output lags the sender by about 2 s, each file after
 * the first is announced (metadata, then cover) when the file before it has 2 s of audio left to
 * deliver, counted in that file's frames, and not again at its own first frame.
 */
#ifdef _WIN32
#  define _CRT_SECURE_NO_WARNINGS
#  define WIN32_LEAN_AND_MEAN
#  include <windows.h>
#else
#  define _POSIX_C_SOURCE 200809L
#  include <dirent.h>
#  include <pthread.h>
#  include <sys/stat.h>
#  include <time.h>
#endif
#include <ctype.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include "fg2.h"

#define CHUNK_FRAMES 352
#define LEAD_SECONDS 2 /* how long before its first frame the next file is announced */
#define SENDER_NAME "Replay"
#define SENDER_ID "02:00:00:00:00:01"
#define SENDER_FINGERPRINT "00:11:22:33:44:55:66:77"

struct fg2_receiver {
    fg2_options opts;
    fg2_callbacks cb;
    char *dir;                      /* FG2_REPLAY_DIR, UTF-8, or NULL */
    double speed;
    int stopping, disconnecting, connected, finished;
#ifdef _WIN32
    CRITICAL_SECTION mu;
    CONDITION_VARIABLE cv;
    HANDLE thread;
#else
    pthread_mutex_t mu;
    pthread_cond_t cv;
    pthread_t thread;
#endif
};

static char last_error[256];

/* ---- platform ---- */

#ifdef _WIN32
static void lock(fg2_receiver *rx) { EnterCriticalSection(&rx->mu); }
static void unlock(fg2_receiver *rx) { LeaveCriticalSection(&rx->mu); }
static void wake(fg2_receiver *rx) { WakeAllConditionVariable(&rx->cv); }
static void wait_ms(fg2_receiver *rx, uint64_t ms) { SleepConditionVariableCS(&rx->cv, &rx->mu, (DWORD)ms); }

static uint64_t now_us(void)
{
    LARGE_INTEGER t, f;
    QueryPerformanceCounter(&t);
    QueryPerformanceFrequency(&f);
    return (uint64_t)(t.QuadPart / f.QuadPart * 1000000 + t.QuadPart % f.QuadPart * 1000000 / f.QuadPart);
}

static wchar_t *widen(const char *s)
{
    int n = MultiByteToWideChar(CP_UTF8, 0, s, -1, NULL, 0);
    wchar_t *w = malloc(n * sizeof *w);
    if (w) MultiByteToWideChar(CP_UTF8, 0, s, -1, w, n);
    return w;
}

static char *narrow(const wchar_t *w)
{
    int n = WideCharToMultiByte(CP_UTF8, 0, w, -1, NULL, 0, NULL, NULL);
    char *s = malloc(n);
    if (s) WideCharToMultiByte(CP_UTF8, 0, w, -1, s, n, NULL, NULL);
    return s;
}

static FILE *open_file(const char *path)
{
    wchar_t *w = widen(path);
    FILE *f = w ? _wfopen(w, L"rb") : NULL;
    free(w);
    return f;
}

static char *replay_dir(void)
{
    const wchar_t *w = _wgetenv(L"FG2_REPLAY_DIR");
    return w && *w ? narrow(w) : NULL;
}

static int is_dir(const char *path)
{
    wchar_t *w = widen(path);
    DWORD a = w ? GetFileAttributesW(w) : INVALID_FILE_ATTRIBUTES;
    free(w);
    return a != INVALID_FILE_ATTRIBUTES && (a & FILE_ATTRIBUTE_DIRECTORY);
}
#else
static void lock(fg2_receiver *rx) { pthread_mutex_lock(&rx->mu); }
static void unlock(fg2_receiver *rx) { pthread_mutex_unlock(&rx->mu); }
static void wake(fg2_receiver *rx) { pthread_cond_broadcast(&rx->cv); }

static void wait_ms(fg2_receiver *rx, uint64_t ms)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    ts.tv_sec += (time_t)(ms / 1000);
    ts.tv_nsec += (long)(ms % 1000) * 1000000L;
    if (ts.tv_nsec >= 1000000000L) { ts.tv_sec++; ts.tv_nsec -= 1000000000L; }
    pthread_cond_timedwait(&rx->cv, &rx->mu, &ts);
}

static uint64_t now_us(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000000u + (uint64_t)ts.tv_nsec / 1000u;
}

static FILE *open_file(const char *path) { return fopen(path, "rb"); }

static char *replay_dir(void)
{
    const char *s = getenv("FG2_REPLAY_DIR");
    return s && *s ? strdup(s) : NULL;
}

static int is_dir(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}
#endif

/* ---- helpers ---- */

static void rx_log(fg2_receiver *rx, int level, const char *fmt, ...)
{
    char text[512];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(text, sizeof text, fmt, ap);
    va_end(ap);
    rx->cb.on_log(rx->cb.user, level, text);
}

static char *join(const char *a, const char *b, const char *c)
{
    size_t la = strlen(a), lb = strlen(b), lc = strlen(c);
    char *s = malloc(la + lb + lc + 1);
    if (!s) return NULL;
    memcpy(s, a, la);
    memcpy(s + la, b, lb);
    memcpy(s + la + lb, c, lc + 1);
    return s;
}

static int has_wav_ext(const char *name)
{
    size_t n = strlen(name);
    return n > 4 && name[n - 4] == '.' && tolower((unsigned char)name[n - 3]) == 'w'
        && tolower((unsigned char)name[n - 2]) == 'a' && tolower((unsigned char)name[n - 1]) == 'v';
}

static int by_name(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* The .wav files of dir, sorted by name; returns the count or -1. */
static int list_wavs(const char *dir, char ***out)
{
    char **names = NULL;
    int count = 0, cap = 0;
#ifdef _WIN32
    char *pattern = join(dir, "/", "*");
    wchar_t *w = pattern ? widen(pattern) : NULL;
    WIN32_FIND_DATAW fd;
    HANDLE h = w ? FindFirstFileW(w, &fd) : INVALID_HANDLE_VALUE;
    free(pattern);
    free(w);
    if (h == INVALID_HANDLE_VALUE) return -1;
    do {
        char *name = (fd.dwFileAttributes & FILE_ATTRIBUTE_DIRECTORY) ? NULL : narrow(fd.cFileName);
#else
    DIR *d = opendir(dir);
    struct dirent *e;
    if (!d) return -1;
    while ((e = readdir(d)) != NULL) {
        char *path = join(dir, "/", e->d_name);
        char *name = path && !is_dir(path) ? strdup(e->d_name) : NULL;
        free(path);
#endif
        if (name && has_wav_ext(name)) {
            if (count == cap) {
                cap = cap ? cap * 2 : 16;
                names = realloc(names, cap * sizeof *names);
            }
            names[count++] = name;
        } else {
            free(name);
        }
#ifdef _WIN32
    } while (FindNextFileW(h, &fd));
    FindClose(h);
#else
    }
    closedir(d);
#endif
    if (count) qsort(names, count, sizeof *names, by_name);
    *out = names;
    return count;
}

static unsigned le16(const uint8_t *p) { return p[0] | p[1] << 8; }
static uint32_t le32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

static void be32(uint8_t *p, uint32_t v)
{
    p[0] = (uint8_t)(v >> 24); p[1] = (uint8_t)(v >> 16); p[2] = (uint8_t)(v >> 8); p[3] = (uint8_t)v;
}

typedef struct { unsigned format, channels, bits; uint32_t rate, data_len; } wav_info;

/* Walks the RIFF chunks; on success f is positioned at the start of the PCM data. */
static int read_wav(FILE *f, wav_info *w)
{
    uint8_t h[40];
    int have_fmt = 0;
    if (fread(h, 1, 12, f) != 12 || memcmp(h, "RIFF", 4) || memcmp(h + 8, "WAVE", 4)) return 0;
    while (fread(h, 1, 8, f) == 8) {
        uint32_t size = le32(h + 4);
        long body = ftell(f);
        if (!memcmp(h, "fmt ", 4)) {
            size_t n = fread(h, 1, size < sizeof h ? size : sizeof h, f);
            if (n < 16) return 0;
            w->format = le16(h);
            w->channels = le16(h + 2);
            w->rate = le32(h + 4);
            w->bits = le16(h + 14);
            if (w->format == 0xFFFE && n >= 26) w->format = le16(h + 24); /* WAVE_FORMAT_EXTENSIBLE */
            have_fmt = 1;
        } else if (!memcmp(h, "data", 4)) {
            long end;
            if (!have_fmt || fseek(f, 0, SEEK_END)) return 0;
            end = ftell(f);
            /* Streamed files may leave the size at 0 or 0xFFFFFFFF: trust the file's end then. */
            w->data_len = (uint32_t)(size && (long)size <= end - body ? (long)size : end - body);
            return fseek(f, body, SEEK_SET) == 0;
        }
        if (fseek(f, body + (long)size + (long)(size & 1), SEEK_SET)) return 0;
    }
    return 0;
}

static uint8_t *read_all(const char *path, int32_t *len)
{
    FILE *f = open_file(path);
    uint8_t *buf = NULL;
    long n;
    if (!f) return NULL;
    if (!fseek(f, 0, SEEK_END) && (n = ftell(f)) > 0 && !fseek(f, 0, SEEK_SET)
        && (buf = malloc((size_t)n)) != NULL) {
        *len = (int32_t)fread(buf, 1, (size_t)n, f);
    }
    fclose(f);
    return buf;
}

/* A DMAP item (code, big-endian length, data); with data NULL only the header of a container. */
static uint8_t *put(uint8_t *p, const char *code, const void *data, uint32_t len)
{
    memcpy(p, code, 4);
    be32(p + 4, len);
    if (!data) return p + 8;
    memcpy(p + 8, data, len);
    return p + 8 + len;
}

/* True once stop or disconnect is asked for, else waits until due (microseconds). */
static int pause_until(fg2_receiver *rx, uint64_t due)
{
    int ended;
    uint64_t now;
    lock(rx);
    while (!rx->stopping && !rx->disconnecting && (now = now_us()) < due)
        wait_ms(rx, (due - now + 999) / 1000);
    ended = rx->stopping || rx->disconnecting;
    unlock(rx);
    return ended;
}

/* ---- the sender ---- */

static void send_metadata(fg2_receiver *rx, const char *title, const char *album, uint32_t duration_ms)
{
    uint32_t lt = (uint32_t)strlen(title), la = (uint32_t)strlen(album), lr = sizeof SENDER_NAME - 1;
    uint32_t inner = 4 * 8 + lt + lr + la + 4;
    uint8_t *buf = malloc(8 + inner), *p, ms[4];
    if (!buf) return;
    be32(ms, duration_ms);
    p = put(buf, "mlit", NULL, inner);
    p = put(p, "minm", title, lt);
    p = put(p, "asar", SENDER_NAME, lr);
    p = put(p, "asal", album, la);
    put(p, "astm", ms, 4);
    rx->cb.on_metadata(rx->cb.user, buf, (int32_t)(8 + inner));
    free(buf);
}

static void send_cover(fg2_receiver *rx, const char *stem)
{
    static const char *const exts[] = { ".jpg", ".png" };
    size_t i;
    for (i = 0; i < sizeof exts / sizeof *exts; i++) {
        char *path = join(rx->dir, "/", stem);
        char *file = path ? join(path, exts[i], "") : NULL;
        int32_t len = 0;
        uint8_t *image = file ? read_all(file, &len) : NULL;
        free(path);
        free(file);
        if (image) {
            if (len > 0) rx->cb.on_cover_art(rx->cb.user, image, len);
            free(image);
            return;
        }
    }
}

/* Opens name at its PCM data; NULL (with a warning when warn is set) unless it is 16-bit PCM. */
static FILE *open_wav(fg2_receiver *rx, const char *name, wav_info *w, int warn)
{
    char *path = join(rx->dir, "/", name);
    FILE *f = path ? open_file(path) : NULL;
    free(path);
    if (!f || !read_wav(f, w)) {
        if (warn) rx_log(rx, FG2_LOG_WARN, "Replay: skipping %s (not a readable WAV file)", name);
    } else if (w->format != 1 || w->bits != 16 || !w->channels || !w->rate) {
        if (warn) rx_log(rx, FG2_LOG_WARN, "Replay: skipping %s (format %u, %u-bit; only 16-bit PCM is played)",
                         name, w->format, w->bits);
    } else {
        return f;
    }
    if (f) fclose(f);
    return NULL;
}

/* What the sender sends when it starts a file: the metadata item, then the cover. */
static void announce(fg2_receiver *rx, const char *album, const char *name, const wav_info *w)
{
    size_t n = strlen(name) - 4;
    char *stem = malloc(n + 1);
    if (!stem) return;
    memcpy(stem, name, n);
    stem[n] = '\0';
    send_metadata(rx, stem, album, (uint32_t)((uint64_t)(w->data_len / (w->channels * 2)) * 1000 / w->rate));
    send_cover(rx, stem);
    free(stem);
}

/* Plays one file, announcing it first unless that is done; announces next (may be NULL) when
   LEAD_SECONDS of this file are left and returns whether it did. rtp advances by the frames sent. */
static int play_file(fg2_receiver *rx, const char *album, const char *name, int announced,
                     const char *next, uint32_t *rtp)
{
    wav_info w = { 0 }, nw = { 0 };
    FILE *f = open_wav(rx, name, &w, 1), *nf;
    uint8_t *buf = NULL;
    uint32_t block, total, sent = 0, start = *rtp;
    uint64_t t0, next_progress;
    int next_announced = 0;

    if (!f) goto done;
    block = w.channels * 2;
    total = w.data_len / block;
    buf = malloc((size_t)CHUNK_FRAMES * block);
    if (!buf) goto done;

    rx_log(rx, FG2_LOG_INFO, "Replay: %s (%u Hz, %u ch, %u frames)", name, w.rate, w.channels, total);
    if (!announced) announce(rx, album, name, &w);

    t0 = next_progress = now_us();
    while (sent < total) {
        fg2_audio_frame frame;
        uint32_t want = total - sent < CHUNK_FRAMES ? total - sent : CHUNK_FRAMES;
        uint32_t got = (uint32_t)fread(buf, block, want, f);
        uint64_t due = t0 + (uint64_t)(sent * 1e6 / (w.rate * rx->speed)), now;
        if (!got || pause_until(rx, due)) break;
        if (next && !next_announced && total - sent <= (uint32_t)LEAD_SECONDS * w.rate) {
            /* A file that is not played is left to warn and be skipped at its turn. */
            if ((nf = open_wav(rx, next, &nw, 0)) != NULL) {
                announce(rx, album, next, &nw);
                fclose(nf);
                next_announced = 1;
            } else {
                next = NULL;
            }
        }
        now = now_us();
        if (now >= next_progress) {
            rx->cb.on_progress(rx->cb.user, start, start + sent, start + total);
            next_progress += 1000000;
        }
        frame.pts = start + sent;
        frame.play_delay_us = (int64_t)due - (int64_t)now;
        frame.data = buf;
        frame.data_len = got * block;
        frame.sample_rate = w.rate;
        frame.channels = (int32_t)w.channels;
        frame.bits_per_sample = 16;
        rx->cb.on_audio(rx->cb.user, &frame);
        sent += got;
    }
    *rtp = start + sent;
done:
    if (f) fclose(f);
    free(buf);
    return next_announced;
}

static void replay(fg2_receiver *rx)
{
    char **names = NULL, *album;
    const char *end = rx->dir + strlen(rx->dir), *from;
    uint32_t rtp = (uint32_t)(now_us() / 1000 * 44); /* senders start RTP time anywhere */
    int i, announced = 0, count = list_wavs(rx->dir, &names);

    if (count < 0) {
        rx_log(rx, FG2_LOG_ERROR, "Replay: cannot list %s", rx->dir);
        return;
    }
    /* The album is the folder's name: its last path component, trailing separators dropped. */
    while (end > rx->dir + 1 && (end[-1] == '/' || end[-1] == '\\')) end--;
    for (from = end; from > rx->dir && from[-1] != '/' && from[-1] != '\\'; from--) {}
    album = malloc((size_t)(end - from) + 1);
    if (album) {
        memcpy(album, from, (size_t)(end - from));
        album[end - from] = '\0';
    }

    rx_log(rx, FG2_LOG_INFO, "Replay: sender %s asks to pair (%d WAV files in %s)",
           SENDER_NAME, count, rx->dir);
    if (!rx->cb.on_pairing(rx->cb.user, SENDER_NAME, SENDER_ID, SENDER_FINGERPRINT)
        && !rx->opts.auto_approve_pairing) {
        rx_log(rx, FG2_LOG_WARN, "Replay: pairing refused");
    } else if (album) {
        lock(rx);
        rx->connected = 1;
        unlock(rx);
        rx->cb.on_connected(rx->cb.user, SENDER_NAME, SENDER_ID);
        for (i = 0; i < count && !pause_until(rx, 0); i++)
            announced = play_file(rx, album, names[i], announced, i + 1 < count ? names[i + 1] : NULL, &rtp);
        lock(rx);
        rx->connected = 0;
        rx->disconnecting = 0;
        unlock(rx);
        rx->cb.on_disconnected(rx->cb.user, SENDER_NAME, SENDER_ID);
    }
    for (i = 0; i < count; i++) free(names[i]);
    free(names);
    free(album);
}

static void run(fg2_receiver *rx)
{
    rx_log(rx, FG2_LOG_INFO, "fg2 stand-in: receiver \"%s\" up (RAOP %u, AirPlay %u, auto-approve %s)",
           rx->opts.server_name, rx->opts.raop_port, rx->opts.airplay_port,
           rx->opts.auto_approve_pairing ? "on" : "off");
    if (rx->dir) replay(rx);
    else rx_log(rx, FG2_LOG_INFO, "fg2 stand-in: FG2_REPLAY_DIR not set, no sender will come");
    lock(rx);
    while (!rx->stopping) wait_ms(rx, 1000);
    rx->finished = 1;
    wake(rx);
    unlock(rx);
}

#ifdef _WIN32
static DWORD WINAPI thread_main(LPVOID p) { run(p); return 0; }
#else
static void *thread_main(void *p) { run(p); return NULL; }
#endif

/* ---- API ---- */

static fg2_receiver *fail(fg2_receiver *rx, const char *message)
{
    snprintf(last_error, sizeof last_error, "%s", message);
    if (rx) free(rx->dir);
    free(rx);
    return NULL;
}

FG2_API fg2_receiver *FG2_CALL fg2_start(const fg2_options *options, const fg2_callbacks *callbacks)
{
    fg2_receiver *rx;
    const char *speed;
    const fg2_callbacks *c = callbacks;

    if (!options || options->struct_size != sizeof(fg2_options))
        return fail(NULL, "fg2_options.struct_size does not match this library");
    if (!c || !c->on_connected || !c->on_disconnected || !c->on_audio || !c->on_metadata
        || !c->on_cover_art || !c->on_progress || !c->on_volume || !c->on_pairing || !c->on_log)
        return fail(NULL, "every callback must be set");
    rx = calloc(1, sizeof *rx);
    if (!rx) return fail(NULL, "out of memory");
    rx->opts = *options;
    rx->opts.server_name[sizeof rx->opts.server_name - 1] = '\0';
    rx->cb = *callbacks;
    rx->dir = replay_dir();
    if (rx->dir && !is_dir(rx->dir)) return fail(rx, "FG2_REPLAY_DIR is not a folder");
    speed = getenv("FG2_REPLAY_SPEED");
    rx->speed = speed ? strtod(speed, NULL) : 1.0;
    if (!(rx->speed > 0)) rx->speed = 1.0;

#ifdef _WIN32
    InitializeCriticalSection(&rx->mu);
    InitializeConditionVariable(&rx->cv);
    rx->thread = CreateThread(NULL, 0, thread_main, rx, 0, NULL);
    if (!rx->thread) {
        DeleteCriticalSection(&rx->mu);
        return fail(rx, "cannot create the receiver thread");
    }
#else
    pthread_mutex_init(&rx->mu, NULL);
    pthread_cond_init(&rx->cv, NULL);
    if (pthread_create(&rx->thread, NULL, thread_main, rx)) {
        pthread_cond_destroy(&rx->cv);
        pthread_mutex_destroy(&rx->mu);
        return fail(rx, "cannot create the receiver thread");
    }
#endif
    last_error[0] = '\0';
    return rx;
}

FG2_API int32_t FG2_CALL fg2_stop(fg2_receiver *rx, uint32_t timeout_ms)
{
    uint64_t deadline, now;
    int finished;
    if (!rx) return 0;
    lock(rx);
    rx->stopping = 1;
    wake(rx);
    deadline = now_us() + (uint64_t)timeout_ms * 1000;
    while (!rx->finished && (now = now_us()) < deadline) wait_ms(rx, (deadline - now + 999) / 1000);
    finished = rx->finished;
    unlock(rx);
    if (!finished) return 1; /* still running: everything stays alive */

#ifdef _WIN32
    WaitForSingleObject(rx->thread, INFINITE);
    CloseHandle(rx->thread);
    DeleteCriticalSection(&rx->mu);
#else
    pthread_join(rx->thread, NULL);
    pthread_cond_destroy(&rx->cv);
    pthread_mutex_destroy(&rx->mu);
#endif
    free(rx->dir);
    free(rx);
    return 0;
}

FG2_API const char *FG2_CALL fg2_last_error(void) { return last_error; }

FG2_API void FG2_CALL fg2_disconnect(fg2_receiver *rx)
{
    if (!rx) return;
    lock(rx);
    if (rx->connected) rx->disconnecting = 1;
    wake(rx);
    unlock(rx);
}

FG2_API void FG2_CALL fg2_set_advertising(fg2_receiver *rx, int32_t enabled)
{
    if (rx) rx_log(rx, FG2_LOG_INFO, "fg2 stand-in: advertising %s", enabled ? "on" : "off");
}
