/*
 * Stand-in for the Windows screen and input device on Linux (not Windows itself).
 * Built as user32.dll.so and gdi32.dll.so beside the .NET assemblies, it exports exactly the
 * user32/gdi32 functions that the program's GdiScreenCapture and HostInputReceiver import:
 * one primary monitor of 960x540 at (0,0), a second monitor of 1280x720 on its left, a picture
 * that changes a little at each capture (a moving block), real copy/scale into the caller's bitmap,
 * and SendInput, which records what it is given. FenlaviaStub_TakeSentInputs reads that record back.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>

#define SCREEN_W 960
#define SCREEN_H 540
#define LEFT_MONITOR_W 1280
#define LEFT_MONITOR_H 720
#define BLOCK 32
#define BLOCK_STEP 8

enum { SM_CXSCREEN = 0, SM_CYSCREEN = 1, SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77,
       SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79 };
enum { TAG_DC = 0x4443, TAG_BITMAP = 0x424d };

/* The screen's device context: GetDC(NULL) hands out this one value, which gdi32 knows. */
#define SCREEN_DC ((void *)(uintptr_t)0x5C5C)

typedef struct { int tag; int width, height; uint32_t *pixels; } Bitmap;
typedef struct { int tag; Bitmap *selected; int stretch_mode; } MemoryDc;

typedef struct {
    uint32_t size; int32_t width, height; uint16_t planes, bit_count;
    uint32_t compression, size_image; int32_t x_ppm, y_ppm; uint32_t clr_used, clr_important;
} BitmapInfoHeader;

typedef struct { int32_t dx, dy; uint32_t mouse_data, flags, time; uintptr_t extra; } MouseInput;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KeybdInput;
typedef struct { uint32_t type; union { MouseInput mi; KeybdInput ki; } u; } Input;

/* What a test reads back of each SendInput entry. */
typedef struct { uint32_t type; int32_t dx, dy; uint32_t mouse_data, flags; uint16_t vk; } SentInput;

static uint32_t capture_count;
static SentInput sent[256];
static int sent_count;
static pthread_mutex_t sent_lock = PTHREAD_MUTEX_INITIALIZER;

int GetSystemMetrics(int index)
{
    switch (index) {
    case SM_CXSCREEN: return SCREEN_W;
    case SM_CYSCREEN: return SCREEN_H;
    case SM_XVIRTUALSCREEN: return -LEFT_MONITOR_W;
    case SM_YVIRTUALSCREEN: return 0;
    case SM_CXVIRTUALSCREEN: return LEFT_MONITOR_W + SCREEN_W;
    case SM_CYVIRTUALSCREEN: return LEFT_MONITOR_H;
    default: return 0;
    }
}

void *GetDC(void *hwnd) { return hwnd == NULL ? SCREEN_DC : NULL; }

int ReleaseDC(void *hwnd, void *hdc) { (void)hwnd; return hdc == SCREEN_DC; }

void *CreateCompatibleDC(void *hdc)
{
    (void)hdc;
    MemoryDc *dc = calloc(1, sizeof *dc);
    if (dc) dc->tag = TAG_DC;
    return dc;
}

void *CreateCompatibleBitmap(void *hdc, int width, int height)
{
    (void)hdc;
    if (width <= 0 || height <= 0) return NULL;
    Bitmap *bmp = calloc(1, sizeof *bmp);
    if (!bmp) return NULL;
    bmp->tag = TAG_BITMAP;
    bmp->width = width;
    bmp->height = height;
    bmp->pixels = calloc((size_t)width * height, 4);
    if (!bmp->pixels) { free(bmp); return NULL; }
    return bmp;
}

static MemoryDc *as_dc(void *h) { return h && h != SCREEN_DC && ((MemoryDc *)h)->tag == TAG_DC ? h : NULL; }
static Bitmap *as_bitmap(void *h) { return h && h != SCREEN_DC && ((Bitmap *)h)->tag == TAG_BITMAP ? h : NULL; }

void *SelectObject(void *hdc, void *obj)
{
    MemoryDc *dc = as_dc(hdc);
    if (!dc) return NULL;
    Bitmap *previous = dc->selected;
    dc->selected = as_bitmap(obj);
    return previous;
}

int SetStretchBltMode(void *hdc, int mode)
{
    MemoryDc *dc = as_dc(hdc);
    if (!dc) return 0;
    int previous = dc->stretch_mode ? dc->stretch_mode : 1;
    dc->stretch_mode = mode;
    return previous;
}

/* Screen pixel (BGRA) at one capture: a gradient with a block that moves on each capture. */
static uint32_t screen_pixel(int x, int y, uint32_t frame)
{
    int bx = (int)(frame * BLOCK_STEP % (SCREEN_W - BLOCK));
    int by = SCREEN_H / 2 - BLOCK / 2;
    if (x >= bx && x < bx + BLOCK && y >= by && y < by + BLOCK)
        return 0xFFF0F0F0u;
    uint32_t b = (uint32_t)(x * 255 / SCREEN_W), g = (uint32_t)(y * 255 / SCREEN_H), r = 128;
    return 0xFF000000u | r << 16 | g << 8 | b;
}

/* Copies and scales (nearest sample) a rectangle of the screen into the bitmap selected in dest. */
int StretchBlt(void *dest, int xd, int yd, int wd, int hd, void *src, int xs, int ys, int ws, int hs, uint32_t rop)
{
    (void)rop;
    MemoryDc *dc = as_dc(dest);
    if (!dc || !dc->selected || src != SCREEN_DC || wd <= 0 || hd <= 0 || ws <= 0 || hs <= 0) return 0;
    Bitmap *bmp = dc->selected;
    uint32_t frame = __atomic_fetch_add(&capture_count, 1, __ATOMIC_RELAXED);
    for (int j = 0; j < hd; j++) {
        int ty = yd + j;
        if (ty < 0 || ty >= bmp->height) continue;
        int sy = ys + (int)((int64_t)j * hs / hd);
        for (int i = 0; i < wd; i++) {
            int tx = xd + i;
            if (tx < 0 || tx >= bmp->width) continue;
            int sx = xs + (int)((int64_t)i * ws / wd);
            int on_screen = sx >= 0 && sx < SCREEN_W && sy >= 0 && sy < SCREEN_H;
            bmp->pixels[(size_t)ty * bmp->width + tx] = on_screen ? screen_pixel(sx, sy, frame) : 0xFF000000u;
        }
    }
    return 1;
}

/* 32-bit BI_RGB only: copies scan lines out, top-down for a negative height, else bottom-up. */
int GetDIBits(void *hdc, void *hbm, uint32_t start, uint32_t lines, void *bits, BitmapInfoHeader *info, uint32_t usage)
{
    (void)hdc; (void)usage;
    Bitmap *bmp = as_bitmap(hbm);
    if (!bmp || !bits || !info || info->bit_count != 32 || info->compression != 0) return 0;
    if (info->width != bmp->width || abs(info->height) != bmp->height) return 0;
    int top_down = info->height < 0;
    uint32_t copied = 0;
    for (uint32_t line = start; line < start + lines && line < (uint32_t)bmp->height; line++, copied++) {
        uint32_t row = top_down ? line : (uint32_t)bmp->height - 1 - line;
        memcpy((uint8_t *)bits + (size_t)(line - start) * bmp->width * 4,
               bmp->pixels + (size_t)row * bmp->width, (size_t)bmp->width * 4);
    }
    return (int)copied;
}

int DeleteObject(void *obj)
{
    Bitmap *bmp = as_bitmap(obj);
    if (!bmp) return 0;
    bmp->tag = 0;
    free(bmp->pixels);
    free(bmp);
    return 1;
}

int DeleteDC(void *hdc)
{
    MemoryDc *dc = as_dc(hdc);
    if (!dc) return 0;
    dc->tag = 0;
    free(dc);
    return 1;
}

uint32_t SendInput(uint32_t count, const Input *inputs, int size)
{
    if (size != (int)sizeof(Input)) return 0;
    pthread_mutex_lock(&sent_lock);
    for (uint32_t i = 0; i < count && sent_count < (int)(sizeof sent / sizeof sent[0]); i++) {
        const Input *in = &inputs[i];
        SentInput *rec = &sent[sent_count++];
        memset(rec, 0, sizeof *rec);
        rec->type = in->type;
        if (in->type == 0) {
            rec->dx = in->u.mi.dx;
            rec->dy = in->u.mi.dy;
            rec->mouse_data = in->u.mi.mouse_data;
            rec->flags = in->u.mi.flags;
        } else {
            rec->vk = in->u.ki.vk;
            rec->flags = in->u.ki.flags;
        }
    }
    pthread_mutex_unlock(&sent_lock);
    return count;
}

/* Moves what SendInput recorded (oldest first, at most max) into out and forgets it. */
int FenlaviaStub_TakeSentInputs(SentInput *out, int max)
{
    pthread_mutex_lock(&sent_lock);
    int n = sent_count < max ? sent_count : max;
    memcpy(out, sent, (size_t)n * sizeof *out);
    memmove(sent, sent + n, (size_t)(sent_count - n) * sizeof *sent);
    sent_count -= n;
    pthread_mutex_unlock(&sent_lock);
    return n;
}
