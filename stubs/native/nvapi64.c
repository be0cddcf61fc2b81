/* Stand-in for the NVIDIA driver API (nvapi64.dll), which needs an NVIDIA driver this machine lacks.
 * Only nvapi_QueryInterface and the driver-settings calls src/FrameCap.cs asks it for, with their struct layouts.
 * The driver's profile store is kept in memory for the process: a session loads a copy of it, works on the copy
 * (profiles, their applications and number settings) and SaveSettings writes the copy back. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

enum {
    OK = 0, ERROR = -1, NOT_INITIALIZED = -4, INVALID_ARGUMENT = -5, INVALID_HANDLE = -8, STRUCT_VERSION = -9,
    SETTING_NOT_FOUND = -160, PROFILE_NOT_FOUND = -163, PROFILE_NAME_IN_USE = -164, PROFILE_NAME_EMPTY = -165,
    EXECUTABLE_NOT_FOUND = -166, EXECUTABLE_ALREADY_IN_USE = -167, DATATYPE_MISMATCH = -168
};

#define STR 2048
typedef uint16_t ustr[STR];
typedef union { uint32_t u32; struct { uint32_t length; uint8_t data[4096]; } bin; ustr text; } value_u;
typedef struct { uint32_t version; ustr name; uint32_t gpuSupport, isPredefined, numOfApps, numOfSettings; } NVDRS_PROFILE;
typedef struct { uint32_t version, isPredefined; ustr appName, userFriendlyName, launcher; } NVDRS_APPLICATION;
typedef struct {
    uint32_t version; ustr settingName; uint32_t settingId, settingType, settingLocation, isCurrentPredefined, isPredefinedValid;
    value_u predefined, current;
} NVDRS_SETTING;
_Static_assert(sizeof(NVDRS_PROFILE) == 4116 && sizeof(NVDRS_APPLICATION) == 12296 && sizeof(NVDRS_SETTING) == 12320, "layout");
#define VER(t) ((uint32_t)(sizeof(t) | (1u << 16)))

/* the store: names are kept up to 259 characters, like the paths they come from */
#define NAME 260
#define PROFILES 64
#define APPS 16
#define SETTINGS 32
typedef struct { uint32_t id, value; } setting_t;
typedef struct {
    int used;
    uint16_t name[NAME];
    int apps; uint16_t app[APPS][NAME], friendly[APPS][NAME];
    int settings; setting_t setting[SETTINGS];
} profile_t;
typedef struct { profile_t p[PROFILES]; } store_t;

static store_t saved;
static int inited;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

static void put(uint16_t *to, const uint16_t *from, int n) { int i = 0; for (; i < n - 1 && from[i]; i++) to[i] = from[i]; for (; i < n; i++) to[i] = 0; }

static int same(const uint16_t *a, const uint16_t *b)
{
    for (;; a++, b++) {
        uint16_t x = *a >= 'A' && *a <= 'Z' ? *a + 32 : *a, y = *b >= 'A' && *b <= 'Z' ? *b + 32 : *b;
        if (x != y) return 0;
        if (!x) return 1;
    }
}

/* an application name may come with its folder; the driver matches on the file name */
static const uint16_t *fileName(const uint16_t *s)
{
    const uint16_t *f = s;
    for (; *s; s++) if (*s == '\\' || *s == '/') f = s + 1;
    return f;
}

static profile_t *profile(store_t *s, void *h)
{
    profile_t *p = h;
    if (!s || p < s->p || p >= s->p + PROFILES || !p->used) return 0;
    return p;
}

static setting_t *findSetting(profile_t *p, uint32_t id)
{
    for (int i = 0; i < p->settings; i++) if (p->setting[i].id == id) return &p->setting[i];
    return 0;
}

static int NvAPI_Initialize(void) { inited = 1; return OK; }

static int DRS_CreateSession(store_t **session)
{
    if (!inited) return NOT_INITIALIZED;
    if (!session) return INVALID_ARGUMENT;
    *session = calloc(1, sizeof(store_t));
    return *session ? OK : ERROR;
}

static int DRS_DestroySession(store_t *s) { if (!s) return INVALID_HANDLE; free(s); return OK; }

static int DRS_LoadSettings(store_t *s)
{
    if (!s) return INVALID_HANDLE;
    pthread_mutex_lock(&mu); *s = saved; pthread_mutex_unlock(&mu);
    return OK;
}

static int DRS_SaveSettings(store_t *s)
{
    if (!s) return INVALID_HANDLE;
    pthread_mutex_lock(&mu); saved = *s; pthread_mutex_unlock(&mu);
    return OK;
}

static int DRS_FindApplicationByName(store_t *s, const uint16_t *appName, void **profileOut, NVDRS_APPLICATION *app)
{
    if (!s) return INVALID_HANDLE;
    if (!appName || !profileOut || !app) return INVALID_ARGUMENT;
    if (app->version != VER(NVDRS_APPLICATION)) return STRUCT_VERSION;
    for (profile_t *p = s->p; p < s->p + PROFILES; p++) {
        if (!p->used) continue;
        for (int i = 0; i < p->apps; i++) {
            if (!same(p->app[i], fileName(appName))) continue;
            *profileOut = p;
            app->isPredefined = 0;
            put(app->appName, p->app[i], STR); put(app->userFriendlyName, p->friendly[i], STR); memset(app->launcher, 0, sizeof app->launcher);
            return OK;
        }
    }
    return EXECUTABLE_NOT_FOUND;
}

static int DRS_CreateProfile(store_t *s, NVDRS_PROFILE *info, void **profileOut)
{
    if (!s) return INVALID_HANDLE;
    if (!info || !profileOut) return INVALID_ARGUMENT;
    if (info->version != VER(NVDRS_PROFILE)) return STRUCT_VERSION;
    if (!info->name[0]) return PROFILE_NAME_EMPTY;
    uint16_t name[NAME];
    put(name, info->name, NAME);
    profile_t *slot = 0;
    for (profile_t *p = s->p; p < s->p + PROFILES; p++) {
        if (p->used && same(p->name, name)) return PROFILE_NAME_IN_USE;
        if (!p->used && !slot) slot = p;
    }
    if (!slot) return ERROR;
    memset(slot, 0, sizeof *slot);
    slot->used = 1;
    put(slot->name, name, NAME);
    *profileOut = slot;
    return OK;
}

static int DRS_FindProfileByName(store_t *s, const uint16_t *profileName, void **profileOut)
{
    if (!s) return INVALID_HANDLE;
    if (!profileName || !profileOut) return INVALID_ARGUMENT;
    uint16_t name[NAME];
    put(name, profileName, NAME);
    for (profile_t *p = s->p; p < s->p + PROFILES; p++)
        if (p->used && same(p->name, name)) { *profileOut = p; return OK; }
    return PROFILE_NOT_FOUND;
}

static int DRS_DeleteProfile(store_t *s, void *h)
{
    profile_t *p = profile(s, h);
    if (!p) return s ? PROFILE_NOT_FOUND : INVALID_HANDLE;
    memset(p, 0, sizeof *p);
    return OK;
}

static int DRS_CreateApplication(store_t *s, void *h, NVDRS_APPLICATION *app)
{
    profile_t *p = profile(s, h);
    if (!p) return s ? PROFILE_NOT_FOUND : INVALID_HANDLE;
    if (!app) return INVALID_ARGUMENT;
    if (app->version != VER(NVDRS_APPLICATION)) return STRUCT_VERSION;
    if (!app->appName[0]) return INVALID_ARGUMENT;
    uint16_t exe[NAME];
    put(exe, fileName(app->appName), NAME);
    for (profile_t *q = s->p; q < s->p + PROFILES; q++)
        for (int i = 0; q->used && i < q->apps; i++)
            if (same(q->app[i], exe)) return EXECUTABLE_ALREADY_IN_USE;
    if (p->apps == APPS) return ERROR;
    put(p->app[p->apps], exe, NAME);
    put(p->friendly[p->apps], app->userFriendlyName, NAME);
    p->apps++;
    return OK;
}

static int DRS_GetSetting(store_t *s, void *h, uint32_t id, NVDRS_SETTING *st)
{
    profile_t *p = profile(s, h);
    if (!p) return s ? PROFILE_NOT_FOUND : INVALID_HANDLE;
    if (!st) return INVALID_ARGUMENT;
    if (st->version != VER(NVDRS_SETTING)) return STRUCT_VERSION;
    setting_t *v = findSetting(p, id);
    if (!v) return SETTING_NOT_FOUND;
    st->settingId = id;
    st->settingType = 0;            /* a number */
    st->settingLocation = 0;        /* from this profile */
    st->isCurrentPredefined = 0;
    st->isPredefinedValid = 0;
    st->current.u32 = v->value;
    return OK;
}

static int DRS_SetSetting(store_t *s, void *h, NVDRS_SETTING *st)
{
    profile_t *p = profile(s, h);
    if (!p) return s ? PROFILE_NOT_FOUND : INVALID_HANDLE;
    if (!st) return INVALID_ARGUMENT;
    if (st->version != VER(NVDRS_SETTING)) return STRUCT_VERSION;
    if (st->settingType != 0) return DATATYPE_MISMATCH;   /* only number settings are kept */
    setting_t *v = findSetting(p, st->settingId);
    if (!v) {
        if (p->settings == SETTINGS) return ERROR;
        v = &p->setting[p->settings++];
        v->id = st->settingId;
    }
    v->value = st->current.u32;
    return OK;
}

static int DRS_DeleteProfileSetting(store_t *s, void *h, uint32_t id)
{
    profile_t *p = profile(s, h);
    if (!p) return s ? PROFILE_NOT_FOUND : INVALID_HANDLE;
    setting_t *v = findSetting(p, id);
    if (!v) return SETTING_NOT_FOUND;
    *v = p->setting[--p->settings];
    return OK;
}

/* The driver hands out its calls by id only. */
void *nvapi_QueryInterface(uint32_t id)
{
    switch (id) {
    case 0x0150E828: return NvAPI_Initialize;
    case 0x0694D52E: return DRS_CreateSession;
    case 0xDAD9CFF8: return DRS_DestroySession;
    case 0x375DBD6B: return DRS_LoadSettings;
    case 0xFCBC7E14: return DRS_SaveSettings;
    case 0xEEE566B2: return DRS_FindApplicationByName;
    case 0xCC176068: return DRS_CreateProfile;
    case 0x7E4A9A0B: return DRS_FindProfileByName;
    case 0x17093206: return DRS_DeleteProfile;
    case 0x4347A9DE: return DRS_CreateApplication;
    case 0x73BF8338: return DRS_GetSetting;
    case 0x577DD202: return DRS_SetSetting;
    case 0xE4A26362: return DRS_DeleteProfileSetting;
    default: return 0;
    }
}
