/* Stand-in for LLHelpers.dll: the mount points of a disk, real on Linux from /proc/self/mounts.
   A disk's mount points are those of the device itself and of its partitions (the device name followed by a
   number, or by "p" and a number). */
#define _GNU_SOURCE
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "llhelpers.h"

typedef struct
{
    unsigned count;
    char **paths;
} mount_points;

/* /proc/self/mounts escapes space, tab, newline and backslash as \ooo. */
static void unescape(char *text)
{
    char *out = text;
    for (char *in = text; *in; )
    {
        if (in[0] == '\\' && isdigit((unsigned char)in[1]) && isdigit((unsigned char)in[2]) && isdigit((unsigned char)in[3]))
        {
            *out++ = (char)((in[1] - '0') * 64 + (in[2] - '0') * 8 + (in[3] - '0'));
            in += 4;
        }
        else
            *out++ = *in++;
    }
    *out = 0;
}

static int belongs_to_disk(const char *device, const char *disk)
{
    size_t length = strlen(disk);
    if (strncmp(device, disk, length) != 0)
        return 0;
    const char *rest = device + length;
    if (*rest == 0)
        return 1;
    if (*rest == 'p')
        rest++;
    if (!isdigit((unsigned char)*rest))
        return 0;
    while (isdigit((unsigned char)*rest))
        rest++;
    return *rest == 0;
}

LLH_EXPORT void *GetDiskMountPoints(const char *device_path)
{
    mount_points *result = calloc(1, sizeof(mount_points));
    FILE *mounts = fopen("/proc/self/mounts", "r");
    if (!mounts)
        return result;

    char *line = NULL;
    size_t size = 0;
    while (getline(&line, &size, mounts) > 0)
    {
        char device[4096], path[4096];
        if (sscanf(line, "%4095s %4095s", device, path) != 2)
            continue;
        unescape(device);
        unescape(path);
        if (!belongs_to_disk(device, device_path))
            continue;
        result->paths = realloc(result->paths, (result->count + 1) * sizeof(char *));
        result->paths[result->count++] = strdup(path);
    }
    free(line);
    fclose(mounts);
    return result;
}

LLH_EXPORT void FreeDiskMountPoints(void *mount_points_object)
{
    mount_points *points = mount_points_object;
    if (!points)
        return;
    for (unsigned i = 0; i < points->count; i++)
        free(points->paths[i]);
    free(points->paths);
    free(points);
}

LLH_EXPORT uint32_t MountPointCount(void *mount_points_object)
{
    mount_points *points = mount_points_object;
    return points ? points->count : 0;
}

/* The mount point as a UTF-16 string allocated with malloc (.NET frees a returned string). */
LLH_EXPORT char16_t *MountPoint(void *mount_points_object, uint32_t index)
{
    mount_points *points = mount_points_object;
    if (!points || index >= points->count)
        return NULL;
    const unsigned char *in = (const unsigned char *)points->paths[index];
    char16_t *result = malloc((strlen((const char *)in) + 1) * sizeof(char16_t));
    char16_t *out = result;
    while (*in)
    {
        uint32_t c = *in++;
        if (c >= 0xF0 && in[0] && in[1] && in[2])
        {
            c = ((c & 0x07) << 18) | ((in[0] & 0x3F) << 12) | ((in[1] & 0x3F) << 6) | (in[2] & 0x3F);
            in += 3;
            c -= 0x10000;
            *out++ = (char16_t)(0xD800 + (c >> 10));
            *out++ = (char16_t)(0xDC00 + (c & 0x3FF));
            continue;
        }
        if (c >= 0xE0 && in[0] && in[1])
        {
            c = ((c & 0x0F) << 12) | ((in[0] & 0x3F) << 6) | (in[1] & 0x3F);
            in += 2;
        }
        else if (c >= 0xC0 && in[0])
        {
            c = ((c & 0x1F) << 6) | (in[0] & 0x3F);
            in += 1;
        }
        *out++ = (char16_t)c;
    }
    *out = 0;
    return result;
}
