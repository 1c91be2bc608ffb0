/*
 * Stand-in for the X2 base unit on USB.
 *
 * It replaces the two native libraries that exist only on a Mac with the unit attached:
 * USBCommunicator.dylib (the functions of EltaVex.Native.X2NativeInterface) and NativeUSB.dylib
 * (the listener functions declared in X2Sdk.Devices.MacBaseUnit). The build compiles this file
 * into both names. No hardware is involved: the unit's file system is the folder named by the
 * environment variable X2_DEVICE_DIR, read whenever it is needed and never changed. Unset, or
 * not a folder, means that no unit is plugged in. Files the host writes are kept in memory.
 *
 * The unit's asynchronous files (0x020B/0x020C/0x020D) and the DeviceReady answer to HostReady go
 * to the registered data callback. While none is registered they go, once the host has sent
 * HostReady, onto the queue that x2_receive_frame reads, in the same order.
 *
 * Frames to the host are six header bytes 00 00 00 len hi lo (len = payload length + 2,
 * hi lo = the command id) and then the payload, handed over at their real length.
 * Each request is logged as one line on stderr.
 */
#include <dirent.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define FRAME_SIZE 64
#define HEADER_SIZE 6
#define PAYLOAD_MAX (FRAME_SIZE - HEADER_SIZE)
#define X2_VID 0x24D9
#define X2_PID 0x09CE

enum {
    CMD_START_OF_FILE = 0x0203, CMD_FILE_DATA = 0x0204, CMD_END_OF_FILE = 0x0205,
    CMD_DEVICE_READY = 0x020A, CMD_ASYNC_START = 0x020B, CMD_ASYNC_DATA = 0x020C,
    CMD_ASYNC_END = 0x020D, CMD_ACK = 0x021D
};
enum { BU_SUCCESS = 0x00, BU_EMPTY_FILE = 0x01, BU_FILE_NOT_FOUND = 0x02, BU_FILE_WRITE_ERROR = 0x03 };

typedef void (*data_callback_t)(const uint8_t *data, int length);

typedef struct frame {
    struct frame *next;
    int length;
    uint8_t data[FRAME_SIZE];
} frame_t;

typedef struct stored_file {
    struct stored_file *next;
    char path[256];
    size_t size;
    uint8_t *data;
} stored_file_t;

typedef struct {
    char path[1024];
    struct timespec mtime;
} sent_file_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t frame_ready = PTHREAD_COND_INITIALIZER;
/* Held while the callback runs, so clearing it waits for a delivery under way. */
static pthread_mutex_t callback_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t worker_once = PTHREAD_ONCE_INIT;

static int connected;
static int muted;
static int ready_pending;
static int host_ready;
static int finds;
static int consecutive_errors;
static int recovery_attempts;
static int timeout_ms = 2500;
static char last_error[256];
static data_callback_t callback;
static frame_t *queue_head, *queue_tail;
static stored_file_t *stored_files;
static sent_file_t *sent_files;
static size_t sent_count, sent_capacity;

/* A file being written: header seen, data collected until the close frame. */
static char write_path[256];
static uint8_t *write_data;
static size_t write_size, write_capacity;
static int write_open;

static const char *device_dir(void)
{
    const char *dir = getenv("X2_DEVICE_DIR");
    struct stat st;
    if (dir == NULL || stat(dir, &st) != 0 || !S_ISDIR(st.st_mode))
        return NULL;
    return dir;
}

static void set_error(const char *message)
{
    snprintf(last_error, sizeof last_error, "%s", message);
}

static int build_frame(uint8_t *out, uint16_t command, const uint8_t *payload, int length)
{
    out[0] = out[1] = out[2] = 0;
    out[3] = (uint8_t)(length + 2);
    out[4] = (uint8_t)(command >> 8);
    out[5] = (uint8_t)(command & 0xFF);
    if (length > 0)
        memcpy(out + HEADER_SIZE, payload, (size_t)length);
    return HEADER_SIZE + length;
}

/* Caller holds lock. */
static void enqueue(uint16_t command, const uint8_t *payload, int length)
{
    frame_t *frame = calloc(1, sizeof *frame);
    frame->length = build_frame(frame->data, command, payload, length);
    if (queue_tail)
        queue_tail->next = frame;
    else
        queue_head = frame;
    queue_tail = frame;
    pthread_cond_broadcast(&frame_ready);
}

static void clear_queue(void)
{
    while (queue_head) {
        frame_t *next = queue_head->next;
        free(queue_head);
        queue_head = next;
    }
    queue_tail = NULL;
}

/* To the callback, or without one onto the receive queue. */
static void emit(data_callback_t cb, uint16_t command, const uint8_t *payload, int length)
{
    uint8_t frame[FRAME_SIZE];
    if (cb) {
        cb(frame, build_frame(frame, command, payload, length));
        return;
    }
    pthread_mutex_lock(&lock);
    enqueue(command, payload, length);
    pthread_mutex_unlock(&lock);
}

static uint8_t *read_whole_file(const char *path, size_t *size)
{
    FILE *file = fopen(path, "rb");
    if (file == NULL)
        return NULL;
    fseek(file, 0, SEEK_END);
    long length = ftell(file);
    fseek(file, 0, SEEK_SET);
    uint8_t *data = malloc(length > 0 ? (size_t)length : 1);
    *size = fread(data, 1, (size_t)(length > 0 ? length : 0), file);
    fclose(file);
    return data;
}

static uint32_t crc32_of(const uint8_t *data, size_t size)
{
    uint32_t crc = 0xFFFFFFFFu;
    for (size_t i = 0; i < size; i++) {
        crc ^= data[i];
        for (int bit = 0; bit < 8; bit++)
            crc = (crc & 1) ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
    }
    return ~crc;
}

static uint32_t read_le32(const uint8_t *bytes)
{
    return (uint32_t)bytes[0] | (uint32_t)bytes[1] << 8 | (uint32_t)bytes[2] << 16 | (uint32_t)bytes[3] << 24;
}

/* Caller holds lock. */
static void serve_read(const char *path)
{
    uint8_t code = BU_SUCCESS;
    uint8_t *data = NULL;
    size_t size = 0;
    stored_file_t *stored = stored_files;
    while (stored && strcmp(stored->path, path) != 0)
        stored = stored->next;

    if (stored) {
        data = stored->data;
        size = stored->size;
    } else {
        const char *dir = device_dir();
        char full[1024];
        if (dir) {
            snprintf(full, sizeof full, "%s%s", dir, path);
            data = read_whole_file(full, &size);
        }
        if (data == NULL) {
            enqueue(CMD_END_OF_FILE, (const uint8_t[]){ BU_FILE_NOT_FOUND }, 1);
            return;
        }
    }

    enqueue(CMD_START_OF_FILE, NULL, 0);
    for (size_t offset = 0; offset < size; offset += PAYLOAD_MAX) {
        size_t chunk = size - offset < PAYLOAD_MAX ? size - offset : PAYLOAD_MAX;
        enqueue(CMD_FILE_DATA, data + offset, (int)chunk);
    }
    if (size == 0)
        code = BU_EMPTY_FILE;
    enqueue(CMD_END_OF_FILE, &code, 1);
    if (!stored)
        free(data);
}

/* Caller holds lock. Frames 00 00 00 len 03 02 sub: 06 header, 07 data, 08 close. */
static void handle_write(const uint8_t *frame, int length)
{
    uint32_t body = (uint32_t)frame[0] << 24 | (uint32_t)frame[1] << 16 | (uint32_t)frame[2] << 8 | frame[3];
    const uint8_t *rest = frame + 7;
    int rest_length = length - 7;

    switch (frame[6]) {
    case 0x06:
        snprintf(write_path, sizeof write_path, "%.*s", (int)strnlen((const char *)rest, (size_t)rest_length), rest);
        write_size = 0;
        write_open = 1;
        fprintf(stderr, "x2 stand-in: WriteFile %s (%u bytes)\n", write_path,
                read_le32(rest + strlen(write_path) + 1));
        break;
    case 0x07: {
        size_t chunk = body >= 3 ? body - 3 : 0;
        if (!write_open || chunk > (size_t)rest_length)
            break;
        if (write_size + chunk > write_capacity) {
            write_capacity = (write_size + chunk) * 2;
            write_data = realloc(write_data, write_capacity);
        }
        memcpy(write_data + write_size, rest, chunk);
        write_size += chunk;
        break;
    }
    case 0x08: {
        size_t path_length = strnlen((const char *)rest, (size_t)rest_length);
        uint32_t crc = read_le32(rest + path_length + 1);
        uint8_t code = BU_FILE_WRITE_ERROR;
        if (write_open && crc == crc32_of(write_data, write_size)) {
            stored_file_t *stored = stored_files;
            while (stored && strcmp(stored->path, write_path) != 0)
                stored = stored->next;
            if (stored == NULL) {
                stored = calloc(1, sizeof *stored);
                snprintf(stored->path, sizeof stored->path, "%s", write_path);
                stored->next = stored_files;
                stored_files = stored;
            }
            free(stored->data);
            stored->data = malloc(write_size ? write_size : 1);
            memcpy(stored->data, write_data, write_size);
            stored->size = write_size;
            code = BU_SUCCESS;
        }
        fprintf(stderr, "x2 stand-in: CloseFile %s -> %s\n", write_path, code == BU_SUCCESS ? "stored" : "CRC mismatch");
        write_open = 0;
        enqueue(CMD_ACK, &code, 1);
        break;
    }
    }
}

/* Caller holds lock. Frames 00 00 00 len 02 cmd params. */
static void handle_command(const uint8_t *frame, int length)
{
    const uint8_t *params = frame + HEADER_SIZE;
    int params_length = frame[3] >= 2 ? frame[3] - 2 : 0;
    if (params_length > length - HEADER_SIZE)
        params_length = length - HEADER_SIZE;

    switch (frame[5]) {
    case 0x02: {
        char path[PAYLOAD_MAX + 1];
        snprintf(path, sizeof path, "%.*s", (int)strnlen((const char *)params, (size_t)params_length), params);
        fprintf(stderr, "x2 stand-in: ReadFile %s\n", path);
        serve_read(path);
        break;
    }
    case 0x09:
        fprintf(stderr, "x2 stand-in: HostReady\n");
        ready_pending++;
        host_ready = 1;
        break;
    case 0x13:
        muted = params_length > 0 && params[0] == 1;
        fprintf(stderr, "x2 stand-in: MuteAsyncFiles %d\n", muted);
        enqueue(CMD_DEVICE_READY, NULL, 0);
        break;
    default:
        fprintf(stderr, "x2 stand-in: command 0x02%02X ignored\n", frame[5]);
        break;
    }
}

static int compare_paths(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

static void collect_files(const char *dir, char ***paths, size_t *count, size_t *capacity)
{
    DIR *handle = opendir(dir);
    struct dirent *entry;
    if (handle == NULL)
        return;
    while ((entry = readdir(handle)) != NULL) {
        char full[1024];
        struct stat st;
        if (entry->d_name[0] == '.')
            continue;
        snprintf(full, sizeof full, "%s/%s", dir, entry->d_name);
        if (stat(full, &st) != 0)
            continue;
        if (S_ISDIR(st.st_mode)) {
            collect_files(full, paths, count, capacity);
        } else if (S_ISREG(st.st_mode)) {
            if (*count == *capacity) {
                *capacity = *capacity ? *capacity * 2 : 16;
                *paths = realloc(*paths, *capacity * sizeof **paths);
            }
            (*paths)[(*count)++] = strdup(full);
        }
    }
    closedir(handle);
}

/* Marks the file as sent; returns 0 when this path and modification time went out already. */
static int mark_sent(const char *path, struct timespec mtime)
{
    for (size_t i = 0; i < sent_count; i++) {
        if (strcmp(sent_files[i].path, path) == 0) {
            if (sent_files[i].mtime.tv_sec == mtime.tv_sec && sent_files[i].mtime.tv_nsec == mtime.tv_nsec)
                return 0;
            sent_files[i].mtime = mtime;
            return 1;
        }
    }
    if (sent_count == sent_capacity) {
        sent_capacity = sent_capacity ? sent_capacity * 2 : 16;
        sent_files = realloc(sent_files, sent_capacity * sizeof *sent_files);
    }
    snprintf(sent_files[sent_count].path, sizeof sent_files[sent_count].path, "%s", path);
    sent_files[sent_count++].mtime = mtime;
    return 1;
}

/* Caller holds callback_lock; sends each async file not sent yet, in path order. */
static void send_async_files(data_callback_t cb)
{
    const char *dir = device_dir();
    char async_dir[1024];
    char **paths = NULL;
    size_t count = 0, capacity = 0;
    if (dir == NULL)
        return;
    snprintf(async_dir, sizeof async_dir, "%s/async", dir);
    collect_files(async_dir, &paths, &count, &capacity);
    qsort(paths, count, sizeof *paths, compare_paths);

    for (size_t i = 0; i < count; i++) {
        struct stat st;
        size_t size = 0;
        uint8_t *data;
        const char *name = paths[i] + strlen(async_dir);
        pthread_mutex_lock(&lock);
        int send = !muted && stat(paths[i], &st) == 0 && mark_sent(paths[i], st.st_mtim);
        pthread_mutex_unlock(&lock);
        if (send && (data = read_whole_file(paths[i], &size)) != NULL) {
            fprintf(stderr, "x2 stand-in: AsyncFile %s (%zu bytes)\n", name, size);
            emit(cb, CMD_ASYNC_START, (const uint8_t *)name, (int)strnlen(name, PAYLOAD_MAX));
            for (size_t offset = 0; offset < size; offset += PAYLOAD_MAX)
                emit(cb, CMD_ASYNC_DATA, data + offset, (int)(size - offset < PAYLOAD_MAX ? size - offset : PAYLOAD_MAX));
            emit(cb, CMD_ASYNC_END, NULL, 0);
            free(data);
        }
        free(paths[i]);
    }
    free(paths);
}

/* The unit's own thread: answers HostReady with DeviceReady and sends async files. */
static void *worker(void *unused)
{
    (void)unused;
    for (;;) {
        usleep(20000);
        pthread_mutex_lock(&callback_lock);
        pthread_mutex_lock(&lock);
        data_callback_t cb = connected ? callback : NULL;
        int deliver = connected && (callback || host_ready);
        int ready = deliver ? ready_pending : 0;
        ready_pending -= ready;
        int quiet = muted;
        pthread_mutex_unlock(&lock);
        if (deliver) {
            for (; ready > 0; ready--)
                emit(cb, CMD_DEVICE_READY, (const uint8_t *)"Device Ready", 12);
            if (!quiet)
                send_async_files(cb);
        }
        pthread_mutex_unlock(&callback_lock);
    }
    return NULL;
}

static void start_worker(void)
{
    pthread_t thread;
    pthread_create(&thread, NULL, worker, NULL);
    pthread_detach(thread);
}

/* ---------- USBCommunicator.dylib ---------- */

int x2_init_device(void)
{
    pthread_once(&worker_once, start_worker);
    return 0;
}

int x2_find_device(uint16_t vid, uint16_t pid)
{
    int result = 0;
    pthread_once(&worker_once, start_worker);
    pthread_mutex_lock(&lock);
    if (finds++ > 0)
        recovery_attempts++;
    const char *dir = device_dir();
    if (vid != X2_VID || pid != X2_PID) {
        set_error("no device with these vendor and product ids");
        result = -2;
    } else if (dir == NULL) {
        set_error("no X2 base unit present (X2_DEVICE_DIR is not a folder)");
        result = -1;
    } else {
        connected = 1;
    }
    fprintf(stderr, "x2 stand-in: find %04x:%04x -> %s\n", vid, pid, result == 0 ? dir : last_error);
    pthread_mutex_unlock(&lock);
    return result;
}

int x2_send_frame(const uint8_t *frame, int length)
{
    int result = length;
    pthread_mutex_lock(&lock);
    if (!connected || frame == NULL || length < HEADER_SIZE + 1) {
        set_error(connected ? "invalid frame" : "send while not connected");
        consecutive_errors++;
        result = -1;
    } else {
        consecutive_errors = 0;
        if (frame[4] == 0x03 && frame[5] == 0x02)
            handle_write(frame, length);
        else
            handle_command(frame, length);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int x2_receive_frame(uint8_t *buffer, int max_length, int timeout)
{
    struct timespec deadline;
    int result = 0;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += timeout / 1000;
    deadline.tv_nsec += (long)(timeout % 1000) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L) {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000L;
    }

    pthread_mutex_lock(&lock);
    while (connected && queue_head == NULL) {
        if (pthread_cond_timedwait(&frame_ready, &lock, &deadline) != 0)
            break;
    }
    if (!connected) {
        set_error("receive while not connected");
        consecutive_errors++;
        result = -1;
    } else if (queue_head != NULL) {
        frame_t *frame = queue_head;
        queue_head = frame->next;
        if (queue_head == NULL)
            queue_tail = NULL;
        result = frame->length < max_length ? frame->length : max_length;
        memcpy(buffer, frame->data, (size_t)result);
        free(frame);
        consecutive_errors = 0;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int x2_is_connected(void)
{
    pthread_mutex_lock(&lock);
    int result = connected;
    pthread_mutex_unlock(&lock);
    return result;
}

void x2_cleanup_device(void)
{
    pthread_mutex_lock(&lock);
    if (connected)
        fprintf(stderr, "x2 stand-in: cleanup\n");
    connected = 0;
    muted = 0;
    ready_pending = 0;
    host_ready = 0;
    write_open = 0;
    sent_count = 0;
    clear_queue();
    pthread_cond_broadcast(&frame_ready);
    pthread_mutex_unlock(&lock);
}

int x2_get_last_error(char *buffer, int size)
{
    pthread_mutex_lock(&lock);
    int length = (int)strlen(last_error);
    if (length >= size)
        length = size - 1;
    memcpy(buffer, last_error, (size_t)length);
    buffer[length] = '\0';
    pthread_mutex_unlock(&lock);
    return length;
}

int x2_get_error_stats(int *errors, int *recoveries, int *is_connected)
{
    pthread_mutex_lock(&lock);
    *errors = consecutive_errors;
    *recoveries = recovery_attempts;
    *is_connected = connected;
    pthread_mutex_unlock(&lock);
    return 0;
}

int x2_get_recovery_info(char *buffer, int size)
{
    pthread_mutex_lock(&lock);
    int length = snprintf(buffer, (size_t)size, "consecutive errors: %d, recovery attempts: %d, connected: %s",
                          consecutive_errors, recovery_attempts, connected ? "yes" : "no");
    pthread_mutex_unlock(&lock);
    return length < size ? length : size - 1;
}

void x2_reset_error_stats(void)
{
    pthread_mutex_lock(&lock);
    consecutive_errors = 0;
    recovery_attempts = 0;
    finds = 0;
    pthread_mutex_unlock(&lock);
}

void x2_set_data_callback(data_callback_t cb)
{
    pthread_once(&worker_once, start_worker);
    pthread_mutex_lock(&callback_lock);
    pthread_mutex_lock(&lock);
    callback = cb;
    pthread_mutex_unlock(&lock);
    pthread_mutex_unlock(&callback_lock);
}

bool X2COM_ValidateFrame(const uint8_t *frame, int length)
{
    return frame != NULL && length > HEADER_SIZE && length <= FRAME_SIZE && (frame[4] == 0x02 || frame[4] == 0x03);
}

int X2COM_GetMaxFrameSize(void)
{
    return FRAME_SIZE;
}

bool X2COM_IsDeviceReady(void)
{
    return x2_is_connected() == 1;
}

void X2COM_SetTimeout(int milliseconds)
{
    pthread_mutex_lock(&lock);
    timeout_ms = milliseconds;
    pthread_mutex_unlock(&lock);
}

int X2COM_GetTimeout(void)
{
    pthread_mutex_lock(&lock);
    int result = timeout_ms;
    pthread_mutex_unlock(&lock);
    return result;
}

bool X2COM_TestConnection(void)
{
    return x2_is_connected() == 1 && device_dir() != NULL;
}

/* ---------- NativeUSB.dylib ---------- */

/* Laid out as MacBaseUnit.X2DeviceInfo. */
typedef struct {
    char name[256];
    char serialNumber[64];
    char firmware[32];
    char software[32];
    char manufacturer[256];
    uint16_t vendorId;
    uint16_t productId;
    bool isConnected;
    bool isValid;
    char lastError[512];
} X2DeviceInfo;

typedef void (*device_callback_t)(const X2DeviceInfo *info);

static pthread_mutex_t listener_lock = PTHREAD_MUTEX_INITIALIZER;
static device_callback_t on_connected, on_removed, on_composite;
static int listen_vid, listen_pid, listening, reported;

void SetupListenerWithCompositeDetection(int vid, int pid, device_callback_t connected_cb,
                                         device_callback_t removed_cb, device_callback_t composite_cb)
{
    pthread_mutex_lock(&listener_lock);
    listen_vid = vid;
    listen_pid = pid;
    on_connected = connected_cb;
    on_removed = removed_cb;
    on_composite = composite_cb;
    pthread_mutex_unlock(&listener_lock);
}

void SetupListener(int vid, int pid, device_callback_t connected_cb, device_callback_t removed_cb)
{
    SetupListenerWithCompositeDetection(vid, pid, connected_cb, removed_cb, NULL);
}

void StartListening(void)
{
    pthread_mutex_lock(&listener_lock);
    listening = 1;
    reported = 0;
    pthread_mutex_unlock(&listener_lock);
}

void StopListening(void)
{
    pthread_mutex_lock(&listener_lock);
    listening = 0;
    pthread_mutex_unlock(&listener_lock);
}

void ProcessUSBEvents(void)
{
    X2DeviceInfo info;
    device_callback_t cb = NULL;
    const char *dir = device_dir();
    int present = dir != NULL && listen_vid == X2_VID && listen_pid == X2_PID;

    memset(&info, 0, sizeof info);
    snprintf(info.name, sizeof info.name, "X2 Base Unit");
    snprintf(info.serialNumber, sizeof info.serialNumber, "stand-in");
    snprintf(info.firmware, sizeof info.firmware, "stand-in");
    snprintf(info.software, sizeof info.software, "stand-in");
    snprintf(info.manufacturer, sizeof info.manufacturer, "stand-in");
    info.vendorId = X2_VID;
    info.productId = X2_PID;
    info.isConnected = present;
    info.isValid = present;

    pthread_mutex_lock(&listener_lock);
    if (listening && present && !reported) {
        char marker[1024];
        reported = 1;
        snprintf(marker, sizeof marker, "%s/composite", dir);
        int composite = access(marker, F_OK) == 0 && on_composite != NULL;
        cb = composite ? on_composite : on_connected;
        fprintf(stderr, "x2 stand-in: unit attached%s\n", composite ? " as composite device" : "");
    } else if (listening && !present && reported) {
        reported = 0;
        cb = on_removed;
        fprintf(stderr, "x2 stand-in: unit removed\n");
    }
    pthread_mutex_unlock(&listener_lock);
    if (cb)
        cb(&info);
}
