/* Stand-in for LLHelpers.dll: the scan graph behind GUILib.ScanGraph. A graph keeps the read times of the blocks
   it is given; every blocks_in_bar of them make a bar (one pixel column, as high as the slowest block's time on a
   0-500 ms scale, coloured by that time: green, yellow, orange, red; a sample's background value tints it blue), and
   DoAllJobs draws the queued bars into each graph's 32-bit premultiplied ARGB pixel buffer inside its plot area.
   A column maps back to its bar's first LBA and slowest time. It also keeps the time the simulated disks last became
   ready (GetLastWaitReadyTimeDelta). */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "llhelpers.h"

#define MARGIN_LEFT 40
#define MARGIN_TOP 8
#define MARGIN_RIGHT 8
#define MARGIN_BOTTOM 16
#define SCALE_MS 500
#define MAX_GRAPHS 16

struct bar
{
    int64_t lba;
    int time_ms, background, samples;
};

struct graph
{
    int width, height, blocks_in_bar, dirty;
    uint32_t *pixels;
    struct bar *bars;
    int bar_count, bar_capacity;
    int64_t lba;
    int open_bar; /* the last bar still takes samples */
    char separator[8];
};

static struct graph *graphs[MAX_GRAPHS];
static pthread_mutex_t graph_lock = PTHREAD_MUTEX_INITIALIZER;
static int64_t last_ready_ms;

static int64_t now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (int64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

void llh_device_ready(void)
{
    last_ready_ms = now_ms();
}

LLH_EXPORT int64_t GetLastWaitReadyTimeDelta(void)
{
    return last_ready_ms ? now_ms() - last_ready_ms : 0;
}

static void plot_area(struct graph *g, int *x, int *y, int *w, int *h)
{
    *x = g->width > MARGIN_LEFT + MARGIN_RIGHT ? MARGIN_LEFT : 0;
    *y = g->height > MARGIN_TOP + MARGIN_BOTTOM ? MARGIN_TOP : 0;
    *w = g->width - *x - (*x ? MARGIN_RIGHT : 0);
    *h = g->height - *y - (*y ? MARGIN_BOTTOM : 0);
}

static uint32_t colour(const struct bar *b)
{
    uint32_t c = b->time_ms < 50 ? 0xFF00C000 : b->time_ms < 150 ? 0xFFE0E000 : b->time_ms < SCALE_MS ? 0xFFFF8000 : 0xFFFF0000;
    return b->background ? (c & 0xFFFFFF00) | 0xC0 : c;
}

/* Background white, plot area light grey with its axes, then one column a bar (the latest bars when they overflow). */
static void draw(struct graph *g)
{
    int px, py, pw, ph;
    plot_area(g, &px, &py, &pw, &ph);
    for (int i = 0; i < g->width * g->height; i++)
        g->pixels[i] = 0xFFFFFFFF;
    for (int y = py; y < py + ph; y++)
        for (int x = px; x < px + pw; x++)
            g->pixels[y * g->width + x] = y == py + ph - 1 || x == px ? 0xFF000000 : 0xFFF0F0F0;
    int first = g->bar_count > pw - 1 ? g->bar_count - (pw - 1) : 0;
    for (int i = first; i < g->bar_count; i++)
    {
        const struct bar *b = &g->bars[i];
        if (b->samples == 0)
            continue;
        int height = (int)((int64_t)(b->time_ms > SCALE_MS ? SCALE_MS : b->time_ms) * (ph - 1) / SCALE_MS);
        if (height < 1)
            height = 1;
        int x = px + 1 + (i - first);
        for (int y = py + ph - 1 - height; y < py + ph - 1; y++)
            g->pixels[y * g->width + x] = colour(b);
    }
    g->dirty = 0;
}

static struct bar *new_bar(struct graph *g)
{
    if (g->bar_count == g->bar_capacity)
    {
        g->bar_capacity = g->bar_capacity ? g->bar_capacity * 2 : 256;
        g->bars = realloc(g->bars, sizeof *g->bars * (size_t)g->bar_capacity);
    }
    struct bar *b = &g->bars[g->bar_count++];
    memset(b, 0, sizeof *b);
    b->lba = g->lba;
    g->open_bar = 1;
    return b;
}

static struct graph *lookup(void *handle)
{
    for (int i = 0; i < MAX_GRAPHS; i++)
        if (graphs[i] && graphs[i] == handle)
            return graphs[i];
    return NULL;
}

static void allocate(struct graph *g, int width, int height)
{
    g->width = width > 1 ? width : 1;
    g->height = height > 1 ? height : 1;
    free(g->pixels);
    g->pixels = calloc((size_t)g->width * (size_t)g->height, 4);
    draw(g);
}

LLH_EXPORT void *CreateQuickGraph(int width, int height, int blocks_in_bar)
{
    struct graph *g = calloc(1, sizeof *g);
    g->blocks_in_bar = blocks_in_bar > 0 ? blocks_in_bar : 1;
    strcpy(g->separator, ",");
    allocate(g, width, height);
    pthread_mutex_lock(&graph_lock);
    for (int i = 0; i < MAX_GRAPHS; i++)
        if (!graphs[i])
        {
            graphs[i] = g;
            pthread_mutex_unlock(&graph_lock);
            return g;
        }
    pthread_mutex_unlock(&graph_lock);
    free(g->pixels);
    free(g);
    return NULL;
}

LLH_EXPORT void DeleteQuickGraph(void *handle)
{
    pthread_mutex_lock(&graph_lock);
    for (int i = 0; i < MAX_GRAPHS; i++)
        if (graphs[i] && graphs[i] == handle)
        {
            free(graphs[i]->pixels);
            free(graphs[i]->bars);
            free(graphs[i]);
            graphs[i] = NULL;
        }
    pthread_mutex_unlock(&graph_lock);
}

/* The thousands separator of the axis labels (kept; the stand-in draws no text). */
LLH_EXPORT void SetNumberGroupSeparator(void *handle, const char *separator)
{
    pthread_mutex_lock(&graph_lock);
    struct graph *g = lookup(handle);
    if (g && separator)
        strncpy(g->separator, separator, sizeof g->separator - 1);
    pthread_mutex_unlock(&graph_lock);
}

LLH_EXPORT void *GetBitmapPointer(void *handle, int *width, int *height)
{
    pthread_mutex_lock(&graph_lock);
    struct graph *g = lookup(handle);
    *width = g ? g->width : 0;
    *height = g ? g->height : 0;
    void *pixels = g ? g->pixels : NULL;
    pthread_mutex_unlock(&graph_lock);
    return pixels;
}

LLH_EXPORT void ResizeQuickGraph(void *handle, int width, int height, int *final_width, int *final_height)
{
    pthread_mutex_lock(&graph_lock);
    struct graph *g = lookup(handle);
    if (g)
        allocate(g, width, height);
    *final_width = g ? g->width : 0;
    *final_height = g ? g->height : 0;
    pthread_mutex_unlock(&graph_lock);
}

LLH_EXPORT void GetGraphDrawingRect(void *handle, int *x, int *y, int *width, int *height)
{
    pthread_mutex_lock(&graph_lock);
    struct graph *g = lookup(handle);
    *x = *y = *width = *height = 0;
    if (g)
        plot_area(g, x, y, width, height);
    pthread_mutex_unlock(&graph_lock);
}

/* The bar drawn in column x: its first LBA and its slowest read time; -1 and -90 where there is none. */
LLH_EXPORT void GetDataFromX(void *handle, int x, int64_t *lba, int *time_ms)
{
    pthread_mutex_lock(&graph_lock);
    struct graph *g = lookup(handle);
    *lba = -1;
    *time_ms = -90;
    if (g)
    {
        int px, py, pw, ph;
        plot_area(g, &px, &py, &pw, &ph);
        int first = g->bar_count > pw - 1 ? g->bar_count - (pw - 1) : 0;
        int i = first + x - px - 1;
        if (x > px && i < g->bar_count && g->bars[i].samples)
        {
            *lba = g->bars[i].lba;
            *time_ms = g->bars[i].time_ms;
        }
    }
    pthread_mutex_unlock(&graph_lock);
}

LLH_EXPORT void OnNewData(void *handle, int time_ms, int background)
{
    pthread_mutex_lock(&graph_lock);
    struct graph *g = lookup(handle);
    if (g)
    {
        struct bar *b = g->open_bar && g->bar_count ? &g->bars[g->bar_count - 1] : new_bar(g);
        if (time_ms > b->time_ms || b->samples == 0)
            b->time_ms = time_ms;
        b->background |= background;
        if (++b->samples == g->blocks_in_bar)
            g->open_bar = 0;
        g->dirty = 1;
    }
    pthread_mutex_unlock(&graph_lock);
}

/* The position of the next samples; with makeIndent the current bar ends and an empty column marks the jump. */
LLH_EXPORT void ChangeLBA(void *handle, int64_t lba, int make_indent)
{
    pthread_mutex_lock(&graph_lock);
    struct graph *g = lookup(handle);
    if (g)
    {
        g->lba = lba;
        if (make_indent)
        {
            new_bar(g);
            g->open_bar = 0;
            g->dirty = 1;
        }
        else if (g->open_bar && g->bar_count && g->bars[g->bar_count - 1].samples == 0)
            g->bars[g->bar_count - 1].lba = lba;
    }
    pthread_mutex_unlock(&graph_lock);
}

LLH_EXPORT void StopGraph(void *handle)
{
    pthread_mutex_lock(&graph_lock);
    struct graph *g = lookup(handle);
    if (g)
    {
        g->open_bar = 0;
        g->dirty = 1;
    }
    pthread_mutex_unlock(&graph_lock);
}

LLH_EXPORT void DoAllJobs(void)
{
    pthread_mutex_lock(&graph_lock);
    for (int i = 0; i < MAX_GRAPHS; i++)
        if (graphs[i] && graphs[i]->dirty)
            draw(graphs[i]);
    pthread_mutex_unlock(&graph_lock);
}
