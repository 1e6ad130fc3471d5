/* Stand-in for LLHelpers.dll: the device and file functions, real on Linux over file descriptors.
   A handle is a file descriptor; INVALID_HANDLE (-1) and errno report failures (read by .NET as the last error). */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "llhelpers.h"

char *llh_utf16_to_utf8(const char16_t *text)
{
    size_t length = 0;
    while (text[length])
        length++;
    char *result = malloc(length * 3 + 1);
    char *out = result;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80)
            *out++ = (char)c;
        else if (c < 0x800)
        {
            *out++ = (char)(0xC0 | (c >> 6));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *out++ = (char)(0xE0 | (c >> 12));
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *out++ = (char)(0xF0 | (c >> 18));
            *out++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = 0;
    return result;
}

static void *open_utf16(const char16_t *name, int flags, mode_t mode)
{
    char *path = llh_utf16_to_utf8(name);
    int fd = open(path, flags | O_CLOEXEC, mode);
    int saved = errno;
    free(path);
    errno = saved;
    return fd < 0 ? INVALID_HANDLE : (void *)(intptr_t)fd;
}

LLH_EXPORT void *OpenDeviceWRO(const char16_t *name)
{
    return open_utf16(name, O_RDONLY, 0);
}

LLH_EXPORT void *OpenDeviceWRW(const char16_t *name)
{
    return open_utf16(name, O_RDWR, 0);
}

/* Handle 0 is what an unopened device object holds: it is refused, never closed as a descriptor. */
LLH_EXPORT int CloseDevice(void *handle)
{
    int usb = llh_usb_close((intptr_t)handle);
    if (usb >= 0)
        return usb;
    int fd = (int)(intptr_t)handle;
    if (fd <= 0)
    {
        errno = EBADF;
        return 0;
    }
    return close(fd) == 0;
}

/* Reads sector_count sectors of sector_size bytes from start_sector; fails (EIO) past the end. */
LLH_EXPORT int ReadDevice(void *handle, uint64_t start_sector, uint32_t sector_count, uint32_t sector_size, void *destination)
{
    size_t total = (size_t)sector_count * sector_size;
    off_t offset = (off_t)(start_sector * sector_size);
    size_t done = 0;
    while (done < total)
    {
        ssize_t n = pread((int)(intptr_t)handle, (char *)destination + done, total - done, offset + (off_t)done);
        if (n < 0 && errno == EINTR)
            continue;
        if (n < 0)
            return 0;
        if (n == 0)
        {
            errno = EIO;
            return 0;
        }
        done += (size_t)n;
    }
    return 1;
}

LLH_EXPORT int WriteDevice(void *handle, uint64_t start_sector, uint32_t sector_count, uint32_t sector_size, const void *data)
{
    size_t total = (size_t)sector_count * sector_size;
    off_t offset = (off_t)(start_sector * sector_size);
    size_t done = 0;
    while (done < total)
    {
        ssize_t n = pwrite((int)(intptr_t)handle, (const char *)data + done, total - done, offset + (off_t)done);
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0)
            return 0;
        done += (size_t)n;
    }
    return 1;
}

/* Creates (or truncates) a file for writing. */
LLH_EXPORT void *__CreateFile(const char16_t *name)
{
    return open_utf16(name, O_WRONLY | O_CREAT | O_TRUNC, 0644);
}

/* Appends size bytes at the file position. */
LLH_EXPORT int __WriteFile(void *handle, const void *data, uint32_t size)
{
    size_t done = 0;
    while (done < size)
    {
        ssize_t n = write((int)(intptr_t)handle, (const char *)data + done, size - done);
        if (n < 0 && errno == EINTR)
            continue;
        if (n <= 0)
            return 0;
        done += (size_t)n;
    }
    return 1;
}
