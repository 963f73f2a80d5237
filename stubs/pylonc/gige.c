/* Stand-in for the native camera runtime (PylonC_v5_2.dll): the GigE entries. IP configuration
 * of the simulated cameras by MAC address or device handle, announcement of remote addresses and
 * action commands, which trigger the cameras they reach. No packet is sent: the cameras are the
 * simulated ones of camera.c and every answer is computed from their settings. */
#define _GNU_SOURCE
#include "pylonc.h"
#include <stdio.h>
#include <string.h>
#include <strings.h>

/* mirror of PylonGigEActionCommandResultInternal */
typedef struct actresult { char DeviceAddress[16]; int32_t Status; } actresult_t;
#define ACTION_OK 0
#define ACTION_LATE (-0x1EFE7FED + 3)  /* PylonGigEActionCommandStatus_ActionLate = NoRefTime + 3 */
#define ADAPTER_IP   0x7F000001u       /* the stand-in's adapter 127.0.0.1 / 255.255.255.0 */
#define ADAPTER_MASK 0xFFFFFF00u

/* the camera with that MAC address; NULL without failing unless must */
static int32_t by_mac(const char *mac, cam_t **out, int must)
{
    *out = NULL;
    for (int i = 0; mac && i < 3; i++)
        if (!strcasecmp(g_cams[i].mac, mac))
            *out = &g_cams[i];
    return *out || !must ? 0 : py_fail(PYE_ARG, "No camera has the MAC address '%s'", mac ? mac : "(null)");
}

static int32_t parse(const char *s, uint32_t *out)
{
    return ip_parse(s, out) ? 0 : py_fail(PYE_ARG, "'%s' is not an IP address", s ? s : "(null)");
}

/* ip, mask, gw into v[0..2]; fails naming the first malformed one */
static int32_t parse3(const char *ip, const char *mask, const char *gw, uint32_t v[3])
{
    int32_t rc = parse(ip, &v[0]);
    if (!rc)
        rc = parse(mask, &v[1]);
    return rc ? rc : parse(gw, &v[2]);
}

static void set_current(cam_t *c, uint32_t ip, uint32_t mask, uint32_t gw, int how)
{
    c->ip = ip;
    c->mask = mask;
    c->gw = gw;
    c->current = how;
}

API PylonGigEForceIp(const char *mac, const char *ip, const char *mask, const char *gw)
{
    ENTER_INIT();
    cam_t *c;
    uint32_t v[3];
    int32_t rc = by_mac(mac, &c, 1);
    if (!rc)
        rc = parse3(ip, mask, gw, v);
    if (!rc)
        set_current(c, v[0], v[1], v[2], 0);
    RETURN(rc);
}

API PylonGigERestartIpConfiguration(const char *mac)
{
    ENTER_INIT();
    cam_t *c;
    uint32_t factory;
    int32_t rc = by_mac(mac, &c, 1);
    if (rc)
        RETURN(rc);
    if (c->options & 1) {
        set_current(c, c->pip, c->pmask, c->pgw, 1);
    } else {
        ip_parse(c->factory_ip, &factory);
        set_current(c, factory, ADAPTER_MASK, 0, 4);
    }
    RETURN(0);
}

static void set_options(cam_t *c, uint8_t persistent, uint8_t dhcp)
{
    c->options = (c->options & 4) | (persistent ? 1 : 0) | (dhcp ? 2 : 0);
}

/* the camera of an open device handle; changing its configuration needs control access */
static int32_t dev_config(void *h, pdev_t **d, int write)
{
    int32_t rc = dev_get(h, d, 1);
    if (!rc && write && !((*d)->mode & 1))
        rc = py_fail(PYE_ACCESS, "Changing the IP configuration of camera %s needs control access", (*d)->cam->model);
    return rc;
}

API PylonGigEChangeIpConfiguration(void *h, uint8_t persistent, uint8_t dhcp)
{
    ENTER_INIT();
    pdev_t *d;
    int32_t rc = dev_config(h, &d, 1);
    if (!rc)
        set_options(d->cam, persistent, dhcp);
    RETURN(rc);
}

API PylonGigESetPersistentIpAddress(void *h, const char *ip, const char *mask, const char *gw)
{
    ENTER_INIT();
    pdev_t *d;
    uint32_t v[3];
    int32_t rc = dev_config(h, &d, 1);
    if (!rc)
        rc = parse3(ip, mask, gw, v);
    if (!rc) {
        d->cam->pip = v[0];
        d->cam->pmask = v[1];
        d->cam->pgw = v[2];
    }
    RETURN(rc);
}

API PylonGigEGetPersistentIpAddressBstr(void *h, void **ip, void **mask, void **gw)
{
    ENTER_INIT();
    pdev_t *d;
    char s[3][16];
    int32_t rc = dev_config(h, &d, 0);
    if (rc)
        RETURN(rc);
    ip_format(d->cam->pip, s[0]);
    ip_format(d->cam->pmask, s[1]);
    ip_format(d->cam->pgw, s[2]);
    py_out(ip, s[0]);
    py_out(mask, s[1]);
    RETURN(py_out(gw, s[2]));
}

API PylonGigEBroadcastIpConfiguration(const char *mac, uint8_t persistent, uint8_t dhcp, const char *ip,
                                      const char *mask, const char *gw, const char *name, uint8_t *retval)
{
    ENTER_INIT();
    cam_t *c;
    uint32_t v[3];
    int32_t rc = parse3(ip, mask, gw, v);
    if (!rc)
        rc = by_mac(mac, &c, 0);
    if (rc)
        RETURN(rc);
    *retval = c != NULL;
    if (!c)
        RETURN(0);
    set_options(c, persistent, dhcp);
    c->pip = v[0];
    c->pmask = v[1];
    c->pgw = v[2];
    set_current(c, v[0], v[1], v[2], 1);
    if (name) {
        snprintf(c->st[CF_USERID].s, sizeof c->st[CF_USERID].s, "%s", name);
        nm_fire(c->st, CF_USERID);
    }
    RETURN(0);
}

API PylonGigEAnnounceRemoteDevice(const char *ip)
{
    ENTER_INIT();
    uint32_t a;
    int32_t rc = parse(ip, &a);
    if (rc)
        RETURN(rc);
    for (int i = 0; i < g_nannounced; i++)
        if (g_announced[i] == a)
            RETURN(0);
    if (g_nannounced == (int)(sizeof g_announced / sizeof *g_announced))
        RETURN(py_fail(PYE_RANGE, "Cannot announce %s: %d addresses are announced already", ip, g_nannounced));
    g_announced[g_nannounced++] = a;
    RETURN(0);
}

API PylonGigERenounceRemoteDevice(const char *ip, uint8_t *found)
{
    ENTER_INIT();
    uint32_t a;
    int32_t rc = parse(ip, &a);
    if (rc)
        RETURN(rc);
    *found = 0;
    for (int i = 0; i < g_nannounced; i++)
        if (g_announced[i] == a) {
            g_announced[i] = g_announced[--g_nannounced];
            *found = 1;
            break;
        }
    RETURN(0);
}

/* triggers the cameras the command reaches; answers up to *num of them in res (none when res is
 * NULL) and passes back the count written */
static int32_t action(uint32_t dkey, uint32_t gkey, uint32_t gmask, int scheduled, uint64_t when,
                      const char *addr, uint32_t *num, actresult_t *res)
{
    uint32_t a, cap = res && num ? *num : 0, n = 0;
    int32_t rc = parse(addr, &a);
    if (rc)
        return rc;
    int broadcast = a == 0xFFFFFFFFu || a == ((ADAPTER_IP & ADAPTER_MASK) | ~ADAPTER_MASK);
    for (int i = 0; broadcast && i < 3; i++) {
        cam_t *c = &g_cams[i];
        slot_t *st = c->st;
        if (!cam_reachable(c) || st[CF_ACTDEV].i[0] != dkey || st[CF_ACTGRP].i[0] != gkey
            || !(st[CF_ACTMASK].i[0] & gmask))
            continue;
        int late = scheduled && when < cam_clock(c);
        cam_trigger(c, 1);
        if (n < cap) {
            ip_format(c->ip, res[n].DeviceAddress);
            res[n++].Status = late ? ACTION_LATE : ACTION_OK;
        }
    }
    if (num)
        *num = n;
    return 0;
}

API PylonGigEIssueActionCommand(uint32_t dkey, uint32_t gkey, uint32_t gmask, const char *addr, uint32_t timeout,
                                uint32_t *num, actresult_t *res)
{
    ENTER_INIT();
    (void)timeout; /* the simulated cameras answer at once */
    RETURN(action(dkey, gkey, gmask, 0, 0, addr, num, res));
}

API PylonGigEIssueScheduledActionCommand(uint32_t dkey, uint32_t gkey, uint32_t gmask, uint64_t when, const char *addr,
                                         uint32_t timeout, uint32_t *num, actresult_t *res)
{
    ENTER_INIT();
    (void)timeout;
    RETURN(action(dkey, gkey, gmask, 1, when, addr, num, res));
}
