/* Stand-in for the native camera runtime (PylonC_v5_2.dll): pixel types, the one conversion
 * routine, the image format and device pixel format converters, image files (BMP, RAW and AVI
 * written by hand; TIFF, JPEG and PNG through libtiff, libjpeg and libpng) and image windows.
 * The image windows are a stand-in too: they keep their place, state and a converted copy of
 * the image, but nothing is drawn. */
#define _GNU_SOURCE
#include "pylonc.h"
#include <math.h>
#include <setjmp.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <jpeglib.h>
#include <png.h>
#include <tiffio.h>

/* ---- pixel types: every EPylonPixelType code and name ---- */
static const struct { int32_t code; const char *name; } g_pix[] = {
    { 0x01080001, "Mono8" }, { 0x01080002, "Mono8signed" }, { 0x01100003, "Mono10" },
    { 0x010C0004, "Mono10packed" }, { 0x010A0046, "Mono10p" }, { 0x01100005, "Mono12" },
    { 0x010C0006, "Mono12packed" }, { 0x010C0047, "Mono12p" }, { 0x01100007, "Mono16" },
    { 0x01080008, "BayerGR8" }, { 0x01080009, "BayerRG8" }, { 0x0108000A, "BayerGB8" },
    { 0x0108000B, "BayerBG8" }, { 0x0110000C, "BayerGR10" }, { 0x0110000D, "BayerRG10" },
    { 0x0110000E, "BayerGB10" }, { 0x0110000F, "BayerBG10" }, { 0x01100010, "BayerGR12" },
    { 0x01100011, "BayerRG12" }, { 0x01100012, "BayerGB12" }, { 0x01100013, "BayerBG12" },
    { 0x02180014, "RGB8packed" }, { 0x02180015, "BGR8packed" }, { 0x02200016, "RGBA8packed" },
    { 0x02200017, "BGRA8packed" }, { 0x02300018, "RGB10packed" }, { 0x02300019, "BGR10packed" },
    { 0x0230001A, "RGB12packed" }, { 0x0230001B, "BGR12packed" }, { 0x02300033, "RGB16packed" },
    { 0x0220001C, "BGR10V1packed" }, { 0x0220001D, "BGR10V2packed" }, { 0x020C001E, "YUV411packed" },
    { 0x0210001F, "YUV422packed" }, { 0x02180020, "YUV444packed" }, { 0x02180021, "RGB8planar" },
    { 0x02300022, "RGB10planar" }, { 0x02300023, "RGB12planar" }, { 0x02300024, "RGB16planar" },
    { 0x02100032, "YUV422_YUYV_Packed" }, { (int32_t)0x82180044, "YUV444planar" },
    { 0x02100042, "YUV422planar" }, { 0x020C0040, "YUV420planar" },
    { 0x02100113, "YCbCr422_8_YY_CbCr_Semiplanar" }, { 0x020C0112, "YCbCr420_8_YY_CbCr_Semiplanar" },
    { 0x010C002A, "BayerGR12Packed" }, { 0x010C002B, "BayerRG12Packed" },
    { 0x010C002C, "BayerGB12Packed" }, { 0x010C002D, "BayerBG12Packed" },
    { 0x010A0056, "BayerGR10p" }, { 0x010A0058, "BayerRG10p" }, { 0x010A0054, "BayerGB10p" },
    { 0x010A0052, "BayerBG10p" }, { 0x010C0057, "BayerGR12p" }, { 0x010C0059, "BayerRG12p" },
    { 0x010C0055, "BayerGB12p" }, { 0x010C0053, "BayerBG12p" }, { 0x0110002E, "BayerGR16" },
    { 0x0110002F, "BayerRG16" }, { 0x01100030, "BayerGB16" }, { 0x01100031, "BayerBG16" },
    { 0x02240034, "RGB12V1packed" }, { (int32_t)0x81300100, "Double" },
};
#define NPIX (int)(sizeof g_pix / sizeof g_pix[0])

static int pix_index(int32_t type)
{
    for (int i = 0; i < NPIX; i++)
        if (g_pix[i].code == type)
            return i;
    return -1;
}

int pix_known(int32_t type) { return pix_index(type) >= 0; }
int pix_bits(int32_t type) { return (type >> 16) & 0xFF; }

const char *pix_name(int32_t type)
{
    int i = pix_index(type);
    return i < 0 ? "Undefined" : g_pix[i].name;
}

int pix_is_mono(int32_t type) { return pix_known(type) && !strncmp(pix_name(type), "Mono", 4); }
int pix_is_bayer(int32_t type) { return pix_known(type) && !strncmp(pix_name(type), "Bayer", 5); }

int32_t pix_from_name(const char *name)
{
    for (int i = 0; name && i < NPIX; i++)
        if (!strcasecmp(g_pix[i].name, name))
            return g_pix[i].code;
    return -1;
}

/* bytes of one line without padding */
static size_t line_bytes(int32_t type, uint32_t w)
{
    return ((size_t)w * pix_bits(type) + 7) / 8;
}

size_t pix_image_size(int32_t type, uint32_t w, uint32_t h, size_t padx)
{
    return (line_bytes(type, w) + padx) * h;
}

/* pixel type in messages: name and code */
#define PTF "%s (0x%08X)"
#define PTA(t) pix_name(t), (unsigned)(t)

static int32_t known(int32_t type)
{
    return pix_known(type) ? 0 : py_fail(PYE_ARG, "Pixel type 0x%08X is not a known pixel type", (unsigned)type);
}

API PylonBitsPerPixel(int32_t type, int32_t *out)
{
    ENTER();
    int32_t rc = known(type);
    if (!rc)
        *out = pix_bits(type);
    RETURN(rc);
}

API PylonIsMono(int32_t type, uint8_t *out)
{
    ENTER();
    int32_t rc = known(type);
    if (!rc)
        *out = (uint8_t)pix_is_mono(type);
    RETURN(rc);
}

API PylonIsBayer(int32_t type, uint8_t *out)
{
    ENTER();
    int32_t rc = known(type);
    if (!rc)
        *out = (uint8_t)pix_is_bayer(type);
    RETURN(rc);
}

API PylonPixelTypeFromString(const char *s, int32_t *out)
{
    ENTER();
    *out = pix_from_name(s);
    RETURN(0);
}

/* ---- the one conversion routine ---- */
static int src_ok(int32_t t)
{
    return t == PIX_MONO8 || t == PIX_MONO12 || t == PIX_MONO12P || t == PIX_BAYERRG8 ||
           t == PIX_RGB8 || t == PIX_BGR8 || t == PIX_BGRA8 || t == PIX_YUV422;
}

static int out_bpp(int32_t t) /* bytes per output pixel, 0 when not an output type */
{
    return t == PIX_MONO8 ? 1 : t == PIX_RGB8 || t == PIX_BGR8 ? 3 : t == PIX_BGRA8 ? 4 : 0;
}

static uint8_t clamp8(double v)
{
    long r = lround(v);
    return r < 0 ? 0 : r > 255 ? 255 : (uint8_t)r;
}

static void gray(uint8_t *rgb, unsigned v)
{
    rgb[0] = rgb[1] = rgb[2] = v > 255 ? 255 : (uint8_t)v;
}

/* decodes line y (in memory order) of a source image into RGB triplets */
static void decode(const uint8_t *img, size_t stride, int32_t t, uint32_t w, uint32_t h, uint32_t y,
                   uint8_t *rgb)
{
    const uint8_t *s = img + y * stride;
    for (uint32_t x = 0; x < w; x++, rgb += 3) {
        const uint8_t *p;
        switch (t) {
        case PIX_MONO8:
            gray(rgb, s[x]);
            break;
        case PIX_MONO12:
            gray(rgb, (s[2 * x] | s[2 * x + 1] << 8) >> 4);
            break;
        case PIX_MONO12P: /* 2 pixels in 3 bytes, LSB first */
            p = s + 3 * (x / 2);
            gray(rgb, (x & 1 ? p[1] >> 4 | p[2] << 4 : p[0] | (p[1] & 15) << 8) >> 4);
            break;
        case PIX_BAYERRG8: { /* R G / G B cells, every pixel of a cell gets the cell's colour */
            uint32_t x0 = x & ~1u, y0 = y & ~1u, x1 = x0 + 1 < w ? x0 + 1 : x0, y1 = y0 + 1 < h ? y0 + 1 : y0;
            const uint8_t *r0 = img + y0 * stride, *r1 = img + y1 * stride;
            rgb[0] = r0[x0];
            rgb[1] = (uint8_t)((r0[x1] + r1[x0]) / 2);
            rgb[2] = r1[x1];
            break;
        }
        case PIX_RGB8:
            memcpy(rgb, s + 3 * x, 3);
            break;
        case PIX_BGR8:
        case PIX_BGRA8:
            p = s + (t == PIX_BGR8 ? 3 : 4) * x;
            rgb[0] = p[2], rgb[1] = p[1], rgb[2] = p[0];
            break;
        case PIX_YUV422: { /* U0 Y0 V0 Y1, BT.601 */
            p = s + 4 * (x / 2);
            double Y = p[1 + 2 * (x & 1)], U = p[0] - 128.0, V = (x & 1) || x + 1 < w ? p[2] - 128.0 : 0;
            rgb[0] = clamp8(Y + 1.402 * V);
            rgb[1] = clamp8(Y - 0.344136 * U - 0.714136 * V);
            rgb[2] = clamp8(Y + 1.772 * U);
            break;
        }
        }
    }
}

static void encode(const uint8_t *rgb, uint32_t w, int32_t t, uint8_t *d)
{
    for (uint32_t x = 0; x < w; x++, rgb += 3) {
        if (t == PIX_MONO8) {
            *d++ = (uint8_t)((299 * rgb[0] + 587 * rgb[1] + 114 * rgb[2] + 500) / 1000);
        } else if (t == PIX_RGB8) {
            memcpy(d, rgb, 3);
            d += 3;
        } else {
            *d++ = rgb[2], *d++ = rgb[1], *d++ = rgb[0];
            if (t == PIX_BGRA8)
                *d++ = 255;
        }
    }
}

int32_t img_convert(const uint8_t *src, size_t srcsize, int32_t srctype, uint32_t w, uint32_t h,
                    size_t srcpad, int srcbottomup, uint8_t *dst, size_t dstsize, int32_t dsttype,
                    size_t dstpad, int dstbottomup)
{
    if (!src_ok(srctype) || !out_bpp(dsttype))
        return py_fail(PYE_UNSUPPORTED, "Converting pixel type " PTF " to " PTF " is not supported",
                       PTA(srctype), PTA(dsttype));
    size_t stride = line_bytes(srctype, w) + srcpad, dline = (size_t)w * out_bpp(dsttype) + dstpad;
    if (!src || srcsize < stride * h)
        return py_fail(PYE_ARG, "The source buffer of %zu bytes is smaller than the %zu bytes of a %ux%u "
                       PTF " image", src ? srcsize : 0, stride * h, w, h, PTA(srctype));
    if (!dst || dstsize < dline * h)
        return py_fail(PYE_TOO_SMALL, "The target buffer of %zu bytes is too small, the %ux%u " PTF
                       " image needs %zu", dst ? dstsize : 0, w, h, PTA(dsttype), dline * h);
    uint8_t *rgb = malloc(3 * (size_t)w + 1);
    for (uint32_t y = 0; y < h; y++) {
        uint8_t *d = dst + y * dline;
        decode(src, stride, srctype, w, h, !srcbottomup != !dstbottomup ? h - 1 - y : y, rgb);
        encode(rgb, w, dsttype, d);
        memset(d + dline - dstpad, 0, dstpad);
    }
    free(rgb);
    return 0;
}

/* ---- objects of this file: converters and writers, freed at the last terminate ---- */
typedef struct iobj { struct iobj *next; int kind; } iobj_t;
static iobj_t *g_objs;

static void *obj_new(size_t size, int kind)
{
    iobj_t *o = calloc(1, size);
    o->kind = kind;
    o->next = g_objs;
    g_objs = o;
    reg_add(o, kind);
    return o;
}

static void avi_close(void *a);
enum { IF_PIX, IF_PAD, IF_ORIENT, IF_N };
typedef struct ifc { iobj_t o; nodemap_t *map; slot_t st[IF_N]; } ifc_t;

static void obj_free(void *p)
{
    iobj_t *o = p;
    for (iobj_t **pp = &g_objs; *pp; pp = &(*pp)->next)
        if (*pp == o) {
            *pp = o->next;
            break;
        }
    if (o->kind == K_IFC)
        nm_free(((ifc_t *)o)->map);
    if (o->kind == K_AVI)
        avi_close(o);
    reg_del(o);
    free(o);
}

/* ---- image format converter ---- */
static const fdef_t g_ifc_defs[IF_N] = {
    FEAT("OutputPixelFormat", NT_ENUM, -1, .flags = AM_RW | F_PIXENUM,
         .ents = "Mono8|RGB8packed|BGR8packed|BGRA8packed", .tip = "Pixel format of the converted images"),
    FEAT("OutputPaddingX", NT_INT, -1, .flags = AM_RW, .max = 65535, .inc = 1,
         .tip = "Bytes appended to each line of the converted images"),
    FEAT("OutputOrientation", NT_ENUM, -1, .flags = AM_RW, .ents = "TopDown|BottomUp",
         .tip = "Line order of the converted images"),
};

static int64_t ifc_val(ifc_t *c, int fid)
{
    int64_t v;
    nm_get_int(c->map, fid, &v);
    return v;
}

API PylonImageFormatConverterCreate(void **out)
{
    ENTER_INIT();
    ifc_t *c = obj_new(sizeof *c, K_IFC);
    nm_init_store(g_ifc_defs, IF_N, c->st, NULL);
    c->map = nm_new(g_ifc_defs, IF_N, c->st, NULL, c, NULL);
    *out = c;
    RETURN(0);
}

#define IFC(h) ifc_t *c; int32_t rc = reg_get(h, K_IFC, &c); if (rc) RETURN(rc)

API PylonImageFormatConverterDestroy(void *h)
{
    ENTER_INIT();
    IFC(h);
    obj_free(c);
    RETURN(0);
}

API PylonImageFormatConverterGetNodeMap(void *h, void **out)
{
    ENTER_INIT();
    IFC(h);
    *out = c->map;
    RETURN(0);
}

API PylonImageFormatConverterSetOutputPixelFormat(void *h, int32_t type)
{
    ENTER_INIT();
    IFC(h);
    RETURN(nm_set_enum(c->map, IF_PIX, type));
}

API PylonImageFormatConverterGetOutputPixelFormat(void *h, int32_t *out)
{
    ENTER_INIT();
    IFC(h);
    *out = (int32_t)ifc_val(c, IF_PIX);
    RETURN(0);
}

API PylonImageFormatConverterSetOutputPaddingX(void *h, size_t pad)
{
    ENTER_INIT();
    IFC(h);
    RETURN(nm_set_int(c->map, IF_PAD, pad > INT64_MAX ? -1 : (int64_t)pad, 0));
}

API PylonImageFormatConverterGetOutputPaddingX(void *h, size_t *out)
{
    ENTER_INIT();
    IFC(h);
    *out = (size_t)ifc_val(c, IF_PAD);
    RETURN(0);
}

API PylonImageFormatConverterGetBufferSizeForConversion(void *h, int32_t type, uint32_t w, uint32_t hgt,
                                                        size_t *out)
{
    ENTER_INIT();
    IFC(h);
    if (!src_ok(type))
        RETURN(py_fail(PYE_UNSUPPORTED, "Converting pixel type " PTF " is not supported", PTA(type)));
    *out = ((size_t)w * out_bpp((int32_t)ifc_val(c, IF_PIX)) + (size_t)ifc_val(c, IF_PAD)) * hgt;
    RETURN(0);
}

API PylonImageFormatConverterConvert(void *h, void *dst, size_t dstsize, const void *src, size_t srcsize,
                                     int32_t type, uint32_t w, uint32_t hgt, size_t srcpad, int32_t orient)
{
    ENTER_INIT();
    IFC(h);
    RETURN(img_convert(src, srcsize, type, w, hgt, srcpad, orient == 1, dst, dstsize,
                       (int32_t)ifc_val(c, IF_PIX), (size_t)ifc_val(c, IF_PAD), ifc_val(c, IF_ORIENT) == 1));
}

/* ---- device pixel format converter ---- */
typedef struct pfc { iobj_t o; int32_t src, out; uint32_t w, h; size_t pad; } pfc_t;

#define PFC(h) pfc_t *c; int32_t rc = reg_get(h, K_PFC, &c); if (rc) RETURN(rc)

API PylonPixelFormatConverterCreate(void *hdev, int32_t align, void **out)
{
    ENTER_INIT();
    int32_t type;
    uint32_t w, h;
    int32_t rc = dev_get_format(hdev, &type, &w, &h);
    if (!rc && !src_ok(type))
        rc = py_fail(PYE_UNSUPPORTED, "Converting pixel type " PTF " is not supported", PTA(type));
    if (rc)
        RETURN(rc);
    pfc_t *c = obj_new(sizeof *c, K_PFC);
    c->src = type;
    c->out = pix_is_mono(type) ? PIX_MONO8 : PIX_BGR8;
    c->w = w;
    c->h = h;
    size_t line = (size_t)w * out_bpp(c->out);
    c->pad = align ? ((line + 3) & ~(size_t)3) - line : 0;
    *out = c;
    RETURN(0);
}

static size_t pfc_size(pfc_t *c)
{
    return ((size_t)c->w * out_bpp(c->out) + c->pad) * c->h;
}

API PylonPixelFormatConverterGetOutputBufferSize(void *h, size_t *out)
{
    ENTER_INIT();
    PFC(h);
    *out = pfc_size(c);
    RETURN(0);
}

API PylonPixelFormatConverterGetDestinationBufferSize(void *h, uint32_t *out)
{
    ENTER_INIT();
    PFC(h);
    *out = (uint32_t)pfc_size(c);
    RETURN(0);
}

API PylonPixelFormatConverterConvert(void *h, void *dst, size_t dstsize, const void *src, size_t srcsize)
{
    ENTER_INIT();
    PFC(h);
    RETURN(img_convert(src, srcsize, c->src, c->w, c->h, 0, 0, dst, dstsize, c->out, c->pad, 0));
}

API PylonPixelFormatConverterDestroy(void *h)
{
    ENTER_INIT();
    PFC(h);
    obj_free(c);
    RETURN(0);
}

/* ---- little-endian fields and the BITMAPINFOHEADER shared by BMP and AVI ---- */
static void le16(uint8_t *p, unsigned v) { p[0] = (uint8_t)v, p[1] = (uint8_t)(v >> 8); }
static void le32(uint8_t *p, uint32_t v) { le16(p, v & 0xFFFF), le16(p + 2, v >> 16); }
static uint32_t rd16(const uint8_t *p) { return p[0] | p[1] << 8; }
static uint32_t rd32(const uint8_t *p) { return rd16(p) | rd16(p + 2) << 16; }

static void put_bih(uint8_t *p, uint32_t w, uint32_t h, int bits, uint32_t size)
{
    memset(p, 0, 40);
    le32(p, 40);
    le32(p + 4, w);
    le32(p + 8, h);       /* positive: bottom-up */
    le16(p + 12, 1);
    le16(p + 14, bits);
    le32(p + 20, size);
    le32(p + 24, 2835);   /* 72 dpi */
    le32(p + 28, 2835);
    le32(p + 32, bits == 8 ? 256 : 0);
}

static int32_t io_fail(const char *what, const char *fn)
{
    return py_fail(PYE_IO, "Cannot %s file '%s'", what, fn);
}

/* ---- image files ---- */
enum { FF_BMP, FF_TIFF, FF_JPEG, FF_PNG, FF_RAW };

/* px: bottom-up lines of stride bytes, gray with a palette or BGR */
static int32_t save_bmp(const char *fn, const uint8_t *px, int ch, uint32_t w, uint32_t h, size_t stride)
{
    uint8_t hd[54 + 1024];
    uint32_t off = 54 + (ch == 1 ? 1024 : 0);
    memset(hd, 0, 14);
    memcpy(hd, "BM", 2);
    le32(hd + 2, off + (uint32_t)(stride * h));
    le32(hd + 10, off);
    put_bih(hd + 14, w, h, ch * 8, (uint32_t)(stride * h));
    for (int i = 0; i < 256; i++)
        hd[54 + 4 * i] = hd[55 + 4 * i] = hd[56 + 4 * i] = (uint8_t)i, hd[57 + 4 * i] = 0;
    FILE *f = fopen(fn, "wb");
    if (!f)
        return io_fail("write", fn);
    int ok = fwrite(hd, 1, off, f) == off && fwrite(px, 1, stride * h, f) == stride * h;
    return fclose(f) || !ok ? io_fail("write", fn) : 0;
}

static int32_t save_tiff(const char *fn, const uint8_t *px, int ch, uint32_t w, uint32_t h)
{
    TIFF *t = TIFFOpen(fn, "w");
    if (!t)
        return io_fail("write", fn);
    TIFFSetField(t, TIFFTAG_IMAGEWIDTH, w);
    TIFFSetField(t, TIFFTAG_IMAGELENGTH, h);
    TIFFSetField(t, TIFFTAG_BITSPERSAMPLE, 8);
    TIFFSetField(t, TIFFTAG_SAMPLESPERPIXEL, ch);
    TIFFSetField(t, TIFFTAG_PHOTOMETRIC, ch == 1 ? PHOTOMETRIC_MINISBLACK : PHOTOMETRIC_RGB);
    TIFFSetField(t, TIFFTAG_PLANARCONFIG, PLANARCONFIG_CONTIG);
    TIFFSetField(t, TIFFTAG_ROWSPERSTRIP, h);
    int ok = 1;
    for (uint32_t y = 0; ok && y < h; y++)
        ok = TIFFWriteScanline(t, (void *)(px + (size_t)y * w * ch), y, 0) >= 0;
    TIFFClose(t);
    return ok ? 0 : io_fail("write", fn);
}

struct jerr { struct jpeg_error_mgr m; jmp_buf jb; };
static void jpeg_exit(j_common_ptr c) { longjmp(((struct jerr *)c->err)->jb, 1); }

static int32_t save_jpeg(const char *fn, uint8_t *px, int ch, uint32_t w, uint32_t h, int q)
{
    FILE *f = fopen(fn, "wb");
    if (!f)
        return io_fail("write", fn);
    struct jpeg_compress_struct c;
    struct jerr e;
    c.err = jpeg_std_error(&e.m);
    e.m.error_exit = jpeg_exit;
    if (setjmp(e.jb)) {
        jpeg_destroy_compress(&c);
        fclose(f);
        return io_fail("write", fn);
    }
    jpeg_create_compress(&c);
    jpeg_stdio_dest(&c, f);
    c.image_width = w;
    c.image_height = h;
    c.input_components = ch;
    c.in_color_space = ch == 1 ? JCS_GRAYSCALE : JCS_RGB;
    jpeg_set_defaults(&c);
    jpeg_set_quality(&c, q, TRUE);
    jpeg_start_compress(&c, TRUE);
    while (c.next_scanline < h) {
        JSAMPROW row = px + (size_t)c.next_scanline * w * ch;
        jpeg_write_scanlines(&c, &row, 1);
    }
    jpeg_finish_compress(&c);
    jpeg_destroy_compress(&c);
    return fclose(f) ? io_fail("write", fn) : 0;
}

static int32_t save_png(const char *fn, const uint8_t *px, int ch, uint32_t w, uint32_t h)
{
    png_image im;
    memset(&im, 0, sizeof im);
    im.version = PNG_IMAGE_VERSION;
    im.width = w;
    im.height = h;
    im.format = ch == 1 ? PNG_FORMAT_GRAY : PNG_FORMAT_RGB;
    if (!png_image_write_to_file(&im, fn, 0, px, 0, NULL))
        return py_fail(PYE_IO, "Cannot write file '%s': %s", fn, im.message);
    return 0;
}

/* the bytes as given without padding, 16-bit containers big-endian */
static int32_t save_raw(const char *fn, const uint8_t *buf, int32_t type, uint32_t w, uint32_t h, size_t pad)
{
    int bits = pix_bits(type);
    int swap = (bits == 16 && (pix_is_mono(type) || pix_is_bayer(type))) || bits == 48;
    size_t line = line_bytes(type, w);
    uint8_t *tmp = malloc(line + 1);
    FILE *f = fopen(fn, "wb");
    if (!f)
        return free(tmp), io_fail("write", fn);
    int ok = 1;
    for (uint32_t y = 0; y < h; y++) {
        memcpy(tmp, buf + (line + pad) * y, line);
        for (size_t i = 0; swap && i + 1 < line; i += 2) {
            uint8_t b = tmp[i];
            tmp[i] = tmp[i + 1], tmp[i + 1] = b;
        }
        ok &= fwrite(tmp, 1, line, f) == line;
    }
    free(tmp);
    return fclose(f) || !ok ? io_fail("write", fn) : 0;
}

API PylonImagePersistenceSave(int32_t fmt, const char *fn, const void *buf, size_t size, int32_t type,
                              uint32_t w, uint32_t h, size_t pad, int32_t orient, const int32_t *opts)
{
    ENTER_INIT();
    if (fmt < FF_BMP || fmt > FF_RAW)
        RETURN(py_fail(PYE_UNSUPPORTED, "Image file format %d is not supported", fmt));
    int q = opts ? *opts : 90;
    int32_t rc = known(type);
    if (!rc && fmt == FF_JPEG && (q < 0 || q > 100))
        rc = py_fail(PYE_RANGE, "JPEG quality %d is out of range [0, 100]", q);
    if (rc)
        RETURN(rc);
    if (fmt == FF_RAW) {
        if (!buf || size < pix_image_size(type, w, h, pad))
            RETURN(py_fail(PYE_ARG, "The buffer of %zu bytes is smaller than the %zu bytes of a %ux%u " PTF
                           " image", buf ? size : 0, pix_image_size(type, w, h, pad), w, h, PTA(type)));
        RETURN(save_raw(fn, buf, type, w, h, pad));
    }
    int ch = pix_is_mono(type) ? 1 : 3;
    size_t line = (size_t)w * ch, stride = fmt == FF_BMP ? (line + 3) & ~(size_t)3 : line;
    uint8_t *px = malloc(stride * h + 1);
    int32_t out = ch == 1 ? PIX_MONO8 : fmt == FF_BMP ? PIX_BGR8 : PIX_RGB8;
    rc = img_convert(buf, size, type, w, h, pad, orient == 1, px, stride * h, out, stride - line, fmt == FF_BMP);
    if (!rc)
        rc = fmt == FF_BMP ? save_bmp(fn, px, ch, w, h, stride) : fmt == FF_TIFF ? save_tiff(fn, px, ch, w, h)
           : fmt == FF_JPEG ? save_jpeg(fn, px, ch, w, h, q) : save_png(fn, px, ch, w, h);
    free(px);
    RETURN(rc);
}

/* a loaded image: top-down, gray (ch 1) or RGB (ch 3), no padding */
typedef struct raster { uint8_t *px; uint32_t w, h; int ch; } raster_t;

static int32_t bad_file(const char *fn)
{
    return py_fail(PYE_UNSUPPORTED, "File '%s' holds no image of a supported format", fn);
}

static int32_t load_bmp(FILE *f, const char *fn, raster_t *r)
{
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    uint8_t *b = n > 54 ? malloc(n) : NULL;
    rewind(f);
    if (!b || fread(b, 1, n, f) != (size_t)n)
        return free(b), bad_file(fn);
    uint32_t off = rd32(b + 10), bisize = rd32(b + 14), w = rd32(b + 18), bits = rd16(b + 28);
    int32_t sh = (int32_t)rd32(b + 22);
    uint32_t h = sh < 0 ? -(uint32_t)sh : (uint32_t)sh, npal = rd32(b + 46) ? rd32(b + 46) : 256;
    size_t stride = ((size_t)w * bits + 31) / 32 * 4;
    const uint8_t *pal = b + 14 + bisize;
    if ((bits != 8 && bits != 24) || rd32(b + 30) || bisize < 40 || !w || !h || w > 65535 || h > 65535 ||
        (uint64_t)off + stride * h > (uint64_t)n || npal > 256 || (bits == 8 && 14 + (uint64_t)bisize + 4 * npal > off))
        return free(b), bad_file(fn);
    r->ch = 3;
    if (bits == 8) {
        r->ch = 1;
        for (uint32_t i = 0; i < npal; i++)
            if (pal[4 * i] != pal[4 * i + 1] || pal[4 * i] != pal[4 * i + 2])
                r->ch = 3;
    }
    r->w = w, r->h = h;
    r->px = malloc((size_t)w * h * r->ch + 1);
    uint8_t *d = r->px;
    for (uint32_t y = 0; y < h; y++) {
        const uint8_t *s = b + off + stride * (sh > 0 ? h - 1 - y : y);
        for (uint32_t x = 0; x < w; x++) {
            const uint8_t *c = bits == 8 ? pal + 4 * (s[x] < npal ? s[x] : 0) : s + 3 * x;
            *d++ = c[2];
            if (r->ch == 3)
                *d++ = c[1], *d++ = c[0];
        }
    }
    free(b);
    return 0;
}

static int32_t load_tiff(const char *fn, raster_t *r)
{
    TIFF *t = TIFFOpen(fn, "r");
    uint16_t photo = 0;
    if (!t)
        return bad_file(fn);
    TIFFGetField(t, TIFFTAG_IMAGEWIDTH, &r->w);
    TIFFGetField(t, TIFFTAG_IMAGELENGTH, &r->h);
    TIFFGetField(t, TIFFTAG_PHOTOMETRIC, &photo);
    r->ch = photo == PHOTOMETRIC_MINISBLACK || photo == PHOTOMETRIC_MINISWHITE ? 1 : 3;
    uint32_t *rgba = _TIFFmalloc((tmsize_t)r->w * r->h * 4 + 4);
    int ok = rgba && TIFFReadRGBAImageOriented(t, r->w, r->h, rgba, ORIENTATION_TOPLEFT, 0);
    TIFFClose(t);
    if (ok) {
        uint8_t *d = r->px = malloc((size_t)r->w * r->h * r->ch + 1);
        for (size_t i = 0; i < (size_t)r->w * r->h; i++) {
            *d++ = (uint8_t)TIFFGetR(rgba[i]);
            if (r->ch == 3)
                *d++ = (uint8_t)TIFFGetG(rgba[i]), *d++ = (uint8_t)TIFFGetB(rgba[i]);
        }
    }
    _TIFFfree(rgba);
    return ok ? 0 : bad_file(fn);
}

static int32_t load_jpeg(FILE *f, const char *fn, raster_t *r)
{
    struct jpeg_decompress_struct c;
    struct jerr e;
    c.err = jpeg_std_error(&e.m);
    e.m.error_exit = jpeg_exit;
    if (setjmp(e.jb)) {
        jpeg_destroy_decompress(&c);
        return bad_file(fn);
    }
    jpeg_create_decompress(&c);
    jpeg_stdio_src(&c, f);
    jpeg_read_header(&c, TRUE);
    c.out_color_space = c.jpeg_color_space == JCS_GRAYSCALE ? JCS_GRAYSCALE : JCS_RGB;
    jpeg_start_decompress(&c);
    r->w = c.output_width, r->h = c.output_height, r->ch = c.output_components;
    r->px = malloc((size_t)r->w * r->h * r->ch + 1);
    while (c.output_scanline < r->h) {
        JSAMPROW row = r->px + (size_t)c.output_scanline * r->w * r->ch;
        jpeg_read_scanlines(&c, &row, 1);
    }
    jpeg_finish_decompress(&c);
    jpeg_destroy_decompress(&c);
    return 0;
}

static int32_t load_png(FILE *f, const char *fn, raster_t *r)
{
    png_image im;
    memset(&im, 0, sizeof im);
    im.version = PNG_IMAGE_VERSION;
    if (!png_image_begin_read_from_stdio(&im, f))
        return bad_file(fn);
    r->ch = im.format & PNG_FORMAT_FLAG_COLOR ? 3 : 1;
    im.format = r->ch == 3 ? PNG_FORMAT_RGB : PNG_FORMAT_GRAY;
    r->w = im.width, r->h = im.height;
    r->px = calloc(PNG_IMAGE_SIZE(im) + 1, 1);
    if (!png_image_finish_read(&im, NULL, r->px, 0, NULL))
        return bad_file(fn);
    return 0;
}

static int32_t load_file(const char *fn, raster_t *r)
{
    FILE *f = fopen(fn, "rb");
    if (!f)
        return py_fail(PYE_IO, "Cannot open file '%s'", fn);
    uint8_t m[4] = { 0 };
    size_t n = fread(m, 1, 4, f);
    rewind(f);
    int32_t rc;
    if (n >= 2 && m[0] == 'B' && m[1] == 'M')
        rc = load_bmp(f, fn, r);
    else if (n == 4 && (!memcmp(m, "II*\0", 4) || !memcmp(m, "MM\0*", 4)))
        rc = load_tiff(fn, r);
    else if (n >= 2 && m[0] == 0xFF && m[1] == 0xD8)
        rc = load_jpeg(f, fn, r);
    else if (n == 4 && !memcmp(m, "\x89PNG", 4))
        rc = load_png(f, fn, r);
    else
        rc = bad_file(fn);
    fclose(f);
    return rc;
}

API PylonImagePersistenceLoad(const char *fn, void *buf, size_t *psize, int32_t *ptype, uint32_t *pw,
                              uint32_t *ph, size_t *ppad, int32_t *porient)
{
    ENTER_INIT();
    raster_t r = { 0 };
    int32_t rc = load_file(fn, &r);
    if (!rc) {
        size_t need = (size_t)r.w * r.h * r.ch, cap = buf ? *psize : 0;
        *psize = need;
        *ptype = r.ch == 1 ? PIX_MONO8 : PIX_RGB8;
        *pw = r.w, *ph = r.h, *ppad = 0, *porient = 0;
        if (cap < need)
            rc = py_fail(PYE_TOO_SMALL, "The buffer of %zu bytes is too small, the image of '%s' needs %zu",
                         cap, fn, need);
        else
            memcpy(buf, r.px, need);
    }
    free(r.px);
    RETURN(rc);
}

/* ---- AVI writer: uncompressed bottom-up 24-bit DIB frames ---- */
typedef struct aviopts {
    void *hParentWindow;
    uint8_t showDialog, userDialogReturnOk;
    int32_t autoKeyFrameInsertionRate;
    uint32_t fccType, fccHandler, dwKeyFrameEvery, dwQuality, dwBytesPerSecond, dwFlags;
    void *lpFormat;
    uint32_t cbFormat;
    void *lpParms;
    uint32_t cbParms;
    uint32_t dwInterleaveEvery;
} aviopts_t;

typedef struct avi {
    iobj_t o;
    FILE *f;
    char *fn;
    uint32_t w, h, stride, count, cap;
    int32_t rate;              /* auto key frame insertion rate */
    double fps;
    uint8_t *flags;            /* idx1 flags of each frame */
} avi_t;

#define FCC(s) ((uint32_t)(s)[0] | (uint32_t)(s)[1] << 8 | (uint32_t)(s)[2] << 16 | (uint32_t)(s)[3] << 24)
#define AVI_HDR 224            /* bytes before the first frame chunk */

static int avi_header(avi_t *a)
{
    uint8_t b[AVI_HDR] = { 0 };
    uint32_t fs = a->stride * a->h, movi = 4 + a->count * (8 + fs);
    static const struct { int at; const char *cc; } tags[] = {
        { 0, "RIFF" }, { 8, "AVI " }, { 12, "LIST" }, { 20, "hdrl" }, { 24, "avih" }, { 88, "LIST" },
        { 96, "strl" }, { 100, "strh" }, { 108, "vids" }, { 112, "DIB " }, { 164, "strf" },
        { 212, "LIST" }, { 220, "movi" } };
    for (size_t i = 0; i < sizeof tags / sizeof tags[0]; i++)
        memcpy(b + tags[i].at, tags[i].cc, 4);
    le32(b + 4, AVI_HDR - 8 + movi - 4 + 8 + 16 * a->count);
    le32(b + 16, 192);                                /* hdrl */
    le32(b + 28, 56);                                 /* avih */
    le32(b + 32, (uint32_t)lround(1e6 / a->fps));
    le32(b + 36, (uint32_t)lround(fs * a->fps));
    le32(b + 44, 0x10);                               /* AVIF_HASINDEX */
    le32(b + 48, a->count);
    le32(b + 56, 1);
    le32(b + 60, fs);
    le32(b + 64, a->w);
    le32(b + 68, a->h);
    le32(b + 92, 116);                                /* strl */
    le32(b + 104, 56);                                /* strh */
    le32(b + 128, 1000);                              /* scale */
    le32(b + 132, (uint32_t)lround(a->fps * 1000));   /* rate */
    le32(b + 140, a->count);
    le32(b + 144, fs);
    le32(b + 148, 0xFFFFFFFF);                        /* default quality */
    le32(b + 152, fs);
    le16(b + 160, a->w);
    le16(b + 162, a->h);
    le32(b + 168, 40);                                /* strf */
    put_bih(b + 172, a->w, a->h, 24, fs);
    le32(b + 216, movi);
    return fseek(a->f, 0, SEEK_SET) == 0 && fwrite(b, 1, AVI_HDR, a->f) == AVI_HDR;
}

/* writes the index, patches the headers and closes the file */
static void avi_close(void *p)
{
    avi_t *a = p;
    if (!a->f)
        return;
    uint32_t fs = a->stride * a->h;
    uint8_t e[16];
    fseek(a->f, 0, SEEK_END);
    memcpy(e, "idx1", 4);
    le32(e + 4, 16 * a->count);
    fwrite(e, 1, 8, a->f);
    for (uint32_t i = 0; i < a->count; i++) {
        memcpy(e, "00db", 4);
        le32(e + 4, a->flags[i]);
        le32(e + 8, 4 + i * (8 + fs));
        le32(e + 12, fs);
        fwrite(e, 1, 16, a->f);
    }
    avi_header(a);
    fclose(a->f);
    a->f = NULL;
    free(a->flags);
    a->flags = NULL;
    a->cap = 0;
}

#define AVI(h) avi_t *a; int32_t rc = reg_get(h, K_AVI, &a); if (rc) RETURN(rc)

API PylonAviWriterCreate(void **out)
{
    ENTER_INIT();
    *out = obj_new(sizeof(avi_t), K_AVI);
    RETURN(0);
}

API PylonAviWriterDestroy(void *h)
{
    ENTER_INIT();
    AVI(h);
    obj_free(a);
    RETURN(0);
}

API PylonAviWriterOpen(void *h, const char *fn, double fps, int32_t type, uint32_t w, uint32_t hgt,
                       int32_t orient, aviopts_t *o)
{
    ENTER_INIT();
    AVI(h);
    if (a->f)
        RETURN(py_fail(PYE_ORDER, "The AVI writer is already open"));
    if (!(fps > 0) || !w || !hgt || w > 0xFFFF || hgt > 0xFFFF)
        RETURN(py_fail(PYE_RANGE, "%g frames per second at %ux%u is out of range", fps, w, hgt));
    if (!src_ok(type))
        RETURN(py_fail(PYE_UNSUPPORTED, "Converting pixel type " PTF " is not supported", PTA(type)));
    if (o && o->fccHandler && o->fccHandler != FCC("DIB "))
        RETURN(py_fail(PYE_UNSUPPORTED, "Codec '%.4s' is not available, only uncompressed 'DIB '",
                       (const char *)&o->fccHandler));
    a->f = fopen(fn, "w+b");
    if (!a->f)
        RETURN(io_fail("create", fn));
    a->w = w, a->h = hgt, a->fps = fps, a->count = 0;
    a->stride = (w * 3 + 3) & ~3u;
    a->rate = o ? o->autoKeyFrameInsertionRate : 0;
    if (!avi_header(a)) {
        fclose(a->f);
        a->f = NULL;
        RETURN(io_fail("write", fn));
    }
    if (o) {
        o->fccType = FCC("vids");
        o->fccHandler = FCC("DIB ");
        o->userDialogReturnOk = o->showDialog;
    }
    (void)orient;
    RETURN(0);
}

API PylonAviWriterClose(void *h)
{
    ENTER_INIT();
    AVI(h);
    avi_close(a);
    RETURN(0);
}

API PylonAviWriterIsOpen(void *h, uint8_t *out)
{
    ENTER_INIT();
    AVI(h);
    *out = a->f != NULL;
    RETURN(0);
}

API PylonAviWriterCanAddWithoutConversion(void *h, int32_t type, uint32_t w, uint32_t hgt, size_t pad,
                                          int32_t orient, uint8_t *out)
{
    ENTER_INIT();
    AVI(h);
    *out = type == PIX_BGR8 && orient == 1 && a->f && w == a->w && hgt == a->h && ((size_t)w * 3 + pad) % 4 == 0;
    RETURN(0);
}

API PylonAviWriterAdd(void *h, const void *buf, size_t size, int32_t type, uint32_t w, uint32_t hgt,
                      size_t pad, int32_t orient, int32_t keysel)
{
    ENTER_INIT();
    AVI(h);
    if (!a->f)
        RETURN(py_fail(PYE_ORDER, "The AVI writer is not open"));
    if (w != a->w || hgt != a->h)
        RETURN(py_fail(PYE_ARG, "The image of %ux%u differs from the %ux%u the AVI writer was opened with",
                       w, hgt, a->w, a->h));
    if (keysel < 0 || keysel > 2)
        RETURN(py_fail(PYE_ARG, "Key frame selection %d is unknown", keysel));
    uint32_t fs = a->stride * a->h;
    uint8_t *frame = malloc(8 + (size_t)fs);
    memcpy(frame, "00db", 4);
    le32(frame + 4, fs);
    rc = img_convert(buf, size, type, w, hgt, pad, orient == 1, frame + 8, fs, PIX_BGR8, a->stride - 3 * w, 1);
    if (!rc && fwrite(frame, 1, 8 + (size_t)fs, a->f) != 8 + (size_t)fs)
        rc = py_fail(PYE_IO, "Cannot write a frame to the AVI file");
    free(frame);
    if (rc)
        RETURN(rc);
    if (a->count == a->cap)
        a->flags = realloc(a->flags, a->cap = a->cap ? 2 * a->cap : 64);
    int key = keysel == 1 || (keysel == 2 && (a->rate <= 1 || a->count % a->rate == 0));
    a->flags[a->count++] = key ? 0x10 : 0;           /* AVIIF_KEYFRAME */
    RETURN(0);
}

API PylonAviWriterGetImageDataBytesWritten(void *h, size_t *out)
{
    ENTER_INIT();
    AVI(h);
    *out = (size_t)a->count * a->stride * a->h;
    RETURN(0);
}

API PylonAviWriterGetCountOfAddedImages(void *h, size_t *out)
{
    ENTER_INIT();
    AVI(h);
    *out = a->count;
    RETURN(0);
}

/* ---- image windows: state and a BGRA copy of the image, nothing is drawn ---- */
#define NWIN 32
static struct win {
    int exists, shown;
    uint8_t *img;              /* BGRA8packed, top-down */
    uint32_t iw, ih;
} g_win[NWIN];

static int32_t win_get(size_t i, struct win **out, int must_exist)
{
    *out = &g_win[i < NWIN ? i : 0];
    if (i >= NWIN)
        return py_fail(PYE_RANGE, "Image window index %zu is out of range [0, %d]", i, NWIN - 1);
    if (must_exist && !g_win[i].exists)
        return py_fail(PYE_ORDER, "Image window %zu has not been created", i);
    return 0;
}

API PylonImageWindowCreate(size_t i, int32_t x, int32_t y, int32_t cx, int32_t cy)
{
    ENTER_INIT();
    struct win *w;
    int32_t rc = win_get(i, &w, 0);
    if (!rc && w->exists)
        rc = py_fail(PYE_ORDER, "Image window %zu already exists", i);
    if (!rc && ((cx <= 0 && cx != INT32_MIN) || (cy <= 0 && cy != INT32_MIN)))
        rc = py_fail(PYE_RANGE, "Image window size %dx%d is out of range", cx, cy);
    if (!rc)
        w->exists = 1;
    RETURN(rc);
}

static int32_t win_set(struct win *w, const void *buf, size_t size, int32_t type, uint32_t iw, uint32_t ih,
                       size_t pad, int32_t orient)
{
    uint8_t *img = malloc((size_t)iw * ih * 4 + 1);
    int32_t rc = img_convert(buf, size, type, iw, ih, pad, orient == 1, img, (size_t)iw * ih * 4, PIX_BGRA8, 0, 0);
    if (rc)
        return free(img), rc;
    free(w->img);
    w->img = img, w->iw = iw, w->ih = ih;
    return 0;
}

API PylonImageWindowSetImage(size_t i, const void *buf, size_t size, int32_t type, uint32_t iw, uint32_t ih,
                             size_t pad, int32_t orient)
{
    ENTER_INIT();
    struct win *w;
    int32_t rc = win_get(i, &w, 1);
    RETURN(rc ? rc : win_set(w, buf, size, type, iw, ih, pad, orient));
}

API PylonImageWindowDisplayImage(size_t i, const void *buf, size_t size, int32_t type, uint32_t iw, uint32_t ih,
                                 size_t pad, int32_t orient)
{
    ENTER_INIT();
    struct win *w;
    int32_t rc = win_get(i, &w, 1);
    if (!rc)
        rc = win_set(w, buf, size, type, iw, ih, pad, orient);
    if (!rc)
        w->shown = 1;
    RETURN(rc);
}

static int32_t win_show(size_t i, int32_t show)
{
    struct win *w;
    int32_t rc = win_get(i, &w, 1);
    if (!rc && (show < 0 || show > 11))
        rc = py_fail(PYE_ARG, "Show command %d for image window %zu is unknown", show, i);
    if (!rc)
        w->shown = show != 0;
    return rc;
}

API PylonImageWindowShow(size_t i, int32_t show)
{
    ENTER_INIT();
    RETURN(win_show(i, show));
}

API PylonImageWindowHide(size_t i)
{
    ENTER_INIT();
    RETURN(win_show(i, 0));
}

API PylonImageWindowGetWindowHandle(size_t i, void **out)
{
    ENTER_INIT();
    struct win *w;
    int32_t rc = win_get(i, &w, 1);
    if (!rc)
        *out = w;
    RETURN(rc);
}

API PylonImageWindowClose(size_t i)
{
    ENTER_INIT();
    struct win *w;
    int32_t rc = win_get(i, &w, 1);
    if (!rc) {
        free(w->img);
        memset(w, 0, sizeof *w);
    }
    RETURN(rc);
}

void img_free_all(void)
{
    while (g_objs)
        obj_free(g_objs);
    for (int i = 0; i < NWIN; i++) {
        free(g_win[i].img);
        memset(&g_win[i], 0, sizeof g_win[i]);
    }
}
