/* Stand-in for LLHelpers.dll: the firmware of the simulated DriveMate unit behind the USB calls of usb.c.
   The bridge speaks Bulk-Only Transport (31-byte CBW, data, 13-byte CSW): vendor opcode 0xFB reads and writes its
   16 KiB firmware ROM (a FirmwareStamp at 0x3EF0), 0x24 0x24 is the ATA pass-through to the simulated disk of ata.c,
   0x24 0x27 reads and writes the bridge pins, and INQUIRY, TEST UNIT READY, READ CAPACITY(10), READ(10), WRITE(10)
   work on the same disk. The GPIO answers each 16-byte "GC" command frame with a 16-byte "GR" reply frame (the events
   since the last reply in its status): features (target power and short circuit, bridge reset, LEDs, buzzer, button,
   ADC, port selection), beeps, current measurement samples and its own flash (firmware upload and read). A caller
   presses the board's button and shorts the target with PressDriveMateButton and SetDriveMateShortCircuit. */
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "llhelpers.h"

#define ROM_SIZE 0x4000
#define STAMP_OFFSET 0x3EF0
#define CBW_SIGNATURE 0x43425355
#define CSW_SIGNATURE 0x53425355

static uint8_t rom[ROM_SIZE];
static int rom_ready;
static uint8_t pins[4];

static struct
{
    int expecting_data;
    uint32_t tag, length, received;
    uint8_t flags, lun, cb[16];
    uint8_t *data;
} bot;

static uint32_t le32(const uint8_t *p)
{
    return (uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24;
}

static void put_be32(uint8_t *p, uint32_t v)
{
    p[0] = (uint8_t)(v >> 24), p[1] = (uint8_t)(v >> 16), p[2] = (uint8_t)(v >> 8), p[3] = (uint8_t)v;
}

/* The shipped image: erased flash with the firmware stamp (version 3.12, build 1207, its size, 2015-06-01 12:00:00,
   and a checksum byte that makes the stamp's bytes sum to zero). */
static void rom_load(void)
{
    if (rom_ready)
        return;
    memset(rom, 0xFF, sizeof rom);
    const uint8_t stamp[15] = { 0x12, 0x03, 0xB7, 0x04, 0, 0, 0xF0, 0x3E, 15, 6, 1, 12, 0, 0, 0 };
    uint8_t sum = 0;
    for (int i = 0; i < 15; i++)
        sum += stamp[i];
    memcpy(rom + STAMP_OFFSET, stamp, sizeof stamp);
    rom[STAMP_OFFSET + 15] = (uint8_t)-sum;
    rom_ready = 1;
}

void llh_bridge_reset(void)
{
    free(bot.data);
    memset(&bot, 0, sizeof bot);
    llh_ata_reset(&llh_bridge_disk);
}

static int disk_on_lun(void)
{
    return llh_target_power && llh_selected_port == PORT_SATA && bot.lun == 0;
}

/* ATA pass-through: either a task-file read (8 bytes: alternate status, error, count, LBA low/mid/high, device,
   status), or register writes (the command register last, which starts the command) followed by the data phase. */
static int atacb(uint8_t *data, uint32_t length, int in, uint32_t *done)
{
    uint8_t action = bot.cb[2], select = bot.cb[3];
    if (action & 0x01)
    {
        if (length < 8)
            return 0;
        data[0] = llh_ata_read_register(&llh_bridge_disk, 7);
        for (int reg = 1; reg < 8; reg++)
            data[reg] = llh_ata_read_register(&llh_bridge_disk, reg);
        *done = 8;
        return 1;
    }
    if (select & 0x01)
        llh_ata_write_control(&llh_bridge_disk, bot.cb[5]);
    for (int reg = 1; reg < 7; reg++)
        if (select & (1 << reg))
            llh_ata_write_register(&llh_bridge_disk, reg, bot.cb[5 + reg]);
    if (select & 0x80)
        llh_ata_write_register(&llh_bridge_disk, 7, bot.cb[12]);
    if (length)
        *done = (uint32_t)(in ? llh_ata_data_in(&llh_bridge_disk, data, length) : llh_ata_data_out(&llh_bridge_disk, data, length));
    return !(llh_ata_read_register(&llh_bridge_disk, 7) & ATA_ERR) && *done == length;
}

static int scsi(uint8_t *data, uint32_t length, uint32_t *done)
{
    uint8_t *cb = bot.cb;
    uint64_t lba = (uint64_t)cb[2] << 24 | (uint64_t)cb[3] << 16 | (uint64_t)cb[4] << 8 | cb[5];
    uint32_t count = (uint32_t)cb[7] << 8 | cb[8];
    switch (cb[0])
    {
    case 0x00: /* TEST UNIT READY */
        return disk_on_lun();
    case 0x12: /* INQUIRY */
    {
        uint8_t inquiry[36] = { 0x00, 0x00, 0x02, 0x02, 31, 0, 0, 0 };
        memcpy(inquiry + 8, "DriveMatUSB-ATA Bridge  0312", 28);
        *done = length < sizeof inquiry ? length : (uint32_t)sizeof inquiry;
        memcpy(data, inquiry, *done);
        return 1;
    }
    case 0x25: /* READ CAPACITY(10): last LBA and block size */
        if (!disk_on_lun() || length < 8)
            return 0;
        llh_disk_sectors(&llh_bridge_disk);
        put_be32(data, llh_bridge_disk.max_lba > 0xFFFFFFFF ? 0xFFFFFFFF : (uint32_t)llh_bridge_disk.max_lba);
        put_be32(data + 4, 512);
        *done = 8;
        return 1;
    case 0x28: /* READ(10) */
    case 0x2A: /* WRITE(10) */
        llh_disk_sectors(&llh_bridge_disk);
        if (!disk_on_lun() || lba + count > llh_bridge_disk.max_lba + 1 || length < count * 512 ||
            !llh_ata_media_readable(&llh_bridge_disk, lba, cb[0] == 0x28 ? count : 0))
            return 0;
        if (!(cb[0] == 0x28 ? llh_disk_read(&llh_bridge_disk, lba, count, data) : llh_disk_write(&llh_bridge_disk, lba, count, data)))
            return 0;
        *done = count * 512;
        return 1;
    default:
        return 0;
    }
}

static void execute(uint8_t *data)
{
    int in = (bot.flags & 0x80) != 0, ok = 0;
    uint32_t done = 0;
    uint8_t *cb = bot.cb;
    if (cb[0] == 0x24 && cb[1] == 0x24)
        ok = atacb(data, bot.length, in, &done);
    else if (cb[0] == 0x24 && cb[1] == 0x27 && bot.length == 4)
    {
        if (in)
            memcpy(data, pins, 4);
        else
            memcpy(pins, data, 4);
        done = 4, ok = 1;
    }
    else if (cb[0] == 0xFB)
    {
        uint32_t offset = (uint32_t)cb[1] << 8 | cb[2];
        rom_load();
        done = offset >= ROM_SIZE ? 0 : offset + bot.length > ROM_SIZE ? ROM_SIZE - offset : bot.length;
        if (in)
            memcpy(data, rom + offset, done);
        else
            memcpy(rom + offset, data, done);
        ok = done == bot.length;
    }
    else
        ok = scsi(data, bot.length, &done);

    if (in && done)
        llh_usb_queue(USB_BRIDGE, data, done);
    uint8_t csw[13];
    uint32_t fields[3] = { CSW_SIGNATURE, bot.tag, bot.length - done };
    for (int i = 0; i < 12; i++)
        csw[i] = (uint8_t)(fields[i / 4] >> (8 * (i % 4)));
    csw[12] = ok ? 0 : 1;
    llh_usb_queue(USB_BRIDGE, csw, sizeof csw);
}

void llh_bridge_out(const uint8_t *data, size_t size)
{
    if (bot.expecting_data)
    {
        size_t n = size < bot.length - bot.received ? size : bot.length - bot.received;
        memcpy(bot.data + bot.received, data, n);
        bot.received += (uint32_t)n;
        if (bot.received == bot.length)
        {
            bot.expecting_data = 0;
            execute(bot.data);
        }
        return;
    }
    if (size != 31 || le32(data) != CBW_SIGNATURE)
        return; /* not a command block: ignored */
    free(bot.data);
    bot.tag = le32(data + 4);
    bot.length = le32(data + 8);
    bot.flags = data[12];
    bot.lun = data[13];
    memcpy(bot.cb, data + 15, 16);
    bot.data = calloc(1, bot.length ? bot.length : 1);
    bot.received = 0;
    if (!(bot.flags & 0x80) && bot.length)
        bot.expecting_data = 1;
    else
        execute(bot.data);
}

/* ---- GPIO ---- */

#define GC_SIGNATURE 0x4347
#define GR_SIGNATURE 0x5247
#define GPIO_FLASH_SIZE 0x10000
enum { gsOK = 0, gsBadParam = 3, gsBadCmd = 4 };
enum { fPwr = 0, fBrst = 1, fLED = 2, fBtn = 4, fADC = 5, fSATA = 8, fUnitRdy = 14, FEATURES = 15 };
#define EVT_IDECON 0x20
#define EVT_SC 0x40
#define EVT_BTN 0x80

static uint32_t features[FEATURES];
static uint8_t button_down, button_accumulated = 1, short_circuit, events, measuring, last_sound[5];
static uint8_t gpio_flash[GPIO_FLASH_SIZE];
static struct timespec measured_until;
static uint32_t sample_counter;
static struct
{
    int expecting;
    uint16_t tag;
    uint32_t offset, count, received;
    int restart;
} upload;

static void gpio_reply(uint16_t tag, uint8_t status, const uint8_t *vardata)
{
    /* While the target is shorted, every reply reports it. */
    uint8_t frame[16] = { (uint8_t)GR_SIGNATURE, GR_SIGNATURE >> 8, (uint8_t)tag, (uint8_t)(tag >> 8),
                          (uint8_t)(status | events | (short_circuit ? EVT_SC : 0)) };
    if (vardata)
        memcpy(frame + 5, vardata, 11);
    events = 0;
    llh_usb_queue(USB_GPIO, frame, sizeof frame);
}

/* The currents the powered target draws (ADC counts, 0x400 = full scale): about 0.45 A on 5 V and 0.3 A on 12 V,
   with a ripple of a few counts. */
static void current_sample(uint8_t *sample)
{
    uint16_t ripple = (uint16_t)(sample_counter++ % 7);
    uint16_t i5 = llh_target_power ? (uint16_t)(184 + ripple) : 0, i12 = llh_target_power ? (uint16_t)(98 + ripple / 2) : 0;
    sample[0] = (uint8_t)(i5 >> 8), sample[1] = (uint8_t)i5, sample[2] = (uint8_t)(i12 >> 8), sample[3] = (uint8_t)i12;
}

/* One sample a millisecond since the previous read, at most a 1 KiB buffer of them. */
static void send_samples(void)
{
    uint8_t buffer[1024];
    size_t n = 0;
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    if (measuring)
    {
        long ms = (now.tv_sec - measured_until.tv_sec) * 1000 + (now.tv_nsec - measured_until.tv_nsec) / 1000000;
        for (; n < sizeof buffer && ms > 0; n += 4, ms--)
            current_sample(buffer + n);
    }
    measured_until = now;
    llh_usb_queue(USB_GPIO, buffer, n);
}

static void set_feature(int feature, uint32_t value)
{
    if (feature == fPwr && (value & 1) != (uint32_t)llh_target_power)
    {
        llh_target_power = value & 1;
        events |= EVT_IDECON;
        llh_ata_reset(&llh_bridge_disk);
        if (llh_target_power) /* powered up, a disk with a password is locked */
            llh_bridge_disk.locked = llh_bridge_disk.security_enabled;
    }
    else if (feature == fBrst && features[fBrst] && !value)
    {
        llh_usb_flush(USB_BRIDGE);
        llh_bridge_reset();
    }
    else if (feature == fSATA)
        llh_selected_port = (int)value;
    features[feature] = value;
}

static void get_feature(int feature, uint8_t *vardata)
{
    uint32_t value = features[feature];
    uint8_t sample[4];
    switch (feature)
    {
    case fPwr: /* power, short circuit status */
        vardata[0] = (uint8_t)llh_target_power, vardata[1] = short_circuit;
        return;
    case fBtn: /* the button (0: pressed) and whether it went down since the last read */
        vardata[0] = !button_down, vardata[1] = button_accumulated;
        button_accumulated = 1;
        return;
    case fADC:
        current_sample(sample);
        memcpy(vardata, sample, 4);
        return;
    case fSATA:
        value = (uint32_t)llh_selected_port;
        break;
    case fUnitRdy:
        value = 1;
        break;
    }
    for (int i = 0; i < 4; i++)
        vardata[i] = (uint8_t)(value >> (8 * i));
}

/* The button goes down (down != 0) or up; each change is an event. */
LLH_EXPORT void PressDriveMateButton(int down)
{
    button_down = down != 0;
    if (button_down)
        button_accumulated = 0;
    events |= EVT_BTN;
}

/* A short circuit on the target's power: its status byte (0: none). */
LLH_EXPORT void SetDriveMateShortCircuit(uint8_t status)
{
    short_circuit = status;
}

static void gpio_command(uint16_t tag, uint8_t command, const uint8_t *v)
{
    uint8_t vardata[11] = { 0 };
    uint32_t offset = (uint32_t)v[0] << 8 | v[1], count = (uint32_t)v[2] << 8 | v[3];
    switch (command)
    {
    case 0: /* NOP */
    case 1: /* inquiry: the GPIO's firmware revision */
        vardata[0] = 0x02, vardata[1] = 0x05;
        break;
    case 2: /* reset: buffers flushed, measuring stopped */
        llh_usb_flush(USB_GPIO);
        measuring = 0;
        break;
    case 3:
    case 4:
        if (v[0] >= FEATURES)
        {
            gpio_reply(tag, gsBadParam, NULL);
            return;
        }
        if (command == 3)
            get_feature(v[0], vardata);
        else
            set_feature(v[0], le32(v + 1));
        break;
    case 5: /* measure: the samples, then the reply with the missed sample count (none) */
        send_samples();
        break;
    case 6: /* beep: repetitions, tone, pause */
        memcpy(last_sound, v, 5);
        break;
    case 7: /* flash write: the image follows */
        upload.expecting = 1, upload.tag = tag, upload.offset = offset, upload.count = count, upload.received = 0;
        upload.restart = v[4];
        return;
    case 8: /* flash read: the image, then the reply */
        if (offset + count > GPIO_FLASH_SIZE)
        {
            gpio_reply(tag, gsBadParam, NULL);
            return;
        }
        llh_usb_queue(USB_GPIO, gpio_flash + offset, count);
        break;
    case 10: /* measure start (1) or stop (0) */
        measuring = v[0];
        clock_gettime(CLOCK_MONOTONIC, &measured_until);
        break;
    default:
        gpio_reply(tag, gsBadCmd, NULL);
        return;
    }
    gpio_reply(tag, gsOK, vardata);
}

void llh_gpio_out(const uint8_t *data, size_t size)
{
    if (upload.expecting)
    {
        for (size_t i = 0; i < size && upload.received < upload.count; i++, upload.received++)
            if (upload.offset + upload.received < GPIO_FLASH_SIZE)
                gpio_flash[upload.offset + upload.received] = data[i];
        if (upload.received == upload.count)
        {
            upload.expecting = 0;
            if (upload.restart)
                measuring = 0; /* the GPIO restarts into the new image and sends no reply */
            else
                gpio_reply(upload.tag, upload.offset + upload.count > GPIO_FLASH_SIZE ? gsBadParam : gsOK, NULL);
        }
        return;
    }
    if (size != 16 || (data[0] | data[1] << 8) != GC_SIGNATURE)
        return;
    gpio_command((uint16_t)(data[2] | data[3] << 8), data[4], data + 5);
}
