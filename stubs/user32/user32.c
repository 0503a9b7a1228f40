/*
 * Stand-in for Windows' user32.dll, for running Screen Veil under Mono off Windows.
 * It holds every user32 function the project declares. The screens are the X display's
 * (Xinerama's screens, or the whole root window); every other call gives the plain answer:
 * hot keys are accepted but never pressed, no window is ever found, no device path is known,
 * the composition attribute is refused, and the window calls do nothing.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/extensions/Xinerama.h>

typedef int BOOL;
typedef void *HANDLE;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef BOOL (*MONITORENUMPROC)(HANDLE monitor, HANDLE hdc, RECT *rect, intptr_t data);

typedef struct {
    uint32_t cbSize;
    RECT rcMonitor, rcWork;
    uint32_t dwFlags;
    uint16_t szDevice[32];
} MONITORINFOEXW;

#define MAX_SCREENS 16

/* The X screens' rectangles; the count, 0 when there is no display. */
static int screens(RECT *out)
{
    Display *display = XOpenDisplay(NULL);
    if (!display)
        return 0;
    int count = 0, found = 0;
    XineramaScreenInfo *info = XineramaIsActive(display) ? XineramaQueryScreens(display, &found) : NULL;
    for (int i = 0; info && i < found && count < MAX_SCREENS; i++, count++) {
        out[count].left = info[i].x_org;
        out[count].top = info[i].y_org;
        out[count].right = info[i].x_org + info[i].width;
        out[count].bottom = info[i].y_org + info[i].height;
    }
    if (info)
        XFree(info);
    if (count == 0) {
        Screen *root = DefaultScreenOfDisplay(display);
        out[0] = (RECT){ 0, 0, WidthOfScreen(root), HeightOfScreen(root) };
        count = 1;
    }
    XCloseDisplay(display);
    return count;
}

/* Monitor handles are the screen's number plus one. */
BOOL EnumDisplayMonitors(HANDLE hdc, RECT *clip, MONITORENUMPROC callback, intptr_t data)
{
    RECT found[MAX_SCREENS];
    int count = screens(found);
    for (int i = 0; i < count; i++)
        if (!callback((HANDLE)(intptr_t)(i + 1), hdc, &found[i], data))
            break;
    return 1;
}

BOOL GetMonitorInfoW(HANDLE monitor, MONITORINFOEXW *info)
{
    RECT found[MAX_SCREENS];
    int count = screens(found), index = (int)(intptr_t)monitor - 1;
    if (index < 0 || index >= count || info->cbSize < 40)
        return 0;
    info->rcMonitor = info->rcWork = found[index];
    info->dwFlags = index == 0 ? 1 : 0;
    if (info->cbSize >= sizeof(MONITORINFOEXW)) {
        char name[32];
        int length = snprintf(name, sizeof name, "\\\\.\\DISPLAY%d", index + 1);
        memset(info->szDevice, 0, sizeof info->szDevice);
        for (int i = 0; i < length; i++)
            info->szDevice[i] = (uint16_t)name[i];
    }
    return 1;
}

BOOL EnumDisplayDevicesW(const uint16_t *device, uint32_t index, void *info, uint32_t flags) { return 0; }
BOOL SetWindowCompositionAttribute(HANDLE window, void *data) { return 0; }
BOOL RegisterHotKey(HANDLE window, int id, uint32_t modifiers, uint32_t key) { return 1; }
BOOL UnregisterHotKey(HANDLE window, int id) { return 1; }
HANDLE FindWindowW(const uint16_t *className, const uint16_t *windowName) { return NULL; }
intptr_t SendMessageW(HANDLE window, uint32_t message, uintptr_t wParam, intptr_t lParam) { return 0; }
BOOL ShowWindowAsync(HANDLE window, int command) { return 0; }
BOOL ShowWindow(HANDLE window, int command) { return 0; }
BOOL IsIconic(HANDLE window) { return 0; }
BOOL SetForegroundWindow(HANDLE window) { return 0; }
BOOL AllowSetForegroundWindow(uint32_t processId) { return 0; }
BOOL SetProcessDpiAwarenessContext(HANDLE context) { return 0; }
