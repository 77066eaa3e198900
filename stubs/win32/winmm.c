/*
 * Stand-in for Windows' winmm.dll waveform output (a Windows sound device that Linux has not):
 * only the waveOut* calls that NAudio's WaveOut makes when 音频裁剪 loads, plays, stops and
 * splits an audio file. Built by the build as libwinmm.so beside each program; Mono loads it for
 * DllImport("winmm.dll").
 *
 * It is a plain device with no sound: one device that takes any format; a buffer written is
 * marked done at once and counted as played (its bytes are the position), and no callback is
 * ever sent, so a player plays what it queued first and then waits, as on a device that has
 * stalled. Reset and close clear the position; pause and restart only say so.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_INVALHANDLE 5
#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2
#define WHDR_INQUEUE 0x10
#define TIME_BYTES 4

typedef struct {
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    intptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    void *lpNext;
    intptr_t reserved;
} WaveHeader;

typedef struct {
    uint32_t wType;
    uint32_t cb;
    uint32_t pad[2];
} MmTime;

typedef struct {
    uint32_t magic;
    uint64_t played;
    uint32_t volume;
} Device;

#define DEVICE_MAGIC 0x574f5554u

static Device *device(intptr_t handle)
{
    Device *d = (Device *)handle;
    return d != NULL && d->magic == DEVICE_MAGIC ? d : NULL;
}

int waveOutGetNumDevs(void)
{
    return 1;
}

int waveOutOpen(intptr_t *handle, intptr_t deviceId, const void *format, intptr_t callback, intptr_t instance, uint32_t flags)
{
    Device *d = calloc(1, sizeof(Device));
    d->magic = DEVICE_MAGIC;
    d->volume = 0xFFFFFFFFu;
    *handle = (intptr_t)d;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(intptr_t handle, WaveHeader *header, int size)
{
    if (device(handle) == NULL) return MMSYSERR_INVALHANDLE;
    header->dwFlags = (header->dwFlags | WHDR_PREPARED) & ~WHDR_DONE;
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(intptr_t handle, WaveHeader *header, int size)
{
    if (device(handle) == NULL) return MMSYSERR_INVALHANDLE;
    header->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutWrite(intptr_t handle, WaveHeader *header, int size)
{
    Device *d = device(handle);
    if (d == NULL) return MMSYSERR_INVALHANDLE;
    d->played += header->dwBufferLength;
    header->dwFlags = (header->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    return MMSYSERR_NOERROR;
}

int waveOutReset(intptr_t handle)
{
    Device *d = device(handle);
    if (d == NULL) return MMSYSERR_INVALHANDLE;
    d->played = 0;
    return MMSYSERR_NOERROR;
}

int waveOutClose(intptr_t handle)
{
    Device *d = device(handle);
    if (d == NULL) return MMSYSERR_INVALHANDLE;
    d->magic = 0;
    free(d);
    return MMSYSERR_NOERROR;
}

int waveOutPause(intptr_t handle)
{
    return device(handle) == NULL ? MMSYSERR_INVALHANDLE : MMSYSERR_NOERROR;
}

int waveOutRestart(intptr_t handle)
{
    return device(handle) == NULL ? MMSYSERR_INVALHANDLE : MMSYSERR_NOERROR;
}

int waveOutGetPosition(intptr_t handle, MmTime *time, int size)
{
    Device *d = device(handle);
    if (d == NULL) return MMSYSERR_INVALHANDLE;
    time->wType = TIME_BYTES;
    time->cb = (uint32_t)d->played;
    return MMSYSERR_NOERROR;
}

int waveOutSetVolume(intptr_t handle, uint32_t volume)
{
    Device *d = device(handle);
    if (d == NULL) return MMSYSERR_INVALHANDLE;
    d->volume = volume;
    return MMSYSERR_NOERROR;
}

int waveOutGetVolume(intptr_t handle, uint32_t *volume)
{
    Device *d = device(handle);
    if (d == NULL) return MMSYSERR_INVALHANDLE;
    *volume = d->volume;
    return MMSYSERR_NOERROR;
}
