/* Stand-in for the Windows user32.dll calls that an engine run reaches (built as libuser32.so,
 * where Mono looks for user32.dll): PostMessage, which CoreRunUpdate uses to broadcast
 * WM_FONTCHANGE. There are no windows here, so it does nothing and reports success. */
#include <stdint.h>

int PostMessage(void *hWnd, int msg, intptr_t wParam, intptr_t lParam)
{
    (void)hWnd;
    (void)msg;
    (void)wParam;
    (void)lParam;
    return 1;
}
