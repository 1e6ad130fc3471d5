/* Stand-in for the product's native helper library LLHelpers.dll (built as LLHelpers.dll.so). Shared declarations. */
#ifndef LLHELPERS_H
#define LLHELPERS_H

#include <stddef.h>
#include <stdint.h>
#include <uchar.h>

#define LLH_EXPORT __attribute__((visibility("default")))
#define INVALID_HANDLE ((void *)(intptr_t)-1)

/* UTF-16 string from .NET (CharSet.Unicode) to a malloc'ed UTF-8 string. */
char *llh_utf16_to_utf8(const char16_t *text);

/* The simulated machine's devices are unplugged (OSSERVICES_NO_DEVICES=1, as the SetupAPI stand-in reads it). */
int llh_unplugged(void);

/* Closes a simulated USB handle; -1 when the handle is not one. */
int llh_usb_close(intptr_t handle);

/* ATA status and error bits. */
#define ATA_BSY 0x80
#define ATA_DRDY 0x40
#define ATA_DSC 0x10
#define ATA_DRQ 0x08
#define ATA_ERR 0x01
#define ATA_ABRT 0x04
#define ATA_IDNF 0x10

/* A simulated ATA device: task-file registers (with the previous value of the 48-bit registers), the data phase
   of the current command, and the disk it works on. */
struct ata_device
{
    uint8_t regs[8];     /* 1 error/features, 2 count, 3-5 LBA, 6 device, 7 status/command */
    uint8_t previous[6]; /* 1-5: the value written before the current one (read with HOB) */
    uint8_t features, error, control;
    uint8_t *data;
    size_t data_length, data_position;
    int writing;
    uint64_t write_lba;
    uint64_t max_lba; /* SET MAX ADDRESS limit */
};

extern struct ata_device llh_ata;
int llh_ata_present(void); /* the disk sits on the selected port of a powered target */
void llh_ata_write_register(int reg, uint8_t value);
uint8_t llh_ata_read_register(int reg);
void llh_ata_write_control(uint8_t value);
size_t llh_ata_data_in(void *buffer, size_t size);
size_t llh_ata_data_out(const void *buffer, size_t size);
void llh_ata_reset(void);

/* The simulated disk: zero-filled memory, or the image file LLHELPERS_DISK_IMAGE. */
uint64_t llh_disk_sectors(void);
int llh_disk_read(uint64_t lba, uint64_t count, void *buffer);
int llh_disk_write(uint64_t lba, uint64_t count, const void *buffer);

/* The DriveMate unit: its GPIO selects the bridge's port and powers the target. */
extern int llh_selected_port, llh_target_power;
#define PORT_SATA 0

/* USB packets queued on an IN endpoint. */
void llh_usb_queue(int device, const void *data, size_t size);
void llh_usb_flush(int device);
#define USB_BRIDGE 0
#define USB_GPIO 1

/* The two devices' bulk OUT traffic and the bridge's reset. */
void llh_bridge_out(const uint8_t *data, size_t size);
void llh_bridge_reset(void);
void llh_gpio_out(const uint8_t *data, size_t size);

extern int llh_aborted;

#endif
