/* Stand-in for the native camera runtime (PylonC_v5_2.dll): the node engine behind every node
 * map (device, transport layer, grabbers, converter) and the GenApi node entry points. Values
 * live in a store of slots shared by the maps over the same object; rules (access, range,
 * increment, selectors, callbacks) are applied here, owner-specific behaviour comes through
 * the map's hooks. */
#define _GNU_SOURCE
#include "pylonc.h"
#include <ctype.h>
#include <limits.h>
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static nodemap_t *g_maps;
static const char *type_names[] = { "Integer", "Boolean", "Float", "Command", "String",
                                    "Enumeration", "EnumEntry", "Category" };

static const char *type_name(int t)
{
    return t == NT_PORT ? "Port" : type_names[t];
}

/* parses the entries of an enum feature into out (may be NULL), returns their count */
static int parse_ents(const fdef_t *d, const char *pixents, struct ent *out)
{
    const char *p = d->ents ? d->ents : pixents;
    int n = 0;
    while (p && *p) {
        size_t len = strcspn(p, "|");
        if (out) {
            snprintf(out[n].sym, sizeof out[n].sym, "%.*s", (int)len, p);
            out[n].val = (d->flags & F_PIXENUM) ? pix_from_name(out[n].sym) : n;
        }
        n++;
        p += len + (p[len] == '|');
    }
    return n;
}

void nm_init_store(const fdef_t *defs, int n, slot_t *store, const char *pixents)
{
    for (int f = 0; f < n; f++) {
        const fdef_t *d = &defs[f];
        slot_t *s = &store[f];
        memset(s, 0, sizeof *s);
        s->min = (int64_t)d->min;
        s->max = (int64_t)d->max;
        s->inc = d->inc > 0 ? (int64_t)d->inc : 1;
        s->fmin = d->min;
        s->fmax = d->max;
        int64_t iv = (int64_t)d->def;
        if (d->type == NT_ENUM) {
            struct ent e[16];
            parse_ents(d, pixents, e);
            iv = e[(int)d->def].val;
        } else if (d->type == NT_STR && d->ents) {
            snprintf(s->s, sizeof s->s, "%s", d->ents);
        }
        for (int k = 0; k < NSEL; k++) {
            s->i[k] = iv;
            s->f[k] = d->def;
        }
    }
}

int nm_fid(const fdef_t *defs, int n, const char *name)
{
    for (int f = 0; f < n; f++)
        if (!strcmp(defs[f].name, name))
            return f;
    return -1;
}

static node_t *new_node(nodemap_t *m, int fid, int ent, const char *name)
{
    node_t *nd = calloc(1, sizeof *nd);
    nd->map = m;
    nd->fid = fid;
    nd->ent = ent;
    nd->imp_acc = AM_RW;
    nd->last = NAN;
    snprintf(nd->name, sizeof nd->name, "%s", name);
    m->nodes[m->nnodes++] = nd;
    reg_add(nd, K_NODE);
    return nd;
}

nodemap_t *nm_new(const fdef_t *defs, int n, slot_t *store, const mapops_t *ops, void *owner,
                  const char *pixents)
{
    nodemap_t *m = calloc(1, sizeof *m);
    m->defs = defs;
    m->ndefs = n;
    m->store = store;
    m->ops = ops;
    m->owner = owner;
    m->ent0 = calloc(n, sizeof(int));
    m->nent = calloc(n, sizeof(int));
    int total = 0;
    for (int f = 0; f < n; f++)
        if (defs[f].type == NT_ENUM) {
            m->ent0[f] = total;
            total += m->nent[f] = parse_ents(&defs[f], pixents, NULL);
        }
    m->ents = calloc(total + 1, sizeof *m->ents);
    m->nodes = calloc(n + total, sizeof(node_t *));
    m->fnode = calloc(n, sizeof(node_t *));
    for (int f = 0; f < n; f++)
        m->fnode[f] = new_node(m, f, -1, defs[f].name);
    for (int f = 0; f < n; f++)
        if (defs[f].type == NT_ENUM) {
            parse_ents(&defs[f], pixents, &m->ents[m->ent0[f]]);
            for (int e = 0; e < m->nent[f]; e++) {
                char name[64];
                snprintf(name, sizeof name, "EnumEntry_%s_%s", defs[f].name, m->ents[m->ent0[f] + e].sym);
                new_node(m, f, e, name);
            }
        }
    m->next = g_maps;
    g_maps = m;
    reg_add(m, K_MAP);
    return m;
}

void nm_free(nodemap_t *m)
{
    if (!m)
        return;
    for (nodemap_t **pp = &g_maps; *pp; pp = &(*pp)->next)
        if (*pp == m) {
            *pp = m->next;
            break;
        }
    for (int i = 0; i < m->nnodes; i++) {
        node_t *nd = m->nodes[i];
        cb_clear(&nd->cbs);
        reg_del(nd);
        free(nd);
    }
    reg_del(m);
    free(m->nodes);
    free(m->fnode);
    free(m->ents);
    free(m->ent0);
    free(m->nent);
    free(m);
}

node_t *nm_find(nodemap_t *m, const char *name)
{
    for (int i = 0; i < m->nnodes; i++)
        if (!strcmp(m->nodes[i]->name, name))
            return m->nodes[i];
    return NULL;
}

int nm_selidx(nodemap_t *m, int fid)
{
    int sel = m->defs[fid].sel;
    if (sel < 0)
        return 0;
    int64_t k = m->store[sel].i[0];
    return k >= 0 && k < NSEL ? (int)k : 0;
}

static int cap_access(int acc, int imposed)
{
    if (imposed == AM_RW || acc == AM_NI)
        return acc;
    if (imposed == AM_NA || imposed == AM_NI)
        return imposed;
    if (imposed == AM_RO)
        return acc == AM_RW || acc == AM_RO ? AM_RO : AM_NA;
    return acc == AM_RW || acc == AM_WO ? AM_WO : AM_NA;
}

int nm_access(node_t *n)
{
    nodemap_t *m = n->map;
    int acc;
    if (n->ent >= 0) {
        acc = nm_access(m->fnode[n->fid]) == AM_NA ? AM_NA : AM_RO;
    } else {
        acc = F_ACC(m->defs[n->fid].flags);
        if (m->ops && m->ops->access)
            acc = m->ops->access(m, n->fid, acc);
    }
    return cap_access(acc, n->imp_acc);
}

void nm_fire(slot_t *store, int fid)
{
    int k = 0;
    for (nodemap_t *m = g_maps; m; m = m->next)
        if (m->store == store && fid < m->ndefs)
            for (cb_t *c = m->fnode[fid]->cbs; c; c = c->next)
                k++;
    if (!k)
        return;
    cb_t **list = malloc(k * sizeof *list);
    k = 0;
    for (nodemap_t *m = g_maps; m; m = m->next)
        if (m->store == store && fid < m->ndefs)
            for (cb_t *c = m->fnode[fid]->cbs; c; c = c->next)
                list[k++] = c;
    for (int i = 0; i < k; i++)
        if (reg_find(list[i], K_CB)) /* an earlier callback may have deregistered it */
            cb_call(list[i]);
    free(list);
}

int32_t nm_check(node_t *n, int type, int acc)
{
    const fdef_t *d = &n->map->defs[n->fid];
    int t = n->ent >= 0 ? NT_ENTRY : d->type;
    if (n->map->ops && n->map->ops->usable) {
        int32_t rc = n->map->ops->usable(n->map);
        if (rc)
            return rc;
    }
    if (type != -2 && t != type)
        return py_fail(PYE_TYPE, "Node '%s' is a %s node, not a %s node", n->name, type_name(t), type_name(type));
    int a = nm_access(n);
    if (acc == AM_RO && a != AM_RO && a != AM_RW)
        return py_fail(PYE_ACCESS, "Node '%s' is not readable", n->name);
    if (acc == AM_WO && a != AM_WO && a != AM_RW)
        return py_fail(PYE_ACCESS, "Node '%s' is not writable", n->name);
    return 0;
}

/* reacts to a stored value and fires the callbacks; 0 when a callback closed the map */
static int after_write(nodemap_t *m, int fid)
{
    const fdef_t *defs = m->defs;
    slot_t *store = m->store;
    int n = m->ndefs;
    if (m->ops && m->ops->written)
        m->ops->written(m, fid);
    nm_fire(store, fid);
    for (int f = 0; f < n; f++)
        if (defs[f].sel == fid)
            nm_fire(store, f);
    return reg_find(m, K_MAP) != NULL;
}

int32_t nm_get_int(nodemap_t *m, int fid, int64_t *v)
{
    *v = m->store[fid].i[nm_selidx(m, fid)];
    return 0;
}

int32_t nm_get_float(nodemap_t *m, int fid, double *v)
{
    *v = m->store[fid].f[nm_selidx(m, fid)];
    return 0;
}

int32_t nm_set_int(nodemap_t *m, int fid, int64_t v, int verify)
{
    slot_t *s = &m->store[fid];
    const char *name = m->defs[fid].name;
    int64_t lo = m->defs[fid].type == NT_BOOL ? 0 : s->min, hi = m->defs[fid].type == NT_BOOL ? 1 : s->max;
    if (v < lo || v > hi)
        return py_fail(PYE_RANGE, "Value %lld of node '%s' is out of range [%lld, %lld]",
                       (long long)v, name, (long long)lo, (long long)hi);
    if ((v - lo) % s->inc) {
        if (verify)
            return py_fail(PYE_RANGE, "Value %lld of node '%s' does not fit its increment %lld",
                           (long long)v, name, (long long)s->inc);
        v -= (v - lo) % s->inc;
    }
    s->i[nm_selidx(m, fid)] = v;
    if (!after_write(m, fid))
        return 0;
    int64_t back;
    nm_get_int(m, fid, &back);
    if (verify && back != v)
        return py_fail(PYE_RANGE, "Node '%s' reads back %lld after %lld was written", name, (long long)back, (long long)v);
    return 0;
}

int32_t nm_set_float(nodemap_t *m, int fid, double v, int verify)
{
    slot_t *s = &m->store[fid];
    const char *name = m->defs[fid].name;
    if (!(v >= s->fmin && v <= s->fmax))
        return py_fail(PYE_RANGE, "Value %g of node '%s' is out of range [%g, %g]", v, name, s->fmin, s->fmax);
    s->f[nm_selidx(m, fid)] = v;
    if (!after_write(m, fid))
        return 0;
    double back;
    nm_get_float(m, fid, &back);
    if (verify && back != v)
        return py_fail(PYE_RANGE, "Node '%s' reads back %g after %g was written", name, back, v);
    return 0;
}

int32_t nm_set_enum(nodemap_t *m, int fid, int64_t value)
{
    for (int e = 0; e < m->nent[fid]; e++)
        if (m->ents[m->ent0[fid] + e].val == value) {
            m->store[fid].i[nm_selidx(m, fid)] = value;
            after_write(m, fid);
            return 0;
        }
    return py_fail(PYE_ARG, "Node '%s' has no entry of value %lld", m->defs[fid].name, (long long)value);
}

static struct ent *cur_entry(nodemap_t *m, int fid)
{
    int64_t v;
    nm_get_int(m, fid, &v);
    for (int e = 0; e < m->nent[fid]; e++)
        if (m->ents[m->ent0[fid] + e].val == v)
            return &m->ents[m->ent0[fid] + e];
    return NULL;
}

int32_t nm_from_string(node_t *n, const char *str, int verify)
{
    nodemap_t *m = n->map;
    int fid = n->fid;
    int32_t rc = nm_check(n, -2, AM_WO);
    if (rc)
        return rc;
    char *end = NULL;
    switch (n->ent >= 0 ? NT_ENTRY : m->defs[fid].type) {
    case NT_INT: {
        int hex = str[0] == '0' && (str[1] == 'x' || str[1] == 'X');
        long long v = strtoll(str, &end, hex ? 16 : 10);
        if (*str && end && !*end)
            return nm_set_int(m, fid, v, verify);
        break;
    }
    case NT_FLOAT: {
        double v = strtod(str, &end);
        if (*str && end && !*end)
            return nm_set_float(m, fid, v, verify);
        break;
    }
    case NT_BOOL:
        if (!strcasecmp(str, "true") || !strcmp(str, "1"))
            return nm_set_int(m, fid, 1, verify);
        if (!strcasecmp(str, "false") || !strcmp(str, "0"))
            return nm_set_int(m, fid, 0, verify);
        break;
    case NT_ENUM:
        for (int e = 0; e < m->nent[fid]; e++)
            if (!strcmp(m->ents[m->ent0[fid] + e].sym, str))
                return nm_set_enum(m, fid, m->ents[m->ent0[fid] + e].val);
        return py_fail(PYE_ARG, "Node '%s' has no entry '%s'", n->name, str);
    case NT_STR:
        if (strlen(str) >= sizeof m->store[fid].s)
            return py_fail(PYE_RANGE, "Value '%s' of node '%s' is too long", str, n->name);
        strcpy(m->store[fid].s, str);
        after_write(m, fid);
        return 0;
    default:
        return py_fail(PYE_TYPE, "Node '%s' cannot be set from a string", n->name);
    }
    return py_fail(PYE_ARG, "'%s' is not a valid value for node '%s'", str, n->name);
}

int32_t nm_to_string(node_t *n, char *out, size_t size)
{
    nodemap_t *m = n->map;
    int fid = n->fid;
    int32_t rc = nm_check(n, -2, AM_RO);
    if (rc)
        return rc;
    int64_t iv;
    double fv;
    struct ent *e;
    switch (n->ent >= 0 ? NT_ENTRY : m->defs[fid].type) {
    case NT_INT:
        nm_get_int(m, fid, &iv);
        snprintf(out, size, ((m->defs[fid].flags >> 8) & 7) == REP_HEX ? "0x%llX" : "%lld", (long long)iv);
        return 0;
    case NT_BOOL:
        nm_get_int(m, fid, &iv);
        snprintf(out, size, "%s", iv ? "true" : "false");
        return 0;
    case NT_FLOAT:
        nm_get_float(m, fid, &fv);
        snprintf(out, size, "%.15g", fv);
        return 0;
    case NT_ENUM:
        e = cur_entry(m, fid);
        snprintf(out, size, "%s", e ? e->sym : "");
        return 0;
    case NT_ENTRY:
        snprintf(out, size, "%s", m->ents[m->ent0[fid] + n->ent].sym);
        return 0;
    case NT_STR:
        snprintf(out, size, "%s", m->store[fid].s);
        return 0;
    }
    return py_fail(PYE_TYPE, "Node '%s' has no string value", n->name);
}

/* ---- GenApi entry points ---- */
int32_t nm_get_map(void *h, nodemap_t **m)
{
    int32_t rc = reg_get(h, K_MAP, m);
    if (!rc && (*m)->ops && (*m)->ops->usable)
        rc = (*m)->ops->usable(*m);
    return rc;
}

/* looks up a node handle and checks its type and access */
#define NODE(h, type, acc) node_t *n; int32_t rc = reg_get(h, K_NODE, &n); \
    if (!rc) rc = nm_check(n, type, acc); \
    if (rc) RETURN(rc); \
    nodemap_t *m = n->map; (void)m
#define DEF (&m->defs[n->fid])

API GenApiNodeMapGetNode(void *hmap, const char *name, void **out)
{
    ENTER_INIT();
    nodemap_t *m;
    *out = NULL;
    int32_t rc = nm_get_map(hmap, &m);
    if (!rc)
        *out = nm_find(m, name);
    RETURN(rc);
}

API GenApiNodeMapGetNumNodes(void *hmap, size_t *out)
{
    ENTER_INIT();
    nodemap_t *m;
    int32_t rc = nm_get_map(hmap, &m);
    if (!rc)
        *out = m->nnodes;
    RETURN(rc);
}

API GenApiNodeMapGetNodeByIndex(void *hmap, size_t index, void **out)
{
    ENTER_INIT();
    nodemap_t *m;
    int32_t rc = nm_get_map(hmap, &m);
    if (!rc && index >= (size_t)m->nnodes)
        rc = py_fail(PYE_RANGE, "Node index %zu is past the %d nodes of the node map", index, m->nnodes);
    if (!rc)
        *out = m->nodes[index];
    RETURN(rc);
}

API GenApiNodeMapPoll(void *hmap, int64_t elapsed)
{
    ENTER_INIT();
    nodemap_t *m;
    int32_t rc = nm_get_map(hmap, &m);
    for (int f = 0; !rc && f < m->ndefs; f++) {
        node_t *n = m->fnode[f];
        if (m->defs[f].poll <= 0 || (n->polled += elapsed) < m->defs[f].poll)
            continue;
        n->polled = 0;
        if (m->ops && m->ops->refresh)
            m->ops->refresh(m, f);
        double v;
        int64_t iv;
        if (m->defs[f].type == NT_FLOAT)
            nm_get_float(m, f, &v);
        else
            nm_get_int(m, f, &iv), v = (double)iv;
        if (v != n->last) {
            n->last = v;
            nm_fire(m->store, f);
        }
    }
    RETURN(rc);
}

API GenApiNodeGetAccessMode(void *h, int *out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    *out = nm_access(n);
    RETURN(0);
}

API GenApiNodeGetNameSpace(void *h, int *out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    *out = DEF->flags & F_CUSTOM ? 0 : 1;
    RETURN(0);
}

API GenApiNodeGetVisibility(void *h, int *out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    int v = (DEF->flags >> 4) & 3;
    *out = n->imp_vis > v ? n->imp_vis : v;
    RETURN(0);
}

API GenApiNodeInvalidateNode(void *h)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    nm_fire(m->store, n->fid);
    RETURN(0);
}

API GenApiNodeGetCachingMode(void *h, int *out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    *out = DEF->flags & F_NOCACHE ? 0 : 1;
    RETURN(0);
}

API GenApiNodeGetType(void *h, int *out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    *out = n->ent >= 0 ? NT_ENTRY : DEF->type;
    RETURN(0);
}

API GenApiNodeGetPollingTime(void *h, int64_t *out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    *out = DEF->poll;
    RETURN(0);
}

API GenApiNodeImposeAccessMode(void *h, int mode)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    if (mode < AM_NI || mode > AM_RW)
        RETURN(py_fail(PYE_ARG, "Access mode %d imposed on node '%s' is unknown", mode, n->name));
    n->imp_acc = mode;
    nm_fire(m->store, n->fid);
    RETURN(0);
}

API GenApiNodeImposeVisibility(void *h, int vis)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    if (vis < VIS_BEGINNER || vis > VIS_INVISIBLE)
        RETURN(py_fail(PYE_ARG, "Visibility %d imposed on node '%s' is unknown", vis, n->name));
    n->imp_vis = vis;
    RETURN(0);
}

API GenApiNodeFromStringEx(void *h, uint8_t verify, const char *str)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    RETURN(nm_from_string(n, str, verify));
}

API GenApiNodeFromString(void *h, const char *str)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    RETURN(nm_from_string(n, str, 0));
}

API GenApiNodeGetAlias(void *h, void **out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    *out = n->ent < 0 && DEF->alias >= 0 ? m->fnode[DEF->alias] : NULL;
    RETURN(0);
}

API GenApiIntegerSetValueEx(void *h, uint8_t verify, int64_t v)
{
    ENTER_INIT();
    NODE(h, NT_INT, AM_WO);
    RETURN(nm_set_int(m, n->fid, v, verify));
}

API GenApiIntegerSetValue(void *h, int64_t v)
{
    ENTER();
    RETURN(GenApiIntegerSetValueEx(h, 0, v));
}

API GenApiIntegerGetValueEx(void *h, uint8_t verify, int64_t *v)
{
    ENTER_INIT();
    NODE(h, NT_INT, AM_RO);
    RETURN(nm_get_int(m, n->fid, v));
}

API GenApiIntegerGetValue(void *h, int64_t *v)
{
    ENTER();
    RETURN(GenApiIntegerGetValueEx(h, 0, v));
}

/* min, max and inc of integer nodes: which 0, 1, 2 */
static int32_t int_limit(void *h, int which, int64_t *out)
{
    ENTER_INIT();
    NODE(h, NT_INT, 0);
    slot_t *s = &m->store[n->fid];
    *out = which == 0 ? s->min : which == 1 ? s->max : s->inc;
    RETURN(0);
}

API GenApiIntegerGetMin(void *h, int64_t *out) { ENTER(); RETURN(int_limit(h, 0, out)); }
API GenApiIntegerGetMax(void *h, int64_t *out) { ENTER(); RETURN(int_limit(h, 1, out)); }
API GenApiIntegerGetInc(void *h, int64_t *out) { ENTER(); RETURN(int_limit(h, 2, out)); }

API GenApiIntegerGetRepresentation(void *h, int *out)
{
    ENTER_INIT();
    NODE(h, NT_INT, 0);
    *out = (DEF->flags >> 8) & 7;
    RETURN(0);
}

API GenApiBooleanSetValue(void *h, uint8_t v)
{
    ENTER_INIT();
    NODE(h, NT_BOOL, AM_WO);
    RETURN(nm_set_int(m, n->fid, v != 0, 0));
}

API GenApiBooleanGetValue(void *h, uint8_t *v)
{
    ENTER_INIT();
    NODE(h, NT_BOOL, AM_RO);
    int64_t iv;
    nm_get_int(m, n->fid, &iv);
    *v = iv != 0;
    RETURN(0);
}

API GenApiFloatSetValueEx(void *h, uint8_t verify, double v)
{
    ENTER_INIT();
    NODE(h, NT_FLOAT, AM_WO);
    RETURN(nm_set_float(m, n->fid, v, verify));
}

API GenApiFloatSetValue(void *h, double v)
{
    ENTER();
    RETURN(GenApiFloatSetValueEx(h, 0, v));
}

API GenApiFloatGetValueEx(void *h, uint8_t verify, double *v)
{
    ENTER_INIT();
    NODE(h, NT_FLOAT, AM_RO);
    RETURN(nm_get_float(m, n->fid, v));
}

API GenApiFloatGetValue(void *h, double *v)
{
    ENTER();
    RETURN(GenApiFloatGetValueEx(h, 0, v));
}

API GenApiFloatGetMin(void *h, double *out)
{
    ENTER_INIT();
    NODE(h, NT_FLOAT, 0);
    *out = m->store[n->fid].fmin;
    RETURN(0);
}

API GenApiFloatGetMax(void *h, double *out)
{
    ENTER_INIT();
    NODE(h, NT_FLOAT, 0);
    *out = m->store[n->fid].fmax;
    RETURN(0);
}

API GenApiFloatGetRepresentation(void *h, int *out)
{
    ENTER_INIT();
    NODE(h, NT_FLOAT, 0);
    *out = (DEF->flags >> 8) & 7;
    RETURN(0);
}

API GenApiFloatGetUnitBstr(void *h, void **out)
{
    ENTER_INIT();
    NODE(h, NT_FLOAT, 0);
    RETURN(py_out(out, DEF->unit));
}

API GenApiCommandExecute(void *h)
{
    ENTER_INIT();
    NODE(h, NT_CMD, AM_WO);
    RETURN(m->ops && m->ops->exec ? m->ops->exec(m, n->fid) : 0);
}

API GenApiCommandIsDone(void *h, uint8_t *out)
{
    ENTER_INIT();
    NODE(h, NT_CMD, 0);
    *out = 1;
    RETURN(0);
}

API GenApiEnumerationGetNumEntries(void *h, size_t *out)
{
    ENTER_INIT();
    NODE(h, NT_ENUM, 0);
    *out = m->nent[n->fid];
    RETURN(0);
}

/* the entry node e of enum fid */
static node_t *entry_node(nodemap_t *m, int fid, int e)
{
    for (int i = m->ndefs; i < m->nnodes; i++)
        if (m->nodes[i]->fid == fid && m->nodes[i]->ent == e)
            return m->nodes[i];
    return NULL;
}

API GenApiEnumerationGetEntryByIndex(void *h, size_t index, void **out)
{
    ENTER_INIT();
    NODE(h, NT_ENUM, 0);
    if (index >= (size_t)m->nent[n->fid])
        RETURN(py_fail(PYE_RANGE, "Entry index %zu is past the %d entries of node '%s'", index, m->nent[n->fid], n->name));
    *out = entry_node(m, n->fid, (int)index);
    RETURN(0);
}

API GenApiEnumerationGetEntryByName(void *h, const char *name, void **out)
{
    ENTER_INIT();
    NODE(h, NT_ENUM, 0);
    *out = NULL;
    for (int e = 0; e < m->nent[n->fid]; e++)
        if (!strcmp(m->ents[m->ent0[n->fid] + e].sym, name))
            *out = entry_node(m, n->fid, e);
    RETURN(0);
}

API GenApiEnumerationEntryGetValue(void *h, int *out)
{
    ENTER_INIT();
    NODE(h, NT_ENTRY, 0);
    *out = (int)m->ents[m->ent0[n->fid] + n->ent].val;
    RETURN(0);
}

API GenApiEnumerationEntryGetSymbolicBstr(void *h, void **out)
{
    ENTER_INIT();
    NODE(h, NT_ENTRY, 0);
    RETURN(py_out(out, m->ents[m->ent0[n->fid] + n->ent].sym));
}

/* NodeIs...: which 0 implemented, 1 readable, 2 writable, 3 available */
static int32_t node_is(void *h, int which, uint8_t *out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    int a = nm_access(n);
    *out = which == 0 ? a != AM_NI : which == 1 ? (a == AM_RO || a == AM_RW)
         : which == 2 ? (a == AM_WO || a == AM_RW) : (a != AM_NI && a != AM_NA);
    RETURN(0);
}

API GenApiNodeIsImplemented(void *h, uint8_t *out) { ENTER(); RETURN(node_is(h, 0, out)); }
API GenApiNodeIsReadable(void *h, uint8_t *out) { ENTER(); RETURN(node_is(h, 1, out)); }
API GenApiNodeIsWritable(void *h, uint8_t *out) { ENTER(); RETURN(node_is(h, 2, out)); }
API GenApiNodeIsAvailable(void *h, uint8_t *out) { ENTER(); RETURN(node_is(h, 3, out)); }

/* the index-th feature whose field (cat or sel) names fid; returns the count when index < 0 */
static int related(nodemap_t *m, int fid, int by_sel, int index, node_t **out)
{
    int k = 0;
    for (int f = 0; f < m->ndefs; f++)
        if ((by_sel ? m->defs[f].sel : m->defs[f].cat) == fid && k++ == index)
            *out = m->fnode[f];
    return k;
}

API GenApiCategoryGetNumFeatures(void *h, size_t *out)
{
    ENTER_INIT();
    NODE(h, NT_CAT, 0);
    *out = related(m, n->fid, 0, -1, NULL);
    RETURN(0);
}

API GenApiCategoryGetFeatureByIndex(void *h, size_t index, void **out)
{
    ENTER_INIT();
    NODE(h, NT_CAT, 0);
    node_t *f = NULL;
    related(m, n->fid, 0, (int)index, &f);
    *out = f;
    RETURN(f ? 0 : py_fail(PYE_RANGE, "Category '%s' has no feature %zu", n->name, index));
}

API GenApiSelectorGetNumSelectingFeatures(void *h, size_t *out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    *out = n->ent < 0 && DEF->sel >= 0;
    RETURN(0);
}

API GenApiSelectorGetSelectingFeatureByIndex(void *h, size_t index, void **out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    if (n->ent >= 0 || DEF->sel < 0 || index != 0)
        RETURN(py_fail(PYE_RANGE, "Node '%s' has no selecting feature %zu", n->name, index));
    *out = m->fnode[DEF->sel];
    RETURN(0);
}

API GenApiSelectorGetNumSelectedFeatures(void *h, size_t *out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    *out = n->ent < 0 ? related(m, n->fid, 1, -1, NULL) : 0;
    RETURN(0);
}

API GenApiSelectorGetSelectedFeatureByIndex(void *h, size_t index, void **out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    node_t *f = NULL;
    if (n->ent < 0)
        related(m, n->fid, 1, (int)index, &f);
    *out = f;
    RETURN(f ? 0 : py_fail(PYE_RANGE, "Node '%s' selects no feature %zu", n->name, index));
}

API GenApiNodeGetNameBstr(void *h, void **out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    RETURN(py_out(out, n->name));
}

API GenApiNodeGetDisplayNameBstr(void *h, void **out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    /* the name in words: a space before each capital that follows a small letter or digit */
    const char *src = n->ent >= 0 ? m->ents[m->ent0[n->fid] + n->ent].sym : n->name;
    char buf[128];
    size_t k = 0;
    for (size_t i = 0; src[i] && k < sizeof buf - 2; i++) {
        if (i && isupper((unsigned char)src[i]) && (islower((unsigned char)src[i - 1]) || isdigit((unsigned char)src[i - 1])))
            buf[k++] = ' ';
        buf[k++] = src[i] == '_' ? ' ' : src[i];
    }
    buf[k] = 0;
    RETURN(py_out(out, buf));
}

static int32_t node_text(void *h, int desc, void **out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    char buf[256];
    if (n->ent >= 0)
        snprintf(buf, sizeof buf, "Entry %s of %s", m->ents[m->ent0[n->fid] + n->ent].sym, DEF->name);
    else if (desc)
        snprintf(buf, sizeof buf, "%s: %s", DEF->name, DEF->tip);
    else
        snprintf(buf, sizeof buf, "%s", DEF->tip);
    RETURN(py_out(out, buf));
}

API GenApiNodeGetToolTipBstr(void *h, void **out) { ENTER(); RETURN(node_text(h, 0, out)); }
API GenApiNodeGetDescriptionBstr(void *h, void **out) { ENTER(); RETURN(node_text(h, 1, out)); }

API GenApiNodeToStringExVariantBool(void *h, int16_t verify, void **out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    char buf[128];
    rc = nm_to_string(n, buf, sizeof buf);
    if (!rc)
        py_out(out, buf);
    RETURN(rc);
}

API GenApiNodeToStringBstr(void *h, void **out)
{
    ENTER();
    RETURN(GenApiNodeToStringExVariantBool(h, 0, out));
}

API GenApiNodeRegisterCallback(void *h, void (*fn)(void *), void **out)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    *out = cb_add(&n->cbs, fn, n, K_CB);
    RETURN(0);
}

API GenApiNodeDeregisterCallback(void *h, void *hcb)
{
    ENTER_INIT();
    NODE(h, -2, 0);
    if (cb_del(&n->cbs, hcb))
        RETURN(0);
    RETURN(py_fail(PYE_INVALID_HANDLE, "Callback %p is not registered on node '%s'", hcb, n->name));
}

/* ---- feature files: one "Name<TAB>Value" line per readable and writable feature ---- */
static void save_line(FILE *f, node_t *n)
{
    char val[128];
    if (nm_access(n) == AM_RW && !nm_to_string(n, val, sizeof val))
        fprintf(f, "%s\t%s\n", n->name, val);
}

static char *save_map(nodemap_t *m)
{
    char *text = NULL;
    size_t len = 0;
    FILE *f = open_memstream(&text, &len);
    fprintf(f, "# Feature file: Name<TAB>Value per line, selectors before what they select\n");
    for (int fid = 0; fid < m->ndefs; fid++) {
        const fdef_t *d = &m->defs[fid];
        if (d->sel >= 0 || d->type == NT_CMD || d->type == NT_CAT || d->type == NT_PORT)
            continue;
        if (d->type != NT_ENUM || !related(m, fid, 1, -1, NULL) || nm_access(m->fnode[fid]) != AM_RW) {
            save_line(f, m->fnode[fid]);
            continue;
        }
        int64_t cur = m->store[fid].i[0];
        for (int e = 0; e < m->nent[fid]; e++) {
            m->store[fid].i[0] = m->ents[m->ent0[fid] + e].val;
            save_line(f, m->fnode[fid]);
            for (int g = 0; g < m->ndefs; g++)
                if (m->defs[g].sel == fid)
                    save_line(f, m->fnode[g]);
        }
        m->store[fid].i[0] = cur;
        save_line(f, m->fnode[fid]);
    }
    fclose(f);
    return text;
}

/* Goes over the whole file again while a pass fails on fewer lines than the one before, so that
 * lines that a later line makes valid (Width before a lower OffsetX) succeed; selectors stay in
 * order. Malformed lines and unknown features fail at once. */
static int32_t load_map(nodemap_t *m, const char *text, int verify)
{
    char first[768];
    int32_t first_rc = 0;
    for (int failed = 0, before = INT_MAX;; before = failed, failed = 0) {
        int lineno = 0;
        for (const char *p = text; *p;) {
            size_t len = strcspn(p, "\n");
            char line[256];
            snprintf(line, sizeof line, "%.*s", (int)len, p);
            p += len + (p[len] == '\n');
            lineno++;
            line[strcspn(line, "\r")] = 0;
            if (!line[0] || line[0] == '#')
                continue;
            char *tab = strchr(line, '\t');
            if (!tab)
                return py_fail(PYE_ARG, "Line %d of the feature file, '%s', is not Name<TAB>Value", lineno, line);
            *tab = 0;
            node_t *n = nm_find(m, line);
            if (!n || n->ent >= 0)
                return py_fail(PYE_NOT_FOUND, "Line %d of the feature file names unknown feature '%s'", lineno, line);
            int32_t rc = nm_from_string(n, tab + 1, verify);
            if (rc && !failed++) {
                first_rc = rc;
                snprintf(first, sizeof first, "Line %d of the feature file (%s = '%s') failed: %s", lineno, line,
                         tab + 1, py_last());
            }
        }
        if (!failed)
            return 0;
        if (failed >= before)
            return py_fail(first_rc, "%s", first);
    }
}

API PylonFeaturePersistenceSaveToStringBstr(void *hmap, void **out)
{
    ENTER_INIT();
    nodemap_t *m;
    int32_t rc = nm_get_map(hmap, &m);
    if (!rc) {
        char *text = save_map(m);
        py_out(out, text);
        free(text);
    }
    RETURN(rc);
}

API PylonFeaturePersistenceSave(void *hmap, const char *filename)
{
    ENTER_INIT();
    nodemap_t *m;
    int32_t rc = nm_get_map(hmap, &m);
    if (rc)
        RETURN(rc);
    FILE *f = fopen(filename, "w");
    if (!f)
        RETURN(py_fail(PYE_IO, "Cannot write feature file '%s'", filename));
    char *text = save_map(m);
    fputs(text, f);
    free(text);
    RETURN(fclose(f) ? py_fail(PYE_IO, "Cannot write feature file '%s'", filename) : 0);
}

API PylonFeaturePersistenceLoadFromString(void *hmap, const char *text, uint8_t verify)
{
    ENTER_INIT();
    nodemap_t *m;
    int32_t rc = nm_get_map(hmap, &m);
    RETURN(rc ? rc : load_map(m, text, verify));
}

API PylonFeaturePersistenceLoad(void *hmap, const char *filename, uint8_t verify)
{
    ENTER_INIT();
    nodemap_t *m;
    int32_t rc = nm_get_map(hmap, &m);
    if (rc)
        RETURN(rc);
    FILE *f = fopen(filename, "rb");
    if (!f)
        RETURN(py_fail(PYE_IO, "Cannot read feature file '%s'", filename));
    char *text = NULL;
    size_t len = 0;
    FILE *mem = open_memstream(&text, &len);
    int c;
    while ((c = fgetc(f)) != EOF)
        fputc(c, mem);
    fclose(f);
    fclose(mem);
    rc = load_map(m, text, verify);
    free(text);
    RETURN(rc);
}
