/* Stand-in for Silicon Labs' USBXpress library SiUSBXp.dll (built as SiUSBXp.dll.so): the calls the DriveMate GPIO
   driver makes, answered for a machine with no USBXpress device attached. */
#include <stdint.h>

#define SI_SUCCESS 0x00
#define SI_INVALID_HANDLE 0x01
#define SI_DEVICE_NOT_FOUND 0xFF

#define EXPORT __attribute__((visibility("default")))

static uint32_t read_timeout_ms = 1000, write_timeout_ms = 1000;

EXPORT int SI_GetNumDevices(uint32_t *count)
{
    *count = 0;
    return SI_SUCCESS;
}

EXPORT int SI_Open(uint32_t device, void **handle)
{
    (void)device;
    *handle = 0;
    return SI_DEVICE_NOT_FOUND;
}

EXPORT int SI_Close(void *handle)
{
    (void)handle;
    return SI_INVALID_HANDLE;
}

EXPORT int SI_Read(void *handle, void *buffer, uint32_t count, uint32_t *returned, void *overlapped)
{
    (void)handle; (void)buffer; (void)count; (void)overlapped;
    *returned = 0;
    return SI_INVALID_HANDLE;
}

EXPORT int SI_Write(void *handle, const void *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    (void)handle; (void)buffer; (void)count; (void)overlapped;
    *written = 0;
    return SI_INVALID_HANDLE;
}

EXPORT int SI_SetTimeouts(uint32_t read_ms, uint32_t write_ms)
{
    read_timeout_ms = read_ms;
    write_timeout_ms = write_ms;
    return SI_SUCCESS;
}

EXPORT int SI_FlushBuffers(void *handle, uint8_t transmit, uint8_t receive)
{
    (void)handle; (void)transmit; (void)receive;
    return SI_INVALID_HANDLE;
}
