/* Stand-in for the native camera runtime (PylonC_v5_2.dll): grabbing from the simulated
 * cameras. The frames a camera computes from its settings, single-frame grabs, the stream
 * grabber with its buffer queues, the event grabber and event adapter, and the chunk parser.
 * Frames are made synchronously, when a buffer is queued or a trigger arrives. */
#define _GNU_SOURCE
#include "pylonc.h"
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct grabresult {
    void *Context, *hBuffer, *pBuffer;
    int32_t Status;
    uint32_t FrameNr;
    int32_t PayloadType, PixelType;
    int64_t TimeStamp;
    int32_t SizeX, SizeY, OffsetX, OffsetY, PaddingX, PaddingY;
    int64_t PayloadSize;
    uint32_t ErrorCode;
    uint64_t BlockID;
} grabresult_t;
enum { ST_GRABBED = 2, ST_CANCELED, ST_FAILED };

#define MAXBUF 256
typedef struct grabber {
    pdev_t *dev;
    int state;                            /* 0 closed, 1 open, 2 prepared */
    nodemap_t *map;
    slot_t st[3];
    wobj_t *wait;
    sbuf_t *bufs[MAXBUF];
    int nbufs;
    sbuf_t *in[MAXBUF];                   /* queued buffers, oldest first */
    int nin;
    grabresult_t out[MAXBUF];             /* results waiting, oldest first */
    int nout;
} grabber_t;
enum { SG_MAXNUM, SG_MAXSIZE, SG_COUNT };

#define EVSIZE 576
typedef struct evgrabber {
    pdev_t *dev;
    int open, overrun;
    nodemap_t *map;
    slot_t st[1];
    wobj_t *wait;
    uint8_t (*msgs)[EVSIZE];
    int nmsg;
} evgrabber_t;
typedef struct { uint8_t buf[EVSIZE]; uint32_t ErrorCode; } evresult_t;

typedef struct chparser {
    pdev_t *dev;
    const uint8_t *p;
    size_t len, crcpos;
    int attached, has[3];
    int64_t val[3];
} chparser_t;
static chparser_t *g_parsers[64];
static void *g_adapters[64];
static const size_t g_chunklen[3] = { 8, 8, 4 };
static const uint32_t g_chunkid[3] = { CHUNKID_TS, CHUNKID_FC, CHUNKID_CRC };

static const fdef_t g_sgdefs[3] = {
    FEAT("MaxNumBuffer", NT_INT, -1, .flags = AM_RW, .min = 1, .max = MAXBUF, .def = 16, .tip = "Most buffers that can be registered."),
    FEAT("MaxBufferSize", NT_INT, -1, .flags = AM_RW, .min = 1, .max = 1 << 30, .def = 1, .tip = "Largest buffer that can be registered."),
    FEAT("Statistic_Total_Buffer_Count", NT_INT, -1, .flags = AM_RO | F_CUSTOM, .max = 1e18, .tip = "Frames delivered into buffers."),
};
static const fdef_t g_egdefs[1] = {
    FEAT("NumBuffer", NT_INT, -1, .flags = AM_RW, .min = 1, .max = 256, .def = 20, .tip = "Event messages kept until retrieved."),
};

static void put32(uint8_t *p, uint32_t v)
{
    for (int i = 0; i < 4; i++)
        p[i] = (uint8_t)(v >> (24 - 8 * i));
}

static void put64(uint8_t *p, uint64_t v)
{
    put32(p, (uint32_t)(v >> 32));
    put32(p + 4, (uint32_t)v);
}

static uint64_t get64(const uint8_t *p)
{
    uint64_t v = 0;
    for (int i = 0; i < 8; i++)
        v = v << 8 | p[i];
    return v;
}

static uint16_t crc16(const uint8_t *p, size_t n)
{
    uint16_t crc = 0xFFFF;
    while (n--) {
        crc ^= (uint16_t)(*p++ << 8);
        for (int b = 0; b < 8; b++)
            crc = crc & 0x8000 ? (uint16_t)(crc << 1 ^ 0x1021) : (uint16_t)(crc << 1);
    }
    return crc;
}

#define SV(c, f) ((c)->st[f].i[0])

int64_t cam_payload(cam_t *c)
{
    int64_t size = (int64_t)pix_image_size((int32_t)SV(c, CF_PIXFMT), (uint32_t)SV(c, CF_WIDTH), (uint32_t)SV(c, CF_HEIGHT), 0);
    if (SV(c, CF_CHUNKMODE)) {
        size += 8;
        for (int k = 0; k < 3; k++)
            if (c->st[CF_CHUNKEN].i[k])
                size += g_chunklen[k] + 8;
    }
    return size;
}

/* the pixels of one frame: Testimage1 a gradient moving with the frame number, Off a flat
 * level growing with ExposureTime and Gain */
static void render(cam_t *c, uint64_t frame, uint8_t *dst)
{
    int32_t pix = (int32_t)SV(c, CF_PIXFMT);
    int w = (int)SV(c, CF_WIDTH), h = (int)SV(c, CF_HEIGHT), ox = (int)SV(c, CF_OFFX), oy = (int)SV(c, CF_OFFY);
    int flat = SV(c, CF_TESTIMG) == 0;
    double lv = round(c->st[CF_EXP].f[0] * pow(10.0, c->st[CF_GAIN].f[0] / 20.0) / 100.0);
    int level = lv > 255 ? 255 : (int)lv;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
            int sx = x + ox, sy = y + oy, f = (int)(frame & 255);
            int gray = flat ? level : (sx + sy + f) & 255;
            int rgb[3] = { flat ? level : (sx + f) & 255, flat ? level : (sy + f) & 255, gray };
            size_t i = (size_t)y * w + x;
            switch (pix) {
            case PIX_MONO12:
                dst[2 * i] = (uint8_t)(gray << 4);
                dst[2 * i + 1] = (uint8_t)(gray >> 4);
                break;
            case PIX_MONO12P: {
                uint8_t *p = dst + i / 2 * 3;
                int v = gray << 4;
                if (i % 2 == 0) {
                    p[0] = (uint8_t)v;
                    p[1] = (uint8_t)((p[1] & 0xF0) | (v >> 8));
                } else {
                    p[1] = (uint8_t)((p[1] & 0x0F) | ((v & 15) << 4));
                    p[2] = (uint8_t)(v >> 4);
                }
                break;
            }
            case PIX_BAYERRG8:
                dst[i] = (uint8_t)rgb[(x & 1) + (y & 1)];
                break;
            case PIX_RGB8:
            case PIX_BGR8:
                for (int k = 0; k < 3; k++)
                    dst[3 * i + k] = (uint8_t)rgb[pix == PIX_RGB8 ? k : 2 - k];
                break;
            case PIX_YUV422: {
                double yy = 0.299 * rgb[0] + 0.587 * rgb[1] + 0.114 * rgb[2];
                double uv = i % 2 ? 0.5 * rgb[0] - 0.418688 * rgb[1] - 0.081312 * rgb[2]
                                  : -0.168736 * rgb[0] - 0.331264 * rgb[1] + 0.5 * rgb[2];
                dst[2 * i] = (uint8_t)fmin(255, fmax(0, round(uv + 128)));
                dst[2 * i + 1] = (uint8_t)fmin(255, round(yy));
                break;
            }
            default:
                dst[i] = (uint8_t)gray;
            }
        }
}

static void queue_event(cam_t *c, uint64_t frame, uint64_t ts)
{
    evgrabber_t *e = c->evg;
    if (!e || !c->st[CF_EVNOTIF].i[0])
        return;
    if (e->nmsg >= e->st[0].i[0]) {
        e->overrun = 1;
        return;
    }
    uint8_t *m = e->msgs[e->nmsg++];
    memset(m, 0, EVSIZE);
    put32(m, EVENTID_EXPOSUREEND);
    put64(m + 4, frame);
    put64(m + 12, ts);
    wobj_set(e->wait, 1);
}

/* makes the camera's next frame into buf */
static void make_frame(cam_t *c, uint8_t *buf, size_t size, grabresult_t *r)
{
    uint64_t frame = ++c->frames, ts = cam_clock(c);
    int64_t payload = cam_payload(c);
    memset(r, 0, sizeof *r);
    r->FrameNr = (uint32_t)frame;
    r->BlockID = frame;
    r->TimeStamp = (int64_t)ts;
    r->PixelType = (int32_t)SV(c, CF_PIXFMT);
    r->SizeX = (int32_t)SV(c, CF_WIDTH);
    r->SizeY = (int32_t)SV(c, CF_HEIGHT);
    r->OffsetX = (int32_t)SV(c, CF_OFFX);
    r->OffsetY = (int32_t)SV(c, CF_OFFY);
    r->PayloadType = SV(c, CF_CHUNKMODE) ? 3 : 0;
    r->PayloadSize = payload;
    r->pBuffer = buf;
    queue_event(c, frame, ts);
    if ((int64_t)size < payload) {
        r->Status = ST_FAILED;
        r->ErrorCode = (uint32_t)PYE_GRAB_SIZE;
        return;
    }
    r->Status = ST_GRABBED;
    render(c, frame, buf);
    if (!SV(c, CF_CHUNKMODE))
        return;
    size_t pos = pix_image_size(r->PixelType, (uint32_t)r->SizeX, (uint32_t)r->SizeY, 0);
    put32(buf + pos, CHUNKID_IMAGE);
    put32(buf + pos + 4, (uint32_t)pos);
    pos += 8;
    for (int k = 0; k < 3; k++) {
        if (!c->st[CF_CHUNKEN].i[k])
            continue;
        if (k == CHUNK_CRC)
            put32(buf + pos, crc16(buf, pos));
        else
            put64(buf + pos, k == CHUNK_TS ? ts : frame);
        put32(buf + pos + g_chunklen[k], g_chunkid[k]);
        put32(buf + pos + g_chunklen[k] + 4, (uint32_t)g_chunklen[k]);
        pos += g_chunklen[k] + 8;
    }
}

/* fills the oldest queued buffer; 0 when none is queued */
static int fill_one(cam_t *c)
{
    grabber_t *g = c->stg;
    if (!g || !g->nin || g->nout >= MAXBUF)
        return 0;
    sbuf_t *b = g->in[0];
    memmove(g->in, g->in + 1, --g->nin * sizeof *g->in);
    grabresult_t *r = &g->out[g->nout++];
    make_frame(c, b->p, b->size, r);
    r->Context = b->ctx;
    r->hBuffer = b;
    b->queued = 2;
    g->st[SG_COUNT].i[0]++;
    wobj_set(g->wait, 1);
    if (SV(c, CF_ACQMODE) == 0)
        c->acquiring = 0;
    return 1;
}

static int free_run(cam_t *c)
{
    return c->st[CF_TRIGMODE].i[0] == 0; /* TriggerMode of FrameStart */
}

void cam_acq_start(cam_t *c)
{
    c->acquiring = 1;
    while (c->acquiring && free_run(c) && fill_one(c))
        ;
}

void cam_trigger(cam_t *c, int source)
{
    if (c->acquiring && !free_run(c) && c->st[CF_TRIGSRC].i[0] == source)
        fill_one(c);
}

/* ---- single frame ---- */
API PylonDeviceGrabSingleFrame(void *h, size_t channel, void *buf, size_t size, grabresult_t *r, uint8_t *rdy, uint32_t timeout)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = dev_get(h, &d, 1);
    if (!rc && !(d->mode & 2))
        rc = py_fail(PYE_ACCESS, "Grabbing from camera %s needs stream access", d->cam->model);
    if (!rc && channel != 0)
        rc = py_fail(PYE_RANGE, "Camera %s has no stream channel %zu", d->cam->model, channel);
    if (!rc && d->cam->stg)
        rc = py_fail(PYE_ORDER, "Camera %s is grabbing with a stream grabber", d->cam->model);
    if (rc)
        RETURN(rc);
    *rdy = free_run(d->cam);
    if (*rdy) {
        make_frame(d->cam, buf, size, r);
        RETURN(0);
    }
    memset(r, 0, sizeof *r);
    int held = py_unlock_all();
    struct timespec t = { timeout / 1000, (long)(timeout % 1000) * 1000000 };
    nanosleep(&t, NULL);
    py_relock(held - 1);
    return 0;
}

/* ---- stream grabber ---- */
static int sg_access(nodemap_t *m, int fid, int acc)
{
    return fid != SG_COUNT && ((grabber_t *)m->owner)->state != 1 ? AM_RO : acc;
}

static const mapops_t g_sgops = { NULL, sg_access };

API PylonDeviceGetNumStreamGrabberChannels(void *h, size_t *n)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = dev_get(h, &d, 1);
    if (!rc)
        *n = 1;
    RETURN(rc);
}

API PylonDeviceGetStreamGrabber(void *h, size_t index, void **out)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = dev_get(h, &d, 1);
    if (!rc && index != 0)
        rc = py_fail(PYE_RANGE, "Camera %s has no stream channel %zu", d->cam->model, index);
    if (!rc && !(d->mode & 2))
        rc = py_fail(PYE_ACCESS, "Camera %s was opened without stream access", d->cam->model);
    if (rc)
        RETURN(rc);
    if (!d->stgh) {
        grabber_t *g = calloc(1, sizeof *g);
        g->dev = d;
        nm_init_store(g_sgdefs, 3, g->st, NULL);
        g->map = nm_new(g_sgdefs, 3, g->st, &g_sgops, g, NULL);
        g->wait = wobj_new(1);
        reg_add(g, K_STG);
        d->stgh = g;
    }
    *out = d->stgh;
    RETURN(0);
}

/* the grabber of handle h, which must be in state (or any state when state < 0) */
static int32_t sg_get(void *h, int state, grabber_t **g)
{
    static const char *names[] = { "closed", "open", "prepared" };
    int32_t rc = reg_get(h, K_STG, g);
    pdev_t *d;
    if (!rc)
        rc = dev_get((*g)->dev, &d, 1);
    if (!rc && state >= 0 && (*g)->state != state)
        rc = py_fail(PYE_ORDER, "The stream grabber is %s, the call needs it %s", names[(*g)->state], names[state]);
    return rc;
}

#define SG(h, state) grabber_t *g; int32_t rc = sg_get(h, state, &g); if (rc) RETURN(rc)

static void lock_features(cam_t *c, grabber_t *g)
{
    static const int fids[] = { CF_WIDTH, CF_HEIGHT, CF_OFFX, CF_OFFY, CF_PIXFMT, CF_CHUNKMODE, CF_CHUNKEN };
    c->stg = g;
    for (size_t i = 0; i < sizeof fids / sizeof *fids; i++)
        cam_fire_access(c, fids[i]);
}

/* MaxNumBuffer and MaxBufferSize are writable only while the grabber is open, not prepared */
static void sg_state(grabber_t *g, int state)
{
    g->state = state;
    nm_fire(g->st, SG_MAXNUM);
    nm_fire(g->st, SG_MAXSIZE);
}

API PylonStreamGrabberOpen(void *h)
{
    ENTER_INIT();
    SG(h, 0);
    g->st[SG_MAXSIZE].i[0] = cam_payload(g->dev->cam);
    sg_state(g, 1);
    RETURN(0);
}

API PylonStreamGrabberClose(void *h)
{
    ENTER_INIT();
    SG(h, 1);
    sg_state(g, 0);
    RETURN(0);
}

API PylonStreamGrabberIsOpen(void *h, uint8_t *out)
{
    ENTER_INIT();
    SG(h, -1);
    *out = g->state > 0;
    RETURN(0);
}

API PylonStreamGrabberGetWaitObject(void *h, void **out)
{
    ENTER_INIT();
    SG(h, -1);
    *out = g->wait;
    RETURN(0);
}

API PylonStreamGrabberGetNodeMap(void *h, void **out)
{
    ENTER_INIT();
    SG(h, -1);
    *out = g->map;
    RETURN(0);
}

static int32_t sg_set(void *h, int fid, size_t v)
{
    ENTER_INIT();
    SG(h, 1);
    RETURN(nm_set_int(g->map, fid, (int64_t)v, 0));
}

static int32_t sg_value(void *h, int fid, size_t *v)
{
    ENTER_INIT();
    SG(h, -1);
    *v = (size_t)g->st[fid].i[0];
    RETURN(0);
}

API PylonStreamGrabberSetMaxNumBuffer(void *h, size_t n) { ENTER(); RETURN(sg_set(h, SG_MAXNUM, n)); }
API PylonStreamGrabberGetMaxNumBuffer(void *h, size_t *n) { ENTER(); RETURN(sg_value(h, SG_MAXNUM, n)); }
API PylonStreamGrabberSetMaxBufferSize(void *h, size_t n) { ENTER(); RETURN(sg_set(h, SG_MAXSIZE, n)); }
API PylonStreamGrabberGetMaxBufferSize(void *h, size_t *n) { ENTER(); RETURN(sg_value(h, SG_MAXSIZE, n)); }

API PylonStreamGrabberPrepareGrab(void *h)
{
    ENTER_INIT();
    SG(h, 1);
    sg_state(g, 2);
    lock_features(g->dev->cam, g);
    RETURN(0);
}

API PylonStreamGrabberRegisterBuffer(void *h, void *p, size_t size, void **out)
{
    ENTER_INIT();
    SG(h, 2);
    if (g->nbufs >= g->st[SG_MAXNUM].i[0])
        RETURN(py_fail(PYE_ORDER, "MaxNumBuffer (%lld) buffers are registered already", (long long)g->st[SG_MAXNUM].i[0]));
    if ((int64_t)size > g->st[SG_MAXSIZE].i[0])
        RETURN(py_fail(PYE_RANGE, "Buffer of %zu bytes is larger than MaxBufferSize (%lld)", size, (long long)g->st[SG_MAXSIZE].i[0]));
    sbuf_t *b = calloc(1, sizeof *b);
    b->g = g;
    b->p = p;
    b->size = size;
    g->bufs[g->nbufs++] = b;
    reg_add(b, K_BUF);
    *out = b;
    RETURN(0);
}

static int32_t buf_get(grabber_t *g, void *hb, sbuf_t **b)
{
    int32_t rc = reg_get(hb, K_BUF, b);
    if (!rc && (*b)->g != g)
        rc = py_fail(PYE_INVALID_HANDLE, "Buffer %p is registered with another stream grabber", hb);
    return rc;
}

API PylonStreamGrabberDeregisterBuffer(void *h, void *hb)
{
    ENTER_INIT();
    SG(h, 2);
    sbuf_t *b;
    rc = buf_get(g, hb, &b);
    if (!rc && b->queued)
        rc = py_fail(PYE_ORDER, "Buffer %p is still queued or its result waits", hb);
    if (rc)
        RETURN(rc);
    for (int i = 0; i < g->nbufs; i++)
        if (g->bufs[i] == b)
            g->bufs[i] = g->bufs[--g->nbufs];
    reg_del(b);
    free(b);
    RETURN(0);
}

API PylonStreamGrabberQueueBuffer(void *h, void *hb, void *ctx)
{
    ENTER_INIT();
    SG(h, 2);
    sbuf_t *b;
    rc = buf_get(g, hb, &b);
    if (!rc && b->queued)
        rc = py_fail(PYE_ORDER, "Buffer %p is queued already", hb);
    if (rc)
        RETURN(rc);
    b->ctx = ctx;
    b->queued = 1;
    g->in[g->nin++] = b;
    cam_t *c = g->dev->cam;
    while (c->acquiring && free_run(c) && fill_one(c))
        ;
    RETURN(0);
}

API PylonStreamGrabberRetrieveResult(void *h, grabresult_t *r, uint8_t *rdy)
{
    ENTER_INIT();
    SG(h, 2);
    memset(r, 0, sizeof *r);
    *rdy = g->nout > 0;
    if (g->nout) {
        *r = g->out[0];
        memmove(g->out, g->out + 1, --g->nout * sizeof *g->out);
        ((sbuf_t *)r->hBuffer)->queued = 0;
    }
    wobj_set(g->wait, g->nout > 0);
    RETURN(0);
}

API PylonStreamGrabberCancelGrab(void *h)
{
    ENTER_INIT();
    SG(h, 2);
    for (int i = 0; i < g->nin; i++) {
        grabresult_t *r = &g->out[g->nout++];
        memset(r, 0, sizeof *r);
        r->Status = ST_CANCELED;
        r->Context = g->in[i]->ctx;
        r->hBuffer = g->in[i];
        r->pBuffer = g->in[i]->p;
        g->in[i]->queued = 2;
    }
    g->nin = 0;
    wobj_set(g->wait, g->nout > 0);
    RETURN(0);
}

API PylonStreamGrabberFinishGrab(void *h)
{
    ENTER_INIT();
    SG(h, 2);
    if (g->nbufs)
        RETURN(py_fail(PYE_ORDER, "%d buffers are still registered", g->nbufs));
    sg_state(g, 1);
    g->nout = 0;
    wobj_set(g->wait, 0);
    lock_features(g->dev->cam, NULL);
    RETURN(0);
}

/* ---- event grabber ---- */
static int eg_access(nodemap_t *m, int fid, int acc)
{
    return ((evgrabber_t *)m->owner)->open ? AM_RO : acc;
}

static const mapops_t g_egops = { NULL, eg_access };

API PylonDeviceGetEventGrabber(void *h, void **out)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = dev_get(h, &d, 1);
    if (!rc && !(d->mode & 4))
        rc = py_fail(PYE_ACCESS, "Camera %s was opened without event access", d->cam->model);
    if (rc)
        RETURN(rc);
    if (!d->evgh) {
        evgrabber_t *e = calloc(1, sizeof *e);
        e->dev = d;
        nm_init_store(g_egdefs, 1, e->st, NULL);
        e->map = nm_new(g_egdefs, 1, e->st, &g_egops, e, NULL);
        e->wait = wobj_new(1);
        reg_add(e, K_EVG);
        d->evgh = e;
    }
    *out = d->evgh;
    RETURN(0);
}

static int32_t eg_get(void *h, int open, evgrabber_t **e)
{
    pdev_t *d;
    int32_t rc = reg_get(h, K_EVG, e);
    if (!rc)
        rc = dev_get((*e)->dev, &d, 1);
    if (!rc && open >= 0 && (*e)->open != open)
        rc = py_fail(PYE_ORDER, "The event grabber is %s", (*e)->open ? "open" : "not open");
    return rc;
}

#define EG(h, open) evgrabber_t *e; int32_t rc = eg_get(h, open, &e); if (rc) RETURN(rc)

API PylonEventGrabberOpen(void *h)
{
    ENTER_INIT();
    EG(h, 0);
    e->open = 1;
    nm_fire(e->st, 0);
    e->nmsg = e->overrun = 0;
    e->msgs = calloc((size_t)e->st[0].i[0], EVSIZE);
    e->dev->cam->evg = e;
    RETURN(0);
}

static void eg_close(evgrabber_t *e)
{
    if (e->dev->cam->evg == e)
        e->dev->cam->evg = NULL;
    e->open = 0;
    nm_fire(e->st, 0);
    free(e->msgs);
    e->msgs = NULL;
    wobj_set(e->wait, 0);
}

API PylonEventGrabberClose(void *h)
{
    ENTER_INIT();
    EG(h, 1);
    eg_close(e);
    RETURN(0);
}

API PylonEventGrabberIsOpen(void *h, uint8_t *out)
{
    ENTER_INIT();
    EG(h, -1);
    *out = (uint8_t)e->open;
    RETURN(0);
}

API PylonEventGrabberGetWaitObject(void *h, void **out)
{
    ENTER_INIT();
    EG(h, -1);
    *out = e->wait;
    RETURN(0);
}

API PylonEventGrabberGetNodeMap(void *h, void **out)
{
    ENTER_INIT();
    EG(h, -1);
    *out = e->map;
    RETURN(0);
}

API PylonEventGrabberGetNumBuffers(void *h, size_t *n)
{
    ENTER_INIT();
    EG(h, -1);
    *n = (size_t)e->st[0].i[0];
    RETURN(0);
}

API PylonEventGrabberSetNumBuffers(void *h, size_t n)
{
    ENTER_INIT();
    EG(h, 0);
    RETURN(nm_set_int(e->map, 0, (int64_t)n, 0));
}

API PylonEventGrabberRetrieveEvent(void *h, evresult_t *r, uint8_t *rdy)
{
    ENTER_INIT();
    EG(h, 1);
    memset(r, 0, sizeof *r);
    *rdy = e->nmsg > 0;
    if (e->nmsg) {
        memcpy(r->buf, e->msgs[0], EVSIZE);
        memmove(e->msgs, e->msgs + 1, (size_t)--e->nmsg * EVSIZE);
        r->ErrorCode = e->overrun ? (uint32_t)PYE_EVENT_OVERRUN : 0;
        e->overrun = 0;
    }
    wobj_set(e->wait, e->nmsg > 0);
    RETURN(0);
}

/* ---- event adapter ---- */
static int32_t slot_add(void **slots, void *p, const char *what)
{
    for (int i = 0; i < 64; i++)
        if (!slots[i]) {
            slots[i] = p;
            return 0;
        }
    return py_fail(PYE_RANGE, "Too many %s", what);
}

static void slot_del(void **slots, void *p)
{
    for (int i = 0; i < 64; i++)
        if (slots[i] == p)
            slots[i] = NULL;
}

API PylonDeviceCreateEventAdapter(void *h, void **out)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = dev_get(h, &d, 1);
    if (!rc)
        rc = slot_add(g_adapters, d, "event adapters");
    if (!rc) {
        /* the adapter is the device's slot in g_adapters */
        for (int i = 0; i < 64; i++)
            if (g_adapters[i] == d && !reg_find(&g_adapters[i], K_EVA)) {
                reg_add(&g_adapters[i], K_EVA);
                *out = &g_adapters[i];
                break;
            }
    }
    RETURN(rc);
}

API PylonDeviceDestroyEventAdapter(void *h, void *hev)
{
    ENTER_INIT();
    pdev_t *d;
    void **a;
    int32_t rc = reg_get(hev, K_EVA, &a);
    if (!rc)
        rc = reg_get(h, K_DEV, &d);
    if (!rc && *a != d)
        rc = py_fail(PYE_INVALID_HANDLE, "Event adapter %p belongs to another device", hev);
    if (!rc) {
        reg_del(a);
        *a = NULL;
    }
    RETURN(rc);
}

API PylonEventAdapterDeliverMessage(void *hev, const evresult_t *r)
{
    ENTER_INIT();
    void **a;
    pdev_t *d;
    int32_t rc = reg_get(hev, K_EVA, &a);
    if (!rc)
        rc = dev_get(*a, &d, 1);
    if (rc)
        RETURN(rc);
    uint32_t id = (uint32_t)(get64(r->buf) >> 32);
    if (id != EVENTID_EXPOSUREEND)
        RETURN(py_fail(PYE_ARG, "Event message holds unknown event id 0x%X", id));
    cam_t *c = d->cam;
    c->st[CF_EVFRAME].i[0] = (int64_t)get64(r->buf + 4);
    c->st[CF_EVTIME].i[0] = (int64_t)get64(r->buf + 12);
    c->ev_valid = 1;
    nm_fire(c->st, CF_EVFRAME);
    nm_fire(c->st, CF_EVTIME);
    RETURN(0);
}

/* ---- chunk parser ---- */
/* walks the chunk trailers from the end; 0 when the bytes are no chunk data */
static int parse_chunks(chparser_t *cp, const uint8_t *p, size_t len)
{
    int has[3] = { 0 };
    size_t pos = len;
    while (pos >= 8) {
        uint32_t id = (uint32_t)(get64(p + pos - 8) >> 32), clen = (uint32_t)get64(p + pos - 8);
        if (clen > pos - 8)
            return 0;
        pos -= 8 + clen;
        if (id == CHUNKID_IMAGE) {
            if (pos)
                return 0;
            cp->p = p;
            cp->len = len;
            memcpy(cp->has, has, sizeof has);
            return 1;
        }
        int k = id == CHUNKID_TS ? 0 : id == CHUNKID_FC ? 1 : id == CHUNKID_CRC ? 2 : -1;
        if (k < 0 || clen != g_chunklen[k])
            return 0;
        has[k] = 1;
        if (k == CHUNK_CRC)
            cp->crcpos = pos;
        else
            cp->val[k] = (int64_t)get64(p + pos);
    }
    return 0;
}

/* shows the parsed chunk values in the camera's chunk nodes */
static void publish(chparser_t *cp)
{
    cam_t *c = cp->dev->cam;
    for (int k = 0; k < 2; k++) {
        c->chunk_valid[k] = cp->attached && cp->has[k];
        if (c->chunk_valid[k])
            c->st[CF_CHUNKTS + k].i[0] = cp->val[k];
        nm_fire(c->st, CF_CHUNKTS + k);
    }
}

API PylonDeviceCreateChunkParser(void *h, void **out)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = dev_get(h, &d, 1);
    if (rc)
        RETURN(rc);
    chparser_t *cp = calloc(1, sizeof *cp);
    cp->dev = d;
    rc = slot_add((void **)g_parsers, cp, "chunk parsers");
    if (rc) {
        free(cp);
        RETURN(rc);
    }
    reg_add(cp, K_CHP);
    *out = cp;
    RETURN(0);
}

static void chp_free(chparser_t *cp)
{
    if (cp->attached) {
        cp->attached = 0;
        publish(cp);
    }
    slot_del((void **)g_parsers, cp);
    reg_del(cp);
    free(cp);
}

API PylonDeviceDestroyChunkParser(void *h, void *hcp)
{
    ENTER_INIT();
    pdev_t *d;
    chparser_t *cp;
    int32_t rc = reg_get(hcp, K_CHP, &cp);
    if (!rc)
        rc = reg_get(h, K_DEV, &d);
    if (!rc && cp->dev != d)
        rc = py_fail(PYE_INVALID_HANDLE, "Chunk parser %p belongs to another device", hcp);
    if (!rc)
        chp_free(cp);
    RETURN(rc);
}

static int32_t chp_get(void *h, int attached, chparser_t **cp)
{
    pdev_t *d;
    int32_t rc = reg_get(h, K_CHP, cp);
    if (!rc)
        rc = dev_get((*cp)->dev, &d, 1);
    if (!rc && attached && !(*cp)->attached)
        rc = py_fail(PYE_ORDER, "The chunk parser holds no buffer");
    return rc;
}

#define CHP(h, attached) chparser_t *cp; int32_t rc = chp_get(h, attached, &cp); if (rc) RETURN(rc)

API PylonChunkParserAttachBuffer(void *h, const void *p, size_t len)
{
    ENTER_INIT();
    CHP(h, 0);
    if (!parse_chunks(cp, p, len))
        RETURN(py_fail(PYE_ARG, "The buffer of %zu bytes holds no chunk data", len));
    cp->attached = 1;
    publish(cp);
    RETURN(0);
}

API PylonChunkParserUpdateBuffer(void *h, const void *p)
{
    ENTER_INIT();
    CHP(h, 1);
    if (!parse_chunks(cp, p, cp->len))
        RETURN(py_fail(PYE_ARG, "The buffer of %zu bytes holds no chunk data", cp->len));
    publish(cp);
    RETURN(0);
}

API PylonChunkParserDetachBuffer(void *h)
{
    ENTER_INIT();
    CHP(h, 1);
    cp->attached = 0;
    publish(cp);
    RETURN(0);
}

API PylonChunkParserHasCRC(void *h, uint8_t *out)
{
    ENTER_INIT();
    CHP(h, 1);
    *out = (uint8_t)cp->has[CHUNK_CRC];
    RETURN(0);
}

API PylonChunkParserCheckCRC(void *h, uint8_t *out)
{
    ENTER_INIT();
    CHP(h, 1);
    if (!cp->has[CHUNK_CRC])
        RETURN(py_fail(PYE_ORDER, "The attached buffer holds no CRC chunk"));
    *out = (get64(cp->p + cp->crcpos) >> 32) == crc16(cp->p, cp->crcpos);
    RETURN(0);
}

/* ---- cleanup when a device closes ---- */
void grab_free_dev(pdev_t *d)
{
    grabber_t *g = d->stgh;
    if (g) {
        if (d->cam->stg == g)
            lock_features(d->cam, NULL);
        for (int i = 0; i < g->nbufs; i++) {
            reg_del(g->bufs[i]);
            free(g->bufs[i]);
        }
        nm_free(g->map);
        wobj_free(g->wait);
        reg_del(g);
        free(g);
        d->stgh = NULL;
    }
    evgrabber_t *e = d->evgh;
    if (e) {
        if (e->open)
            eg_close(e);
        nm_free(e->map);
        wobj_free(e->wait);
        reg_del(e);
        free(e);
        d->evgh = NULL;
    }
    for (int i = 0; i < 64; i++) {
        if (g_parsers[i] && g_parsers[i]->dev == d)
            chp_free(g_parsers[i]);
        if (g_adapters[i] == d) {
            reg_del(&g_adapters[i]);
            g_adapters[i] = NULL;
        }
    }
}
