/* Stand-in for the NVIDIA management library (nvml.dll), which needs an NVIDIA card and driver this machine lacks.
 * Only the entry points src/Interop/NvmlNative.cs declares, with the same C signatures and struct layouts.
 * One GPU, kept in memory for the process: its settings (power limit, clock offsets, locked clocks, fan speeds)
 * are kept and read back, and its readings follow them - the load swings slowly, power follows load and the limit,
 * clocks follow offsets, lock and power headroom, temperature drifts towards what power and fan speed allow.
 * EVERYRIG_STUB_GPU=amd takes the card out (no NVIDIA driver), so the AMD stand-in is the one found. */
#include <math.h>
#include <stdlib.h>
#include <pthread.h>
#include <string.h>
#include <time.h>

enum { OK = 0, UNINITIALIZED = 1, INVALID_ARGUMENT = 2, NOT_SUPPORTED = 3, DRIVER_NOT_LOADED = 9, VERSION_MISMATCH = 25 };
enum { CLOCK_GRAPHICS = 0, CLOCK_SM = 1, CLOCK_MEM = 2, CLOCK_VIDEO = 3 };

typedef struct { unsigned int gpu, memory; } nvmlUtilization_t;
typedef struct { unsigned long long total, free, used; } nvmlMemory_t;
typedef struct { unsigned long long bar1Total, bar1Free, bar1Used; } nvmlBAR1Memory_t;
typedef struct { unsigned int version; int type; int pstate; int clockOffsetMHz; int minClockOffsetMHz; int maxClockOffsetMHz; } nvmlClockOffset_t;
#define CLOCK_OFFSET_V1 ((unsigned int)(sizeof(nvmlClockOffset_t) | (1u << 24)))

/* the card: a mid-range one */
#define NAME "NVIDIA GeForce RTX 4070 (stand-in)"
#define DRIVER "566.36"
#define POWER_MIN 100000u
#define POWER_MAX 220000u
#define POWER_DEFAULT 200000u
#define POWER_IDLE 18.0
#define BOOST_MHZ 2475
#define MAX_CORE_MHZ 3105
#define IDLE_CORE_MHZ 210
#define MEM_MHZ 10501
#define IDLE_MEM_MHZ 405
#define CORE_OFF_MIN -1000
#define CORE_OFF_MAX 1000
#define MEM_OFF_MIN -2000
#define MEM_OFF_MAX 6000
#define FANS 2
#define FAN_MIN 30
#define FAN_MAX 100
#define VRAM (12ull << 30)
#define AMBIENT 28.0
#define SLOWDOWN_C 83

static struct {
    int inits;
    unsigned int powerLimit;
    int coreOff, memOff;
    unsigned int lockMin, lockMax;      /* 0 = not locked */
    int fan[FANS];                      /* -1 = automatic */
    double temp, lastT;                 /* temperature now and when it was last moved */
    int started;
} g = { 0, POWER_DEFAULT, 0, 0, 0, 0, { -1, -1 }, AMBIENT, 0, 0 };
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static char dev;                        /* its address is the device handle */

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* What the card is doing at this moment, worked out from its settings and the time. */
typedef struct { int util, core, mem, fanPct; double powerW; unsigned long long reasons; } state_t;

static int autoFan(double t) { return t <= 45 ? FAN_MIN : t >= 85 ? FAN_MAX : (int)(FAN_MIN + (t - 45) * (FAN_MAX - FAN_MIN) / 40); }

static state_t reading(void)
{
    state_t s;
    double t = now();
    if (!g.started) { g.started = 1; g.lastT = t; }
    /* the load swings slowly from a short idle to full and back */
    s.util = (int)(50 + 48 * sin(t * 2 * M_PI / 90));
    double want = BOOST_MHZ + g.coreOff;
    if (g.lockMax && want > g.lockMax) want = g.lockMax;
    if (g.lockMin && want < g.lockMin) want = g.lockMin;
    double clock = s.util < 10 ? IDLE_CORE_MHZ : want;
    /* power grows with load and with the square of the clock; memory offsets cost a little too */
    double demand = POWER_IDLE + s.util / 100.0 * 175.0 * (clock / BOOST_MHZ) * (clock / BOOST_MHZ) + g.memOff / 1000.0 * 3.0;
    double limit = g.powerLimit / 1000.0;
    s.reasons = s.util < 10 ? 1ull : 0ull;
    if (demand > limit) { clock = IDLE_CORE_MHZ + (clock - IDLE_CORE_MHZ) * sqrt((limit - POWER_IDLE) / (demand - POWER_IDLE)); demand = limit; s.reasons |= 1ull << 2; }
    int fanSet = g.fan[0];
    s.fanPct = fanSet >= 0 ? fanSet : autoFan(g.temp);
    /* temperature heads for ambient + power x thermal resistance (lower with faster fans), over about 8 s */
    double target = AMBIENT + demand * (0.14 + 0.16 * (1.0 - s.fanPct / 100.0));
    g.temp += (target - g.temp) * (1 - exp(-(t - g.lastT) / 8.0));
    g.lastT = t;
    if (g.temp >= SLOWDOWN_C) { clock *= 0.93; s.reasons |= 1ull << 5; }
    s.core = (int)clock;
    s.mem = s.util < 10 ? IDLE_MEM_MHZ : MEM_MHZ + g.memOff;
    s.powerW = demand;
    return s;
}

#define DEVICE(d) if (!g.inits) return UNINITIALIZED; if ((d) != &dev) return INVALID_ARGUMENT
#define LOCKED(body) { pthread_mutex_lock(&mu); body; pthread_mutex_unlock(&mu); }

static int copyStr(char *to, unsigned int len, const char *s)
{
    if (!to || strlen(s) + 1 > len) return INVALID_ARGUMENT;
    strcpy(to, s);
    return OK;
}

int nvmlInit_v2(void)
{
    const char *card = getenv("EVERYRIG_STUB_GPU");
    if (card && strcmp(card, "amd") == 0) return DRIVER_NOT_LOADED;
    LOCKED(g.inits++; reading()) return OK;
}
int nvmlShutdown(void) { if (!g.inits) return UNINITIALIZED; LOCKED(g.inits--) return OK; }

const char *nvmlErrorString(int r)
{
    switch (r) {
    case OK: return "Success";
    case UNINITIALIZED: return "Uninitialized";
    case INVALID_ARGUMENT: return "Invalid Argument";
    case NOT_SUPPORTED: return "Not Supported";
    case DRIVER_NOT_LOADED: return "Driver Not Loaded";
    case VERSION_MISMATCH: return "Argument version mismatch";
    default: return "Unknown Error";
    }
}

int nvmlSystemGetDriverVersion(char *version, unsigned int length) { if (!g.inits) return UNINITIALIZED; return copyStr(version, length, DRIVER); }

int nvmlDeviceGetHandleByIndex_v2(unsigned int index, void **device)
{
    if (!g.inits) return UNINITIALIZED;
    if (index != 0 || !device) return INVALID_ARGUMENT;
    *device = &dev;
    return OK;
}

int nvmlDeviceGetName(void *d, char *name, unsigned int length) { DEVICE(d); return copyStr(name, length, NAME); }

int nvmlDeviceGetTemperature(void *d, int sensor, unsigned int *temp)
{
    DEVICE(d);
    if (sensor != 0) return INVALID_ARGUMENT;
    LOCKED(reading(); *temp = (unsigned int)lround(g.temp))
    return OK;
}

int nvmlDeviceGetPowerUsage(void *d, unsigned int *mw) { DEVICE(d); LOCKED(*mw = (unsigned int)(reading().powerW * 1000)) return OK; }
int nvmlDeviceGetEnforcedPowerLimit(void *d, unsigned int *mw) { DEVICE(d); *mw = g.powerLimit; return OK; }
int nvmlDeviceGetPowerManagementDefaultLimit(void *d, unsigned int *mw) { DEVICE(d); *mw = POWER_DEFAULT; return OK; }

int nvmlDeviceGetPowerManagementLimitConstraints(void *d, unsigned int *min, unsigned int *max)
{
    DEVICE(d);
    *min = POWER_MIN; *max = POWER_MAX;
    return OK;
}

int nvmlDeviceSetPowerManagementLimit(void *d, unsigned int mw)
{
    DEVICE(d);
    if (mw < POWER_MIN || mw > POWER_MAX) return INVALID_ARGUMENT;
    LOCKED(reading(); g.powerLimit = mw)
    return OK;
}

int nvmlDeviceGetClockInfo(void *d, int type, unsigned int *mhz)
{
    DEVICE(d);
    state_t s;
    LOCKED(s = reading())
    if (type == CLOCK_GRAPHICS || type == CLOCK_SM) *mhz = s.core;
    else if (type == CLOCK_MEM) *mhz = s.mem;
    else if (type == CLOCK_VIDEO) *mhz = s.core * 9 / 10;
    else return INVALID_ARGUMENT;
    return OK;
}

int nvmlDeviceGetMaxClockInfo(void *d, int type, unsigned int *mhz)
{
    DEVICE(d);
    if (type == CLOCK_GRAPHICS || type == CLOCK_SM) *mhz = MAX_CORE_MHZ;
    else if (type == CLOCK_MEM) *mhz = MEM_MHZ;
    else if (type == CLOCK_VIDEO) *mhz = MAX_CORE_MHZ * 9 / 10;
    else return INVALID_ARGUMENT;
    return OK;
}

int nvmlDeviceGetUtilizationRates(void *d, nvmlUtilization_t *u)
{
    DEVICE(d);
    LOCKED(u->gpu = reading().util; u->memory = u->gpu * 3 / 4)
    return OK;
}

int nvmlDeviceGetMemoryInfo(void *d, nvmlMemory_t *m)
{
    DEVICE(d);
    int util;
    LOCKED(util = reading().util)
    m->total = VRAM;
    m->used = (600ull << 20) + (unsigned long long)util * (70ull << 20);
    m->free = m->total - m->used;
    return OK;
}

int nvmlDeviceGetBAR1MemoryInfo(void *d, nvmlBAR1Memory_t *b)
{
    DEVICE(d);
    b->bar1Total = 16ull << 30; b->bar1Used = 200ull << 20; b->bar1Free = b->bar1Total - b->bar1Used;
    return OK;
}

/* the link drops to gen 1 when the card idles, as real cards do */
int nvmlDeviceGetCurrPcieLinkWidth(void *d, unsigned int *w) { DEVICE(d); *w = 16; return OK; }
int nvmlDeviceGetMaxPcieLinkWidth(void *d, unsigned int *w) { DEVICE(d); *w = 16; return OK; }
int nvmlDeviceGetCurrPcieLinkGeneration(void *d, unsigned int *gen) { DEVICE(d); LOCKED(*gen = reading().util < 10 ? 1 : 4) return OK; }
int nvmlDeviceGetMaxPcieLinkGeneration(void *d, unsigned int *gen) { DEVICE(d); *gen = 4; return OK; }

static int *offsetOf(int type) { return type == CLOCK_GRAPHICS ? &g.coreOff : type == CLOCK_MEM ? &g.memOff : 0; }

int nvmlDeviceGetClockOffsets(void *d, nvmlClockOffset_t *o)
{
    DEVICE(d);
    if (o->version != CLOCK_OFFSET_V1) return VERSION_MISMATCH;
    if (!offsetOf(o->type) || o->pstate != 0) return INVALID_ARGUMENT;
    o->clockOffsetMHz = *offsetOf(o->type);
    o->minClockOffsetMHz = o->type == CLOCK_MEM ? MEM_OFF_MIN : CORE_OFF_MIN;
    o->maxClockOffsetMHz = o->type == CLOCK_MEM ? MEM_OFF_MAX : CORE_OFF_MAX;
    return OK;
}

static int setOffset(int type, int mhz)
{
    int *p = offsetOf(type);
    if (!p) return INVALID_ARGUMENT;
    if (type == CLOCK_MEM ? (mhz < MEM_OFF_MIN || mhz > MEM_OFF_MAX) : (mhz < CORE_OFF_MIN || mhz > CORE_OFF_MAX)) return INVALID_ARGUMENT;
    LOCKED(reading(); *p = mhz)
    return OK;
}

int nvmlDeviceSetClockOffsets(void *d, nvmlClockOffset_t *o)
{
    DEVICE(d);
    if (o->version != CLOCK_OFFSET_V1) return VERSION_MISMATCH;
    if (o->pstate != 0) return INVALID_ARGUMENT;
    return setOffset(o->type, o->clockOffsetMHz);
}

/* the older calls reach the same offsets */
int nvmlDeviceSetGpcClkVfOffset(void *d, int mhz) { DEVICE(d); return setOffset(CLOCK_GRAPHICS, mhz); }
int nvmlDeviceGetGpcClkVfOffset(void *d, int *mhz) { DEVICE(d); *mhz = g.coreOff; return OK; }
int nvmlDeviceSetMemClkVfOffset(void *d, int mhz) { DEVICE(d); return setOffset(CLOCK_MEM, mhz); }
int nvmlDeviceGetMemClkVfOffset(void *d, int *mhz) { DEVICE(d); *mhz = g.memOff; return OK; }

int nvmlDeviceSetGpuLockedClocks(void *d, unsigned int min, unsigned int max)
{
    DEVICE(d);
    if (min > max || max < IDLE_CORE_MHZ) return INVALID_ARGUMENT;
    LOCKED(reading(); g.lockMin = min; g.lockMax = max)
    return OK;
}

int nvmlDeviceResetGpuLockedClocks(void *d) { DEVICE(d); LOCKED(reading(); g.lockMin = g.lockMax = 0) return OK; }

int nvmlDeviceGetNumFans(void *d, unsigned int *n) { DEVICE(d); *n = FANS; return OK; }

int nvmlDeviceGetMinMaxFanSpeed(void *d, unsigned int *min, unsigned int *max)
{
    DEVICE(d);
    *min = FAN_MIN; *max = FAN_MAX;
    return OK;
}

int nvmlDeviceGetFanSpeed_v2(void *d, unsigned int fan, unsigned int *speed)
{
    DEVICE(d);
    if (fan >= FANS) return INVALID_ARGUMENT;
    LOCKED(reading(); *speed = g.fan[fan] >= 0 ? g.fan[fan] : autoFan(g.temp))
    return OK;
}

int nvmlDeviceSetFanSpeed_v2(void *d, unsigned int fan, unsigned int speed)
{
    DEVICE(d);
    if (fan >= FANS || speed < FAN_MIN || speed > FAN_MAX) return INVALID_ARGUMENT;
    LOCKED(reading(); g.fan[fan] = speed)
    return OK;
}

int nvmlDeviceSetDefaultFanSpeed_v2(void *d, unsigned int fan)
{
    DEVICE(d);
    if (fan >= FANS) return INVALID_ARGUMENT;
    LOCKED(reading(); g.fan[fan] = -1)
    return OK;
}

int nvmlDeviceGetCurrentClocksEventReasons(void *d, unsigned long long *reasons) { DEVICE(d); LOCKED(*reasons = reading().reasons) return OK; }
int nvmlDeviceGetCurrentClocksThrottleReasons(void *d, unsigned long long *reasons) { return nvmlDeviceGetCurrentClocksEventReasons(d, reasons); }
