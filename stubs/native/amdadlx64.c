/* Stand-in for amdadlx64.dll, the AMD driver's ADLX library, which this machine (no AMD card, no Windows)
 * lacks. Built as libamdadlx64.so; src/AmdGpu.cs finds it through kernel32 LoadLibraryW/GetProcAddress
 * (libwin32.so). It has only the entry points and interface slots AmdGpu.cs calls, in the slot order AmdGpu.cs
 * indexes: every object is a pointer to a struct whose first member points to its table of functions, and a
 * slot AmdGpu never calls stays empty, so a wrong slot fails in the caller rather than calling something else.
 * It models one discrete card that keeps what it is set (clock, voltage, VRAM clock, power limit, fan curve,
 * Zero RPM, Chill, FRTC and the other 3D settings) while the process runs; its readings follow those
 * settings and take the busy share of this machine's CPUs as the card's load.
 * EVERYRIG_STUB_GPU=nvidia makes ADLXInitialize fail, so only the NVIDIA stand-in's card is there. */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* result codes, as AmdGpu.Err names them */
enum { OK = 0, ALREADY_INITIALIZED = 2, INVALID_ARGS = 4, BAD_VERSION = 5, UNKNOWN_INTERFACE = 6, INIT_ERROR = 8 };

#define VERSION (2ULL << 48 | 160)          /* major.minor.release.build in 16 bits each: 2.0.0.160 */
#define NAME "AMD Radeon RX 7800 XT"
#define POINTS 5                            /* points on the fan curve */
enum { DISCRETE = 2, DEF_CLK = 2430, IDLE_CLK = 500, DEF_MV = 1150, DEF_VRAM = 2438, IDLE_VRAM = 96,
       BOARD_W = 263, IDLE_W = 14, FAN_RPM = 3300, ZERO_RPM_C = 50, FREE_FPS = 200 };

typedef void (*fn)(void);
#define F(f) ((fn)(f))
typedef struct { int min, max, step; } range;
/* refs > 0: made for the caller and freed on its last Release; 0: lives as long as the library.
 * owner: a fan point lives inside its curve and counts on the curve's refs. iids: names Cast answers to. */
typedef struct obj { fn *vt; int refs; struct obj *owner; const char *const *iids; } obj;

static const range CLK_RANGE = { 500, 2900, 1 }, MV_RANGE = { 700, 1150, 5 }, VRAM_RANGE = { 2250, 2700, 1 },
                   POWER_RANGE = { -10, 15, 1 }, SPEED_RANGE = { 0, 100, 1 }, TEMP_RANGE = { 25, 100, 1 };

static struct
{
    int clk, mv, vram, powerPct, speed[POINTS], temp[POINTS];
    uint8_t zeroRpm;
    double tempC, at;                       /* die temperature and when it was last worked out */
    unsigned long long cpuTotal, cpuIdle;   /* /proc/stat at the last reading */
} card = { DEF_CLK, DEF_MV, DEF_VRAM, 0, { 20, 30, 45, 65, 100 }, { 40, 55, 70, 85, 95 }, 1, 30 };
static int initialized;

static int release(obj *o)
{
    if (o->owner) o = o->owner;
    if (o->refs > 0 && --o->refs == 0) free(o);
    return OK;
}
static int query(obj *o, const uint16_t *iid, obj **out)
{
    *out = NULL;
    for (const char *const *n = o->iids; n && *n; n++)
    {
        const uint16_t *w = iid;
        const char *s = *n;
        while (*s && *w == (unsigned char)*s) { w++; s++; }
        if (*w || *s) continue;
        if (o->refs > 0) o->refs++;
        *out = o;
        return OK;
    }
    return UNKNOWN_INTERFACE;
}
static int yes(obj *o, uint8_t *b) { *b = 1; return OK; }
static int yesFor(obj *svc, obj *gpu, uint8_t *b) { *b = 1; return OK; }
static int set(int *field, const range *r, int v)
{
    if (v < r->min || v > r->max) return INVALID_ARGS;
    *field = v;
    return OK;
}
static int getRange(const range *r, range *out) { *out = *r; return OK; }

/* ---- the card and its list */
static int gpuType(obj *g, int *t) { *t = DISCRETE; return OK; }
static int gpuName(obj *g, const char **name) { *name = NAME; return OK; }
static fn gpuVt[8] = { [1] = F(release), [2] = F(query), [5] = F(gpuType), [7] = F(gpuName) };
static obj gpu = { gpuVt };

static uint32_t gpusSize(obj *l) { return 1; }
static int gpusAt(obj *l, uint32_t i, obj **out) { *out = i == 0 ? &gpu : NULL; return i == 0 ? OK : INVALID_ARGS; }
static fn gpusVt[12] = { [1] = F(release), [2] = F(query), [3] = F(gpusSize), [11] = F(gpusAt) };
static obj gpus = { gpusVt };

/* ---- manual tuning: graphics clock and voltage, VRAM clock, power limit */
static const char *const GFX_IIDS[] = { "IADLXManualGraphicsTuning2", "IADLXManualGraphicsTuning2_1", NULL },
                         *const VRAM_IIDS[] = { "IADLXManualVRAMTuning2", NULL },
                         *const POWER_IIDS[] = { "IADLXManualPowerTuning", NULL }, *const FAN_IIDS[] = { "IADLXManualFanTuning", NULL };
static int clkRange(obj *o, range *r) { return getRange(&CLK_RANGE, r); }
static int clkGet(obj *o, int *v) { *v = card.clk; return OK; }
static int clkSet(obj *o, int v) { return set(&card.clk, &CLK_RANGE, v); }
static int mvRange(obj *o, range *r) { return getRange(&MV_RANGE, r); }
static int mvGet(obj *o, int *v) { *v = card.mv; return OK; }
static int mvSet(obj *o, int v) { return set(&card.mv, &MV_RANGE, v); }
static int clkDefault(obj *o, int *v) { *v = DEF_CLK; return OK; }
static int mvDefault(obj *o, int *v) { *v = DEF_MV; return OK; }
static fn gfxVt[15] = { [1] = F(release), [2] = F(query), [6] = F(clkRange), [7] = F(clkGet), [8] = F(clkSet),
                        [9] = F(mvRange), [10] = F(mvGet), [11] = F(mvSet), [13] = F(clkDefault), [14] = F(mvDefault) };
static obj gfx = { gfxVt, 0, NULL, GFX_IIDS };

static int vramRange(obj *o, range *r) { return getRange(&VRAM_RANGE, r); }
static int vramGet(obj *o, int *v) { *v = card.vram; return OK; }
static int vramSet(obj *o, int v) { return set(&card.vram, &VRAM_RANGE, v); }
static fn vramVt[10] = { [1] = F(release), [2] = F(query), [7] = F(vramRange), [8] = F(vramGet), [9] = F(vramSet) };
static obj vram = { vramVt, 0, NULL, VRAM_IIDS };

static int powerRange(obj *o, range *r) { return getRange(&POWER_RANGE, r); }
static int powerGet(obj *o, int *v) { *v = card.powerPct; return OK; }
static int powerSet(obj *o, int v) { return set(&card.powerPct, &POWER_RANGE, v); }
static fn powerVt[6] = { [1] = F(release), [2] = F(query), [3] = F(powerRange), [4] = F(powerGet), [5] = F(powerSet) };
static obj power = { powerVt, 0, NULL, POWER_IIDS };

/* ---- manual fan tuning: the curve is handed out as a copy of points, validated and written back whole */
typedef struct { obj h; int speed, temp; } point;
typedef struct { obj h; point pt[POINTS]; } curve;
static int ptSpeed(point *p, int *v) { *v = p->speed; return OK; }
static int ptSetSpeed(point *p, int v) { p->speed = v; return OK; }
static int ptTemp(point *p, int *v) { *v = p->temp; return OK; }
static fn pointVt[6] = { [1] = F(release), [2] = F(query), [3] = F(ptSpeed), [4] = F(ptSetSpeed), [5] = F(ptTemp) };

static uint32_t curveSize(curve *c) { return POINTS; }
static int curveAt(curve *c, uint32_t i, point **out)
{
    if (i >= POINTS) { *out = NULL; return INVALID_ARGS; }
    c->h.refs++;
    *out = &c->pt[i];
    return OK;
}
static fn curveVt[12] = { [1] = F(release), [2] = F(query), [3] = F(curveSize), [11] = F(curveAt) };

static int fanRanges(obj *f, range *speed, range *temp) { *speed = SPEED_RANGE; *temp = TEMP_RANGE; return OK; }
static int fanCurve(obj *f, curve **out)
{
    curve *c = calloc(1, sizeof *c);
    if (!c) { *out = NULL; return INVALID_ARGS; }
    c->h = (obj){ curveVt, 1 };
    for (int i = 0; i < POINTS; i++) c->pt[i] = (point){ { pointVt, 0, &c->h }, card.speed[i], card.temp[i] };
    *out = c;
    return OK;
}
/* Temperatures rise from point to point and speeds never fall, all inside their ranges. */
static int fanValidate(obj *f, curve *c, int *fail)
{
    *fail = -1;
    for (int i = 0; i < POINTS; i++)
    {
        point *p = &c->pt[i];
        if (p->speed < SPEED_RANGE.min || p->speed > SPEED_RANGE.max || p->temp < TEMP_RANGE.min || p->temp > TEMP_RANGE.max
            || (i > 0 && (p->temp <= p[-1].temp || p->speed < p[-1].speed))) { *fail = i; return INVALID_ARGS; }
    }
    return OK;
}
static int fanSetCurve(obj *f, curve *c)
{
    int fail, r = fanValidate(f, c, &fail);
    if (r != OK) return r;
    for (int i = 0; i < POINTS; i++) { card.speed[i] = c->pt[i].speed; card.temp[i] = c->pt[i].temp; }
    return OK;
}
static int zeroRpmGet(obj *f, uint8_t *b) { *b = card.zeroRpm; return OK; }
static int zeroRpmSet(obj *f, uint8_t b) { card.zeroRpm = b != 0; return OK; }
static fn fanVt[11] = { [1] = F(release), [2] = F(query), [3] = F(fanRanges), [4] = F(fanCurve), [6] = F(fanValidate),
                        [7] = F(fanSetCurve), [8] = F(yes), [9] = F(zeroRpmGet), [10] = F(zeroRpmSet) };
static obj fan = { fanVt, 0, NULL, FAN_IIDS };

/* ---- tuning services; the factory reset covers clocks, voltage, VRAM and power, not the fan curve */
static int atFactory(obj *s, obj *g, uint8_t *b)
{
    *b = card.clk == DEF_CLK && card.mv == DEF_MV && card.vram == DEF_VRAM && card.powerPct == 0;
    return OK;
}
static int resetToFactory(obj *s, obj *g)
{
    card.clk = DEF_CLK; card.mv = DEF_MV; card.vram = DEF_VRAM; card.powerPct = 0;
    return OK;
}
static int getGfx(obj *s, obj *g, obj **out) { *out = &gfx; return OK; }
static int getVram(obj *s, obj *g, obj **out) { *out = &vram; return OK; }
static int getFan(obj *s, obj *g, obj **out) { *out = &fan; return OK; }
static int getPower(obj *s, obj *g, obj **out) { *out = &power; return OK; }
static fn tuningVt[18] = { [1] = F(release), [2] = F(query), [4] = F(atFactory), [5] = F(resetToFactory),
                           [8] = F(yesFor), [9] = F(yesFor), [10] = F(yesFor), [11] = F(yesFor),
                           [14] = F(getGfx), [15] = F(getVram), [16] = F(getFan), [17] = F(getPower) };
static obj tuning = { tuningVt };

/* ---- 3D settings: Anti-Lag, Chill, Boost, Image Sharpening, Enhanced Sync, wait for vertical refresh, FRTC, RSR.
 * a and b: Chill's min and max fps; FRTC's fps; Boost's lowest resolution %; sharpness %; the vsync mode. */
typedef struct { obj h; uint8_t on; int a, b; range r; } feat;
static feat antiLag, chill, frtc;
static int featOn(feat *f, uint8_t *b) { *b = f->on; return OK; }
static int featA(feat *f, int *v) { *v = f->a; return OK; }
static int featB(feat *f, int *v) { *v = f->b; return OK; }
static int featRange(feat *f, range *r) { return getRange(&f->r, r); }
/* Chill shares the frame pacing with Anti-Lag and FRTC: switching one on switches the others off. */
static int antiLagSet(feat *f, uint8_t b) { if ((f->on = b != 0)) chill.on = 0; return OK; }
static int chillSet(feat *f, uint8_t b) { if ((f->on = b != 0)) antiLag.on = frtc.on = 0; return OK; }
static int frtcSet(feat *f, uint8_t b) { if ((f->on = b != 0)) chill.on = 0; return OK; }
/* Chill's other end follows when a new min passes the max or a new max the min. */
static int chillMin(feat *f, int v) { int r = set(&f->a, &f->r, v); if (f->b < f->a) f->b = f->a; return r; }
static int chillMax(feat *f, int v) { int r = set(&f->b, &f->r, v); if (f->a > f->b) f->a = f->b; return r; }
static int frtcFps(feat *f, int v) { return set(&f->a, &f->r, v); }
static fn antiLagVt[6] = { [1] = F(release), [2] = F(query), [3] = F(yes), [4] = F(featOn), [5] = F(antiLagSet) };
static fn chillVt[11] = { [1] = F(release), [2] = F(query), [3] = F(yes), [4] = F(featOn), [5] = F(featRange), [6] = F(featA),
                          [7] = F(featB), [8] = F(chillSet), [9] = F(chillMin), [10] = F(chillMax) };
static fn levelVt[7] = { [1] = F(release), [2] = F(query), [3] = F(yes), [4] = F(featOn), [6] = F(featA) };
static fn onOffVt[5] = { [1] = F(release), [2] = F(query), [3] = F(yes), [4] = F(featOn) };
static fn vsyncVt[6] = { [1] = F(release), [2] = F(query), [3] = F(yes), [5] = F(featA) };
static fn frtcVt[9] = { [1] = F(release), [2] = F(query), [3] = F(yes), [4] = F(featOn), [5] = F(featRange), [6] = F(featA),
                        [7] = F(frtcSet), [8] = F(frtcFps) };
static feat antiLag = { { antiLagVt }, 1 }, chill = { { chillVt }, 0, 70, 144, { 30, 300, 1 } },
            boost = { { levelVt }, 0, 50 }, sharpening = { { levelVt }, 1, 80 }, enhancedSync = { { onOffVt } },
            vsync = { { vsyncVt }, 0, 1 }, frtc = { { frtcVt }, 0, 150, 0, { 30, 300, 1 } }, rsr = { { onOffVt } };
static int getAntiLag(obj *s, obj *g, feat **out) { *out = &antiLag; return OK; }
static int getChill(obj *s, obj *g, feat **out) { *out = &chill; return OK; }
static int getBoost(obj *s, obj *g, feat **out) { *out = &boost; return OK; }
static int getSharpening(obj *s, obj *g, feat **out) { *out = &sharpening; return OK; }
static int getEnhancedSync(obj *s, obj *g, feat **out) { *out = &enhancedSync; return OK; }
static int getVsync(obj *s, obj *g, feat **out) { *out = &vsync; return OK; }
static int getFrtc(obj *s, obj *g, feat **out) { *out = &frtc; return OK; }
static int getRsr(obj *s, obj *g, feat **out) { *out = &rsr; return OK; }
static fn settings3dVt[15] = { [1] = F(release), [2] = F(query), [3] = F(getAntiLag), [4] = F(getChill), [5] = F(getBoost),
                               [6] = F(getSharpening), [7] = F(getEnhancedSync), [8] = F(getVsync), [9] = F(getFrtc), [14] = F(getRsr) };
static obj settings3d = { settings3dVt };

/* ---- performance monitoring: a reading is a snapshot the caller releases */
typedef struct { obj h; double util, temp, hotspot, chipW, boardW; int clk, mem, rpm, vramMb; } metrics;
static int mUtil(metrics *m, double *v) { *v = m->util; return OK; }
static int mClk(metrics *m, int *v) { *v = m->clk; return OK; }
static int mMem(metrics *m, int *v) { *v = m->mem; return OK; }
static int mTemp(metrics *m, double *v) { *v = m->temp; return OK; }
static int mHotspot(metrics *m, double *v) { *v = m->hotspot; return OK; }
static int mChipW(metrics *m, double *v) { *v = m->chipW; return OK; }
static int mBoardW(metrics *m, double *v) { *v = m->boardW; return OK; }
static int mRpm(metrics *m, int *v) { *v = m->rpm; return OK; }
static int mVram(metrics *m, int *v) { *v = m->vramMb; return OK; }
static fn metricsVt[13] = { [1] = F(release), [2] = F(query), [4] = F(mUtil), [5] = F(mClk), [6] = F(mMem), [7] = F(mTemp),
                            [8] = F(mHotspot), [9] = F(mChipW), [10] = F(mBoardW), [11] = F(mRpm), [12] = F(mVram) };

static int fanRpmRange(obj *o, int *min, int *max) { *min = 0; *max = FAN_RPM; return OK; }
static fn supportVt[20] = { [1] = F(release), [2] = F(query), [10] = F(yes), [19] = F(fanRpmRange) };
static obj support = { supportVt };

/* Fan % the curve gives at a temperature, straight between its points; Zero RPM stops it below ZERO_RPM_C. */
static double fanPct(double t)
{
    if (card.zeroRpm && t < ZERO_RPM_C) return 0;
    if (t <= card.temp[0]) return card.speed[0];
    for (int i = 1; i < POINTS; i++)
        if (t <= card.temp[i]) return card.speed[i - 1] + (card.speed[i] - card.speed[i - 1]) * (t - card.temp[i - 1]) / (card.temp[i] - card.temp[i - 1]);
    return card.speed[POINTS - 1];
}
/* The busy share of this machine's CPU time since the last reading stands for the game's load on the card. */
static double load(void)
{
    unsigned long long v[8] = { 0 }, total = 0, idle;
    FILE *f = fopen("/proc/stat", "r");
    if (f)
    {
        if (fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7]) != 8) memset(v, 0, sizeof v);
        fclose(f);
    }
    for (int i = 0; i < 8; i++) total += v[i];
    idle = v[3] + v[4];
    double busy = total > card.cpuTotal ? (double)(total - idle - (card.cpuTotal - card.cpuIdle)) / (total - card.cpuTotal) : 0;
    card.cpuTotal = total; card.cpuIdle = idle;
    return fmax(0, fmin(1, busy));
}
static int current(obj *s, obj *g, metrics **out)
{
    metrics *m = calloc(1, sizeof *m);
    if (!m) { *out = NULL; return INVALID_ARGS; }
    m->h = (obj){ metricsVt, 1 };
    /* A game that draws FREE_FPS at full load does proportionally less work under a frame cap. */
    double u = load();
    if (chill.on && chill.b < FREE_FPS) u *= (double)chill.b / FREE_FPS;
    else if (frtc.on && frtc.a < FREE_FPS) u *= (double)frtc.a / FREE_FPS;
    /* The clock climbs to the set maximum with load; power grows with clock and the square of the voltage (at
     * stock, full load just passes the limit) and the clock backs off to hold the power limit. */
    double clk = IDLE_CLK + u * (card.clk - IDLE_CLK), volt = (double)card.mv / DEF_MV;
    double limit = BOARD_W * (1 + card.powerPct / 100.0), w = IDLE_W + u * (BOARD_W * 1.05 - IDLE_W) * clk / DEF_CLK * volt * volt;
    if (w > limit) { clk *= limit / w; w = limit; }
    /* The die heats toward a level set by power and fan speed, with a time constant of 8 s. */
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    double now = ts.tv_sec + ts.tv_nsec / 1e9, settled = 28 + w * 0.14 / (0.4 + 0.006 * fanPct(card.tempC));
    card.tempC = card.at > 0 ? settled + (card.tempC - settled) * exp(-(now - card.at) / 8) : settled;
    card.at = now;
    m->util = u * 100;
    m->clk = (int)lround(clk);
    m->mem = u >= 0.1 ? card.vram : IDLE_VRAM;
    m->temp = card.tempC;
    m->hotspot = card.tempC + w * 0.07;
    m->boardW = w;
    m->chipW = w * 0.82;
    m->rpm = (int)lround(fanPct(card.tempC) * FAN_RPM / 100);
    m->vramMb = (int)lround(700 + u * 9000);
    *out = m;
    return OK;
}
static int supported(obj *s, obj *g, obj **out) { *out = &support; return OK; }
static fn perfVt[22] = { [1] = F(release), [2] = F(query), [18] = F(current), [21] = F(supported) };
static obj perf = { perfVt };

/* ---- the system: GPU list, 3D settings, tuning and performance monitoring services */
static int sysGpus(obj *s, obj **out) { *out = &gpus; return OK; }
static int sys3d(obj *s, obj **out) { *out = &settings3d; return OK; }
static int sysTuning(obj *s, obj **out) { *out = &tuning; return OK; }
static int sysPerf(obj *s, obj **out) { *out = &perf; return OK; }
static fn systemVt[10] = { [1] = F(sysGpus), [7] = F(sys3d), [8] = F(sysTuning), [9] = F(sysPerf) };
static obj sys = { systemVt };

int ADLXQueryFullVersion(uint64_t *version) { *version = VERSION; return OK; }

int ADLXInitialize(uint64_t version, obj **system)
{
    const char *only = getenv("EVERYRIG_STUB_GPU");
    *system = NULL;
    if (only && !strcmp(only, "nvidia")) return INIT_ERROR;
    if (version >> 48 > VERSION >> 48) return BAD_VERSION;
    *system = &sys;
    int r = initialized ? ALREADY_INITIALIZED : OK;
    initialized = 1;
    return r;
}

int ADLXTerminate(void) { initialized = 0; return OK; }
