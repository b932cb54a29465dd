/* Stand-in for winmm.dll's MIDI device functions, which Linux does not have.
 * The MIDI in and out devices are the endpoints that the Windows MIDI Services stand-in holds
 * right now; it tells this library of them through wms_endpoint_add and wms_endpoint_remove.
 * Each endpoint is one in and one out device of its name. A short message sent on an endpoint's
 * out reaches the open, started ins of its target endpoint as MIM_DATA. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_ENDPOINTS 256
#define NAME_UNITS 32
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_INVALPARAM 11
#define MIM_DATA 0x3C3

typedef void (*midi_in_proc)(void *h, uint32_t msg, intptr_t inst, intptr_t p1, intptr_t p2);

struct endpoint { int key, target; uint16_t name[NAME_UNITS]; };
struct in_handle { int key, started; midi_in_proc cb; intptr_t inst; struct timespec since; struct in_handle *next; };
struct out_handle { int key; };

struct midi_in_caps { uint16_t mid, pid; uint32_t driver_version; uint16_t name[NAME_UNITS]; uint32_t support; };
struct midi_out_caps { uint16_t mid, pid; uint32_t driver_version; uint16_t name[NAME_UNITS];
                       uint16_t technology, voices, notes, channel_mask; uint32_t support; };

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static struct endpoint endpoints[MAX_ENDPOINTS];
static int endpoint_count;
static struct in_handle *ins;

void wms_endpoint_add(int key, const uint16_t *name, int target)
{
    pthread_mutex_lock(&gate);
    if (endpoint_count < MAX_ENDPOINTS) {
        struct endpoint *e = &endpoints[endpoint_count++];
        memset(e, 0, sizeof *e);
        e->key = key;
        e->target = target;
        /* Names longer than 31 units are cut, as the caps structs hold no more. */
        for (int i = 0; i < NAME_UNITS - 1 && name[i]; i++) e->name[i] = name[i];
    }
    pthread_mutex_unlock(&gate);
}

void wms_endpoint_remove(int key)
{
    pthread_mutex_lock(&gate);
    for (int i = 0; i < endpoint_count; i++)
        if (endpoints[i].key == key) {
            memmove(&endpoints[i], &endpoints[i + 1], (endpoint_count - i - 1) * sizeof endpoints[0]);
            endpoint_count--;
            break;
        }
    pthread_mutex_unlock(&gate);
}

static int key_of(uintptr_t id)
{
    pthread_mutex_lock(&gate);
    int key = id < (uintptr_t)endpoint_count ? endpoints[id].key : -1;
    pthread_mutex_unlock(&gate);
    return key;
}

static int copy_name(uintptr_t id, uint16_t *name)
{
    pthread_mutex_lock(&gate);
    int ok = id < (uintptr_t)endpoint_count;
    if (ok) memcpy(name, endpoints[id].name, sizeof endpoints[0].name);
    pthread_mutex_unlock(&gate);
    return ok;
}

uint32_t midiInGetNumDevs(void) { return (uint32_t)endpoint_count; }
uint32_t midiOutGetNumDevs(void) { return (uint32_t)endpoint_count; }

uint32_t midiInGetDevCaps(uintptr_t id, struct midi_in_caps *caps, uint32_t size)
{
    if (!caps || size < sizeof *caps) return MMSYSERR_INVALPARAM;
    memset(caps, 0, sizeof *caps);
    return copy_name(id, caps->name) ? 0 : MMSYSERR_BADDEVICEID;
}

uint32_t midiOutGetDevCaps(uintptr_t id, struct midi_out_caps *caps, uint32_t size)
{
    if (!caps || size < sizeof *caps) return MMSYSERR_INVALPARAM;
    memset(caps, 0, sizeof *caps);
    return copy_name(id, caps->name) ? 0 : MMSYSERR_BADDEVICEID;
}

uint32_t midiInOpen(struct in_handle **h, uint32_t id, midi_in_proc cb, intptr_t inst, uint32_t flags)
{
    (void)flags; /* only CALLBACK_FUNCTION is offered */
    int key = key_of(id);
    if (key < 0) return MMSYSERR_BADDEVICEID;
    struct in_handle *in = calloc(1, sizeof *in);
    in->key = key;
    in->cb = cb;
    in->inst = inst;
    pthread_mutex_lock(&gate);
    in->next = ins;
    ins = in;
    pthread_mutex_unlock(&gate);
    *h = in;
    return 0;
}

static uint32_t set_started(struct in_handle *h, int started)
{
    uint32_t result = MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&gate);
    for (struct in_handle *in = ins; in; in = in->next)
        if (in == h) {
            in->started = started;
            clock_gettime(CLOCK_MONOTONIC, &in->since);
            result = 0;
        }
    pthread_mutex_unlock(&gate);
    return result;
}

uint32_t midiInStart(struct in_handle *h) { return set_started(h, 1); }
uint32_t midiInStop(struct in_handle *h) { return set_started(h, 0); }

uint32_t midiInClose(struct in_handle *h)
{
    pthread_mutex_lock(&gate);
    for (struct in_handle **p = &ins; *p; p = &(*p)->next)
        if (*p == h) {
            *p = h->next;
            free(h);
            pthread_mutex_unlock(&gate);
            return 0;
        }
    pthread_mutex_unlock(&gate);
    return MMSYSERR_INVALHANDLE;
}

uint32_t midiOutOpen(struct out_handle **h, uint32_t id, intptr_t cb, intptr_t inst, uint32_t flags)
{
    (void)cb; (void)inst; (void)flags;
    int key = key_of(id);
    if (key < 0) return MMSYSERR_BADDEVICEID;
    *h = malloc(sizeof **h);
    (*h)->key = key;
    return 0;
}

uint32_t midiOutClose(struct out_handle *h) { free(h); return 0; }

uint32_t midiOutShortMsg(struct out_handle *h, uint32_t msg)
{
    struct { midi_in_proc cb; void *h; intptr_t inst; long ms; } due[16];
    int n = 0, target = -1;
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    pthread_mutex_lock(&gate);
    for (int i = 0; i < endpoint_count; i++)
        if (endpoints[i].key == h->key) target = endpoints[i].target;
    for (struct in_handle *in = ins; in && n < 16; in = in->next)
        if (target >= 0 && in->key == target && in->started) {
            due[n].cb = in->cb;
            due[n].h = in;
            due[n].inst = in->inst;
            /* MIM_DATA carries the milliseconds since midiInStart. */
            due[n++].ms = (now.tv_sec - in->since.tv_sec) * 1000 + (now.tv_nsec - in->since.tv_nsec) / 1000000;
        }
    pthread_mutex_unlock(&gate);
    for (int i = 0; i < n; i++) due[i].cb(due[i].h, MIM_DATA, due[i].inst, (intptr_t)msg, due[i].ms);
    return 0;
}
