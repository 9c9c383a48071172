/*
 * Stand-in for the vendor's native device library (IxtelinDevice), which can't be had here.
 * It simulates attached devices instead of talking to USB hardware. The devices are kept in a
 * text file named by the environment variable IXTELIN_DEVICE_FILE, read at every call and written
 * back after a change, one device a line:
 *
 *     VID PID MODE NXP_VERSION FLASH_VERSION PAIRED_PID
 *     F1E0 0101 normal 1.02.00 1.02.00 0204
 *
 * IDs are hex, MODE is "normal" or "bl" (bootloader), PAIRED_PID is the product ID of the mouse
 * paired with a receiver (0000 for none). A handle is the opened device's VID and PID packed
 * into one non-zero number. Build: gcc -shared -fPIC -o libIxtelinDevice.so IxtelinDevice.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

enum { SUCCESS = 0, NO_DEVICE = 1, BAD_IMAGE = 2 };
enum { UPDATE_NXP = 0, UPDATE_FLASH = 1 };

#define MAX_DEVICES 32
#define MAX_VERSION 32

struct device {
    unsigned int vid, pid, paired;
    int bootloader;
    char nxp[MAX_VERSION], flash[MAX_VERSION];
};

static struct device devices[MAX_DEVICES];
static int device_count;
static void (*progress_callback)(int percent);
static int device_type;

static const char *state_path(void)
{
    return getenv("IXTELIN_DEVICE_FILE");
}

static void load(void)
{
    char mode[16];
    char line[256];
    FILE *f;
    device_count = 0;
    if (!state_path() || !(f = fopen(state_path(), "r")))
        return;
    while (device_count < MAX_DEVICES && fgets(line, sizeof line, f)) {
        struct device *d = &devices[device_count];
        if (sscanf(line, "%x %x %15s %31s %31s %x", &d->vid, &d->pid, mode, d->nxp, d->flash, &d->paired) == 6) {
            d->bootloader = strcmp(mode, "bl") == 0;
            device_count++;
        }
    }
    fclose(f);
}

static void save(void)
{
    FILE *f = fopen(state_path(), "w");
    if (!f)
        return;
    for (int i = 0; i < device_count; i++) {
        struct device *d = &devices[i];
        fprintf(f, "%04X %04X %s %s %s %04X\n", d->vid, d->pid, d->bootloader ? "bl" : "normal", d->nxp, d->flash, d->paired);
    }
    fclose(f);
}

static struct device *find(unsigned int vid, unsigned int pid)
{
    for (int i = 0; i < device_count; i++)
        if (devices[i].vid == vid && devices[i].pid == pid)
            return &devices[i];
    return NULL;
}

static void *handle_of(struct device *d)
{
    return (void *)(uintptr_t)((d->vid << 16) | d->pid);
}

static struct device *from_handle(void *handle)
{
    uintptr_t h = (uintptr_t)handle;
    load();
    return find((unsigned int)(h >> 16) & 0xFFFF, (unsigned int)h & 0xFFFF);
}

int IsExist(unsigned int vid, unsigned int pid, const char *serial, int index)
{
    struct device *d;
    (void)serial;
    (void)index;
    load();
    d = find(vid, pid);
    return d != NULL && !d->bootloader;
}

/* With a product ID, the device with that PID is opened only in bootloader mode (vid and pid are
 * then the bootloader's IDs); without one, the device vid:pid only in normal mode. */
void *OpenDev(unsigned int vid, unsigned int pid, unsigned short productPid, float timeout,
              int reportLength, int reportId, int usagePage, int usage)
{
    (void)timeout; (void)reportLength; (void)reportId; (void)usagePage; (void)usage;
    load();
    if (productPid != 0) {
        for (int i = 0; i < device_count; i++)
            if (devices[i].pid == productPid && devices[i].bootloader)
                return handle_of(&devices[i]);
        return NULL;
    }
    struct device *d = find(vid, pid);
    return d && !d->bootloader ? handle_of(d) : NULL;
}

int AbortBL(void *handle)
{
    struct device *d = from_handle(handle);
    if (!d)
        return 0;
    d->bootloader = 0;
    save();
    return 1;
}

int GetDevFWVer(void *handle, int nxp, unsigned char target, char *version, int size)
{
    struct device *d = from_handle(handle);
    (void)target;
    if (!d || size <= 0)
        return 0;
    snprintf(version, (size_t)size, "%s", nxp ? d->nxp : d->flash);
    return 1;
}

int GetPairedPID(void *handle, unsigned char *pid)
{
    struct device *d = from_handle(handle);
    if (!d)
        return 0;
    pid[0] = (unsigned char)(d->paired >> 8);
    pid[1] = (unsigned char)d->paired;
    return 1;
}

void CloseDev(void *handle)
{
    (void)handle;
}

void upgrade_progress_percent(void (*callback)(int percent))
{
    progress_callback = callback;
}

void setdevtyppe(int type)
{
    device_type = type;
}

static int hex_byte(const char *s)
{
    unsigned int value;
    return sscanf(s, "%2x", &value) == 1 ? (int)value : -1;
}

/* The type of a well-formed Intel HEX record whose checksum is right, else -1. */
static int record_type(const char *line)
{
    size_t length = strlen(line);
    int count = line[0] == ':' && length >= 11 ? hex_byte(line + 1) : -1, sum = 0;
    if (count < 0 || length != (size_t)(11 + 2 * count))
        return -1;
    for (int i = 0; i < count + 5; i++) {
        int b = hex_byte(line + 1 + 2 * i);
        if (b < 0)
            return -1;
        sum += b;
    }
    return (sum & 0xFF) == 0 ? hex_byte(line + 7) : -1;
}

/* Reads an Intel HEX image; the data bytes of its records, taken as text, are the version that
 * the written part reports afterwards. Returns BAD_IMAGE for a malformed record or checksum. */
static int read_image(const char *path, char *version, int *records)
{
    char line[600];
    int length = 0, type = 0;
    FILE *f = fopen(path, "r");
    if (!f)
        return BAD_IMAGE;
    *records = 0;
    while (type != 1 && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '\0')
            continue;
        if ((type = record_type(line)) < 0)
            break;
        for (int i = 0; type == 0 && i < hex_byte(line + 1) && length < MAX_VERSION - 1; i++)
            version[length++] = (char)hex_byte(line + 9 + 2 * i);
        (*records)++;
    }
    fclose(f);
    version[length] = '\0';
    return type == 1 && length > 0 ? SUCCESS : BAD_IMAGE;
}

int upgrade_firmware_process(unsigned short vid, unsigned short pid, const char *hexPath, int devNum, int type)
{
    char version[MAX_VERSION];
    int records, result;
    struct device *d;
    (void)devNum;
    load();
    if (!(d = find(vid, pid)))
        return NO_DEVICE;
    if ((result = read_image(hexPath, version, &records)) != SUCCESS)
        return result;
    for (int i = 1; i <= records; i++)
        if (progress_callback)
            progress_callback(i * 100 / records);
    snprintf(type == UPDATE_NXP ? d->nxp : d->flash, MAX_VERSION, "%s", version);
    save();
    return SUCCESS;
}
