/* Stand-in for the native camera runtime (PylonC_v5_2.dll) and its simulated GigE cameras.
 * Shared declarations of the stand-in: error codes, the global lock, the handle registry,
 * the node engine, the simulated cameras, wait objects and the pixel conversion routine.
 * It is not the vendor's runtime; it only serves the entry points that src/ imports. */
#ifndef PYLONC_H
#define PYLONC_H

#include <stdint.h>
#include <stddef.h>

#define API __attribute__((visibility("default"))) int32_t

/* ---- HRESULT codes: 0 is success, each failure one of these ---- */
#define PYE_INVALID_HANDLE ((int32_t)0xC2000001) /* stale, foreign or null handle */
#define PYE_NOT_INIT       ((int32_t)0xC2000002) /* PylonInitialize not called */
#define PYE_TOO_SMALL      ((int32_t)0xC2000003) /* buffer too small */
#define PYE_ARG            ((int32_t)0xC2000004) /* malformed or unknown argument */
#define PYE_RANGE          ((int32_t)0xC2000005) /* value or index out of range */
#define PYE_ACCESS         ((int32_t)0xC2000006) /* access denied: not readable/writable, device busy */
#define PYE_NOT_FOUND      ((int32_t)0xC2000007) /* unknown name */
#define PYE_TYPE           ((int32_t)0xC2000008) /* node type does not fit the call */
#define PYE_ORDER          ((int32_t)0xC2000009) /* call out of order for the object's state */
#define PYE_IO             ((int32_t)0xC200000A) /* file could not be read or written */
#define PYE_UNSUPPORTED    ((int32_t)0xC200000B) /* format, codec or pixel type not supported */
#define PYE_REMOVED        ((int32_t)0xC200000C) /* the camera was removed */
#define PYE_GRAB_SIZE      ((int32_t)0xC200000D) /* grab result ErrorCode: buffer smaller than the payload */
#define PYE_EVENT_OVERRUN  ((int32_t)0xC200000E) /* event result ErrorCode: messages were dropped */

/* ---- core.c: lock, last error, BSTR, registry, init ---- */
extern _Thread_local const char *py_entry;   /* entry point being served, the error detail */
void py_lock(void);
void py_enter(const char *entry);            /* locks; names the entry when .NET called it */
int32_t py_ret(int32_t rc);                  /* unlocks, returns rc */
int py_unlock_all(void);                     /* releases every level held, before a wait */
void py_relock(int levels);
int32_t py_fail(int32_t code, const char *fmt, ...);
const char *py_last(void);                   /* the message of the last failure */
int py_initialized(void);
void *py_bstr(const char *s);                /* BSTR freed by .NET */
int32_t py_out(void **pstr, const char *s);  /* *pstr = BSTR of s, returns 0 */

#define ENTER() py_enter(__func__)
#define ENTER_INIT() ENTER(); if (!py_initialized()) \
    return py_ret(py_fail(PYE_NOT_INIT, "The runtime is not initialized, call PylonInitialize first"))
#define RETURN(rc) return py_ret(rc)

enum { K_DEVINFO = 1, K_DEV, K_STG, K_BUF, K_EVG, K_EVA, K_CHP, K_MAP, K_NODE, K_CB, K_FILE,
       K_WOBJ, K_WOBJS, K_IFC, K_PFC, K_AVI, K_DEVCB };
void reg_add(void *p, int kind);
void reg_del(void *p);
void *reg_find(const void *h, int kind);     /* NULL when h is not a live object of that kind */
int32_t reg_get(const void *h, int kind, void *out); /* *(void **)out = object, or fails */
struct cb;
struct cb *cb_add(struct cb **list, void (*fn)(void *), void *arg, int kind); /* registered as kind */
int cb_del(struct cb **list, const void *h); /* 1 when h was on the list and is freed */
void cb_clear(struct cb **list);
void cb_call(struct cb *c);                  /* calls into .NET, whose calls name their entries */

/* ---- nodes.c: node maps ---- */
enum { NT_INT, NT_BOOL, NT_FLOAT, NT_CMD, NT_STR, NT_ENUM, NT_ENTRY, NT_CAT, NT_PORT = -1 };
enum { AM_NI, AM_NA, AM_WO, AM_RO, AM_RW };
enum { VIS_BEGINNER, VIS_EXPERT, VIS_GURU, VIS_INVISIBLE };
enum { REP_LINEAR, REP_LOG, REP_BOOL, REP_PURE, REP_HEX };
/* fdef_t.flags: access in bits 0-2, visibility in 4-5, representation in 8-10, then flags */
#define F_ACC(f) ((f) & 7)
#define F_VIS(v) ((v) << 4)
#define F_REP(r) ((r) << 8)
#define F_CUSTOM  0x1000   /* custom namespace, else standard */
#define F_NOCACHE 0x2000   /* caching mode NoCache, else WriteThrough */
#define F_PIXENUM 0x4000   /* enum entries are pixel type names, values their codes */

typedef struct fdef {
    const char *name;
    int type;                /* NT_... */
    int cat;                 /* fid of the category holding it, -1 for none */
    unsigned flags;
    double min, max, inc, def; /* limits and default; for enums def is the entry index */
    const char *ents;        /* enum entries "A|B"; string default */
    int sel;                 /* fid of the selector selecting it, -1 for none */
    int alias;               /* fid of the node it is an alias of, -1 for none */
    int64_t poll;            /* polling time in ms, -1 for none */
    const char *unit, *tip;
} fdef_t;

#define NSEL 3               /* most entries a selector has */
typedef struct slot {        /* the value of one feature, per selector entry */
    int64_t i[NSEL];
    double f[NSEL];
    char s[64];
    int64_t min, max, inc;
    double fmin, fmax;
} slot_t;

struct nodemap;
/* a registered callback, its own handle: fn is called with arg (the node or device) */
typedef struct cb { void (*fn)(void *); void *arg; struct cb *next; } cb_t;
typedef struct node {
    struct nodemap *map;
    int fid;                 /* feature index; entries: the enum's fid */
    int ent;                 /* -1 for a feature, else the entry index */
    char name[64];
    int imp_acc, imp_vis;    /* imposed caps */
    int64_t polled;          /* ms counted since the last refresh by poll */
    double last;             /* value at the last poll */
    cb_t *cbs;
} node_t;

/* a row of a feature table: name, type, category, then designated fields */
#define FEAT(nm, ty, ca, ...) { .name = nm, .type = ty, .cat = ca, .sel = -1, .alias = -1, \
                                .poll = -1, .unit = "", .tip = "", __VA_ARGS__ }

typedef struct mapops {
    int32_t (*usable)(struct nodemap *m);              /* fails when the owner is gone */
    int (*access)(struct nodemap *m, int fid, int acc); /* owner's cap on the access */
    void (*refresh)(struct nodemap *m, int fid);        /* computes a polled value, at a poll */
    void (*written)(struct nodemap *m, int fid);        /* reacts after a value was stored */
    int32_t (*exec)(struct nodemap *m, int fid);        /* runs a command */
} mapops_t;

typedef struct nodemap {
    const fdef_t *defs;
    int ndefs;
    slot_t *store;           /* values, shared by every map over the same store */
    void *owner;             /* object the map belongs to */
    const mapops_t *ops;
    node_t **nodes;          /* features in fid order, then entries */
    int nnodes;
    node_t **fnode;          /* node of each fid */
    struct ent { char sym[32]; int64_t val; } *ents;
    int *ent0, *nent;        /* per fid: first entry in ents and count */
    struct nodemap *next;
} nodemap_t;

nodemap_t *nm_new(const fdef_t *defs, int n, slot_t *store, const mapops_t *ops, void *owner,
                  const char *pixents);
void nm_free(nodemap_t *m);
void nm_init_store(const fdef_t *defs, int n, slot_t *store, const char *pixents);
int nm_fid(const fdef_t *defs, int n, const char *name);
int nm_selidx(nodemap_t *m, int fid);        /* value slot in use for fid */
int nm_access(node_t *n);
void nm_fire(slot_t *store, int fid);        /* calls the callbacks of fid in every map on store */
int32_t nm_set_int(nodemap_t *m, int fid, int64_t v, int verify);
int32_t nm_set_float(nodemap_t *m, int fid, double v, int verify);
int32_t nm_get_int(nodemap_t *m, int fid, int64_t *v);
int32_t nm_get_float(nodemap_t *m, int fid, double *v);
int32_t nm_set_enum(nodemap_t *m, int fid, int64_t value); /* by entry value */
int32_t nm_from_string(node_t *n, const char *s, int verify);
int32_t nm_to_string(node_t *n, char *out, size_t size);
int32_t nm_check(node_t *n, int type, int acc); /* fails unless the type fits and access has acc */
node_t *nm_find(nodemap_t *m, const char *name);
int32_t nm_get_map(void *h, nodemap_t **m);     /* the map of a handle, failing when its owner is gone */

/* ---- wait.c: manual-reset events ---- */
typedef struct wevent { int signaled, refs; uintptr_t w32; } wevent_t;
typedef struct wobj { wevent_t *ev; int internal; } wobj_t;
wobj_t *wobj_new(int internal);              /* registers K_WOBJ; internal ones are not user-destroyable */
void wobj_free(wobj_t *w);
void wobj_set(wobj_t *w, int on);

/* ---- image.c: pixel types and the one conversion routine ---- */
int pix_known(int32_t type);
int pix_bits(int32_t type);
int pix_is_mono(int32_t type);
int pix_is_bayer(int32_t type);
const char *pix_name(int32_t type);          /* without "PixelType_" */
int32_t pix_from_name(const char *name);     /* -1 when unknown */
size_t pix_image_size(int32_t type, uint32_t w, uint32_t h, size_t padx);
/* converts an image; fails naming what is unsupported or too small */
int32_t img_convert(const uint8_t *src, size_t srcsize, int32_t srctype, uint32_t w, uint32_t h,
                    size_t srcpad, int srcbottomup, uint8_t *dst, size_t dstsize, int32_t dsttype,
                    size_t dstpad, int dstbottomup);
void img_free_all(void);                     /* converters, writers, windows at terminate */

#define PIX_MONO8   0x01080001
#define PIX_MONO12  0x01100005
#define PIX_MONO12P 0x010C0047
#define PIX_BAYERRG8 0x01080009
#define PIX_RGB8    0x02180014
#define PIX_BGR8    0x02180015
#define PIX_BGRA8   0x02200017
#define PIX_YUV422  0x0210001F

/* ---- camera.c: simulated cameras and device handles ---- */
enum { CF_DEVVENDOR, CF_DEVMODEL, CF_USERID, CF_TEMP, CF_RESET,
       CF_WIDTH, CF_HEIGHT, CF_OFFX, CF_OFFY, CF_PIXFMT, CF_TESTIMG, CF_PAYLOAD,
       CF_ACQMODE, CF_ACQSTART, CF_ACQSTOP, CF_TRIGSW, CF_TRIGSEL, CF_TRIGMODE, CF_TRIGSRC,
       CF_EXPRAW, CF_EXP, CF_GAIN,
       CF_EVSEL, CF_EVNOTIF, CF_EVFRAME, CF_EVTIME,
       CF_CHUNKMODE, CF_CHUNKSEL, CF_CHUNKEN, CF_CHUNKTS, CF_CHUNKFC,
       CF_ACTDEV, CF_ACTGRP, CF_ACTMASK,
       CF_ROOT, CF_CDEV, CF_CIMG, CF_CACQ, CF_CANA, CF_CEV, CF_CCHUNK, CF_CACT, CF_PORT, CF_N };
enum { CHUNK_TS, CHUNK_FC, CHUNK_CRC };      /* ChunkSelector entries */
/* chunk trailer ids (big-endian in the trailer); the image itself ends with an IMAGE trailer */
#define CHUNKID_IMAGE 0xA5A50000u
#define CHUNKID_TS    0xA5A50001u
#define CHUNKID_FC    0xA5A50002u
#define CHUNKID_CRC   0xA5A50003u
/* event message in the 576-byte buffer, big-endian: [0..3] event id, [4..11] frame id,
 * [12..19] camera timestamp in ns */
#define EVENTID_EXPOSUREEND 0x9C00u

struct grabber;
struct evgrabber;
typedef struct cam {
    int idx;
    const char *model, *serial, *mac, *factory_ip, *pixents;
    int sw, sh;
    uint32_t ip, mask, gw, pip, pmask, pgw; /* current and persistent addresses */
    int options, current;                /* IpConfigOptions / IpConfigCurrent bit masks */
    slot_t st[CF_N];
    uint8_t regs[4096];
    uint8_t files[2][4096];
    size_t filelen[2];
    uint64_t frames;                     /* frames made since PylonInitialize */
    int acquiring;
    int held, exclusive;                 /* access bits held by open handles */
    struct grabber *stg;                 /* prepared stream grabber, if any */
    struct evgrabber *evg;               /* open event grabber, if any */
    int ev_valid, chunk_valid[2];        /* ExposureEndEvent*, ChunkTimestamp/Framecounter */
    void *info;                          /* its K_DEVINFO handle */
} cam_t;

extern uint32_t g_announced[16];         /* addresses made reachable by announcement */
extern int g_nannounced;
typedef struct dev {
    cam_t *cam;
    int open, mode, removed;
    nodemap_t *map, *tlmap;
    slot_t tlst[1];
    struct grabber *stgh;                /* its stream grabber object, made on first request */
    struct evgrabber *evgh;
    cb_t *cbs;
    struct dev *next;
} pdev_t;

extern cam_t g_cams[3];
extern const fdef_t g_devdefs[CF_N];
int32_t dev_get(void *h, pdev_t **out, int need_open);   /* fails on stale, removed or closed */
int32_t dev_get_format(void *hdev, int32_t *pixtype, uint32_t *w, uint32_t *h);
int ip_parse(const char *s, uint32_t *out);   /* dotted quad, 0 when malformed */
void ip_format(uint32_t ip, char *out);       /* out holds at least 16 bytes */
uint64_t cam_clock(cam_t *c);            /* camera time in ns */
int cam_reachable(cam_t *c);
void cam_fire_access(cam_t *c, int fid);
void cams_reset_all(void);               /* made by PylonInitialize */
void devs_free_all(void);                /* at the last PylonTerminate */
int64_t cam_payload(cam_t *c);

/* ---- grab.c: frames, stream and event grabbers, chunks ---- */
typedef struct sbuf {                    /* K_BUF */
    struct grabber *g;
    uint8_t *p;
    size_t size;
    int queued;                          /* 1 in the input queue, 2 in the output queue */
    void *ctx;
} sbuf_t;
/* fill of queued buffers on a trigger: source 0 Software, 1 Action1, -1 free run */
void cam_trigger(cam_t *c, int source);
void cam_acq_start(cam_t *c);
void grab_free_dev(pdev_t *d);            /* closes and frees the grabbers of a device */

#endif
