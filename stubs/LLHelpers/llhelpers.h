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

/* Handles of the simulated devices (USB_BRIDGE, USB_GPIO, AFFHDD); closing one that is not gives -1. */
void *llh_handle_open(int device, int pipe);
int llh_handle_device(void *handle);
int llh_usb_close(intptr_t handle);
#define AFFHDD 2

/* ATA status and error bits. */
#define ATA_BSY 0x80
#define ATA_DRDY 0x40
#define ATA_DSC 0x10
#define ATA_DRQ 0x08
#define ATA_ERR 0x01
#define ATA_ABRT 0x04
#define ATA_IDNF 0x10

/* A simulated ATA device: task-file registers (with the previous value of the 48-bit registers), the data phase
   of the current command, its disk, and the state of its feature sets (HPA/DCO limits, security, SCT, bad sectors). */
struct ata_device
{
    int bridged;         /* behind the DriveMate bridge: present only on its SATA port of a powered target */
    uint8_t regs[8];     /* 1 error/features, 2 count, 3-5 LBA, 6 device, 7 status/command */
    uint8_t previous[6]; /* 1-5: the value written before the current one (read with HOB) */
    uint8_t features, error, control, command;
    uint8_t *data;
    size_t data_length, data_position;
    int writing;
    uint64_t write_lba;
    int fd;
    uint8_t *memory;
    uint64_t sectors, native_max, max_lba;
    int security_enabled, locked, frozen, erase_prepared, security_maximum;
    uint8_t user_password[32], master_password[32];
    uint16_t sct_action, sct_function, sct_status;
    uint64_t sct_lba;
    uint64_t bad[64];
    int bad_count;
};

extern struct ata_device llh_bridge_disk, llh_ide_disk;
int llh_ata_present(struct ata_device *d);
void llh_ata_write_register(struct ata_device *d, int reg, uint8_t value);
uint8_t llh_ata_read_register(struct ata_device *d, int reg);
void llh_ata_write_control(struct ata_device *d, uint8_t value);
size_t llh_ata_data_in(struct ata_device *d, void *buffer, size_t size);
size_t llh_ata_data_out(struct ata_device *d, const void *buffer, size_t size);
void llh_ata_reset(struct ata_device *d);
int llh_ata_media_readable(struct ata_device *d, uint64_t lba, uint64_t count);

/* The device's disk: zero-filled memory, or an image file (LLHELPERS_DISK_IMAGE, LLHELPERS_IDE_DISK_IMAGE). */
uint64_t llh_disk_sectors(struct ata_device *d);
int llh_disk_read(struct ata_device *d, uint64_t lba, uint64_t count, void *buffer);
int llh_disk_write(struct ata_device *d, uint64_t lba, uint64_t count, const void *buffer);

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

/* A simulated disk became ready (the scan graph's wait-ready timing). */
void llh_device_ready(void);

#endif
