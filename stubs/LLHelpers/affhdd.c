/* Stand-in for LLHelpers.dll: the calls into the affhdd kernel driver (device "\\.\Affhdd"), answered for the
   simulated machine's SATA controller in legacy mode: its primary channel (task-file ports 0x1F0-0x1F7, alternate
   status and device control on 0x3F6) with one disk (ata.c) as master; nothing answers on other ports (they float
   to 0xFF). The device opens once the driver is loaded, which the OSServices Service stand-in does when it starts
   the driver's service (LoadKernelDriver); only affhdd.sys is known. */
#define _GNU_SOURCE
#include <errno.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include "llhelpers.h"

#define BASE_PORT 0x1F0
#define ALT_PORT 0x3F6

enum { ataOk, ataRDYTimeout, ataDRQTimeout, ataERR, ataUserAborted };

static int driver_loaded;

static const char *file_name(const char *path)
{
    const char *name = path;
    for (const char *c = path; *c; c++)
        if (*c == '\\' || *c == '/')
            name = c + 1;
    return name;
}

LLH_EXPORT int LoadKernelDriver(const char *file)
{
    if (strcasecmp(file_name(file), "affhdd.sys") != 0)
    {
        errno = ENOENT;
        return 0;
    }
    driver_loaded = 1;
    return 1;
}

LLH_EXPORT int UnloadKernelDriver(const char *file)
{
    if (strcasecmp(file_name(file), "affhdd.sys") == 0)
        driver_loaded = 0;
    return 1;
}

/* An open handle stays usable after the driver is unloaded, as a Windows device object does. */
LLH_EXPORT void *OpenDeviceA(const char *name)
{
    if (strcasecmp(name, "\\\\.\\Affhdd") != 0 || !driver_loaded)
    {
        errno = ENOENT;
        return INVALID_HANDLE;
    }
    return llh_handle_open(AFFHDD, -1);
}

static int valid(void *handle)
{
    if (llh_handle_device(handle) == AFFHDD)
        return 1;
    errno = EBADF;
    return 0;
}

LLH_EXPORT int AffCheckDriverVer(void *handle)
{
    return valid(handle);
}

static struct ata_device *channel(uint16_t base, uint16_t alt)
{
    return base == BASE_PORT && alt == ALT_PORT ? &llh_ide_disk : NULL;
}

static void select_device(struct ata_device *d, uint8_t device_bit)
{
    llh_ata_write_register(d, 6, (uint8_t)((d->regs[6] & 0xEF) | 0xA0 | (device_bit & 0x10)));
}

LLH_EXPORT int AffReadByte(void *handle, uint16_t port, uint8_t *value)
{
    if (!valid(handle))
        return 0;
    if (port == ALT_PORT)
        *value = llh_ata_read_register(&llh_ide_disk, 7);
    else if (port > BASE_PORT && port <= BASE_PORT + 7)
        *value = llh_ata_read_register(&llh_ide_disk, port - BASE_PORT);
    else if (port == BASE_PORT)
        llh_ata_data_in(&llh_ide_disk, value, 1);
    else
        *value = 0xFF;
    return 1;
}

static int read_data(void *handle, uint16_t port, void *value, size_t size)
{
    if (!valid(handle))
        return 0;
    if (port == BASE_PORT)
    {
        memset(value, 0, size);
        llh_ata_data_in(&llh_ide_disk, value, size);
    }
    else
        memset(value, 0xFF, size);
    return 1;
}

LLH_EXPORT int AffReadWord(void *handle, uint16_t port, uint16_t *value)
{
    return read_data(handle, port, value, 2);
}

LLH_EXPORT int AffReadDword(void *handle, uint16_t port, uint32_t *value)
{
    return read_data(handle, port, value, 4);
}

LLH_EXPORT int AffWriteByte(void *handle, uint16_t port, uint8_t value)
{
    if (!valid(handle))
        return 0;
    if (port == ALT_PORT)
        llh_ata_write_control(&llh_ide_disk, value);
    else if (port > BASE_PORT && port <= BASE_PORT + 7)
        llh_ata_write_register(&llh_ide_disk, port - BASE_PORT, value);
    else if (port == BASE_PORT)
        llh_ata_data_out(&llh_ide_disk, &value, 1);
    return 1;
}

LLH_EXPORT int AffWriteWord(void *handle, uint16_t port, uint16_t value)
{
    if (!valid(handle))
        return 0;
    if (port == BASE_PORT)
        llh_ata_data_out(&llh_ide_disk, &value, 2);
    return 1;
}

LLH_EXPORT int AffWriteDword(void *handle, uint16_t port, uint32_t value)
{
    if (!valid(handle))
        return 0;
    if (port == BASE_PORT)
        llh_ata_data_out(&llh_ide_disk, &value, 4);
    return 1;
}

/* The alternate status and the error register of the selected device. */
LLH_EXPORT int AffGetStatus(void *handle, uint16_t base, uint16_t alt, uint8_t device, uint8_t *alt_status, uint8_t *error)
{
    struct ata_device *d = channel(base, alt);
    if (!valid(handle))
        return 0;
    if (!d)
    {
        *alt_status = *error = 0xFF;
        return 1;
    }
    select_device(d, device);
    *alt_status = llh_ata_read_register(d, 7);
    *error = llh_ata_read_register(d, 1);
    return 1;
}

LLH_EXPORT void AffGetStatusForMonitor(void *handle, uint16_t base, uint16_t alt, uint8_t *status, uint8_t *error)
{
    struct ata_device *d = channel(base, alt);
    *status = d && valid(handle) ? llh_ata_read_register(d, 7) : 0xFF;
    *error = d && valid(handle) ? llh_ata_read_register(d, 1) : 0xFF;
}

/* IDENTIFY DEVICE on the selected device: status 0 and its passport for a disk, 0xFF when nothing answers. */
LLH_EXPORT int AffDetectDevice(void *handle, uint16_t base, uint16_t alt, uint8_t device, uint8_t *detect_status, uint8_t *passport)
{
    struct ata_device *d = channel(base, alt);
    if (!valid(handle))
        return 0;
    memset(passport, 0, 512);
    *detect_status = 0xFF;
    if (!d)
        return 1;
    select_device(d, device);
    if (!llh_ata_present(d))
        return 1;
    llh_ata_write_register(d, 7, 0xEC);
    if (llh_ata_data_in(d, passport, 512) == 512)
        *detect_status = 0;
    return 1;
}

/* Writes the registers the mask names (device control first, the command last), moves the data, hands back the
   registers as the device left them and reports the command's result as an ATAResult. */
LLH_EXPORT int AffProcessATACommand(void *handle, uint16_t base, uint16_t alt, uint8_t *registers, uint16_t mask,
                                    uint32_t direction, uint32_t timeout, uint32_t flags, uint32_t size, uint8_t *data,
                                    uint32_t *transferred)
{
    struct ata_device *d = channel(base, alt);
    (void)timeout;
    *transferred = 0;
    if (!valid(handle))
        return ataERR;
    if (llh_aborted)
        return ataUserAborted;
    if (!d)
        return ataRDYTimeout;
    if (mask & 0x100)
        llh_ata_write_control(d, registers[8]);
    for (int reg = 1; reg < 7; reg++)
        if (mask & (1 << reg))
            llh_ata_write_register(d, reg, registers[reg]);
    if (!llh_ata_present(d))
        return ataRDYTimeout;
    if (mask & 0x80)
        llh_ata_write_register(d, 7, registers[7]);
    if ((flags & 1) && (flags >> 3))
        nanosleep(&(struct timespec){ (flags >> 3) / 1000, ((flags >> 3) % 1000) * 1000000L }, NULL);
    if (direction == 0)
        *transferred = (uint32_t)llh_ata_data_in(d, data, size);
    else if (direction == 1)
        *transferred = (uint32_t)llh_ata_data_out(d, data, size);
    for (int reg = 1; reg < 8; reg++) /* the driver hands back the registers as the device left them */
        registers[reg] = llh_ata_read_register(d, reg);
    registers[8] = registers[7];
    if (registers[7] & ATA_ERR)
        return ataERR;
    return direction < 2 && *transferred != size ? ataDRQTimeout : ataOk;
}

static int verify(void *handle, uint16_t base, uint16_t alt, uint8_t device, uint64_t lba, int count, int ext)
{
    uint8_t registers[9] = { 0 };
    uint32_t transferred;
    registers[2] = (uint8_t)count;
    registers[3] = (uint8_t)lba, registers[4] = (uint8_t)(lba >> 8), registers[5] = (uint8_t)(lba >> 16);
    registers[6] = (uint8_t)(0xE0 | (device ? 0x10 : 0) | (ext ? 0 : (lba >> 24) & 0x0F));
    registers[7] = ext ? 0x42 : 0x40;
    if (ext)
    {
        uint8_t high[9] = { 0, 0, (uint8_t)(count >> 8), (uint8_t)(lba >> 24), (uint8_t)(lba >> 32), (uint8_t)(lba >> 40), registers[6] };
        AffProcessATACommand(handle, base, alt, high, 0x7C, 2, 0, 0, 0, NULL, &transferred);
    }
    return AffProcessATACommand(handle, base, alt, registers, 0xFC, 2, 0, 0, 0, NULL, &transferred);
}

LLH_EXPORT int AffVerifySectorsLBA28(void *handle, uint16_t base, uint16_t alt, uint8_t device, uint32_t timeout, uint32_t lba, int count, uint32_t flags)
{
    (void)timeout, (void)flags;
    return verify(handle, base, alt, device, lba, count, 0);
}

LLH_EXPORT int AffVerifySectorsLBA48(void *handle, uint16_t base, uint16_t alt, uint8_t device, uint32_t timeout, int64_t lba, int count, uint32_t flags)
{
    (void)timeout, (void)flags;
    return verify(handle, base, alt, device, (uint64_t)lba, count, 1);
}
