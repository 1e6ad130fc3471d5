/* Stand-in for LLHelpers.dll: the USB calls (device and pipe handles, descriptors, control requests, bulk transfers)
   answered for the simulated machine's DriveMate unit: its bridge (VID A71A / PID 6830: one Bulk-Only Transport
   interface, PIPE0 = bulk IN 0x81, PIPE1 = bulk OUT 0x02) and its GPIO (VID A71A / PID F320: PIPE0 = bulk OUT 0x01,
   PIPE1 = bulk IN 0x81), plus the abort calls. Bulk transfers return a Win32 error code: 0 done, 995 aborted,
   1460 nothing to read. */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include "llhelpers.h"

#define HANDLE_BASE 0x40000000
#define MAX_HANDLES 64
#define MAX_PACKETS 16
#define ERROR_OPERATION_ABORTED 995
#define ERROR_TIMEOUT 1460
#define ERROR_INVALID_FUNCTION 1

struct packet
{
    uint8_t *data;
    size_t size;
};

static struct
{
    int used, device, pipe; /* pipe -1: the device itself */
} handles[MAX_HANDLES];

static struct packet queues[2][MAX_PACKETS];
static int queue_head[2], queue_count[2];
static pthread_mutex_t usb_lock = PTHREAD_MUTEX_INITIALIZER;
int llh_aborted;

static const uint16_t product_ids[2] = { 0x6830, 0xF320 };
static const uint16_t revisions[2] = { 0x0312, 0x0205 };
/* endpoint address of PIPE0 and PIPE1 */
static const uint8_t pipes[2][2] = { { 0x81, 0x02 }, { 0x01, 0x81 } };

int llh_unplugged(void)
{
    const char *unplugged = getenv("OSSERVICES_NO_DEVICES");
    return unplugged && strcmp(unplugged, "1") == 0;
}

void llh_usb_queue(int device, const void *data, size_t size)
{
    if (queue_count[device] == MAX_PACKETS)
        return;
    struct packet *p = &queues[device][(queue_head[device] + queue_count[device]++) % MAX_PACKETS];
    p->data = malloc(size ? size : 1);
    memcpy(p->data, data, size);
    p->size = size;
}

void llh_usb_flush(int device)
{
    while (queue_count[device])
    {
        free(queues[device][queue_head[device]].data);
        queue_head[device] = (queue_head[device] + 1) % MAX_PACKETS;
        queue_count[device]--;
    }
}

static int lookup(void *handle, int *device, int *pipe)
{
    intptr_t index = (intptr_t)handle - HANDLE_BASE;
    if (index < 0 || index >= MAX_HANDLES || !handles[index].used || handles[index].device > USB_GPIO)
    {
        errno = EBADF;
        return 0;
    }
    *device = handles[index].device;
    *pipe = handles[index].pipe;
    return 1;
}

int llh_usb_close(intptr_t handle)
{
    intptr_t index = handle - HANDLE_BASE;
    if (index < 0 || index >= MAX_HANDLES)
        return -1;
    pthread_mutex_lock(&usb_lock);
    int was_open = handles[index].used;
    handles[index].used = 0;
    pthread_mutex_unlock(&usb_lock);
    if (!was_open)
        errno = EBADF;
    return was_open;
}

int llh_handle_device(void *handle)
{
    intptr_t index = (intptr_t)handle - HANDLE_BASE;
    return index < 0 || index >= MAX_HANDLES || !handles[index].used ? -1 : handles[index].device;
}

void *llh_handle_open(int device, int pipe)
{
    pthread_mutex_lock(&usb_lock);
    for (int i = 0; i < MAX_HANDLES; i++)
        if (!handles[i].used)
        {
            handles[i].used = 1;
            handles[i].device = device;
            handles[i].pipe = pipe;
            pthread_mutex_unlock(&usb_lock);
            return (void *)(intptr_t)(HANDLE_BASE + i);
        }
    pthread_mutex_unlock(&usb_lock);
    errno = EMFILE;
    return INVALID_HANDLE;
}

/* "\\?\usb#vid_a71a&pid_6830#drivemate0#{guid}" opens the bridge; a "\PIPEn" suffix opens one of its pipes. */
LLH_EXPORT void *OpenUSBDeviceA(const char *name, uint32_t access)
{
    (void)access;
    char *lower = strdup(name);
    for (char *c = lower; *c; c++)
        *c = (char)tolower((unsigned char)*c);
    int device = strstr(lower, "vid_a71a&pid_6830") ? USB_BRIDGE : strstr(lower, "vid_a71a&pid_f320") ? USB_GPIO : -1;
    char *pipe_name = strstr(lower, "\\pipe");
    int pipe = pipe_name ? atoi(pipe_name + 5) : -1;
    free(lower);
    if (device < 0 || llh_unplugged() || pipe > 1)
    {
        errno = ENODEV;
        return INVALID_HANDLE;
    }
    return llh_handle_open(device, pipe);
}

static size_t device_descriptor(int device, uint8_t *d)
{
    const uint8_t descriptor[18] = { 18, 1, 0x00, 0x02, 0, 0, 0, 64, 0x1A, 0xA7, (uint8_t)product_ids[device],
                                     (uint8_t)(product_ids[device] >> 8), (uint8_t)revisions[device],
                                     (uint8_t)(revisions[device] >> 8), 0, 0, 0, 1 };
    memcpy(d, descriptor, sizeof descriptor);
    return sizeof descriptor;
}

LLH_EXPORT int USBGetConfigDescriptor(void *handle, uint8_t *buffer, uint32_t size, uint32_t *returned)
{
    int device, pipe;
    if (!lookup(handle, &device, &pipe))
        return 0;
    /* configuration, interface 0 (bridge: mass storage, SCSI, Bulk-Only; GPIO: vendor), two bulk endpoints */
    uint8_t config[32] = { 9, 2, 32, 0, 1, 1, 0, 0x80, 50,
                           9, 4, 0, 0, 2, device == USB_BRIDGE ? 0x08 : 0xFF, device == USB_BRIDGE ? 0x06 : 0xFF,
                           device == USB_BRIDGE ? 0x50 : 0xFF, 0,
                           7, 5, pipes[device][0], 2, 0, 2, 0,
                           7, 5, pipes[device][1], 2, 0, 2, 0 };
    uint32_t n = size < sizeof config ? size : sizeof config;
    memcpy(buffer, config, n);
    *returned = n;
    return 1;
}

LLH_EXPORT int USBResetPort(void *handle)
{
    int device, pipe;
    if (!lookup(handle, &device, &pipe))
        return 0;
    pthread_mutex_lock(&usb_lock);
    llh_usb_flush(device);
    if (device == USB_BRIDGE)
        llh_bridge_reset();
    pthread_mutex_unlock(&usb_lock);
    return 1;
}

LLH_EXPORT int USBGetDeviceStatus(void *handle, uint16_t *status)
{
    int device, pipe;
    if (!lookup(handle, &device, &pipe))
        return 0;
    *status = 0x0001; /* self powered */
    return 1;
}

LLH_EXPORT int USBGetInterfaceStatus(void *handle, uint8_t interface, uint16_t *status)
{
    int device, pipe;
    if (!lookup(handle, &device, &pipe) || interface != 0)
    {
        errno = EINVAL;
        return 0;
    }
    *status = 0;
    return 1;
}

LLH_EXPORT int USBGetEndpointStatus(void *handle, uint8_t endpoint, uint16_t *status)
{
    int device, pipe;
    if (!lookup(handle, &device, &pipe) || (endpoint != pipes[device][0] && endpoint != pipes[device][1]))
    {
        errno = EINVAL;
        return 0;
    }
    *status = 0; /* never halted */
    return 1;
}

LLH_EXPORT int USBResetPipe(void *handle)
{
    int device, pipe;
    return lookup(handle, &device, &pipe);
}

/* The bridge's FX2 memory (VRQ_XMEM) and the state of its LUNs (VRQ_LUNINFO). */
static uint8_t xmem[0x10000];
static uint8_t lun_info[2][12];

LLH_EXPORT int USBControlRead(void *handle, uint8_t type, uint8_t request, uint16_t value, uint16_t index, uint16_t length,
                              uint8_t *buffer, uint32_t *transferred)
{
    int device, pipe;
    if (!lookup(handle, &device, &pipe))
        return 0;
    uint8_t answer[64];
    size_t n = 0;
    *transferred = 0;
    if (type == 0x80 && request == 6 && (value >> 8) == 1)
        n = device_descriptor(device, answer);
    else if (device == USB_BRIDGE && type == 0xA1 && request == 0xFE)
        answer[n++] = 1; /* max LUN: master and slave */
    else if (device == USB_BRIDGE && type == 0xC0 && request == 0xC3)
        answer[n++] = 1; /* reset completed */
    else if (device == USB_BRIDGE && type == 0xC0 && request == 0xC0)
    {
        memcpy(answer, lun_info, sizeof lun_info);
        n = sizeof lun_info;
    }
    else if (device == USB_BRIDGE && type == 0xC0 && request == 0xA0)
    {
        uint32_t count = (uint32_t)value + length > sizeof xmem ? (uint32_t)sizeof xmem - value : length;
        memcpy(buffer, xmem + value, count);
        *transferred = count;
        return 1;
    }
    else
    {
        errno = EPIPE; /* stalled: request not supported */
        return 0;
    }
    if (n > length)
        n = length;
    memcpy(buffer, answer, n);
    *transferred = (uint32_t)n;
    return 1;
}

LLH_EXPORT int USBControlWrite(void *handle, uint8_t type, uint8_t request, uint16_t value, uint16_t index, uint16_t length,
                               const uint8_t *buffer, uint32_t *transferred)
{
    int device, pipe;
    if (!lookup(handle, &device, &pipe))
        return 0;
    *transferred = 0;
    pthread_mutex_lock(&usb_lock);
    int done = 1;
    if (device == USB_BRIDGE && type == 0x21 && request == 0xFF)
    {
        llh_usb_flush(USB_BRIDGE); /* Bulk-Only Mass Storage Reset */
        llh_bridge_reset();
    }
    else if (device == USB_BRIDGE && type == 0x40 && request == 0xD0)
        llh_usb_flush(USB_BRIDGE); /* rescan */
    else if (device == USB_BRIDGE && type == 0x40 && request == 0xC0 && index < 2 && length == 12)
        memcpy(lun_info[index], buffer, 12);
    else if (device == USB_BRIDGE && type == 0x40 && request == 0xA0)
    {
        uint32_t count = (uint32_t)value + length > sizeof xmem ? (uint32_t)sizeof xmem - value : length;
        memcpy(xmem + value, buffer, count);
        length = (uint16_t)count;
    }
    else
        done = 0;
    pthread_mutex_unlock(&usb_lock);
    if (!done)
    {
        errno = EPIPE;
        return 0;
    }
    *transferred = length;
    return 1;
}

static uint32_t bulk_read(void *handle, uint8_t *buffer, uint32_t size, uint32_t *transferred)
{
    int device, pipe;
    if (!lookup(handle, &device, &pipe) || pipe < 0 || !(pipes[device][pipe] & 0x80))
        return ERROR_INVALID_FUNCTION;
    pthread_mutex_lock(&usb_lock);
    uint32_t result = 0;
    if (device == USB_BRIDGE && llh_aborted)
        result = ERROR_OPERATION_ABORTED;
    else if (!queue_count[device])
        result = ERROR_TIMEOUT;
    else
    {
        struct packet *p = &queues[device][queue_head[device]];
        uint32_t n = p->size < size ? (uint32_t)p->size : size;
        memcpy(buffer, p->data, n);
        *transferred = n;
        free(p->data);
        queue_head[device] = (queue_head[device] + 1) % MAX_PACKETS;
        queue_count[device]--;
    }
    pthread_mutex_unlock(&usb_lock);
    return result;
}

LLH_EXPORT uint32_t USBRead(void *handle, void *event, uint32_t timeout, uint8_t *buffer, uint32_t size, uint32_t *transferred)
{
    (void)event, (void)timeout;
    return bulk_read(handle, buffer, size, transferred);
}

LLH_EXPORT uint32_t USBReadDirect(void *handle, void *event, uint32_t timeout, uint8_t *buffer, uint32_t size, uint32_t *transferred)
{
    (void)event, (void)timeout;
    return bulk_read(handle, buffer, size, transferred);
}

LLH_EXPORT uint32_t USBWrite(void *handle, void *event, uint32_t timeout, const uint8_t *buffer, uint32_t size, uint32_t *transferred)
{
    (void)event, (void)timeout;
    int device, pipe;
    if (!lookup(handle, &device, &pipe) || pipe < 0 || (pipes[device][pipe] & 0x80))
        return ERROR_INVALID_FUNCTION;
    pthread_mutex_lock(&usb_lock);
    uint32_t result = 0;
    if (device == USB_BRIDGE && llh_aborted)
        result = ERROR_OPERATION_ABORTED;
    else
    {
        if (device == USB_BRIDGE)
            llh_bridge_out(buffer, size);
        else
            llh_gpio_out(buffer, size);
        *transferred = size;
    }
    pthread_mutex_unlock(&usb_lock);
    return result;
}

/* Aborting makes the bridge's transfers fail until the abort is cancelled. */
LLH_EXPORT void AffAbortCurrentOperation(void)
{
    llh_aborted = 1;
}

LLH_EXPORT void AffCancelAbortCurrentOperation(void)
{
    llh_aborted = 0;
}
