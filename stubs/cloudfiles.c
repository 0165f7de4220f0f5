/* Stand-in for the Windows Cloud Files API (CldApi.dll) and the three kernel32 calls that
 * src/CloudFiles.cs imports, for running the placeholder helper under Mono on Linux. Mono hands
 * file handles over as plain file descriptors, so handles here are fds. State is kept in plain
 * files under the sync root: .onestop-root holds the root's identity, .onestop-<name> beside a
 * file holds its 36-byte placeholder identity and an in-sync flag, and writing relative paths,
 * one per line, into <root>/.onestop-fetch asks for those placeholders' content, which calls the
 * connected Fetch callback on a thread of its own. Built by the Makefile as libcloudfiles.so. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "utf16.h"

#define NOT_FOUND ((int32_t)0x80070490)
#define FAILED ((int32_t)0x80004005)

typedef struct {
    int32_t Size; int64_t Connection; void *Context, *VolumeGuid, *VolumeDos; uint32_t Serial;
    int64_t RootId; void *RootIdentity; int32_t RootLength; int64_t FileId, SizeBytes;
    void *Identity; int32_t IdentityLength; void *Path; int64_t Transfer; uint8_t Priority;
    void *Correlation, *Process; int64_t Request;
} CallbackInfo;
typedef void (*Callback)(CallbackInfo *info, void *parameters);
typedef struct { int32_t Type; Callback Function; } Handler;
typedef struct { int32_t Size, Type; int64_t Connection, Transfer; void *Correlation, *Status; int64_t Request; } Operation;
typedef struct { int32_t Size, Pad1, Pad2, Status; void *Buffer; int64_t Offset, Length; } Data;

static char root[4096];
static Callback fetch;
static volatile int connected;
static pthread_t poller;

static int fd_path(intptr_t fd, char *out, size_t cap)
{
    char link[64];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)fd);
    ssize_t n = readlink(link, out, cap - 1);
    if (n < 0) return -1;
    out[n] = 0;
    return 0;
}

/* The record beside a file: .onestop-<name> in the same folder. */
static void record_path(const char *file, char *out, size_t cap)
{
    const char *slash = strrchr(file, '/');
    snprintf(out, cap, "%.*s.onestop-%s", (int)(slash - file + 1), file, slash + 1);
}

/* Drops the content but keeps the size, leaving a sparse file of the same length. */
static int32_t dehydrate(int fd)
{
    struct stat st;
    return fstat(fd, &st) || ftruncate(fd, 0) || ftruncate(fd, st.st_size) ? FAILED : 0;
}

static int32_t mark(intptr_t fd, const uint8_t *identity, int32_t length, int drop)
{
    char file[4096], record[4200];
    if (length != 36 || fd_path(fd, file, sizeof file)) return FAILED;
    record_path(file, record, sizeof record);
    FILE *f = fopen(record, "wb");
    if (!f) return FAILED;
    fwrite(identity, 1, 36, f);
    fputc('1', f);
    fclose(f);
    return drop ? dehydrate(fd) : 0;
}

int32_t CfRegisterSyncRoot(const uint16_t *path, const uint8_t *registration, const void *policies, int32_t flags)
{
    char folder[4096], file[4200];
    narrow(path, folder, sizeof folder);
    snprintf(file, sizeof file, "%s/.onestop-root", folder);
    FILE *f = fopen(file, "wb");
    if (!f) return FAILED;
    fwrite(*(void **)(registration + 24), 1, *(int32_t *)(registration + 32), f);
    fclose(f);
    return 0;
}

int32_t CfGetSyncRootInfoByPath(const uint16_t *path, int32_t kind, uint8_t *buffer, int32_t length, int32_t *used)
{
    char folder[4096], file[4200];
    narrow(path, folder, sizeof folder);
    snprintf(file, sizeof file, "%s/.onestop-root", folder);
    if (length < 1056) return FAILED;
    FILE *f = fopen(file, "rb");
    if (!f) return NOT_FOUND;
    int32_t n = fread(buffer + 1056, 1, length - 1056, f);
    fclose(f);
    memcpy(buffer + 1052, &n, 4);
    *used = 1056 + n;
    return 0;
}

static void *hydrate(void *argument)
{
    char *file = argument, record[4200];
    uint8_t identity[37] = {0}, parameters[32] = {0};
    uint16_t wide[4096];
    struct stat st;
    record_path(file, record, sizeof record);
    FILE *f = fopen(record, "rb");
    int32_t n = f ? fread(identity, 1, 37, f) : 0;
    if (f) fclose(f);
    int fd = open(file, O_RDWR);
    if (fd >= 0 && !fstat(fd, &st)) {
        widen(file + strlen(root), wide, 4096);
        CallbackInfo info = { sizeof info, 1 };
        info.SizeBytes = st.st_size;
        info.Identity = identity;
        info.IdentityLength = n < 36 ? n : 36;
        info.Path = wide;
        info.Transfer = fd;
        int64_t offset = 0, length = st.st_size;
        memcpy(parameters + 16, &offset, 8);
        memcpy(parameters + 24, &length, 8);
        fetch(&info, parameters);
    }
    if (fd >= 0) close(fd);
    free(file);
    return NULL;
}

/* Watches <root>/.onestop-fetch while connected and starts one content request per line. */
static void *poll_requests(void *unused)
{
    char requests[4200], line[4096];
    snprintf(requests, sizeof requests, "%s/.onestop-fetch", root);
    while (connected) {
        FILE *f = fopen(requests, "r");
        if (f) {
            unlink(requests);
            while (fgets(line, sizeof line, f)) {
                line[strcspn(line, "\r\n")] = 0;
                if (!*line) continue;
                char *file = malloc(strlen(root) + strlen(line) + 2);
                sprintf(file, "%s/%s", root, line);
                pthread_t thread;
                pthread_create(&thread, NULL, hydrate, file);
                pthread_detach(thread);
            }
            fclose(f);
        }
        usleep(100000);
    }
    return NULL;
}

int32_t CfConnectSyncRoot(const uint16_t *path, const Handler *handlers, void *context, int32_t flags, int64_t *key)
{
    if (connected) return FAILED;
    narrow(path, root, sizeof root);
    for (fetch = NULL; handlers->Type != -1; handlers++) if (handlers->Type == 0) fetch = handlers->Function;
    if (!fetch) return FAILED;
    connected = 1;
    pthread_create(&poller, NULL, poll_requests, NULL);
    *key = 1;
    return 0;
}

int32_t CfDisconnectSyncRoot(int64_t key)
{
    if (key != 1 || !connected) return FAILED;
    connected = 0;
    pthread_join(poller, NULL);
    return 0;
}

int32_t CfExecute(const Operation *operation, const Data *data)
{
    int fd = (int)operation->Transfer;
    // A failed transfer leaves the placeholder dehydrated.
    if (data->Status) return dehydrate(fd);
    return pwrite(fd, data->Buffer, data->Length, data->Offset) == data->Length ? 0 : FAILED;
}

int32_t CfGetPlaceholderInfo(intptr_t fd, int32_t kind, uint8_t *buffer, int32_t length, int32_t *used)
{
    char file[4096], record[4200];
    uint8_t state[37];
    if (length < 64 || fd_path(fd, file, sizeof file)) return FAILED;
    record_path(file, record, sizeof record);
    FILE *f = fopen(record, "rb");
    if (!f) return NOT_FOUND;
    size_t n = fread(state, 1, 37, f);
    fclose(f);
    if (n != 37) return FAILED;
    int32_t in_sync = state[36] == '1', size = 36;
    memset(buffer, 0, 64);
    memcpy(buffer + 4, &in_sync, 4);
    memcpy(buffer + 24, &size, 4);
    memcpy(buffer + 28, state, 36);
    *used = 64;
    return 0;
}

int32_t CfConvertToPlaceholder(intptr_t fd, const uint8_t *identity, int32_t length, int32_t flags, void *usn, void *overlapped)
{
    return mark(fd, identity, length, flags & 2);
}

int32_t CfUpdatePlaceholder(intptr_t fd, void *meta, const uint8_t *identity, int32_t length, void *ranges, int32_t count, int32_t flags, void *usn, void *overlapped)
{
    return mark(fd, identity, length, flags & 4);
}

intptr_t CreateFile(const uint16_t *path, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template)
{
    char file[4096];
    narrow(path, file, sizeof file);
    return open(file, O_RDONLY);
}

uint32_t GetFinalPathNameByHandle(intptr_t fd, uint16_t *buffer, int32_t length, uint32_t flags)
{
    char file[4096], final[4200];
    if (fd_path(fd, file, sizeof file)) return 0;
    snprintf(final, sizeof final, "\\\\?\\%s", file);
    size_t n = widen(final, buffer, length);
    return n < (size_t)length ? n : n + 1;
}

int32_t GetFileInformationByHandleEx(intptr_t fd, int32_t kind, uint8_t *buffer, int32_t length)
{
    struct stat st;
    if (kind != 1 || length < 24 || fstat(fd, &st)) return 0;
    int64_t allocation = st.st_blocks * 512, size = st.st_size;
    uint32_t links = st.st_nlink;
    memcpy(buffer, &allocation, 8);
    memcpy(buffer + 8, &size, 8);
    memcpy(buffer + 16, &links, 4);
    return 1;
}
