/* Stand-in for Windows' user32 under Mono: the two calls of MainForm.DragWindow, so a press on
   the window does not end the launcher. The window stays where it is; on Windows the real user32
   drags it. The build compiles this beside the exe as libuser32.so, where Mono looks for
   "user32.dll". */
#include <stdint.h>

int ReleaseCapture(void)
{
    return 1;
}

intptr_t SendMessage(intptr_t hWnd, int msg, intptr_t wParam, intptr_t lParam)
{
    return 0;
}
