/* Stand-in for the native camera runtime (PylonC_v5_2.dll): wait objects. Manual-reset,
 * reference-counted events on one mutex and condition of their own, wait objects over them,
 * sets of up to 64, and the numeric "Win32 handle" values that name an event. Waits run with
 * the global lock released. */
#define _GNU_SOURCE
#include "pylonc.h"
#include <errno.h>
#include <pthread.h>
#include <stdlib.h>
#include <time.h>

#define MAXW 64
typedef struct wobjs { wevent_t *ev[MAXW]; size_t n; } wobjs_t;

static pthread_mutex_t g_wm = PTHREAD_MUTEX_INITIALIZER; /* events; taken after the global lock */
static pthread_cond_t g_cond;
static pthread_once_t g_once = PTHREAD_ONCE_INIT;
static wevent_t **g_evs;         /* live events, looked up by their handle value */
static size_t g_nevs, g_capevs;
static uintptr_t g_next_w32 = 0x100;

static void make_cond(void)
{
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&g_cond, &a);
}

static void wm_lock(void)
{
    pthread_once(&g_once, make_cond);
    pthread_mutex_lock(&g_wm);
}

/* g_wm held: drops one reference, freeing the event with the last */
static void ev_unref(wevent_t *e)
{
    if (--e->refs > 0)
        return;
    for (size_t i = 0; i < g_nevs; i++)
        if (g_evs[i] == e) {
            g_evs[i] = g_evs[--g_nevs];
            break;
        }
    free(e);
}

static wobj_t *wobj_over(wevent_t *e, int internal)
{
    wobj_t *w = malloc(sizeof *w);
    w->ev = e;
    w->internal = internal;
    reg_add(w, K_WOBJ);
    return w;
}

wobj_t *wobj_new(int internal)
{
    wevent_t *e = malloc(sizeof *e);
    wm_lock();
    *e = (wevent_t){ .signaled = 0, .refs = 1, .w32 = g_next_w32 };
    g_next_w32 += 4;
    if (g_nevs == g_capevs) {
        g_capevs = g_capevs ? 2 * g_capevs : 16;
        g_evs = realloc(g_evs, g_capevs * sizeof *g_evs);
    }
    g_evs[g_nevs++] = e;
    pthread_mutex_unlock(&g_wm);
    return wobj_over(e, internal);
}

void wobj_free(wobj_t *w)
{
    reg_del(w);
    wm_lock();
    ev_unref(w->ev);
    pthread_mutex_unlock(&g_wm);
    free(w);
}

void wobj_set(wobj_t *w, int on)
{
    wm_lock();
    w->ev->signaled = on;
    if (on)
        pthread_cond_broadcast(&g_cond);
    pthread_mutex_unlock(&g_wm);
}

/* global lock held: takes a reference to each event of a wait object or a set */
static int32_t take(void *h, int kind, wevent_t **ev, size_t *n)
{
    void *p;
    int32_t rc = reg_get(h, kind, &p);
    if (rc)
        return rc;
    wobjs_t *s = p;
    *n = kind == K_WOBJ ? 1 : s->n;
    if (*n == 0)
        return py_fail(PYE_ORDER, "The wait object set %p is empty", h);
    wm_lock();
    for (size_t i = 0; i < *n; i++) {
        ev[i] = kind == K_WOBJ ? ((wobj_t *)p)->ev : s->ev[i];
        ev[i]->refs++;
    }
    pthread_mutex_unlock(&g_wm);
    return 0;
}

/* global lock free: waits for all or any of the events, then drops the references;
 * 1 when satisfied (*idx = lowest signaled), 0 after the timeout */
static int wait_evs(wevent_t **ev, size_t n, int all, uint32_t ms, size_t *idx)
{
    struct timespec end;
    clock_gettime(CLOCK_MONOTONIC, &end);
    end.tv_sec += ms / 1000;
    end.tv_nsec += (long)(ms % 1000) * 1000000;
    if (end.tv_nsec >= 1000000000) {
        end.tv_sec++;
        end.tv_nsec -= 1000000000;
    }
    int ok = 0, timed = 0;
    size_t first = 0, count;
    wm_lock();
    for (;;) {
        count = 0;
        for (size_t i = n; i-- > 0;)
            if (ev[i]->signaled) {
                count++;
                first = i;
            }
        ok = all ? count == n : count > 0;
        if (ok || timed)
            break;
        if (ms == 0xFFFFFFFFu)
            pthread_cond_wait(&g_cond, &g_wm);
        else
            timed = pthread_cond_timedwait(&g_cond, &g_wm, &end) == ETIMEDOUT;
    }
    for (size_t i = 0; i < n; i++)
        ev_unref(ev[i]);
    pthread_mutex_unlock(&g_wm);
    if (idx)
        *idx = ok ? first : 0;
    return ok;
}

/* the wait entries: take references under the global lock, release it (every level, also
 * when called back from inside the runtime), wait, then take back the callers' levels */
#define WAIT(h, kind, all, ms, idx, res) \
    wevent_t *ev[MAXW]; size_t n; \
    ENTER(); \
    int32_t rc = take(h, kind, ev, &n); \
    int held = py_unlock_all(); \
    if (!rc) \
        *(res) = wait_evs(ev, n, all, ms, idx); \
    py_relock(held - 1); \
    return rc

API PylonWaitObjectWait(void *h, uint32_t ms, uint8_t *res) { WAIT(h, K_WOBJ, 1, ms, NULL, res); }
API PylonWaitObjectWaitEx(void *h, uint32_t ms, uint8_t alertable, int32_t *res)
{
    WAIT(h, K_WOBJ, 1, ms, NULL, res);
}
API PylonWaitObjectsWaitForAll(void *h, uint32_t ms, uint8_t *res) { WAIT(h, K_WOBJS, 1, ms, NULL, res); }
API PylonWaitObjectsWaitForAllEx(void *h, uint32_t ms, uint8_t alertable, int32_t *res)
{
    WAIT(h, K_WOBJS, 1, ms, NULL, res);
}
API PylonWaitObjectsWaitForAny(void *h, uint32_t ms, size_t *idx, uint8_t *res)
{
    WAIT(h, K_WOBJS, 0, ms, idx, res);
}
API PylonWaitObjectsWaitForAnyEx(void *h, uint32_t ms, size_t *idx, uint8_t alertable, int32_t *res)
{
    WAIT(h, K_WOBJS, 0, ms, idx, res);
}

/* ---- single wait objects ---- */
API PylonWaitObjectCreate(void **out)
{
    ENTER();
    *out = wobj_new(0);
    RETURN(0);
}

API PylonWaitObjectDestroy(void *h)
{
    wobj_t *w;
    ENTER();
    int32_t rc = reg_get(h, K_WOBJ, &w);
    if (!rc && w->internal)
        rc = py_fail(PYE_ACCESS, "The wait object %p belongs to a grabber and cannot be destroyed", h);
    if (!rc)
        wobj_free(w);
    RETURN(rc);
}

API PylonWaitObjectIsValid(void *h, uint8_t *valid)
{
    wobj_t *w;
    ENTER();
    int32_t rc = reg_get(h, K_WOBJ, &w);
    if (!rc)
        *valid = w->ev != NULL;
    RETURN(rc);
}

static int32_t set_entry(void *h, int on)
{
    wobj_t *w;
    int32_t rc = reg_get(h, K_WOBJ, &w);
    if (!rc)
        wobj_set(w, on);
    return rc;
}

API PylonWaitObjectSignal(void *h) { ENTER(); RETURN(set_entry(h, 1)); }
API PylonWaitObjectReset(void *h) { ENTER(); RETURN(set_entry(h, 0)); }

API PylonWaitObjectGetW32Handle(void *h, void **out)
{
    wobj_t *w;
    ENTER();
    int32_t rc = reg_get(h, K_WOBJ, &w);
    if (!rc)
        *out = (void *)w->ev->w32;
    RETURN(rc);
}

API PylonWaitObjectFromW32(void *hw32, uint8_t duplicate, void **out)
{
    wevent_t *e = NULL;
    ENTER();
    wm_lock();
    for (size_t i = 0; i < g_nevs && !e; i++)
        if (hw32 && g_evs[i]->w32 == (uintptr_t)hw32)
            e = g_evs[i];
    if (e)
        e->refs++;   /* duplicated or not, the new wait object shares the event */
    pthread_mutex_unlock(&g_wm);
    if (!e)
        RETURN(py_fail(PYE_INVALID_HANDLE, "Unknown wait handle %p", hw32));
    *out = wobj_over(e, 0);
    RETURN(0);
}

/* ---- sets ---- */
API PylonWaitObjectsCreate(void **out)
{
    wobjs_t *s = calloc(1, sizeof *s);
    ENTER();
    reg_add(s, K_WOBJS);
    *out = s;
    RETURN(0);
}

static void set_clear(wobjs_t *s)
{
    wm_lock();
    while (s->n > 0)
        ev_unref(s->ev[--s->n]);
    pthread_mutex_unlock(&g_wm);
}

API PylonWaitObjectsDestroy(void *h)
{
    wobjs_t *s;
    ENTER();
    int32_t rc = reg_get(h, K_WOBJS, &s);
    if (!rc) {
        reg_del(s);
        set_clear(s);
        free(s);
    }
    RETURN(rc);
}

API PylonWaitObjectsRemoveAll(void *h)
{
    wobjs_t *s;
    ENTER();
    int32_t rc = reg_get(h, K_WOBJS, &s);
    if (!rc)
        set_clear(s);
    RETURN(rc);
}

API PylonWaitObjectsAdd(void *h, void *hw, size_t *index)
{
    wobjs_t *s;
    wobj_t *w;
    ENTER();
    int32_t rc = reg_get(h, K_WOBJS, &s);
    if (!rc)
        rc = reg_get(hw, K_WOBJ, &w);
    if (!rc && s->n == MAXW)
        rc = py_fail(PYE_RANGE, "The wait object set %p already holds %d wait objects", h, MAXW);
    if (rc)
        RETURN(rc);
    wm_lock();
    w->ev->refs++;
    pthread_mutex_unlock(&g_wm);
    s->ev[s->n] = w->ev;
    *index = s->n++;
    RETURN(0);
}
