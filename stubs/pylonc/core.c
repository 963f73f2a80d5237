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

void py_lock(void)
{
    pthread_once(&g_once, make_lock);
    pthread_mutex_lock(&g_lock);
}

int32_t py_ret(int32_t rc)
{
    pthread_mutex_unlock(&g_lock);
    return rc;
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

void *py_bstr(const char *s)
{
    size_t n = strlen(s);
    char *block = malloc(sizeof(void *) + 2 * n + 2);
    uint16_t *text = (uint16_t *)(block + sizeof(void *));
    ((uint32_t *)text)[-1] = (uint32_t)(2 * n);
    for (size_t i = 0; i < n; i++)
        text[i] = (unsigned char)s[i];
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
