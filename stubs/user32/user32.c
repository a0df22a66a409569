/* Stand-in for Windows' user32.dll (not available on Linux): the three entry points PelsaTor's
   dialogs P/Invoke, doing nothing. Mono reaches this libuser32.so through
   <dllmap dll="user32.dll" target="libuser32.so"/> in the program's App.config.
   Argument lists follow the C# declarations: SendMessage(IntPtr, int, IntPtr|int, IntPtr|int|ref struct)
   and the bool/int results of ReleaseCapture and ShowScrollBar are 4-byte ints. */
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

/* BOOL ReleaseCapture(void): TRUE. */
EXPORT int ReleaseCapture(void)
{
    return 1;
}

/* LRESULT SendMessage(HWND, UINT, WPARAM, LPARAM): nothing is sent, 0. */
EXPORT intptr_t SendMessage(void *hWnd, int msg, intptr_t wParam, intptr_t lParam)
{
    (void)hWnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}

/* BOOL ShowScrollBar(HWND, int, BOOL): TRUE. */
EXPORT int ShowScrollBar(void *hWnd, int wBar, int bShow)
{
    (void)hWnd; (void)wBar; (void)bShow;
    return 1;
}
