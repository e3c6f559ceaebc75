/*
 * Stand-in for the Windows host's user32.dll on Linux (Mono).
 * Build: gcc -shared -fPIC -o libuser32.so user32.c
 * Mono maps DllImport("user32.dll") to libuser32.so. Only the entry points that
 * the program imports are here, and none of them does anything real.
 */
#include <stdint.h>
#include <stddef.h>

/* bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags) */
int RedrawWindow(void *window, void *rect, void *region, uint32_t flags)
{
    (void)window; (void)rect; (void)region; (void)flags;
    return 1;
}

/* int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam) */
intptr_t SendMessage(void *window, int32_t message, int32_t wparam, int32_t lparam)
{
    (void)window; (void)message; (void)wparam; (void)lparam;
    return 0;
}

/* IntPtr SendMessageW(IntPtr hWnd, int msg, IntPtr wParam, out IntPtr lParam):
 * EM_GETOLEINTERFACE gets no interface on Mono, so the out value is NULL. */
intptr_t SendMessageW(void *window, int32_t message, void *wparam, void **result)
{
    (void)window; (void)message; (void)wparam;
    if (result != NULL)
        *result = NULL;
    return 0;
}

/* bool ReleaseCapture() */
int ReleaseCapture(void)
{
    return 1;
}

/* IntPtr DefWindowProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam) */
intptr_t DefWindowProc(void *window, int32_t message, void *wparam, void *lparam)
{
    (void)window; (void)message; (void)wparam; (void)lparam;
    return 0;
}

intptr_t DefWindowProcW(void *window, int32_t message, void *wparam, void *lparam)
{
    return DefWindowProc(window, message, wparam, lparam);
}
