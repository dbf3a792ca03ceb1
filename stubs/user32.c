/*
 * Stand-in for the mouse-hook calls of Windows' user32.dll (SetWindowsHookEx, UnhookWindowsHookEx,
 * CallNextHookEx) and for kernel32.dll's GetModuleHandleW, built as libuser32.so. It keeps the
 * chain of installed low-level mouse hooks; SimulateMouseButtonDown, its own entry, plays the
 * part of the input system and calls the newest hook with a button-down message for a point.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

#define WH_MOUSE_LL 14
#define HC_ACTION 0
#define MAX_HOOKS 16

typedef intptr_t (*HOOKPROC)(int nCode, intptr_t wParam, intptr_t lParam);

typedef struct { int32_t x, y; } POINT;

typedef struct {
    POINT pt;
    uint32_t mouseData;
    uint32_t flags;
    uint32_t time;
    uintptr_t dwExtraInfo;
} MSLLHOOKSTRUCT;

/* The hook chain, newest first, as Windows calls it. */
static struct { intptr_t handle; HOOKPROC proc; } chain[MAX_HOOKS];
static int chainLength;
static intptr_t nextHandle = 1;

static int find(intptr_t hHook)
{
    for (int i = 0; i < chainLength; i++)
        if (chain[i].handle == hHook)
            return i;
    return -1;
}

intptr_t SetWindowsHookEx(int idHook, HOOKPROC lpfn, void *hMod, uint32_t dwThreadId)
{
    (void)hMod;
    (void)dwThreadId;
    if (idHook != WH_MOUSE_LL || lpfn == NULL || chainLength == MAX_HOOKS)
        return 0;
    memmove(&chain[1], &chain[0], chainLength * sizeof chain[0]);
    chain[0].handle = nextHandle++;
    chain[0].proc = lpfn;
    chainLength++;
    return chain[0].handle;
}

int UnhookWindowsHookEx(intptr_t hHook)
{
    int i = find(hHook);
    if (i < 0)
        return 0;
    memmove(&chain[i], &chain[i + 1], (chainLength - i - 1) * sizeof chain[0]);
    chainLength--;
    return 1;
}

intptr_t CallNextHookEx(intptr_t hHook, int nCode, intptr_t wParam, intptr_t lParam)
{
    int i = find(hHook);
    return i >= 0 && i + 1 < chainLength ? chain[i + 1].proc(nCode, wParam, lParam) : 0;
}

/* Every module of this stand-in lives in one process image, so any name gives its handle. */
void *GetModuleHandleW(const uint16_t *lpModuleName)
{
    (void)lpModuleName;
    return dlopen(NULL, RTLD_LAZY | RTLD_NOLOAD);
}

intptr_t SimulateMouseButtonDown(int message, int x, int y)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    MSLLHOOKSTRUCT info = { { x, y }, 0, 0, (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000), 0 };
    return chainLength > 0 ? chain[0].proc(HC_ACTION, message, (intptr_t)&info) : 0;
}
