/* Stand-in for the native gifwrapper library that valrolia.GifNative binds (not in the project, no
 * registry serves it), written on Debian's giflib: an animated GIF file from RGBA frames. */
#include <gif_lib.h>
#include <stdbool.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    GifFileType *gif;
    int width, height, delay, bit_depth;
    bool dither;
} gif_handle;

void *Gif_Create(const char *filename, int width, int height, int delay, int bitDepth, bool dither) {
    int error;
    GifFileType *gif = EGifOpenFileName(filename, false, &error);
    if (!gif) return NULL;
    EGifSetGifVersion(gif, true);
    if (EGifPutScreenDesc(gif, width, height, 8, 0, NULL) == GIF_ERROR) {
        EGifCloseFile(gif, &error);
        return NULL;
    }
    /* NETSCAPE2.0 application extension: loop forever */
    unsigned char loop[3] = {1, 0, 0};
    EGifPutExtensionLeader(gif, APPLICATION_EXT_FUNC_CODE);
    EGifPutExtensionBlock(gif, 11, "NETSCAPE2.0");
    EGifPutExtensionBlock(gif, 3, loop);
    EGifPutExtensionTrailer(gif);

    gif_handle *h = calloc(1, sizeof *h);
    h->gif = gif;
    h->width = width;
    h->height = height;
    h->delay = delay;
    h->bit_depth = bitDepth;
    h->dither = dither;
    return h;
}

static int nearest(const GifColorType *map, int count, int r, int g, int b) {
    int best = 0, best_dist = 1 << 30;
    for (int i = 0; i < count; i++) {
        int dr = map[i].Red - r, dg = map[i].Green - g, db = map[i].Blue - b;
        int dist = dr * dr + dg * dg + db * db;
        if (dist < best_dist) { best_dist = dist; best = i; }
    }
    return best;
}

/* giflib's quantizer keeps 5 bits a channel: set each palette entry to the mean of its pixels */
static void refine_palette(const unsigned char *rgba, size_t n, const GifByteType *pixels, GifColorType *map, int count) {
    long sum[256][3] = {{0}}, num[256] = {0};
    for (size_t i = 0; i < n; i++) {
        num[pixels[i]]++;
        for (int k = 0; k < 3; k++) sum[pixels[i]][k] += rgba[i * 4 + k];
    }
    for (int c = 0; c < count; c++)
        if (num[c]) {
            map[c].Red = (GifByteType)((sum[c][0] + num[c] / 2) / num[c]);
            map[c].Green = (GifByteType)((sum[c][1] + num[c] / 2) / num[c]);
            map[c].Blue = (GifByteType)((sum[c][2] + num[c] / 2) / num[c]);
        }
}

static int clamp255(int v) { return v < 0 ? 0 : v > 255 ? 255 : v; }

/* Floyd-Steinberg error diffusion onto the quantizer's palette */
static void dither_frame(const unsigned char *rgba, int width, int height, const GifColorType *map, int count,
                         GifByteType *out) {
    int *err = calloc((size_t)width * height * 3, sizeof *err);
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++) {
            int p = y * width + x, c[3];
            for (int k = 0; k < 3; k++) c[k] = clamp255(rgba[p * 4 + k] + err[p * 3 + k] / 16);
            int idx = nearest(map, count, c[0], c[1], c[2]);
            out[p] = (GifByteType)idx;
            int e[3] = {c[0] - map[idx].Red, c[1] - map[idx].Green, c[2] - map[idx].Blue};
            for (int k = 0; k < 3; k++) {
                if (x + 1 < width) err[(p + 1) * 3 + k] += e[k] * 7;
                if (y + 1 < height) {
                    if (x > 0) err[(p + width - 1) * 3 + k] += e[k] * 3;
                    err[(p + width) * 3 + k] += e[k] * 5;
                    if (x + 1 < width) err[(p + width + 1) * 3 + k] += e[k];
                }
            }
        }
    free(err);
}

bool Gif_WriteFrame(void *handle, const unsigned char *rgba, int width, int height, int delay, int bitDepth, bool dither) {
    gif_handle *h = handle;
    if (!h || !rgba || width <= 0 || height <= 0 || bitDepth < 1 || bitDepth > 8) return false;
    size_t n = (size_t)width * height;
    GifByteType *r = malloc(n), *g = malloc(n), *b = malloc(n), *pixels = malloc(n);
    for (size_t i = 0; i < n; i++) { r[i] = rgba[i * 4]; g[i] = rgba[i * 4 + 1]; b[i] = rgba[i * 4 + 2]; }

    int count = 1 << bitDepth;
    GifColorType colors[256];
    memset(colors, 0, sizeof colors);
    bool ok = GifQuantizeBuffer(width, height, &count, r, g, b, pixels, colors) == GIF_OK;
    if (ok) refine_palette(rgba, n, pixels, colors, count);
    if (ok && dither) dither_frame(rgba, width, height, colors, count, pixels);

    ColorMapObject *map = ok ? GifMakeMapObject(1 << bitDepth, colors) : NULL;
    if (map) {
        GraphicsControlBlock gcb = {DISPOSAL_UNSPECIFIED, false, delay > 0 ? delay : h->delay, NO_TRANSPARENT_COLOR};
        GifByteType ext[4];
        EGifGCBToExtension(&gcb, ext);
        ok = EGifPutExtension(h->gif, GRAPHICS_EXT_FUNC_CODE, 4, ext) == GIF_OK &&
             EGifPutImageDesc(h->gif, 0, 0, width, height, false, map) == GIF_OK;
        for (int y = 0; ok && y < height; y++)
            ok = EGifPutLine(h->gif, pixels + (size_t)y * width, width) == GIF_OK;
        GifFreeMapObject(map);
    } else ok = false;

    free(r); free(g); free(b); free(pixels);
    return ok;
}

void Gif_Close(void *handle) {
    gif_handle *h = handle;
    if (!h) return;
    int error;
    EGifCloseFile(h->gif, &error);
    free(h);
}
