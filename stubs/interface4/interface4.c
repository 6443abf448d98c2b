/*
 * Stand-in for interface4.dll, the native USB-over-IP client of a USB-sharing hub, which
 * can't be had here. It keeps a hub in memory, read from the text file named by the
 * environment variable INTERFACE4_HUB (one device a line: HOST INDEX BUSID VID PID [usb3],
 * VID and PID in hex, '#' starts a comment), so that the SDK's USBApi4 calls run unchanged.
 * Built as libinterface4.so: gcc -shared -fPIC -pthread -o libinterface4.so interface4.c
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_DEVICES 256

typedef struct {
    char host[64];
    int index;
    char busid[64];
    int vid;
    int pid;
    int usb3;
    int shared;
    int instid;
    int presses;
    int resets;
} device_t;

static device_t devices[MAX_DEVICES];
static int device_count = 0;
static int generation = 0;
static pthread_mutex_t hub_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t released = PTHREAD_COND_INITIALIZER;

/* A growing malloc'd string; the SDK frees it through interface_freestring. */
typedef struct {
    char *text;
    int len;
    int size;
} buffer_t;

static void append(buffer_t *b, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(NULL, 0, fmt, ap);
    va_end(ap);
    if (b->len + n + 1 > b->size) {
        b->size = (b->len + n + 1) * 2;
        b->text = realloc(b->text, b->size);
    }
    va_start(ap, fmt);
    vsnprintf(b->text + b->len, n + 1, fmt, ap);
    va_end(ap);
    b->len += n;
}

static int answer(char **json, int *len, int status, const char *message)
{
    buffer_t b = {0};
    append(&b, "{\"status\":%d,\"message\":\"%s\"}", status, message);
    *json = b.text;
    *len = b.len;
    return status;
}

static int has_host(const char *host)
{
    for (int i = 0; i < device_count; i++)
        if (strcmp(devices[i].host, host) == 0)
            return 1;
    return 0;
}

static device_t *find_busid(const char *host, const char *busid)
{
    for (int i = 0; i < device_count; i++)
        if (strcmp(devices[i].host, host) == 0 && strcmp(devices[i].busid, busid) == 0)
            return &devices[i];
    return NULL;
}

static device_t *find_instid(int instid)
{
    for (int i = 0; i < device_count && instid > 0; i++)
        if (devices[i].instid == instid)
            return &devices[i];
    return NULL;
}

static void release(device_t *d)
{
    d->instid = 0;
    pthread_cond_broadcast(&released);
}

int interface_init(void)
{
    const char *name = getenv("INTERFACE4_HUB");
    FILE *f = name ? fopen(name, "r") : NULL;
    if (f == NULL)
        return -1;
    pthread_mutex_lock(&hub_lock);
    generation++;
    pthread_cond_broadcast(&released);
    device_count = 0;
    char line[512];
    while (fgets(line, sizeof line, f) != NULL && device_count < MAX_DEVICES) {
        char *hash = strchr(line, '#');
        if (hash != NULL)
            *hash = '\0';
        device_t d = {0};
        char usb3[16] = "";
        if (sscanf(line, "%63s %d %63s %x %x %15s", d.host, &d.index, d.busid, &d.vid, &d.pid, usb3) < 5)
            continue;
        d.usb3 = strcmp(usb3, "usb3") == 0;
        d.shared = 1;
        devices[device_count++] = d;
    }
    pthread_mutex_unlock(&hub_lock);
    fclose(f);
    return 0;
}

int interface_clean(void)
{
    pthread_mutex_lock(&hub_lock);
    for (int i = 0; i < device_count; i++)
        release(&devices[i]);
    pthread_mutex_unlock(&hub_lock);
    return 0;
}

int interface_freestring(char *v)
{
    free(v);
    return 0;
}

void interface_version(char *sz)
{
    strcpy(sz, "interface4 stand-in 1.0");
}

int is_on_line(const char *host)
{
    pthread_mutex_lock(&hub_lock);
    int online = has_host(host);
    pthread_mutex_unlock(&hub_lock);
    return online;
}

int interface_get_free_instid(void)
{
    pthread_mutex_lock(&hub_lock);
    int instid = 1;
    while (find_instid(instid) != NULL)
        instid++;
    pthread_mutex_unlock(&hub_lock);
    return instid;
}

/* Lists the devices of a host: shared ones only (usb3 ones too when with_usb3), or all of
 * them with their state when with_state. */
static int list_devices(const char *host, char **json, int *len, int with_usb3, int with_state)
{
    pthread_mutex_lock(&hub_lock);
    if (!has_host(host)) {
        pthread_mutex_unlock(&hub_lock);
        return answer(json, len, 1, "unknown host");
    }
    buffer_t b = {0};
    append(&b, "{\"status\":0,\"message\":\"ok\",\"devices\":[");
    int n = 0;
    for (int i = 0; i < device_count; i++) {
        device_t *d = &devices[i];
        if (strcmp(d->host, host) != 0)
            continue;
        if (!with_state && (!d->shared || (d->usb3 && !with_usb3)))
            continue;
        append(&b, "%s{\"index\":%d,\"busid\":\"%s\",\"vid\":%d,\"pid\":%d", n++ ? "," : "", d->index, d->busid, d->vid, d->pid);
        if (with_state)
            append(&b, ",\"usb3\":%d,\"shared\":%d,\"instid\":%d,\"presses\":%d,\"resets\":%d", d->usb3, d->shared, d->instid, d->presses, d->resets);
        append(&b, "}");
    }
    append(&b, "]}");
    pthread_mutex_unlock(&hub_lock);
    *json = b.text;
    *len = b.len;
    return 0;
}

int interface_list_exported_devices(const char *host, char **json, int *len)
{
    return list_devices(host, json, len, 0, 0);
}

int interface_list_exported_devices2(const char *host, char **json, int *len)
{
    return list_devices(host, json, len, 1, 0);
}

int interface_list_remote_simple(const char *host, char **json, int *len)
{
    return list_devices(host, json, len, 1, 1);
}

/* Attaches the device and, like the real client that keeps forwarding it, returns only
 * once the attachment is released. */
int interface_attach_device(const char *host, const char *busid, const char *instid, char **json, int *len)
{
    int id = atoi(instid);
    pthread_mutex_lock(&hub_lock);
    const char *error = NULL;
    device_t *d = find_busid(host, busid);
    if (!has_host(host))
        error = "unknown host";
    else if (d == NULL)
        error = "unknown busid";
    else if (!d->shared)
        error = "device not shared";
    else if (d->instid != 0)
        error = "device already attached";
    else if (id <= 0 || find_instid(id) != NULL)
        error = "instance id in use";
    if (error != NULL) {
        pthread_mutex_unlock(&hub_lock);
        return answer(json, len, 1, error);
    }
    d->instid = id;
    int gen = generation;
    while (gen == generation && d->instid == id)
        pthread_cond_wait(&released, &hub_lock);
    pthread_mutex_unlock(&hub_lock);
    return answer(json, len, 0, "released");
}

int interface_device_info(int index, int *pid, int *vid, char *devpath)
{
    pthread_mutex_lock(&hub_lock);
    device_t *d = find_instid(index);
    *pid = d ? d->pid : 0;
    *vid = d ? d->vid : 0;
    if (d != NULL)
        snprintf(devpath, 255, "usbip/%s/%s", d->host, d->busid);
    pthread_mutex_unlock(&hub_lock);
    return d ? 0 : -1;
}

int interface_detach_port(const char *insid, char **json, int *len)
{
    pthread_mutex_lock(&hub_lock);
    device_t *d = find_instid(atoi(insid));
    if (d != NULL)
        release(d);
    pthread_mutex_unlock(&hub_lock);
    answer(json, len, d ? 0 : 1, d ? "released" : "nothing attached");
    return 0;
}

enum { UNSHARE, PRESS, RESET };

/* Acts on a host's device; an unknown host gives a non-zero return, an unknown device a
 * return of 0 with a non-zero status. Called with hub_lock held. */
static int device_call(const char *host, device_t *d, int op, char **json, int *len)
{
    static const char *done[] = { "unshared", "pressed", "reset" };
    if (!has_host(host))
        return answer(json, len, 1, "unknown host");
    if (d == NULL) {
        answer(json, len, 1, "unknown device");
        return 0;
    }
    if (op == UNSHARE) {
        d->shared = 0;
        release(d);
    } else if (op == PRESS) {
        d->presses++;
    } else {
        d->resets++;
    }
    answer(json, len, 0, done[op]);
    return 0;
}

int interface_unattach_device(const char *host, const char *busid, char **json, int *len)
{
    pthread_mutex_lock(&hub_lock);
    int ret = device_call(host, find_busid(host, busid), UNSHARE, json, len);
    pthread_mutex_unlock(&hub_lock);
    return ret;
}

int interface_epress_device(const char *host, const char *busid, char **json, int *len)
{
    pthread_mutex_lock(&hub_lock);
    int ret = device_call(host, find_busid(host, busid), PRESS, json, len);
    pthread_mutex_unlock(&hub_lock);
    return ret;
}

int interface_reset_device(const char *host, int index, char **json, int *len)
{
    pthread_mutex_lock(&hub_lock);
    device_t *d = NULL;
    for (int i = 0; i < device_count; i++)
        if (strcmp(devices[i].host, host) == 0 && devices[i].index == index)
            d = &devices[i];
    int ret = device_call(host, d, RESET, json, len);
    pthread_mutex_unlock(&hub_lock);
    return ret;
}
