/* Stand-in for the Windows entry points the program calls (mapped with dllmap in src/App.config):
 *   user32.dll   RegisterHotKey, UnregisterHotKey, EnumDisplaySettingsW, SetProcessDPIAware,
 *                AllowSetForegroundWindow, DestroyIcon
 *   kernel32.dll GlobalMemoryStatusEx, CloseHandle, DeleteFileW, GetLogicalProcessorInformationEx,
 *                LoadLibraryW, GetProcAddress
 *   advapi32.dll OpenProcessToken, LookupPrivilegeValueW, AdjustTokenPrivileges
 *   ntdll.dll    NtSetSystemInformation (purge the standby list)
 * Each answers as Windows does on a plain PC, from this machine's own figures: memory from
 * /proc/meminfo, cores from /sys, displays from the X server (Xinerama, RandR 1.1; 60 Hz where no
 * rate can be read), the admin privileges when running as root, hotkeys from X key grabs. Errors go
 * back through errno, which Mono reads for SetLastError. WCHAR strings are 16-bit, so uint16_t. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <X11/XF86keysym.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>

typedef int BOOL;
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127
#define ERROR_NOT_ALL_ASSIGNED 1300
#define ERROR_NO_SUCH_PRIVILEGE 1313
#define ERROR_INVALID_CURSOR_HANDLE 1402
#define ERROR_HOTKEY_ALREADY_REGISTERED 1409
#define ERROR_HOTKEY_NOT_REGISTERED 1419

static BOOL fail(int code) { errno = code; return 0; }

/* UTF-16 to UTF-8; out holds at least 4 * length + 1 bytes. */
static void utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; s && *s && n + 5 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 63); out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
}

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* ------------------------------------------------------------------ user32 */

/* Hotkeys are owned by this process; a combination can be held by one registration at a time.
 * On X (DISPLAY) each is also a passive grab of its key on the root window, through a connection of
 * this library's own that one thread watches; a press is posted to hwnd as Mono's X11 driver posts
 * a message: a ClientMessage of type _SWF_PostMessageAtom holding hwnd, message, wParam, lParam. */
#define WM_HOTKEY 0x0312
#define MOD_NOREPEAT 0x4000
static struct { void *hwnd; int id; unsigned mods, vk, mask, keycode; int repeat; } hotkeys[256];
static int nhotkeys;
static Display *dpy;
static Atom postAtom;
static unsigned altMask, winMask, numLockMask;
static unsigned char keyDown[256];
static int wakePipe[2];
static int grabFailed;
static XErrorHandler previousHandler;

/* Virtual-key codes (System.Windows.Forms.Keys) and their X keysyms; digits, letters, the number
 * pad and F1-F24 run in order and are reckoned in keysymOf. A key with no keysym, or none on this
 * keyboard, is registered but never pressed. */
static const struct { unsigned vk; KeySym sym; } vkSyms[] = {
    {0x03, XK_Break}, {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0C, XK_Clear}, {0x0D, XK_Return}, {0x13, XK_Pause},
    {0x14, XK_Caps_Lock}, {0x15, XK_Kana_Shift}, {0x19, XK_Kanji}, {0x1B, XK_Escape}, {0x1C, XK_Henkan},
    {0x1D, XK_Muhenkan}, {0x1F, XK_Mode_switch}, {0x20, XK_space}, {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End},
    {0x24, XK_Home}, {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right}, {0x28, XK_Down}, {0x29, XK_Select},
    {0x2A, XK_Print}, {0x2B, XK_Execute}, {0x2C, XK_Print}, {0x2D, XK_Insert}, {0x2E, XK_Delete}, {0x2F, XK_Help},
    {0x5B, XK_Super_L}, {0x5C, XK_Super_R}, {0x5D, XK_Menu}, {0x5F, XF86XK_Sleep}, {0x6A, XK_KP_Multiply},
    {0x6B, XK_KP_Add}, {0x6C, XK_KP_Separator}, {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal}, {0x6F, XK_KP_Divide},
    {0x90, XK_Num_Lock}, {0x91, XK_Scroll_Lock}, {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R}, {0xA2, XK_Control_L},
    {0xA3, XK_Control_R}, {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R}, {0xA6, XF86XK_Back}, {0xA7, XF86XK_Forward},
    {0xA8, XF86XK_Refresh}, {0xA9, XF86XK_Stop}, {0xAA, XF86XK_Search}, {0xAB, XF86XK_Favorites},
    {0xAC, XF86XK_HomePage}, {0xAD, XF86XK_AudioMute}, {0xAE, XF86XK_AudioLowerVolume},
    {0xAF, XF86XK_AudioRaiseVolume}, {0xB0, XF86XK_AudioNext}, {0xB1, XF86XK_AudioPrev}, {0xB2, XF86XK_AudioStop},
    {0xB3, XF86XK_AudioPlay}, {0xB4, XF86XK_Mail}, {0xB5, XF86XK_AudioMedia}, {0xB6, XF86XK_MyComputer},
    {0xB7, XF86XK_Calculator}, {0xBA, XK_semicolon}, {0xBB, XK_equal}, {0xBC, XK_comma}, {0xBD, XK_minus},
    {0xBE, XK_period}, {0xBF, XK_slash}, {0xC0, XK_grave}, {0xDB, XK_bracketleft}, {0xDC, XK_backslash},
    {0xDD, XK_bracketright}, {0xDE, XK_apostrophe}, {0xE2, XK_less} };

static KeySym keysymOf(unsigned vk)
{
    if (vk >= '0' && vk <= '9') return XK_0 + vk - '0';
    if (vk >= 'A' && vk <= 'Z') return XK_a + vk - 'A';
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + vk - 0x60;
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + vk - 0x70;
    for (unsigned i = 0; i < sizeof vkSyms / sizeof *vkSyms; i++) if (vkSyms[i].vk == vk) return vkSyms[i].sym;
    return NoSymbol;
}

/* The modifier bit a key sets on this keyboard (Alt, Super, NumLock), else X's usual one. */
static unsigned maskOf(KeySym sym, unsigned usual)
{
    XModifierKeymap *map = XGetModifierMapping(dpy);
    KeyCode code = XKeysymToKeycode(dpy, sym);
    for (int i = 0; code && i < 8 * map->max_keypermod; i++)
        if (map->modifiermap[i] == code) { usual = 1u << (i / map->max_keypermod); break; }
    XFreeModifiermap(map);
    return usual;
}

/* The error handler is the process's (Mono's X11 driver has its own): it is set to this one only
 * while calls on dpy are made and answered, under lock, and errors of other connections go on to
 * the one it replaced. A grab another client holds answers BadAccess. */
static int onXError(Display *d, XErrorEvent *e)
{
    if (d != dpy) return previousHandler ? previousHandler(d, e) : 0;
    if (e->error_code == BadAccess) grabFailed = 1;
    return 0;
}

static void xBegin(void) { previousHandler = XSetErrorHandler(onXError); grabFailed = 0; }

/* Posts each hotkey press read and waits for the server's answers (XQueryKeymap is also the round
 * trip that brings any error in). The grab a press starts is ended at once, so the rest of the
 * keystroke (the modifiers' releases) reaches the focused window, as on Windows. MOD_NOREPEAT: a
 * press of a key still down since its last press posts nothing; which keys are down is read when no
 * press is left unread. */
static void xEnd(int wakeWatcher)
{
    XEvent e;
    char keys[32];
    do {
        while (XPending(dpy)) {
            XNextEvent(dpy, &e);
            if (e.type != KeyPress) continue;
            XUngrabKeyboard(dpy, e.xkey.time);
            unsigned code = e.xkey.keycode & 255, state = e.xkey.state & 0xFF & ~(LockMask | numLockMask);
            int repeat = keyDown[code];
            keyDown[code] = 1;
            for (int i = 0; i < nhotkeys; i++) {
                if (hotkeys[i].keycode != code || hotkeys[i].mask != state || (repeat && !hotkeys[i].repeat)) continue;
                XEvent m = { .xclient = { .type = ClientMessage, .window = (Window)hotkeys[i].hwnd, .message_type = postAtom, .format = 32 } };
                m.xclient.data.l[0] = (long)hotkeys[i].hwnd;
                m.xclient.data.l[1] = WM_HOTKEY;
                m.xclient.data.l[2] = hotkeys[i].id;
                m.xclient.data.l[3] = hotkeys[i].mods | hotkeys[i].vk << 16;
                XSendEvent(dpy, (Window)hotkeys[i].hwnd, False, NoEventMask, &m);
            }
        }
        XQueryKeymap(dpy, keys);
    } while (XPending(dpy));
    for (int k = 0; k < 256; k++) if (!(keys[k / 8] >> (k % 8) & 1)) keyDown[k] = 0;
    XSetErrorHandler(previousHandler);
    if (wakeWatcher) write(wakePipe[1], "", 1);
}

/* Woken by the connection, by RegisterHotKey and UnregisterHotKey (whose round trips may have read
 * presses), and while a key that posted is down, every 50 ms to see it released. */
static void *watchKeys(void *unused)
{
    struct pollfd p[2] = { { ConnectionNumber(dpy), POLLIN, 0 }, { wakePipe[0], POLLIN, 0 } };
    char c[64];
    for (int held = 0;;) {
        poll(p, 2, held ? 50 : -1);
        if (p[1].revents & POLLIN) read(wakePipe[0], c, sizeof c);
        pthread_mutex_lock(&lock);
        xBegin();
        xEnd(0);
        held = memchr(keyDown, 1, sizeof keyDown) != NULL;
        pthread_mutex_unlock(&lock);
    }
    return unused;
}

/* Opened on the first registration; none without an X display. */
static Display *openKeys(void)
{
    static int tried;
    pthread_t watcher;
    if (tried++ || pipe2(wakePipe, O_CLOEXEC | O_NONBLOCK) || !(dpy = XOpenDisplay(NULL))) return dpy;
    postAtom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    altMask = maskOf(XK_Alt_L, Mod1Mask); winMask = maskOf(XK_Super_L, Mod4Mask); numLockMask = maskOf(XK_Num_Lock, Mod2Mask);
    if (pthread_create(&watcher, NULL, watchKeys, NULL) == 0) pthread_detach(watcher);
    return dpy;
}

/* The key with its modifiers, also with CapsLock and NumLock on. */
static void grabKey(int i, int grab)
{
    unsigned locks[] = { 0, LockMask, numLockMask, LockMask | numLockMask };
    for (int k = 0; k < 4; k++)
        if (grab) XGrabKey(dpy, hotkeys[i].keycode, hotkeys[i].mask | locks[k], DefaultRootWindow(dpy), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(dpy, hotkeys[i].keycode, hotkeys[i].mask | locks[k], DefaultRootWindow(dpy));
}

BOOL RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    int i, err = 0;
    pthread_mutex_lock(&lock);
    for (i = 0; i < nhotkeys; i++)
        if (hotkeys[i].mods == (mods & 0xF) && hotkeys[i].vk == vk) err = ERROR_HOTKEY_ALREADY_REGISTERED;
    if (!err && nhotkeys == 256) err = ERROR_NOT_ENOUGH_MEMORY;
    if (!err) {
        hotkeys[i].hwnd = hwnd; hotkeys[i].id = id; hotkeys[i].mods = mods & 0xF; hotkeys[i].vk = vk;
        hotkeys[i].repeat = !(mods & MOD_NOREPEAT);
        hotkeys[i].keycode = openKeys() ? XKeysymToKeycode(dpy, keysymOf(vk)) : 0;
        hotkeys[i].mask = (mods & 1 ? altMask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? winMask : 0);
        if (hotkeys[i].keycode) {
            xBegin();
            grabKey(i, 1);
            xEnd(1);
            if (grabFailed) { xBegin(); grabKey(i, 0); xEnd(1); err = ERROR_HOTKEY_ALREADY_REGISTERED; }
        }
        if (!err) nhotkeys++;
    }
    pthread_mutex_unlock(&lock);
    return err ? fail(err) : 1;
}

BOOL UnregisterHotKey(void *hwnd, int id)
{
    int i, found = 0;
    pthread_mutex_lock(&lock);
    for (i = 0; i < nhotkeys; i++)
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
            if (hotkeys[i].keycode) { xBegin(); grabKey(i, 0); xEnd(1); }
            hotkeys[i--] = hotkeys[--nhotkeys]; found = 1;
        }
    pthread_mutex_unlock(&lock);
    return found ? 1 : fail(ERROR_HOTKEY_NOT_REGISTERED);
}

/* X has no per-process DPI virtualisation, so the process already sees real pixels. */
BOOL SetProcessDPIAware(void) { return 1; }

/* ASFW_ANY, or a process that exists. */
BOOL AllowSetForegroundWindow(unsigned pid)
{
    if (pid == 0xFFFFFFFFu || kill((pid_t)pid, 0) == 0 || errno == EPERM) return 1;
    return fail(ERROR_INVALID_PARAMETER);
}

/* Under Mono an HICON from Bitmap.GetHicon is a libgdiplus image of its own that Icon never frees. */
BOOL DestroyIcon(void *icon)
{
    void *gdip = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
    int (*dispose)(void *) = gdip ? (int (*)(void *))dlsym(gdip, "GdipDisposeImage") : NULL;
    int st = icon && dispose ? dispose(icon) : -1;
    if (gdip) dlclose(gdip);
    return st == 0 ? 1 : fail(ERROR_INVALID_CURSOR_HANDLE);
}

/* DEVMODEW, 220 bytes, as Displays.DEVMODE marshals it. */
typedef struct {
    uint16_t name[32];
    uint16_t specVersion, driverVersion, size, driverExtra;
    uint32_t fields;
    int32_t x, y;
    uint32_t orientation, fixedOutput;
    int16_t color, duplex, yResolution, ttOption, collate;
    uint16_t formName[32];
    uint16_t logPixels;
    uint32_t bitsPerPel, pelsWidth, pelsHeight, displayFlags, displayFrequency;
    uint32_t icmMethod, icmIntent, mediaType, ditherType, reserved1, reserved2, panningWidth, panningHeight;
} DEVMODEW;
_Static_assert(sizeof(DEVMODEW) == 220, "DEVMODEW layout");

typedef struct { int screen; short x, y, width, height; } XineramaScreenInfo;
typedef struct { int width, height, mwidth, mheight; } XRRScreenSize;

static void *sym(void *lib, const char *name) { return lib ? dlsym(lib, name) : NULL; }

/* Device names: NULL is the primary display, "\\.\DISPLAYn" counts from 1, Mono's "Display n"
 * from 0. Mode -1 (current) and -2 (registry) give the display's own mode; 0, 1, ... walk the
 * RandR sizes and their rates. */
BOOL EnumDisplaySettingsW(const uint16_t *dev, int mode, DEVMODEW *dm)
{
    char name[260] = "";
    int monitor = 0, count = 1, x = 0, y = 0, w = 0, h = 0, depth = 0, hz = 0, ok = 0;
    utf8(dev, name, sizeof name);
    if (*name) {
        char *end = name + strlen(name), *p = end;
        while (p > name && p[-1] >= '0' && p[-1] <= '9') p--;
        if (p == end) return 0;
        monitor = atoi(p) - (strncasecmp(name, "\\\\.\\DISPLAY", 11) == 0);
    }
    void *xin = dlopen("libXinerama.so.1", RTLD_LAZY), *xrr = dlopen("libXrandr.so.2", RTLD_LAZY);
    Display *dpy = XOpenDisplay(NULL);
    if (dpy) {
        int scr = DefaultScreen(dpy);
        Window root = RootWindow(dpy, scr);
        w = DisplayWidth(dpy, scr);
        h = DisplayHeight(dpy, scr);
        depth = DefaultDepth(dpy, scr);
        int (*active)(void *) = sym(xin, "XineramaIsActive");
        if (active && active(dpy)) {
            XineramaScreenInfo *(*query)(void *, int *) = sym(xin, "XineramaQueryScreens");
            XineramaScreenInfo *mons = query(dpy, &count);
            if (mons && monitor >= 0 && monitor < count) { x = mons[monitor].x; y = mons[monitor].y; w = mons[monitor].width; h = mons[monitor].height; }
            if (mons) XFree(mons);
        }
        void *(*info)(void *, unsigned long) = sym(xrr, "XRRGetScreenInfo");
        void *cfg = info ? info(dpy, root) : NULL;
        if (monitor < 0 || monitor >= count) ;   /* no such display */
        else if (mode == -1 || mode == -2) { ok = 1; if (cfg) hz = ((short (*)(void *))sym(xrr, "XRRConfigCurrentRate"))(cfg); }
        else if (cfg && mode >= 0) {
            int nsizes, nrates, s, i = mode;
            XRRScreenSize *sizes = ((XRRScreenSize *(*)(void *, int *))sym(xrr, "XRRConfigSizes"))(cfg, &nsizes);
            for (s = 0; s < nsizes && !ok; s++) {
                short *rates = ((short *(*)(void *, int, int *))sym(xrr, "XRRConfigRates"))(cfg, s, &nrates);
                if (nrates < 1) nrates = 1, rates = NULL;   /* a size with no rate read counts once */
                if (i < nrates) { ok = 1; w = sizes[s].width; h = sizes[s].height; hz = rates ? rates[i] : 0; x = y = 0; }
                else i -= nrates;
            }
        }
        else if (mode == 0) ok = 1;   /* no RandR: the current mode is the only one */
        if (cfg) ((void (*)(void *))sym(xrr, "XRRFreeScreenConfigInfo"))(cfg);
        XCloseDisplay(dpy);
    }
    if (xrr) dlclose(xrr);
    if (xin) dlclose(xin);
    if (!ok) return 0;
    memset(dm, 0, sizeof *dm);
    for (int i = 0; dev && dev[i] && i < 31; i++) dm->name[i] = dev[i];
    dm->specVersion = 0x0401;
    dm->size = sizeof *dm;
    dm->fields = 0x20 | 0x40000 | 0x80000 | 0x100000 | 0x200000 | 0x400000;   /* position, bpp, width, height, flags, frequency */
    dm->x = x; dm->y = y;
    dm->bitsPerPel = depth == 24 ? 32 : depth;   /* Windows counts the padding byte of 24-bit colour */
    dm->pelsWidth = w; dm->pelsHeight = h;
    dm->displayFrequency = hz > 0 ? hz : 60;
    return 1;
}

/* ------------------------------------------------------------------ kernel32 */

typedef struct {
    uint32_t length, memoryLoad;
    uint64_t totalPhys, availPhys, totalPageFile, availPageFile, totalVirtual, availVirtual, availExtendedVirtual;
} MEMORYSTATUSEX;

/* Windows' available memory (free + standby) is MemAvailable; the commit limit is RAM + swap. */
BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    uint64_t total = 0, avail = 0, swapTotal = 0, swapFree = 0, v, vm = 0;
    char key[64];
    if (!m || m->length != sizeof *m) return fail(ERROR_INVALID_PARAMETER);
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return fail(ERROR_NOT_SUPPORTED);
    while (fscanf(f, "%63s %lu kB", key, &v) == 2) {
        if (!strcmp(key, "MemTotal:")) total = v * 1024;
        else if (!strcmp(key, "MemAvailable:")) avail = v * 1024;
        else if (!strcmp(key, "SwapTotal:")) swapTotal = v * 1024;
        else if (!strcmp(key, "SwapFree:")) swapFree = v * 1024;
    }
    fclose(f);
    if ((f = fopen("/proc/self/statm", "r"))) { if (fscanf(f, "%lu", &vm) != 1) vm = 0; fclose(f); }
    if (!total) return fail(ERROR_NOT_SUPPORTED);
    m->memoryLoad = (uint32_t)((total - avail) * 100 / total);
    m->totalPhys = total; m->availPhys = avail;
    m->totalPageFile = total + swapTotal; m->availPageFile = avail + swapFree;
    m->totalVirtual = 0x7FFFFFFE0000ull;   /* the user address space of a 64-bit Windows process */
    m->availVirtual = m->totalVirtual - vm * sysconf(_SC_PAGESIZE);
    m->availExtendedVirtual = 0;
    return 1;
}

/* Token handles (the only handles made here) are small multiples of 4, as Windows handles are. */
static unsigned tokens[64];   /* access mask | 0x80000000 while open */
static uint64_t enabledPrivileges;

BOOL CloseHandle(void *h)
{
    uintptr_t i = (uintptr_t)h / 4 - 1;
    if ((uintptr_t)h % 4 || i >= 64 || !tokens[i]) return fail(ERROR_INVALID_HANDLE);
    tokens[i] = 0;
    return 1;
}

/* A file's alternate streams ("file:stream") do not exist here, so such a name is not found. */
BOOL DeleteFileW(const uint16_t *path)
{
    char p[4096];
    utf8(path, p, sizeof p);
    if (unlink(p) == 0) return 1;
    return fail(errno == ENOENT ? ERROR_FILE_NOT_FOUND : errno == ENOTDIR ? ERROR_PATH_NOT_FOUND : ERROR_ACCESS_DENIED);
}

static int readText(const char *path, char *buf, int size)
{
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    int n = (int)fread(buf, 1, size - 1, f);
    fclose(f);
    buf[n > 0 ? n : 0] = 0;
    return n > 0;
}

/* RelationProcessorCore records: Relationship, Size, then PROCESSOR_RELATIONSHIP with one
 * GROUP_AFFINITY at +24 (48 bytes in all). Cores are the sibling lists in /sys; the efficiency
 * class is the rank of the core's cpu_capacity among the distinct capacities (0 on uniform chips). */
BOOL GetLogicalProcessorInformationEx(int relationship, void *buffer, uint32_t *length)
{
    enum { MAXCPU = 1024 };
    static long cap[MAXCPU];
    char path[128], text[4096];
    int ncpu = (int)sysconf(_SC_NPROCESSORS_CONF), cpu, c;
    uint32_t need = 0;
    if (relationship != 0 || !length) return fail(ERROR_INVALID_PARAMETER);
    if (ncpu > MAXCPU) ncpu = MAXCPU;
    pthread_mutex_lock(&lock);
    for (cpu = 0; cpu < ncpu; cpu++) {
        snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/cpu_capacity", cpu);
        cap[cpu] = readText(path, text, sizeof text) ? atol(text) : 0;
    }
    for (int pass = 0; pass < 2; pass++) {
        for (cpu = 0; cpu < ncpu; cpu++) {
            snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/online", cpu);
            if (readText(path, text, sizeof text) && text[0] == '0') continue;
            snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/topology/core_cpus_list", cpu);
            if (!readText(path, text, sizeof text)) {
                snprintf(path, sizeof path, "/sys/devices/system/cpu/cpu%d/topology/thread_siblings_list", cpu);
                if (!readText(path, text, sizeof text)) snprintf(text, sizeof text, "%d", cpu);
            }
            /* "0-1,8-9": the core is reported once, by its lowest CPU */
            int first = -1, threads = 0;
            uint64_t mask = 0;
            for (char *p = text; *p >= '0' && *p <= '9';) {
                long a = strtol(p, &p, 10), b = a;
                if (*p == '-') b = strtol(p + 1, &p, 10);
                for (long k = a; k <= b; k++) { if (first < 0) first = (int)k; threads++; if (k / 64 == cpu / 64) mask |= 1ull << (k % 64); }
                if (*p == ',') p++;
            }
            if (first != cpu) continue;
            if (pass == 1) {
                unsigned char *r = (unsigned char *)buffer + need, rank = 0;
                for (c = 0; c < ncpu; c++) {   /* count the distinct capacities below this core's */
                    int seen = 0;
                    for (int k = 0; k < c; k++) seen |= cap[k] == cap[c];
                    if (!seen && cap[c] < cap[cpu]) rank++;
                }
                memset(r, 0, 48);
                *(uint32_t *)(r + 4) = 48;      /* Size; Relationship 0 is RelationProcessorCore */
                r[8] = threads > 1;             /* LTP_PC_SMT */
                r[9] = rank;                    /* EfficiencyClass */
                *(uint16_t *)(r + 30) = 1;      /* GroupCount */
                *(uint64_t *)(r + 32) = mask;
                *(uint16_t *)(r + 40) = (uint16_t)(cpu / 64);
            }
            need += 48;
        }
        if (pass == 0 && (!buffer || *length < need)) { *length = need; pthread_mutex_unlock(&lock); return fail(ERROR_INSUFFICIENT_BUFFER); }
        if (pass == 0) need = 0;
    }
    pthread_mutex_unlock(&lock);
    *length = need;
    return 1;
}

/* "amdadlx64.dll" is looked for as libamdadlx64.so: in the folder named, else beside this library
 * (the program's folder), else on the system's library path. */
void *LoadLibraryW(const uint16_t *file)
{
    char name[1024], path[2048], dir[1024] = "";
    void *h = NULL;
    Dl_info self;
    utf8(file, name, sizeof name);
    for (char *p = name; *p; p++) if (*p == '\\') *p = '/';
    char *base = strrchr(name, '/');
    int named = base != NULL;
    if (named) { *base++ = 0; snprintf(dir, sizeof dir, "%s", name); }
    else base = name;
    size_t n = strlen(base);
    if (n > 4 && !strcasecmp(base + n - 4, ".dll")) base[n - 4] = 0;
    for (char *p = base; *p; p++) if (*p >= 'A' && *p <= 'Z') *p += 32;   /* Windows names ignore case */
    if (!named && dladdr((void *)LoadLibraryW, &self) && strrchr(self.dli_fname, '/'))
        snprintf(dir, sizeof dir, "%.*s", (int)(strrchr(self.dli_fname, '/') - self.dli_fname), self.dli_fname);
    if (named || *dir) { snprintf(path, sizeof path, "%s/lib%s.so", dir, base); h = dlopen(path, RTLD_NOW | RTLD_LOCAL); }
    if (!h && !named) { snprintf(path, sizeof path, "lib%s.so", base); h = dlopen(path, RTLD_NOW | RTLD_LOCAL); }
    return h ? h : (errno = ERROR_MOD_NOT_FOUND, NULL);
}

void *GetProcAddress(void *module, const char *name)
{
    if (!module) return errno = ERROR_INVALID_HANDLE, NULL;
    void *f = name ? dlsym(module, name) : NULL;
    return f ? f : (errno = ERROR_PROC_NOT_FOUND, NULL);
}

/* ------------------------------------------------------------------ advapi32 */

/* Privilege names by LUID, as Windows numbers them (SE_CREATE_TOKEN_PRIVILEGE = 2 ...). */
static const char *privilegeNames[] = { "", "", "SeCreateTokenPrivilege", "SeAssignPrimaryTokenPrivilege",
    "SeLockMemoryPrivilege", "SeIncreaseQuotaPrivilege", "SeMachineAccountPrivilege", "SeTcbPrivilege",
    "SeSecurityPrivilege", "SeTakeOwnershipPrivilege", "SeLoadDriverPrivilege", "SeSystemProfilePrivilege",
    "SeSystemtimePrivilege", "SeProfileSingleProcessPrivilege", "SeIncreaseBasePriorityPrivilege",
    "SeCreatePagefilePrivilege", "SeCreatePermanentPrivilege", "SeBackupPrivilege", "SeRestorePrivilege",
    "SeShutdownPrivilege", "SeDebugPrivilege", "SeAuditPrivilege", "SeSystemEnvironmentPrivilege",
    "SeChangeNotifyPrivilege", "SeRemoteShutdownPrivilege", "SeUndockPrivilege", "SeSyncAgentPrivilege",
    "SeEnableDelegationPrivilege", "SeManageVolumePrivilege", "SeImpersonatePrivilege",
    "SeCreateGlobalPrivilege", "SeTrustedCredManAccessPrivilege", "SeRelabelPrivilege",
    "SeIncreaseWorkingSetPrivilege", "SeTimeZonePrivilege", "SeCreateSymbolicLinkPrivilege",
    "SeDelegateSessionUserImpersonatePrivilege" };
#define PRIV(n) (1ull << (n))
/* What an elevated administrator's token holds, and what a standard user's does; root is the admin. */
#define ADMIN_PRIVILEGES (PRIV(5) | PRIV(8) | PRIV(9) | PRIV(10) | PRIV(11) | PRIV(12) | PRIV(13) | PRIV(14) | PRIV(15) \
    | PRIV(17) | PRIV(18) | PRIV(19) | PRIV(20) | PRIV(22) | PRIV(23) | PRIV(24) | PRIV(25) | PRIV(28) | PRIV(29) \
    | PRIV(30) | PRIV(33) | PRIV(34) | PRIV(35) | PRIV(36))
#define USER_PRIVILEGES (PRIV(19) | PRIV(23) | PRIV(25) | PRIV(33) | PRIV(34))
#define TOKEN_ADJUST_PRIVILEGES 0x20

/* Only this process's token can be had here, whatever process handle is given. */
BOOL OpenProcessToken(void *process, unsigned access, void **token)
{
    int i;
    if (!process || !token) return fail(ERROR_INVALID_HANDLE);
    pthread_mutex_lock(&lock);
    for (i = 0; i < 64 && tokens[i]; i++) ;
    if (i < 64) tokens[i] = access | 0x80000000u;
    pthread_mutex_unlock(&lock);
    if (i == 64) return fail(ERROR_NOT_ENOUGH_MEMORY);
    *token = (void *)(uintptr_t)(4 * (i + 1));
    return 1;
}

BOOL LookupPrivilegeValueW(const uint16_t *system, const uint16_t *name, uint32_t *luid)
{
    char n[256];
    (void)system;   /* this machine is the only one */
    utf8(name, n, sizeof n);
    for (unsigned i = 2; i < sizeof privilegeNames / sizeof *privilegeNames; i++)
        if (!strcasecmp(n, privilegeNames[i])) { luid[0] = i; luid[1] = 0; return 1; }
    return fail(ERROR_NO_SUCH_PRIVILEGE);
}

/* TOKEN_PRIVILEGES: a count, then LUID_AND_ATTRIBUTES entries of 12 bytes. A privilege the token
 * does not hold is skipped and the call still succeeds, with ERROR_NOT_ALL_ASSIGNED. */
BOOL AdjustTokenPrivileges(void *token, BOOL disableAll, const uint32_t *state, uint32_t len, void *previous, uint32_t *previousLen)
{
    uintptr_t t = (uintptr_t)token / 4 - 1;
    uint64_t held = geteuid() == 0 ? ADMIN_PRIVILEGES : USER_PRIVILEGES;
    int missing = 0;
    (void)len; (void)previousLen;
    if ((uintptr_t)token % 4 || t >= 64 || !tokens[t]) return fail(ERROR_INVALID_HANDLE);
    if (!(tokens[t] & TOKEN_ADJUST_PRIVILEGES)) return fail(ERROR_ACCESS_DENIED);
    if (previous) return fail(ERROR_NOT_SUPPORTED);   /* the program never asks for the previous state */
    pthread_mutex_lock(&lock);
    if (disableAll) enabledPrivileges = 0;
    else for (uint32_t i = 0; i < state[0]; i++) {
        uint32_t luid = state[1 + 3 * i], high = state[2 + 3 * i], attributes = state[3 + 3 * i];
        if (high || luid >= 64 || !(held & PRIV(luid))) { missing = 1; continue; }
        if (attributes & 2) enabledPrivileges |= PRIV(luid);   /* SE_PRIVILEGE_ENABLED */
        else enabledPrivileges &= ~PRIV(luid);
    }
    pthread_mutex_unlock(&lock);
    errno = missing ? ERROR_NOT_ALL_ASSIGNED : 0;
    return 1;
}

/* ------------------------------------------------------------------ ntdll */

#define STATUS_INVALID_INFO_CLASS 0xC0000003
#define STATUS_INFO_LENGTH_MISMATCH 0xC0000004
#define STATUS_INVALID_PARAMETER 0xC000000D
#define STATUS_ACCESS_DENIED 0xC0000022
#define STATUS_PRIVILEGE_NOT_HELD 0xC0000061

/* SystemMemoryListInformation (80) with MemoryPurgeStandbyList (4): the standby list is the clean
 * page cache, which Linux drops on "1" to /proc/sys/vm/drop_caches. Like Windows, it needs
 * SeProfileSingleProcessPrivilege enabled first. */
int32_t NtSetSystemInformation(int infoClass, const int32_t *info, uint32_t length)
{
    if (infoClass != 80) return (int32_t)STATUS_INVALID_INFO_CLASS;
    if (length != 4) return (int32_t)STATUS_INFO_LENGTH_MISMATCH;
    if (*info != 4) return (int32_t)STATUS_INVALID_PARAMETER;
    if (!(enabledPrivileges & PRIV(13))) return (int32_t)STATUS_PRIVILEGE_NOT_HELD;
    FILE *f = fopen("/proc/sys/vm/drop_caches", "w");
    int ok = f && fputs("1", f) >= 0;
    if (f && fclose(f) != 0) ok = 0;
    return ok ? 0 : (int32_t)STATUS_ACCESS_DENIED;
}
