/* Stand-in for the native camera runtime (PylonC_v5_2.dll): the simulated GigE cameras. Device
 * enumeration and info, device handles with their access rights, the device and transport layer
 * node maps, features by name, the register port, camera files and the removal notice. The
 * cameras are not real devices: each computes its values from its settings. */
#define _GNU_SOURCE
#include "pylonc.h"
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

cam_t g_cams[3];
uint32_t g_announced[16];
int g_nannounced;
static pdev_t *g_devs;
static cam_t *g_enum[3];
static int g_nenum;

static const struct model {
    const char *model, *serial, *mac, *ip, *pixents;
    int sw, sh;
} g_models[3] = {
    { "SimCam Mono", "10000001", "02:00:00:00:00:01", "127.0.0.10", "Mono8|Mono12|Mono12p", 640, 480 },
    { "SimCam Color", "10000002", "02:00:00:00:00:02", "127.0.0.11",
      "Mono8|BayerRG8|RGB8packed|BGR8packed|YUV422packed", 320, 240 },
    { "SimCam Mono", "10000003", "02:00:00:00:00:03", "127.0.1.12", "Mono8", 640, 480 },
};

#define RO AM_RO
#define RW AM_RW
#define WO AM_WO
#define EXPERT F_VIS(VIS_EXPERT)
const fdef_t g_devdefs[CF_N] = {
    [CF_DEVVENDOR] = FEAT("DeviceVendorName", NT_STR, CF_CDEV, .flags = RO, .ents = "Simulated", .tip = "Name of the camera's maker."),
    [CF_DEVMODEL] = FEAT("DeviceModelName", NT_STR, CF_CDEV, .flags = RO, .tip = "Model name of the camera."),
    [CF_USERID] = FEAT("DeviceUserID", NT_STR, CF_CDEV, .flags = RW, .ents = "", .tip = "Name the user gives the camera."),
    [CF_TEMP] = FEAT("DeviceTemperature", NT_FLOAT, CF_CDEV, .flags = RO | F_NOCACHE | EXPERT, .min = -40, .max = 150,
                     .def = 35, .poll = 1000, .unit = "C", .tip = "Temperature of the sensor board; rises with the frames grabbed."),
    [CF_RESET] = FEAT("DeviceReset", NT_CMD, CF_CDEV, .flags = WO | F_VIS(VIS_GURU), .tip = "Restarts the camera; it leaves and comes back."),
    [CF_WIDTH] = FEAT("Width", NT_INT, CF_CIMG, .flags = RW, .min = 16, .inc = 4, .tip = "Width of the image in pixels."),
    [CF_HEIGHT] = FEAT("Height", NT_INT, CF_CIMG, .flags = RW, .min = 16, .inc = 2, .tip = "Height of the image in pixels."),
    [CF_OFFX] = FEAT("OffsetX", NT_INT, CF_CIMG, .flags = RW, .inc = 4, .tip = "Horizontal offset of the image on the sensor."),
    [CF_OFFY] = FEAT("OffsetY", NT_INT, CF_CIMG, .flags = RW, .inc = 2, .tip = "Vertical offset of the image on the sensor."),
    [CF_PIXFMT] = FEAT("PixelFormat", NT_ENUM, CF_CIMG, .flags = RW | F_PIXENUM, .tip = "Format of the pixels the camera sends."),
    [CF_TESTIMG] = FEAT("TestImageSelector", NT_ENUM, CF_CIMG, .flags = RW | F_CUSTOM, .ents = "Off|Testimage1", .def = 1,
                        .tip = "Off: a flat level from exposure and gain; Testimage1: a moving gradient."),
    [CF_PAYLOAD] = FEAT("PayloadSize", NT_INT, CF_CIMG, .flags = RO, .max = 1 << 30, .tip = "Bytes of one frame with its chunks."),
    [CF_ACQMODE] = FEAT("AcquisitionMode", NT_ENUM, CF_CACQ, .flags = RW, .ents = "SingleFrame|Continuous", .def = 1,
                        .tip = "Whether acquisition stops after one frame."),
    [CF_ACQSTART] = FEAT("AcquisitionStart", NT_CMD, CF_CACQ, .flags = WO, .tip = "Starts the acquisition."),
    [CF_ACQSTOP] = FEAT("AcquisitionStop", NT_CMD, CF_CACQ, .flags = WO, .tip = "Stops the acquisition."),
    [CF_TRIGSW] = FEAT("TriggerSoftware", NT_CMD, CF_CACQ, .flags = WO, .tip = "Triggers one frame when the trigger source is Software."),
    [CF_TRIGSEL] = FEAT("TriggerSelector", NT_ENUM, CF_CACQ, .flags = RW, .ents = "FrameStart|AcquisitionStart",
                        .tip = "Selects the trigger that TriggerMode and TriggerSource configure."),
    [CF_TRIGMODE] = FEAT("TriggerMode", NT_ENUM, CF_CACQ, .flags = RW, .ents = "Off|On", .sel = CF_TRIGSEL,
                         .tip = "Whether the selected trigger is used."),
    [CF_TRIGSRC] = FEAT("TriggerSource", NT_ENUM, CF_CACQ, .flags = RW, .ents = "Software|Action1", .sel = CF_TRIGSEL,
                        .tip = "What fires the selected trigger."),
    [CF_EXPRAW] = FEAT("ExposureTimeRaw", NT_INT, CF_CACQ, .flags = RW | F_CUSTOM | F_VIS(VIS_INVISIBLE), .min = 10, .max = 1000000,
                       .def = 5000, .alias = CF_EXP, .tip = "Exposure time in whole microseconds."),
    [CF_EXP] = FEAT("ExposureTime", NT_FLOAT, CF_CACQ, .flags = RW | F_REP(REP_LOG), .min = 10, .max = 1000000, .def = 5000,
                    .unit = "us", .tip = "Exposure time in microseconds."),
    [CF_GAIN] = FEAT("Gain", NT_FLOAT, CF_CANA, .flags = RW, .max = 24, .unit = "dB", .tip = "Amplification of the sensor signal."),
    [CF_EVSEL] = FEAT("EventSelector", NT_ENUM, CF_CEV, .flags = RW | EXPERT, .ents = "ExposureEnd", .tip = "Selects the event to configure."),
    [CF_EVNOTIF] = FEAT("EventNotification", NT_ENUM, CF_CEV, .flags = RW | EXPERT, .ents = "Off|On", .sel = CF_EVSEL,
                        .tip = "Whether the selected event is sent."),
    [CF_EVFRAME] = FEAT("ExposureEndEventFrameID", NT_INT, CF_CEV, .flags = RO | EXPERT, .max = 1e18,
                        .tip = "Frame of the last ExposureEnd event."),
    [CF_EVTIME] = FEAT("ExposureEndEventTimestamp", NT_INT, CF_CEV, .flags = RO | EXPERT, .max = 1e18,
                       .tip = "Camera time of the last ExposureEnd event."),
    [CF_CHUNKMODE] = FEAT("ChunkModeActive", NT_BOOL, CF_CCHUNK, .flags = RW | EXPERT, .tip = "Whether frames carry chunks."),
    [CF_CHUNKSEL] = FEAT("ChunkSelector", NT_ENUM, CF_CCHUNK, .flags = RW | EXPERT, .ents = "Timestamp|Framecounter|PayloadCRC16",
                         .tip = "Selects the chunk that ChunkEnable configures."),
    [CF_CHUNKEN] = FEAT("ChunkEnable", NT_BOOL, CF_CCHUNK, .flags = RW | EXPERT, .sel = CF_CHUNKSEL, .tip = "Whether the selected chunk is sent."),
    [CF_CHUNKTS] = FEAT("ChunkTimestamp", NT_INT, CF_CCHUNK, .flags = RO | EXPERT, .max = 1e18, .tip = "Timestamp chunk of the parsed frame."),
    [CF_CHUNKFC] = FEAT("ChunkFramecounter", NT_INT, CF_CCHUNK, .flags = RO | EXPERT, .max = 1e18, .tip = "Frame counter chunk of the parsed frame."),
    [CF_ACTDEV] = FEAT("ActionDeviceKey", NT_INT, CF_CACT, .flags = RW | EXPERT | F_REP(REP_HEX), .max = 0xFFFFFFFF,
                       .tip = "Key an action command must carry to reach this camera."),
    [CF_ACTGRP] = FEAT("ActionGroupKey", NT_INT, CF_CACT, .flags = RW | EXPERT | F_REP(REP_HEX), .max = 0xFFFFFFFF,
                       .tip = "Group key an action command must carry."),
    [CF_ACTMASK] = FEAT("ActionGroupMask", NT_INT, CF_CACT, .flags = RW | EXPERT | F_REP(REP_HEX), .max = 0xFFFFFFFF,
                        .tip = "Group mask that must share a bit with an action command's."),
    [CF_ROOT] = FEAT("Root", NT_CAT, -1, .flags = RO, .tip = "All features."),
    [CF_CDEV] = FEAT("DeviceControl", NT_CAT, CF_ROOT, .flags = RO, .tip = "Identity and state of the camera."),
    [CF_CIMG] = FEAT("ImageFormatControl", NT_CAT, CF_ROOT, .flags = RO, .tip = "Size and format of the image."),
    [CF_CACQ] = FEAT("AcquisitionControl", NT_CAT, CF_ROOT, .flags = RO, .tip = "Acquisition, triggers and exposure."),
    [CF_CANA] = FEAT("AnalogControl", NT_CAT, CF_ROOT, .flags = RO, .tip = "Gain."),
    [CF_CEV] = FEAT("EventControl", NT_CAT, CF_ROOT, .flags = RO | EXPERT, .tip = "Camera events."),
    [CF_CCHUNK] = FEAT("ChunkDataControl", NT_CAT, CF_ROOT, .flags = RO | EXPERT, .tip = "Chunk data appended to frames."),
    [CF_CACT] = FEAT("ActionControl", NT_CAT, CF_ROOT, .flags = RO | EXPERT, .tip = "Action command keys."),
    [CF_PORT] = FEAT("Device", NT_PORT, -1, .flags = RW | F_VIS(VIS_INVISIBLE), .tip = "Register memory of the camera."),
};

static const fdef_t g_tldefs[1] = {
    FEAT("HeartbeatTimeout", NT_INT, -1, .flags = RW | EXPERT, .min = 500, .max = 12000, .def = 3000, .unit = "ms",
         .tip = "Time in ms after which the camera drops an idle connection."),
};

int ip_parse(const char *s, uint32_t *out)
{
    unsigned a, b, c, d;
    char end;
    if (!s || sscanf(s, "%u.%u.%u.%u%c", &a, &b, &c, &d, &end) != 4 || a > 255 || b > 255 || c > 255 || d > 255)
        return 0;
    *out = a << 24 | b << 16 | c << 8 | d;
    return 1;
}

void ip_format(uint32_t ip, char *out)
{
    sprintf(out, "%u.%u.%u.%u", ip >> 24, (ip >> 16) & 255, (ip >> 8) & 255, ip & 255);
}

uint64_t cam_clock(cam_t *c)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint64_t)t.tv_sec * 1000000000u + (uint64_t)t.tv_nsec;
}

int cam_reachable(cam_t *c)
{
    for (int i = 0; i < g_nannounced; i++)
        if (g_announced[i] == c->ip)
            return 1;
    return (c->ip & 0xFFFFFF00u) == 0x7F000000u; /* the adapter 127.0.0.1 / 255.255.255.0 */
}

void cam_fire_access(cam_t *c, int fid)
{
    nm_fire(c->st, fid);
}

/* limits of the image geometry and the payload follow the settings */
static void geometry(cam_t *c)
{
    slot_t *st = c->st;
    st[CF_WIDTH].max = c->sw - st[CF_OFFX].i[0];
    st[CF_OFFX].max = c->sw - st[CF_WIDTH].i[0];
    st[CF_HEIGHT].max = c->sh - st[CF_OFFY].i[0];
    st[CF_OFFY].max = c->sh - st[CF_HEIGHT].i[0];
    int64_t payload = cam_payload(c);
    if (payload != st[CF_PAYLOAD].i[0]) {
        st[CF_PAYLOAD].i[0] = payload;
        nm_fire(st, CF_PAYLOAD);
    }
}

static void cam_defaults(cam_t *c)
{
    nm_init_store(g_devdefs, CF_N, c->st, c->pixents);
    snprintf(c->st[CF_DEVMODEL].s, sizeof c->st[CF_DEVMODEL].s, "%s", c->model);
    c->st[CF_WIDTH].i[0] = c->sw;
    c->st[CF_HEIGHT].i[0] = c->sh;
    c->acquiring = c->ev_valid = c->chunk_valid[0] = c->chunk_valid[1] = 0;
    c->st[CF_PAYLOAD].i[0] = -1;
    geometry(c);
}

void cams_reset_all(void)
{
    for (int i = 0; i < 3; i++) {
        cam_t *c = &g_cams[i];
        const struct model *m = &g_models[i];
        memset(c, 0, sizeof *c);
        c->idx = i;
        c->model = m->model;
        c->serial = m->serial;
        c->mac = m->mac;
        c->factory_ip = m->ip;
        c->pixents = m->pixents;
        c->sw = m->sw;
        c->sh = m->sh;
        ip_parse(m->ip, &c->ip);
        c->mask = c->pmask = 0xFFFFFF00u;
        c->options = c->current = 4;
        c->info = c;
        reg_add(c, K_DEVINFO);
        cam_defaults(c);
    }
    g_nannounced = g_nenum = 0;
}

/* ---- device info ---- */
static const char *g_keys[] = { "VendorName", "DeviceClass", "FullName", "FriendlyName", "ModelName", "SerialNumber",
    "UserDefinedName", "DeviceVersion", "DeviceFactory", "Address", "IpAddress", "SubnetMask", "DefaultGateway",
    "PortNr", "MacAddress", "Interface", "IpConfigOptions", "IpConfigCurrent" };
#define NKEYS (int)(sizeof g_keys / sizeof *g_keys)

static void info_value(cam_t *c, int k, char *out)
{
    char ip[16];
    ip_format(c->ip, ip);
    switch (k) {
    case 0: strcpy(out, "Simulated"); break;
    case 1: strcpy(out, "SimGigE"); break;
    case 2: sprintf(out, "SimGigE#%s#%s", c->model, c->mac); break;
    case 3: sprintf(out, "%s (%s)", c->model, c->serial); break;
    case 4: strcpy(out, c->model); break;
    case 5: strcpy(out, c->serial); break;
    case 6: strcpy(out, c->st[CF_USERID].s); break;
    case 7: strcpy(out, "1.0"); break;
    case 8: strcpy(out, "SimGigE/Simulated"); break;
    case 9: sprintf(out, "%s:3956", ip); break;
    case 10: strcpy(out, ip); break;
    case 11: ip_format(c->mask, out); break;
    case 12: ip_format(c->gw, out); break;
    case 13: strcpy(out, "3956"); break;
    case 14: strcpy(out, c->mac); break;
    case 15: strcpy(out, "127.0.0.1"); break;
    case 16: sprintf(out, "%d", c->options); break;
    default: sprintf(out, "%d", c->current); break;
    }
}

API PylonDeviceInfoGetNumProperties(void *hdi, size_t *out)
{
    ENTER_INIT();
    cam_t *c = NULL;
    int32_t rc = reg_get(hdi, K_DEVINFO, &c);
    if (!rc)
        *out = NKEYS;
    RETURN(rc);
}

/* name 1: the property name at index, else its value */
static int32_t info_by_index(void *hdi, size_t index, int name, void **out)
{
    ENTER_INIT();
    cam_t *c = NULL;
    char buf[128];
    int32_t rc = reg_get(hdi, K_DEVINFO, &c);
    if (!rc && index >= NKEYS)
        rc = py_fail(PYE_RANGE, "Device info property index %zu is past the %d properties", index, NKEYS);
    if (rc)
        RETURN(rc);
    if (!name)
        info_value(c, (int)index, buf);
    RETURN(py_out(out, name ? g_keys[index] : buf));
}

API PylonDeviceInfoGetPropertyNameBstr(void *hdi, size_t index, void **out) { ENTER(); RETURN(info_by_index(hdi, index, 1, out)); }
API PylonDeviceInfoGetPropertyValueByIndexBstr(void *hdi, size_t index, void **out) { ENTER(); RETURN(info_by_index(hdi, index, 0, out)); }

API PylonDeviceInfoGetPropertyValueByNameBstr(void *hdi, const char *name, void **out)
{
    ENTER_INIT();
    cam_t *c = NULL;
    char buf[128];
    int32_t rc = reg_get(hdi, K_DEVINFO, &c);
    if (rc)
        RETURN(rc);
    for (int k = 0; k < NKEYS; k++)
        if (!strcmp(g_keys[k], name)) {
            info_value(c, k, buf);
            RETURN(py_out(out, buf));
        }
    RETURN(py_fail(PYE_NOT_FOUND, "The device info of %s has no property '%s'", c->model, name));
}

/* ---- enumeration and device handles ---- */
static size_t enumerate(int all)
{
    g_nenum = 0;
    for (int i = 0; i < 3; i++)
        if (all || cam_reachable(&g_cams[i]))
            g_enum[g_nenum++] = &g_cams[i];
    return g_nenum;
}

API PylonEnumerateDevices(size_t *n)
{
    ENTER_INIT();
    *n = enumerate(0);
    RETURN(0);
}

API PylonGigEEnumerateAllDevices(size_t *n)
{
    ENTER_INIT();
    *n = enumerate(1);
    RETURN(0);
}

static int32_t enum_index(size_t index, cam_t **c)
{
    if (index >= (size_t)g_nenum)
        return py_fail(PYE_RANGE, "Device index %zu is past the %d devices of the last enumeration", index, g_nenum);
    *c = g_enum[index];
    return 0;
}

API PylonGetDeviceInfoHandle(size_t index, void **out)
{
    ENTER_INIT();
    cam_t *c = NULL;
    int32_t rc = enum_index(index, &c);
    if (!rc)
        *out = c->info;
    RETURN(rc);
}

static void *new_dev(cam_t *c)
{
    pdev_t *d = calloc(1, sizeof *d);
    d->cam = c;
    nm_init_store(g_tldefs, 1, d->tlst, NULL);
    d->next = g_devs;
    g_devs = d;
    reg_add(d, K_DEV);
    return d;
}

API PylonCreateDeviceByIndex(size_t index, void **out)
{
    ENTER_INIT();
    cam_t *c = NULL;
    int32_t rc = enum_index(index, &c);
    if (!rc)
        *out = new_dev(c);
    RETURN(rc);
}

API PylonCreateDeviceFromDirectShowID(int32_t id, void **out)
{
    ENTER_INIT();
    for (int i = 0, k = 0; i < 3; i++)
        if (cam_reachable(&g_cams[i]) && k++ == id) {
            *out = new_dev(&g_cams[i]);
            RETURN(0);
        }
    RETURN(py_fail(PYE_RANGE, "No reachable camera has DirectShow id %d", id));
}

int32_t dev_get(void *h, pdev_t **out, int need_open)
{
    int32_t rc = reg_get(h, K_DEV, out);
    if (!rc && (*out)->removed)
        rc = py_fail(PYE_REMOVED, "Camera %s (%s) was removed", (*out)->cam->model, (*out)->cam->serial);
    if (!rc && need_open && !(*out)->open)
        rc = py_fail(PYE_ORDER, "Camera %s (%s) is not open", (*out)->cam->model, (*out)->cam->serial);
    return rc;
}

/* whether opening c with mode would conflict with its open handles */
static int conflicts(cam_t *c, int mode)
{
    return mode && (c->exclusive || ((mode & 8) && c->held) || (mode & 7 & c->held));
}

static int32_t can_open(cam_t *c, int mode)
{
    if (mode < 0 || mode > 15)
        return py_fail(PYE_ARG, "Access mode %d is unknown", mode);
    if (conflicts(c, mode))
        return py_fail(PYE_ACCESS, "Camera %s (%s) is in use: access mode %d conflicts with its open handles",
                       c->model, c->serial, mode);
    return 0;
}

API PylonIsDeviceAccessible(size_t index, int32_t mode, uint8_t *out)
{
    ENTER_INIT();
    cam_t *c = NULL;
    int32_t rc = enum_index(index, &c);
    if (!rc && (mode < 0 || mode > 15))
        rc = py_fail(PYE_ARG, "Access mode %d is unknown", mode);
    if (!rc)
        *out = !conflicts(c, mode);
    RETURN(rc);
}

static int32_t dev_usable(nodemap_t *m)
{
    pdev_t *d;
    return dev_get(m->owner, &d, 1);
}

static int locked(cam_t *c, int fid)
{
    return c->stg && (fid == CF_WIDTH || fid == CF_HEIGHT || fid == CF_OFFX || fid == CF_OFFY || fid == CF_PIXFMT ||
                      fid == CF_CHUNKMODE || fid == CF_CHUNKEN);
}

static int dev_access(nodemap_t *m, int fid, int acc)
{
    pdev_t *d = m->owner;
    cam_t *c = d->cam;
    if (((fid == CF_EVFRAME || fid == CF_EVTIME) && !c->ev_valid) || (fid == CF_CHUNKTS && !c->chunk_valid[0]) ||
        (fid == CF_CHUNKFC && !c->chunk_valid[1]))
        return AM_NA;
    if (acc == AM_RW && (locked(c, fid) || !(d->mode & 1)))
        return AM_RO;
    if (acc == AM_WO && !(d->mode & 1))
        return AM_NA;
    return acc;
}

static void dev_refresh(nodemap_t *m, int fid)
{
    cam_t *c = ((pdev_t *)m->owner)->cam;
    if (fid == CF_TEMP)
        c->st[CF_TEMP].f[0] = fmin(35.0 + 0.05 * (double)c->frames, 95.0);
}

static void dev_written(nodemap_t *m, int fid)
{
    cam_t *c = ((pdev_t *)m->owner)->cam;
    slot_t *st = c->st;
    if (fid == CF_EXPRAW) {
        st[CF_EXP].f[0] = (double)st[CF_EXPRAW].i[0];
        nm_fire(st, CF_EXP);
    } else if (fid == CF_EXP) {
        st[CF_EXPRAW].i[0] = llround(st[CF_EXP].f[0]);
        nm_fire(st, CF_EXPRAW);
    } else {
        geometry(c);
    }
}

static void dev_close(pdev_t *d);

/* DeviceReset: the camera leaves; its handles fail from now on and it comes back with its
 * defaults, so that the next enumeration lists it again */
static void cam_remove(cam_t *c)
{
    pdev_t *devs[64];
    cb_t *fire[64];
    int n = 0, k = 0;
    for (pdev_t *d = g_devs; d && n < 64; d = d->next)
        if (d->cam == c && !d->removed)
            devs[n++] = d;
    for (int i = 0; i < n; i++)
        if (reg_find(devs[i], K_DEV)) {
            devs[i]->removed = 1;
            dev_close(devs[i]);
        }
    cam_defaults(c);
    for (int i = 0; i < n; i++)
        for (cb_t *cb = reg_find(devs[i], K_DEV) ? devs[i]->cbs : NULL; cb && k < 64; cb = cb->next)
            fire[k++] = cb;
    for (int i = 0; i < k; i++)  /* an earlier callback may have deregistered it or destroyed its device */
        if (reg_find(fire[i], K_DEVCB))
            cb_call(fire[i]);
}

static int32_t dev_exec(nodemap_t *m, int fid)
{
    cam_t *c = ((pdev_t *)m->owner)->cam;
    switch (fid) {
    case CF_ACQSTART:
        cam_acq_start(c);
        break;
    case CF_ACQSTOP:
        c->acquiring = 0;
        break;
    case CF_TRIGSW:
        cam_trigger(c, 0);
        break;
    case CF_RESET:
        cam_remove(c);
        break;
    }
    return 0;
}

static const mapops_t g_devops = { dev_usable, dev_access, dev_refresh, dev_written, dev_exec };
static const mapops_t g_tlops = { dev_usable };

API PylonDeviceOpen(void *h, int32_t mode)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = dev_get(h, &d, 0);
    if (!rc && d->open)
        rc = py_fail(PYE_ORDER, "Camera %s (%s) is already open", d->cam->model, d->cam->serial);
    if (!rc)
        rc = can_open(d->cam, mode);
    if (rc)
        RETURN(rc);
    cam_t *c = d->cam;
    d->open = 1;
    d->mode = mode;
    c->held |= mode & 7;
    c->exclusive |= (mode & 8) != 0;
    d->map = nm_new(g_devdefs, CF_N, c->st, &g_devops, d, c->pixents);
    d->tlmap = nm_new(g_tldefs, 1, d->tlst, &g_tlops, d, NULL);
    RETURN(0);
}

static void files_close(pdev_t *d);

static void dev_close(pdev_t *d)
{
    if (!d->open)
        return;
    d->open = 0;
    if (d->mode & 1)
        d->cam->acquiring = 0;
    files_close(d);
    grab_free_dev(d);
    nm_free(d->map);
    nm_free(d->tlmap);
    d->map = d->tlmap = NULL;
    d->cam->held &= ~(d->mode & 7);
    if (d->mode & 8)
        d->cam->exclusive = 0;
}

API PylonDeviceClose(void *h)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = reg_get(h, K_DEV, &d);
    if (!rc && !d->open && !d->removed)
        rc = py_fail(PYE_ORDER, "Camera %s (%s) is not open", d->cam->model, d->cam->serial);
    if (!rc)
        dev_close(d);
    RETURN(rc);
}

static void dev_destroy(pdev_t *d)
{
    dev_close(d);
    for (pdev_t **pp = &g_devs; *pp; pp = &(*pp)->next)
        if (*pp == d) {
            *pp = d->next;
            break;
        }
    cb_clear(&d->cbs);
    reg_del(d);
    free(d);
}

API PylonDestroyDevice(void *h)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = reg_get(h, K_DEV, &d);
    if (!rc)
        dev_destroy(d);
    RETURN(rc);
}

API PylonDeviceIsOpen(void *h, uint8_t *out)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = dev_get(h, &d, 0);
    if (!rc)
        *out = (uint8_t)d->open;
    RETURN(rc);
}

API PylonDeviceAccessMode(void *h, int32_t *out)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = dev_get(h, &d, 1);
    if (!rc)
        *out = d->mode;
    RETURN(rc);
}

API PylonDeviceGetDeviceInfoHandle(void *h, void **out)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = dev_get(h, &d, 0);
    if (!rc)
        *out = d->cam->info;
    RETURN(rc);
}

API PylonDeviceGetNodeMap(void *h, void **out)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = dev_get(h, &d, 1);
    if (!rc)
        *out = d->map;
    RETURN(rc);
}

API PylonDeviceGetTLNodeMap(void *h, void **out)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = dev_get(h, &d, 1);
    if (!rc)
        *out = d->tlmap;
    RETURN(rc);
}

int32_t dev_get_format(void *hdev, int32_t *pixtype, uint32_t *w, uint32_t *h)
{
    pdev_t *d;
    int32_t rc = dev_get(hdev, &d, 1);
    if (!rc) {
        *pixtype = (int32_t)d->cam->st[CF_PIXFMT].i[0];
        *w = (uint32_t)d->cam->st[CF_WIDTH].i[0];
        *h = (uint32_t)d->cam->st[CF_HEIGHT].i[0];
    }
    return rc;
}

void devs_free_all(void)
{
    while (g_devs)
        dev_destroy(g_devs);
    for (int i = 0; i < 3; i++)
        reg_del(&g_cams[i]);
    g_nenum = 0;
}

/* ---- features by name ---- */
static int32_t feature(void *h, const char *name, int type, int acc, node_t **out)
{
    pdev_t *d;
    int32_t rc = dev_get(h, &d, 1);
    if (rc)
        return rc;
    *out = nm_find(d->map, name);
    if (!*out || (*out)->ent >= 0)
        return py_fail(PYE_NOT_FOUND, "Camera %s has no feature '%s'", d->cam->model, name);
    return nm_check(*out, type, acc);
}

#define FEATURE(type, acc) node_t *n; int32_t rc = feature(h, name, type, acc, &n); \
    if (rc) RETURN(rc); \
    nodemap_t *m = n->map; slot_t *s = &m->store[n->fid]; (void)s

API PylonDeviceSetIntegerFeature(void *h, const char *name, int64_t v)
{
    ENTER_INIT();
    FEATURE(NT_INT, AM_WO);
    RETURN(nm_set_int(m, n->fid, v, 1));
}

API PylonDeviceGetIntegerFeature(void *h, const char *name, int64_t *v)
{
    ENTER_INIT();
    FEATURE(NT_INT, AM_RO);
    RETURN(nm_get_int(m, n->fid, v));
}

API PylonDeviceGetIntegerFeatureMin(void *h, const char *name, int64_t *v)
{
    ENTER_INIT();
    FEATURE(NT_INT, 0);
    *v = s->min;
    RETURN(0);
}

API PylonDeviceGetIntegerFeatureMax(void *h, const char *name, int64_t *v)
{
    ENTER_INIT();
    FEATURE(NT_INT, 0);
    *v = s->max;
    RETURN(0);
}

API PylonDeviceGetIntegerFeatureInc(void *h, const char *name, int64_t *v)
{
    ENTER_INIT();
    FEATURE(NT_INT, 0);
    *v = s->inc;
    RETURN(0);
}

API PylonDeviceSetFloatFeature(void *h, const char *name, double v)
{
    ENTER_INIT();
    FEATURE(NT_FLOAT, AM_WO);
    RETURN(nm_set_float(m, n->fid, v, 1));
}

API PylonDeviceGetFloatFeature(void *h, const char *name, double *v)
{
    ENTER_INIT();
    FEATURE(NT_FLOAT, AM_RO);
    RETURN(nm_get_float(m, n->fid, v));
}

API PylonDeviceGetFloatFeatureMin(void *h, const char *name, double *v)
{
    ENTER_INIT();
    FEATURE(NT_FLOAT, 0);
    *v = s->fmin;
    RETURN(0);
}

API PylonDeviceGetFloatFeatureMax(void *h, const char *name, double *v)
{
    ENTER_INIT();
    FEATURE(NT_FLOAT, 0);
    *v = s->fmax;
    RETURN(0);
}

API PylonDeviceSetBooleanFeature(void *h, const char *name, uint8_t v)
{
    ENTER_INIT();
    FEATURE(NT_BOOL, AM_WO);
    RETURN(nm_set_int(m, n->fid, v != 0, 1));
}

API PylonDeviceGetBooleanFeature(void *h, const char *name, uint8_t *v)
{
    ENTER_INIT();
    FEATURE(NT_BOOL, AM_RO);
    int64_t iv;
    nm_get_int(m, n->fid, &iv);
    *v = iv != 0;
    RETURN(0);
}

API PylonDeviceExecuteCommandFeature(void *h, const char *name)
{
    ENTER_INIT();
    FEATURE(NT_CMD, AM_WO);
    RETURN(m->ops->exec(m, n->fid));
}

API PylonDeviceIsCommandDone(void *h, const char *name, uint8_t *v)
{
    ENTER_INIT();
    FEATURE(NT_CMD, 0);
    *v = 1;
    RETURN(0);
}

API PylonDeviceFeatureFromString(void *h, const char *name, const char *value)
{
    ENTER_INIT();
    FEATURE(-2, 0);
    RETURN(nm_from_string(n, value, 1));
}

API PylonDeviceFeatureToStringBstr(void *h, const char *name, void **out)
{
    ENTER_INIT();
    FEATURE(-2, 0);
    char buf[128];
    rc = nm_to_string(n, buf, sizeof buf);
    RETURN(rc ? rc : py_out(out, buf));
}

/* the access of a feature by name, AM_NI when the camera has no such feature */
static int32_t feature_access(void *h, const char *name, int *acc)
{
    pdev_t *d;
    int32_t rc = dev_get(h, &d, 1);
    node_t *n = rc ? NULL : nm_find(d->map, name);
    *acc = n && n->ent < 0 ? nm_access(n) : AM_NI;
    return rc;
}

/* FeatureIs...Vb: which 0 implemented, 1 available, 2 readable, 3 writable; -1 for true */
static int32_t feature_is(void *h, const char *name, int which, int16_t *out)
{
    ENTER_INIT();
    int a;
    int32_t rc = feature_access(h, name, &a);
    int yes = which == 0 ? a != AM_NI : which == 1 ? (a != AM_NI && a != AM_NA)
            : which == 2 ? (a == AM_RO || a == AM_RW) : (a == AM_WO || a == AM_RW);
    *out = yes ? -1 : 0;
    RETURN(rc);
}

API PylonDeviceFeatureIsImplementedVb(void *h, const char *name, int16_t *out) { ENTER(); RETURN(feature_is(h, name, 0, out)); }
API PylonDeviceFeatureIsAvailableVb(void *h, const char *name, int16_t *out) { ENTER(); RETURN(feature_is(h, name, 1, out)); }
API PylonDeviceFeatureIsReadableVb(void *h, const char *name, int16_t *out) { ENTER(); RETURN(feature_is(h, name, 2, out)); }
API PylonDeviceFeatureIsWritableVb(void *h, const char *name, int16_t *out) { ENTER(); RETURN(feature_is(h, name, 3, out)); }

API PylonDeviceFeatureGetAccessMode(void *h, const char *name, int32_t *out)
{
    ENTER_INIT();
    int a;
    int32_t rc = feature_access(h, name, &a);
    *out = a;
    RETURN(rc);
}

/* ---- register port: 4 KiB of register memory per camera ---- */
static int32_t port_io(pdev_t *d, uint8_t *buf, int64_t addr, size_t len, int write)
{
    if (addr < 0 || len > sizeof d->cam->regs || (uint64_t)addr > sizeof d->cam->regs - len)
        return py_fail(PYE_RANGE, "Register range 0x%llx + %zu is outside the %zu bytes of camera %s",
                       (long long)addr, len, sizeof d->cam->regs, d->cam->model);
    if (write && !(d->mode & 1))
        return py_fail(PYE_ACCESS, "Writing registers of camera %s needs control access", d->cam->model);
    if (write)
        memcpy(d->cam->regs + addr, buf, len);
    else
        memcpy(buf, d->cam->regs + addr, len);
    return 0;
}

static int32_t dev_port(void *h, void *buf, int64_t addr, size_t len, int write)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = dev_get(h, &d, 1);
    RETURN(rc ? rc : port_io(d, buf, addr, len, write));
}

API PylonDevicePortRead(void *h, void *buf, int64_t addr, size_t len) { ENTER(); RETURN(dev_port(h, buf, addr, len, 0)); }
API PylonDevicePortWrite(void *h, void *buf, int64_t addr, size_t len) { ENTER(); RETURN(dev_port(h, buf, addr, len, 1)); }

static int32_t node_port(void *h, void *buf, int64_t addr, size_t len, int write)
{
    ENTER_INIT();
    node_t *n;
    int32_t rc = reg_get(h, K_NODE, &n);
    if (!rc)
        rc = nm_check(n, NT_PORT, 0);
    if (!rc && n->map->defs != g_devdefs)
        rc = py_fail(PYE_TYPE, "Node '%s' is not a camera port", n->name);
    RETURN(rc ? rc : port_io(n->map->owner, buf, addr, len, write));
}

API GenApiPortRead(void *h, void *buf, int64_t addr, size_t len) { ENTER(); RETURN(node_port(h, buf, addr, len, 0)); }
API GenApiPortWrite(void *h, void *buf, int64_t addr, size_t len) { ENTER(); RETURN(node_port(h, buf, addr, len, 1)); }

/* ---- camera files ---- */
static const char *g_files[2] = { "UserData", "UserSet1" };
/* an open camera file, valid while the device handle it was opened through is open */
typedef struct cfile { pdev_t *dev; cam_t *cam; int idx, write; size_t pos; struct cfile *next; } cfile_t;
static cfile_t *g_cfiles;

static void file_free(cfile_t *f)
{
    for (cfile_t **pp = &g_cfiles; *pp; pp = &(*pp)->next)
        if (*pp == f) {
            *pp = f->next;
            break;
        }
    reg_del(f);
    free(f);
}

static void files_close(pdev_t *d)
{
    for (cfile_t *f = g_cfiles, *next; f; f = next) {
        next = f->next;
        if (f->dev == d)
            file_free(f);
    }
}

static int32_t file_map(void *hmap, nodemap_t **m, int *supported)
{
    int32_t rc = nm_get_map(hmap, m);
    *supported = !rc && (*m)->defs == g_devdefs;
    return rc;
}

static int file_index(const char *name)
{
    for (int i = 0; i < 2; i++)
        if (!strcmp(g_files[i], name))
            return i;
    return -1;
}

API GenApiFilesAreSupported(void *hmap, uint8_t *out)
{
    ENTER_INIT();
    nodemap_t *m;
    int ok;
    int32_t rc = file_map(hmap, &m, &ok);
    *out = (uint8_t)ok;
    RETURN(rc);
}

API GenApiFileExists(void *hmap, const char *name, uint8_t *out)
{
    ENTER_INIT();
    nodemap_t *m;
    int ok;
    int32_t rc = file_map(hmap, &m, &ok);
    *out = ok && file_index(name) >= 0;
    RETURN(rc);
}

API GenApiFileOpen(void *hmap, const char *name, int mode, void **out)
{
    ENTER_INIT();
    nodemap_t *m;
    int ok;
    int32_t rc = file_map(hmap, &m, &ok);
    if (rc)
        RETURN(rc);
    if (!ok)
        RETURN(py_fail(PYE_UNSUPPORTED, "Node map holds no files, cannot open '%s'", name));
    int idx = file_index(name);
    if (idx < 0)
        RETURN(py_fail(PYE_NOT_FOUND, "The camera has no file '%s'", name));
    if (mode != 0 && !(((pdev_t *)m->owner)->mode & 1))
        RETURN(py_fail(PYE_ACCESS, "Writing file '%s' needs control access", name));
    cfile_t *f = calloc(1, sizeof *f);
    f->dev = m->owner;
    f->cam = f->dev->cam;
    f->idx = idx;
    f->next = g_cfiles;
    g_cfiles = f;
    f->write = mode != 0;
    if (f->write)
        f->cam->filelen[idx] = 0;
    reg_add(f, K_FILE);
    *out = f;
    RETURN(0);
}

API GenApiFileClose(void *h)
{
    ENTER_INIT();
    cfile_t *f;
    int32_t rc = reg_get(h, K_FILE, &f);
    if (!rc)
        file_free(f);
    RETURN(rc);
}

API GenApiFileRead(void *h, void *buf, size_t *len)
{
    ENTER_INIT();
    cfile_t *f;
    int32_t rc = reg_get(h, K_FILE, &f);
    if (!rc && f->write)
        rc = py_fail(PYE_ACCESS, "File '%s' is open for writing, not reading", g_files[f->idx]);
    if (rc)
        RETURN(rc);
    /* another handle may have truncated the file below the position */
    size_t n = f->pos < f->cam->filelen[f->idx] ? f->cam->filelen[f->idx] - f->pos : 0;
    if (*len < n)
        n = *len;
    memcpy(buf, f->cam->files[f->idx] + f->pos, n);
    f->pos += n;
    *len = n;
    RETURN(0);
}

API GenApiFileWrite(void *h, const void *buf, size_t len)
{
    ENTER_INIT();
    cfile_t *f;
    int32_t rc = reg_get(h, K_FILE, &f);
    if (!rc && !f->write)
        rc = py_fail(PYE_ACCESS, "File '%s' is open for reading, not writing", g_files[f->idx]);
    if (!rc && len > sizeof f->cam->files[0] - f->pos)
        rc = py_fail(PYE_RANGE, "File '%s' holds at most %zu bytes", g_files[f->idx], sizeof f->cam->files[0]);
    if (rc)
        RETURN(rc);
    memcpy(f->cam->files[f->idx] + f->pos, buf, len);
    f->pos += len;
    if (f->pos > f->cam->filelen[f->idx])
        f->cam->filelen[f->idx] = f->pos;
    RETURN(0);
}

/* ---- removal callbacks ---- */
API PylonDeviceRegisterRemovalCallback(void *h, void (*fn)(void *), void **out)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = dev_get(h, &d, 0);
    if (!rc)
        *out = cb_add(&d->cbs, fn, d, K_DEVCB);
    RETURN(rc);
}

API PylonDeviceDeregisterRemovalCallback(void *h, void *hcb)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = reg_get(h, K_DEV, &d);
    if (rc || cb_del(&d->cbs, hcb))
        RETURN(rc);
    RETURN(py_fail(PYE_INVALID_HANDLE, "Removal callback %p is not registered on the device", hcb));
}
