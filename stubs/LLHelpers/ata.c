/* Stand-in for LLHelpers.dll: the simulated ATA disks of the simulated machine, one behind the DriveMate bridge's
   ATA pass-through and one on the SATA controller's legacy channel reached through the affhdd port I/O. Each has
   task-file registers and answers IDENTIFY, READ/WRITE SECTORS (PIO, DMA, 48-bit), READ VERIFY, READ/WRITE LONG,
   READ NATIVE MAX / SET MAX ADDRESS, DEVICE CONFIGURATION (identify, set, restore), the security commands (set
   password, unlock, erase prepare/unit, freeze lock, disable password), SMART (return status, SCT through the read
   and write log commands: status, long sector read and write), READ/WRITE LOG EXT for the same SCT logs, SET
   FEATURES, FLUSH and the power commands; other commands abort. A disk is zero-filled memory, or the image file named
   by LLHELPERS_DISK_IMAGE (the DriveMate's disk) or LLHELPERS_IDE_DISK_IMAGE (the controller's). A sector written
   with WRITE LONG or an SCT long write reads back as uncorrectable. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>
#include "llhelpers.h"

#define SECTOR 512
#define ECC_BYTES 4
#define MEMORY_DISK_SECTORS 262144 /* 128 MiB */
#define ATA_UNC 0x40

#define DEVICE_INIT(on_bridge) { .bridged = on_bridge, .regs = { 0, 0, 1, 1, 0, 0, 0xA0, ATA_DRDY | ATA_DSC }, .fd = -1 }
struct ata_device llh_bridge_disk = DEVICE_INIT(1), llh_ide_disk = DEVICE_INIT(0);
int llh_selected_port = PORT_SATA, llh_target_power = 1;

static void disk_open(struct ata_device *d)
{
    if (d->sectors)
        return;
    const char *image = getenv(d->bridged ? "LLHELPERS_DISK_IMAGE" : "LLHELPERS_IDE_DISK_IMAGE");
    struct stat st;
    if (image && *image && (d->fd = open(image, O_RDWR | O_CLOEXEC)) >= 0 && fstat(d->fd, &st) == 0)
        d->sectors = (uint64_t)st.st_size / SECTOR;
    else
    {
        d->memory = mmap(NULL, (size_t)MEMORY_DISK_SECTORS * SECTOR, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
        d->sectors = MEMORY_DISK_SECTORS;
    }
    d->native_max = d->max_lba = d->sectors - 1;
}

uint64_t llh_disk_sectors(struct ata_device *d)
{
    disk_open(d);
    return d->sectors;
}

int llh_disk_read(struct ata_device *d, uint64_t lba, uint64_t count, void *buffer)
{
    if (lba + count > llh_disk_sectors(d))
        return 0;
    if (d->memory)
    {
        memcpy(buffer, d->memory + lba * SECTOR, count * SECTOR);
        return 1;
    }
    return pread(d->fd, buffer, count * SECTOR, (off_t)(lba * SECTOR)) == (ssize_t)(count * SECTOR);
}

static int bad_index(struct ata_device *d, uint64_t lba)
{
    for (int i = 0; i < d->bad_count; i++)
        if (d->bad[i] == lba)
            return i;
    return -1;
}

/* Writing a sector the normal way makes it readable again. */
int llh_disk_write(struct ata_device *d, uint64_t lba, uint64_t count, const void *buffer)
{
    if (lba + count > llh_disk_sectors(d))
        return 0;
    for (int i = d->bad_count - 1; i >= 0; i--)
        if (d->bad[i] >= lba && d->bad[i] < lba + count)
            d->bad[i] = d->bad[--d->bad_count];
    if (d->memory)
    {
        memcpy(d->memory + lba * SECTOR, buffer, count * SECTOR);
        return 1;
    }
    return pwrite(d->fd, buffer, count * SECTOR, (off_t)(lba * SECTOR)) == (ssize_t)(count * SECTOR);
}

/* The first bad sector of a range, or -1. */
static int64_t first_bad(struct ata_device *d, uint64_t lba, uint64_t count)
{
    for (uint64_t i = 0; i < count; i++)
        if (bad_index(d, lba + i) >= 0)
            return (int64_t)(lba + i);
    return -1;
}

/* The media can be read: not locked by security, no bad sector in the range. */
int llh_ata_media_readable(struct ata_device *d, uint64_t lba, uint64_t count)
{
    return !d->locked && first_bad(d, lba, count) < 0;
}

static void mark_bad(struct ata_device *d, uint64_t lba)
{
    if (bad_index(d, lba) < 0 && d->bad_count < 64)
        d->bad[d->bad_count++] = lba;
}

int llh_ata_present(struct ata_device *d)
{
    return (!d->bridged || (llh_target_power && llh_selected_port == PORT_SATA)) && !(d->regs[6] & 0x10);
}

static void put_word(uint8_t *sector, int word, uint16_t value)
{
    sector[word * 2] = (uint8_t)value;
    sector[word * 2 + 1] = (uint8_t)(value >> 8);
}

static uint16_t get_word(const uint8_t *sector, int word)
{
    return (uint16_t)(sector[word * 2] | sector[word * 2 + 1] << 8);
}

/* ATA strings: two characters a word, the first in the high byte, padded with spaces. */
static void put_string(uint8_t *sector, int word, int words, const char *text)
{
    size_t length = strlen(text);
    for (int i = 0; i < words * 2; i++)
        sector[word * 2 + (i ^ 1)] = (uint8_t)(i < (int)length ? text[i] : ' ');
}

static void identify(struct ata_device *d, uint8_t *sector)
{
    uint64_t sectors = d->max_lba + 1;
    memset(sector, 0, SECTOR);
    put_word(sector, 0, 0x0040);
    put_string(sector, 10, 10, d->bridged ? "DMSIM0001" : "IDESIM0001");
    put_string(sector, 23, 4, "1.0");
    put_string(sector, 27, 20, d->bridged ? "DriveMate Simulated Disk" : "Simulated SATA Disk");
    put_word(sector, 47, 0x8010);
    put_word(sector, 49, 0x0300);          /* LBA and DMA */
    put_word(sector, 53, 0x0006);
    put_word(sector, 60, (uint16_t)(sectors > 0x0FFFFFFF ? 0xFFFF : sectors));
    put_word(sector, 61, (uint16_t)(sectors > 0x0FFFFFFF ? 0x0FFF : sectors >> 16));
    put_word(sector, 63, 0x0007);
    put_word(sector, 64, 0x0003);          /* PIO 3 and 4 */
    put_word(sector, 80, 0x00F0);
    put_word(sector, 82, 0x0403);          /* SMART, security, HPA */
    put_word(sector, 83, 0x4C00);          /* 48-bit addressing, DCO */
    put_word(sector, 84, 0x4000);
    put_word(sector, 85, (uint16_t)(0x0401 | (d->security_enabled ? 0x0002 : 0)));
    put_word(sector, 86, 0x0C00);
    put_word(sector, 87, 0x4000);
    put_word(sector, 88, 0x043F);          /* UDMA 0-5 supported, UDMA 2 selected */
    put_word(sector, 89, 1);               /* security erase: 2 minutes */
    for (int i = 0; i < 4; i++)
        put_word(sector, 100 + i, (uint16_t)(sectors >> (16 * i)));
    put_word(sector, 128, (uint16_t)(0x0001 | (d->security_enabled ? 0x0002 : 0) | (d->locked ? 0x0004 : 0) |
                                     (d->frozen ? 0x0008 : 0) | (d->security_maximum ? 0x0100 : 0)));
    put_word(sector, 206, 0x0003);         /* SCT, long sector access */
}

/* The device configuration overlay: the modes, features and size the device may show. */
static void dco_identify(struct ata_device *d, uint8_t *sector)
{
    memset(sector, 0, SECTOR);
    put_word(sector, 0, 0x0002);
    put_word(sector, 1, 0x0007);
    put_word(sector, 2, 0x003F);
    for (int i = 0; i < 4; i++)
        put_word(sector, 3 + i, (uint16_t)(d->native_max >> (16 * i)));
    put_word(sector, 7, 0x01FF);
    sector[510] = 0xA5;
    uint8_t sum = 0;
    for (int i = 0; i < 511; i++)
        sum += sector[i];
    sector[511] = (uint8_t)-sum;
}

static void finish(struct ata_device *d, uint8_t status, uint8_t error)
{
    d->regs[7] = status;
    d->error = error;
    if (!(status & (ATA_BSY | ATA_DRQ)))
        llh_device_ready();
}

static void abort_command(struct ata_device *d)
{
    finish(d, ATA_DRDY | ATA_DSC | ATA_ERR, ATA_ABRT);
}

static uint64_t lba28(struct ata_device *d)
{
    return ((uint64_t)(d->regs[6] & 0x0F) << 24) | ((uint64_t)d->regs[5] << 16) | ((uint64_t)d->regs[4] << 8) | d->regs[3];
}

static uint64_t lba48(struct ata_device *d)
{
    return ((uint64_t)d->previous[5] << 40) | ((uint64_t)d->previous[4] << 32) | ((uint64_t)d->previous[3] << 24) |
           ((uint64_t)d->regs[5] << 16) | ((uint64_t)d->regs[4] << 8) | d->regs[3];
}

static void put_lba(struct ata_device *d, uint64_t lba, int ext)
{
    d->regs[3] = (uint8_t)lba;
    d->regs[4] = (uint8_t)(lba >> 8);
    d->regs[5] = (uint8_t)(lba >> 16);
    if (ext)
    {
        d->previous[3] = (uint8_t)(lba >> 24);
        d->previous[4] = (uint8_t)(lba >> 32);
        d->previous[5] = (uint8_t)(lba >> 40);
    }
    else
        d->regs[6] = (uint8_t)((d->regs[6] & 0xF0) | ((lba >> 24) & 0x0F));
}

/* Starts a data phase of length bytes: data in (the buffer is to be filled by the caller) or data out. */
static void start_data(struct ata_device *d, size_t length, int out)
{
    free(d->data);
    d->data = calloc(1, length);
    d->data_length = length;
    d->data_position = 0;
    d->writing = out;
    finish(d, ATA_DRDY | ATA_DSC | ATA_DRQ, 0);
}

/* The range a read, write or verify command addresses; aborts with IDNF when it passes the last addressable sector. */
static int range(struct ata_device *d, int ext, uint64_t *lba, uint64_t *count)
{
    *lba = ext ? lba48(d) : lba28(d);
    *count = ext ? ((uint64_t)d->previous[2] << 8 | d->regs[2]) : d->regs[2];
    if (*count == 0)
        *count = ext ? 65536 : 256;
    if (d->locked)
    {
        abort_command(d);
        return 0;
    }
    if (*lba + *count > d->max_lba + 1)
    {
        finish(d, ATA_DRDY | ATA_DSC | ATA_ERR, ATA_IDNF);
        return 0;
    }
    return 1;
}

static int readable(struct ata_device *d, uint64_t lba, uint64_t count)
{
    int64_t bad = first_bad(d, lba, count);
    if (bad < 0)
        return 1;
    put_lba(d, (uint64_t)bad, 1);
    finish(d, ATA_DRDY | ATA_DSC | ATA_ERR, ATA_UNC);
    return 0;
}

static uint32_t ecc(const uint8_t *sector)
{
    uint32_t sum = 0;
    for (int i = 0; i < SECTOR; i += 4)
        sum ^= (uint32_t)sector[i] | (uint32_t)sector[i + 1] << 8 | (uint32_t)sector[i + 2] << 16 | (uint32_t)sector[i + 3] << 24;
    return sum;
}

/* The SCT logs: E0h is the status (read) and the command key (written), E1h the data of a long sector access. */
static void sct_status(struct ata_device *d, uint8_t *sector)
{
    memset(sector, 0, SECTOR);
    put_word(sector, 0, 2);          /* format version */
    put_word(sector, 1, 1);          /* SCT version */
    put_word(sector, 2, 1);          /* SCT spec */
    put_word(sector, 7, d->sct_status);
    put_word(sector, 8, d->sct_action);
    put_word(sector, 9, d->sct_function);
    for (int i = 0; i < 8; i++)
        sector[40 + i] = (uint8_t)(d->sct_lba >> (8 * i));
    sector[200] = 35;                /* temperature */
}

static void read_log(struct ata_device *d, uint8_t address, uint64_t count)
{
    if (address == 0xE0 && count == 1)
    {
        start_data(d, SECTOR, 0);
        sct_status(d, d->data);
    }
    else if (address == 0xE1 && d->sct_action == 1 && d->sct_function == 1 && count * SECTOR >= SECTOR + ECC_BYTES &&
             d->sct_lba <= d->native_max)
    {
        start_data(d, count * SECTOR, 0);
        llh_disk_read(d, d->sct_lba, 1, d->data);
        uint32_t code = ecc(d->data);
        memcpy(d->data + SECTOR, &code, ECC_BYTES);
    }
    else
        abort_command(d);
}

static void write_log(struct ata_device *d, uint8_t address, uint64_t count)
{
    if ((address == 0xE0 && count == 1) || (address == 0xE1 && d->sct_action == 1 && d->sct_function == 2))
    {
        start_data(d, count * SECTOR, 1);
        d->write_lba = address;
    }
    else
        abort_command(d);
}

static int password_matches(struct ata_device *d, const uint8_t *block)
{
    return memcmp(block + 2, (get_word(block, 0) & 1) ? d->master_password : d->user_password, 32) == 0;
}

static void zero_disk(struct ata_device *d)
{
    uint8_t *zeros = calloc(256, SECTOR);
    for (uint64_t lba = 0; lba < d->sectors; lba += 256)
        llh_disk_write(d, lba, d->sectors - lba < 256 ? d->sectors - lba : 256, zeros);
    free(zeros);
}

/* The data of a data-out command has all arrived: the command does its work. */
static void complete_out(struct ata_device *d)
{
    uint8_t *block = d->data;
    uint8_t status = ATA_DRDY | ATA_DSC;
    switch (d->command)
    {
    case 0x30: case 0x31: case 0xCA: case 0xC5: case 0x34: case 0x35: case 0x39:
        if (!llh_disk_write(d, d->write_lba, d->data_length / SECTOR, block))
        {
            finish(d, status | ATA_ERR, ATA_UNC);
            return;
        }
        break;
    case 0x32: case 0x33: /* WRITE LONG: data and ECC as given; the ECC no longer fits, so the sector is bad */
        llh_disk_write(d, d->write_lba, 1, block);
        if (memcmp(block + SECTOR, (uint32_t[]){ ecc(block) }, ECC_BYTES) != 0)
            mark_bad(d, d->write_lba);
        break;
    case 0xB1: /* DCO SET: a checked overlay limits the native size */
    {
        uint8_t sum = 0;
        for (int i = 0; i < SECTOR; i++)
            sum += block[i];
        uint64_t max = 0;
        for (int i = 3; i >= 0; i--)
            max = max << 16 | get_word(block, 3 + i);
        if (block[510] != 0xA5 || sum != 0 || max == 0 || max >= d->sectors)
        {
            put_lba(d, 0x000003, 0); /* the reason: word 3, the maximum LBA */
            abort_command(d);
            return;
        }
        d->native_max = d->max_lba = max;
        break;
    }
    case 0xF1: /* SECURITY SET PASSWORD */
        if (get_word(block, 0) & 1)
            memcpy(d->master_password, block + 2, 32);
        else
        {
            memcpy(d->user_password, block + 2, 32);
            d->security_enabled = 1;
            d->security_maximum = (get_word(block, 0) & 0x0100) != 0;
        }
        break;
    case 0xF2: /* SECURITY UNLOCK */
        if (!password_matches(d, block))
        {
            abort_command(d);
            return;
        }
        d->locked = 0;
        break;
    case 0xF4: /* SECURITY ERASE UNIT */
        if (!password_matches(d, block))
        {
            abort_command(d);
            return;
        }
        zero_disk(d);
        d->security_enabled = d->locked = 0;
        memset(d->user_password, 0, 32);
        break;
    case 0xF6: /* SECURITY DISABLE PASSWORD */
        if (!password_matches(d, block))
        {
            abort_command(d);
            return;
        }
        d->security_enabled = 0;
        break;
    case 0xB0: case 0x3F: /* SMART WRITE LOG, WRITE LOG EXT: the SCT command key, or the data of a long write */
        if (d->write_lba == 0xE0)
        {
            d->sct_action = get_word(block, 0);
            d->sct_function = get_word(block, 1);
            d->sct_lba = 0;
            for (int i = 7; i >= 0; i--)
                d->sct_lba = d->sct_lba << 8 | block[4 + i];
            int supported = d->sct_action == 1 && (d->sct_function == 1 || d->sct_function == 2) && d->sct_lba <= d->native_max;
            d->sct_status = supported ? 0 : 1;
            if (!supported)
            {
                abort_command(d);
                return;
            }
            d->regs[2] = 2; /* sectors of the data transfer that follows */
        }
        else
        {
            llh_disk_write(d, d->sct_lba, 1, block);
            if (memcmp(block + SECTOR, (uint32_t[]){ ecc(block) }, ECC_BYTES) != 0)
                mark_bad(d, d->sct_lba);
        }
        break;
    }
    finish(d, status, 0);
}

static int security_command(uint8_t command)
{
    return command == 0xF1 || command == 0xF2 || command == 0xF4 || command == 0xF6;
}

static void execute(struct ata_device *d, uint8_t command)
{
    uint64_t lba, count;
    int ext = 0, prepared = d->erase_prepared;
    llh_disk_sectors(d);
    d->command = command;
    d->writing = 0;
    d->data_length = d->data_position = 0;
    d->erase_prepared = 0;
    switch (command)
    {
    case 0xEC: /* IDENTIFY DEVICE */
        start_data(d, SECTOR, 0);
        identify(d, d->data);
        break;
    case 0x24: case 0x25: case 0x29: /* READ SECTORS / DMA / MULTIPLE EXT */
        ext = 1;
        /* fall through */
    case 0x20: case 0x21: case 0xC8: case 0xC4:
        if (!range(d, ext, &lba, &count) || !readable(d, lba, count))
            break;
        start_data(d, count * SECTOR, 0);
        llh_disk_read(d, lba, count, d->data);
        break;
    case 0x34: case 0x35: case 0x39: /* WRITE SECTORS / DMA / MULTIPLE EXT */
        ext = 1;
        /* fall through */
    case 0x30: case 0x31: case 0xCA: case 0xC5:
        if (!range(d, ext, &lba, &count))
            break;
        start_data(d, count * SECTOR, 1);
        d->write_lba = lba;
        break;
    case 0x22: case 0x23: /* READ LONG: the sector and its ECC */
    case 0x32: case 0x33: /* WRITE LONG */
        d->regs[2] = 1;
        if (!range(d, 0, &lba, &count))
            break;
        start_data(d, SECTOR + ECC_BYTES, command >= 0x32);
        d->write_lba = lba;
        if (command < 0x32)
        {
            llh_disk_read(d, lba, 1, d->data);
            uint32_t code = ecc(d->data);
            memcpy(d->data + SECTOR, &code, ECC_BYTES);
        }
        break;
    case 0x42: /* READ VERIFY EXT */
        ext = 1;
        /* fall through */
    case 0x40: case 0x41:
        if (range(d, ext, &lba, &count) && readable(d, lba, count))
            finish(d, ATA_DRDY | ATA_DSC, 0);
        break;
    case 0xF8: /* READ NATIVE MAX ADDRESS */
        put_lba(d, d->native_max > 0x0FFFFFFF ? 0x0FFFFFFF : d->native_max, 0);
        finish(d, ATA_DRDY | ATA_DSC, 0);
        break;
    case 0x27: /* READ NATIVE MAX ADDRESS EXT */
        put_lba(d, d->native_max, 1);
        finish(d, ATA_DRDY | ATA_DSC, 0);
        break;
    case 0x37: /* SET MAX ADDRESS EXT */
        ext = 1;
        /* fall through */
    case 0xF9:
        lba = ext ? lba48(d) : lba28(d);
        if (lba > d->native_max)
            finish(d, ATA_DRDY | ATA_DSC | ATA_ERR, ATA_IDNF);
        else
        {
            d->max_lba = lba;
            finish(d, ATA_DRDY | ATA_DSC, 0);
        }
        break;
    case 0xB1: /* DEVICE CONFIGURATION: identify, set, restore (not while a host protected area is set) */
        if (d->features == 0xC2)
        {
            start_data(d, SECTOR, 0);
            dco_identify(d, d->data);
        }
        else if (d->max_lba != d->native_max || d->frozen)
            abort_command(d);
        else if (d->features == 0xC3)
            start_data(d, SECTOR, 1);
        else if (d->features == 0xC0)
        {
            d->native_max = d->max_lba = d->sectors - 1;
            finish(d, ATA_DRDY | ATA_DSC, 0);
        }
        else
            abort_command(d);
        break;
    case 0xF3: /* SECURITY ERASE PREPARE */
        if (d->frozen)
            abort_command(d);
        else
        {
            d->erase_prepared = 1;
            finish(d, ATA_DRDY | ATA_DSC, 0);
        }
        break;
    case 0xF5: /* SECURITY FREEZE LOCK */
        d->frozen = 1;
        finish(d, ATA_DRDY | ATA_DSC, 0);
        break;
    case 0xEF: /* SET FEATURES: transfer mode, caches, look-ahead */
        if (d->features == 0x03 || d->features == 0x02 || d->features == 0x82 || d->features == 0xAA || d->features == 0x55)
            finish(d, ATA_DRDY | ATA_DSC, 0);
        else
            abort_command(d);
        break;
    case 0xB0: /* SMART */
        if (d->regs[4] != 0x4F || d->regs[5] != 0xC2)
            abort_command(d);
        else if (d->features == 0xDA || d->features == 0xD8 || d->features == 0xD9)
            finish(d, ATA_DRDY | ATA_DSC, 0); /* the LBA registers keep 4Fh/C2h: the threshold is not exceeded */
        else if (d->features == 0xD5)
            read_log(d, d->regs[3], d->regs[2]);
        else if (d->features == 0xD6)
            write_log(d, d->regs[3], d->regs[2]);
        else
            abort_command(d);
        break;
    case 0x2F: /* READ LOG EXT */
        read_log(d, d->regs[3], (uint64_t)d->previous[2] << 8 | d->regs[2]);
        break;
    case 0x3F: /* WRITE LOG EXT */
        write_log(d, d->regs[3], (uint64_t)d->previous[2] << 8 | d->regs[2]);
        break;
    case 0xE7: case 0xEA: case 0xE0: case 0xE1: case 0xE5:
        d->regs[2] = 0xFF; /* CHECK POWER MODE: active */
        finish(d, ATA_DRDY | ATA_DSC, 0);
        break;
    default:
        if (security_command(command) && !d->frozen && (command != 0xF4 || prepared) && (command != 0xF1 || !d->locked))
            start_data(d, SECTOR, 1);
        else
            abort_command(d);
        break;
    }
}

/* A write to any command block register clears HOB. */
void llh_ata_write_register(struct ata_device *d, int reg, uint8_t value)
{
    d->control &= 0x7F;
    if (reg >= 1 && reg <= 5)
    {
        d->previous[reg] = reg == 1 ? d->features : d->regs[reg];
        if (reg == 1)
            d->features = value;
        else
            d->regs[reg] = value;
    }
    else if (reg == 6)
        d->regs[6] = value;
    else if (reg == 7)
    {
        if (llh_ata_present(d))
            execute(d, value);
    }
}

uint8_t llh_ata_read_register(struct ata_device *d, int reg)
{
    if (!llh_ata_present(d))
        return 0;
    if (reg == 1)
        return d->error;
    if (reg >= 2 && reg <= 5 && (d->control & 0x80))
        return d->previous[reg];
    return d->regs[reg];
}

void llh_ata_reset(struct ata_device *d)
{
    free(d->data);
    d->data = NULL;
    d->data_length = d->data_position = 0;
    d->writing = 0;
    memset(d->previous, 0, sizeof d->previous);
    d->regs[2] = d->regs[3] = 1; /* the ATA device signature */
    d->regs[4] = d->regs[5] = 0;
    d->regs[6] = 0xA0;
    finish(d, ATA_DRDY | ATA_DSC, 0x01);
}

/* Device control: SRST resets the device; HOB selects the previous values of the 48-bit registers for reading. */
void llh_ata_write_control(struct ata_device *d, uint8_t value)
{
    if ((d->control & 0x04) && !(value & 0x04))
        llh_ata_reset(d);
    d->control = value;
}

size_t llh_ata_data_in(struct ata_device *d, void *buffer, size_t size)
{
    if (!llh_ata_present(d) || d->writing)
        return 0;
    size_t left = d->data_length - d->data_position;
    if (size > left)
        size = left;
    memcpy(buffer, d->data + d->data_position, size);
    d->data_position += size;
    if (d->data_length && d->data_position == d->data_length)
        d->regs[7] &= (uint8_t)~ATA_DRQ;
    return size;
}

size_t llh_ata_data_out(struct ata_device *d, const void *buffer, size_t size)
{
    if (!llh_ata_present(d) || !d->writing)
        return 0;
    size_t left = d->data_length - d->data_position;
    if (size > left)
        size = left;
    memcpy(d->data + d->data_position, buffer, size);
    d->data_position += size;
    if (d->data_position == d->data_length)
    {
        d->writing = 0;
        complete_out(d);
    }
    return size;
}
