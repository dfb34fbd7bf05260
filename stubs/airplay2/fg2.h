/*
 * Stand-in for the AirPlay receiver engine "fg2" and a sender phone, for local runs and CI only.
 * It speaks no AirPlay: with FG2_REPLAY_DIR set it replays a folder of 16-bit PCM WAV files
 * through the callbacks as one sender would. The layouts match PotatoMusic.App.Interop
 * (Airplay2Native.cs); change both together.
 */
#ifndef FG2_H
#define FG2_H

#include <stdint.h>

#ifdef _WIN32
#  ifdef FG2_BUILD
#    define FG2_API __declspec(dllexport)
#  else
#    define FG2_API __declspec(dllimport)
#  endif
#  define FG2_CALL __cdecl
#else
#  define FG2_API __attribute__((visibility("default")))
#  define FG2_CALL
#endif

#ifdef __cplusplus
extern "C" {
#endif

enum { FG2_LOG_DEBUG = 0, FG2_LOG_INFO = 1, FG2_LOG_WARN = 2, FG2_LOG_ERROR = 3 };

/* 144 bytes, no padding. struct_size must be sizeof(fg2_options). */
typedef struct fg2_options {
    uint32_t struct_size;
    char server_name[128];          /* UTF-8, NUL-terminated */
    uint32_t raop_port;
    uint32_t airplay_port;
    int32_t auto_approve_pairing;
} fg2_options;

/* 64-bit fields first, so no padding inside on any target. data is valid during the callback only. */
typedef struct fg2_audio_frame {
    uint64_t pts;                   /* RTP timestamp of the first frame */
    int64_t play_delay_us;          /* microseconds until the first frame should sound */
    const uint8_t *data;            /* interleaved PCM */
    uint32_t data_len;              /* bytes */
    uint32_t sample_rate;
    int32_t channels;
    int32_t bits_per_sample;
} fg2_audio_frame;

/* Strings are UTF-8. Callbacks run on the engine's threads (log also on the caller's). */
typedef void (FG2_CALL *fg2_connected_fn)(void *user, const char *name, const char *device_id);
typedef void (FG2_CALL *fg2_audio_fn)(void *user, const fg2_audio_frame *frame);
typedef void (FG2_CALL *fg2_buffer_fn)(void *user, const uint8_t *buffer, int32_t length);
typedef void (FG2_CALL *fg2_progress_fn)(void *user, uint32_t start, uint32_t current, uint32_t end);
typedef void (FG2_CALL *fg2_volume_fn)(void *user, float db);
typedef int32_t (FG2_CALL *fg2_pairing_fn)(void *user, const char *name, const char *device_id,
                                           const char *fingerprint);
typedef void (FG2_CALL *fg2_log_fn)(void *user, int32_t level, const char *message);

typedef struct fg2_callbacks {
    void *user;
    fg2_connected_fn on_connected;
    fg2_connected_fn on_disconnected;
    fg2_audio_fn on_audio;
    fg2_buffer_fn on_metadata;      /* DMAP */
    fg2_buffer_fn on_cover_art;     /* JPEG/PNG */
    fg2_progress_fn on_progress;    /* RTP start/current/end, in samples */
    fg2_volume_fn on_volume;        /* dB */
    fg2_pairing_fn on_pairing;      /* non-zero accepts */
    fg2_log_fn on_log;
} fg2_callbacks;

typedef struct fg2_receiver fg2_receiver;

/* Copies both structs. NULL on failure, with the reason in fg2_last_error(). */
FG2_API fg2_receiver *FG2_CALL fg2_start(const fg2_options *options, const fg2_callbacks *callbacks);
/* 0 once the engine thread has ended within timeout_ms (the handle is freed); non-zero otherwise,
 * and the handle and callbacks stay in use. */
FG2_API int32_t FG2_CALL fg2_stop(fg2_receiver *receiver, uint32_t timeout_ms);
FG2_API const char *FG2_CALL fg2_last_error(void);
/* Ends the current sender, if any. */
FG2_API void FG2_CALL fg2_disconnect(fg2_receiver *receiver);
FG2_API void FG2_CALL fg2_set_advertising(fg2_receiver *receiver, int32_t enabled);

#ifdef __cplusplus
}
#endif

#endif
