/* Stands in for user32.dll, the functions the desktop app imports, answering as a plain
 * desktop with one monitor at 96 DPI would. Mono loads this file's libuser32.so for "user32.dll".
 * Names are the ones user32 exports: Mono adds the A suffix for Ansi/Auto imports on Linux.
 * Types follow the C# declarations: int/uint are 32-bit, nint/IntPtr pointer-sized, bool a 32-bit BOOL. */
#include <stdint.h>

typedef struct { int32_t x, y; } POINT;

/* Mono's windows are not user32 windows: none of them holds the focus as user32 sees it. */
void *GetFocus(void) { return 0; }

/* 96 DPI: 100 % scaling. */
uint32_t GetDpiForWindow(void *hwnd) { return 96; }

/* Frame metrics of a plain desktop at 96 DPI (scaled with dpi): size frame 4, padded border 4; others 0. */
int32_t GetSystemMetricsForDpi(int32_t index, uint32_t dpi)
{
    int32_t at96 = (index == 32 || index == 33 || index == 92) ? 4 : 0; /* SM_CXSIZEFRAME, SM_CYSIZEFRAME, SM_CXPADDEDBORDER */
    return at96 * (int32_t)dpi / 96;
}

/* Mono's windows are not user32 windows: none is maximized as user32 sees it. */
int32_t IsZoomed(void *hwnd) { return 0; }

/* GDI/USER object counts are not kept here; 0 is the documented "unavailable" answer. */
uint32_t GetGuiResources(void *process, uint32_t flags) { return 0; }

/* The one monitor, whichever point is asked about (callers pass MONITOR_DEFAULTTONEAREST). */
void *MonitorFromPoint(POINT pt, uint32_t flags) { return (void *)0x10001; }

/* Messages go to Mono's own window system, not here; the answer is that of an unhandled message. */
intptr_t SendMessageA(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam) { return 0; }
int32_t PostMessageA(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam) { return 1; }

/* No native window styles exist under Mono: no style bits are set, and setting one keeps none. */
int32_t GetWindowLongA(void *hwnd, int32_t index) { return 0; }
int32_t GetWindowLongW(void *hwnd, int32_t index) { return 0; }
intptr_t GetWindowLongPtrW(void *hwnd, int32_t index) { return 0; }
int32_t SetWindowLongA(void *hwnd, int32_t index, int32_t value) { return 0; }

int32_t ShowScrollBar(void *hwnd, int32_t bar, int32_t show) { return 1; }

int32_t DestroyIcon(void *icon) { return 1; }

/* SPI_GETCLIENTAREAANIMATION: on, as on a plain desktop. Other actions are not answered. */
int32_t SystemParametersInfoA(uint32_t action, uint32_t param, void *pv, uint32_t winini)
{
    if (action != 0x1042 || !pv) return 0;
    *(int32_t *)pv = 1;
    return 1;
}
