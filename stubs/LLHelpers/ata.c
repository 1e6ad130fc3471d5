/* Stand-in for LLHelpers.dll: the simulated ATA disk of the simulated machine, behind the DriveMate bridge's ATA
   pass-through (and the affhdd port I/O). Task-file registers, IDENTIFY, READ/WRITE SECTORS (PIO, DMA, 48-bit),
   READ VERIFY, READ NATIVE MAX / SET MAX ADDRESS, SET FEATURES, SMART RETURN STATUS, FLUSH; other commands abort.
   The disk is zero-filled memory, or the image file named by LLHELPERS_DISK_IMAGE. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>
#include "llhelpers.h"

#define SECTOR 512
#define MEMORY_DISK_SECTORS 262144 /* 128 MiB */

struct ata_device llh_ata = { .regs = { 0, 0, 1, 1, 0, 0, 0xA0, ATA_DRDY | ATA_DSC } };
int llh_selected_port = PORT_SATA, llh_target_power = 1;

static int disk_fd = -1;
static uint8_t *disk_memory;
static uint64_t disk_sectors;

static void disk_open(void)
{
    if (disk_sectors)
        return;
    const char *image = getenv("LLHELPERS_DISK_IMAGE");
    struct stat st;
    if (image && *image && (disk_fd = open(image, O_RDWR | O_CLOEXEC)) >= 0 && fstat(disk_fd, &st) == 0)
        disk_sectors = (uint64_t)st.st_size / SECTOR;
    else
    {
        disk_memory = mmap(NULL, (size_t)MEMORY_DISK_SECTORS * SECTOR, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
        disk_sectors = MEMORY_DISK_SECTORS;
    }
    llh_ata.max_lba = disk_sectors - 1;
}

uint64_t llh_disk_sectors(void)
{
    disk_open();
    return disk_sectors;
}

int llh_disk_read(uint64_t lba, uint64_t count, void *buffer)
{
    if (lba + count > llh_disk_sectors())
        return 0;
    if (disk_memory)
    {
        memcpy(buffer, disk_memory + lba * SECTOR, count * SECTOR);
        return 1;
    }
    return pread(disk_fd, buffer, count * SECTOR, (off_t)(lba * SECTOR)) == (ssize_t)(count * SECTOR);
}

int llh_disk_write(uint64_t lba, uint64_t count, const void *buffer)
{
    if (lba + count > llh_disk_sectors())
        return 0;
    if (disk_memory)
    {
        memcpy(disk_memory + lba * SECTOR, buffer, count * SECTOR);
        return 1;
    }
    return pwrite(disk_fd, buffer, count * SECTOR, (off_t)(lba * SECTOR)) == (ssize_t)(count * SECTOR);
}

int llh_ata_present(void)
{
    return llh_target_power && llh_selected_port == PORT_SATA && !(llh_ata.regs[6] & 0x10);
}

static void put_word(uint8_t *sector, int word, uint16_t value)
{
    sector[word * 2] = (uint8_t)value;
    sector[word * 2 + 1] = (uint8_t)(value >> 8);
}

/* ATA strings: two characters a word, the first in the high byte, padded with spaces. */
static void put_string(uint8_t *sector, int word, int words, const char *text)
{
    size_t length = strlen(text);
    for (int i = 0; i < words * 2; i++)
        sector[word * 2 + (i ^ 1)] = (uint8_t)(i < (int)length ? text[i] : ' ');
}

static void identify(uint8_t *sector)
{
    uint64_t sectors = llh_ata.max_lba + 1;
    memset(sector, 0, SECTOR);
    put_word(sector, 0, 0x0040);
    put_string(sector, 10, 10, "DMSIM0001");
    put_string(sector, 23, 4, "1.0");
    put_string(sector, 27, 20, "DriveMate Simulated Disk");
    put_word(sector, 47, 0x8010);
    put_word(sector, 49, 0x0300);          /* LBA and DMA */
    put_word(sector, 53, 0x0006);
    put_word(sector, 60, (uint16_t)(sectors > 0x0FFFFFFF ? 0xFFFF : sectors));
    put_word(sector, 61, (uint16_t)(sectors > 0x0FFFFFFF ? 0x0FFF : sectors >> 16));
    put_word(sector, 63, 0x0007);
    put_word(sector, 64, 0x0003);          /* PIO 3 and 4 */
    put_word(sector, 80, 0x00F0);
    put_word(sector, 82, 0x0401);          /* SMART, HPA */
    put_word(sector, 83, 0x4400);          /* 48-bit addressing */
    put_word(sector, 84, 0x4000);
    put_word(sector, 85, 0x0401);
    put_word(sector, 86, 0x0400);
    put_word(sector, 87, 0x4000);
    put_word(sector, 88, 0x043F);          /* UDMA 0-5 supported, UDMA 2 selected */
    for (int i = 0; i < 4; i++)
        put_word(sector, 100 + i, (uint16_t)(sectors >> (16 * i)));
}

static void finish(uint8_t status, uint8_t error)
{
    llh_ata.regs[7] = status;
    llh_ata.error = error;
}

static void abort_command(void)
{
    finish(ATA_DRDY | ATA_DSC | ATA_ERR, ATA_ABRT);
}

static uint64_t lba28(void)
{
    return ((uint64_t)(llh_ata.regs[6] & 0x0F) << 24) | ((uint64_t)llh_ata.regs[5] << 16) | ((uint64_t)llh_ata.regs[4] << 8) | llh_ata.regs[3];
}

static uint64_t lba48(void)
{
    return ((uint64_t)llh_ata.previous[5] << 40) | ((uint64_t)llh_ata.previous[4] << 32) | ((uint64_t)llh_ata.previous[3] << 24) |
           ((uint64_t)llh_ata.regs[5] << 16) | ((uint64_t)llh_ata.regs[4] << 8) | llh_ata.regs[3];
}

static void put_lba(uint64_t lba, int ext)
{
    llh_ata.regs[3] = (uint8_t)lba;
    llh_ata.regs[4] = (uint8_t)(lba >> 8);
    llh_ata.regs[5] = (uint8_t)(lba >> 16);
    if (ext)
    {
        llh_ata.previous[3] = (uint8_t)(lba >> 24);
        llh_ata.previous[4] = (uint8_t)(lba >> 32);
        llh_ata.previous[5] = (uint8_t)(lba >> 40);
    }
    else
        llh_ata.regs[6] = (uint8_t)((llh_ata.regs[6] & 0xF0) | ((lba >> 24) & 0x0F));
}

static void start_data(size_t length)
{
    free(llh_ata.data);
    llh_ata.data = calloc(1, length);
    llh_ata.data_length = length;
    llh_ata.data_position = 0;
    finish(ATA_DRDY | ATA_DSC | ATA_DRQ, 0);
}

/* The range a read, write or verify command addresses; aborts with IDNF when it passes the last addressable sector. */
static int range(int ext, uint64_t *lba, uint64_t *count)
{
    *lba = ext ? lba48() : lba28();
    *count = ext ? ((uint64_t)llh_ata.previous[2] << 8 | llh_ata.regs[2]) : llh_ata.regs[2];
    if (*count == 0)
        *count = ext ? 65536 : 256;
    if (*lba + *count > llh_ata.max_lba + 1)
    {
        finish(ATA_DRDY | ATA_DSC | ATA_ERR, ATA_IDNF);
        return 0;
    }
    return 1;
}

static void execute(uint8_t command)
{
    uint64_t lba, count;
    int ext = 0;
    llh_disk_sectors();
    llh_ata.writing = 0;
    llh_ata.data_length = llh_ata.data_position = 0;
    switch (command)
    {
    case 0xEC: /* IDENTIFY DEVICE */
        start_data(SECTOR);
        identify(llh_ata.data);
        break;
    case 0x24: case 0x25: case 0x29: /* READ SECTORS / DMA / MULTIPLE EXT */
        ext = 1;
        /* fall through */
    case 0x20: case 0x21: case 0xC8: case 0xC4:
        if (!range(ext, &lba, &count))
            break;
        start_data(count * SECTOR);
        if (!llh_disk_read(lba, count, llh_ata.data))
            finish(ATA_DRDY | ATA_DSC | ATA_ERR, 0x40);
        break;
    case 0x34: case 0x35: case 0x39: /* WRITE SECTORS / DMA / MULTIPLE EXT */
        ext = 1;
        /* fall through */
    case 0x30: case 0x31: case 0xCA: case 0xC5:
        if (!range(ext, &lba, &count))
            break;
        start_data(count * SECTOR);
        llh_ata.writing = 1;
        llh_ata.write_lba = lba;
        break;
    case 0x42: /* READ VERIFY EXT */
        ext = 1;
        /* fall through */
    case 0x40: case 0x41:
        if (range(ext, &lba, &count))
            finish(ATA_DRDY | ATA_DSC, 0);
        break;
    case 0xF8: /* READ NATIVE MAX ADDRESS */
        put_lba(llh_disk_sectors() - 1 > 0x0FFFFFFF ? 0x0FFFFFFF : llh_disk_sectors() - 1, 0);
        finish(ATA_DRDY | ATA_DSC, 0);
        break;
    case 0x27: /* READ NATIVE MAX ADDRESS EXT */
        put_lba(llh_disk_sectors() - 1, 1);
        finish(ATA_DRDY | ATA_DSC, 0);
        break;
    case 0x37: /* SET MAX ADDRESS EXT */
        ext = 1;
        /* fall through */
    case 0xF9:
        lba = ext ? lba48() : lba28();
        if (lba >= llh_disk_sectors())
            finish(ATA_DRDY | ATA_DSC | ATA_ERR, ATA_IDNF);
        else
        {
            llh_ata.max_lba = lba;
            finish(ATA_DRDY | ATA_DSC, 0);
        }
        break;
    case 0xEF: /* SET FEATURES: transfer mode, caches, look-ahead */
        if (llh_ata.features == 0x03 || llh_ata.features == 0x02 || llh_ata.features == 0x82 ||
            llh_ata.features == 0xAA || llh_ata.features == 0x55)
            finish(ATA_DRDY | ATA_DSC, 0);
        else
            abort_command();
        break;
    case 0xB0: /* SMART */
        if (llh_ata.regs[4] != 0x4F || llh_ata.regs[5] != 0xC2)
            abort_command();
        else if (llh_ata.features == 0xDA || llh_ata.features == 0xD8 || llh_ata.features == 0xD9)
            finish(ATA_DRDY | ATA_DSC, 0); /* the LBA registers keep 4Fh/C2h: the threshold is not exceeded */
        else
            abort_command();
        break;
    case 0xE7: case 0xEA: case 0xE0: case 0xE1: case 0xE5:
        llh_ata.regs[2] = 0xFF; /* CHECK POWER MODE: active */
        finish(ATA_DRDY | ATA_DSC, 0);
        break;
    default:
        abort_command();
        break;
    }
}

/* A write to any command block register clears HOB. */
void llh_ata_write_register(int reg, uint8_t value)
{
    llh_ata.control &= 0x7F;
    if (reg >= 1 && reg <= 5)
    {
        llh_ata.previous[reg] = reg == 1 ? llh_ata.features : llh_ata.regs[reg];
        if (reg == 1)
            llh_ata.features = value;
        else
            llh_ata.regs[reg] = value;
    }
    else if (reg == 6)
        llh_ata.regs[6] = value;
    else if (reg == 7)
    {
        if (llh_ata_present())
            execute(value);
    }
}

uint8_t llh_ata_read_register(int reg)
{
    if (!llh_ata_present())
        return 0;
    if (reg == 1)
        return llh_ata.error;
    if (reg >= 2 && reg <= 5 && (llh_ata.control & 0x80))
        return llh_ata.previous[reg];
    return llh_ata.regs[reg];
}

void llh_ata_reset(void)
{
    free(llh_ata.data);
    llh_ata.data = NULL;
    llh_ata.data_length = llh_ata.data_position = 0;
    llh_ata.writing = 0;
    memset(llh_ata.previous, 0, sizeof llh_ata.previous);
    llh_ata.regs[2] = llh_ata.regs[3] = 1; /* the ATA device signature */
    llh_ata.regs[4] = llh_ata.regs[5] = 0;
    llh_ata.regs[6] = 0xA0;
    llh_ata.error = 0x01;
    finish(ATA_DRDY | ATA_DSC, 0x01);
}

/* Device control: SRST resets the device; HOB selects the previous values of the 48-bit registers for reading. */
void llh_ata_write_control(uint8_t value)
{
    if ((llh_ata.control & 0x04) && !(value & 0x04))
        llh_ata_reset();
    llh_ata.control = value;
}

size_t llh_ata_data_in(void *buffer, size_t size)
{
    if (!llh_ata_present() || llh_ata.writing)
        return 0;
    size_t left = llh_ata.data_length - llh_ata.data_position;
    if (size > left)
        size = left;
    memcpy(buffer, llh_ata.data + llh_ata.data_position, size);
    llh_ata.data_position += size;
    if (llh_ata.data_length && llh_ata.data_position == llh_ata.data_length)
        llh_ata.regs[7] &= (uint8_t)~ATA_DRQ;
    return size;
}

size_t llh_ata_data_out(const void *buffer, size_t size)
{
    if (!llh_ata_present() || !llh_ata.writing)
        return 0;
    size_t left = llh_ata.data_length - llh_ata.data_position;
    if (size > left)
        size = left;
    memcpy(llh_ata.data + llh_ata.data_position, buffer, size);
    llh_ata.data_position += size;
    if (llh_ata.data_position == llh_ata.data_length)
    {
        llh_ata.writing = 0;
        if (llh_disk_write(llh_ata.write_lba, llh_ata.data_length / SECTOR, llh_ata.data))
            finish(ATA_DRDY | ATA_DSC, 0);
        else
            finish(ATA_DRDY | ATA_DSC | ATA_ERR, 0x40);
    }
    return size;
}
