/* Stand-in for the native camera runtime (PylonC_v5_2.dll): its core. The one recursive lock,
 * the per-thread last error, BSTR out-strings, the handle registry and PylonInitialize /
 * PylonTerminate with nesting. */
#define _GNU_SOURCE
#include "pylonc.h"
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static pthread_mutex_t g_lock;
static pthread_once_t g_once = PTHREAD_ONCE_INIT;
static int g_init_count;
_Thread_local const char *py_entry = "";
static _Thread_local char g_msg[512];
static _Thread_local char g_detail[128];

static void make_lock(void)
{
    pthread_mutexattr_t a;
    pthread_mutexattr_init(&a);
    pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&g_lock, &a);
}

static _Thread_local int g_depth;             /* levels of the lock this thread holds */
static _Thread_local int g_top = 1;           /* the level at which .NET enters */

void py_lock(void)
{
    pthread_once(&g_once, make_lock);
    pthread_mutex_lock(&g_lock);
    g_depth++;
}

/* only the entry point that .NET called is named, not the helpers or entries it hands over to */
void py_enter(const char *entry)
{
    py_lock();
    if (g_depth == g_top)
        py_entry = entry;
}

int32_t py_ret(int32_t rc)
{
    g_depth--;
    pthread_mutex_unlock(&g_lock);
    return rc;
}

int py_unlock_all(void)
{
    int held = g_depth;
    while (g_depth)
        py_ret(0);
    return held;
}

void py_relock(int levels)
{
    while (levels-- > 0)
        py_lock();
}

int32_t py_fail(int32_t code, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(g_msg, sizeof g_msg, fmt, ap);
    va_end(ap);
    snprintf(g_detail, sizeof g_detail, "%s failed", py_entry);
    return code;
}

const char *py_last(void)
{
    return g_msg;
}

int py_initialized(void)
{
    return g_init_count > 0;
}

/* UTF-8 (as .NET hands strings over here) to a UTF-16 BSTR */
void *py_bstr(const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t len = strlen(s), n = 0;
    char *block = malloc(sizeof(void *) + 2 * len + 2);
    uint16_t *text = (uint16_t *)(block + sizeof(void *));
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3Fu >> more : 0xFFu;
        for (; more && (*p & 0xC0) == 0x80; more--)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            text[n++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            c = 0xDC00 + (c & 0x3FF);
        }
        text[n++] = (uint16_t)c;
    }
    ((uint32_t *)text)[-1] = (uint32_t)(2 * n);
    text[n] = 0;
    return text;
}

int32_t py_out(void **pstr, const char *s)
{
    *pstr = py_bstr(s);
    return 0;
}

/* ---- registry of live objects ---- */
static struct { const void *p; int kind; } *g_reg;
static size_t g_nreg, g_capreg;

void reg_add(void *p, int kind)
{
    if (g_nreg == g_capreg) {
        g_capreg = g_capreg ? 2 * g_capreg : 256;
        g_reg = realloc(g_reg, g_capreg * sizeof *g_reg);
    }
    g_reg[g_nreg].p = p;
    g_reg[g_nreg++].kind = kind;
}

void reg_del(void *p)
{
    for (size_t i = g_nreg; i-- > 0;)
        if (g_reg[i].p == p) {
            g_reg[i] = g_reg[--g_nreg];
            return;
        }
}

void *reg_find(const void *h, int kind)
{
    if (!h)
        return NULL;
    for (size_t i = g_nreg; i-- > 0;)
        if (g_reg[i].p == h && g_reg[i].kind == kind)
            return (void *)h;
    return NULL;
}

int32_t reg_get(const void *h, int kind, void *out)
{
    static const char *names[] = { "", "device info", "device", "stream grabber", "stream buffer",
        "event grabber", "event adapter", "chunk parser", "node map", "node", "node callback",
        "file", "wait object", "wait objects", "image format converter", "pixel format converter",
        "AVI writer", "device callback" };
    void *p = reg_find(h, kind);
    *(void **)out = p;
    if (!p)
        return py_fail(PYE_INVALID_HANDLE, "Invalid %s handle %p", names[kind], h);
    return 0;
}

/* ---- callback lists ---- */
cb_t *cb_add(cb_t **list, void (*fn)(void *), void *arg, int kind)
{
    cb_t *c = calloc(1, sizeof *c);
    c->fn = fn;
    c->arg = arg;
    c->next = *list;
    *list = c;
    reg_add(c, kind);
    return c;
}

int cb_del(cb_t **list, const void *h)
{
    for (cb_t **pp = list; *pp; pp = &(*pp)->next)
        if (*pp == h) {
            cb_t *c = *pp;
            *pp = c->next;
            reg_del(c);
            free(c);
            return 1;
        }
    return 0;
}

void cb_clear(cb_t **list)
{
    while (*list)
        cb_del(list, *list);
}

void cb_call(cb_t *c)
{
    const char *entry = py_entry;
    int top = g_top;
    g_top = g_depth + 1;
    c->fn(c->arg);
    g_top = top;
    py_entry = entry;
}

/* ---- library management ---- */
API PylonInitialize(void)
{
    ENTER();
    if (g_init_count++ == 0)
        cams_reset_all();
    RETURN(0);
}

API PylonTerminate(void)
{
    ENTER_INIT();
    if (--g_init_count == 0) {
        devs_free_all();
        img_free_all();
    }
    RETURN(0);
}

API GenApiGetLastErrorMessageBstr(void **pstr)
{
    return py_out(pstr, g_msg);
}

API GenApiGetLastErrorDetailBstr(void **pstr)
{
    return py_out(pstr, g_detail);
}
