/*
 * Stand-in for the detectors' native driver: no LINTag or LINCam is attached to these machines.
 * It exports what NativeDevice loads (Init, Read, Write, Close).
 *
 * Status: the bytes of the file named by DAQ_DRIVER_STATUS (a serialized State, optional), then
 * field 1 (settings) holding every settings message written so far; protobuf merges concatenated
 * messages, so the device reports back what it was told, later writes winning field by field.
 * Data: once nothing is pending and the file named by DAQ_DRIVER_DATA exists, its whole content is
 * taken into the data buffer and the file deleted; each Read then hands out the next chunk of at
 * most 64 KiB.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CHUNK (64 * 1024)

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static uint8_t *status_buf, *data_buf;
static long status_cap, data_cap, data_len, data_pos;
static uint8_t *settings;
static long settings_len;

/* Reads the named file into buf, at most cap bytes; returns the count, or -1 without a file. */
static long read_file(const char *path, uint8_t *buf, long cap)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return -1;
    long n = (long)fread(buf, 1, (size_t)cap, f);
    fclose(f);
    return n;
}

intptr_t Init(uint8_t *status, int status_size, uint8_t *data, int data_size)
{
    pthread_mutex_lock(&lock);
    status_buf = status;
    status_cap = status_size;
    data_buf = data;
    data_cap = data_size;
    data_len = data_pos = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

void Read(int *status_size, int *data_offset, int *data_size)
{
    pthread_mutex_lock(&lock);

    long n = read_file(getenv("DAQ_DRIVER_STATUS"), status_buf, status_cap);
    if (n < 0) n = 0;
    if (n + 11 + settings_len <= status_cap) {
        status_buf[n++] = 0x0a; /* field 1, length-delimited */
        for (unsigned long v = (unsigned long)settings_len; ; v >>= 7) {
            status_buf[n++] = (uint8_t)(v & 0x7f) | (v > 0x7f ? 0x80 : 0);
            if (v <= 0x7f) break;
        }
        memcpy(status_buf + n, settings, (size_t)settings_len);
        n += settings_len;
    }
    *status_size = (int)n;

    const char *data_path = getenv("DAQ_DRIVER_DATA");
    if (data_pos >= data_len) {
        long taken = read_file(data_path, data_buf, data_cap);
        data_pos = 0;
        data_len = taken < 0 ? 0 : taken;
        if (taken >= 0) remove(data_path);
    }
    long chunk = data_len - data_pos < CHUNK ? data_len - data_pos : CHUNK;
    *data_offset = (int)data_pos;
    *data_size = (int)chunk;
    data_pos += chunk;

    pthread_mutex_unlock(&lock);
}

void Write(const uint8_t *data, int size)
{
    pthread_mutex_lock(&lock);
    uint8_t *grown = realloc(settings, (size_t)(settings_len + size));
    if (grown) {
        settings = grown;
        memcpy(settings + settings_len, data, (size_t)size);
        settings_len += size;
    }
    pthread_mutex_unlock(&lock);
}

void Close(void)
{
    pthread_mutex_lock(&lock);
    free(settings);
    settings = NULL;
    settings_len = 0;
    pthread_mutex_unlock(&lock);
}
