/*
 * Stand-in for the SLS USB driver (SLSUSB.dll) and for the kernel32 event calls that
 * 006_SLSUSBNET/src/SLSNETAPI.cs declares, with one simulated device behind them.
 * Built by 006_SLSUSBNET/SLSUSBNET.csproj into libslsusb.so; SLSUSBNET.dll.config maps both
 * DLL names to it for Mono. Failures set errno, which Mono hands on as the last Win32 error.
 *
 * The device keeps its identity, info and test hooks in a key=value file: $SLSUSB_DEVICE, or
 * device.txt beside this library. It is read again for every list, open and packet, so a
 * missing file is an unplugged device. Written flash areas are kept beside it as
 * <file name without extension>.<area>.bin (firmware, calibration, fpga, s19).
 * It answers each 64-byte packet at once; replies wait in a queue until they are read, and a
 * read with none queued stays pending (its event is never set), so the caller's wait times out.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define PKT 64
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_IO_INCOMPLETE 996
#define ERROR_IO_PENDING 997
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define STATUS_PENDING 0x103
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu
enum { SLS_OK, SLS_INVALID_HANDLE, SLS_DEVICE_NOT_FOUND, SLS_INVALID_PARAMETER = 6, SLS_NOT_SUPPORTED = 10 };
/* The command numbers of 007_USBAssembly's CommandEnum. */
enum { GET_INFO = 0x10, SET_FLAG, ERASE_FLASH, RESET_DEVICE, RESTORE_SETTINGS, PREPARE_SKU_CHANGE,
       WRITE_FLASH = 0x20, PACKET_DATA, RAW_DATA, POST = 0x60, ABORT = 0xFA, BUSY = 0xFB, NAK = 0xFE };

/* The OVERLAPPED block as SLSNETAPI lays it out in a 64-bit process: hEvent at 16, 24 bytes. */
typedef struct { uint32_t Internal, InternalHigh, Offset, OffsetHigh; void *hEvent; } OVERLAPPED;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv;

/* Events: handle n is events[n - 1]; bit 0 signalled, bit 1 manual reset, bit 2 open. The slot
   of a closed event is taken by the next one made. */
static unsigned char *events;
static size_t nevents;

/* Device state that lives outside its file: the reply queue and the running flash write. */
static char dev_path[4096];
static unsigned char *queue;
static size_t qlen, qcap;
static struct { int active, fault; uint8_t area; uint32_t addr, len, got, next; } xf;
#define MAXHANDLES 1024
static int handles[MAXHANDLES];

/* The device file, line by line, so that writing a key keeps the rest as it was. */
#define MAXLINES 64
static char lines[MAXLINES][256];
static int nlines;
/* Bit n of the info flags and of a set-flag mask is the key flagkeys[n]. */
static const char *flagkeys[8] = { "make_stock_writer", "force_update", "sku_changed", "can_update",
    "reset_necessary", "unplug_reset_necessary", "encrypted_s19", "programming_interrupted" };

__attribute__((constructor)) static void init(void)
{
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&cv, &a);
}

static uint32_t get32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static void put32(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

static uint32_t crc32(uint32_t crc, const uint8_t *p, size_t n)
{
    crc = ~crc;
    while (n--) {
        crc ^= *p++;
        for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & -(crc & 1));
    }
    return ~crc;
}

/* The packet cipher of ByteArray.EncryptByteArray: an XOR with a fixed 8-byte key. */
static void decrypt(uint8_t *p, size_t n)
{
    static const uint8_t key[8] = { 0x5A, 0x3C, 0x96, 0xE1, 0x0F, 0x78, 0xA5, 0xC3 };
    for (size_t i = 0; i < n; i++) p[i] ^= key[i % 8];
}

static const char *device_path(void)
{
    static char p[4096];
    const char *e = getenv("SLSUSB_DEVICE");
    Dl_info di;
    if (e && *e) return e;
    if (!dladdr((void *)device_path, &di) || !di.dli_fname) return "device.txt";
    snprintf(p, sizeof p, "%s", di.dli_fname);
    char *slash = strrchr(p, '/');
    snprintf(slash ? slash + 1 : p, sizeof p - (slash ? slash + 1 - p : 0), "device.txt");
    return p;
}

/* Reads the device file; a device file at another path is another device, with a fresh state. */
static int load(void)
{
    const char *path = device_path();
    if (strcmp(path, dev_path)) {
        snprintf(dev_path, sizeof dev_path, "%s", path);
        qlen = 0;
        xf.active = 0;
    }
    FILE *f = fopen(dev_path, "r");
    if (!f) return 0;
    for (nlines = 0; nlines < MAXLINES && fgets(lines[nlines], sizeof lines[0], f); nlines++)
        lines[nlines][strcspn(lines[nlines], "\r\n")] = 0;
    fclose(f);
    return 1;
}

static char *find(const char *key)
{
    size_t n = strlen(key);
    for (int i = 0; i < nlines; i++)
        if (!strncmp(lines[i], key, n) && lines[i][n] == '=') return lines[i];
    return NULL;
}

static const char *get(const char *key)
{
    char *l = find(key);
    return l ? l + strlen(key) + 1 : "";
}

static long num(const char *key) { return strtol(get(key), NULL, 0); }

/* A hook that names a number matches only when it is set. */
static int hook(const char *key, long value) { return *get(key) && num(key) == value; }

static void put(const char *key, const char *value)
{
    char *l = find(key);
    if (!l && nlines < MAXLINES) l = lines[nlines++];
    if (l) snprintf(l, sizeof lines[0], "%s=%s", key, value);
    FILE *f = fopen(dev_path, "w");
    if (!f) return;
    for (int i = 0; i < nlines; i++) fprintf(f, "%s\n", lines[i]);
    fclose(f);
}

static int present(void) { return load() && *get("usb_serial"); }

static int area_path(uint8_t area, char *out, size_t size)
{
    const char *name = area == 'F' ? "firmware" : area == 'C' ? "calibration" : area == 'P' ? "fpga"
                     : area == 'S' ? "s19" : NULL;
    if (!name) return 0;
    snprintf(out, size, "%s", dev_path);
    char *dot = strrchr(out, '.'), *slash = strrchr(out, '/');
    if (!dot || (slash && dot < slash)) dot = out + strlen(out);
    snprintf(dot, size - (dot - out), ".%s.bin", name);
    return 1;
}

static void push(const uint8_t *reply)
{
    if (qlen + PKT > qcap) queue = realloc(queue, qcap = (qlen + PKT) * 2);
    memcpy(queue + qlen, reply, PKT);
    qlen += PKT;
}

static uint8_t erase(uint8_t area)
{
    char path[4200];
    if (!area_path(area, path, sizeof path)) return 1;
    unlink(path);
    return 0;
}

static uint8_t start_write(const uint8_t *p)
{
    char path[4200];
    if (!area_path(p[1], path, sizeof path)) return 1;
    FILE *f = fopen(path, "ab");
    if (!f) return 1;
    fclose(f);
    xf.active = 1;
    xf.area = p[1];
    xf.addr = get32(p + 2);
    xf.len = get32(p + 6);
    xf.got = xf.next = 0;
    xf.fault = num("flash_fault") != 0;
    /* Flash from the address up is erased before it is written. */
    return truncate(path, xf.addr) ? 1 : 0;
}

/* A data packet of the running write: PACKET_DATA carries length, flags (bit 0 last, bit 1
   encrypted), packet number and the CRC-32 of the plain bytes before its data at 12;
   RAW_DATA only length and flags, data at 4. The reply's status is 0 when the packet is taken;
   the packet that completes the write gets the CRC-32 of what the area now holds from its
   address at 2 and a 1 at 6. */
static void data(const uint8_t *p, uint8_t *r)
{
    int raw = p[0] == RAW_DATA, at = raw ? 4 : 12, n = p[2];
    int size = (p[3] & 2) && !raw ? (n + 7) & ~7 : n;
    uint8_t d[PKT];
    char path[4200];
    r[1] = 1;
    if (!xf.active || p[1] != WRITE_FLASH || size > PKT - at) return;
    if (!raw && (get32(p + 4) != xf.next || hook("reject_packet", xf.next))) return;
    memcpy(d, p + at, size);
    if (p[3] & 2) decrypt(d, size);
    if (!raw && crc32(0, d, n) != get32(p + 8)) return;
    if ((uint32_t)n > xf.len - xf.got) n = xf.len - xf.got;
    if (xf.fault && xf.got == 0 && n) d[0] ^= 0xFF;
    area_path(xf.area, path, sizeof path);
    FILE *f = fopen(path, "r+b");
    if (!f) return;
    fseek(f, xf.addr + xf.got, SEEK_SET);
    fwrite(d, 1, n, f);
    fclose(f);
    xf.got += n;
    xf.next++;
    r[1] = 0;
    if (xf.got < xf.len) return;
    xf.active = 0;
    /* The FPGA takes whole 15-byte records only. */
    if (xf.area == 'P') truncate(path, xf.addr + xf.len / 15 * 15);
    f = fopen(path, "rb");
    uint32_t crc = 0;
    size_t k;
    fseek(f, xf.addr, SEEK_SET);
    while ((k = fread(d, 1, sizeof d, f)) > 0) crc = crc32(crc, d, k);
    fclose(f);
    put32(r + 2, crc);
    r[6] = 1;
    if (xf.area == 'F') put("reset_necessary", "1");
}

static void info(uint8_t *r)
{
    put32(r + 2, strtoul(get("serial_number"), NULL, 0));
    put32(r + 6, (uint32_t)num("level"));
    for (int i = 0; i < 8; i++)
        if (num(flagkeys[i])) r[10] |= 1 << i;
    strncpy((char *)r + 12, get("part_number"), 16);
    strncpy((char *)r + 28, get("bootloader"), 12);
    strncpy((char *)r + 40, get("firmware"), 12);
    strncpy((char *)r + 52, get("calibration"), 12);
}

/* The device's answer to one packet: byte 0 of a reply echoes the command, byte 1 is its status
   (0 success); a busy device answers BUSY and an unknown command (or the one the nak hook names)
   gets NAK, with the command in byte 1. */
static void device_packet(const uint8_t *p)
{
    uint8_t r[PKT] = { p[0] };
    if (!load() || p[0] == POST || hook("silent", p[0])) return;
    if (num("busy")) {
        r[0] = BUSY;
        r[1] = p[0];
    } else if (hook("nak", p[0])) {
        r[0] = NAK;
        r[1] = p[0];
    } else switch (p[0]) {
    case GET_INFO: info(r); break;
    case SET_FLAG:
        for (int i = 0; i < 8; i++)
            if (p[1] & 1 << i) put(flagkeys[i], p[2] ? "1" : "0");
        break;
    case ERASE_FLASH: r[1] = erase(p[1]); break;
    case RESET_DEVICE:
        qlen = 0;
        xf.active = 0;
        put("reset_necessary", "0");
        break;
    case RESTORE_SETTINGS:
        if (*get("settings")) put("settings_restored", "1");
        else r[1] = 1;
        break;
    case PREPARE_SKU_CHANGE:
        erase('C');
        put("sku_changed", "0");
        break;
    case WRITE_FLASH: r[1] = start_write(p); break;
    case PACKET_DATA:
    case RAW_DATA: data(p, r); break;
    case ABORT:
        r[1] = !(xf.active && p[1] == WRITE_FLASH);
        xf.active = 0;
        break;
    default:
        r[0] = NAK;
        r[1] = p[0];
    }
    push(r);
}

/* ---- kernel32 events ---- */

static void set_event(void *h)
{
    size_t i = (size_t)h;
    if (i && i <= nevents) events[i - 1] |= 1;
    pthread_cond_broadcast(&cv);
}

void *CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
    size_t i = 0;
    pthread_mutex_lock(&mu);
    while (i < nevents && events[i] & 4) i++;
    if (i == nevents) events = realloc(events, ++nevents);
    events[i] = 4 | (initialState ? 1 : 0) | (manualReset ? 2 : 0);
    pthread_mutex_unlock(&mu);
    return (void *)(i + 1);
}

int CloseHandle(void *h)
{
    size_t i = (size_t)h;
    pthread_mutex_lock(&mu);
    int ok = i && i <= nevents && events[i - 1] & 4;
    if (ok) events[i - 1] = 0;
    pthread_mutex_unlock(&mu);
    if (!ok) errno = ERROR_INVALID_HANDLE;
    return ok;
}

/* Under the lock: 1 when event h is signalled (taking the signal of an auto-reset event). */
static int take(void *h, int consume)
{
    size_t i = (size_t)h;
    if (!(events[i - 1] & 1)) return 0;
    if (consume && !(events[i - 1] & 2)) events[i - 1] &= ~1;
    return 1;
}

uint32_t WaitForMultipleObjects(int count, void **objects, int waitAll, uint32_t ms)
{
    struct timespec end;
    uint32_t result = WAIT_TIMEOUT;
    clock_gettime(CLOCK_MONOTONIC, &end);
    end.tv_sec += ms / 1000;
    end.tv_nsec += (ms % 1000) * 1000000L;
    if (end.tv_nsec >= 1000000000L) { end.tv_sec++; end.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&mu);
    for (int i = 0; i < count; i++)
        if (!objects[i] || (size_t)objects[i] > nevents || !(events[(size_t)objects[i] - 1] & 4)) {
            pthread_mutex_unlock(&mu);
            errno = ERROR_INVALID_HANDLE;
            return WAIT_FAILED;
        }
    for (;;) {
        int ready = 0;
        for (int i = 0; i < count; i++) ready += take(objects[i], 0);
        if (waitAll ? ready == count : ready > 0) {
            for (int i = 0; i < count; i++)
                if (take(objects[i], 1) && !waitAll) { result = i; break; }
            if (waitAll) result = 0;
            break;
        }
        if (ms == INFINITE) pthread_cond_wait(&cv, &mu);
        else if (pthread_cond_timedwait(&cv, &mu, &end) == ETIMEDOUT) break;
    }
    pthread_mutex_unlock(&mu);
    return result;
}

int WaitForSingleObject(void *handle, uint32_t ms) { return WaitForMultipleObjects(1, &handle, 0, ms); }

/* ---- SLSUSB ---- */

static int valid(int h) { return h > 0 && h < MAXHANDLES && handles[h]; }

/* Ends a transfer of n bytes: a plain call returns TRUE with the count; an overlapped one
   reports it in the OVERLAPPED, sets its event and returns FALSE with ERROR_IO_PENDING, as a
   transfer that completes after the call would. */
static int complete(int *count, OVERLAPPED *ov, int n)
{
    if (!ov) {
        *count = n;
        return 1;
    }
    *count = 0;
    ov->Internal = 0;
    ov->InternalHigh = n;
    set_event(ov->hEvent);
    return 0;
}

/* Unlocks and returns result with errno as the last error. */
static int leave(int result, int error)
{
    pthread_mutex_unlock(&mu);
    errno = error;
    return result;
}

/* Flags: SLS_LIST_NUMBER_ONLY writes the device count into a; SLS_LIST_BY_INDEX with 1 (serial
   number) or 2 (description) writes that text of the device whose index is in a into b (64). */
int SLS_ListDevices(uint8_t *a, uint8_t *b, int flags)
{
    int rc = SLS_OK, which = flags & 3;
    pthread_mutex_lock(&mu);
    int count = present();
    if (flags & (int)0x80000000) put32(a, count);
    else if (!(flags & 0x40000000) || !which) rc = SLS_NOT_SUPPORTED;
    else if (get32(a) >= (uint32_t)count) rc = SLS_DEVICE_NOT_FOUND;
    else {
        memset(b, 0, PKT);
        strncpy((char *)b, get(which == 1 ? "usb_serial" : "description"), PKT - 1);
    }
    pthread_mutex_unlock(&mu);
    return rc;
}

/* Opens the device whose serial number or description is the given text (callers pass the
   same flags for both). */
int SLS_W32_CreateFile(const char *name, int access, int share, void *security, int disposition, int flags, int template)
{
    pthread_mutex_lock(&mu);
    if (!present() || (strcmp(name, get("usb_serial")) && strcmp(name, get("description"))))
        return leave(-1, ERROR_FILE_NOT_FOUND);
    for (int h = 1; h < MAXHANDLES; h++)
        if (!handles[h]) {
            handles[h] = 1;
            return leave(h, 0);
        }
    return leave(-1, ERROR_INVALID_HANDLE);
}

int SLS_W32_WriteFile(int h, const uint8_t *buffer, int size, int *count, OVERLAPPED *ov)
{
    uint8_t p[PKT] = { 0 };
    pthread_mutex_lock(&mu);
    if (!valid(h)) return leave(0, ERROR_INVALID_HANDLE);
    if (!present()) return leave(0, ERROR_DEVICE_NOT_CONNECTED);
    memcpy(p, buffer, size < PKT ? size : PKT);
    device_packet(p);
    return leave(complete(count, ov, size), ERROR_IO_PENDING);
}

/* Takes up to size bytes of the queued replies. */
int SLS_W32_ReadFile(int h, uint8_t *buffer, int size, int *count, OVERLAPPED *ov)
{
    pthread_mutex_lock(&mu);
    if (!valid(h)) return leave(0, ERROR_INVALID_HANDLE);
    size_t n = (size_t)size < qlen ? (size_t)size : qlen;
    memcpy(buffer, queue, n);
    memmove(queue, queue + n, qlen -= n);
    if (n || !ov) return leave(complete(count, ov, n), ERROR_IO_PENDING);
    *count = 0;
    ov->Internal = STATUS_PENDING;
    return leave(0, ERROR_IO_PENDING);
}

int SLS_W32_GetOverlappedResult(int h, OVERLAPPED *ov, int *count, int wait)
{
    if (!valid(h)) return errno = ERROR_INVALID_HANDLE, 0;
    if (ov->Internal == STATUS_PENDING) return errno = ERROR_IO_INCOMPLETE, 0;
    *count = ov->InternalHigh;
    return 1;
}

/* No transfer stays pending past its call here, so there is nothing to cancel. */
int SLS_W32_CancelIo(int h)
{
    if (!valid(h)) return errno = ERROR_INVALID_HANDLE, 0;
    return 1;
}

int SLS_W32_CloseHandle(int h)
{
    pthread_mutex_lock(&mu);
    if (!valid(h)) return leave(0, ERROR_INVALID_HANDLE);
    handles[h] = 0;
    return leave(1, 0);
}

/* A USB reset: the device drops the replies not yet read and any write under way. */
uint32_t SLS_ResetDevice(int h)
{
    pthread_mutex_lock(&mu);
    int ok = valid(h);
    if (ok) {
        qlen = 0;
        xf.active = 0;
    }
    pthread_mutex_unlock(&mu);
    return ok ? SLS_OK : SLS_INVALID_HANDLE;
}

void SLS_Cleanup(void)
{
    pthread_mutex_lock(&mu);
    memset(handles, 0, sizeof handles);
    pthread_mutex_unlock(&mu);
}
