// Stand-in for the Windows host's native DLLs (combase, d3d11, kernel32, user32), so that Program runs under Mono
// on Linux. Built into libcombase.so; libd3d11.so, libkernel32.so and libuser32.so link to it, so one handle table.
#define _GNU_SOURCE
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef intptr_t I; typedef uint16_t C16;
// A COM object: vtable, reference count, and two values (a window handle, or a surface's width and height).
typedef struct { void **vt; long refs; long a, b; } Obj;
// Counted atomically: the capture thread, the loop and Mono's finalizer all release.
static long AddRef(Obj *o) { return __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }
static long Release(Obj *o) { long n = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); if (!n) free(o); return n; }
static int QueryInterface(Obj *o, void *iid, Obj **out) { AddRef(o); *out = o; return 0; }
// A surface's IDirect3DDxgiInterfaceAccess.GetInterface: the texture is the surface itself, with its size.
static int GetInterface(Obj *o, void *iid, Obj **out) { return QueryInterface(o, iid, out); }
static void *objVt[] = { QueryInterface, AddRef, Release, GetInterface };
I NewObject(long a, long b) { Obj *o = malloc(sizeof *o); *o = (Obj){ objVt, 1, a, b }; return (I)o; }

// Windows live in the text file named by STUB_WINDOWS, one "hwnd ownerPid width height" a line, read at every question.
int StubWindow(I hwnd, unsigned *pid, int *w, int *h) {
    const char *n = getenv("STUB_WINDOWS"); FILE *f = n ? fopen(n, "r") : 0; long x; unsigned p; int a, b, found = 0;
    while (f && !found && fscanf(f, "%ld %u %d %d", &x, &p, &a, &b) == 4) if (x == hwnd) { found = 1; *pid = p; *w = a; *h = b; }
    if (f) fclose(f);
    return found;
}
int IsWindow(I hwnd) { unsigned p; int w, h; return StubWindow(hwnd, &p, &w, &h); }
unsigned GetWindowThreadProcessId(I hwnd, unsigned *pid) { int w, h; return StubWindow(hwnd, pid, &w, &h) ? 1 : 0; }

// HSTRING: the length, then exactly that many UTF-16 characters.
typedef struct { int n; C16 s[]; } HStr;
int RoInitialize(unsigned kind) { return 0; }
int WindowsCreateString(const C16 *s, int n, HStr **out) { HStr *h = malloc(sizeof *h + n * 2); h->n = n; memcpy(h->s, s, n * 2); *out = h; return 0; }
int WindowsDeleteString(HStr *h) { free(h); return 0; }
// The capture item's interop factory; static, so its count never frees it.
static int CreateForWindow(Obj *f, I hwnd, void *iid, I *out) { if (!IsWindow(hwnd)) return 0x80070057; *out = NewObject(hwnd, 0); return 0; }
static int CreateForMonitor(Obj *f, I monitor, void *iid, I *out) { return 0x80004001; }
static void *factoryVt[] = { QueryInterface, AddRef, Release, CreateForWindow, CreateForMonitor };
static Obj factory = { factoryVt, 1 };
int RoGetActivationFactory(HStr *name, void *iid, Obj **out) {
    static const char cls[] = "Windows.Graphics.Capture.GraphicsCaptureItem"; int i = 0;
    while (i < name->n && i < (int)sizeof cls - 1 && name->s[i] == (C16)cls[i]) i++;
    if (name->n != sizeof cls - 1 || i != name->n) return 0x80040154;
    AddRef(&factory); *out = &factory; return 0;
}
int CreateDirect3D11DeviceFromDXGIDevice(I dxgi, I *out) { *out = NewObject(0, 0); return 0; }

// Handles: small numbers into one table; a slot holds 0 when closed, else 1, or a timer's due time in ns.
static long long tab[1 << 20]; static I used;
I NewHandle(long long v) { if (used + 1 >= (I)(sizeof tab / sizeof *tab)) return 0; tab[++used] = v; return used; }
static int Open(I h) { return h > 0 && h <= used && tab[h]; }
I GetCurrentProcess(void) { return -1; }
I OpenProcess(unsigned access, int inherit, int pid) { return pid > 0 && kill(pid, 0) == 0 ? NewHandle(1) : 0; }
int CloseHandle(I h) { if (!Open(h)) return 0; tab[h] = 0; return 1; }
int DuplicateHandle(I sp, I sh, I tp, I *th, unsigned access, int inherit, unsigned options) {
    if (!Open(sh) || !Open(tp)) return 0;
    *th = NewHandle(1); return *th != 0;
}
static long long Now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000000000LL + t.tv_nsec; }
I CreateWaitableTimerExW(void *attributes, const C16 *name, unsigned flags, unsigned access) { return NewHandle(1); }
// A negative due time is relative, in 100 ns units; anything else is due at once.
int SetWaitableTimer(I h, const long long *due, int period, void *routine, void *arg, int resume) {
    if (!Open(h)) return 0;
    tab[h] = Now() + (*due < 0 ? -*due * 100 : 0); return 1;
}
unsigned WaitForSingleObject(I h, unsigned ms) {
    if (!Open(h)) return 0xFFFFFFFF;
    struct timespec t = { tab[h] / 1000000000LL, tab[h] % 1000000000LL };
    while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &t, 0)) {}
    return 0;
}
